// Stand-in for Unity's UI Toolkit: a tree of elements that keeps classes, inline style, enabled
// state, texts and values, sends events along the tree and runs scheduled work in the frames.
// There is no layout: bounds are empty and picking finds nothing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public enum PickingMode { Position, Ignore }
    public enum DisplayStyle { Flex, None }
    public enum TrickleDown { NoTrickleDown, TrickleDown }

    public struct StyleEnum<T> where T : struct
    {
        public T value;
        public StyleEnum(T v) => value = v;
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.value.Equals(b.value);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !(a == b);
        public override bool Equals(object o) => o is StyleEnum<T> s && this == s;
        public override int GetHashCode() => value.GetHashCode();
    }

    public struct Length
    {
        public float value;
        public bool percent;
        public static Length Percent(float value) => new Length { value = value, percent = true };
    }

    public struct StyleLength
    {
        public Length value;
        public static implicit operator StyleLength(float v) => new StyleLength { value = new Length { value = v } };
        public static implicit operator StyleLength(Length v) => new StyleLength { value = v };
    }

    public struct StyleBackground
    {
        public Texture2D texture;
        public static implicit operator StyleBackground(Texture2D t) => new StyleBackground { texture = t };
    }

    public sealed class IStyle
    {
        public StyleEnum<DisplayStyle> display;
        public StyleLength width, height;
        public StyleBackground backgroundImage;
    }

    public sealed class ResolvedStyle
    {
        readonly VisualElement element;
        internal ResolvedStyle(VisualElement e) => element = e;
        /// <summary>
        /// Reads only the inline style, unlike Unity, which also resolves style sheets and
        /// inherited values.
        /// </summary>
        public DisplayStyle display => element.style.display.value;
    }

    public sealed class StyleSheet : Object { }

    public interface IPanel
    {
        VisualElement visualTree { get; }
        VisualElement Pick(Vector2 point);
    }

    sealed class Panel : IPanel
    {
        public VisualElement visualTree { get; set; }
        /// <summary>
        /// Picking always gives null in this stub, while Unity returns the topmost pickable element
        /// under the point.
        /// </summary>
        public VisualElement Pick(Vector2 point) => null;
    }

    public static class RuntimePanelUtils
    {
        /// <summary>
        /// Returns the screen point unchanged, whereas Unity flips the y axis and applies the
        /// panel's scaling.
        /// </summary>
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screen) => screen;
    }

    public delegate void EventCallback<in T>(T e);

    public abstract class EventBase : IDisposable
    {
        public VisualElement target;
        public void Dispose() { }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        /// <summary>
        /// Makes a fresh event on each call, and Dispose does nothing; Unity takes events from a
        /// pool and returns them to it on Dispose.
        /// </summary>
        public static T GetPooled() => new T();
    }

    public sealed class NavigationSubmitEvent : EventBase<NavigationSubmitEvent> { }
    public sealed class PointerCaptureOutEvent : EventBase<PointerCaptureOutEvent> { }

    public sealed class KeyDownEvent : EventBase<KeyDownEvent>
    {
        public KeyCode keyCode;
    }

    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue, newValue;
    }

    public interface IVisualElementScheduledItem
    {
        IVisualElementScheduledItem StartingIn(long delayMs);
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action action);
    }

    sealed class Scheduled : IVisualElementScheduledItem, IVisualElementScheduler
    {
        public Action action;
        public float due;
        public IVisualElementScheduledItem Execute(Action a)
        {
            var item = new Scheduled { action = a, due = Time.time };
            VisualElement.scheduled.Add(item);
            return item;
        }
        public IVisualElementScheduledItem StartingIn(long delayMs)
        {
            due = Time.time + delayMs / 1000f;
            return this;
        }
    }

    public sealed class UQueryBuilder<T> where T : VisualElement
    {
        readonly List<T> found;
        internal UQueryBuilder(IEnumerable<T> items) => found = items.ToList();
        public UQueryBuilder<T> Where(Func<T, bool> selector) => new UQueryBuilder<T>(found.Where(selector));
        public void ForEach(Action<T> action) => found.ForEach(action);
        public T Last() => found.LastOrDefault();
        public List<T> ToList() => found.ToList();
    }

    public class VisualElement
    {
        internal static readonly List<Scheduled> scheduled = new List<Scheduled>();
        readonly List<VisualElement> children = new List<VisualElement>();
        readonly List<(Type type, Delegate callback, TrickleDown phase)> callbacks = new List<(Type, Delegate, TrickleDown)>();
        internal IPanel ownPanel;
        readonly HashSet<string> classes = new HashSet<string>();
        public readonly IStyle style = new IStyle();
        public readonly List<StyleSheet> styleSheets = new List<StyleSheet>();
        public PickingMode pickingMode;
        public object userData;
        public bool focusable;
        public Vector2 scrollOffset;
        public VisualElement parent { get; private set; }
        public bool enabledSelf { get; private set; } = true;
        public bool enabledInHierarchy => enabledSelf && (parent == null || parent.enabledInHierarchy);
        public ResolvedStyle resolvedStyle => new ResolvedStyle(this);
        /// <summary>
        /// Always an empty rectangle in this stub, since it has no layout; Unity gives the
        /// element's laid-out bounds.
        /// </summary>
        public Rect worldBound => default;
        public IPanel panel => ownPanel ?? parent?.panel;
        public IVisualElementScheduler schedule => new Scheduled();
        public int childCount => children.Count;
        public VisualElement this[int index] => children[index];

        public void Add(VisualElement child)
        {
            child.parent?.children.Remove(child);
            child.parent = this;
            children.Add(child);
        }

        public void Clear()
        {
            foreach (var c in children) c.parent = null;
            children.Clear();
        }

        public bool Contains(VisualElement child)
        {
            for (var e = child; e != null; e = e.parent)
                if (e == this) return true;
            return false;
        }

        public void SendToBack()
        {
            parent.children.Remove(this);
            parent.children.Insert(0, this);
        }

        public void AddToClassList(string c) => classes.Add(c);
        public void RemoveFromClassList(string c) => classes.Remove(c);
        public void EnableInClassList(string c, bool on) { if (on) classes.Add(c); else classes.Remove(c); }
        public void SetEnabled(bool value) => enabledSelf = value;

        public UQueryBuilder<T> Query<T>() where T : VisualElement => new UQueryBuilder<T>(Descendants().OfType<T>());

        IEnumerable<VisualElement> Descendants() => new[] { this }.Concat(children.SelectMany(c => c.Descendants()));

        public void RegisterCallback<T>(EventCallback<T> callback, TrickleDown phase = TrickleDown.NoTrickleDown) where T : EventBase<T>, new() =>
            callbacks.Add((typeof(T), callback, phase));

        // Trickle-down callbacks from the root to the target, then the others back up to the root.
        public void SendEvent(EventBase e)
        {
            e.target ??= this;
            var path = new List<VisualElement>();
            for (var v = e.target; v != null; v = v.parent) path.Add(v);
            foreach (var v in Enumerable.Reverse(path)) v.Invoke(e, TrickleDown.TrickleDown);
            foreach (var v in path) v.Invoke(e, TrickleDown.NoTrickleDown);
            e.target.Default(e);
        }

        void Invoke(EventBase e, TrickleDown phase)
        {
            foreach (var (type, callback, at) in callbacks.ToList())
                if (type == e.GetType() && at == phase) callback.DynamicInvoke(e);
        }

        internal virtual void Default(EventBase e) { }

        internal static void RunScheduled()
        {
            foreach (var item in scheduled.Where(s => s.due <= Time.time).ToList())
            {
                scheduled.Remove(item);
                item.action();
            }
        }
    }

    public class TextElement : VisualElement
    {
        public string text = "";
    }

    public class Label : TextElement
    {
        public Label(string text = "") => this.text = text;
    }

    public class Button : TextElement
    {
        public event Action clicked;
        public Button(Action clickEvent = null) => clicked = clickEvent;

        // A submit clicks an enabled button.
        internal override void Default(EventBase e)
        {
            if (e is NavigationSubmitEvent && enabledInHierarchy) clicked?.Invoke();
        }
    }

    public class ScrollView : VisualElement { }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
    }

    public class BaseField<T> : VisualElement, INotifyValueChanged<T>
    {
        public string label;
        T current;

        public T value
        {
            get => current;
            set
            {
                if (EqualityComparer<T>.Default.Equals(current, value)) return;
                var change = new ChangeEvent<T> { previousValue = current, newValue = value, target = this };
                current = value;
                // The change event is sent even when the field is in no panel; Unity then only
                // sets the value and sends nothing.
                SendEvent(change);
            }
        }
    }

    public static class NotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            ((VisualElement)control).RegisterCallback(callback);
            return true;
        }
    }

    public class TextField : BaseField<string>
    {
        /// <summary>
        /// Stored only: the text is never cut to this length, as Unity's text field does.
        /// </summary>
        public int maxLength = -1;
        public bool isPasswordField;
        public TextField() => value = "";
    }

    public class Slider : BaseField<float>
    {
        public readonly float lowValue, highValue;
        /// <summary>
        /// Values are not clamped to the low and high range here, unlike Unity's slider.
        /// </summary>
        public Slider(string label, float start, float end)
        {
            this.label = label;
            lowValue = start;
            highValue = end;
        }
    }

    public class Toggle : BaseField<bool>
    {
        public Toggle(string label) => this.label = label;
    }

    public class UIDocument : MonoBehaviour
    {
        VisualElement root;
        public VisualElement rootVisualElement
        {
            get
            {
                if (root != null) return root;
                var panel = new Panel { visualTree = new VisualElement() };
                root = new VisualElement();
                panel.visualTree.ownPanel = panel;
                panel.visualTree.Add(root);
                return root;
            }
        }
    }
}
