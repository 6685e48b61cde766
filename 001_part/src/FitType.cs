/// <summary>
/// Enumerates five fit modes: uniform, by width, by height, fixed rows, or fixed columns.
/// </summary>
public enum FitType
{
    Uniform,
    Width,
    Height,
    FixedRows,
    FixedColumns
}
