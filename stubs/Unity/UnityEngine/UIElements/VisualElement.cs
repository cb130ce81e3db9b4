// Stand-in for UI Toolkit's element tree: VisualElement with names, classes, style values, enabled state,
// events (trickle down, target, bubble up), the scheduler and generateVisualContent with a recording Painter2D.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public enum PickingMode { Position, Ignore }
    public enum TrickleDown { NoTrickleDown, TrickleDown }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public class VisualElement
    {
        private readonly List<VisualElement> m_Children = new List<VisualElement>();
        private readonly List<string> m_Classes = new List<string>();
        private readonly List<(Type type, Delegate callback, TrickleDown phase)> m_Callbacks = new List<(Type, Delegate, TrickleDown)>();
        private bool m_EnabledSelf = true;
        private IVisualElementScheduler m_Scheduler;

        public string name { get; set; }
        public string tooltip { get; set; }
        public PickingMode pickingMode { get; set; }
        public bool focusable { get; set; }
        public IStyle style { get; } = new InlineStyle();
        public VisualElement parent { get; private set; }
        public virtual VisualElement contentContainer => this;
        public Rect layout { get; internal set; }
        // There is no layout engine: the content rect is the layout that was set.
        public Rect contentRect => new Rect(0f, 0f, layout.width, layout.height);
        public int childCount => contentContainer.m_Children.Count;
        public VisualElement this[int index] => contentContainer.m_Children[index];
        public IEnumerable<VisualElement> Children() => contentContainer.m_Children.ToArray();
        public IVisualElementScheduler schedule => m_Scheduler ??= new Scheduler(this);
        public Action<MeshGenerationContext> generateVisualContent { get; set; }

        public bool enabledSelf => m_EnabledSelf;
        public bool enabledInHierarchy => m_EnabledSelf && (parent == null || parent.enabledInHierarchy);
        public void SetEnabled(bool value) => m_EnabledSelf = value;

        // A panel's root: an element inside a document attached to a panel (the player shows those).
        public IPanel panel => GetRoot() is RootElement r ? r.Panel : null;
        internal VisualElement GetRoot() { VisualElement e = this; while (e.parent != null) e = e.parent; return e; }

        public void Add(VisualElement child)
        {
            // A null child is ignored silently in this stub, unlike Unity, which throws an
            // exception.
            if (child == null) return;
            VisualElement target = contentContainer;
            child.RemoveFromHierarchy();
            child.parent = target;
            target.m_Children.Add(child);
        }
        internal void AddToHierarchy(VisualElement child)
        {
            child.RemoveFromHierarchy();
            child.parent = this;
            m_Children.Add(child);
        }
        public void Insert(int index, VisualElement child)
        {
            if (child == null) return;
            VisualElement target = contentContainer;
            child.RemoveFromHierarchy();
            child.parent = target;
            // An index past the end is clamped to the end in this stub, unlike Unity, which throws
            // for an index out of range.
            target.m_Children.Insert(Math.Min(index, target.m_Children.Count), child);
        }
        public void Remove(VisualElement child)
        {
            if (child != null && contentContainer.m_Children.Remove(child)) child.parent = null;
        }
        public void RemoveAt(int index) => Remove(contentContainer.m_Children[index]);
        public void RemoveFromHierarchy()
        {
            if (parent == null) return;
            parent.m_Children.Remove(this);
            parent = null;
        }
        public void Clear()
        {
            foreach (VisualElement c in contentContainer.m_Children) c.parent = null;
            contentContainer.m_Children.Clear();
        }
        public int IndexOf(VisualElement element) => contentContainer.m_Children.IndexOf(element);

        public void AddToClassList(string className)
        {
            if (!string.IsNullOrEmpty(className) && !m_Classes.Contains(className)) m_Classes.Add(className);
        }
        public void RemoveFromClassList(string className) => m_Classes.Remove(className);
        public bool ClassListContains(string className) => m_Classes.Contains(className);
        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className); else RemoveFromClassList(className);
        }
        public IEnumerable<string> GetClasses() => m_Classes.ToArray();

        /// <summary>
        /// This stub runs generateVisualContent at once, with a new context, on every call, unlike
        /// Unity, which only marks the element and regenerates its content at the next repaint.
        /// </summary>
        public void MarkDirtyRepaint()
        {
            if (generateVisualContent == null) return;
            var ctx = new MeshGenerationContext();
            generateVisualContent(ctx);
        }

        /// <summary>
        /// Any element in a panel takes focus here, whether or not it is focusable, unlike Unity,
        /// which gives focus only to elements that can take it.
        /// </summary>
        public void Focus() { if (panel is BasePanel p) p.focusController.focusedElement = this; }

        // ---- events ----
        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new() =>
            m_Callbacks.Add((typeof(TEventType), callback, useTrickleDown));

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new() =>
            m_Callbacks.RemoveAll(c => c.type == typeof(TEventType) && Equals(c.callback, callback) && c.phase == useTrickleDown);

        // Dispatches the event: trickle-down callbacks from the root, the target, then bubbling to the root.
        public void SendEvent(EventBase evt)
        {
            evt.target = this;
            var path = new List<VisualElement>();
            for (VisualElement e = parent; e != null; e = e.parent) path.Add(e);
            for (int i = path.Count - 1; i >= 0 && !evt.isPropagationStopped; i--)
                path[i].Invoke(evt, TrickleDown.TrickleDown);
            if (!evt.isPropagationStopped) Invoke(evt, TrickleDown.TrickleDown);
            if (!evt.isPropagationStopped) Invoke(evt, TrickleDown.NoTrickleDown);
            // The default action runs right after the target's own callbacks and before bubbling
            // here, unlike Unity, which runs ExecuteDefaultAction once the bubble-up phase is
            // done.
            if (!evt.isPropagationStopped) ExecuteDefaultAction(evt);
            if (evt.bubbles)
                foreach (VisualElement e in path)
                {
                    if (evt.isPropagationStopped) break;
                    e.Invoke(evt, TrickleDown.NoTrickleDown);
                }
        }

        private void Invoke(EventBase evt, TrickleDown phase)
        {
            foreach (var c in m_Callbacks.ToArray())
                if (c.phase == phase && c.type == evt.GetType())
                    c.callback.DynamicInvoke(evt);
        }

        protected virtual void ExecuteDefaultAction(EventBase evt) { }

        // ---- queries ----
        public T Q<T>(string name = null, string className = null) where T : VisualElement =>
            Descendants(this).OfType<T>().FirstOrDefault(e => Matches(e, name, className));
        public VisualElement Q(string name = null, string className = null) => Q<VisualElement>(name, className);

        /// <summary>
        /// The matches are collected when Query is called, so later changes to the tree don't show
        /// in this builder, unlike Unity, whose query runs only when ToList, ForEach or First is
        /// called.
        /// </summary>
        public UQueryBuilder<T> Query<T>(string name = null, string className = null) where T : VisualElement =>
            new UQueryBuilder<T>(Descendants(this).OfType<T>().Where(e => Matches(e, name, className)).ToList());
        public UQueryBuilder<VisualElement> Query(string name = null, string className = null) => Query<VisualElement>(name, className);

        private static bool Matches(VisualElement e, string name, string className) =>
            (name == null || e.name == name) && (className == null || e.ClassListContains(className));

        // The element itself, then every element below it, in document order.
        internal static IEnumerable<VisualElement> Descendants(VisualElement root)
        {
            yield return root;
            foreach (VisualElement c in root.m_Children.ToArray())
                foreach (VisualElement d in Descendants(c))
                    yield return d;
        }
    }

    public abstract class Manipulator
    {
        private VisualElement m_Target;
        public VisualElement target
        {
            get => m_Target;
            set
            {
                if (m_Target != null) UnregisterCallbacksFromTarget();
                m_Target = value;
                if (m_Target != null) RegisterCallbacksOnTarget();
            }
        }
        protected abstract void RegisterCallbacksOnTarget();
        protected abstract void UnregisterCallbacksFromTarget();
    }

    // Runs its action when the target is clicked.
    public class Clickable : Manipulator
    {
        private readonly Action m_Handler;
        public Clickable(Action handler) { m_Handler = handler; }
        /// <summary>
        /// This stub listens for ClickEvent, and OnClick checks that the target is enabled in the
        /// hierarchy, unlike Unity's Clickable, which follows pointer down and up on the target.
        /// </summary>
        protected override void RegisterCallbacksOnTarget() => target.RegisterCallback<ClickEvent>(OnClick);
        protected override void UnregisterCallbacksFromTarget() => target.UnregisterCallback<ClickEvent>(OnClick);
        private void OnClick(ClickEvent evt)
        {
            if (target.enabledInHierarchy) m_Handler?.Invoke();
        }
    }

    public static class VisualElementExtensions
    {
        public static void AddManipulator(this VisualElement ele, Manipulator manipulator)
        {
            if (manipulator != null) manipulator.target = ele;
        }
    }

    public struct UQueryBuilder<T> where T : VisualElement
    {
        private readonly List<T> m_Items;
        internal UQueryBuilder(List<T> items) { m_Items = items; }
        public List<T> ToList() => new List<T>(m_Items ?? new List<T>());
        public void ForEach(Action<T> action) { foreach (T e in ToList()) action(e); }
        public T First() => m_Items?.FirstOrDefault();
    }

    // ---- scheduler ----
    public interface IVisualElementScheduledItem
    {
        VisualElement element { get; }
        bool isActive { get; }
        void Resume();
        void Pause();
        void ExecuteLater(long delayMs);
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
        IVisualElementScheduledItem Until(Func<bool> stopCondition);
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action timerUpdateEvent);
        IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent);
    }

    public struct TimerState
    {
        public long start;
        public long now;
        public long deltaTime => now - start;
    }

    internal sealed class Scheduler : IVisualElementScheduler
    {
        private readonly VisualElement m_Owner;
        public Scheduler(VisualElement owner) { m_Owner = owner; }
        public IVisualElementScheduledItem Execute(Action timerUpdateEvent) => Execute(_ => timerUpdateEvent());
        public IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent)
        {
            var item = new ScheduledItem(m_Owner, timerUpdateEvent);
            item.Resume();
            return item;
        }
    }

    // Runs in the frame loop while its element is in a shown panel, as UI Toolkit's scheduler does.
    internal sealed class ScheduledItem : IVisualElementScheduledItem
    {
        internal static readonly List<ScheduledItem> s_Active = new List<ScheduledItem>();
        private readonly Action<TimerState> m_Action;
        private long m_Interval;
        private long m_NextRun;
        private long m_LastRun;
        private Func<bool> m_Until;

        public ScheduledItem(VisualElement element, Action<TimerState> action)
        {
            this.element = element;
            m_Action = action;
            m_NextRun = m_LastRun = Now;
        }

        private static long Now => (long)(Time.unscaledTime * 1000f);

        public VisualElement element { get; }
        public bool isActive { get; private set; }
        public void Resume()
        {
            if (isActive) return;
            isActive = true;
            s_Active.Add(this);
        }
        public void Pause()
        {
            isActive = false;
            s_Active.Remove(this);
        }
        public void ExecuteLater(long delayMs)
        {
            m_NextRun = Now + delayMs;
            Resume();
        }
        public IVisualElementScheduledItem StartingIn(long delayMs) { m_NextRun = Now + delayMs; return this; }
        public IVisualElementScheduledItem Every(long intervalMs) { m_Interval = Math.Max(0, intervalMs); return this; }
        public IVisualElementScheduledItem Until(Func<bool> stopCondition) { m_Until = stopCondition; return this; }

        // One frame: run what is due; a one-shot item (no interval) pauses after its run.
        internal static void RunDue()
        {
            long now = Now;
            foreach (ScheduledItem item in s_Active.ToArray())
            {
                if (!item.isActive) continue;
                if (item.m_Until != null && item.m_Until()) { item.Pause(); continue; }
                if (now < item.m_NextRun) continue;
                if (item.element.panel == null) continue;
                try { item.m_Action(new TimerState { start = item.m_LastRun, now = now }); }
                catch (Exception e) { Debug.LogException(e); }
                item.m_LastRun = now;
                if (item.m_Interval > 0) item.m_NextRun = now + item.m_Interval;
                else if (item.m_Until == null) item.Pause();
            }
        }
    }

    // ---- painting ----
    public enum LineJoin { Miter, Bevel, Round }
    public enum LineCap { Butt, Round }
    public enum ArcDirection { Clockwise, CounterClockwise }

    public struct Angle
    {
        /// <summary>
        /// The value is ignored here, so every angle is zero, unlike Unity, where Turns gives an
        /// angle of that many full turns.
        /// </summary>
        public static Angle Turns(float value) => default;
    }

    // Takes the path it is given and draws nothing (there is no renderer).
    public class Painter2D
    {
        public Color strokeColor { get; set; } = Color.black;
        public Color fillColor { get; set; } = Color.white;
        public float lineWidth { get; set; } = 1f;
        public LineJoin lineJoin { get; set; }
        public LineCap lineCap { get; set; }
        public void BeginPath() { }
        public void MoveTo(Vector2 pos) { }
        public void LineTo(Vector2 pos) { }
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise) { }
        public void Stroke() { }
        public void Fill() { }
    }

    public class MeshGenerationContext
    {
        public Painter2D painter2D { get; } = new Painter2D();
    }
}
