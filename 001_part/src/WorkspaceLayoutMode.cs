/// <summary>
/// Workspace layout is either Auto, which is the default, or Manual.
/// </summary>
public enum WorkspaceLayoutMode
{
    Auto,
    Manual
}
