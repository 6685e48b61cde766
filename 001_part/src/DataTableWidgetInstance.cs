/*
 * Ties a workspace item config and its workspace item to an info panel and the table settings it
 * displays. ApplySettings copies the definition's title and the header settings onto the panel.
 * DisplayConfig reads the definition's Columns list directly rather than copying it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class DataTableWidgetInstance : IWorkspaceLayoutItem
{
    public WorkspaceItemConfig ItemConfig { get; }
    public WorkspaceItem WorkspaceItem { get; }
    public InfoPanel InfoPanel { get; }
    public DataTableWorkspaceSettings Settings { get; }
    public List<FieldDisplayConfig> DisplayConfig => Settings.Definition.Columns;
    public Action SettingsButtonClicked { get; set; }
    /// <summary>
    /// Falls back to "Table" when either the definition or its title is null.
    /// </summary>
    public string AutomaticTitle => Settings.Definition?.Title ?? "Table";
    public WorkspaceItemSizeRequest SizeRequest { get; } = new WorkspaceItemSizeRequest();

    public DataTableWidgetInstance(
        WorkspaceItemConfig itemConfig,
        WorkspaceItem workspaceItem,
        InfoPanel infoPanel,
        DataTableWorkspaceSettings settings)
    {
        ItemConfig = itemConfig;
        WorkspaceItem = workspaceItem;
        InfoPanel = infoPanel;
        Settings = settings;
    }

    public void ApplySettings()
    {
        // A null header is replaced before the panel reads it.
        Settings.Header ??= new WidgetHeaderSettings();
        InfoPanel.SetTitle(AutomaticTitle);
        InfoPanel.ApplyHeaderSettings(Settings.Header);
    }
}
