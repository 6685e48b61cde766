/*
 * Defines the fifteen deck table fields once per instance and builds default table settings from
 * them. The constructor fills the field list. CreateDefinition then uses CreateDefaultColumns,
 * which calls CreateConfig for each field. CreateConfig finds the field's definition by enum name
 * and copies its id, display type and label key into a fresh column config. Each call returns new
 * lists and objects, so callers can edit or save the result without touching the catalog. The
 * shared helpers give each field its own operator list, width override and option list.
 */
using System.Collections.Generic;

/// <summary>
/// Reusable deck table configuration shared by the dashboard and other
/// deck summary tables. Parent screens supply identity scope and row limits.
/// </summary>
public class DeckTableFieldCatalog
{
    /// <summary>
    /// Stamped on every definition from CreateDefinition so saved tables can be traced back to this
    /// template.
    /// </summary>
    public const string TemplateId = "deck-performance";
    private readonly List<TableFieldDefinition> fields;

    /// <summary>
    /// Exposes the same list the constructor filled, through a read-only interface, in catalog
    /// order.
    /// </summary>
    public IReadOnlyList<TableFieldDefinition> Fields => fields;

    /// <summary>
    /// Creates a mutable table definition that can be copied or saved by callers.
    /// </summary>
    public TableDefinition CreateDefinition()
    {
        // The default sort is DeckName ascending, and the row cap comes from
        // DataTableDefinitionMGR's shared default limit.
        return new TableDefinition
        {
            TemplateId = TemplateId,
            Title = "Decks",
            RowType = TableRowType.Deck,
            Columns = CreateDefaultColumns(),
            Sort = new TableSortDefinition
            {
                FieldId = DeckField.DeckName.ToString(),
                Descending = false
            },
            RecordLimit = DataTableDefinitionMGR.DefaultTableRecordLimit
        };
    }

    /// <summary>
    /// Creates the default icon-less deck column set. Parent screens decide whether to render it.
    /// </summary>
    public List<FieldDisplayConfig> CreateDefaultColumns()
    {
        // Lists all fifteen catalog fields in catalog order. Only DeckName, DesignFormat,
        // GamesPlayed, GamesWon, GamesLost and WinRate start visible; the other nine are hidden
        // until a user turns them on.
        return new List<FieldDisplayConfig>
        {
            CreateConfig(DeckField.DeckName, true),
            CreateConfig(DeckField.VersionsPlayed, false),
            CreateConfig(DeckField.ArenaPrecon, false),
            CreateConfig(DeckField.ArenaFavorite, false),
            CreateConfig(DeckField.DesignFormat, true),
            CreateConfig(DeckField.FirstPlayed, false),
            CreateConfig(DeckField.LastPlayed, false),
            CreateConfig(DeckField.GamesPlayed, true),
            CreateConfig(DeckField.UniqueOpponents, false),
            CreateConfig(DeckField.GamesWon, true),
            CreateConfig(DeckField.GamesLost, true),
            CreateConfig(DeckField.WinRate, true),
            CreateConfig(DeckField.EndWithVictory, false),
            CreateConfig(DeckField.EndWithConcede, false),
            CreateConfig(DeckField.EndWithTimeout, false)
        };
    }

    /// <summary>
    /// Every field passed in must have a catalog entry. If Find returns null, reading
    /// definition.FieldId throws.
    /// </summary>
    private FieldDisplayConfig CreateConfig(DeckField field, bool visible)
    {
        TableFieldDefinition definition = fields.Find(candidate => candidate.FieldId == field.ToString());
        // WidthOverride and AlignmentOverride stay null and PercentageDecimalPlaces stays 0, so a
        // new column starts with the field's defaults and whole-number percentages.
        return new FieldDisplayConfig
        {
            FieldId = definition.FieldId,
            DisplayType = definition.DefaultDisplayType,
            Visible = visible,
            LabelKey = definition.LabelKey
        };
    }

