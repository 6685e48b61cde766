/*
 * Runs a background collector that locates a game's Player.log, confirms that detailed logging is
 * on, adds itself to the current user's Run registry key, and then polls the log, appending only
 * newly written text to a dated archive under DataPath/RawLogs. Main waits for app settings,
 * writes an initial status, loads or creates the JSON config, and calls
 * CollectorStartup.ConfigureAndRegister; it builds ArenaLogWatcher and runs its loop only when
 * that call returns true. The watcher keeps its read offset and current archive path in
 * CollectorState, saved to ArchiveState.json after each capture, so a restart resumes where the
 * last scan stopped. A live log shorter than the saved offset is treated as rotated: the unread
 * tail is taken from the previous log, and reading restarts at zero.
 */
using System.Text.Json;

/// <summary>
/// Polls the live log in a loop, tracking a byte offset so each scan archives only text written
/// since the previous scan.
/// </summary>
internal class ArenaLogWatcher
{
    private const int ActivePollSeconds = 5;
    private const int DormantPollSeconds = 60;
    /// <summary>
    /// After a capture the loop waits 5 s between scans; 10 empty scans in a row while active
    /// (about 50 s of waiting) switch it back to the 60 s dormant interval.
    /// </summary>
    private const int IdleChecksBeforeDormant = 10;
    /// <summary>
    /// Counts only while active; it is reset on every capture and on every switch to dormant.
    /// </summary>
    private int consecutiveIdleChecks;
    private const int CurrentStateVersion = 1;

    private enum PollMode
    {
        Active,
        Dormant
    }
    private readonly CollectorConfig config;
    private readonly string dataPath;
    private readonly string statePath;
    private readonly CollectorTelemetryStore telemetryStore;
    /// <summary>
    /// Starts dormant, so scans are 60 s apart until the first capture switches the loop to the 5 s
    /// interval.
    /// </summary>
    private PollMode pollMode = PollMode.Dormant;
    /// <summary>
    /// Replaced by LoadState at the end of the constructor.
    /// </summary>
    private CollectorState state = new();

    public ArenaLogWatcher(
        CollectorConfig config,
        AppSettings appSettings,
        CollectorTelemetryStore telemetryStore
    )
    {
        this.config = config;
        this.telemetryStore = telemetryStore;
        dataPath = appSettings.DataPath;

        // RawLogs must exist before LoadState or SaveState touch ArchiveState.json inside it, and
        // before archives are appended there.
        Directory.CreateDirectory(Path.Combine(dataPath, "RawLogs"));

        statePath = Path.Combine(dataPath, "RawLogs", "ArchiveState.json");

        // Blank paths are filled in on the shared config object in memory only; the config file is
        // not rewritten here.
        if (string.IsNullOrWhiteSpace(config.ArenaLogPath))
        {
            config.ArenaLogPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "AppData",
                "LocalLow",
                "Wizards Of The Coast",
                "MTGA",
                "Player.log"
            );
        }

