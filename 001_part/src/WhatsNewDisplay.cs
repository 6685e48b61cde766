/*
 * Fills one What's New panel's title, body text and image. A null sprite or an unassigned Image
 * leaves the current picture unchanged.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class WhatsNewDisplay : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI title;
    [SerializeField] private TextMeshProUGUI description;
    [SerializeField] private Image displayImage;

    public void SetContent(Sprite image, string header, string text)
    {
        if (displayImage != null && image != null)
        {
            displayImage.sprite = image;
        }

        description.text = text;
        title.text = header;
    }
}