    /// <summary>
    /// Creates operators for count and rate fields whose values should be treated numerically.
    /// </summary>
    private static List<TableFilterOperator> CreateNumericOperators()
    {
        // A new list per call keeps fields from sharing one operator list, so changing one field's
        // operators cannot affect another's.
        return new List<TableFilterOperator>
        {
            TableFilterOperator.Equal,
            TableFilterOperator.GreaterThan,
            TableFilterOperator.LessThan
        };
    }

    /// <summary>
    /// Creates operators for date fields. Date equality is intentionally not exposed.
    /// </summary>
    private static List<TableFilterOperator> CreateDateOperators()
    {
        // Only ranges are offered for dates, so a user filters "after" or "before" a date and
        // never an exact timestamp.
        return new List<TableFilterOperator>
        {
            TableFilterOperator.GreaterThan,
            TableFilterOperator.LessThan
        };
    }

    /// <summary>
    /// Boolean deck columns are narrow status markers with a fixed, centered checkmark width.
    /// </summary>
    private static FieldWidthOverride CreateBooleanWidth()
    {
        // Fixed behavior keeps the column at 30, within the bounds of 26 to 36, whatever the cell
        // content.
        return new FieldWidthOverride
        {
            MinWidth = 26f,
            PreferredWidth = 30f,
            MaxWidth = 36f,
            Behavior = PreferredWidthBehavior.Fixed
        };
    }

