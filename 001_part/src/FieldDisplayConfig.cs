using System.Text.Json.Serialization;

/// <summary>
/// Persisted presentation settings for one generic row-field column.
/// FieldId is a stable domain enum name such as DeckField.GamesPlayed.
/// </summary>
public class FieldDisplayConfig
{
    /// <summary>
    /// These constants give the range that the PercentageDecimalPlaces setter enforces.
    /// </summary>
    public const int MaximumPercentageDecimalPlaces = 2;
    public const int MinimumPercentageDecimalPlaces = 0;

    private int percentageDecimalPlaces;

    public string FieldId { get; set; } = "";
    public InfoDisplayType DisplayType { get; set; }
    public bool Visible { get; set; } = true;
    public string LabelKey { get; set; } = "";

    public string LabelOverride { get; set; } = "";

    /// <summary>
    /// Percentage display precision. Only the setter clamps values.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int PercentageDecimalPlaces
    {
        get => percentageDecimalPlaces;
        set
        {
            // Clamps into 0..2 on every assignment, including during deserialization, so 5 becomes
            // 2 and -1 becomes 0.
            percentageDecimalPlaces = value < MinimumPercentageDecimalPlaces
                ? MinimumPercentageDecimalPlaces
                : value > MaximumPercentageDecimalPlaces
                    ? MaximumPercentageDecimalPlaces
                    : value;
        }
    }

    /// <summary>
    /// Optional per-field width override. Null entries retain the field's default.
    /// </summary>
    public FieldWidthOverride WidthOverride { get; set; }

    /// <summary>
    /// Optional per-field alignment override. Null retains the field value type's default.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TableColumnAlignment? AlignmentOverride { get; set; }
}
