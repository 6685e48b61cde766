/*
 * Turns a table definition and its field list into a titled settings definition with five
 * sections: title, record limit, columns, sort and filter. Every section edits the same definition
 * object and calls the same onChanged callback after an edit. When columns are reordered, the
 * column section calls SetColumnOrder. That method completes and stores the order, pushes the
 * reordered fields to the sort and filter sections through a private event, and then calls
 * onChanged. Each call to GetSettingsDefinition builds new section objects and moves the event's
 * subscribers over to them.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Builds runtime table settings from the shared settings section contracts.
/// </summary>
public class DataTableSettingsProvider : IWidgetSettingsProvider
{
    private readonly float absoluteMinWidth;
    private readonly float absoluteMaxWidth;
    private const int MinimumRecordLimit = 1;
    private readonly IReadOnlyList<TableFieldDefinition> fields;
    private readonly TableDefinition definition;
    private readonly Action onChanged;
    private readonly Func<TableFieldDefinition, IReadOnlyList<TableFilterValueOption>> valueOptionsProvider;
    /// <summary>
    /// Raised with the fields in their new order, so the sort and filter sections can refresh their
    /// field lists after a column reorder.
    /// </summary>
    private event Action<IReadOnlyList<TableFieldDefinition>> ColumnOrderChanged;

    public DataTableSettingsProvider(
        TableDefinition definition,
        IReadOnlyList<TableFieldDefinition> fields,
        float absoluteMinWidth,
        float absoluteMaxWidth,
        Func<TableFieldDefinition, IReadOnlyList<TableFilterValueOption>> valueOptionsProvider,
        Action onChanged)
    {
        this.definition = definition;
        this.fields = fields;
        this.absoluteMinWidth = absoluteMinWidth;
        this.absoluteMaxWidth = absoluteMaxWidth;
        this.valueOptionsProvider = valueOptionsProvider;
        this.onChanged = onChanged;
    }

    public WidgetSettingsDefinition GetSettingsDefinition()
    {
        // Resolved once per call and used as the upper bound for the record limit section, with
        // MinimumRecordLimit (1) as the lower bound.
        int resolvedMaxRecordLimit = ScriptMGR.Instance.dataTableDefinitionMGR.ResolveMaximumRecordLimit();
        ColumnSettingsSection columnSection = new ColumnSettingsSection(
            definition,
            ScriptMGR.Instance.dataTableDefinitionMGR.GetOrderedColumns(definition),
            absoluteMinWidth,
            absoluteMaxWidth,
            config => ScriptMGR.Instance.dataTableDefinitionMGR.GetFieldLabel(definition.RowType, config),
            SetColumnOrder,
            onChanged);
        SortSettingsSection sortSection = new SortSettingsSection(definition, fields, onChanged);
        FilterSettingsSection filterSection = new FilterSettingsSection(definition, fields, valueOptionsProvider, onChanged);

        // Clearing the event first drops sections built by an earlier call, so only the sections
        // returned now get reorder updates.
        ColumnOrderChanged = null;
        ColumnOrderChanged += sortSection.RefreshFieldOrder;
        ColumnOrderChanged += filterSection.RefreshFieldOrder;

        return new WidgetSettingsDefinition
        {
            Title = "Widget Settings",
            Sections =
            {
                new WidgetTitleSettingsSection(
                    definition.Title,
                    ScriptMGR.Instance.dataTableDefinitionMGR.ResolveTableTitleAlignment(definition.Layout),
                    newTitle =>
                    {
                        definition.Title = newTitle;
                        onChanged?.Invoke();
                    },
                    alignment =>
                    {
                        // Layout may be null on a definition, so it is created the first time an
                        // alignment is chosen.
                        definition.Layout ??= new TableLayoutDefinition();
                        // Center is stored as a null override; any other alignment is stored
                        // explicitly.
                        definition.Layout.TitleAlignmentOverride =
                            alignment == TableColumnAlignment.Center ? null : alignment;
                        onChanged?.Invoke();
                    }),
                new RecordLimitSettingsSection(
                    definition,
                    MinimumRecordLimit,
                    resolvedMaxRecordLimit,
                    onChanged),
                columnSection,
                sortSection,
                filterSection
            }
        };
    }

    private void SetColumnOrder(IReadOnlyList<string> orderedColumnIds)
    {
        DataTableDefinitionMGR dataTableDefinitionMgr = ScriptMGR.Instance.dataTableDefinitionMGR;
        // The chosen ids come first in the order given, and the current effective order is
        // appended behind them.
        List<string> fullOrder = new List<string>(orderedColumnIds);
        HashSet<string> selectedColumns = new HashSet<string>(orderedColumnIds);
        foreach (string fieldId in dataTableDefinitionMgr.GetEffectiveColumnOrder(definition))
        {
            // HashSet.Add returns false for ids already present, so the tail adds only ids that
            // were not chosen; e.g. chosen [b, a] with effective order [a, b, c] gives [b, a, c].
            if (selectedColumns.Add(fieldId))
            {
                fullOrder.Add(fieldId);
            }
        }

        dataTableDefinitionMgr.SetColumnOrder(definition, fullOrder);
        // Sort and filter sections are refreshed from the stored order before onChanged runs, so
        // listeners see consistent sections.
        ColumnOrderChanged?.Invoke(dataTableDefinitionMgr.GetOrderedFields(definition));
        onChanged?.Invoke();
    }
}
