using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Bridges persisted DeckSummary records into the reusable generic table system.
/// </summary>
public class DeckTableRowProvider : IDataTableRowProvider
{
    /// <summary>
    /// Both helpers hold no per-call state, so one instance serves every query.
    /// </summary>
    private readonly DeckInfoPanelAdapter adapter = new DeckInfoPanelAdapter();
    private readonly DeckTableQueryFactory queryFactory = new DeckTableQueryFactory();

    public TableRowType RowType => TableRowType.Deck;
    /// <summary>
    /// Matches are observed as well as decks, because match changes can alter deck game counts,
    /// dates and rates.
    /// </summary>
    public DatabaseUpdateType ObservedUpdates => DatabaseUpdateType.Decks | DatabaseUpdateType.Matches;

    public IReadOnlyList<IDataTableRowRecord> Query(TableDefinition definition, PlayerIdentityScope identityScope)
    {
        DeckQuery query = queryFactory.Create(definition, identityScope);
        // The provider relies on the factory to apply sort, filters, record limit and identity
        // scope to the query.
        return ScriptMGR.Instance.databaseMGR.GetDecks(query).Cast<IDataTableRowRecord>().ToList();
    }

    public InfoPanelElement CreateElement(IDataTableRowRecord record, PlayerIdentityScope identityScope, List<FieldDisplayConfig> configs)
    {
        // A record of any other type still yields an empty element built from the same configs, so
        // the row keeps its column layout.
        if (record is DeckSummary deck)
        {
            return adapter.Create(deck, configs);
        }

        Debug.LogError("DeckTableRowProvider: Expected a DeckSummary record.");
        return new InfoPanelElement(configs);
    }

    public IReadOnlyList<TableFilterValueOption> GetFilterValueOptions(
        TableFieldDefinition field,
        PlayerIdentityScope identityScope)
    {
        // Only distinct-value attributes are loaded from the database.
        // Text, date, defined-option, and numeric filters are self-contained.
        if (field == null
            || field.FilterValueSource != TableFilterValueSource.DistinctValues
            || identityScope == null)
        {
            return new List<TableFilterValueOption>();
        }

        // FieldId must be an exact DeckField name; anything else gets a warning and an empty
        // option list.
        if (!System.Enum.TryParse(field.FieldId, out DeckField deckField))
        {
            Debug.LogWarning($"DeckTableRowProvider: Cannot load distinct values for unsupported Deck field '{field.FieldId}'.");
            return new List<TableFilterValueOption>();
        }

        // The scope's Arena player ids are copied into a new list before being passed to the
        // database call.
        List<string> distinctValues = ScriptMGR.Instance.databaseMGR.GetDistinctDeckFieldValues(
            deckField,
            new List<string>(identityScope.ArenaPlayerIds));

        // Design format is stored as an Arena enum name. The provider converts it to
        // the short display label used elsewhere in the dashboard tables.
        return distinctValues
            .Select(value => new TableFilterValueOption(
                value,
                deckField == DeckField.DesignFormat
                    ? value.Replace('_', ' ').Trim()
                    : value))
            .ToList();
    }
}
