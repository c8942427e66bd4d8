// Stands in for the Unity engine: UI Toolkit events, callbacks and their dispatch (trickle down, target, bubble up).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UnityEngine.UIElements
{
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public enum PropagationPhase { None, TrickleDown, AtTarget, DefaultActionAtTarget, BubbleUp, DefaultAction }
    [Flags] public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }
    public delegate void EventCallback<in TEventType>(TEventType evt);
    public delegate void EventCallback<in TEventType, in TCallbackArgs>(TEventType evt, TCallbackArgs userArgs);

    public abstract class CallbackEventHandler : IEventHandler
    {
        internal sealed class Entry { public Type type; public Delegate key; public object args; public bool trickle; public Action<EventBase> call; }
        internal readonly List<Entry> callbacks = new List<Entry>();
        public void RegisterCallback<TEventType>(EventCallback<TEventType> cb, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            var trickle = useTrickleDown == TrickleDown.TrickleDown;
            if (callbacks.Any(c => c.type == typeof(TEventType) && Equals(c.key, cb) && c.trickle == trickle)) return;
            callbacks.Add(new Entry { type = typeof(TEventType), key = cb, trickle = trickle, call = e => cb((TEventType)e) });
        }
        public void RegisterCallback<TEventType, TUserArgsType>(EventCallback<TEventType, TUserArgsType> cb, TUserArgsType userArgs, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            var trickle = useTrickleDown == TrickleDown.TrickleDown;
            callbacks.RemoveAll(c => c.type == typeof(TEventType) && Equals(c.key, cb) && c.trickle == trickle);
            callbacks.Add(new Entry { type = typeof(TEventType), key = cb, args = userArgs, trickle = trickle, call = e => cb((TEventType)e, userArgs) });
        }
        public void RegisterCallbackOnce<TEventType>(EventCallback<TEventType> cb, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            EventCallback<TEventType> once = null;
            once = e => { UnregisterCallback(once, useTrickleDown); cb(e); };
            RegisterCallback(once, useTrickleDown);
        }
        public void UnregisterCallback<TEventType>(EventCallback<TEventType> cb, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
            => callbacks.RemoveAll(c => c.type == typeof(TEventType) && Equals(c.key, cb) && c.trickle == (useTrickleDown == TrickleDown.TrickleDown));
        public void UnregisterCallback<TEventType, TUserArgsType>(EventCallback<TEventType, TUserArgsType> cb, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
            => callbacks.RemoveAll(c => c.type == typeof(TEventType) && Equals(c.key, cb) && c.trickle == (useTrickleDown == TrickleDown.TrickleDown));
        public virtual void SendEvent(EventBase e) { if (this is VisualElement v) Dispatch.Send(v, e); }
        public bool HasTrickleDownHandlers() => callbacks.Any(c => c.trickle);
        public bool HasBubbleUpHandlers() => callbacks.Any(c => !c.trickle);
        internal void Invoke(EventBase e, bool trickle)
        {
            foreach (var c in callbacks.ToArray())
            {
                if (e.isImmediatePropagationStopped) return;
                if (c.trickle != trickle || !c.type.IsInstanceOfType(e) || !callbacks.Contains(c)) continue;
                c.call(e);
            }
        }
        protected virtual void ExecuteDefaultAction(EventBase evt) { }
        protected virtual void ExecuteDefaultActionAtTarget(EventBase evt) { }
        protected virtual void HandleEventBubbleUp(EventBase evt) { }
        protected virtual void HandleEventTrickleDown(EventBase evt) { }
        internal void Defaults(EventBase e, bool atTarget) { if (atTarget) ExecuteDefaultActionAtTarget(e); ExecuteDefaultAction(e); }
        internal void BubbleHandler(EventBase e) => HandleEventBubbleUp(e);
        internal void TrickleHandler(EventBase e) => HandleEventTrickleDown(e);
    }

    static class Dispatch
    {
        static bool Blocked(VisualElement target, EventBase e) =>
            !target.enabledInHierarchy && (e is IPointerEvent || e is IMouseEvent || e is IKeyboardEvent || e is INavigationEvent || e is ClickEvent || e is WheelEvent);

        internal static void Send(VisualElement target, EventBase e)
        {
            if (target == null || e == null || Blocked(target, e)) return;
            e.target = target;
            var path = new List<VisualElement>();
            for (var p = target.hierarchy.parent; p != null; p = p.hierarchy.parent) path.Add(p);
            if (e.tricklesDown)
            {
                e.propagationPhase = PropagationPhase.TrickleDown;
                for (int i = path.Count - 1; i >= 0 && !e.isPropagationStopped; i--) { e.currentTarget = path[i]; path[i].TrickleHandler(e); path[i].Invoke(e, true); }
            }
            if (!e.isPropagationStopped)
            {
                e.propagationPhase = PropagationPhase.AtTarget; e.currentTarget = target;
                target.TrickleHandler(e); target.Invoke(e, true);
                if (!e.isPropagationStopped) { target.Invoke(e, false); target.BubbleHandler(e); }
            }
            if (e.bubbles)
            {
                e.propagationPhase = PropagationPhase.BubbleUp;
                foreach (var p in path) { if (e.isPropagationStopped) break; e.currentTarget = p; p.Invoke(e, false); p.BubbleHandler(e); }
            }
            if (!e.isDefaultPrevented)
            {
                e.propagationPhase = PropagationPhase.DefaultActionAtTarget; e.currentTarget = target;
                target.Defaults(e, true);
                e.propagationPhase = PropagationPhase.DefaultAction;
                if (e.bubbles) foreach (var p in path) { if (e.isPropagationStopped) break; p.Defaults(e, false); }
            }
            e.currentTarget = null; e.propagationPhase = PropagationPhase.None;
        }
    }

    public abstract class EventBase : IDisposable
    {
        static long lastId;
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        public PropagationPhase propagationPhase { get; internal set; }
        public long timestamp { get; } = (long)(Time.unscaledTimeAsDouble * 1000);
        public bool bubbles { get; protected set; } = true;
        public bool tricklesDown { get; protected set; } = true;
        public bool isPropagationStopped { get; private set; }
        public bool isImmediatePropagationStopped { get; private set; }
        public bool isDefaultPrevented { get; private set; }
        public bool dispatch => propagationPhase != PropagationPhase.None;
        public virtual long eventTypeId => GetType().GetHashCode();
        public void StopPropagation() => isPropagationStopped = true;
        public void StopImmediatePropagation() { isPropagationStopped = true; isImmediatePropagationStopped = true; }
        internal bool focusIgnored;
        /// <summary>
        /// Dispose does nothing in this stub, while in Unity disposing a pooled event releases it
        /// back to its pool.
        /// </summary>
        public void Dispose() { }
    }
    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        /// <summary>
        /// Always builds a fresh instance, while Unity takes the event from a pool and resets its
        /// state.
        /// </summary>
        public static T GetPooled() => new T();
        /// <summary>
        /// The id here is the type's hash code, while Unity assigns each event type its own id from
        /// a counter when the type is registered.
        /// </summary>
        public static long TypeId() => typeof(T).GetHashCode();
        public override long eventTypeId => TypeId();
    }

    public interface IPointerEvent
    {
        int pointerId { get; } string pointerType { get; } bool isPrimary { get; } int button { get; } int pressedButtons { get; }
        Vector3 position { get; } Vector3 localPosition { get; } Vector3 deltaPosition { get; } int clickCount { get; }
        EventModifiers modifiers { get; } bool shiftKey { get; } bool ctrlKey { get; } bool altKey { get; } bool commandKey { get; } bool actionKey { get; }
    }
    public interface IMouseEvent { Vector2 mousePosition { get; } Vector2 localMousePosition { get; } int button { get; } EventModifiers modifiers { get; } }
    public interface IKeyboardEvent { KeyCode keyCode { get; } char character { get; } EventModifiers modifiers { get; } }
    public interface INavigationEvent { }
    public interface IPanelChangedEvent { }
    public interface IFocusEvent { Focusable relatedTarget { get; } }
    public interface IChangeEvent { }

    public static class PointerType { public const string mouse = "mouse"; public const string touch = "touch"; public const string pen = "pen"; public const string unknown = ""; }

    public abstract class PointerEventBase<T> : EventBase<T>, IPointerEvent where T : PointerEventBase<T>, new()
    {
        public int pointerId { get; set; }
        public string pointerType { get; set; } = PointerType.mouse;
        public bool isPrimary { get; set; } = true;
        public int button { get; set; }
        public int pressedButtons { get; set; }
        public Vector3 position { get; set; }
        /// <summary>
        /// Converts from the target's space, while Unity gives this position in the coordinate
        /// space of the current target.
        /// </summary>
        public Vector3 localPosition => target is VisualElement v ? (Vector3)v.WorldToLocal(position) : position;
        public Vector3 deltaPosition { get; set; }
        public int clickCount { get; set; }
        public EventModifiers modifiers { get; set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
        public bool ctrlKey => (modifiers & EventModifiers.Control) != 0;
        public bool altKey => (modifiers & EventModifiers.Alt) != 0;
        public bool commandKey => (modifiers & EventModifiers.Command) != 0;
        public bool actionKey => ctrlKey || commandKey;
        public static T GetPooled(IPointerEvent from)
        {
            var e = new T();
            if (from != null) { e.pointerId = from.pointerId; e.pointerType = from.pointerType; e.isPrimary = from.isPrimary; e.button = from.button; e.pressedButtons = from.pressedButtons; e.position = from.position; e.deltaPosition = from.deltaPosition; e.clickCount = from.clickCount; e.modifiers = from.modifiers; }
            return e;
        }
        /// <summary>
        /// Copies only position, button and click count from the system event, so modifiers,
        /// pointer id and pointer type keep their defaults; Unity fills these from the system event
        /// as well.
        /// </summary>
        public static T GetPooled(Event systemEvent) => new T { position = systemEvent.mousePosition, button = systemEvent.button, clickCount = systemEvent.clickCount };
    }
    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed class PointerCancelEvent : PointerEventBase<PointerCancelEvent> { }
    public sealed class PointerOverEvent : PointerEventBase<PointerOverEvent> { }
    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent> { public PointerEnterEvent() { bubbles = false; } }
    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent> { public PointerLeaveEvent() { bubbles = false; } }
    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }
    public sealed class PointerCaptureEvent : EventBase<PointerCaptureEvent> { public int pointerId { get; set; } public IEventHandler relatedTarget { get; set; } }
    public sealed class PointerCaptureOutEvent : EventBase<PointerCaptureOutEvent> { public int pointerId { get; set; } public IEventHandler relatedTarget { get; set; } }

    public abstract class MouseEventBase<T> : EventBase<T>, IMouseEvent where T : MouseEventBase<T>, new()
    {
        public Vector2 mousePosition { get; set; }
        /// <summary>
        /// Converts from the target's space, while Unity gives this position in the coordinate
        /// space of the current target.
        /// </summary>
        public Vector2 localMousePosition => target is VisualElement v ? v.WorldToLocal(mousePosition) : mousePosition;
        public int button { get; set; }
        public int clickCount { get; set; }
        public int pressedButtons { get; set; }
        public EventModifiers modifiers { get; set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
        public bool ctrlKey => (modifiers & EventModifiers.Control) != 0;
        public bool altKey => (modifiers & EventModifiers.Alt) != 0;
        public bool commandKey => (modifiers & EventModifiers.Command) != 0;
        public bool actionKey => ctrlKey || commandKey;
    }
    public sealed class WheelEvent : MouseEventBase<WheelEvent> { public Vector3 delta { get; set; } }

    public abstract class KeyboardEventBase<T> : EventBase<T>, IKeyboardEvent where T : KeyboardEventBase<T>, new()
    {
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
        public bool ctrlKey => (modifiers & EventModifiers.Control) != 0;
        public bool altKey => (modifiers & EventModifiers.Alt) != 0;
        public bool commandKey => (modifiers & EventModifiers.Command) != 0;
        public bool actionKey => ctrlKey || commandKey;
        public static T GetPooled(char c, KeyCode k, EventModifiers m) => new T { character = c, keyCode = k, modifiers = m };
    }
    public sealed class KeyDownEvent : KeyboardEventBase<KeyDownEvent> { }
    public sealed class KeyUpEvent : KeyboardEventBase<KeyUpEvent> { }

    public enum NavigationDeviceType { Unspecified, Keyboard, NonKeyboard }
    public abstract class NavigationEventBase<T> : EventBase<T>, INavigationEvent where T : NavigationEventBase<T>, new()
    {
        public EventModifiers modifiers { get; set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
        public bool ctrlKey => (modifiers & EventModifiers.Control) != 0;
        public bool altKey => (modifiers & EventModifiers.Alt) != 0;
        public bool commandKey => (modifiers & EventModifiers.Command) != 0;
        public bool actionKey => ctrlKey || commandKey;
    }
    public sealed class NavigationSubmitEvent : NavigationEventBase<NavigationSubmitEvent> { }
    public sealed class NavigationCancelEvent : NavigationEventBase<NavigationCancelEvent> { }
    public sealed class NavigationMoveEvent : NavigationEventBase<NavigationMoveEvent>
    {
        public enum Direction { None, Left, Up, Right, Down, Next, Previous }
        public Direction direction { get; set; }
        public Vector2 move { get; set; }
        public static NavigationMoveEvent GetPooled(Vector2 move) => new NavigationMoveEvent { move = move, direction = Math.Abs(move.x) > Math.Abs(move.y) ? (move.x > 0 ? Direction.Right : Direction.Left) : move.y > 0 ? Direction.Up : move.y < 0 ? Direction.Down : Direction.None };
        public static NavigationMoveEvent GetPooled(Direction d, EventModifiers m = EventModifiers.None) => new NavigationMoveEvent { direction = d, modifiers = m };
    }

    public abstract class FocusEventBase<T> : EventBase<T>, IFocusEvent where T : FocusEventBase<T>, new() { public Focusable relatedTarget { get; set; } public FocusChangeDirection direction { get; set; } }
    public class FocusChangeDirection { }
    public sealed class FocusInEvent : FocusEventBase<FocusInEvent> { }
    public sealed class FocusOutEvent : FocusEventBase<FocusOutEvent> { }
    public sealed class FocusEvent : FocusEventBase<FocusEvent> { public FocusEvent() { bubbles = false; } }
    public sealed class BlurEvent : FocusEventBase<BlurEvent> { public BlurEvent() { bubbles = false; } }

    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent> { public GeometryChangedEvent() { bubbles = false; tricklesDown = false; } public Rect oldRect { get; set; } public Rect newRect { get; set; } public int layoutPass { get; set; } }
    public sealed class AttachToPanelEvent : EventBase<AttachToPanelEvent>, IPanelChangedEvent { public AttachToPanelEvent() { bubbles = false; tricklesDown = false; } public IPanel originPanel { get; set; } public IPanel destinationPanel { get; set; } }
    public sealed class DetachFromPanelEvent : EventBase<DetachFromPanelEvent>, IPanelChangedEvent { public DetachFromPanelEvent() { bubbles = false; tricklesDown = false; } public IPanel originPanel { get; set; } public IPanel destinationPanel { get; set; } }
    public sealed class CustomStyleResolvedEvent : EventBase<CustomStyleResolvedEvent> { public CustomStyleResolvedEvent() { bubbles = false; tricklesDown = false; } public ICustomStyle customStyle => (target as VisualElement)?.customStyle; }
    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>, IChangeEvent
    {
        public T previousValue { get; set; }
        public T newValue { get; set; }
        public static ChangeEvent<T> GetPooled(T previous, T next) => new ChangeEvent<T> { previousValue = previous, newValue = next };
    }
    public sealed class InputEvent : EventBase<InputEvent> { public string previousData { get; set; } public string newData { get; set; } }
    public abstract class TransitionEventBase<T> : EventBase<T> where T : TransitionEventBase<T>, new() { public StylePropertyNameCollection stylePropertyNames { get; } = new StylePropertyNameCollection(); public double elapsedTime { get; set; } }
    public class StylePropertyNameCollection : List<StylePropertyName> { public bool Contains(string n) => this.Any(x => x.ToString() == n); }
    public sealed class TransitionEndEvent : TransitionEventBase<TransitionEndEvent> { }
    public sealed class TransitionCancelEvent : TransitionEventBase<TransitionCancelEvent> { }
    public sealed class PointerUpLinkTagEvent : PointerEventBase<PointerUpLinkTagEvent> { public string linkID { get; set; } public string linkText { get; set; } }

    // ---- value notification ----
    public interface INotifyValueChanged<T> { T value { get; set; } void SetValueWithoutNotify(T v); }
    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> cb)
        { if (control is CallbackEventHandler h) { h.RegisterCallback(cb); return true; } return false; }
        public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> cb)
        { if (control is CallbackEventHandler h) { h.UnregisterCallback(cb); return true; } return false; }
    }

    // ---- manipulators ----
    public interface IManipulator { VisualElement target { get; set; } }
    public abstract class Manipulator : IManipulator
    {
        VisualElement t;
        public VisualElement target { get => t; set { if (t != null) UnregisterCallbacksFromTarget(); t = value; if (t != null) RegisterCallbacksOnTarget(); } }
        protected abstract void RegisterCallbacksOnTarget();
        protected abstract void UnregisterCallbacksFromTarget();
    }
    public enum MouseButton { LeftMouse, RightMouse, MiddleMouse }

    /// <summary>Turns a click (or a navigation submit) on its target into <see cref="clicked"/>.</summary>
    public class Clickable : Manipulator
    {
        public event Action clicked;
        public event Action<EventBase> clickedWithEventInfo;
        public Clickable(Action handler) { clicked += handler; }
        public Clickable(Action<EventBase> handler) { clickedWithEventInfo += handler; }
        /// <summary>
        /// The delay and interval are ignored, so the handler fires once per click, while Unity
        /// repeats the action while the element is held down.
        /// </summary>
        public Clickable(Action handler, long delay, long interval) : this(handler) { }
        protected override void RegisterCallbacksOnTarget() { target.RegisterCallback<ClickEvent>(OnClick); target.RegisterCallback<NavigationSubmitEvent>(OnSubmit); }
        protected override void UnregisterCallbacksFromTarget() { target.UnregisterCallback<ClickEvent>(OnClick); target.UnregisterCallback<NavigationSubmitEvent>(OnSubmit); }
        void OnClick(ClickEvent e) { if (target.enabledInHierarchy) Invoke(e); }
        void OnSubmit(NavigationSubmitEvent e) { if (target.enabledInHierarchy && e.target == target) Invoke(e); }
        protected void Invoke(EventBase e) { clicked?.Invoke(); clickedWithEventInfo?.Invoke(e); }
    }
}
