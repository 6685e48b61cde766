/*
 * Colors one rating star's fill image as selected or unused and sets how much of its gold
 * highlight image is filled.
 */
using UnityEngine;
using UnityEngine.UI;

public class RatingsStar : MonoBehaviour
{
    [SerializeField] private Color32 unusedColor;
    [SerializeField] private Color32 selectedColor;
    [SerializeField] private Image fillColor;
    [SerializeField] private Image goldHighlight;

    public void SetColor(bool selected)
    {
        if (selected)
        {
            fillColor.color = selectedColor;
        }
        else
        {
            fillColor.color = unusedColor;
        }
    }

    /// <summary>
    /// The value goes straight to the Image fill amount, so 0.5 shows half the fill.
    /// </summary>
    public void SetHighlight(float value)
    {
        goldHighlight.fillAmount = value;
    }
}
