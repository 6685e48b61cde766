// Stand-in for uGUI's Graphic, Image and RawImage (UnityEngine.UI): a coloured graphic that holds its sprite or texture.
namespace UnityEngine.UI
{
    /// <summary>Base of every drawn UI element; holds its tint colour.</summary>
    public abstract class Graphic : MonoBehaviour
    {
        [SerializeField] private Color m_Color = Color.white;

        /// <summary>Tint colour of the graphic.</summary>
        public virtual Color color
        {
            get { return m_Color; }
            set { m_Color = value; }
        }

        /// <summary>True when the graphic is active and enabled.</summary>
        public virtual bool IsActive()
        {
            return isActiveAndEnabled;
        }
    }

    /// <summary>Shows a sprite, optionally filled only partly.</summary>
    public class Image : Graphic
    {
        [SerializeField] private Sprite m_Sprite;
        [SerializeField] private float m_FillAmount = 1f;

        /// <summary>Sprite shown.</summary>
        public Sprite sprite
        {
            get { return m_Sprite; }
            set { m_Sprite = value; }
        }

        /// <summary>Filled share of the image, clamped to 0..1.</summary>
        public float fillAmount
        {
            get { return m_FillAmount; }
            set { m_FillAmount = Mathf.Clamp01(value); }
        }
    }

    /// <summary>Shows a texture.</summary>
    public class RawImage : Graphic
    {
        [SerializeField] private Texture m_Texture;

        /// <summary>Texture shown.</summary>
        public Texture texture
        {
            get { return m_Texture; }
            set { m_Texture = value; }
        }
    }
}
