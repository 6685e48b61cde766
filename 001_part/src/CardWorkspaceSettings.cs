#region CardWorkspaceSettings Class

/// <summary>
/// Card Viewer-specific settings.
/// </summary>
public class CardWorkspaceSettings
{

    /// <summary>
    /// Both sections default to empty objects, though callers still re-create them when null.
    /// </summary>
    public WidgetHeaderSettings Header { get; set; } = new();

    public WorkspaceSourceSettings WorkspaceSources { get; set; } = new();
}

#endregion
