// Stand-in for TextMeshPro's TMP_Text and TextMeshProUGUI (TMPro): a graphic that holds its text.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>Base of TextMeshPro texts.</summary>
    public abstract class TMP_Text : Graphic
    {
        [SerializeField] private string m_text = string.Empty;

        /// <summary>Text shown; null becomes empty.</summary>
        public virtual string text
        {
            get { return m_text; }
            set { m_text = value ?? string.Empty; }
        }
    }

    /// <summary>A TextMeshPro text on a canvas.</summary>
    public class TextMeshProUGUI : TMP_Text
    {
    }
}
