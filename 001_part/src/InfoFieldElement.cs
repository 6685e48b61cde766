/*
 * A single table cell that shows one text value in a label and tags itself with a CSS class
 * derived from its display type. It measures its text so InfoPanel can size and align columns.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class InfoFieldElement : VisualElement
{
    private readonly Label label;

    public FieldDisplayConfig Config { get; private set; }
    public string DisplayValue => label.text;

    public InfoFieldElement(FieldDisplayConfig config)
    {
        Config = config;

        AddToClassList("info-field");

        label = new Label();
        label.style.marginLeft = 0f;
        label.AddToClassList("info-field-label");
        Add(label);

        ApplyConfig();
    }

    public void SetValue(string value)
    {
        label.text = value;
    }

    private void ApplyConfig()
    {
        style.flexGrow = 0f; // do not fill column width
        style.flexShrink = 1f; // ok to shrink if needed

        // Adds a per-type class; for example, ShortText becomes info-field-shorttext.
        AddToClassList("info-field-" + Config.DisplayType.ToString().ToLowerInvariant());
    }

    public float GetContentWidth()
    {
        return GetContentWidth(label.text);
    }

    public float GetContentWidth(string value)
    {
        // Undefined measure modes with zero sizes ask for the text's unconstrained natural size,
        // which is what column sizing compares.
        Vector2 size = label.MeasureTextSize(
            value,
            0f,
            VisualElement.MeasureMode.Undefined,
            0f,
            VisualElement.MeasureMode.Undefined);

        return size.x;
    }

    public void SetTextAlignment(TextAnchor alignment)
    {
        // Fill the column/cell so alignment is visibly consistent across columns
        label.style.width = Length.Percent(100f);
        label.style.unityTextAlign = alignment;
    }
}
