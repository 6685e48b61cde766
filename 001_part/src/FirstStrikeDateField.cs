/*
 * A date entry made of three digit-only text fields for month, day and year, whose value is either
 * empty or a yyyy-MM-dd string. Typing only cleans up each part. The value is committed on focus
 * loss or Enter in any part: CommitValue parses, clamps and reformats the parts, and raises
 * ValueChanged only if the string changed. SetValueWithoutNotify loads a yyyy-MM-dd string into
 * the parts without raising the event. Each part has its own placeholder label, which is shown
 * only while that part is empty.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

public class FirstStrikeDateField : VisualElement
{
    private readonly TextField monthField;
    private readonly TextField dayField;
    private readonly TextField yearField;

    public string Value => value;
    /// <summary>
    /// Empty means no valid date has been committed; any other value is in yyyy-MM-dd format.
    /// </summary>
    private string value = "";

    public event Action<string> ValueChanged;

    public FirstStrikeDateField()
    {
        AddToClassList("first-strike-date-field");

        monthField = CreatePartField("MM", 2, "first-strike-date-field__month");
        dayField = CreatePartField("DD", 2, "first-strike-date-field__day");
        yearField = CreatePartField("YYYY", 4, "first-strike-date-field__year");

        Add(monthField);
        Add(CreateSeparator("/"));
        Add(dayField);
        Add(CreateSeparator("/"));
        Add(yearField);

        RegisterCommitCallbacks(monthField);
        RegisterCommitCallbacks(dayField);
        RegisterCommitCallbacks(yearField);
    }

    /// <summary>
    /// Any input that does not match yyyy-MM-dd exactly, including null, clears the value and all
    /// three parts.
    /// </summary>
    public void SetValueWithoutNotify(string newValue)
    {
        if( !DateTime.TryParseExact(
                newValue,
                "yyyy-MM-dd",
                null,
                DateTimeStyles.None,
                out DateTime parsedValue) )
        {
            value = "";
            SetPartValueWithoutNotify(monthField, "");
            SetPartValueWithoutNotify(dayField, "");
            SetPartValueWithoutNotify(yearField, "");
            return;
        }

        value = parsedValue.ToString("yyyy-MM-dd");
        SetPartValueWithoutNotify(monthField, parsedValue.ToString("MM"));
        SetPartValueWithoutNotify(dayField, parsedValue.ToString("dd"));
        SetPartValueWithoutNotify(yearField, parsedValue.ToString("yyyy"));
    }

    private TextField CreatePartField(string placeholder, int maxLength, string className)
    {
        TextField field = new TextField
        {
            maxLength = maxLength
        };
        field.AddToClassList("first-strike-date-field__part");
        field.AddToClassList(className);

        Label placeholderLabel = new Label(placeholder);
        placeholderLabel.AddToClassList("first-strike-date-field__placeholder");
        placeholderLabel.pickingMode = PickingMode.Ignore;
        field.Add(placeholderLabel);

        // Strips non-digits and truncates while typing. For example, "1a2b3" in the two-digit
        // month part becomes "12". Setting without notify avoids running this callback again.
        field.RegisterValueChangedCallback(evt =>
        {
            string sanitizedValue = SanitizeDigits(evt.newValue, maxLength);
            if( sanitizedValue != evt.newValue )
            {
                field.SetValueWithoutNotify(sanitizedValue);
            }

            placeholderLabel.style.display = string.IsNullOrEmpty(sanitizedValue)
                ? DisplayStyle.Flex
                : DisplayStyle.None;
        });

        return field;
    }

    private Label CreateSeparator(string text)
    {
        Label separator = new Label(text);
        separator.AddToClassList("first-strike-date-field__separator");
        return separator;
    }

    private void RegisterCommitCallbacks(TextField field)
    {
        // Each part commits the whole date on its own, so leaving any part or pressing Enter in it
        // updates Value.
        field.RegisterCallback<FocusOutEvent>(_ => CommitValue());
        field.RegisterCallback<KeyDownEvent>(HandleEnterKey);
    }

    private void HandleEnterKey(KeyDownEvent evt)
    {
        if( evt.keyCode != KeyCode.Return && evt.keyCode != KeyCode.KeypadEnter )
        {
            return;
        }

        CommitValue();
        // Stops Enter from reaching parent handlers once it has committed the date.
        evt.StopPropagation();
    }

    private void CommitValue()
    {
        // If any part is empty or not an integer, the whole value commits as empty.
        if( !int.TryParse(monthField.value, out int month) ||
            !int.TryParse(dayField.value, out int day) ||
            !int.TryParse(yearField.value, out int year) )
        {
            SetCommittedValue("");
            return;
        }

        // Clamping runs year first, then month, then day, because DaysInMonth and the DateTime
        // constructor throw on an out-of-range year or month. For example, 02/31/2023 becomes
        // 02/28/2023, 13/05/2023 becomes 12/05/2023, and day 0 becomes 1.
        year = Mathf.Clamp(year, 1, 9999);
        month = Mathf.Clamp(month, 1, 12);
        day = Mathf.Clamp(day, 1, DateTime.DaysInMonth(year, month));

        DateTime parsedValue = new DateTime(year, month, day);
        // Rewrites the parts with zero-padded text, so a month typed as "7" shows as "07".
        SetPartValueWithoutNotify(monthField, parsedValue.ToString("MM"));
        SetPartValueWithoutNotify(dayField, parsedValue.ToString("dd"));
        SetPartValueWithoutNotify(yearField, parsedValue.ToString("yyyy"));
        SetCommittedValue(parsedValue.ToString("yyyy-MM-dd"));
    }

    private void SetCommittedValue(string newValue)
    {
        // Skipping an unchanged value keeps repeated focus-out or Enter presses from raising
        // ValueChanged again.
        if( value == newValue )
        {
            return;
        }

        value = newValue;
        ValueChanged?.Invoke(value);
    }

    private void SetPartValueWithoutNotify(TextField field, string newValue)
    {
        field.SetValueWithoutNotify(newValue);

        // The placeholder is found by its class name and toggled here, because setting without
        // notify skips the value-changed callback that normally shows or hides it.
        Label placeholder = field.Q<Label>(className: "first-strike-date-field__placeholder");
        if( placeholder != null )
        {
            placeholder.style.display = string.IsNullOrEmpty(newValue) ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }

    /// <summary>
    /// Keeps only characters that char.IsDigit accepts, and stops as soon as maximumLength digits
    /// have been collected; null or empty input gives an empty string.
    /// </summary>
    private string SanitizeDigits(string input, int maximumLength)
    {
        if( string.IsNullOrEmpty(input) )
        {
            return "";
        }

        string sanitizedValue = "";
        foreach( char character in input )
        {
            if( char.IsDigit(character) )
            {
                sanitizedValue += character;
            }

            if( sanitizedValue.Length == maximumLength )
            {
                break;
            }
        }

        return sanitizedValue;
    }
}
