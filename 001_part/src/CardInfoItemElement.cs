/*
 * Builds one row of the card info widget: an optional caption, then a values container that
 * callers fill through AddText and AddTag. Both methods append to that container and return the
 * new element so the caller can style it further. Null strings are shown as empty text.
 */
using System;
using UnityEngine.UIElements;

public class CardInfoItemElement : VisualElement
{
    private readonly VisualElement values;

    public VisualElement Values => values;

    public CardInfoItemElement(string label, bool showLabel)
    {
        AddToClassList("card-info-widget__item");

        if (showLabel)
        {
            Label labelElement = new Label(label ?? string.Empty);
            labelElement.pickingMode = PickingMode.Ignore;
            labelElement.AddToClassList("card-info-widget__item-label");
            Add(labelElement);
        }

        values = new VisualElement();
        values.AddToClassList("card-info-widget__item-values");
        Add(values);
    }

    public Label AddText(string value, bool fullWidth = false)
    {
        Label label = new Label(value ?? string.Empty);
        label.pickingMode = PickingMode.Ignore;
        label.AddToClassList("card-info-widget__value-text");
        // Sets the width to 100% of the values container instead of sizing the label to its text.
        if (fullWidth)
        {
            label.style.width = Length.Percent(100);
        }
        values.Add(label);
        return label;
    }

    public VisualElement AddTag(
        string value,
        string tone = null,
        Action onClicked = null)
    {
        VisualElement element;

        // A click handler turns the tag into a Button with an extra interactive class. Without
        // one, the tag is a Label that ignores the pointer.
        if (onClicked != null)
        {
            Button button = new Button(onClicked);
            button.text = value ?? string.Empty;
            element = button;
            element.AddToClassList("card-info-widget__tag--interactive");
        }
        else
        {
            Label label = new Label(value ?? string.Empty);
            label.pickingMode = PickingMode.Ignore;
            element = label;
        }

        element.AddToClassList("card-info-widget__tag");
        // Tone becomes a modifier class: for example, tone "rare" adds
        // card-info-widget__tag--rare. A blank tone adds nothing.
        if (!string.IsNullOrWhiteSpace(tone))
        {
            element.AddToClassList("card-info-widget__tag--" + tone);
        }

        values.Add(element);
        return element;
    }
}
