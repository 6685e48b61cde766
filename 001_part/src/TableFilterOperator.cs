/// <summary>
/// Enumerates the comparison operators a table filter can apply to a field value.
/// </summary>
public enum TableFilterOperator
{
    Equal,
    NotEqual,
    Contains,
    GreaterThan,
    LessThan,
    GreaterThanOrEqual,
    LessThanOrEqual
}
