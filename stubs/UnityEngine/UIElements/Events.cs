// Stand-in for Unity (UnityEngine.UIElements): events (keyboard, pointer, mouse, click, focus, change, geometry, panel, navigation)
// and their dispatch: trickle down from the root to the target (TrickleDown callbacks), then bubble up from the target to the root.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum PropagationPhase { None, TrickleDown, AtTarget, DefaultActionAtTarget, BubbleUp, DefaultAction }

    public abstract class EventBase : IDisposable
    {
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        public PropagationPhase propagationPhase { get; internal set; }
        public bool bubbles { get; protected set; } = true;
        public bool tricklesDown { get; protected set; } = true;
        public bool isPropagationStopped { get; private set; }
        public bool isImmediatePropagationStopped { get; private set; }
        public bool isDefaultPrevented { get; private set; }
        public bool dispatch { get; internal set; }
        public virtual long eventTypeId => 0;
        /// <summary>
        /// Unity also has StopPropagation, which ends propagation but still lets the current
        /// element's other callbacks run; this stub offers only this stricter form.
        /// </summary>
        public void StopImmediatePropagation() { isPropagationStopped = true; isImmediatePropagationStopped = true; }
        public void PreventDefault() { isDefaultPrevented = true; }
        /// <summary>
        /// In Unity, Dispose hands a pooled event back to its pool; here it does nothing, because
        /// events are never pooled.
        /// </summary>
        public void Dispose() { }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        /// <summary>
        /// Unity numbers each event type from a running counter when the type is first used; this
        /// stub uses the hash code of the type instead, so ids are not small sequential numbers.
        /// </summary>
        static readonly long s_TypeId = typeof(T).GetHashCode();
        public override long eventTypeId => s_TypeId;
        /// <summary>
        /// This always makes a new event, unlike Unity, which reuses instances from a pool and
        /// expects each one to be disposed after it is sent.
        /// </summary>
        public static T GetPooled() => new T();
    }

    // ---- Keyboard ----
    public abstract class KeyboardEventBase<T> : EventBase<T> where T : KeyboardEventBase<T>, new()
    {
        public char character { get; protected internal set; }
        public KeyCode keyCode { get; protected internal set; }
        public bool shiftKey { get; protected internal set; }
        public bool ctrlKey { get; protected internal set; }
        public bool altKey { get; protected internal set; }
        public bool commandKey { get; protected internal set; }
        public EventModifiers modifiers => (shiftKey ? EventModifiers.Shift : 0) | (ctrlKey ? EventModifiers.Control : 0) | (altKey ? EventModifiers.Alt : 0) | (commandKey ? EventModifiers.Command : 0);
        /// <summary>
        /// Unity's overload takes an EventModifiers value; this one takes separate shift, ctrl and
        /// alt flags, so an event built here always has commandKey false.
        /// </summary>
        public static T GetPooled(char c, KeyCode keyCode, bool shift = false, bool ctrl = false, bool alt = false)
            => new T { character = c, keyCode = keyCode, shiftKey = shift, ctrlKey = ctrl, altKey = alt };
    }
    public sealed class KeyDownEvent : KeyboardEventBase<KeyDownEvent> { }
    public sealed class KeyUpEvent : KeyboardEventBase<KeyUpEvent> { }

    // ---- Pointer and mouse ----
    public interface IPointerEvent
    {
        /// <summary>
        /// Unity's IPointerEvent also carries pointer id and type, pressure, delta, click count and
        /// modifier keys; this stub declares only these three members.
        /// </summary>
        Vector3 position { get; }
        Vector3 localPosition { get; }
        int button { get; }
    }

    public abstract class PointerEventBase<T> : EventBase<T>, IPointerEvent where T : PointerEventBase<T>, new()
    {
        public int button { get; protected internal set; }
        public Vector3 position { get; protected internal set; }
        public Vector3 localPosition { get; protected internal set; }
        public int clickCount { get; protected internal set; }
        public bool shiftKey { get; protected internal set; }
        public bool ctrlKey { get; protected internal set; }
        public bool altKey { get; protected internal set; }
        /// <summary>
        /// Pointer events here have no command flag, so modifiers never includes Command, while
        /// Unity's pointer events do report it.
        /// </summary>
        public EventModifiers modifiers => (shiftKey ? EventModifiers.Shift : 0) | (ctrlKey ? EventModifiers.Control : 0) | (altKey ? EventModifiers.Alt : 0);
        internal static T Make(Vector2 panelPosition, int button, VisualElement target, int clickCount = 0)
        {
            var local = target != null ? target.WorldToLocal(panelPosition) : panelPosition;
            return new T { position = panelPosition, localPosition = local, button = button, clickCount = clickCount };
        }
    }
    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent> { public PointerEnterEvent() { bubbles = false; tricklesDown = false; } }
    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent> { public PointerLeaveEvent() { bubbles = false; tricklesDown = false; } }
    public sealed class PointerOverEvent : PointerEventBase<PointerOverEvent> { }
    public sealed class PointerOutEvent : PointerEventBase<PointerOutEvent> { }
    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }

    public abstract class MouseEventBase<T> : EventBase<T> where T : MouseEventBase<T>, new()
    {
        public int button { get; protected internal set; }
        public Vector2 mousePosition { get; protected internal set; }
        public Vector2 localMousePosition { get; protected internal set; }
        public Vector2 mouseDelta { get; protected internal set; }
        public int clickCount { get; protected internal set; }
        public bool shiftKey { get; protected internal set; }
        public bool ctrlKey { get; protected internal set; }
        public bool altKey { get; protected internal set; }
        internal static T Make(Vector2 panelPosition, int button, VisualElement target)
            => new T { mousePosition = panelPosition, localMousePosition = target != null ? target.WorldToLocal(panelPosition) : panelPosition, button = button };
    }
    public sealed class MouseDownEvent : MouseEventBase<MouseDownEvent> { }
    public sealed class MouseUpEvent : MouseEventBase<MouseUpEvent> { }
    public sealed class MouseMoveEvent : MouseEventBase<MouseMoveEvent> { }
    public sealed class MouseEnterEvent : MouseEventBase<MouseEnterEvent> { public MouseEnterEvent() { bubbles = false; tricklesDown = false; } }
    public sealed class MouseLeaveEvent : MouseEventBase<MouseLeaveEvent> { public MouseLeaveEvent() { bubbles = false; tricklesDown = false; } }
    public sealed class WheelEvent : MouseEventBase<WheelEvent> { public Vector3 delta { get; internal set; } }

    // ---- Focus ----
    public abstract class FocusEventBase<T> : EventBase<T> where T : FocusEventBase<T>, new()
    {
        public Focusable relatedTarget { get; protected internal set; }
        internal static T Make(Focusable related) => new T { relatedTarget = related };
    }
    public sealed class FocusOutEvent : FocusEventBase<FocusOutEvent> { }
    public sealed class FocusInEvent : FocusEventBase<FocusInEvent> { }
    public sealed class BlurEvent : FocusEventBase<BlurEvent> { public BlurEvent() { bubbles = false; } }
    public sealed class FocusEvent : FocusEventBase<FocusEvent> { public FocusEvent() { bubbles = false; } }

    // ---- Values, geometry, panels, navigation ----
    public interface IChangeEvent { }
    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>, IChangeEvent
    {
        public T previousValue { get; private set; }
        public T newValue { get; private set; }
        public static ChangeEvent<T> GetPooled(T previousValue, T newValue) => new ChangeEvent<T> { previousValue = previousValue, newValue = newValue };
    }
    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public GeometryChangedEvent() { bubbles = false; tricklesDown = false; }
    }
    public sealed class AttachToPanelEvent : EventBase<AttachToPanelEvent> { public IPanel originPanel { get; internal set; } public IPanel destinationPanel { get; internal set; } }
    public sealed class DetachFromPanelEvent : EventBase<DetachFromPanelEvent> { public IPanel originPanel { get; internal set; } public IPanel destinationPanel { get; internal set; } }
    public sealed class NavigationSubmitEvent : EventBase<NavigationSubmitEvent> { }
    public sealed class NavigationCancelEvent : EventBase<NavigationCancelEvent> { }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is CallbackEventHandler handler) { handler.RegisterCallback(callback); return true; }
            return false;
        }
    }

    static class EventDispatch
    {
        // Sends one event along the propagation path of its target. Disabled elements get no input events (as in Unity).
        internal static void Dispatch(EventBase evt, VisualElement target)
        {
            if (evt == null || target == null) return;
            evt.target = target;
            evt.dispatch = true;
            bool input = evt is IPointerEvent || evt.GetType().Name.StartsWith("Key") || evt.GetType().Name.StartsWith("Mouse") || evt is ClickEvent;
            var path = new List<VisualElement>();
            for (var e = target; e != null; e = e.parent) path.Add(e);   // target .. root
            bool Skip(VisualElement e) => input && !e.enabledInHierarchy;

            if (evt.tricklesDown)
            {
                evt.propagationPhase = PropagationPhase.TrickleDown;
                for (int i = path.Count - 1; i >= 0 && !evt.isPropagationStopped; i--)
                {
                    if (Skip(path[i])) continue;
                    evt.currentTarget = path[i];
                    path[i].InvokeCallbacks(evt, TrickleDown.TrickleDown);
                }
            }
            if (!evt.isPropagationStopped && !Skip(target))
            {
                evt.propagationPhase = PropagationPhase.AtTarget;
                evt.currentTarget = target;
                if (!evt.tricklesDown) target.InvokeCallbacks(evt, TrickleDown.TrickleDown);
                target.InvokeCallbacks(evt, TrickleDown.NoTrickleDown);
            }
            if (evt.bubbles)
            {
                evt.propagationPhase = PropagationPhase.BubbleUp;
                for (int i = 1; i < path.Count && !evt.isPropagationStopped; i++)
                {
                    if (Skip(path[i])) continue;
                    evt.currentTarget = path[i];
                    path[i].InvokeCallbacks(evt, TrickleDown.NoTrickleDown);
                }
            }
            evt.propagationPhase = PropagationPhase.DefaultAction;
            evt.currentTarget = target;
            if (!evt.isDefaultPrevented && !Skip(target))
            {
                try { target.ExecuteDefaultAction(evt); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
            evt.propagationPhase = PropagationPhase.None;
            evt.dispatch = false;
        }
    }
}
