/// <summary>
/// Lists the display types for info values: text, numbers, percentage, boolean, date/time, image.
/// </summary>
public enum InfoDisplayType
{
    ShortText,
    LongText,
    ShortNumber,
    LongNumber,
    Percentage,
    Boolean,
    Date,
    Time,
    DateTime,
    Image
}
