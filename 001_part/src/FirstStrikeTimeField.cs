/*
 * A two-part HH:MM time editor made of two text fields, each limited to two characters and
 * overlaid with a placeholder label. Typing only filters each part to digits. The combined time is
 * committed on focus loss or Enter, clamped to 00–23 and 00–59, zero-padded, and raised through
 * ValueChanged only when it differs from the stored value. SetValueWithoutNotify loads a time from
 * outside without raising the event, and clears both parts when the input does not parse.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

public class FirstStrikeTimeField : VisualElement
{
    private readonly TextField hourField;
    private readonly TextField minuteField;
    /// <summary>
    /// Holds either "" or a zero-padded "HH:MM" string; both CommitValue and SetValueWithoutNotify
    /// keep to this form.
    /// </summary>
    private string value = "";

    public event Action<string> ValueChanged;

    public string Value => value;

    public FirstStrikeTimeField()
    {
        AddToClassList("first-strike-time-field");

        hourField = CreatePartField("HH", "first-strike-time-field__hour");
        minuteField = CreatePartField("MM", "first-strike-time-field__minute");

        Label separator = new Label(":");
        separator.AddToClassList("first-strike-time-field__separator");

        Add(hourField);
        Add(separator);
        Add(minuteField);

        hourField.RegisterCallback<FocusOutEvent>(_ => CommitValue());
        minuteField.RegisterCallback<FocusOutEvent>(_ => CommitValue());
        hourField.RegisterCallback<KeyDownEvent>(HandleEnterKey);
        minuteField.RegisterCallback<KeyDownEvent>(HandleEnterKey);
    }

    public void SetValueWithoutNotify(string newValue)
    {
        // This parse rejects out-of-range input instead of clamping it, so "25:10" clears both
        // parts, while typing 25 and 10 by hand commits "23:10".
        if (!TryParseTime(newValue, out int hour, out int minute))
        {
            value = "";
            SetPartValueWithoutNotify(hourField, "");
            SetPartValueWithoutNotify(minuteField, "");
            return;
        }

        // Normalizes short input, so "7:5" becomes "07:05".
        value = $"{hour:00}:{minute:00}";
        SetPartValueWithoutNotify(hourField, $"{hour:00}");
        SetPartValueWithoutNotify(minuteField, $"{minute:00}");
    }

    private TextField CreatePartField(string placeholder, string className)
    {
        TextField field = new TextField
        {
            maxLength = 2
        };
        field.AddToClassList("first-strike-time-field__part");
        field.AddToClassList(className);

        Label placeholderLabel = new Label(placeholder);
        placeholderLabel.AddToClassList("first-strike-time-field__placeholder");
        // Ignoring picking lets clicks on the placeholder reach the text field beneath it.
        placeholderLabel.pickingMode = PickingMode.Ignore;
        field.Add(placeholderLabel);

        field.RegisterValueChangedCallback(evt =>
        {
            // Pasting "1a2" leaves "12". The rewrite uses SetValueWithoutNotify so this callback
            // is not re-entered.
            string digits = SanitizeDigits(evt.newValue);
            if (digits != evt.newValue)
            {
                field.SetValueWithoutNotify(digits);
            }

            placeholderLabel.style.display = string.IsNullOrEmpty(digits) ? DisplayStyle.Flex : DisplayStyle.None;
        });

        return field;
    }

    private void HandleEnterKey(KeyDownEvent evt)
    {
        if (evt.keyCode != KeyCode.Return && evt.keyCode != KeyCode.KeypadEnter)
            return;

        CommitValue();
        evt.StopPropagation();
    }

    private void CommitValue()
    {
        // An empty or non-numeric part makes the committed value "", which raises ValueChanged
        // with "" if a time was set before.
        if (!int.TryParse(hourField.value, out int hour) || !int.TryParse(minuteField.value, out int minute))
        {
            SetCommittedValue("");
            return;
        }

        // For example, hour "99" and minute "7" become 23 and 07, the parts are rewritten to show
        // them, and "23:07" is committed.
        hour = Mathf.Clamp(hour, 0, 23);
        minute = Mathf.Clamp(minute, 0, 59);

        SetPartValueWithoutNotify(hourField, $"{hour:00}");
        SetPartValueWithoutNotify(minuteField, $"{minute:00}");
        SetCommittedValue($"{hour:00}:{minute:00}");
    }

    private void SetCommittedValue(string newValue)
    {
        // Skipping equal values means leaving focus without editing raises no event.
        if (value == newValue)
            return;

        value = newValue;
        ValueChanged?.Invoke(value);
    }

    private string SanitizeDigits(string input)
    {
        if (string.IsNullOrEmpty(input))
            return "";

        string digits = "";
        foreach (char ch in input)
        {
            // Only digits are kept and the loop stops at two, so "123" yields "12".
            if (char.IsDigit(ch))
                digits += ch;

            if (digits.Length == 2)
                break;
        }

        return digits;
    }

    private bool TryParseTime(string input, out int hour, out int minute)
    {
        hour = 0;
        minute = 0;

        if (string.IsNullOrWhiteSpace(input))
            return false;

        // Input such as "12:30:00" splits into three parts and is rejected.
        string[] parts = input.Split(':');
        if (parts.Length != 2)
            return false;

        return int.TryParse(parts[0], out hour) &&
               int.TryParse(parts[1], out minute) &&
               hour >= 0 && hour <= 23 &&
               minute >= 0 && minute <= 59;
    }

    private void SetPartValueWithoutNotify(TextField field, string newValue)
    {
        field.SetValueWithoutNotify(newValue);
        // SetValueWithoutNotify does not run the change callback from CreatePartField, so the
        // placeholder's visibility is updated here by finding it through its class name.
        Label placeholder = field.Q<Label>(className: "first-strike-time-field__placeholder");
        if (placeholder != null)
        {
            placeholder.style.display = string.IsNullOrEmpty(newValue) ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }
}
