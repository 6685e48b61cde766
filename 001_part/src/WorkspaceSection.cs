/// <summary>
/// Workspace sections; None is last, so it is not the default value.
/// </summary>
public enum WorkspaceSection
{
    Collections,
    MatchHistory,
    ToolsAndResources,
    None
}
