/*
 * Settings for a data table widget. Normalize fills in missing parts with defaults, moves columns
 * from Fields into the definition, repairs them through the definition manager and bounds the
 * record limit. It returns whether anything was changed.
 */
using System.Collections.Generic;

public class DataTableWorkspaceSettings
{
    public TableDefinition Definition { get; set; }

    public bool Normalize(
        DataTableDefinitionMGR definitionMGR)
    {
        bool changed = false;
        if (Header == null)
        {
            Header = new WidgetHeaderSettings();
            changed = true;
        }

        if (Definition == null)
        {
            Definition = definitionMGR.CreateTenMostRecentMatches();
            changed = true;
        }

        if (Definition.Layout == null)
        {
            Definition.Layout = new TableLayoutDefinition();
            changed = true;
        }

        if (Fields == null)
        {
            Fields = new List<FieldDisplayConfig>();
            changed = true;
        }

        // A non-empty Fields list replaces Definition.Columns and is then emptied, so the move
        // happens only once. ReconcileColumns runs afterward to dedupe the moved columns and
        // complete them.
        if (Fields.Count > 0)
        {
            Definition.Columns = Fields;
            Fields = new List<FieldDisplayConfig>();
            changed = true;
        }

        if (definitionMGR.ReconcileColumns(Definition)) changed = true;

        if (Definition.Filters == null)
        {
            Definition.Filters = new List<TableFilterDefinition>();
            changed = true;
        }

        if (Definition.Sort == null)
        {
            Definition.Sort = definitionMGR.CreateDefaultSort(Definition.RowType);
            changed = true;
        }

        // Keeps the stored limit between 1 and 100. For example, 0 becomes 10 and 150 becomes 100.
        // ResolveRecordLimit later clamps again against the membership maximum.
        if (Definition.RecordLimit <= 0)
        {
            Definition.RecordLimit = DataTableDefinitionMGR.DefaultTableRecordLimit;
            changed = true;
        }
        else if (Definition.RecordLimit > 100)
        {
            Definition.RecordLimit = 100;
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Column list that Normalize moves into Definition.Columns; it is empty after normalization.
    /// </summary>
    public List<FieldDisplayConfig> Fields { get; set; } = new List<FieldDisplayConfig>();
    public WidgetHeaderSettings Header { get; set; } = new WidgetHeaderSettings();
}