    /// <summary>
    /// Boolean filters use stored numeric values. The filter manager converts visible text to those values.
    /// </summary>
    private static List<TableFilterValueOption> CreateYesNoOptions()
    {
        // The first argument is the value matched against the stored 1 or 0 flag, and the second
        // is the label shown to the user.
        return new List<TableFilterValueOption>
        {
            new TableFilterValueOption("1", "Yes"),
            new TableFilterValueOption("0", "No")
        };
    }
    public DeckTableFieldCatalog()
    {
        // Field ids are DeckField names from ToString, so they match the lookups in CreateConfig,
        // DeckInfoPanelAdapter and the row provider's Enum.TryParse. DeckName, VersionsPlayed and
        // DesignFormat use DistinctValues, so the row provider loads their filter options from the
        // database. The two boolean flags use DefinedOptions with the Yes/No list and allow only
        // Equal. Dates use the Date input type. The short header labels such as "VP" or "EwT" are
        // passed as columnHeaderFallbackLabel.
        fields = new List<TableFieldDefinition>
    {
        new TableFieldDefinition(
            DeckField.DeckName.ToString(),
            "deck.name",
            "Deck Name",
            InfoDisplayType.LongText,
            true,
            new List<TableFilterOperator>
            {
                TableFilterOperator.Equal,
                TableFilterOperator.NotEqual,
                TableFilterOperator.Contains
            },
            new FieldWidthOverride
            {
                MinWidth = 80f,
                MaxWidth = 320f,
                Behavior = PreferredWidthBehavior.ExpandToContent
            },
            TableFilterValueSource.DistinctValues),

        new TableFieldDefinition(
            DeckField.VersionsPlayed.ToString(),
            "deck.versions_played",
            "Versions Played",
            InfoDisplayType.ShortNumber,
            true,
            CreateNumericOperators(),
            null,
            TableFilterValueSource.DistinctValues,
            null,
            TableFilterInputType.Text,
            columnHeaderFallbackLabel: "VP"),

        new TableFieldDefinition(
            DeckField.ArenaPrecon.ToString(),
            "deck.arena_precon",
            "Arena Precon",
            InfoDisplayType.Boolean,
            true,
            new List<TableFilterOperator> { TableFilterOperator.Equal },
            CreateBooleanWidth(),
            TableFilterValueSource.DefinedOptions,
            TableColumnAlignment.Center,
            TableFilterInputType.Text,
            "",
            "",
            CreateYesNoOptions(),
            columnHeaderFallbackLabel: "AP"),

        new TableFieldDefinition(
            DeckField.ArenaFavorite.ToString(),
            "deck.arena_favorite",
            "Arena Favorite",
            InfoDisplayType.Boolean,
            true,
            new List<TableFilterOperator> { TableFilterOperator.Equal },
            CreateBooleanWidth(),
            TableFilterValueSource.DefinedOptions,
            TableColumnAlignment.Center,
            TableFilterInputType.Text,
            "",
            "",
            CreateYesNoOptions(),
            columnHeaderFallbackLabel: "AF"),

        new TableFieldDefinition(
            DeckField.DesignFormat.ToString(),
            "deck.design_format",
            "Design Format",
            InfoDisplayType.LongText,
            false,
            new List<TableFilterOperator>
            {
                TableFilterOperator.Equal,
                TableFilterOperator.Contains
            },
            new FieldWidthOverride
            {
                MinWidth = 80f,
                MaxWidth = 320f,
                Behavior = PreferredWidthBehavior.ExpandToContent
            },
            TableFilterValueSource.DistinctValues,
            TableColumnAlignment.Center,
            columnHeaderFallbackLabel: "Format"),

        new TableFieldDefinition(
            DeckField.FirstPlayed.ToString(),
            "deck.first_played",
            "First Played",
            InfoDisplayType.DateTime,
            true,
            CreateDateOperators(),
            filterInputType: TableFilterInputType.Date),

        new TableFieldDefinition(
            DeckField.LastPlayed.ToString(),
            "deck.last_played",
            "Last Played",
            InfoDisplayType.DateTime,
            true,
             CreateDateOperators(),
            filterInputType: TableFilterInputType.Date),

        new TableFieldDefinition(
            DeckField.GamesPlayed.ToString(),
            "deck.games_played",
            "Games Played",
            InfoDisplayType.LongNumber,
            true,
            CreateNumericOperators(),
            columnHeaderFallbackLabel: "Games"),

        new TableFieldDefinition(
            DeckField.UniqueOpponents.ToString(),
            "deck.unique_opponents",
            "Unique Opponents",
            InfoDisplayType.LongNumber,
            true,
            CreateNumericOperators(),
            columnHeaderFallbackLabel: "UO"),

        new TableFieldDefinition(
            DeckField.GamesWon.ToString(),
            "deck.games_won",
            "Games Won",
            InfoDisplayType.LongNumber,
            true,
            CreateNumericOperators(),
            columnHeaderFallbackLabel: "Won"),

        new TableFieldDefinition(
            DeckField.GamesLost.ToString(),
            "deck.games_lost",
            "Games Lost",
            InfoDisplayType.LongNumber,
            false,
            CreateNumericOperators(),
            columnHeaderFallbackLabel: "Lost"),

        new TableFieldDefinition(
            DeckField.WinRate.ToString(),
            "deck.win_rate",
            "Win Rate",
            InfoDisplayType.Percentage,
            true,
            CreateNumericOperators(),
            columnHeaderFallbackLabel: "Win %"),

        new TableFieldDefinition(
            DeckField.EndWithVictory.ToString(),
            "deck.end_with_victory",
            "End with Victory",
            InfoDisplayType.Percentage,
            false,
            CreateNumericOperators(),
            columnHeaderFallbackLabel: "EwV"),

        new TableFieldDefinition(
            DeckField.EndWithConcede.ToString(),
            "deck.end_with_concede",
            "End with Concede",
            InfoDisplayType.Percentage,
            false,
            CreateNumericOperators(),
            columnHeaderFallbackLabel: "EwC"),

        new TableFieldDefinition(
            DeckField.EndWithTimeout.ToString(),
            "deck.end_with_timeout",
            "End with Timeout",
            InfoDisplayType.Percentage,
            false,
            CreateNumericOperators(),
            columnHeaderFallbackLabel: "EwT")
    };
    }


}