        if (string.IsNullOrWhiteSpace(config.PreviousArenaLogPath))
        {
            config.PreviousArenaLogPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "AppData",
                "LocalLow",
                "Wizards Of The Coast",
                "MTGA",
                "Player-prev.log"
            );
        }

        // Runs last because it needs statePath, which is assigned above.
        LoadState();
    }

    //// ==========================================================
    //// MAIN LOOP
    //// ==========================================================

    public async Task Run(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Sampled before Capture, so telemetry reports whether the log existed at the
                // start of this scan.
                var arenaAvailable = File.Exists(config.ArenaLogPath);
                var captureFailed = false;
                var capturedData = false;

                try
                {
                    // Any exception from a scan is logged and counted as a failed scan, and the
                    // loop keeps running instead of ending the collector.
                    capturedData = Capture();
                }
                catch (Exception exception)
                {
                    captureFailed = true;
                    CollectorLogger.WriteLine(exception.ToString());
                }

                telemetryStore.RecordScan(arenaAvailable, capturedData, captureFailed);

                if (capturedData)
                {
                    pollMode = PollMode.Active;
                    consecutiveIdleChecks = 0;
                }
                else if (pollMode == PollMode.Active)
                {
                    // In dormant mode an empty scan changes nothing; idle scans are counted only
                    // while active.
                    consecutiveIdleChecks++;
                    if (consecutiveIdleChecks >= IdleChecksBeforeDormant)
                    {
                        pollMode = PollMode.Dormant;
                        consecutiveIdleChecks = 0;
                        // Telemetry is written whenever activity dies down, not only at shutdown.
                        telemetryStore.Persist();
                    }
                }

                var delay = pollMode == PollMode.Active
                    ? ActivePollSeconds
                    : DormantPollSeconds;

                // Cancellation during the wait throws OperationCanceledException, which the
                // filtered catch below treats as a normal stop.
                await Task.Delay(delay * 1000, cancellationToken);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Normal shutdown.
        }
        finally
        {
            // Runs on cancellation and on any other exception escaping the loop; such an exception
            // still propagates to the caller after this.
            telemetryStore.Persist();
        }
    }

    //// ==========================================================
    //// CAPTURE
    //// ==========================================================

    private bool Capture()
    {
        // A missing log is treated as an empty scan rather than an error.
        if (!File.Exists(config.ArenaLogPath))
        {
            return false;
        }

        // First-run setup happens on the first scan that finds the live log, not in the
        // constructor.
        if (!state.Initialized)
        {
            InitializeCollector();
        }

        var info = new FileInfo(config.ArenaLogPath);

        //// Arena log rotation detection

        if (info.Length < state.LastPosition)
        {
            // Example: the saved offset is 8000 and the live log is now 1200 bytes long, so it
            // counts as a new file; bytes from 8000 onward are copied out of the previous log, and
            // reading restarts at 0. Clearing the archive path makes WriteArchive choose one
            // again, which on the same day yields the same dated file.
            CollectorLogger.WriteLine("Arena log rotation detected");

            RecoverPreviousLog();

            state.LastPosition = 0;

            state.CurrentArchiveFile = null;
        }

        // Equal length means nothing new since the last scan, so no file is opened and no state is
        // saved.
        if (info.Length == state.LastPosition)
        {
            return false;
        }

        // FileShare.ReadWrite lets the log be read while another process still has it open for
        // writing.
        using var stream = new FileStream(
            config.ArenaLogPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite
        );

        // LastPosition is a byte offset into the file; on a fresh state it is 0, so the first
        // capture archives the whole current log.
        stream.Position = state.LastPosition;

        using var reader = new StreamReader(stream);

        var data = reader.ReadToEnd();

        // The archive is appended before the offset moves, so a failure here leaves the old offset
        // in memory and saved, and the same text is read again on the next scan rather than lost.
        WriteArchive(data);

        // After ReadToEnd the stream sits at the byte position that was read up to, so the stored
        // offset stays in bytes whatever the text decoding produced.
        state.LastPosition = stream.Position;

        state.LastUpdate = DateTime.Now;

        // The offset is saved after each capture, so a restart does not archive the same text
        // twice.
        SaveState();

        CollectorLogger.WriteLine($"Captured {data.Length} bytes");

        return true;
    }

    //// ==========================================================
    //// ARCHIVE
    //// ==========================================================

    private void WriteArchive(string data)
    {
        // A new archive path is chosen when none is set, when the file has disappeared, or when
        // the current file was created on an earlier day; appends therefore roll over to a new
        // dated file at the first capture after midnight.
        if (
            string.IsNullOrEmpty(state.CurrentArchiveFile) ||
            !File.Exists(state.CurrentArchiveFile) ||
            File.GetCreationTime(state.CurrentArchiveFile).Date != DateTime.Today
        )
        {
            state.CurrentArchiveFile = CreateDailyArchive();
        }

        // AppendAllText creates the file when the new dated path does not exist yet.
        File.AppendAllText(
            state.CurrentArchiveFile,
            data
        );
    }

    /// <summary>
    /// Builds the path yyyy-MM-dd_Player.log under RawLogs for today's date; the file is only
    /// created by the first append to it.
    /// </summary>
    private string CreateDailyArchive()
    {
        var rawLogs = Path.Combine(dataPath, "RawLogs");

        var fileName =
            $"{DateTime.Today:yyyy-MM-dd}_Player.log";

        return Path.Combine(
            rawLogs,
            fileName
        );
    }

    //// ==========================================================
    //// RECOVERY
    //// ==========================================================

    private void RecoverPreviousLog()
    {
        // Reads the previous log from the saved offset, treating it as the former live file whose
        // first LastPosition bytes have already been archived.
        if (!File.Exists(config.PreviousArenaLogPath))
        {
            return;
        }

        using var stream = new FileStream(
            config.PreviousArenaLogPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite
        );

        // A previous log no longer than the offset has nothing unread, so nothing is appended.
        if (state.LastPosition >= stream.Length)
        {
            return;
        }

        stream.Position = state.LastPosition;

        using var reader = new StreamReader(stream);

        var recovered = reader.ReadToEnd();

        if (string.IsNullOrEmpty(recovered))
        {
            return;
        }

        // Unlike WriteArchive, this check ignores the file's creation date, so the recovered tail
        // joins the current archive even if it was started on an earlier day.
        if (
            string.IsNullOrEmpty(state.CurrentArchiveFile) ||
            !File.Exists(state.CurrentArchiveFile))
        {
            state.CurrentArchiveFile = CreateDailyArchive();
        }

        File.AppendAllText(
            state.CurrentArchiveFile,
            recovered
        );

        // The reported count is the number of characters in the recovered text.
        CollectorLogger.WriteLine(
            $"Recovered {recovered.Length} bytes from Player-prev.log"
        );
    }

    //// ==========================================================
    //// STATE
    //// ==========================================================

    private void LoadState()
    {
        // With no state file, a fresh state is used; it is first written by InitializeCollector or
        // by a capture.
        if (!File.Exists(statePath))
        {
            state = new CollectorState
            {
                StateVersion = CurrentStateVersion
            };

            return;
        }

        // A file containing JSON null yields a new state with version 0, which the migration then
        // raises to the current version and saves; malformed JSON makes Deserialize throw out of
        // the constructor.
        state = JsonSerializer.Deserialize<CollectorState>(
            File.ReadAllText(statePath)
        ) ?? new CollectorState();

        if (MigrateState(state))
        {
            SaveState();
            CollectorLogger.WriteLine("ArchiveState.json updated.");
        }
    }

    /// <summary>
    /// Overwrites the whole state file with indented JSON on every call.
    /// </summary>
    private void SaveState()
    {
        File.WriteAllText(
            statePath,
            JsonSerializer.Serialize(
                state,
                new JsonSerializerOptions
                {
                    WriteIndented = true
                }
            )
        );
    }
    /// <summary>
    /// Runs once per state file; saving Initialized = true right away keeps a restart from
    /// repeating it.
    /// </summary>
    private void InitializeCollector()
    {
        CollectorLogger.WriteLine(
            "First run detected. Initializing historical logs..."
        );

        if (File.Exists(config.PreviousArenaLogPath))
        {
            var fileName =
                $"{DateTime.Now:yyyy-MM-dd}_Player-prev.log";

            var destination = Path.Combine(
                dataPath,
                "RawLogs",
                fileName
            );

            // Copies the whole previous log once, overwriting any copy already made under the same
            // day's name.
            File.Copy(config.PreviousArenaLogPath, destination, true);

            CollectorLogger.WriteLine(
                "Saved initial Player-prev.log"
            );
        }

        state.Initialized = true;

        SaveState();

        CollectorLogger.WriteLine(
            "Collector initialization complete."
        );
    }


    /// <summary>
    /// Only raises the version number; a true result tells LoadState to save the updated state.
    /// </summary>
    private bool MigrateState(CollectorState existingState)
    {
        var changed = false;

        if (existingState.StateVersion < CurrentStateVersion)
        {
            existingState.StateVersion = CurrentStateVersion;
            changed = true;
        }

        return changed;
    }
}
/// <summary>
/// Load writes empty strings for both paths; the watcher and startup code treat blank paths as
/// unset.
/// </summary>
public class CollectorConfig
{
    public int ConfigVersion { get; set; }
    public required string ArenaLogPath { get; set; }
    public required string PreviousArenaLogPath { get; set; }
    public int PollIntervalSeconds { get; set; } = 60;
}
/// <summary>
/// Loads, creates and saves the collector's JSON config in the settings folder shared with
/// SettingsStore.
/// </summary>
public static class CollectorConfigManager
{
    /// <summary>
    /// Recomputed on each access from SettingsStore.SettingsFolder.
    /// </summary>
    private static string ConfigPath =>
        Path.Combine(
            SettingsStore.SettingsFolder,
            "CollectorConfig.json"
        );

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private const int CurrentConfigVersion = 1;

