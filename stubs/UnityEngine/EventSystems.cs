// Stand-in for UnityEngine.EventSystems (Unity UI event system): EventSystem, event data and handler interfaces.
using UnityEngine;

namespace UnityEngine.EventSystems
{
    /// <summary>Base of the event handler interfaces.</summary>
    public interface IEventSystemHandler
    {
    }

    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    public interface IPointerDownHandler : IEventSystemHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public interface IPointerUpHandler : IEventSystemHandler
    {
        void OnPointerUp(PointerEventData eventData);
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface ISubmitHandler : IEventSystemHandler
    {
        void OnSubmit(BaseEventData eventData);
    }

    public interface ICancelHandler : IEventSystemHandler
    {
        void OnCancel(BaseEventData eventData);
    }

    public interface ISelectHandler : IEventSystemHandler
    {
        void OnSelect(BaseEventData eventData);
    }

    public interface IDeselectHandler : IEventSystemHandler
    {
        void OnDeselect(BaseEventData eventData);
    }

    /// <summary>Base of event data.</summary>
    public abstract class AbstractEventData
    {
        /// <summary>True once a handler has used the event.</summary>
        public bool used { get; private set; }

        /// <summary>Marks the event used.</summary>
        public void Use() => used = true;

        /// <summary>Clears the used mark.</summary>
        public void Reset() => used = false;
    }

    /// <summary>Data of an event-system event.</summary>
    public class BaseEventData : AbstractEventData
    {
        /// <summary>Creates event data for the event system.</summary>
        public BaseEventData(EventSystem eventSystem)
        {
            this.eventSystem = eventSystem;
        }

        /// <summary>The event system.</summary>
        public EventSystem eventSystem { get; }

        /// <summary>The selected object.</summary>
        public GameObject selectedObject
        {
            get => eventSystem?.currentSelectedGameObject;
            set => eventSystem?.SetSelectedGameObject(value, this);
        }
    }

    /// <summary>Data of a pointer event.</summary>
    public class PointerEventData : BaseEventData
    {
        /// <summary>Mouse buttons.</summary>
        public enum InputButton
        {
            Left,
            Right,
            Middle
        }

        /// <summary>Creates pointer event data.</summary>
        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public int clickCount { get; set; }
        public int pointerId { get; set; }
        public GameObject pointerEnter { get; set; }
        public GameObject pointerPress { get; set; }
    }

    /// <summary>The event system: holds the selected object.</summary>
    public class EventSystem : MonoBehaviour
    {
        private GameObject selected;

        /// <summary>The enabled event system, or null.</summary>
        public static EventSystem current { get; set; }

        /// <summary>The selected object.</summary>
        public GameObject currentSelectedGameObject => selected;

        /// <summary>Selects an object, sending OnDeselect and OnSelect.</summary>
        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

        /// <summary>Selects an object, sending OnDeselect and OnSelect.</summary>
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (this.selected == selected)
            {
                return;
            }
            GameObject old = this.selected;
            this.selected = selected;
            if (old != null)
            {
                foreach (IDeselectHandler h in old.GetComponents<IDeselectHandler>())
                {
                    h.OnDeselect(pointer);
                }
            }
            if (selected != null)
            {
                foreach (ISelectHandler h in selected.GetComponents<ISelectHandler>())
                {
                    h.OnSelect(pointer);
                }
            }
        }

        private void OnEnable()
        {
            if (current == null)
            {
                current = this;
            }
        }

        private void OnDisable()
        {
            if (current == this)
            {
                current = null;
            }
        }
    }
}
