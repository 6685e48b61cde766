/// <summary>
/// Marks a record that a data table can show as one row; each row provider knows its own record
/// type, so the interface needs no members.
/// </summary>
public interface IDataTableRowRecord
{
}
