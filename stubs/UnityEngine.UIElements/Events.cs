// Stand-in for UI Toolkit events: EventBase, the event types the Dashboard registers, ChangeEvent and INotifyValueChanged.
using System;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    /// <summary>Something events can be sent to.</summary>
    public interface IEventHandler
    {
        void SendEvent(EventBase e);
    }

    /// <summary>Base of all events: target, current target and propagation.</summary>
    public abstract class EventBase : IDisposable
    {
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        public bool bubbles { get; protected set; }
        public bool isPropagationStopped { get; private set; }
        internal bool isImmediatePropagationStopped { get; private set; }

        public void StopPropagation() => isPropagationStopped = true;

        public void StopImmediatePropagation()
        {
            isPropagationStopped = true;
            isImmediatePropagationStopped = true;
        }

        public void Dispose() { }
    }

    /// <summary>Typed base with GetPooled.</summary>
    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        public static T GetPooled() => new T();
    }

    /// <summary>Raised when a value changes; bubbles.</summary>
    public class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; protected set; }
        public T newValue { get; protected set; }

        public ChangeEvent() => bubbles = true;

        public static ChangeEvent<T> GetPooled(T previousValue, T newValue)
        {
            var e = GetPooled();
            e.previousValue = previousValue;
            e.newValue = newValue;
            return e;
        }
    }

    /// <summary>Raised when an element's layout rectangle changes; does not bubble.</summary>
    public class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public Rect oldRect { get; private set; }
        public Rect newRect { get; private set; }

        public static GeometryChangedEvent GetPooled(Rect oldRect, Rect newRect)
        {
            var e = GetPooled();
            e.oldRect = oldRect;
            e.newRect = newRect;
            return e;
        }
    }

    /// <summary>Sent to each element that joins a panel; does not bubble.</summary>
    public class AttachToPanelEvent : EventBase<AttachToPanelEvent> { }

    /// <summary>Sent to each element that leaves a panel; does not bubble.</summary>
    public class DetachFromPanelEvent : EventBase<DetachFromPanelEvent> { }

    /// <summary>Raised when a style transition ends; bubbles.</summary>
    public class TransitionEndEvent : EventBase<TransitionEndEvent>
    {
        public TransitionEndEvent() => bubbles = true;
    }

    /// <summary>Base of the pointer events.</summary>
    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        public int button { get; set; }
        public Vector2 position { get; set; }
    }

    /// <summary>A click (pointer down and up on the same element); bubbles.</summary>
    public class ClickEvent : PointerEventBase<ClickEvent>
    {
        public ClickEvent() => bubbles = true;
    }

    /// <summary>The pointer entered the element; does not bubble.</summary>
    public class PointerEnterEvent : PointerEventBase<PointerEnterEvent> { }

    /// <summary>The pointer left the element; does not bubble.</summary>
    public class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent> { }

    /// <summary>A key was pressed; bubbles.</summary>
    public class KeyDownEvent : EventBase<KeyDownEvent>
    {
        public KeyCode keyCode { get; set; }
        public char character { get; set; }

        public KeyDownEvent() => bubbles = true;
    }

    /// <summary>Text input changed; bubbles.</summary>
    public class InputEvent : EventBase<InputEvent>
    {
        public string previousData { get; private set; }
        public string newData { get; private set; }

        public InputEvent() => bubbles = true;

        public static InputEvent GetPooled(string previousData, string newData)
        {
            var e = GetPooled();
            e.previousData = previousData;
            e.newData = newData;
            return e;
        }
    }

    /// <summary>The element lost the focus; bubbles.</summary>
    public class FocusOutEvent : EventBase<FocusOutEvent>
    {
        public FocusOutEvent() => bubbles = true;
    }

    /// <summary>A control whose value change raises ChangeEvent.</summary>
    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    /// <summary>Register/UnregisterValueChangedCallback.</summary>
    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not VisualElement element)
                return false;
            element.RegisterCallback(callback);
            return true;
        }

        public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not VisualElement element)
                return false;
            element.UnregisterCallback(callback);
            return true;
        }
    }
}