    //// ==========================================================
    //// LOAD
    //// ==========================================================

    public static CollectorConfig Load()
    {
        // On first run, a default config with empty log paths is written to disk and returned.
        if (!File.Exists(ConfigPath))
        {
            var defaultConfig =
                new CollectorConfig
                {
                    ConfigVersion = CurrentConfigVersion,

                    ArenaLogPath = "",

                    PreviousArenaLogPath = ""
                };

            Save(defaultConfig);

            CollectorLogger.WriteLine(
                "CollectorConfig.json created."
            );

            return defaultConfig;
        }

        // A file containing JSON null raises an exception here instead of falling back to
        // defaults.
        var config =
            JsonSerializer.Deserialize<CollectorConfig>(
                File.ReadAllText(ConfigPath)
            )
            ?? throw new Exception(
                "Unable to load CollectorConfig.json."
            );

        // A migrated config is written back so the file on disk carries the current version.
        if (Migrate(config))
        {
            Save(config);

            CollectorLogger.WriteLine(
                "CollectorConfig.json updated."
            );
        }

        return config;
    }

    //// ==========================================================
    //// SAVE
    //// ==========================================================

    public static void Save(CollectorConfig config)
    {
        // The folder is created first so that saving also works on the first run, before the
        // folder exists.
        Directory.CreateDirectory(
            SettingsStore.SettingsFolder
        );

        var json =
            JsonSerializer.Serialize(
                config,
                JsonOptions
            );

        File.WriteAllText(
            ConfigPath,
            json
        );
    }

