/// <summary>
/// Enumerates the input kinds of a table filter: text, time or date.
/// </summary>
public enum TableFilterInputType
{
    Text,
    Time,
    Date
}
