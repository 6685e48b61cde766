// Stand-in for TextMeshPro's TMP_InputField (TMPro): text limited to characterLimit, raising onValueChanged when it changes.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>A one-line text entry field.</summary>
    public class TMP_InputField : Selectable
    {
        [SerializeField] private string m_Text = string.Empty;
        [SerializeField] private int m_CharacterLimit;
        [SerializeField] private UnityEvent<string> m_OnValueChanged = new UnityEvent<string>();

        /// <summary>Raised with the new text when it changes.</summary>
        public UnityEvent<string> onValueChanged
        {
            get { return m_OnValueChanged; }
            set { m_OnValueChanged = value; }
        }

        /// <summary>Most characters the text may hold; 0 means no limit.</summary>
        public int characterLimit
        {
            get { return m_CharacterLimit; }
            set { m_CharacterLimit = value; }
        }

        /// <summary>The text, cut to characterLimit; setting a new one raises onValueChanged.</summary>
        public string text
        {
            get { return m_Text; }
            set { SetText(value, true); }
        }

        /// <summary>Sets the text without raising onValueChanged.</summary>
        public void SetTextWithoutNotify(string value)
        {
            SetText(value, false);
        }

        /// <summary>Selects the field so it takes typing.</summary>
        public void ActivateInputField()
        {
            Select();
        }

        private void SetText(string value, bool notify)
        {
            value ??= string.Empty;
            if (characterLimit > 0 && value.Length > characterLimit)
            {
                value = value.Substring(0, characterLimit);
            }
            if (m_Text == value)
            {
                return;
            }
            m_Text = value;
            if (notify)
            {
                onValueChanged.Invoke(value);
            }
        }
    }
}
