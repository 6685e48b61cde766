/// <summary>
/// Describes a controller-provided desired size for a workspace item.
/// </summary>
public class WorkspaceItemSizeRequest
{
    public bool FitToPreferredSize { get; set; }
    public float MinimumWidth { get; set; }
    public float PreferredWidth { get; set; }
    public float MinimumHeight { get; set; }
    public float PreferredHeight { get; set; }
}
