/*
 * A dropdown that centers its shown text when the text fits and left-aligns it when it would
 * overflow. Alignment is recomputed right away on every geometry change, and through the element's
 * scheduler after the field is attached to a panel or its value changes.
 */
using UnityEngine.UIElements;

public class FirstStrikeDropdownField : DropdownField
{
    public FirstStrikeDropdownField() => Initialize();

    public FirstStrikeDropdownField(System.Collections.Generic.List<string> choices, int defaultIndex)
        : base(choices, defaultIndex)
    {
        Initialize();
    }

    public FirstStrikeDropdownField(string label, System.Collections.Generic.List<string> choices, int defaultIndex)
        : base(label, choices, defaultIndex)
    {
        Initialize();
    }

    private void Initialize()
    {
        AddToClassList("first-strike-dropdown");
        RegisterCallback<AttachToPanelEvent>(_ => ScheduleTextAlignment());
        RegisterCallback<GeometryChangedEvent>(_ => UpdateTextAlignment());
        RegisterValueChangedCallback(_ => ScheduleTextAlignment());
    }

    private void ScheduleTextAlignment()
    {
        schedule.Execute(UpdateTextAlignment).ExecuteLater(1L);
    }

    private void UpdateTextAlignment()
    {
        TextElement label = this.Q<TextElement>(className: "unity-base-popup-field__text");
        // Before layout the content width is zero, so measuring would always pick left alignment;
        // returning here leaves the decision to the GeometryChangedEvent that follows layout.
        if (label == null || label.contentRect.width <= 0.0f)
            return;

        // Undefined measure modes with zero sizes ask for the text's unconstrained natural width.
        float contentWidth = label.MeasureTextSize(label.text, 0.0f, MeasureMode.Undefined, 0.0f, MeasureMode.Undefined).x;
        // For example, text measuring 80 px in a 100 px label is centered, while 120 px of text is
        // left-aligned.
        label.style.unityTextAlign = contentWidth <= label.contentRect.width
            ? UnityEngine.TextAnchor.MiddleCenter
            : UnityEngine.TextAnchor.MiddleLeft;
    }
}
