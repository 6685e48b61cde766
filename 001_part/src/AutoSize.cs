using UnityEngine;
using UnityEngine.UI;

// Add component to content, that is inside a scroll view
public class AutoSize : MonoBehaviour 
{
    // percentage of parent element that the width will take up
    public float topPercentage;
    public float bottomPercentage;
    public float leftPercentage;
    public float rightPercentage;

    // Offset amounts applied to the width and length of this elements' dimensions
    private float rightAdjustment;
    private float leftAdjustment;
    private float bottomAdjustment;
    private float topAdjustment;

    private RectTransform parentElement;

    // Start is called before the first frame update
    void Start()
    {
        // Runs once in Start; later changes to the parent's size are not followed.
        parentElement = transform.parent.GetComponent<RectTransform>();

        // Right Adjustment
        if (rightPercentage > 0)
        {
            // Percentages are 0 to 100; with a 400-wide parent and 25, the offset is -(400 * 0.75) =
            // -300. A value of 0 or less leaves that offset at 0.
            rightAdjustment = parentElement.rect.width * (1 - rightPercentage * 0.01f) * -1;
        }
        // Left Adjsutment
        if (leftPercentage > 0)
        {
            leftAdjustment = parentElement.rect.width * (1 - leftPercentage * 0.01f);
        }
        // Bottom Adjustment
        if (bottomPercentage > 0)
        {
            topAdjustment = parentElement.rect.height * (1 - bottomPercentage * 0.01f) * -1;
        }
        // Top Adjustment
        if (topPercentage > 0)
        {
            bottomAdjustment = parentElement.rect.height * (1 - topPercentage * 0.01f);
        }

        // Set distance between edges of element and parent offsets
        GetComponent<RectTransform>().offsetMax = new Vector2(rightAdjustment, topAdjustment);
        GetComponent<RectTransform>().offsetMin = new Vector2(leftAdjustment, bottomAdjustment);
    }
}
