/*
 * Watches a shared JSON state file for change flags and raises DatabaseUpdated with the flags it
 * finds. Initialize derives two file paths from the database path and starts one polling
 * coroutine. Each pass reads the collector's last activity time from the archive state file to
 * pick a poll interval, waits, then calls ReadAndClearUpdates. That call locks a named mutex,
 * reads the flags, clears them and writes the file back. The query methods only forward to
 * databaseQueryMGR through ScriptMGR.Instance, so Instance must be set before they are called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using UnityEngine;

public class DatabaseMGR : MonoBehaviour
{
    public event Action<DatabaseUpdateType> DatabaseUpdated;
    /// <summary>
    /// A named mutex is shared by name across processes, so each process opening this name takes
    /// turns on DatabaseState.json.
    /// </summary>
    private const string DatabaseStateMutexName = "FirstStrike_DatabaseState";

    [SerializeField]
    private float activePollSeconds = 1.0f;

    [SerializeField]
    private float passivePollSeconds = 5.0f;

    [SerializeField]
    private float dormantPollSeconds = 60.0f;

    private readonly JsonSerializerOptions jsonOptions = new JsonSerializerOptions
    {
        WriteIndented = true
    };

    private string databaseStatePath;
    private string archiveStatePath;
    /// <summary>
    /// Last activity time read successfully; it is returned unchanged when the archive file is
    /// missing or cannot be read.
    /// </summary>
    private DateTime? lastKnownCollectorActivityUtc;
    private Coroutine databaseMonitor;

    /// <summary>
    /// Example: "C:\Data\Database\FirstStrike.db" gives "C:\Data\Database\DatabaseState.json" and
    /// "C:\Data\RawLogs\ArchiveState.json". Repeat calls update both paths but never start a second
    /// monitor.
    /// </summary>
    public void Initialize(string databasePath)
    {
        string databaseFolder = Path.GetDirectoryName(databasePath);
        databaseStatePath = Path.Combine(databaseFolder, "DatabaseState.json");
        archiveStatePath = Path.Combine(Path.GetDirectoryName(databaseFolder), "RawLogs", "ArchiveState.json");
        if (databaseMonitor == null)
        {
            databaseMonitor = StartCoroutine(MonitorDatabaseState());
        }
    }

    public void NotifyDatabaseUpdated(DatabaseUpdateType updates)
    {
        // None is dropped here, so subscribers are only called when at least one flag is set.
        if (updates == DatabaseUpdateType.None)
        {
            return;
        }

        DatabaseUpdated?.Invoke(updates);
    }

    public List<MatchSummary> GetMatches(MatchQuery query)
    {
        return ScriptMGR.Instance.databaseQueryMGR.QueryMatches(query);
    }

    public bool TryGetPlayedDeckVersions(string deckID, List<string> playerIds, out List<int> versions)
    {
        return ScriptMGR.Instance.databaseQueryMGR.TryQueryPlayedDeckVersions(deckID, playerIds, out versions);
    }

    public bool TryGetCurrentDecks(out List<DeckContentRecord> decks)
    {
        return ScriptMGR.Instance.databaseQueryMGR.TryQueryCurrentDecks(out decks);
    }

    public bool TryGetCurrentDeck(string deckId, out DeckContentRecord deck, out List<DeckContentCardRecord> cards)
    {
        return ScriptMGR.Instance.databaseQueryMGR.TryQueryCurrentDeck(deckId, out deck, out cards);
    }

    public List<DeckSummary> GetDecks(DeckQuery query)
    {
        return ScriptMGR.Instance.databaseQueryMGR.QueryDecks(query);
    }

    public List<string> GetDistinctDeckFieldValues(DeckField field, List<string> playerIds)
    {
        return ScriptMGR.Instance.databaseQueryMGR.QueryDistinctDeckFieldValues(field, playerIds);
    }

    public List<string> GetDistinctMatchFieldValues(MatchField field, List<string> playerIds)
    {
        return ScriptMGR.Instance.databaseQueryMGR.QueryDistinctMatchFieldValues(field, playerIds);
    }

    public List<MatchSummary> GetRecentMatches()
    {
        // Asks for the ten matches with the latest start time, newest first.
        MatchQuery query = new MatchQuery
        {
            Limit = 10,
            SortBy = MatchSortField.StartTime,
            SortDescending = true
        };

        return GetMatches(query);
    }

    /// <summary>
    /// Read, clear and write run under the mutex, so another process cannot set a flag between the
    /// read and the write and have it wiped. The file is rewritten only when a flag was set, so
    /// quiet polls do not write.
    /// </summary>
    public DatabaseUpdateType ReadAndClearUpdates()
    {
        using Mutex databaseStateMutex = new Mutex(false, DatabaseStateMutexName);
        try
        {
            // Waits with no timeout, so a holder that never releases blocks this call.
            databaseStateMutex.WaitOne();
        }
        catch (AbandonedMutexException)
        {
            // Ownership passes to this thread when the previous holder exited without releasing.
        }

        try
        {
            DatabaseState state = LoadDatabaseState();
            DatabaseUpdateType updates = DatabaseUpdateType.None;
            // Each true flag adds its bit; for example DecksUpdated and MatchesUpdated give Decks
            // | Matches.
            if (state.AccountsUpdated)
            {
                updates |= DatabaseUpdateType.Accounts;
            }

            if (state.DecksUpdated)
            {
                updates |= DatabaseUpdateType.Decks;
            }

            if (state.DeckCardsUpdated)
            {
                updates |= DatabaseUpdateType.DeckCards;
            }

            if (state.MatchesUpdated)
            {
                updates |= DatabaseUpdateType.Matches;
            }

            if (updates == DatabaseUpdateType.None)
            {
                return DatabaseUpdateType.None;
            }

            state.AccountsUpdated = false;
            state.DecksUpdated = false;
            state.DeckCardsUpdated = false;
            state.MatchesUpdated = false;
            SaveDatabaseState(state);
            return updates;
        }
        finally
        {
            // Runs even when loading or saving throws, so the mutex is released while the
            // exception still reaches the caller.
            databaseStateMutex.ReleaseMutex();
        }
    }

    /// <summary>
    /// Before Initialize, and when no file exists yet, a new default state is returned. A file
    /// holding JSON null also yields a new state.
    /// </summary>
    private DatabaseState LoadDatabaseState()
    {
        if (string.IsNullOrWhiteSpace(databaseStatePath))
        {
            Debug.LogError("DatabaseMGR has not been initialized.");
            return new DatabaseState();
        }

        if (!File.Exists(databaseStatePath))
        {
            return new DatabaseState();
        }

        string json = File.ReadAllText(databaseStatePath);
        return JsonSerializer.Deserialize<DatabaseState>(json) ?? new DatabaseState();
    }

    /// <summary>
    /// Before Initialize the state is not written; the error is logged and the call returns.
    /// </summary>
    private void SaveDatabaseState(DatabaseState state)
    {
        if (string.IsNullOrWhiteSpace(databaseStatePath))
        {
            Debug.LogError("DatabaseMGR has not been initialized.");
            return;
        }

        string json = JsonSerializer.Serialize(state, jsonOptions);
        File.WriteAllText(databaseStatePath, json);
    }

    private IEnumerator MonitorDatabaseState()
    {
        while (true)
        {
            // With no activity ever read, the age is TimeSpan.MaxValue and the dormant interval
            // applies. Example: activity 5 minutes ago selects passivePollSeconds.
            DateTime? activity = ReadLastCollectorActivityUtc();
            TimeSpan age = activity.HasValue ? DateTime.UtcNow - activity.Value : TimeSpan.MaxValue;
            float pollSeconds = age < TimeSpan.FromMinutes(2)
                ? activePollSeconds
                : age < TimeSpan.FromMinutes(22)
                    ? passivePollSeconds
                    : dormantPollSeconds;
            // The interval is chosen before the wait, so a change in collector activity takes
            // effect on the next pass.
            yield return new WaitForSeconds(pollSeconds);
            DatabaseUpdateType updates;
            try
            {
                updates = ReadAndClearUpdates();
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is JsonException)
            {
                Debug.LogWarning($"DatabaseMGR could not read the database state: {e.Message}");
                updates = DatabaseUpdateType.None;
            }

            if (updates != DatabaseUpdateType.None)
            {
                NotifyDatabaseUpdated(updates);
            }
        }
    }

    private DateTime? ReadLastCollectorActivityUtc()
    {
        if (string.IsNullOrWhiteSpace(archiveStatePath) || !File.Exists(archiveStatePath))
        {
            return lastKnownCollectorActivityUtc;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(archiveStatePath));
            // The value is kept only when the root is an object whose LastUpdate is a parsable
            // string dated after year 1. Otherwise the cached time is returned, as it also is on
            // read errors.
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("LastUpdate", out JsonElement value)
                && value.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(value.GetString(), out DateTimeOffset activity)
                && activity.Year > 1)
            {
                lastKnownCollectorActivityUtc = activity.UtcDateTime;
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (JsonException)
        {
        }

        return lastKnownCollectorActivityUtc;
    }
}
