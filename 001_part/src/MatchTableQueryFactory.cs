/*
 * Turns a saved table definition into a MatchQuery, taking the player IDs from the identity scope
 * and resolving the sort and record limit. Filters are kept when their field parses, the field
 * definition allows their operator and their value is not blank. Unlike deck filters, match filter
 * values are passed on unchanged, so date and time values must already be in the form the SQL
 * comparisons expect. Without a definition, or with an unknown sort field, matches sort by
 * StartTime descending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class MatchTableQueryFactory : MonoBehaviour
{
    /// <summary>
    /// A null scope is logged and leaves the player ID list empty, and the match query with no
    /// player IDs then returns no rows.
    /// </summary>
    public MatchQuery Create(TableDefinition definition, PlayerIdentityScope identityScope)
    {
        List<string> playerIds = new List<string>();
        if (identityScope == null)
        {
            Debug.LogError("MatchTableQueryFactory: A player identity scope is required.");
        }
        else
        {
            playerIds.AddRange(identityScope.ArenaPlayerIds);
        }

        if (definition == null)
        {
            Debug.LogError("MatchTableQueryFactory: A table definition is required.");
            return CreateDefaultQuery(playerIds);
        }

        MatchSortField sortField = MatchSortField.StartTime;
        bool sortDescending = true;
        if (definition.Sort != null)
        {
            sortDescending = definition.Sort.Descending;
            // An unparsed sort field resets the direction too, giving StartTime descending
            // whatever was saved.
            if (!Enum.TryParse(definition.Sort.FieldId, out sortField))
            {
                Debug.LogError($"MatchTableQueryFactory: Unsupported Match sort field '{definition.Sort.FieldId}'. Using StartTime descending.");
                sortField = MatchSortField.StartTime;
                sortDescending = true;
            }
        }

        int limit = ScriptMGR.Instance.dataTableDefinitionMGR.ResolveRecordLimit(definition);

        return new MatchQuery
        {
            Filters = CreateFilters(definition.Filters),
            Limit = limit,
            PlayerIds = playerIds,
            SortBy = sortField,
            SortDescending = sortDescending
        };
    }

    private MatchQuery CreateDefaultQuery(List<string> playerIds)
    {
        return new MatchQuery
        {
            Limit = ScriptMGR.Instance.dataTableDefinitionMGR.ResolveRecordLimit(null),
            PlayerIds = playerIds,
            SortBy = MatchSortField.StartTime,
            SortDescending = true
        };
    }

    /// <summary>
    /// The checks run in order: enabled, field parse, allowed operator, then a non-blank value.
    /// Because the blank check comes last, a blank filter on an unsupported field or operator still
    /// logs a warning.
    /// </summary>
    private List<MatchQueryFilter> CreateFilters(List<TableFilterDefinition> definitions)
    {
        List<MatchQueryFilter> queryFilters = new List<MatchQueryFilter>();
        if (definitions == null)
        {
            return queryFilters;
        }

        foreach (TableFilterDefinition filter in definitions)
        {
            if (!filter.Enabled)
            {
                continue;
            }

            if (!Enum.TryParse(filter.FieldId, out MatchField matchField))
            {
                Debug.LogWarning($"MatchTableQueryFactory: Unsupported Match filter field '{filter.FieldId}'.");
                continue;
            }

            TableFieldDefinition fieldDefinition = ScriptMGR.Instance.dataTableDefinitionMGR.GetField(TableRowType.Match, filter.FieldId);
            if (fieldDefinition == null || !fieldDefinition.FilterOperators.Contains(filter.Operator))
            {
                Debug.LogWarning($"MatchTableQueryFactory: Operator '{filter.Operator}' is not supported for Match field '{filter.FieldId}'.");
                continue;
            }

            if (string.IsNullOrWhiteSpace(filter.Value))
            {
                continue;
            }

            // The raw value is kept untrimmed, so surrounding spaces take part in Equal and
            // Contains comparisons.
            queryFilters.Add(new MatchQueryFilter
            {
                Field = matchField,
                Operator = filter.Operator,
                Value = filter.Value
            });
        }

        return queryFilters;
    }
}
