/// <summary>
/// Options for whether the workspace opens automatically, and to which section.
/// </summary>
public enum WorkspaceOpenPreference
{
    DoNotOpenAutomatically,
    DefaultMatchHistory,
    RememberMatchHistory,
    DefaultCollections,
    RememberCollections,
    RememberToolsAndResources
}
