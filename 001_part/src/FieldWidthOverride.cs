/// <summary>
/// Minimum, preferred, maximum, and explicit sizing behavior for a column.
/// Width and behavior values may be omitted to reuse the field default.
/// </summary>
public class FieldWidthOverride
{
    /// <summary>
    /// Each null member falls back to the field's default independently of the others.
    /// </summary>
    public float? MinWidth { get; set; }
    public float? PreferredWidth { get; set; }
    public float? MaxWidth { get; set; }
    public PreferredWidthBehavior? Behavior { get; set; }
}
