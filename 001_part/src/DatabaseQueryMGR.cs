/*
 * Serves the app's read queries against a SQLite database of accounts, decks and matches. Deck
 * queries are delegated to two helper objects created in Initialize, while account, deck-version
 * and match queries build SQL here and open a connection per call on the stored path. Match SQL is
 * assembled from the tracked player IDs, optional filters, a sort choice and an optional limit.
 * Every "?" placeholder is filled positionally, so the methods that append SQL fragments must also
 * append their parameters in the same order that the placeholders appear in the final SQL text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SQLite;
using UnityEngine;

/// <summary>
/// Provides queries against the First Strike SQLite database.
/// Each query opens a new SQLite connection and closes it before returning.
/// </summary>
public class DatabaseQueryMGR : MonoBehaviour
{
    /// <summary>
    /// Path used by the queries that open their own connections; empty until Initialize runs, which
    /// the account and deck-version queries check for.
    /// </summary>
    private string databasePath;
    /// <summary>
    /// Helper for deck content queries; a null value here is how the wrapper methods detect that
    /// Initialize has not been called.
    /// </summary>
    private DeckContentDatabaseQuery deckContentDatabaseQuery;
    private DeckTableDatabaseQuery deckTableDatabaseQuery;

    /// <summary>
    /// Must run before any query: it stores the path and builds both helpers from the same path,
    /// replacing any earlier ones.
    /// </summary>
    public void Initialize(string path)
    {
        databasePath = path;
        deckContentDatabaseQuery = new DeckContentDatabaseQuery(path);
        deckTableDatabaseQuery = new DeckTableDatabaseQuery(path);
    }

    public bool TryQueryCurrentDecks(out List<DeckContentRecord> decks)
    {
        // Before Initialize the out list is still assigned, as an empty list, so callers can
        // iterate it even when false is returned.
        if (deckContentDatabaseQuery == null)
        {
            decks = new List<DeckContentRecord>();
            Debug.LogWarning("DatabaseQueryMGR has not been initialized.");
            return false;
        }

        return deckContentDatabaseQuery.TryQueryCurrentDecks(out decks);
    }

    public bool TryQueryCurrentDeck(string deckId, out DeckContentRecord deck, out List<DeckContentCardRecord> cards)
    {
        if (deckContentDatabaseQuery == null)
        {
            // On the uninitialized path the deck is null but the card list is empty rather than
            // null.
            deck = null;
            cards = new List<DeckContentCardRecord>();
            Debug.LogWarning("DatabaseQueryMGR has not been initialized.");
            return false;
        }

        return deckContentDatabaseQuery.TryQueryCurrentDeck(deckId, out deck, out cards);
    }

    public List<DeckSummary> QueryDecks(DeckQuery query)
    {
        // Returns an empty list instead of failing, so a table bound before initialization simply
        // shows no rows.
        if (deckTableDatabaseQuery == null)
        {
            Debug.LogWarning("DatabaseQueryMGR has not been initialized.");
            return new List<DeckSummary>();
        }

        return deckTableDatabaseQuery.Query(query);
    }

    public List<string> QueryDistinctDeckFieldValues(DeckField field, List<string> playerIds)
    {
        if (deckTableDatabaseQuery == null)
        {
            Debug.LogWarning("DatabaseQueryMGR has not been initialized.");
            return new List<string>();
        }

        return deckTableDatabaseQuery.QueryDistinctValues(field, playerIds);
    }

    public bool TryQueryPlayedDeckVersions(string deckID, List<string> playerIds, out List<int> versions)
    {
        // The out list starts empty so every false return, including the guard and the catch,
        // hands back an empty list rather than null.
        versions = new List<int>();
        if (string.IsNullOrWhiteSpace(databasePath)
            || !File.Exists(databasePath)
            || string.IsNullOrWhiteSpace(deckID)
            || playerIds == null
            || playerIds.Count == 0)
        {
            return false;
        }

        try
        {
            // One "?" per player ID, e.g. two IDs give "?, ?"; this list is spliced into both IN
            // clauses of the query below.
            string playerIdParameters = string.Join(", ", playerIds.ConvertAll(_ => "?"));
            // A version is returned only when at least one match by a tracked player used that
            // exact deck version; versions of zero or below are excluded.
            string query = $@"SELECT DISTINCT d.Version
                FROM Decks AS d
                WHERE d.DeckId = ? AND d.Version > 0
                    AND EXISTS
                    (
                        SELECT 1 FROM Matches AS m
                        WHERE m.DeckId = d.DeckId AND m.DeckVersion = d.Version
                            AND (m.Player1Id IN ({playerIdParameters}) OR m.Player2Id IN ({playerIdParameters}))
                    )
                ORDER BY d.Version ASC;";

            // Parameter order follows the placeholders: the deck ID first, then the player IDs for
            // Player1Id IN, then again for Player2Id IN. With IDs a and b this gives [deckID, a,
            // b, a, b].
            List<object> parameters = new List<object> { deckID };
            foreach (string playerId in playerIds)
            {
                parameters.Add(playerId);
            }

            foreach (string playerId in playerIds)
            {
                parameters.Add(playerId);
            }

            using SQLiteConnection db = new SQLiteConnection(databasePath, SQLiteOpenFlags.ReadOnly, false);
            // Opened read-only; any SQLite error is caught below, logged, and reported as false.
            versions = db.QueryScalars<int>(query, parameters.ToArray());
            return true;
        }
        catch (Exception exception)
        {
            Debug.LogWarning($"DatabaseQueryMGR: Unable to query played Arena deck versions: {exception.Message}");
            return false;
        }
    }

    public bool TryQueryAccounts(out List<AccountSummary> accounts)
    {
        accounts = new List<AccountSummary>();

        if (string.IsNullOrWhiteSpace(databasePath))
        {
            Debug.LogWarning("DatabaseQueryMGR has not been initialized.");
            return false;
        }

        if (!File.Exists(databasePath))
        {
            Debug.Log("First Strike database is not ready yet.");
            return false;
        }

        try
        {
            using SQLiteConnection db = new SQLiteConnection(databasePath, SQLiteOpenFlags.ReadOnly, false);

            // Checking sqlite_master first lets a database whose Accounts table does not exist yet
            // be reported as not ready with a plain log, instead of as a query failure.
            int accountsTableCount = db.ExecuteScalar<int>(@"SELECT COUNT(*)
                FROM sqlite_master
                WHERE type = 'table' AND name = 'Accounts';");

            if (accountsTableCount == 0)
            {
                Debug.Log("Accounts table is not ready yet.");
                return false;
            }

            accounts = db.Query<AccountSummary>(@"SELECT PlayerId, PlayerName FROM Accounts ORDER BY PlayerName ASC");
            return true;
        }
        catch (Exception exception)
        {
            Debug.LogWarning($"Unable to query accounts: {exception.Message}");
            return false;
        }
    }

    public List<MatchSummary> QueryMatches(MatchQuery query)
    {
        // Without player IDs the IN lists would be empty, so the query is skipped and an empty
        // list is returned.
        if (query?.PlayerIds == null || query.PlayerIds.Count == 0)
        {
            Debug.LogWarning("DatabaseQueryMGR: Match query contains no player IDs.");
            return new List<MatchSummary>();
        }

        using SQLiteConnection db = new SQLiteConnection(databasePath, SQLiteOpenFlags.ReadWrite, false);

        string playerIdParameters = string.Join(", ", query.PlayerIds.ConvertAll(_ => "?"));
        // The base clause limits rows to matches in which a tracked player sat in either seat;
        // every filter is ANDed onto it.
        List<string> whereClauses = new List<string>
        {
            $"(Player1Id IN ({playerIdParameters}) OR Player2Id IN ({playerIdParameters}))"
        };

        // Parameters must follow the SQL text order: two copies of the player IDs for the base
        // clause, then each filter's parameters, then any sort parameters, then the limit. With
        // IDs a, b and Opponent sorting the list is [a, b, a, b, filter values..., a, b, a, b,
        // limit].
        List<object> parameters = new List<object>();
        AddPlayerIdParameters(parameters, query.PlayerIds);
        AddPlayerIdParameters(parameters, query.PlayerIds);
        AppendMatchFilters(query.Filters, query.PlayerIds, playerIdParameters, whereClauses, parameters);

        // Called after the filters because ORDER BY follows WHERE in the SQL, so its player ID
        // parameters have to come after the filter parameters.
        string sortExpression = GetMatchSortExpression(query, playerIdParameters, parameters);

        string sortDirection = query.SortDescending ? "DESC" : "ASC";
        // The LEFT JOIN keeps matches that have no deck row for their deck ID and version;
        // DeckName is then null for those rows.
        string sql = $@"SELECT Matches.*, Decks.Name AS DeckName
            FROM Matches
            LEFT JOIN Decks ON Decks.DeckId = Matches.DeckId AND Decks.Version = Matches.DeckVersion
            WHERE {string.Join(" AND ", whereClauses)}
            ORDER BY {sortExpression} {sortDirection}";

        if (query.Limit.HasValue)
        {
            // The limit is appended last in both the SQL and the parameter list, matching its
            // position as the final placeholder.
            sql += " LIMIT ?";
            parameters.Add(query.Limit.Value);
        }

        return db.Query<MatchSummary>(sql, parameters.ToArray());
    }

    public List<string> QueryDistinctMatchFieldValues(MatchField field, List<string> playerIds)
    {
        if (playerIds == null || playerIds.Count == 0)
        {
            Debug.LogWarning("DatabaseQueryMGR: Distinct Match value query contains no player IDs.");
            return new List<string>();
        }

        // ResultReason values carry a per-player result suffix, so they are handled by a separate
        // query.
        if (field == MatchField.ResultReason)
        {
            return QueryDistinctMatchResultReasonValues(playerIds);
        }

        string sortableExpression;
        switch (field)
        {
            case MatchField.ArenaEvent:
                sortableExpression = "Matches.ArenaEvent";
                break;
            case MatchField.Deck:
                sortableExpression = "Decks.Name";
                break;
            case MatchField.DeckVersion:
                sortableExpression = "Matches.DeckVersion";
                break;
            case MatchField.ResultReason:
                sortableExpression = "Matches.ResultReason";
                break;
            default:
                sortableExpression = null;
                break;
        }

        // Fields without a mapped column, such as Opponent or Date, return an empty list with a
        // warning.
        if (string.IsNullOrWhiteSpace(sortableExpression))
        {
            Debug.LogWarning($"DatabaseQueryMGR: Match field '{field}' does not support distinct value queries.");
            return new List<string>();
        }

        using SQLiteConnection db = new SQLiteConnection(databasePath, SQLiteOpenFlags.ReadOnly, false);

        string playerIdParameters = string.Join(", ", playerIds.ConvertAll(_ => "?"));
        // Only the Deck field reads a column from Decks, so the join is added just for that case.
        string deckJoin = field == MatchField.Deck
            ? "LEFT JOIN Decks ON Decks.DeckId = Matches.DeckId AND Decks.Version = Matches.DeckVersion"
            : "";
        // Deck versions are numbers and sort numerically; the text columns sort
        // case-insensitively.
        string orderExpression = field == MatchField.DeckVersion
            ? sortableExpression
            : sortableExpression + " COLLATE NOCASE";

        // Null values and values made only of spaces are excluded so the distinct list holds no
        // blank entries.
        string sql = $@"SELECT DISTINCT {sortableExpression}
            FROM Matches
            {deckJoin}
            WHERE (Matches.Player1Id IN ({playerIdParameters}) OR Matches.Player2Id IN ({playerIdParameters}))
                AND {sortableExpression} IS NOT NULL
                AND TRIM({sortableExpression}) != ''
            ORDER BY {orderExpression} ASC";

        // The player IDs are added twice because the WHERE clause holds two IN lists.
        List<object> parameters = new List<object>();
        AddPlayerIdParameters(parameters, playerIds);
        AddPlayerIdParameters(parameters, playerIds);
        return db.QueryScalars<string>(sql, parameters.ToArray());
    }

    /// <summary>
    /// Returns the ORDER BY expression and appends any parameters it needs. The Opponent and Result
    /// expressions each contain two IN lists, so they add the player IDs twice. Plain columns add
    /// nothing, and an unmapped sort field falls back to StartTime.
    /// </summary>
    private string GetMatchSortExpression(MatchQuery query, string playerIdParameters, List<object> parameters)
    {
        if (query.SortBy == MatchSortField.Opponent)
        {
            AddPlayerIdParameters(parameters, query.PlayerIds);
            AddPlayerIdParameters(parameters, query.PlayerIds);
            return GetOpponentExpression(playerIdParameters);
        }

        if (query.SortBy == MatchSortField.Result)
        {
            AddPlayerIdParameters(parameters, query.PlayerIds);
            AddPlayerIdParameters(parameters, query.PlayerIds);
            return GetResultExpression(playerIdParameters);
        }

        string columnName;
        switch (query.SortBy)
        {
            case MatchSortField.StartTime:
                columnName = "StartTime";
                break;
            case MatchSortField.EndTime:
                columnName = "EndTime";
                break;
            case MatchSortField.ArenaEvent:
                columnName = "ArenaEvent";
                break;
            case MatchSortField.Deck:
                columnName = "Decks.Name";
                break;
            default:
                columnName = "StartTime";
                break;
        }

        return columnName;
    }

    /// <summary>
    /// Gives the name of the player in the seat not held by a tracked ID. If a tracked player sits
    /// in seat 1 it yields Player2Name. If neither seat is tracked it yields an empty string. Uses
    /// two IN lists, so callers must supply two copies of the player IDs.
    /// </summary>
    private string GetOpponentExpression(string playerIdParameters)
    {
        return $"CASE WHEN Player1Id IN ({playerIdParameters}) THEN Player2Name WHEN Player2Id IN ({playerIdParameters}) THEN Player1Name ELSE '' END";
    }

    /// <summary>
    /// Turns the winning team ID into Win or Loss from the tracked player's side: seat 1 wins on
    /// '1' and seat 2 wins on '2'. A null or empty winner gives an empty string. When both seats
    /// hold tracked IDs, the seat 1 branch is taken.
    /// </summary>
    private string GetResultExpression(string playerIdParameters)
    {
        return $@"CASE
        WHEN Player1Id IN ({playerIdParameters}) THEN
            CASE
                WHEN MatchWinningTeamId IS NULL OR MatchWinningTeamId = '' THEN ''
                WHEN MatchWinningTeamId = '1' THEN 'Win'
                ELSE 'Loss'
            END
        WHEN Player2Id IN ({playerIdParameters}) THEN
            CASE
                WHEN MatchWinningTeamId IS NULL OR MatchWinningTeamId = '' THEN ''
                WHEN MatchWinningTeamId = '2' THEN 'Win'
                ELSE 'Loss'
            END
        ELSE ''
    END";
    }

    /// <summary>
    /// Joins the reason and the result with a pipe, for example a reason plus "|Win". It embeds the
    /// result expression, so it takes two copies of the player IDs.
    /// </summary>
    private string GetResultReasonExpression(string playerIdParameters)
    {
        return $"Matches.ResultReason || '|' || ({GetResultExpression(playerIdParameters)})";
    }

    /// <summary>
    /// Each recognized filter adds one AND clause. For the Opponent, Result and ResultReason
    /// fields, the player IDs are added before the filter value because the expression's IN lists
    /// come before the value's "?" in the clause. Fields or operators not handled here add nothing.
    /// </summary>
    private void AppendMatchFilters(List<MatchQueryFilter> filters, List<string> playerIds,
        string playerIdParameters, List<string> whereClauses, List<object> parameters)
    {
        if (filters == null)
        {
            return;
        }

        foreach (MatchQueryFilter filter in filters)
        {
            if (filter.Field == MatchField.Opponent)
            {
                AddPlayerIdParameters(parameters, playerIds);
                AddPlayerIdParameters(parameters, playerIds);
                AppendTextFilter(GetOpponentExpression(playerIdParameters), filter, whereClauses, parameters);
                continue;
            }

            // Unqualified column names resolve to Matches because the joined Decks columns are
            // always qualified as Decks.Name.
            if (filter.Field == MatchField.ArenaEvent)
            {
                AppendTextFilter("ArenaEvent", filter, whereClauses, parameters);
                continue;
            }

            if (filter.Field == MatchField.Deck)
            {
                AppendTextFilter("Decks.Name", filter, whereClauses, parameters);
                continue;
            }

            if (filter.Field == MatchField.DeckVersion)
            {
                AppendTextFilter("Matches.DeckVersion", filter, whereClauses, parameters);
                continue;
            }

            if (filter.Field == MatchField.Result)
            {
                AddPlayerIdParameters(parameters, playerIds);
                AddPlayerIdParameters(parameters, playerIds);
                AppendTextFilter(GetResultExpression(playerIdParameters), filter, whereClauses, parameters);
                continue;
            }

            if (filter.Field == MatchField.ResultReason)
            {
                AddPlayerIdParameters(parameters, playerIds);
                AddPlayerIdParameters(parameters, playerIds);
                AppendTextFilter(GetResultReasonExpression(playerIdParameters), filter, whereClauses, parameters);
                continue;
            }

            if (filter.Field == MatchField.Date)
            {
                AppendDateFilter("StartTime", filter, whereClauses, parameters);
                continue;
            }

            if (filter.Field == MatchField.StartTime)
            {
                AppendTimeFilter("StartTime", filter, whereClauses, parameters);
                continue;
            }

            if (filter.Field == MatchField.EndTime)
            {
                AppendTimeFilter("EndTime", filter, whereClauses, parameters);
            }
        }
    }

    /// <summary>
    /// Only Equal, NotEqual and Contains produce a clause; any other operator leaves both lists
    /// unchanged.
    /// </summary>
    private void AppendTextFilter(string expression, MatchQueryFilter filter,
        List<string> whereClauses, List<object> parameters)
    {
        if (filter.Operator == TableFilterOperator.Equal)
        {
            whereClauses.Add($"{expression} = ?");
            parameters.Add(filter.Value);
            return;
        }

        if (filter.Operator == TableFilterOperator.NotEqual)
        {
            whereClauses.Add($"{expression} != ?");
            parameters.Add(filter.Value);
            return;
        }

        if (filter.Operator == TableFilterOperator.Contains)
        {
            // Backslashes are escaped first so the escapes added for % and _ are not doubled. For
            // example "50%_x" becomes the pattern "%50\%\_x%", which matches those characters
            // literally.
            string escapedValue = filter.Value
                .Replace("\\", "\\\\")
                .Replace("%", "\\%")
                .Replace("_", "\\_");
            whereClauses.Add($"{expression} LIKE ? ESCAPE '\\'");
            parameters.Add($"%{escapedValue}%");
        }
    }

    /// <summary>
    /// SQLite's date() trims both sides to the day, so a range holds whole days. A value that
    /// date() cannot parse becomes NULL, and the comparison then matches no rows.
    /// </summary>
    private void AppendDateFilter(string column, MatchQueryFilter filter,
        List<string> whereClauses, List<object> parameters)
    {
        if (filter.Operator == TableFilterOperator.GreaterThanOrEqual)
        {
            whereClauses.Add($"date({column}) >= date(?)");
            parameters.Add(filter.Value);
            return;
        }

        if (filter.Operator == TableFilterOperator.LessThanOrEqual)
        {
            whereClauses.Add($"date({column}) <= date(?)");
            parameters.Add(filter.Value);
        }
    }

    /// <summary>
    /// Compares the time of day as "HH:MM" text. Zero-padded 24-hour values sort correctly as text,
    /// e.g. "09:30" &lt;= "10:00", so the filter value must use that same form.
    /// </summary>
    private void AppendTimeFilter(string column, MatchQueryFilter filter,
        List<string> whereClauses, List<object> parameters)
    {
        if (filter.Operator == TableFilterOperator.GreaterThanOrEqual)
        {
            whereClauses.Add($"strftime('%H:%M', {column}) >= ?");
            parameters.Add(filter.Value);
            return;
        }

        if (filter.Operator == TableFilterOperator.LessThanOrEqual)
        {
            whereClauses.Add($"strftime('%H:%M', {column}) <= ?");
            parameters.Add(filter.Value);
        }
    }

    /// <summary>
    /// Appends the IDs in list order, which matches one "?, ?" list. Callers add one copy per IN
    /// list that appears in the SQL.
    /// </summary>
    private void AddPlayerIdParameters(List<object> parameters, List<string> playerIds)
    {
        foreach (string playerId in playerIds)
        {
            parameters.Add(playerId);
        }
    }

    /// <summary>
    /// Needs four copies of the player IDs: two for the result expression in SELECT and two for the
    /// WHERE clause. All copies are identical, so only their count must match. ORDER BY 1 sorts on
    /// the first selected column, the combined text.
    /// </summary>
    private List<string> QueryDistinctMatchResultReasonValues(List<string> playerIds)
    {
        using SQLiteConnection db = new SQLiteConnection(databasePath, SQLiteOpenFlags.ReadOnly, false);

        string playerIdParameters = string.Join(", ", playerIds.ConvertAll(_ => "?"));
        string resultReasonExpression = GetResultReasonExpression(playerIdParameters);
        string sql = $@"SELECT DISTINCT {resultReasonExpression}
        FROM Matches
        WHERE
            (Matches.Player1Id IN ({playerIdParameters}) OR Matches.Player2Id IN ({playerIdParameters}))
            AND Matches.ResultReason IS NOT NULL
            AND TRIM(Matches.ResultReason) != ''
        ORDER BY 1 COLLATE NOCASE ASC";

        List<object> parameters = new List<object>();
        AddPlayerIdParameters(parameters, playerIds);
        AddPlayerIdParameters(parameters, playerIds);
        AddPlayerIdParameters(parameters, playerIds);
        AddPlayerIdParameters(parameters, playerIds);
        return db.QueryScalars<string>(sql, parameters.ToArray());
    }
}
