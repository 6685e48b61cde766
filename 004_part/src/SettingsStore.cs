/*
 * Loads, migrates and saves the application's JSON settings, and appends timestamped lines to a
 * daily log file shared by every process. LoadOrCreate is the entry point. It calls TryLoad,
 * writes a default file when none exists, or runs Migrate and saves only when a migration step
 * changed something. Every path is built from ApplicationFolder, so the settings file, the default
 * data folder and the logs folder sit side by side. The logger uses a named mutex so processes
 * take turns writing to the file, and it swallows its own failures so callers never see an
 * exception from it.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

[Serializable]
public class AppSettings
{
    /// <summary>
    /// When the JSON omits SettingsVersion, System.Text.Json keeps this initializer value, so such
    /// a file reads as the current version and Migrate changes nothing.
    /// </summary>
    public int SettingsVersion { get; set; } = SettingsStore.CurrentSettingsVersion;

    /// <summary>
    /// An empty or whitespace value is replaced with DefaultDataPath by TryLoad, so readers of a
    /// loaded object always see a folder path.
    /// </summary>
    public string DataPath { get; set; } = "";
    public string UpdateVersionUrl { get; set; } = "https://firststrike.velnevio.com/FirstStrikeVersion.txt";
    public bool CollectorEnabled { get; set; } = true;
    public bool ArenaIntegrationEnabled { get; set; } = true;
}

public static class SettingsStore
{
    // Increment only when the settings file schema gains a meaning that must be migrated.
    public const int CurrentSettingsVersion = 2;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Recomputed on every access from the local application data folder; SettingsPath,
    /// DefaultDataPath and the logger's folder all derive from it.
    /// </summary>
    public static string ApplicationFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "First Strike");

    public static string SettingsFolder =>
        Path.Combine(ApplicationFolder, "Settings");

    public static string SettingsPath =>
        Path.Combine(SettingsFolder, "AppSettings.json");

    public static string DefaultDataPath =>
        Path.Combine(ApplicationFolder, "Data");

    /// <summary>
    /// Returns false and a default object when the file is absent. A file whose JSON is the literal
    /// null throws, and read or parse errors propagate to the caller.
    /// </summary>
    public static bool TryLoad(out AppSettings settings)
    {
        if (!File.Exists(SettingsPath))
        {
            settings = new AppSettings();
            return false;
        }

        string json = File.ReadAllText(SettingsPath);
        settings = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions) ?? throw new Exception("Unable to load AppSettings.json.");

        if (string.IsNullOrWhiteSpace(settings.DataPath))
            settings.DataPath = DefaultDataPath;

        return true;
    }

    public static AppSettings LoadOrCreate()
    {
        if (!TryLoad(out AppSettings settings))
        {
            settings = new AppSettings
            {
                SettingsVersion = CurrentSettingsVersion,
                DataPath = DefaultDataPath
            };
            // Saving the defaults on first run means the next TryLoad finds the file and returns
            // true.
            Save(settings);
            return settings;
        }

        if (Migrate(settings))
            Save(settings);

        return settings;
    }

    /// <summary>
    /// Steps run in ascending version order and each one raises SettingsVersion, so a version 0
    /// file passes through both blocks and ends at 2. The return value tells LoadOrCreate whether a
    /// save is needed.
    /// </summary>
    private static bool Migrate(AppSettings settings)
    {
        bool changed = false;

        if (settings.SettingsVersion < 1)
        {
            // Version 0 settings files predate ArenaIntegrationEnabled. Preserve the established default
            // and require a version bump before migration code can run again.
            settings.ArenaIntegrationEnabled = true;
            settings.SettingsVersion = 1;
            changed = true;
        }

        if (settings.SettingsVersion < 2)
        {
            // Version 1 -> 2 adds CollectorEnabled. Preserve the existing installation's collection decision.
            settings.SettingsVersion = CurrentSettingsVersion;
            changed = true;
        }

        return changed;
    }

    public static void Save(AppSettings settings)
    {
        // CreateDirectory also creates the parent application folder and does nothing when the
        // folder already exists.
        Directory.CreateDirectory(SettingsFolder);

        string json = JsonSerializer.Serialize(settings, JsonOptions);

        File.WriteAllText(SettingsPath, json);
    }
}

public static class FirstStrikeLogger
{
    // Every process uses the same daily log file. The mutex keeps processes from interleaving writes to that file.
    private const string LogMutexName = @"Local\VelneVio.FirstStrike.Log";
    /// <summary>
    /// Created once per process and not initially owned; each WriteLine acquires and releases it
    /// around a single append.
    /// </summary>
    private static readonly Mutex LogMutex = new(false, LogMutexName);

    public static void WriteLine(string source, string message, bool writeToConsole = false)
    {
        string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{source}] {message}";

        if (writeToConsole)
            Console.WriteLine(line);

        bool hasMutex = false;

        try
        {
            try
            {
                // Waits at most two seconds. On timeout the line is not written to the file,
                // although any console copy was already printed.
                hasMutex = LogMutex.WaitOne(TimeSpan.FromSeconds(2));
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex means its previous owner exited without releasing it. The
                // wait still grants ownership, so the write goes ahead and the finally block
                // releases it.
                hasMutex = true;
            }

            if (!hasMutex)
                return;

            string logsFolder = Path.Combine(SettingsStore.ApplicationFolder, "Logs");
            // The file is named by local date, so lines written after local midnight start a new
            // file.
            string logPath = Path.Combine(logsFolder, $"FirstStrike_{DateTime.Now:yyyy-MM-dd}.log");

            Directory.CreateDirectory(logsFolder);
            File.AppendAllText(logPath, line + Environment.NewLine);
        }
        catch
        {
        }
        finally
        {
            // Released only when this thread owns the mutex, because ReleaseMutex throws for a
            // thread that does not own it.
            if (hasMutex)
                LogMutex.ReleaseMutex();
        }
    }
}
