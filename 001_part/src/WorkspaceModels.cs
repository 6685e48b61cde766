/*
 * Configuration models for a workspace and its templates. A workspace has display settings and a
 * list of items, each with a content type, a grid layout and named JSON settings. A template wraps
 * a workspace with a version and a section preference.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

public class WorkspaceConfig
{
    public int SchemaVersion{get;set;}=5;
    public string WorkspaceId{get;set;}="";
    public string Title{get;set;}="";
    public WorkspaceDisplaySettings DisplaySettings{get;set;}=new WorkspaceDisplaySettings();
    public List<WorkspaceItemConfig> Items{get;set;}=new List<WorkspaceItemConfig>();
}
[Serializable]
public class DisplayWidgetDefaults
{
    /// <summary>
    /// These are nullable so that an unset value stays distinct from an explicit Left or false.
    /// </summary>
    public WidgetHeaderAlignment? HeaderAlignment{ get; set; }
    public bool? ShowHeader{ get; set; }
}

public class WorkspaceDisplaySettings
{
    public WorkspaceLayoutMode LayoutMode{ get; set; }
    public WorkspaceOverflowDirection OverflowDirection{ get; set; }
    public DisplayWidgetDefaults WidgetDefaults{ get; set; }=new DisplayWidgetDefaults();
}
public class WorkspaceItemConfig
{
    public string ItemId{get;set;}="";
    public string ContentType{get;set;}="";
    public WorkspaceItemLayoutConfig Layout { get; set; } = new WorkspaceItemLayoutConfig();
    /// <summary>
    /// JsonElement values keep each item's settings uninterpreted until a consumer reads them.
    /// </summary>
    public Dictionary<string, JsonElement> Settings { get; set; } = new Dictionary<string, JsonElement>();
}

public class WorkspaceItemLayoutConfig
{
    public int Column{get;set;}=0;
    public float ColumnOffset{ get; set; } = 0f;
    public int Row{ get; set; } = 0;
    /// <summary>
    /// The default span is the full grid, 12 columns by 12 rows, matching the layout engine's
    /// ColumnCount and VisibleRowCount. ColumnSpan is a float so it can hold half-column widths.
    /// </summary>
    public float ColumnSpan { get; set; } = 12;
    public int RowSpan { get; set; } = 12;
    /// <summary>
    /// When true, manual layout ignores the stored Column and Row and searches for the first free
    /// slot.
    /// </summary>
    public bool NeedsPlacement{ get; set; } = false;
    /// <summary>
    /// When true, the layout engine derives spans from the item's size request instead of the
    /// stored spans.
    /// </summary>
    public bool AutoSize { get; set; } = true;
}
public class WorkspaceTemplateDefinition
{
    public int TemplateId{ get; set; }
    public int TemplateVersion { get; set; } = 1;
    public WorkspaceConfig Workspace { get; set; }=new WorkspaceConfig();
    public WorkspaceSection PreferredSection { get; set; } = WorkspaceSection.None;
    public bool IsSectionDefault { get; set; } = false;
}
