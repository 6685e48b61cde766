/// <summary>
/// Enumerates where filter values come from: free text, distinct values, or defined options.
/// </summary>
public enum TableFilterValueSource
{
    FreeText,
    DistinctValues,
    DefinedOptions
}
