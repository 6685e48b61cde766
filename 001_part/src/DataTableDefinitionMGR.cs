/*
 * Holds the field catalogs and layout rules for data tables. Match fields are defined inline, and
 * deck fields come from a DeckTableFieldCatalog. Lookups by row type and field id feed the label,
 * column order, default column and default sort helpers. A stored column order is an override that
 * is normalized against the default order and dropped when it equals that default.
 * ReconcileColumns repairs a definition's stored column list against its template and the catalog.
 * The Resolve methods turn optional layout and record-limit settings into clamped values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class DataTableDefinitionMGR : MonoBehaviour
{
    public const float DefaultTableHeaderHeight = 48f;
    public const float DefaultTableColumnHeaderHeight = 32f;
    public const float DefaultTableRowHeight = 30f;
    public const float DefaultTableSpacing = 12f;
    /// <summary>
    /// Spacing bounds for the clamp in ResolveTableSpacing; for example, an override of 55 resolves
    /// to 40.
    /// </summary>
    public const float MinimumTableSpacing = 0f;
    public const float MaximumTableSpacing = 40f;
    public const float DefaultTableRowSpacing = 6f;
    /// <summary>
    /// Row spacing bounds for the clamp in ResolveTableRowSpacing; for example, an override of 20
    /// resolves to 16.
    /// </summary>
    public const float MinimumTableRowSpacing = 0f;
    public const float MaximumTableRowSpacing = 16f;
    /// <summary>
    /// Used when a definition is null or has a record limit of zero or less.
    /// </summary>
    public const int DefaultTableRecordLimit = 10;
    /// <summary>
    /// Template id that selects the fixed column order in GetDefaultColumnOrder and the default
    /// columns in GetTemplateDefaultColumns.
    /// </summary>
    private const string TenMostRecentMatchesId = "ten-most-recent-matches";

    /// <summary>
    /// Supplies the deck row fields, the deck table definition and its default columns.
    /// </summary>
    private readonly DeckTableFieldCatalog deckFieldCatalog = new DeckTableFieldCatalog();
    /// <summary>
    /// Sortable set to false keeps a field out of the sort choices; a field offers filtering when
    /// it lists supported operators.
    /// </summary>
    private readonly List<TableFieldDefinition> matchFields = new List<TableFieldDefinition>
    {
        new TableFieldDefinition(
            fieldId: MatchField.Opponent.ToString(),
            labelKey: "match.opponent",
            fallbackLabel: "Opponent Name",
            defaultDisplayType: InfoDisplayType.LongText,
            sortable: true,
            filterOperators: new List<TableFilterOperator>
            {
                TableFilterOperator.Equal,
                TableFilterOperator.NotEqual,
                TableFilterOperator.Contains
            },
            widthOverride: new FieldWidthOverride
            {
                MinWidth = 80f,
                MaxWidth = 320f,
                Behavior = PreferredWidthBehavior.ExpandToContent
            },
            filterValueSource: TableFilterValueSource.FreeText,
            sortFallbackLabel: "Opponent"),
        new TableFieldDefinition(
            fieldId: MatchField.ArenaEvent.ToString(),
            labelKey: "match.event",
            fallbackLabel: "Event Structure",
            defaultDisplayType: InfoDisplayType.LongText,
            sortable: true,
            filterOperators: new List<TableFilterOperator>
            {
                TableFilterOperator.Equal,
                TableFilterOperator.NotEqual,
                TableFilterOperator.Contains
            },
            filterValueSource: TableFilterValueSource.DistinctValues,
            alignmentOverride: TableColumnAlignment.Center,
            sortFallbackLabel: "Event"),
        new TableFieldDefinition(
            fieldId: MatchField.Deck.ToString(),
            labelKey: "match.deck",
            fallbackLabel: "Deck Name",
            defaultDisplayType: InfoDisplayType.LongText,
            sortable: true,
            filterOperators: new List<TableFilterOperator>
            {
                TableFilterOperator.Equal
            },
            widthOverride: new FieldWidthOverride
            {
                MinWidth = 80f,
                MaxWidth = 320f,
                Behavior = PreferredWidthBehavior.ExpandToContent
            },
            filterValueSource: TableFilterValueSource.DistinctValues,
            alignmentOverride: TableColumnAlignment.Center,
            sortFallbackLabel: "Deck"),
        new TableFieldDefinition(
            fieldId: MatchField.DeckVersion.ToString(),
            labelKey: "match.deck_version",
            fallbackLabel: "Deck Version",
            defaultDisplayType: InfoDisplayType.ShortNumber,
            sortable: false,
            filterOperators: new List<TableFilterOperator>
            {
                TableFilterOperator.Equal,
                TableFilterOperator.NotEqual
            },
            filterValueSource: TableFilterValueSource.DistinctValues,
            alignmentOverride: TableColumnAlignment.Center,
            sortFallbackLabel: "DV"),
        new TableFieldDefinition(
            fieldId: MatchField.GameNumber.ToString(),
            labelKey: "match.game_number",
            fallbackLabel: "Game Number",
            defaultDisplayType: InfoDisplayType.ShortNumber,
            sortable: false,
            filterOperators: new List<TableFilterOperator>(),
            filterValueSource: TableFilterValueSource.FreeText,
            alignmentOverride: TableColumnAlignment.Center,
            sortFallbackLabel: "GN"),
        new TableFieldDefinition(
            fieldId: MatchField.Result.ToString(),
            labelKey: "match.result",
            fallbackLabel: "Match Result",
            defaultDisplayType: InfoDisplayType.ShortText,
            sortable: true,
            filterOperators: new List<TableFilterOperator>
            {
                TableFilterOperator.Equal,
                TableFilterOperator.NotEqual
            },
            widthOverride: new FieldWidthOverride
            {
                MinWidth = 42f,
                PreferredWidth = 52f,
                MaxWidth = 52f,
                Behavior = PreferredWidthBehavior.Fixed
            },
            filterValueSource: TableFilterValueSource.DefinedOptions,
            alignmentOverride: TableColumnAlignment.Center,
            filterValueOptions: new List<TableFilterValueOption>
            {
                new TableFilterValueOption("Win", "Win"),
                new TableFilterValueOption("Loss", "Loss")
            },
            sortFallbackLabel: "Result"),
        new TableFieldDefinition(
            fieldId: MatchField.Date.ToString(),
            labelKey: "match.date",
            fallbackLabel: "Match Date",
            defaultDisplayType: InfoDisplayType.Date,
            sortable: false,
            filterOperators: new List<TableFilterOperator>
            {
                TableFilterOperator.GreaterThanOrEqual,
                TableFilterOperator.LessThanOrEqual
            },
            filterInputType: TableFilterInputType.Date,
            sortFallbackLabel: "Date"),
        new TableFieldDefinition(
            fieldId: MatchField.StartTime.ToString(),
            labelKey: "match.start_time",
            fallbackLabel: "Start Time",
            defaultDisplayType: InfoDisplayType.Time,
            sortable: true,
            filterOperators: new List<TableFilterOperator>
            {
                TableFilterOperator.GreaterThanOrEqual,
                TableFilterOperator.LessThanOrEqual
            },
            filterInputType: TableFilterInputType.Time,
            filterGroupLabelKey: "match.date_time",
            filterGroupFallbackLabel: "Date and Time",
            sortFallbackLabel: "Start"),
        new TableFieldDefinition(
            fieldId: MatchField.EndTime.ToString(),
            labelKey: "match.end_time",
            fallbackLabel: "End Time",
            defaultDisplayType: InfoDisplayType.Time,
            sortable: false,
            filterOperators: new List<TableFilterOperator>
            {
                TableFilterOperator.GreaterThanOrEqual,
                TableFilterOperator.LessThanOrEqual
            },
            filterInputType: TableFilterInputType.Time,
            sortFallbackLabel: "End"),
        new TableFieldDefinition(
            fieldId: MatchField.Duration.ToString(),
            labelKey: "match.duration",
            fallbackLabel: "Duration",
            defaultDisplayType: InfoDisplayType.Time,
            sortable: false,
            filterOperators: new List<TableFilterOperator>()),
        new TableFieldDefinition(
            fieldId: MatchField.ResultReason.ToString(),
            labelKey: "match.result_reason",
            fallbackLabel: "End Trigger",
            defaultDisplayType: InfoDisplayType.ShortText,
            sortable: false,
            filterOperators: new List<TableFilterOperator>
            {
                TableFilterOperator.Equal,
                TableFilterOperator.NotEqual
            },
            filterValueSource: TableFilterValueSource.DistinctValues,
            alignmentOverride: TableColumnAlignment.Center,
            sortFallbackLabel: "End")
    };

    /// <summary>
    /// Match requests return the shared matchFields list as a read-only view. Any other unsupported
    /// row type logs an error and gets a new empty list, so callers iterate nothing instead of
    /// receiving null.
    /// </summary>
    public IReadOnlyList<TableFieldDefinition> GetFields(TableRowType rowType)
    {
        if (rowType == TableRowType.Match) return matchFields;
        if (rowType == TableRowType.Deck) return deckFieldCatalog.Fields;

        Debug.LogError($"DataTableDefinitionMGR: Unsupported table row type '{rowType}'.");
        return new List<TableFieldDefinition>();
    }

    /// <summary>
    /// Returns the first field with an exactly equal id, or null when the row type has no such
    /// field.
    /// </summary>
    public TableFieldDefinition GetField(TableRowType rowType, string fieldId)
    {
        return GetFields(rowType).FirstOrDefault(field => field.FieldId == fieldId);
    }

    /// <summary>
    /// Falls back in three steps: the field's FallbackLabel, then the raw field id, then an empty
    /// string when the id is null. The label key is not resolved here.
    /// </summary>
    public string GetFieldLabel(TableRowType rowType, string fieldId)
    {
        TableFieldDefinition field = GetField(rowType, fieldId);
        if (field != null && !string.IsNullOrWhiteSpace(field.FallbackLabel)) return field.FallbackLabel;
        return fieldId ?? "";
    }

    /// <summary>
    /// A non-blank override wins and is trimmed, so "  Foe " becomes "Foe". Otherwise the catalog
    /// label for the config's field id is used.
    /// </summary>
    public string GetFieldLabel(TableRowType rowType, FieldDisplayConfig config)
    {
        if (config == null) return "";
        if (!string.IsNullOrWhiteSpace(config.LabelOverride)) return config.LabelOverride.Trim();
        return GetFieldLabel(rowType, config.FieldId);
    }

    /// <summary>
    /// Looks up the label in this order: the trimmed override, then the field's
    /// ColumnHeaderFallbackLabel, then the same fallback chain as GetFieldLabel.
    /// </summary>
    public string GetColumnHeaderLabel(TableRowType rowType, FieldDisplayConfig config)
    {
        if (config == null) return "";
        if (!string.IsNullOrWhiteSpace(config.LabelOverride)) return config.LabelOverride.Trim();

        TableFieldDefinition field = GetField(rowType, config.FieldId);
        if (field != null && !string.IsNullOrWhiteSpace(field.ColumnHeaderFallbackLabel))
        {
            return field.ColumnHeaderFallbackLabel;
        }

        return GetFieldLabel(rowType, config.FieldId);
    }

    /// <summary>
    /// The ten-most-recent template uses a fixed order that matches CreateDefaultMatchColumns and
    /// differs from the catalog order, which lists Opponent first. Every other definition uses the
    /// catalog order for its row type.
    /// </summary>
    public List<string> GetDefaultColumnOrder(TableDefinition definition)
    {
        if (definition.TemplateId == TenMostRecentMatchesId)
        {
            return new List<string>
            {
                MatchField.Date.ToString(),
                MatchField.StartTime.ToString(),
                MatchField.EndTime.ToString(),
                MatchField.ArenaEvent.ToString(),
                MatchField.Deck.ToString(),
                MatchField.DeckVersion.ToString(),
                MatchField.Opponent.ToString(),
                MatchField.GameNumber.ToString(),
                MatchField.Result.ToString(),
                MatchField.ResultReason.ToString()
            };
        }

        return GetFields(definition.RowType).Select(field => field.FieldId).ToList();
    }

    /// <summary>
    /// A null override normalizes to exactly the default order.
    /// </summary>
    public List<string> GetEffectiveColumnOrder(TableDefinition definition)
    {
        return NormalizeColumnOrder(definition, definition.ColumnOrderOverride);
    }

    /// <summary>
    /// When several configs share a FieldId, only the first is kept. Ids in the effective order
    /// that have no config are skipped, and configs whose id is not in that order are left out.
    /// Columns must not be null, because the LINQ chain enumerates it directly.
    /// </summary>
    public List<FieldDisplayConfig> GetOrderedColumns(TableDefinition definition)
    {
        Dictionary<string, FieldDisplayConfig> configsByFieldId = definition.Columns
            .Where(config => config != null && !string.IsNullOrWhiteSpace(config.FieldId))
            .GroupBy(config => config.FieldId)
            .ToDictionary(group => group.Key, group => group.First());

        var orderedConfigs = new List<FieldDisplayConfig>();
        foreach (string fieldId in GetEffectiveColumnOrder(definition))
        {
            if (configsByFieldId.TryGetValue(fieldId, out FieldDisplayConfig config))
            {
                orderedConfigs.Add(config);
            }
        }

        return orderedConfigs;
    }

    /// <summary>
    /// The catalog's field ids must be unique, because ToDictionary throws on duplicate keys. Ids
    /// without a catalog field are skipped.
    /// </summary>
    public List<TableFieldDefinition> GetOrderedFields(TableDefinition definition)
    {
        Dictionary<string, TableFieldDefinition> fieldsById = GetFields(definition.RowType)
            .ToDictionary(field => field.FieldId);

        var orderedFields = new List<TableFieldDefinition>();
        foreach (string fieldId in GetEffectiveColumnOrder(definition))
        {
            if (fieldsById.TryGetValue(fieldId, out TableFieldDefinition field))
            {
                orderedFields.Add(field);
            }
        }

        return orderedFields;
    }

    /// <summary>
    /// An order equal to the default is stored as null rather than as an override. This means a
    /// definition with no override and one set back to the default look the same.
    /// </summary>
    public void SetColumnOrder(TableDefinition definition, IEnumerable<string> fieldIds)
    {
        List<string> defaultOrder = GetDefaultColumnOrder(definition);
        List<string> normalizedOrder = NormalizeColumnOrder(definition, fieldIds);
        definition.ColumnOrderOverride = normalizedOrder.SequenceEqual(defaultOrder)
            ? null
            : normalizedOrder;
    }

    /// <summary>
    /// Keeps the requested ids that belong to the default order, in the given order and first
    /// occurrence only, then appends the missing defaults. Example: default [A,B,C] and input
    /// [C,X,C,A] give [C,A,B]. X is not allowed, the second C is a duplicate, and B is appended. A
    /// null input yields the default order.
    /// </summary>
    private List<string> NormalizeColumnOrder(TableDefinition definition, IEnumerable<string> fieldIds)
    {
        List<string> defaultOrder = GetDefaultColumnOrder(definition);
        HashSet<string> allowedFieldIds = defaultOrder.ToHashSet();
        var seen = new HashSet<string>();
        var normalized = new List<string>();

        foreach (string fieldId in fieldIds ?? Enumerable.Empty<string>())
        {
            if (!allowedFieldIds.Contains(fieldId) || !seen.Add(fieldId)) continue;
            normalized.Add(fieldId);
        }

        foreach (string fieldId in defaultOrder)
        {
            if (seen.Add(fieldId)) normalized.Add(fieldId);
        }

        return normalized;
    }

    /// <summary>
    /// All ten match columns are listed in the template's fixed order, and five of them start
    /// hidden. ReconcileColumns compares stored columns against this list.
    /// </summary>
    public List<FieldDisplayConfig> CreateDefaultMatchColumns()
    {
        return new List<FieldDisplayConfig>
        {
            CreateFieldDisplayConfig(TableRowType.Match, MatchField.Date),
            CreateFieldDisplayConfig(TableRowType.Match, MatchField.StartTime),
            CreateFieldDisplayConfig(TableRowType.Match, MatchField.EndTime, visible: false),
            CreateFieldDisplayConfig(TableRowType.Match, MatchField.ArenaEvent),
            CreateFieldDisplayConfig(TableRowType.Match, MatchField.Deck),
            CreateFieldDisplayConfig(TableRowType.Match, MatchField.DeckVersion, visible: false),
            CreateFieldDisplayConfig(TableRowType.Match, MatchField.Opponent, visible: false),
            CreateFieldDisplayConfig(TableRowType.Match, MatchField.GameNumber, visible: false),
            CreateFieldDisplayConfig(TableRowType.Match, MatchField.Result),
            CreateFieldDisplayConfig(TableRowType.Match, MatchField.ResultReason, visible: false)
        };
    }

    /// <summary>
    /// Sorting StartTime descending puts the newest matches first, and the limit keeps ten rows.
    /// </summary>
    public TableDefinition CreateTenMostRecentMatches()
    {
        return new TableDefinition
        {
            TemplateId = TenMostRecentMatchesId,
            Title = "Most Recent Matches",
            RowType = TableRowType.Match,
            Columns = CreateDefaultMatchColumns(),
            Sort = new TableSortDefinition
            {
                FieldId = MatchField.StartTime.ToString(),
                Descending = true
            },
            RecordLimit = DefaultTableRecordLimit
        };
    }

    public TableDefinition CreateDeckTable()
    {
        return deckFieldCatalog.CreateDefinition();
    }

    /// <summary>
    /// Deck tables sort by deck name ascending. Every other row type falls through to StartTime
    /// descending.
    /// </summary>
    public TableSortDefinition CreateDefaultSort(TableRowType rowType)
    {
        if (rowType == TableRowType.Deck)
        {
            return new TableSortDefinition
            {
                FieldId = DeckField.DeckName.ToString(),
                Descending = false
            };
        }

        return new TableSortDefinition
        {
            FieldId = MatchField.StartTime.ToString(),
            Descending = true
        };
    }

    /// <summary>
    /// The match field must exist in the catalog for this row type, since the result of GetField is
    /// dereferenced without a null check. The display type and label key are copied from the
    /// catalog.
    /// </summary>
    private FieldDisplayConfig CreateFieldDisplayConfig(
        TableRowType rowType,
        MatchField field,
        bool visible = true)
    {
        TableFieldDefinition definition = GetField(rowType, field.ToString());

        return new FieldDisplayConfig
        {
            FieldId = definition.FieldId,
            DisplayType = definition.DefaultDisplayType,
            Visible = visible,
            LabelKey = definition.LabelKey
        };
    }

    /// <summary>
    /// Maps operators to the words shown to users. GreaterThanOrEqual reads "Since" and
    /// LessThanOrEqual reads "Until", which suits the date and time fields that use them. Operators
    /// not listed here show their enum name.
    /// </summary>
    public string GetFilterOperatorLabel(TableFilterOperator filterOperator)
    {
        switch (filterOperator)
        {
            case TableFilterOperator.Equal: return "Matches";
            case TableFilterOperator.NotEqual: return "Is NOT";
            case TableFilterOperator.Contains: return "Contains";
            case TableFilterOperator.GreaterThan: return "Greater Than";
            case TableFilterOperator.LessThan: return "Less Than";
            case TableFilterOperator.GreaterThanOrEqual: return "Since";
            case TableFilterOperator.LessThanOrEqual: return "Until";
            default: return filterOperator.ToString();
        }
    }

    /// <summary>
    /// Repairs the column list in place and returns true only if something changed. It removes null
    /// or blank-id entries and duplicates, appends template defaults that are missing, and resets
    /// each known column's display type and label key to the catalog values. A null definition
    /// returns false.
    /// </summary>
    public bool ReconcileColumns(TableDefinition definition)
    {
        if (definition == null) return false;

        List<FieldDisplayConfig> sourceColumns = definition.Columns ?? new List<FieldDisplayConfig>();
        List<FieldDisplayConfig> normalizedColumns = sourceColumns
            .Where(config => config != null && !string.IsNullOrWhiteSpace(config.FieldId))
            .GroupBy(config => config.FieldId)
            .Select(group => group.First())
            .ToList();

        // Changed when Columns was null or when filtering removed entries. For example, five
        // stored configs with one duplicate and one blank id leave three, so the method reports a
        // change.
        bool changed = definition.Columns == null || normalizedColumns.Count != sourceColumns.Count;
        HashSet<string> existingFieldIds = normalizedColumns.Select(config => config.FieldId).ToHashSet();

        // Missing template columns are appended after the existing ones, so the user's columns
        // keep their positions. Add returning false skips ids that are already present.
        foreach (FieldDisplayConfig defaultConfig in GetTemplateDefaultColumns(definition))
        {
            if (!existingFieldIds.Add(defaultConfig.FieldId)) continue;

            normalizedColumns.Add(defaultConfig);
            changed = true;
        }

        // Only the display type and label key are overwritten. Visibility and label overrides are
        // kept, and columns whose id is unknown to the catalog stay untouched.
        foreach (FieldDisplayConfig config in normalizedColumns)
        {
            TableFieldDefinition field = GetField(definition.RowType, config.FieldId);
            if (field == null) continue;

            if (config.DisplayType != field.DefaultDisplayType)
            {
                config.DisplayType = field.DefaultDisplayType;
                changed = true;
            }

            if (config.LabelKey != field.LabelKey)
            {
                config.LabelKey = field.LabelKey;
                changed = true;
            }
        }

        // The list is replaced even when nothing changed, which also turns a null Columns into a
        // list.
        definition.Columns = normalizedColumns;
        return changed;
    }

    /// <summary>
    /// Only the ten-most-recent and "deck-performance" templates have defaults. Any other template
    /// gets an empty list, so ReconcileColumns adds nothing.
    /// </summary>
    private List<FieldDisplayConfig> GetTemplateDefaultColumns(TableDefinition definition)
    {
        if (definition.TemplateId == TenMostRecentMatchesId)
        {
            return CreateDefaultMatchColumns();
        }

        if (definition.TemplateId == "deck-performance")
        {
            return deckFieldCatalog.CreateDefaultColumns();
        }

        return new List<FieldDisplayConfig>();
    }

    /// <summary>
    /// Prefers the short SortFallbackLabel, such as "GN" for GameNumber, and otherwise uses the
    /// field label chain.
    /// </summary>
    public string GetSortFieldLabel(TableRowType rowType, string fieldId)
    {
        TableFieldDefinition field = GetField(rowType, fieldId);
        if (field != null && !string.IsNullOrWhiteSpace(field.SortFallbackLabel)) return field.SortFallbackLabel;
        return GetFieldLabel(rowType, fieldId);
    }

    /// <summary>
    /// A null layout or override resolves to 12, and any value is clamped into 0 to 40. For
    /// example, -5 becomes 0.
    /// </summary>
    public float ResolveTableSpacing(TableLayoutDefinition layout)
    {
        return Mathf.Clamp(
            layout?.SpacingOverride ?? DefaultTableSpacing,
            MinimumTableSpacing,
            MaximumTableSpacing);
    }

    /// <summary>
    /// Only an explicit Left override yields Left. A null layout, a null override or any other
    /// value gives Center.
    /// </summary>
    public TableColumnAlignment ResolveTableColumnHeaderAlignment(TableLayoutDefinition layout)
    {
        return layout?.ColumnHeaderAlignmentOverride == TableColumnAlignment.Left
            ? TableColumnAlignment.Left
            : TableColumnAlignment.Center;
    }

    /// <summary>
    /// Unlike the header alignment, any override is returned as it is. Only null falls back to
    /// Center.
    /// </summary>
    public TableColumnAlignment ResolveTableTitleAlignment(TableLayoutDefinition layout)
    {
        return layout?.TitleAlignmentOverride ?? TableColumnAlignment.Center;
    }

    /// <summary>
    /// A null layout or override resolves to 6, and any value is clamped into 0 to 16.
    /// </summary>
    public float ResolveTableRowSpacing(TableLayoutDefinition layout)
    {
        return Mathf.Clamp(
            layout?.RowSpacingOverride ?? DefaultTableRowSpacing,
            MinimumTableRowSpacing,
            MaximumTableRowSpacing);
    }

    /// <summary>
    /// When ScriptMGR.Instance or its membershipMGR is unavailable, the fail-closed maximum from
    /// MembershipMGR is used instead of querying.
    /// </summary>
    public int ResolveMaximumRecordLimit()
    {
        MembershipMGR membershipMGR = ScriptMGR.Instance?.membershipMGR;
        return membershipMGR == null ? MembershipMGR.FailClosedMaximumQueryResults : membershipMGR.ResolveMaximumQueryResults();
    }

    /// <summary>
    /// A null definition or a limit of zero or less becomes 10, and the result is then clamped
    /// between 1 and the membership maximum. For example, a stored 250 with a maximum of 100
    /// resolves to 100.
    /// </summary>
    public int ResolveRecordLimit(TableDefinition definition)
    {
        int recordLimit = definition?.RecordLimit ?? DefaultTableRecordLimit;
        if (recordLimit <= 0) recordLimit = DefaultTableRecordLimit;
        return Mathf.Clamp(recordLimit, 1, ResolveMaximumRecordLimit());
    }
}
