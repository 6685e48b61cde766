/// <summary>
/// Three arrangements for the multi-card viewer: grid, horizontal or vertical.
/// </summary>
public enum MultiCardViewerLayout
{
    Grid,
    Horizontal,
    Vertical
}
