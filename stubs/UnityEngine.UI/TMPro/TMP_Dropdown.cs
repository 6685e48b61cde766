// Stand-in for TextMeshPro's TMP_Dropdown (TMPro): a list of options whose chosen index raises onValueChanged when it changes.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>A drop-down list.</summary>
    public class TMP_Dropdown : Selectable
    {
        /// <summary>One entry of the list.</summary>
        [Serializable]
        public class OptionData
        {
            [SerializeField] private string m_Text;

            /// <summary>Text of the entry.</summary>
            public string text
            {
                get { return m_Text; }
                set { m_Text = value; }
            }

            public OptionData()
            {
            }

            public OptionData(string text)
            {
                this.text = text;
            }
        }

        [SerializeField] private List<OptionData> m_Options = new List<OptionData>();
        [SerializeField] private int m_Value;
        [SerializeField] private TMP_Text m_CaptionText;
        [SerializeField] private UnityEvent<int> m_OnValueChanged = new UnityEvent<int>();

        /// <summary>Entries of the list.</summary>
        public List<OptionData> options
        {
            get { return m_Options; }
            set { m_Options = value; RefreshShownValue(); }
        }

        /// <summary>Text that shows the chosen entry, if any.</summary>
        public TMP_Text captionText
        {
            get { return m_CaptionText; }
            set { m_CaptionText = value; RefreshShownValue(); }
        }

        /// <summary>Raised with the new index when it changes.</summary>
        public UnityEvent<int> onValueChanged
        {
            get { return m_OnValueChanged; }
            set { m_OnValueChanged = value; }
        }

        /// <summary>Index of the chosen entry, clamped to the list; setting a new one raises onValueChanged.</summary>
        public int value
        {
            get { return m_Value; }
            set { SetValue(value, true); }
        }

        /// <summary>Sets the index without raising onValueChanged.</summary>
        public void SetValueWithoutNotify(int input)
        {
            SetValue(input, false);
        }

        /// <summary>Removes every entry and chooses index 0.</summary>
        public void ClearOptions()
        {
            options.Clear();
            m_Value = 0;
            RefreshShownValue();
        }

        /// <summary>Shows the chosen entry's text in captionText.</summary>
        public void RefreshShownValue()
        {
            if (captionText != null)
            {
                captionText.text = m_Value >= 0 && m_Value < options.Count ? options[m_Value].text : string.Empty;
            }
        }

        private void SetValue(int input, bool notify)
        {
            if (options.Count == 0 || Math.Clamp(input, 0, options.Count - 1) == m_Value)
            {
                return;
            }
            m_Value = Math.Clamp(input, 0, options.Count - 1);
            RefreshShownValue();
            if (notify)
            {
                onValueChanged.Invoke(m_Value);
            }
        }
    }
}
