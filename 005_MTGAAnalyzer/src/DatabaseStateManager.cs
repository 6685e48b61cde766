/*
 * Maintains Database/DatabaseState.json, a set of flags that record which data categories have
 * changed. Each read-modify-write runs while holding a named system mutex, so other processes
 * opening the same name are serialized with it. The constructor creates the file with all flags
 * false when it is missing. MarkUpdated only sets flags to true and never clears them.
 */
using System.Text.Json;

public class DatabaseStateManager
{
    /// <summary>
    /// The mutex is shared by name across processes, so every writer of this file must use the same
    /// string.
    /// </summary>
    private const string MutexName = "FirstStrike_DatabaseState";

    private readonly string statePath;
    private readonly JsonSerializerOptions jsonOptions = new()
    {
        WriteIndented = true
    };

    public DatabaseStateManager(string dataPath)
    {
        string databaseFolder = Path.Combine(dataPath, "Database");

        Directory.CreateDirectory(databaseFolder);

        statePath = Path.Combine(databaseFolder, "DatabaseState.json");

        EnsureStateFileExists();
    }

    private void EnsureStateFileExists()
    {
        using var mutex = AcquireMutex();

        try
        {
            // Checked while holding the mutex, so two instances starting together cannot both
            // write a fresh file.
            if (File.Exists(statePath))
                return;

            SaveInternal(new DatabaseState());
        }
        finally
        {
            mutex.ReleaseMutex();
        }
    }

    /// <summary>
    /// Waits for the mutex. When the previous holder exited without releasing it, ownership still
    /// passes to this thread.
    /// </summary>
    private static Mutex AcquireMutex()
    {
        // Created unowned; WaitOne then blocks with no timeout until ownership is granted.
        var mutex = new Mutex(false, MutexName);
        try
        {
            mutex.WaitOne();
        }
        catch (AbandonedMutexException)
        {
        }

        return mutex;
    }

    private DatabaseState LoadInternal()
    {
        if (!File.Exists(statePath))
            return new DatabaseState();

        string json = File.ReadAllText(statePath);

        return JsonSerializer.Deserialize<DatabaseState>(json) ?? new DatabaseState();
    }

    private void SaveInternal(DatabaseState state)
    {
        string json = JsonSerializer.Serialize(state, jsonOptions);

        File.WriteAllText(statePath, json);
    }

    public void MarkUpdated(DatabaseUpdateType updates)
    {
        // None returns without taking the mutex or touching the file.
        if (updates == DatabaseUpdateType.None)
            return;

        using var mutex = AcquireMutex();

        try
        {
            // Load, merge and save under one mutex hold, so flags set by another holder in between
            // are kept rather than overwritten.
            var state = LoadInternal();

            // Each bit is tested on its own, so a combined value such as Decks plus Matches sets
            // both fields.
            if ((updates & DatabaseUpdateType.Accounts) != 0)
                state.AccountsUpdated = true;

            if ((updates & DatabaseUpdateType.Decks) != 0)
                state.DecksUpdated = true;

            if ((updates & DatabaseUpdateType.DeckCards) != 0)
                state.DeckCardsUpdated = true;

            if ((updates & DatabaseUpdateType.Matches) != 0)
                state.MatchesUpdated = true;

            SaveInternal(state);
        }
        finally
        {
            mutex.ReleaseMutex();
        }
    }
}
