/*
 * Plain configuration objects for a table widget. TableDefinition gathers the display columns,
 * filters, an optional column order, layout overrides, a template ID, row type, record limit, sort
 * and title. TableFieldDefinition describes one field that the table can show, sort or filter on.
 * The settable classes start with non-null lists, empty strings and fresh layout and sort objects,
 * so callers can read them without null checks; ColumnOrderOverride is the exception.
 * TableFieldDefinition is filled once through its constructor and exposes only read-only
 * properties.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

public class TableDefinition
{
    public List<FieldDisplayConfig> Columns { get; set; } = new List<FieldDisplayConfig>();
    public List<TableFilterDefinition> Filters { get; set; } = new List<TableFilterDefinition>();
    /// <summary>
    /// With this attribute, System.Text.Json leaves the property out when it is null. It has no
    /// initializer, so a definition without a custom order is written without this key, and readers
    /// must expect null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string> ColumnOrderOverride { get; set; }
    public TableLayoutDefinition Layout { get; set; } = new TableLayoutDefinition();
    public string TemplateId { get; set; } = "";
    public TableRowType RowType { get; set; }
    /// <summary>
    /// Starts at 10 records; nothing in this class checks or bounds the value.
    /// </summary>
    public int RecordLimit { get; set; } = 10;
    public TableSortDefinition Sort { get; set; } = new TableSortDefinition();
    public string Title { get; set; } = "";
}

public class TableFilterDefinition
{
    public bool Enabled { get; set; } = true;
    public string FieldId { get; set; } = "";
    public TableFilterOperator Operator { get; set; }
    public string Value { get; set; } = "";
}

public class TableSortDefinition
{
    public bool Descending { get; set; }
    public string FieldId { get; set; } = "";
}

public class TableLayoutDefinition
{
    /// <summary>
    /// Each override is nullable, and null means no override was set. Consumers can therefore tell
    /// an unset value from an explicit one, such as a spacing of zero.
    /// </summary>
    public TableColumnAlignment? ColumnHeaderAlignmentOverride { get; set; }
    public float? RowSpacingOverride { get; set; }
    public float? SpacingOverride { get; set; }
    public TableColumnAlignment? TitleAlignmentOverride { get; set; }
}

public class TableFieldDefinition
{
    /// <summary>
    /// Every argument is stored as given, except filterValueOptions: null becomes an empty list, so
    /// FilterValueOptions is never null. The optional label keys default to empty strings, and the
    /// filter source and input type default to FreeText and Text.
    /// </summary>
    public TableFieldDefinition(
        string fieldId,
        string labelKey,
        string fallbackLabel,
        InfoDisplayType defaultDisplayType,
        bool sortable,
        IReadOnlyList<TableFilterOperator> filterOperators,
        FieldWidthOverride widthOverride = null,
        TableFilterValueSource filterValueSource = TableFilterValueSource.FreeText,
        TableColumnAlignment? alignmentOverride = null,
        TableFilterInputType filterInputType = TableFilterInputType.Text,
        string sortLabelKey = "",
        string sortFallbackLabel = "",
        IReadOnlyList<TableFilterValueOption> filterValueOptions = null,
        string columnHeaderLabelKey = "",
        string columnHeaderFallbackLabel = "",
        string filterGroupLabelKey = "",
        string filterGroupFallbackLabel = "")
    {
        ColumnHeaderFallbackLabel = columnHeaderFallbackLabel;
        ColumnHeaderLabelKey = columnHeaderLabelKey;
        FallbackLabel = fallbackLabel;
        FilterGroupFallbackLabel = filterGroupFallbackLabel;
        FilterGroupLabelKey = filterGroupLabelKey;
        FieldId = fieldId;
        FilterValueSource = filterValueSource;
        LabelKey = labelKey;
        DefaultDisplayType = defaultDisplayType;
        Sortable = sortable;
        FilterOperators = filterOperators;
        WidthOverride = widthOverride;
        AlignmentOverride = alignmentOverride;
        FilterInputType = filterInputType;
        SortFallbackLabel = sortFallbackLabel;
        SortLabelKey = sortLabelKey;
        FilterValueOptions = filterValueOptions ?? new List<TableFilterValueOption>();
    }

    public string ColumnHeaderFallbackLabel { get; }
    public string ColumnHeaderLabelKey { get; }
    public string FallbackLabel { get; }
    public string FieldId { get; }
    /// <summary>
    /// Names the filter group a field belongs to, such as date and time; blank when it has none.
    /// </summary>
    public string FilterGroupFallbackLabel { get; }
    public string FilterGroupLabelKey { get; }
    public string LabelKey { get; }
    public string SortFallbackLabel { get; }
    public string SortLabelKey { get; }
    public TableFilterValueSource FilterValueSource { get; }

    public TableColumnAlignment? AlignmentOverride { get; }
    public InfoDisplayType DefaultDisplayType { get; }
    public TableFilterInputType FilterInputType { get; }
    /// <summary>
    /// Stored without a null check, unlike FilterValueOptions, so this can be null if the caller
    /// passes null.
    /// </summary>
    public IReadOnlyList<TableFilterOperator> FilterOperators { get; }
    public IReadOnlyList<TableFilterValueOption> FilterValueOptions { get; }
    public bool Sortable { get; }
    public FieldWidthOverride WidthOverride { get; }
}
