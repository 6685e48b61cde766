/// <summary>
/// Directions a workspace can overflow: vertical (default) or horizontal.
/// </summary>
public enum WorkspaceOverflowDirection
{
    Vertical,
    Horizontal
}