    private static bool Migrate(CollectorConfig config)
    {
        var changed = false;

        if (config.ConfigVersion < CurrentConfigVersion)
        {
            config.ConfigVersion = CurrentConfigVersion;

            changed = true;
        }

        return changed;
    }
}
public static class CollectorLogger
{
    /// <summary>
    /// Sends every collector message to the shared logger under the "Collector" tag.
    /// </summary>
    public static void WriteLine(string message)
    {
        FirstStrikeLogger.WriteLine(
            "Collector",
            message,
            true
        );
    }
}
internal static class CollectorProgram
{
    private const int CurrentConfigVersion = 1;

    private static async Task Main()
    {
        CollectorLogger.WriteLine(
            "MTG Arena Data Collector Started"
        );

        AppSettings? settings = null;

        // Tries up to 30 times, 1 s apart, giving the settings file roughly 30 s to appear.
        for (var attempt = 0; attempt < 30; attempt++)
        {
            if (SettingsStore.TryLoad(out var loadedSettings))
            {
                settings = loadedSettings;
                break;
            }

            await Task.Delay(1000);
        }

        if (settings is null)
        {
            CollectorLogger.WriteLine(
                "AppSettings.json was not initialized within 30 seconds. Collector stopped."
            );

            return;
        }

        // A not-ready status is written before the enabled check, so a disabled collector still
        // leaves a current status file.
        var status = new CollectorStatus
        {
            CollectorReady = false,

            ArenaAvailable = false,

            DetailedLogsEnabled = false
        };

        CollectorStatusManager.Save(status);

        if (!settings.CollectorEnabled)
        {
            CollectorLogger.WriteLine(
                "Collector is disabled."
            );

            return;
        }

        // The config is loaded only when the collector is enabled.
        var config = CollectorConfigManager.Load();

        // On false, ConfigureAndRegister has already saved a ready status saying why the collector
        // is not running.
        if (!CollectorStartup.ConfigureAndRegister(config, status))
        {
            CollectorLogger.WriteLine(
                "Arena logs were not found. Collector is waiting for configuration."
            );

            return;
        }

        // The using declarations dispose the store and token source when Main ends, after the
        // finally block has detached both handlers.
        using var telemetryStore =
            new CollectorTelemetryStore(
                settings.DataPath
            );

        using var shutdown = new CancellationTokenSource();

        var watcher = new ArenaLogWatcher(
            config,
            settings,
            telemetryStore
        );

        ConsoleCancelEventHandler cancelHandler =
            (_, eventArgs) =>
            {
                // Setting Cancel keeps the process alive, so the token can unwind Run and its
                // finally blocks in order instead of ending the process at once.
                eventArgs.Cancel = true;

                shutdown.Cancel();
            };

        EventHandler processExitHandler =
            (_, _) =>
            {
                // Covers process exits that do not go through the cancel key.
                telemetryStore.Persist();
            };

        Console.CancelKeyPress += cancelHandler;

        AppDomain.CurrentDomain.ProcessExit +=
            processExitHandler;

        try
        {
            await watcher.Run(shutdown.Token);
        }
        finally
        {
            telemetryStore.Persist();

            // Detaching the handlers keeps later events from reaching the store and token source,
            // which are disposed once Main returns.
            Console.CancelKeyPress -= cancelHandler;

            AppDomain.CurrentDomain.ProcessExit -=
                processExitHandler;
        }
    }
}
public static class CollectorStartup
{
    private const string RunValueName = "First Strike Collector";

