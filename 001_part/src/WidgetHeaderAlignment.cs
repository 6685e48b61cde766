/// <summary>
/// Two header alignments: left, which is the default, or center.
/// </summary>
public enum WidgetHeaderAlignment
{
    Left,
    Center
}
