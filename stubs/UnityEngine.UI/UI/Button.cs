// Stand-in for uGUI's Button (UnityEngine.UI): raises onClick when pressed while active and interactable.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>A push button.</summary>
    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [SerializeField] private UnityEvent m_OnClick = new UnityEvent();

        /// <summary>Raised when the button is pressed.</summary>
        public UnityEvent onClick
        {
            get { return m_OnClick; }
            set { m_OnClick = value; }
        }

        /// <summary>A left click presses the button.</summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                Press();
            }
        }

        /// <summary>Submit presses the button.</summary>
        public virtual void OnSubmit(BaseEventData eventData)
        {
            Press();
        }

        private void Press()
        {
            if (IsActive() && IsInteractable())
            {
                onClick.Invoke();
            }
        }
    }
}
