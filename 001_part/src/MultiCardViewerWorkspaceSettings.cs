/*
 * Holds per-workspace options for one multi-card viewer, with defaults on most properties; Layout,
 * SizingVersion and LocalSource have none and start at their type defaults.
 */
using System;

/// <summary>
/// Workspace-local settings for one optional Multi-Card Viewer.
/// </summary>
public class MultiCardViewerWorkspaceSettings
{
    #region Properties
        public string DeckId { get; set; } = string.Empty;
        public WidgetHeaderSettings Header { get; set; } = new WidgetHeaderSettings();
        public bool IncludeArenaPreconDecks { get; set; } = true;
        public float ItemWidth { get; set; } = 140f;
        public MultiCardViewerLayout Layout { get; set; }
        /// <summary>
        /// Null by default, unlike the other settings, which start with values.
        /// </summary>
        public Nullable<MultiCardViewerLocalSource> LocalSource { get; set; }
        public int SizingVersion { get; set; }
        public bool UseWorkspaceSources { get; set; } = true;
        public WorkspaceSourceSettings WorkspaceSources { get; set; } = new WorkspaceSourceSettings();
    #endregion
}