    /// <summary>
    /// Finds the log if needed, then records in the status whether the log exists and whether
    /// detailed logs are on. CollectorReady is set true in all three outcomes, and the method
    /// returns true only when detailed logs are found enabled.
    /// </summary>
    public static bool ConfigureAndRegister(
        CollectorConfig config,
        CollectorStatus status
    )
    {
        // Discovery runs only when the configured path is blank or no longer exists; otherwise the
        // saved path is kept.
        if (string.IsNullOrWhiteSpace(config.ArenaLogPath) ||
            !File.Exists(config.ArenaLogPath))
        {
            var discoveredLog = FindArenaLogPath();

            if (discoveredLog is not null)
            {
                config.ArenaLogPath = discoveredLog;

                // The previous log is assumed to sit beside the discovered live log; a path with
                // no directory part leaves just the bare file name.
                var logDirectory = Path.GetDirectoryName(discoveredLog)
                                   ?? "";

                config.PreviousArenaLogPath =
                    Path.Combine(logDirectory, "Player-prev.log");

                CollectorConfigManager.Save(config);

                CollectorLogger.WriteLine(
                    "Arena log location saved to CollectorConfig.json."
                );
            }
        }

        if (!File.Exists(config.ArenaLogPath))
        {
            status.ArenaAvailable = false;
            status.DetailedLogsEnabled = false;
            status.CollectorReady = true;

            CollectorStatusManager.Save(status);

            CollectorLogger.WriteLine(
                "Arena log file was not found."
            );

            CollectorLogger.WriteLine(
                "Checked: " + config.ArenaLogPath
            );

            return false;
        }

        status.ArenaAvailable = true;

        if (!CheckDetailedLogsEnabled(config.ArenaLogPath))
        {
            status.DetailedLogsEnabled = false;
            status.CollectorReady = true;
            CollectorStatusManager.Save(status);

            CollectorLogger.WriteLine(
                "Arena was found, but detailed logs are disabled."
            );

            return false;
        }

        status.DetailedLogsEnabled = true;
        status.CollectorReady = true;

        CollectorStatusManager.Save(status);

        // Registering to start with the system happens only on the fully successful path.
        RegisterStartupRunEntry();

        return true;
    }

