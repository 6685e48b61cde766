/*
 * Turns a saved table definition into a DeckQuery. It takes the player IDs from the identity
 * scope, resolves the sort and record limit, and keeps only filters whose field, operator and
 * value pass validation. Invalid parts are logged and dropped or replaced with defaults, so a
 * query is always returned. Filter values are normalized into fixed invariant forms: integers
 * without padding, and dates as year-month-day.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// Creates DeckQuery objects from normalized table definitions.
/// This class validates saved filter metadata, but it does not execute database queries.
/// </summary>
public class DeckTableQueryFactory
{
    /// <summary>
    /// A missing scope is logged but does not stop the query; it yields an empty player ID list. A
    /// missing definition returns the default query with no filters.
    /// </summary>
    public DeckQuery Create(TableDefinition definition, PlayerIdentityScope identityScope)
    {
        List<string> playerIds = new List<string>();
        if (identityScope == null)
        {
            UnityEngine.Debug.LogError("DeckTableQueryFactory: A player identity scope is required.");
        }
        else
        {
            playerIds.AddRange(identityScope.ArenaPlayerIds);
        }

        if (definition == null)
        {
            UnityEngine.Debug.LogError("DeckTableQueryFactory: A table definition is required.");
            return CreateDefaultQuery(playerIds);
        }

        DeckSortField sortField = DeckSortField.DeckName;
        bool sortDescending = false;
        // If the sort field does not parse, both the field and the direction are reset, so a saved
        // descending flag is not kept for the fallback Deck Name sort.
        if (definition.Sort != null)
        {
            sortDescending = definition.Sort.Descending;
            if (!Enum.TryParse(definition.Sort.FieldId, out sortField))
            {
                UnityEngine.Debug.LogError($"DeckTableQueryFactory: Unsupported Deck sort field '{definition.Sort.FieldId}'. Using Deck Name ascending.");
                sortField = DeckSortField.DeckName;
                sortDescending = false;
            }
        }

        // The limit comes from the shared table definition manager, so a definition's saved limit
        // rule is applied there and not here.
        int limit = ScriptMGR.Instance.dataTableDefinitionMGR.ResolveRecordLimit(definition);

        return new DeckQuery
        {
            Filters = CreateFilters(definition.Filters),
            Limit = limit,
            PlayerIds = playerIds,
            SortBy = sortField,
            SortDescending = sortDescending
        };
    }

    private DeckQuery CreateDefaultQuery(List<string> playerIds)
    {
        // Filters is left unset here, so callers should not assume it is non-null on this path.
        return new DeckQuery
        {
            Limit = ScriptMGR.Instance.dataTableDefinitionMGR.ResolveRecordLimit(null),
            PlayerIds = playerIds,
            SortBy = DeckSortField.DeckName,
            SortDescending = false
        };
    }

    private List<DeckQueryFilter> CreateFilters(List<TableFilterDefinition> definitions)
    {
        List<DeckQueryFilter> queryFilters = new List<DeckQueryFilter>();
        if (definitions == null)
        {
            return queryFilters;
        }

        foreach (TableFilterDefinition filter in definitions)
        {
            // Disabled filters and filters with blank values are dropped before any validation, so
            // they log no warnings.
            if (!filter.Enabled || string.IsNullOrWhiteSpace(filter.Value))
            {
                continue;
            }

            if (!Enum.TryParse(filter.FieldId, out DeckField deckField))
            {
                UnityEngine.Debug.LogWarning($"DeckTableQueryFactory: Unsupported Deck filter field '{filter.FieldId}'.");
                continue;
            }

            TableFieldDefinition fieldDefinition = ScriptMGR.Instance.dataTableDefinitionMGR.GetField(TableRowType.Deck, filter.FieldId);
            // The operator must be one the field definition lists for this field. A field unknown
            // to the definition manager drops the filter.
            if (fieldDefinition == null || !fieldDefinition.FilterOperators.Contains(filter.Operator))
            {
                UnityEngine.Debug.LogWarning($"DeckTableQueryFactory: Operator '{filter.Operator}' is not supported for Deck field '{filter.FieldId}'.");
                continue;
            }

            if (!TryNormalizeValue(deckField, filter.Value, out string normalizedValue))
            {
                UnityEngine.Debug.LogWarning($"DeckTableQueryFactory: Invalid filter value '{filter.Value}' for Deck field '{filter.FieldId}'.");
                continue;
            }

            queryFilters.Add(new DeckQueryFilter
            {
                Field = deckField,
                Operator = filter.Operator,
                Value = normalizedValue
            });
        }

        return queryFilters;
    }

    /// <summary>
    /// Trims the value, then checks it by field kind. Count fields need a non-negative integer,
    /// e.g. " 007 " becomes "7" and "-3" is rejected. Percentages must fall within 0 to 100, so
    /// "101" fails. Favorite and precon accept only "0" or "1". Dates are parsed in the current
    /// culture and rewritten as yyyy-MM-dd. Any other field passes through trimmed.
    /// </summary>
    private bool TryNormalizeValue(DeckField field, string rawValue, out string normalizedValue)
    {
        normalizedValue = rawValue.Trim();

        if (IsCountField(field))
        {
            if (!int.TryParse(normalizedValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedValue)
                || parsedValue < 0)
            {
                return false;
            }

            normalizedValue = parsedValue.ToString(CultureInfo.InvariantCulture);
            return true;
        }

        if (IsPercentageField(field))
        {
            if (!int.TryParse(normalizedValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedValue)
                || parsedValue < 0
                || parsedValue > 100)
            {
                return false;
            }

            normalizedValue = parsedValue.ToString(CultureInfo.InvariantCulture);
            return true;
        }

        if (field == DeckField.ArenaFavorite || field == DeckField.ArenaPrecon)
        {
            return normalizedValue == "0" || normalizedValue == "1";
        }

        // The date is read with the user's culture but written in invariant year-month-day form,
        // so text entered in a local format still compares consistently.
        if (field == DeckField.FirstPlayed || field == DeckField.LastPlayed)
        {
            if (!DateTime.TryParse(normalizedValue, CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime dateValue))
            {
                return false;
            }

            normalizedValue = dateValue.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        return true;
    }

    /// <summary>
    /// Fields whose filter values must be whole numbers of zero or more.
    /// </summary>
    private bool IsCountField(DeckField field)
    {
        return field == DeckField.VersionsPlayed
            || field == DeckField.VersionNumber
            || field == DeckField.GamesPlayed
            || field == DeckField.UniqueOpponents
            || field == DeckField.GamesWon
            || field == DeckField.GamesLost;
    }

    /// <summary>
    /// Fields whose filter values are whole percentages from 0 to 100.
    /// </summary>
    private bool IsPercentageField(DeckField field)
    {
        return field == DeckField.WinRate
            || field == DeckField.EndWithVictory
            || field == DeckField.EndWithConcede
            || field == DeckField.EndWithTimeout;
    }
}
