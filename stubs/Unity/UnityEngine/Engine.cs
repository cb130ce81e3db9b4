// Stand-in for the Unity player's core: scenes' root objects, the script lifecycle (Awake, OnEnable, Start,
// Update, LateUpdate, OnGUI, OnDisable, OnDestroy, found by name as Unity does), Destroy at the end of the
// frame, Instantiate's clone, coroutines, the main-thread SynchronizationContext and the frame loop.
// The start (player/) and the tests drive it through Engine.Frame / Engine.RunFrames.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Frame runs one pass of the loop in a fixed order: posted continuations, deferred actions,
    /// BeforeUpdate handlers, pending Starts, Update, coroutines, due UI scheduled items,
    /// LateUpdate, OnGUI, end-of-frame coroutines, then destroys whose time has come. Lifecycle
    /// methods are found by reflection and cached per type and name. The s_Awoken set keeps Awake
    /// from running twice for a component, and OnDisable runs only for a behaviour that got
    /// OnEnable, through s_EnabledNotified. Roots are kept per scene handle, and the walks copy
    /// each child and component list first, so callbacks may change the tree meanwhile. Clone
    /// builds its copy with the lifecycle suspended and a source-to-copy map, so references inside
    /// the copied hierarchy point to the new objects. Reset clears this state between tests.
    /// </summary>
    public static class Engine
    {
        // While true, new GameObjects are assets (prefabs): in no scene, no lifecycle.
        public static bool BuildingAssets;
        // While a scene is built, Awake/OnEnable wait until the builder has set the inspector values.
        internal static int s_SuspendLifecycle;

        internal static readonly Dictionary<int, List<GameObject>> s_Roots = new Dictionary<int, List<GameObject>>();
        private static readonly List<Behaviour> s_Behaviours = new List<Behaviour>();
        private static readonly List<Component> s_PendingStart = new List<Component>();
        private static readonly List<(Object obj, float time)> s_PendingDestroy = new List<(Object, float)>();
        private static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        private static readonly HashSet<Component> s_Awoken = new HashSet<Component>();
        private static readonly HashSet<Behaviour> s_EnabledNotified = new HashSet<Behaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_Methods = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Stopwatch s_Clock = Stopwatch.StartNew();

        // Systems of other stand-in parts run each frame (UI schedule, network messages, ticks).
        public static event Action BeforeUpdate;

        public static bool QuitRequested { get; internal set; }
        public static int ExitCode { get; internal set; }
        public static int MainThreadId { get; private set; } = -1;
        private static MainThreadContext s_Context;

        public static float RealTime => (float)s_Clock.Elapsed.TotalSeconds;

        private static readonly List<Action> s_Later = new List<Action>();
        // Runs the action at the start of the next frame (scene loads complete there, as in Unity).
        internal static void Later(Action action) => s_Later.Add(action);

        // Makes the calling thread the main thread: installs the SynchronizationContext that awaits return to.
        public static void InstallMainThread()
        {
            MainThreadId = Environment.CurrentManagedThreadId;
            s_Context ??= new MainThreadContext();
            SynchronizationContext.SetSynchronizationContext(s_Context);
        }

        // One frame of the player loop, advancing the game time by deltaTime seconds.
        public static void Frame(float deltaTime)
        {
            if (MainThreadId != Environment.CurrentManagedThreadId || SynchronizationContext.Current != s_Context) InstallMainThread();
            Time.Advance(deltaTime);
            s_Context.Drain();
            foreach (Action a in s_Later.ToArray())
            {
                s_Later.Remove(a);
                try { a(); } catch (Exception e) { Debug.LogException(e); }
            }
            BeforeUpdate?.Invoke();
            RunStarts();
            foreach (Behaviour b in s_Behaviours.ToArray())
                if (b is MonoBehaviour && IsAlive(b) && b.isActiveAndEnabled) Call(b, "Update");
            RunCoroutines(false);
            UIElements.ScheduledItem.RunDue();
            foreach (Behaviour b in s_Behaviours.ToArray())
                if (b is MonoBehaviour && IsAlive(b) && b.isActiveAndEnabled) Call(b, "LateUpdate");
            foreach (Behaviour b in s_Behaviours.ToArray())
                if (b is MonoBehaviour && IsAlive(b) && b.isActiveAndEnabled) Call(b, "OnGUI");
            RunCoroutines(true);
            RunDestroys();
        }

        // Runs frames of deltaTime seconds until the condition holds or the frame budget is spent.
        public static bool RunUntil(Func<bool> condition, int maxFrames = 1000, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (condition()) return true;
                Frame(deltaTime);
            }
            return condition();
        }

        public static void RunFrames(int frames, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < frames; i++) Frame(deltaTime);
        }

        internal static bool IsAlive(Object o) => Object.IsAlive(o);

        // ---- scenes and roots ----
        internal static void SetRootScene(GameObject go, Scene scene)
        {
            if (go.transform.parent != null) return;
            RemoveRoot(go);
            AddRoot(go, scene);
        }
        internal static void AddRoot(GameObject go, Scene scene)
        {
            go.m_Scene = scene;
            if (!s_Roots.TryGetValue(scene.handle, out var list)) s_Roots[scene.handle] = list = new List<GameObject>();
            if (!list.Contains(go)) list.Add(go);
        }
        internal static void RemoveRoot(GameObject go)
        {
            if (s_Roots.TryGetValue(go.m_Scene.handle, out var list)) list.Remove(go);
        }
        internal static IEnumerable<GameObject> AllRoots()
        {
            foreach (Scene s in SceneManager.LoadedScenesWithDontDestroy())
                if (s_Roots.TryGetValue(s.handle, out var list))
                    foreach (GameObject go in list.ToArray())
                        if (IsAlive(go)) yield return go;
        }
        internal static IEnumerable<GameObject> AllGameObjects() => AllRoots().SelectMany(Hierarchy);
        internal static IEnumerable<GameObject> Hierarchy(GameObject root)
        {
            yield return root;
            foreach (Transform child in root.transform.m_Children.ToArray())
                foreach (GameObject g in Hierarchy(child.gameObject))
                    yield return g;
        }
        internal static IEnumerable<T> FindObjects<T>(bool includeInactive) where T : Object
        {
            foreach (GameObject go in AllGameObjects())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (go is T g) yield return g;
                foreach (Component c in go.m_Components.ToArray())
                    if (c is T t && IsAlive(c)) yield return t;
            }
        }

        // ---- components and lifecycle ----
        internal static Component AddComponent(GameObject go, Type type)
        {
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
                throw new ArgumentException($"AddComponent: '{type.Name}' is not a non-abstract Component type.");
            foreach (RequireComponent req in type.GetCustomAttributes<RequireComponent>(true))
                foreach (Type t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (t != null && go.GetComponent(t) == null) AddComponent(go, t);
            var c = (Component)Activator.CreateInstance(type, true);
            InitSerializedFields(c, 0);
            c.m_GameObject = go;
            go.m_Components.Add(c);
            if (!go.m_IsAsset && s_SuspendLifecycle == 0 && go.activeInHierarchy) Awaken(c);
            return c;
        }

        internal static void Awaken(Component c)
        {
            if (c.gameObject.m_IsAsset || !IsAlive(c)) return;
            if (s_Awoken.Add(c))
            {
                if (c is Behaviour b)
                {
                    s_Behaviours.Add(b);
                    s_PendingStart.Add(c);
                }
                Call(c, "Awake");
            }
            if (c is Behaviour be && be.enabled && IsAlive(c) && c.gameObject.activeInHierarchy && s_EnabledNotified.Add(be))
                Call(be, "OnEnable");
        }

        // Runs Awake/OnEnable of every object of a hierarchy that is active (after a scene's builder or a clone).
        public static void AwakenHierarchy(GameObject root)
        {
            foreach (GameObject go in Hierarchy(root).ToList())
                if (go.activeInHierarchy)
                    foreach (Component c in go.m_Components.ToArray())
                        Awaken(c);
        }

        internal static void OnBehaviourEnabledChanged(Behaviour b)
        {
            if (b.gameObject == null || !s_Awoken.Contains(b)) return;
            if (b.enabled && b.gameObject.activeInHierarchy)
            {
                if (s_EnabledNotified.Add(b)) Call(b, "OnEnable");
            }
            else if (s_EnabledNotified.Remove(b)) Call(b, "OnDisable");
        }

        internal static List<GameObject> ActiveHierarchy(GameObject go) =>
            Hierarchy(go).Where(g => g.activeInHierarchy).ToList();

        internal static void OnActiveChanged(GameObject go, List<GameObject> activeBefore)
        {
            if (go.m_IsAsset || s_SuspendLifecycle > 0) return;
            foreach (GameObject g in Hierarchy(go).ToList())
            {
                bool wasActive = activeBefore.Contains(g);
                bool isActive = g.activeInHierarchy;
                if (isActive && !wasActive)
                    foreach (Component c in g.m_Components.ToArray()) Awaken(c);
                else if (!isActive && wasActive)
                    foreach (Component c in g.m_Components.ToArray())
                    {
                        if (c is Behaviour b && s_EnabledNotified.Remove(b)) Call(b, "OnDisable");
                        if (c is MonoBehaviour mb) StopAllCoroutines(mb);
                    }
            }
        }

        private static void RunStarts()
        {
            foreach (Component c in s_PendingStart.ToArray())
            {
                if (!IsAlive(c)) { s_PendingStart.Remove(c); continue; }
                if (c is Behaviour b && !b.isActiveAndEnabled) continue;
                s_PendingStart.Remove(c);
                object r = Call(c, "Start");
                if (r is IEnumerator routine && c is MonoBehaviour mb) mb.StartCoroutine(routine);
            }
        }

        internal static object Call(Component c, string method)
        {
            MethodInfo m = FindLifecycle(c.GetType(), method);
            if (m == null) return null;
            try { return m.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
        }

        private static MethodInfo FindLifecycle(Type type, string name)
        {
            lock (s_Methods)
            {
                if (s_Methods.TryGetValue((type, name), out MethodInfo found)) return found;
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour); t = t.BaseType)
                {
                    found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                    if (found != null) break;
                }
                s_Methods[(type, name)] = found;
                return found;
            }
        }

        // ---- destroy ----
        internal static void ScheduleDestroy(Object obj, float delay) => s_PendingDestroy.Add((obj, Time.time + Mathf.Max(0f, delay)));

        private static void RunDestroys()
        {
            var due = s_PendingDestroy.Where(p => p.time <= Time.time).ToList();
            foreach (var p in due)
            {
                s_PendingDestroy.Remove(p);
                if (IsAlive(p.obj)) DestroyNow(p.obj);
            }
        }

        public static void DestroyNow(Object obj)
        {
            switch (obj)
            {
                case GameObject go:
                    List<GameObject> all = Hierarchy(go).ToList();
                    foreach (GameObject g in all)
                        foreach (Component c in g.m_Components.ToArray())
                        {
                            if (c is Behaviour b && s_EnabledNotified.Remove(b)) Call(b, "OnDisable");
                            if (c is MonoBehaviour mb) StopAllCoroutines(mb);
                        }
                    foreach (GameObject g in all)
                        foreach (Component c in g.m_Components.ToArray())
                            ForgetComponent(c, true);
                    if (go.transform.m_Parent != null) go.transform.m_Parent.m_Children.Remove(go.transform);
                    else RemoveRoot(go);
                    foreach (GameObject g in all) g.m_Destroyed = true;
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not allowed.");
                    break;
                case Component comp:
                    if (comp is Behaviour be && s_EnabledNotified.Remove(be)) Call(be, "OnDisable");
                    if (comp is MonoBehaviour m) StopAllCoroutines(m);
                    ForgetComponent(comp, true);
                    comp.gameObject.m_Components.Remove(comp);
                    break;
                default:
                    obj.m_Destroyed = true;
                    break;
            }
        }

        private static void ForgetComponent(Component c, bool callOnDestroy)
        {
            if (s_Awoken.Remove(c) && callOnDestroy) Call(c, "OnDestroy");
            if (c is Behaviour b) s_Behaviours.Remove(b);
            s_PendingStart.Remove(c);
            c.m_Destroyed = true;
        }

        // ---- Instantiate ----
        internal static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation, bool worldPositionStays)
        {
            if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is ScriptableObject so)
            {
                var copy = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
                CopyFields(so, copy, new Dictionary<object, object>());
                copy.name = so.name + "(Clone)";
                return copy;
            }
            GameObject srcGo = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject clone;
            s_SuspendLifecycle++;
            bool assets = BuildingAssets;
            BuildingAssets = false;
            try
            {
                clone = CloneHierarchy(srcGo, map);
                foreach (var pair in map.ToList())
                    if (pair.Key is Component src && !(src is Transform))
                    {
                        CopyFields(src, pair.Value, map);
                        CopyBuiltInProperties(src, pair.Value, map);
                    }
                clone.name = srcGo.name + "(Clone)";
                clone.m_SourcePrefab = srcGo.m_IsAsset ? srcGo : srcGo.m_SourcePrefab;
                if (parent != null) clone.transform.SetParent(parent, worldPositionStays);
                if (position.HasValue) clone.transform.position = position.Value;
                if (rotation.HasValue) clone.transform.rotation = rotation.Value;
            }
            finally
            {
                BuildingAssets = assets;
                s_SuspendLifecycle--;
            }
            // While the lifecycle is suspended, as during a scene build, Awake and OnEnable of the
            // clone wait for the builder's AwakenHierarchy, whereas Unity runs them during
            // Instantiate itself.
            if (s_SuspendLifecycle == 0) AwakenHierarchy(clone);
            return original is GameObject ? clone : (Object)map[original];
        }

        private static GameObject CloneHierarchy(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.name);
            map[src] = go;
            go.tag = src.tag;
            go.layer = src.layer;
            go.m_ActiveSelf = src.m_ActiveSelf;
            Transform st = src.transform, dt = go.transform;
            map[st] = dt;
            dt.localPosition = st.localPosition;
            dt.localRotation = st.localRotation;
            dt.localScale = st.localScale;
            foreach (Component c in src.m_Components)
            {
                if (c is Transform || !IsAlive(c)) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.m_GameObject = go;
                go.m_Components.Add(copy);
                map[c] = copy;
                if (c is Behaviour sb) ((Behaviour)copy).SetEnabledSilently(sb.enabled);
            }
            foreach (Transform child in st.m_Children)
            {
                GameObject cc = CloneHierarchy(child.gameObject, map);
                RemoveRoot(cc);
                cc.transform.m_Parent = dt;
                dt.m_Children.Add(cc.transform);
            }
            return go;
        }

        // Unity's serialization rules: public or [SerializeField] instance fields, not [NonSerialized], not readonly.
        internal static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (Type t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component)
                 && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute))) continue;
                    if (!f.IsPublic && !f.IsDefined(typeof(SerializeField))) continue;
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    yield return f;
                }
            }
        }

        // A built-in component (a collider, a renderer, a uGUI graphic) keeps its values in properties, which
        // Unity serializes too: the clone gets the plain values and object references among them
        // (Behaviour.enabled is set by CloneHierarchy).
        private static void CopyBuiltInProperties(Component src, object dst, Dictionary<object, object> map)
        {
            if (src is MonoBehaviour || src.GetType().Assembly != typeof(Component).Assembly) return;
            for (Type t = src.GetType(); t != typeof(Component) && t != typeof(Behaviour); t = t.BaseType)
                foreach (PropertyInfo p in t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                {
                    Type type = p.PropertyType;
                    if (!p.CanRead || p.GetSetMethod() == null || p.GetIndexParameters().Length > 0) continue;
                    if (type.IsValueType || type == typeof(string) || typeof(Object).IsAssignableFrom(type))
                        p.SetValue(dst, CloneValue(p.GetValue(src), null, map));
                }
        }

        // Unity runs the parameterless constructor when there is one; otherwise the fields start empty.
        internal static object NewSerialized(Type type) =>
            type.IsValueType || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true)
                : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);

        // Unity's serializer leaves no serialized field null: strings are "", lists and arrays empty,
        // [Serializable] classes created (to a limited depth).
        internal static void InitSerializedFields(object target, int depth)
        {
            // Nesting stops past depth 7, so at most eight levels of [Serializable] classes are
            // created, while Unity's serializer goes to a depth of 10.
            if (depth > 7) return;
            foreach (FieldInfo f in SerializedFields(target.GetType()))
            {
                if (f.GetValue(target) != null) continue;
                Type t = f.FieldType;
                if (t == typeof(string)) f.SetValue(target, "");
                else if (t.IsArray) f.SetValue(target, Array.CreateInstance(t.GetElementType(), 0));
                else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) f.SetValue(target, Activator.CreateInstance(t));
                else if (!t.IsValueType && !t.IsAbstract && !typeof(Object).IsAssignableFrom(t) && !typeof(Delegate).IsAssignableFrom(t)
                         && t.IsDefined(typeof(SerializableAttribute), false))
                {
                    object value = NewSerialized(t);
                    InitSerializedFields(value, depth + 1);
                    f.SetValue(target, value);
                }
            }
        }

        internal static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in SerializedFields(src.GetType()))
                f.SetValue(dst, CloneValue(f.GetValue(src), f.GetValue(dst), map));
        }

        private static object CloneValue(object value, object fresh, Dictionary<object, object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out object mapped) ? mapped : o;
                case string _: return value;
            }
            Type type = value.GetType();
            if (type.IsValueType) return value;
            if (type.IsArray)
            {
                var src = (Array)value;
                Array arr = Array.CreateInstance(type.GetElementType(), src.Length);
                for (int i = 0; i < src.Length; i++) arr.SetValue(CloneValue(src.GetValue(i), null, map), i);
                return arr;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value) list.Add(CloneValue(item, null, map));
                return list;
            }
            if (type.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(type))
            {
                object copy = fresh != null && fresh.GetType() == type ? fresh : NewSerialized(type);
                CopyFields(value, copy, map);
                return copy;
            }
            return fresh; // not serialized by Unity: the new object keeps its own initial value
        }

        // ---- coroutines ----
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            s_Coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutine(MonoBehaviour owner, Coroutine co)
        {
            if (co == null) return;
            Finish(co);
        }
        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine co in s_Coroutines.Where(c => c.m_Owner == owner && c.m_Root == routine).ToList()) Finish(co);
        }
        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine co in s_Coroutines.Where(c => c.m_Owner == owner).ToList()) Finish(co);
        }
        private static void Finish(Coroutine co)
        {
            co.m_Done = true;
            s_Coroutines.Remove(co);
        }

        private static void RunCoroutines(bool endOfFrame)
        {
            foreach (Coroutine co in s_Coroutines.ToArray())
            {
                if (co.m_Done || co.m_LastFrame == Time.frameCount && !endOfFrame) continue;
                if (co.m_EndOfFrame != endOfFrame) continue;
                if (co.IsWaiting()) continue;
                Step(co);
            }
        }

        private static void Step(Coroutine co)
        {
            co.m_LastFrame = Time.frameCount;
            co.m_EndOfFrame = false;
            co.m_Wait = null;
            while (!co.m_Done)
            {
                if (!IsAlive(co.m_Owner)) { Finish(co); return; }
                IEnumerator top = co.m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish(co);
                    return;
                }
                if (!more)
                {
                    co.m_Stack.Pop();
                    if (co.m_Stack.Count == 0) { Finish(co); return; }
                    continue;
                }
                object current = top.Current;
                switch (current)
                {
                    case null:
                        return;
                    case Coroutine inner:
                        if (inner.m_Done) continue;
                        co.m_Wait = inner;
                        return;
                    case WaitForSeconds ws:
                        co.m_ResumeAt = Time.time + ws.m_Seconds;
                        co.m_Wait = ws;
                        return;
                    case WaitForEndOfFrame _:
                        co.m_EndOfFrame = true;
                        return;
                    case AsyncOperation op:
                        if (op.isDone) continue;
                        co.m_Wait = op;
                        return;
                    case IEnumerator nested:
                        co.m_Stack.Push(nested);
                        continue;
                    default:
                        return;
                }
            }
        }

        // ---- reset (tests) ----
        // Destroys every object of every scene, DontDestroyOnLoad included, and forgets pending work, the awaits
        // of the objects gone included (a new main-thread context: what was posted to the old one never runs).
        public static void Reset()
        {
            s_Context = null;
            foreach (GameObject root in AllRoots().ToList()) DestroyNow(root);
            s_Roots.Clear();
            s_PendingDestroy.Clear();
            s_PendingStart.Clear();
            s_Coroutines.Clear();
            s_Later.Clear();
            UIElements.ScheduledItem.s_Active.Clear();
            s_Behaviours.Clear();
            s_Awoken.Clear();
            s_EnabledNotified.Clear();
            QuitRequested = false;
            ExitCode = 0;
            SceneManager.ResetScenes();
        }

        private sealed class MainThreadContext : SynchronizationContext
        {
            private readonly ConcurrentQueue<(SendOrPostCallback, object)> m_Queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) => m_Queue.Enqueue((d, state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (Environment.CurrentManagedThreadId == MainThreadId) { d(state); return; }
                using var done = new ManualResetEventSlim();
                Post(s => { try { d(s); } finally { done.Set(); } }, state);
                done.Wait();
            }
            public override SynchronizationContext CreateCopy() => this;
            public void Drain()
            {
                int n = m_Queue.Count;
                while (n-- > 0 && m_Queue.TryDequeue(out var item))
                {
                    try { item.Item1(item.Item2); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }
    }
}
