// Stand-in for UnityEngine.EventSystems (Unity UI event system): EventSystem, event data and handler interfaces.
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

    /// <summary>Data of an event-system event.</summary>
    public class BaseEventData
    {
        /// <summary>Creates event data for the event system.</summary>
        public BaseEventData(EventSystem eventSystem)
        {
            this.eventSystem = eventSystem;
        }

        /// <summary>The event system.</summary>
        public EventSystem eventSystem { get; }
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

        /// <summary>The button pressed.</summary>
        public InputButton button { get; set; }
    }

    /// <summary>The event system: holds the selected object; the enabled one is current.</summary>
    public class EventSystem : MonoBehaviour
    {
        /// <summary>The enabled event system, or null.</summary>
        public static EventSystem current { get; set; }

        /// <summary>The selected object.</summary>
        public GameObject currentSelectedGameObject { get; private set; }

        /// <summary>Selects an object.</summary>
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;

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
