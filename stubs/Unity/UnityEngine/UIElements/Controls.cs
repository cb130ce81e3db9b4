// Stand-in for UI Toolkit's style values, events and controls (Label, Button, TextField, Toggle, DropdownField,
// SliderInt, IntegerField, RadioButtonGroup, ScrollView, Image, TemplateContainer).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    // ---- style values ----
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Wrap { NoWrap, Wrap, WrapReverse }
    public enum WhiteSpace { Normal, NoWrap }
    public enum LengthUnit { Pixel, Percent }

    public struct Length : IEquatable<Length>
    {
        public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }
        public float value { get; set; }
        public LengthUnit unit { get; set; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static implicit operator Length(float value) => new Length(value);
        public bool Equals(Length other) => value.Equals(other.value) && unit == other.unit;
        public override bool Equals(object obj) => obj is Length l && Equals(l);
        public override int GetHashCode() => value.GetHashCode() ^ (int)unit;
        public override string ToString() => unit == LengthUnit.Percent ? value + "%" : value + "px";
    }

    public struct StyleEnum<T> : IEquatable<StyleEnum<T>> where T : struct, IConvertible
    {
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public T value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static implicit operator StyleEnum<T>(StyleKeyword keyword) => new StyleEnum<T>(keyword);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.Equals(b);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !a.Equals(b);
        public bool Equals(StyleEnum<T> other) => keyword == other.keyword && EqualityComparer<T>.Default.Equals(value, other.value);
        public override bool Equals(object obj) => obj is StyleEnum<T> s && Equals(s);
        public override int GetHashCode() => value.GetHashCode() ^ (int)keyword;
    }

    // No layout engine and no renderer: sizes, colours and translations are taken and not kept.
    public struct StyleLength
    {
        public StyleLength(float v) { }
        public StyleLength(Length v) { }
        public StyleLength(StyleKeyword keyword) { }
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword keyword) => new StyleLength(keyword);
    }

    public struct StyleFloat
    {
        public StyleFloat(float v) { }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
    }

    public struct StyleColor
    {
        public StyleColor(Color v) { }
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
    }

    public struct Translate
    {
        public Translate(Length x, Length y) { }
    }

    public struct StyleTranslate
    {
        public StyleTranslate(Translate v) { }
    }

    public interface IStyle
    {
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleColor color { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleEnum<Wrap> flexWrap { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleTranslate translate { get; set; }
    }

    // The inline style: unset values carry the Null keyword, as in UI Toolkit.
    internal sealed class InlineStyle : IStyle
    {
        public StyleEnum<DisplayStyle> display { get; set; } = StyleKeyword.Null;
        public StyleEnum<Visibility> visibility { get; set; } = StyleKeyword.Null;
        public StyleLength width { get; set; } = StyleKeyword.Null;
        public StyleLength height { get; set; } = StyleKeyword.Null;
        public StyleLength left { get; set; } = StyleKeyword.Null;
        public StyleLength top { get; set; } = StyleKeyword.Null;
        public StyleColor color { get; set; }
        public StyleColor backgroundColor { get; set; }
        public StyleFloat flexGrow { get; set; }
        public StyleEnum<FlexDirection> flexDirection { get; set; } = StyleKeyword.Null;
        public StyleEnum<Wrap> flexWrap { get; set; } = StyleKeyword.Null;
        public StyleEnum<WhiteSpace> whiteSpace { get; set; } = StyleKeyword.Null;
        public StyleEnum<TextAnchor> unityTextAlign { get; set; } = StyleKeyword.Null;
        public StyleTranslate translate { get; set; }
    }

    // ---- events ----
    public abstract class EventBase : IDisposable
    {
        public VisualElement target { get; internal set; }
        public virtual bool bubbles => true;
        public bool isPropagationStopped { get; private set; }
        public void StopPropagation() => isPropagationStopped = true;
        public void Dispose() { }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        /// <summary>
        /// GetPooled always makes a new event and Dispose does nothing, whereas UI Toolkit takes
        /// events from a pool and returns them on Dispose.
        /// </summary>
        public static T GetPooled() => new T();
    }

    public class ClickEvent : EventBase<ClickEvent> { }

    public class KeyDownEvent : EventBase<KeyDownEvent>
    {
        public KeyCode keyCode { get; set; }
    }

    public class MouseEnterEvent : EventBase<MouseEnterEvent> { public override bool bubbles => false; }
    public class MouseLeaveEvent : EventBase<MouseLeaveEvent> { public override bool bubbles => false; }

    public class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public override bool bubbles => false;
    }

    public class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; set; }
        public T newValue { get; set; }
        public static ChangeEvent<T> GetPooled(T previousValue, T newValue) =>
            new ChangeEvent<T> { previousValue = previousValue, newValue = newValue };
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is VisualElement element)) return false;
            element.RegisterCallback(callback);
            return true;
        }
    }

    // ---- controls ----
    public class TextElement : VisualElement
    {
        public virtual string text { get; set; } = "";
        public bool enableRichText { get; set; } = true;
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text; }
    }

    public class Button : TextElement
    {
        public event Action clicked;
        public Button() { }
        public Button(Action clickEvent) { clicked += clickEvent; }

        protected override void ExecuteDefaultAction(EventBase evt)
        {
            if (evt is ClickEvent && enabledInHierarchy) clicked?.Invoke();
        }
    }

    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        private TValueType m_Value;

        public virtual TValueType value
        {
            get => m_Value;
            // This setter hands the change event to SendEvent without looking at the panel.
            // Unity's field sends it only when the element is attached to a panel and otherwise
            // just stores the value.
            set
            {
                TValueType coerced = Coerce(value);
                if (EqualityComparer<TValueType>.Default.Equals(m_Value, coerced)) return;
                TValueType previous = m_Value;
                m_Value = coerced;
                SendEvent(ChangeEvent<TValueType>.GetPooled(previous, coerced));
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue) => m_Value = Coerce(newValue);
        protected virtual TValueType Coerce(TValueType v) => v;
    }

    public class TextField : BaseField<string>
    {
        public TextField() { SetValueWithoutNotify(""); }
        public int maxLength { get; set; } = -1;
        public string text => value;
        protected override string Coerce(string v)
        {
            v ??= "";
            return maxLength >= 0 && v.Length > maxLength ? v.Substring(0, maxLength) : v;
        }
    }

    public class Toggle : BaseField<bool> { }

    public class IntegerField : BaseField<int> { }

    public class SliderInt : BaseField<int>
    {
        public int lowValue { get; set; }
        public int highValue { get; set; } = 10;
        protected override int Coerce(int v) => Mathf.Clamp(v, Math.Min(lowValue, highValue), Math.Max(lowValue, highValue));
    }

    public class DropdownField : BaseField<string>
    {
        public DropdownField() { }
        public DropdownField(List<string> choices, string defaultValue)
        {
            this.choices = choices;
            SetValueWithoutNotify(defaultValue);
        }
        public DropdownField(List<string> choices, int defaultIndex)
        {
            this.choices = choices;
            SetValueWithoutNotify(choices != null && defaultIndex >= 0 && defaultIndex < choices.Count ? choices[defaultIndex] : null);
        }
        public List<string> choices { get; set; } = new List<string>();
        public int index
        {
            get => choices?.IndexOf(value) ?? -1;
            set => this.value = choices != null && value >= 0 && value < choices.Count ? choices[value] : null;
        }
    }

    public class RadioButtonGroup : BaseField<int>
    {
        public RadioButtonGroup() { SetValueWithoutNotify(-1); }
        public IEnumerable<string> choices { get; set; } = new List<string>();
    }

    public class ScrollView : VisualElement
    {
        private readonly VisualElement m_Content = new VisualElement { name = "unity-content-container" };
        public ScrollView() { hierarchy.Add(m_Content); }
        public override VisualElement contentContainer => m_Content;
        public void ScrollTo(VisualElement child) { }   // no layout: nothing to scroll

        // The element's own children (the content container), not its content.
        internal Hierarchy hierarchy => new Hierarchy(this);
    }

    /// <summary>
    /// Only Add is offered, and only ScrollView exposes a hierarchy, internally. In UI Toolkit
    /// every VisualElement has a public hierarchy that also inserts, removes and lists its own
    /// children.
    /// </summary>
    public readonly struct Hierarchy
    {
        private readonly VisualElement m_Owner;
        internal Hierarchy(VisualElement owner) { m_Owner = owner; }
        public void Add(VisualElement child) => m_Owner.AddToHierarchy(child);
    }

    public class Image : VisualElement
    {
        public Sprite sprite { get; set; }
    }

    public class TemplateContainer : VisualElement { }
}
