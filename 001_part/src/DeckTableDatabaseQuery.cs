/*
 * Builds one SQL statement that turns the selected players' Matches rows into per-deck statistics
 * and joins them to each deck's Version 0 row, then runs it. Optional column filters, ordering and
 * a row limit are applied to that result. Query owns the statement, and AppendFilters and its
 * helpers turn each DeckQueryFilter into a WHERE fragment while pushing its value onto the same
 * parameter list. Fragments and parameters must therefore be added in the order their '?' marks
 * appear. QueryDistinctValues reuses Query to gather filter options. Errors from opening or
 * querying the database are not caught here and reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using SQLite;

public class DeckTableDatabaseQuery
{
    private readonly string databasePath;

    public DeckTableDatabaseQuery(string databasePath)
    {
        this.databasePath = databasePath;
    }

    // Query decks with aggregate stats from the Matches table for the selected player IDs.
    public List<DeckSummary> Query(DeckQuery query)
    {
        // With no players the method returns an empty list without touching the database.
        if (query?.PlayerIds == null || query.PlayerIds.Count == 0)
        {
            return new List<DeckSummary>();
        }

        List<object> parameters = new();
        // Each ID becomes a one-column VALUES row, e.g. two IDs give '(?), (?)'. The IDs are bound
        // first because this list holds the first placeholders in the statement text.
        string selectedPlayersValues = string.Join(
            ", ",
            query.PlayerIds.Select(_ => "(?)"));

        foreach (string playerId in query.PlayerIds)
        {
            parameters.Add(playerId);
        }

        List<string> outerWhereClauses = new();
        // Filter values follow the player IDs, matching the outer WHERE that comes after the CTEs.
        AppendFilters(query.Filters, outerWhereClauses, parameters);

        // Filters are combined with AND. With none, no WHERE is emitted.
        string outerWhereClause = outerWhereClauses.Count > 0
            ? "WHERE " + string.Join(" AND ", outerWhereClauses)
            : "";
        string sortExpression = GetSortExpression(query.SortBy);
        string sortDirection = query.SortDescending ? "DESC" : "ASC";
        // ScopedMatches keeps matches with a non-blank DeckId where a selected player sits in
        // either seat. OpponentKey is the other seat's ID, or its name when that ID is empty or
        // null. IsWin and IsLoss follow the selected seat: with Player1 selected, WinningTeamId
        // '1' is a win, '2' a loss, and anything else neither. DeckAggregates multiplies by 1.0
        // before dividing by COUNT(*) to get real fractions, e.g. 3 wins in 4 matches give 0.75.
        // VersionsPlayed is the highest Version stored for the deck, or 0 when only the Version 0
        // row exists.
        string commandText = $@"
            WITH SelectedPlayers(PlayerId) AS
            (
                VALUES {selectedPlayersValues}
            ),
            ScopedMatches AS
            (
                SELECT
                    Matches.*,
                    CASE
                        WHEN Player1Id IN (SELECT PlayerId FROM SelectedPlayers)
                            THEN COALESCE(NULLIF(Player2Id, ''), Player2Name)
                        WHEN Player2Id IN (SELECT PlayerId FROM SelectedPlayers)
                            THEN COALESCE(NULLIF(Player1Id, ''), Player1Name)
                        ELSE NULL
                    END AS OpponentKey,
                    CASE
                        WHEN Player1Id IN (SELECT PlayerId FROM SelectedPlayers) AND WinningTeamId = '1' THEN 1
                        WHEN Player2Id IN (SELECT PlayerId FROM SelectedPlayers) AND WinningTeamId = '2' THEN 1
                        ELSE 0
                    END AS IsWin,
                    CASE
                        WHEN Player1Id IN (SELECT PlayerId FROM SelectedPlayers) AND WinningTeamId IN ('1', '2') AND WinningTeamId != '1' THEN 1
                        WHEN Player2Id IN (SELECT PlayerId FROM SelectedPlayers) AND WinningTeamId IN ('1', '2') AND WinningTeamId != '2' THEN 1
                        ELSE 0
                    END AS IsLoss
                FROM Matches
                WHERE DeckId IS NOT NULL
                    AND TRIM(DeckId) != ''
                    AND
                    (
                        Player1Id IN (SELECT PlayerId FROM SelectedPlayers)
                        OR Player2Id IN (SELECT PlayerId FROM SelectedPlayers)
                    )
            ),
            DeckAggregates AS
            (
                SELECT
                    DeckId,
                    COUNT(*) AS GamesPlayed,
                    MIN(StartTime) AS FirstPlayed,
                    MAX(StartTime) AS LastPlayed,
                    COUNT(DISTINCT OpponentKey) AS UniqueOpponents,
                    SUM(IsWin) AS GamesWon,
                    SUM(IsLoss) AS GamesLost,
                    SUM(IsWin) * 1.0 / COUNT(*) AS WinRate,
                    SUM(CASE WHEN ResultReason = 'ResultReason_Game' THEN 1 ELSE 0 END) * 1.0 / COUNT(*) AS EndWithVictory,
                    SUM(CASE WHEN ResultReason = 'ResultReason_Concede' THEN 1 ELSE 0 END) * 1.0 / COUNT(*) AS EndWithConcede,
                    SUM(CASE WHEN ResultReason = 'ResultReason_Timeout' THEN 1 ELSE 0 END) * 1.0 / COUNT(*) AS EndWithTimeout
                FROM ScopedMatches
                GROUP BY DeckId
            ),
            DeckRows AS
            (
                SELECT
                    CurrentDeck.DeckId AS DeckId,
                    CurrentDeck.Name AS DeckName,
                    (SELECT COALESCE(MAX(Version), 0) FROM Decks AS DeckVersion WHERE DeckVersion.DeckId = CurrentDeck.DeckId) AS VersionsPlayed,
                    0 AS VersionNumber,
                    CurrentDeck.Format AS DesignFormat,
                    CurrentDeck.Favorite AS ArenaFavorite,
                    CurrentDeck.IsNetDeck AS ArenaPrecon,
                    DeckAggregates.GamesPlayed AS GamesPlayed,
                    DeckAggregates.FirstPlayed AS FirstPlayed,
                    DeckAggregates.LastPlayed AS LastPlayed,
                    DeckAggregates.UniqueOpponents AS UniqueOpponents,
                    DeckAggregates.GamesWon AS GamesWon,
                    DeckAggregates.GamesLost AS GamesLost,
                    DeckAggregates.WinRate AS WinRate,
                    DeckAggregates.EndWithVictory AS EndWithVictory,
                    DeckAggregates.EndWithConcede AS EndWithConcede,
                    DeckAggregates.EndWithTimeout AS EndWithTimeout
                FROM Decks AS CurrentDeck
                INNER JOIN DeckAggregates ON DeckAggregates.DeckId = CurrentDeck.DeckId
                WHERE CurrentDeck.Version = 0
            )
            SELECT *
            FROM DeckRows
            {outerWhereClause}
            ORDER BY {sortExpression} {sortDirection}";

        // The limit is bound as the last parameter because LIMIT ? ends the statement.
        if (query.Limit.HasValue)
        {
            commandText += " LIMIT ?";
            parameters.Add(query.Limit.Value);
        }

        using SQLiteConnection connection = new(
            databasePath,
            SQLiteOpenFlags.ReadOnly,
            false);

        // Result columns map onto DeckSummary by alias. Because of the inner join, a deck appears
        // only if it has a Version 0 row and at least one scoped match.
        return connection.Query<DeckSummary>(commandText, parameters.ToArray());
    }

    // Query the existing deck rows for local view filtering.
    public List<string> QueryDistinctValues(
        DeckField field,
        List<string> playerIds)
    {
        DeckQuery query = new()
        {
            PlayerIds = playerIds ?? new List<string>(),
            Limit = null,
            SortBy = DeckSortField.DeckName,
            SortDescending = false
        };

        // Runs the deck query with no filters or limit, so the options cover every deck of the
        // given players. A null player list yields an empty result.
        List<DeckSummary> decks = Query(query);

        // Values are deduplicated and ordered as numbers before becoming invariant strings, so 2
        // comes before 10.
        if (field == DeckField.VersionsPlayed)
        {
            return decks
                .Select(deck => deck.VersionsPlayed)
                .Distinct()
                .OrderBy(value => value)
                .Select(value => value.ToString(CultureInfo.InvariantCulture))
                .ToList();
        }

        // Fields other than these two give an empty list.
        IEnumerable<string> values = field switch
        {
            // DistinctValues returns unique options only.
            DeckField.DeckName => decks.Select(deck => deck.DeckName),
            DeckField.DesignFormat => decks.Select(deck => deck.DesignFormat),

            _ => Enumerable.Empty<string>()
        };

        // Blank values are dropped. Values that differ only in case collapse to the first one met,
        // which comes from the name-ordered query result.
        return values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private void AppendFilters(
        List<DeckQueryFilter> filters,
        List<string> whereClauses,
        List<object> parameters)
    {
        // A null filter list adds no clauses.
        if (filters == null)
        {
            return;
        }

        foreach (DeckQueryFilter filter in filters)
        {
            // A field with no mapped column is skipped rather than rejected.
            string fieldExpression = GetFilterExpression(filter.Field);

            if (string.IsNullOrWhiteSpace(fieldExpression))
            {
                continue;
            }

            if (filter.Field == DeckField.DeckName ||
                filter.Field == DeckField.DesignFormat)
            {
                AppendTextFilter(
                    fieldExpression,
                    filter,
                    whereClauses,
                    parameters);
                continue;
            }

            // Both sides go through SQLite date(), so only the calendar day is compared. A value
            // date() cannot parse gives NULL, and the clause then matches no row.
            if (filter.Field == DeckField.FirstPlayed ||
                filter.Field == DeckField.LastPlayed)
            {
                AppendComparisonFilter(
                    $"date({fieldExpression})",
                    filter,
                    "date(?)",
                    filter.Value,
                    whereClauses,
                    parameters);
                continue;
            }

            // Rates are stored as fractions but filtered as whole percents: a WinRate of 0.666
            // becomes ROUND(66.6) = 67, so Equal 67 matches it. A value that is not an integer
            // drops the filter.
            if (IsPercentageField(filter.Field))
            {
                if (!int.TryParse(
                    filter.Value,
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out int percentage))
                {
                    continue;
                }

                AppendComparisonFilter(
                    $"ROUND({fieldExpression} * 100.0)",
                    filter,
                    "?",
                    percentage,
                    whereClauses,
                    parameters);
                continue;
            }

            // All remaining mapped fields are compared as integers. A value that does not parse
            // drops the filter, which widens the result instead of failing.
            if (!int.TryParse(
                filter.Value,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out int integerValue))
            {
                continue;
            }

            AppendComparisonFilter(
                fieldExpression,
                filter,
                "?",
                integerValue,
                whereClauses,
                parameters);
        }
    }

    private void AppendTextFilter(
        string expression,
        DeckQueryFilter filter,
        List<string> whereClauses,
        List<object> parameters)
    {
        // Equal and NotEqual compare the whole value, ignoring case.
        if (filter.Operator == TableFilterOperator.Equal)
        {
            whereClauses.Add($"{expression} = ? COLLATE NOCASE");
            parameters.Add(filter.Value);
            return;
        }

        if (filter.Operator == TableFilterOperator.NotEqual)
        {
            whereClauses.Add($"{expression} != ? COLLATE NOCASE");
            parameters.Add(filter.Value);
            return;
        }

        if (filter.Operator == TableFilterOperator.Contains)
        {
            // The backslash is escaped first so the escapes added for % and _ are not doubled. For
            // example, 50%_a is bound as %50\%\_a%, which matches those characters literally
            // anywhere in the value. Operators other than these three add nothing.
            string escapedValue = filter.Value
                .Replace("\\", "\\\\")
                .Replace("%", "\\%")
                .Replace("_", "\\_");

            whereClauses.Add($"{expression} LIKE ? ESCAPE '\\' COLLATE NOCASE");
            parameters.Add($"%{escapedValue}%");
        }
    }

    private void AppendComparisonFilter(
        string expression,
        DeckQueryFilter filter,
        string valueExpression,
        object value,
        List<string> whereClauses,
        List<object> parameters)
    {
        // Only Equal, GreaterThan and LessThan map to SQL. Any other operator drops the filter
        // with no clause and no parameter, which keeps both lists aligned.
        string comparisonOperator = filter.Operator switch
        {
            TableFilterOperator.Equal => "=",
            TableFilterOperator.GreaterThan => ">",
            TableFilterOperator.LessThan => "<",
            _ => null
        };

        if (comparisonOperator == null)
        {
            return;
        }

        // valueExpression must hold exactly one '?', since exactly one value is bound.
        whereClauses.Add(
            $"{expression} {comparisonOperator} {valueExpression}");
        parameters.Add(value);
    }

    // Convert DeckField values to SQL columns or expressions in the CTE result.
    private string GetFilterExpression(DeckField field)
    {
        // These names must match the column aliases of the DeckRows CTE, because the outer WHERE
        // runs against it. An unlisted field gives null, and its filter is skipped.
        return field switch
        {
            DeckField.DeckName => "DeckName",
            DeckField.VersionsPlayed => "VersionsPlayed",
            DeckField.DesignFormat => "DesignFormat",
            DeckField.ArenaFavorite => "ArenaFavorite",
            DeckField.ArenaPrecon => "ArenaPrecon",
            DeckField.GamesPlayed => "GamesPlayed",
            DeckField.FirstPlayed => "FirstPlayed",
            DeckField.LastPlayed => "LastPlayed",
            DeckField.UniqueOpponents => "UniqueOpponents",
            DeckField.GamesWon => "GamesWon",
            DeckField.GamesLost => "GamesLost",
            DeckField.WinRate => "WinRate",
            DeckField.EndWithVictory => "EndWithVictory",
            DeckField.EndWithConcede => "EndWithConcede",
            DeckField.EndWithTimeout => "EndWithTimeout",
            _ => null
        };
    }

    // Convert DeckSortField values to explicit outer-query ordering columns.
    private string GetSortExpression(DeckSortField field)
    {
        // Any value not listed falls back to case-insensitive name order. Only these fixed strings
        // are placed in ORDER BY.
        return field switch
        {
            DeckSortField.DeckName => "DeckName COLLATE NOCASE",
            DeckSortField.VersionsPlayed => "VersionsPlayed",
            DeckSortField.VersionNumber => "VersionNumber",
            DeckSortField.ArenaFavorite => "ArenaFavorite",
            DeckSortField.ArenaPrecon => "ArenaPrecon",
            DeckSortField.GamesPlayed => "GamesPlayed",
            DeckSortField.FirstPlayed => "FirstPlayed",
            DeckSortField.LastPlayed => "LastPlayed",
            DeckSortField.UniqueOpponents => "UniqueOpponents",
            DeckSortField.GamesWon => "GamesWon",
            DeckSortField.WinRate => "WinRate",

            _ => "DeckName COLLATE NOCASE"
        };
    }

    /// <summary>
    /// These four columns hold fractions from 0 to 1, so their filters are compared as rounded
    /// percentages.
    /// </summary>
    private bool IsPercentageField(DeckField field)
    {
        return field == DeckField.WinRate
            || field == DeckField.EndWithVictory
            || field == DeckField.EndWithConcede
            || field == DeckField.EndWithTimeout;
    }

}