    /// <summary>
    /// Checks three fixed locations in order and returns the first that exists; only when none
    /// exists does it fall back to a recursive search.
    /// </summary>
    private static string? FindArenaLogPath()
    {
        var userProfile =
            Environment.GetFolderPath(
                Environment.SpecialFolder.UserProfile
            );

        string[] candidates =
        [
            Path.Combine(
                userProfile,
                "AppData",
                "LocalLow",
                "Wizards Of The Coast",
                "MTGA",
                "Player.log"
            ),

            Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData
                ),
                "Wizards Of The Coast",
                "MTGA",
                "Player.log"
            ),

            Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData
                ),
                "Wizards Of The Coast",
                "MTGA",
                "Player.log"
            )
        ];

        foreach (var candidate in candidates)
        {
            CollectorLogger.WriteLine(
                "Checking for Arena log: " + candidate
            );

            if (File.Exists(candidate))
            {
                CollectorLogger.WriteLine(
                    "Arena log found: " + candidate
                );

                return candidate;
            }
        }

        return SearchAppDataForArenaLog();
    }

    private static void RegisterStartupRunEntry()
    {
        var executablePath =
            Environment.ProcessPath
            ?? throw new Exception(
                "Unable to determine Collector executable path."
            );

        // The path is quoted so the Run entry still works when it contains spaces.
        var command =
            "\"" + executablePath + "\"";

        using var key =
            Microsoft.Win32.Registry.CurrentUser?.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Run",
                true
            );

        if (key is null)
        {
            CollectorLogger.WriteLine(
                "Unable to access Windows startup settings."
            );

            return;
        }

        // The registry is written only when the stored command differs, so repeated starts leave
        // the entry untouched.
        var current = key.GetValue(RunValueName) as string;

        if (current == command)
        {
            return;
        }

        key.SetValue(RunValueName, command);

        CollectorLogger.WriteLine(
            "Collector registered to start with Windows."
        );
    }

    private static bool CheckDetailedLogsEnabled(
        string logPath
    )
    {
        try
        {
            using var stream = new FileStream(
                logPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite
            );

            using var reader = new StreamReader(stream);

            for (var i = 0;
                 i < 100 && !reader.EndOfStream;
                 i++)
            {
                var line = reader.ReadLine();

                if (line is null)
                {
                    break;
                }

                if (line.Contains(
                        "DETAILED LOGS: ENABLED",
                        StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                if (line.Contains(
                        "DETAILED LOGS: DISABLED",
                        StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
        }
        catch (Exception exception)
        {
            CollectorLogger.WriteLine(
                "Unable to check detailed logging status: " +
                exception.Message
            );
        }

        return false;
    }
    /// <summary>
    /// Searches each root recursively for Player.log files whose path includes the expected folder
    /// segment and whose content carries a detailed-logs marker, and returns the first match.
    /// </summary>
    private static string? SearchAppDataForArenaLog()
    {
        var userProfile =
            Environment.GetFolderPath(
                Environment.SpecialFolder.UserProfile
            );

        var searchRoots = new[]
        {
            Path.Combine(
                userProfile,
                "AppData",
                "LocalLow"
            ),

            Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData
            ),

            Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData
            )
        };

        foreach (var root in searchRoots)
        {
            if (!Directory.Exists(root))
            {
                continue;
            }

            // An access or I/O error during enumeration abandons the rest of that root and moves
            // on to the next.
            try
            {
                foreach (var candidate in Directory.EnumerateFiles(
                             root,
                             "Player.log",
                             SearchOption.AllDirectories))
                {
                    // Slashes are normalised so the folder-segment check matches whichever
                    // separator the path uses.
                    var normalized =
                        candidate.Replace('/', '\\');

                    if (!normalized.Contains(
                            "\\MTGA\\",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (!IsArenaPlayerLog(candidate))
                    {
                        continue;
                    }

                    CollectorLogger.WriteLine(
                        "Arena log discovered: " +
                        candidate
                    );

                    return candidate;
                }
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (IOException)
            {
            }
        }

        return null;
    }

    /// <summary>
    /// Either marker counts here, because this only checks that the file is the expected log;
    /// whether logging is enabled is decided separately.
    /// </summary>
    private static bool IsArenaPlayerLog(string path)
    {
        try
        {
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite
            );

            using var reader = new StreamReader(stream);

            for (var i = 0;
                 i < 100 && !reader.EndOfStream;
                 i++)
            {
                var line = reader.ReadLine();

                if (line is null)
                {
                    break;
                }

                if (line.Contains(
                        "DETAILED LOGS: ENABLED",
                        StringComparison.OrdinalIgnoreCase)
                    ||
                    line.Contains(
                        "DETAILED LOGS: DISABLED",
                        StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        catch
        {
            // Any error while reading disqualifies the file instead of stopping the search.
            return false;
        }

        return false;
    }
}
/// <summary>
/// Persisted as ArchiveState.json; LastPosition is a byte offset into the live log, and
/// CurrentArchiveFile stays null until the first archive is chosen.
/// </summary>
public class CollectorState
{
    public int StateVersion { get; set; }
    public bool Initialized { get; set; }
    public DateTime LastUpdate { get; set; }
    public long LastPosition { get; set; }
    public string? CurrentArchiveFile { get; set; }
    public string SourceFile { get; set; } = "Player.log";

}
