/// <summary>
/// Enumerates the horizontal alignment of a table column: left, center or right.
/// </summary>
public enum TableColumnAlignment
{
    Left,
    Center,
    Right
}
