/*
 * Data classes for a workspace index. The index holds one entry per workspace, with title,
 * template id, version and hash, a customization flag and section and open preferences, plus
 * per-section records of a last workspace id. Strings default to empty and lists to new instances,
 * so a freshly constructed index has no null strings or lists.
 */
using System.Collections.Generic;

public class WorkspaceIndex
{
    public int SchemaVersion { get; set; } = 1;
    public string DefaultWorkspaceId { get; set; } = "";
    public int NextCustomDisplayNumber { get; set; } = 1;
    public List<WorkspaceIndexEntry> Workspaces { get; set; } = new List<WorkspaceIndexEntry>();
    public List<WorkspaceSectionState> SectionStates { get; set; } = new List<WorkspaceSectionState>();

    public WorkspaceIndex() { }
}
public class WorkspaceIndexEntry
{
    public string WorkspaceId { get; set; } = "";
    public string Title { get; set; } = "";
    public int TemplateId { get; set; }
    public int TemplateVersion { get; set; }
    public string TemplateHash { get; set; } = "";
    public bool IsCustomized { get; set; }
    public WorkspaceSection PreferredSection { get; set; }
    public bool IsSectionDefault { get; set; }
    public WorkspaceOpenPreference OpenPreference { get; set; }
}

public class WorkspaceSectionState
{
    public WorkspaceSection Section { get; set; }
    public string LastWorkspaceId { get; set; } = "";
}
