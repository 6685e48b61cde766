/*
 * Stores application settings as indented JSON in a Settings folder under the local application
 * data folder. TryLoad reads the file and fills a blank DataPath with the default Data folder.
 * LoadOrCreate writes defaults when no file exists. Otherwise it runs Migrate and saves only when
 * the version was raised.
 */
using System.Text.Json;

[Serializable]
public class AppSettings
{
    public string DataPath { get; set; } = "";
    public bool ArenaIntegrationEnabled { get; set; } = true;
    public int SettingsVersion { get; set; } = 2;
    public bool CollectorEnabled { get; set; } = true;

    public string UpdateVersionUrl { get; set; } =
    "https://updates.example/FirstStrikeVersion.txt";
}

public static class SettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };
    public const int CurrentSettingsVersion = 2;

    public static string ApplicationFolder
    {
        get
        {
            return Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData
                ),
                "First Strike"
            );
        }
    }

    public static string DefaultDataPath
    {
        get
        {
            return Path.Combine(ApplicationFolder, "Data");
        }
    }

    public static string SettingsFolder
    {
        get
        {
            return Path.Combine(ApplicationFolder, "Settings");
        }
    }

    public static string SettingsPath
    {
        get
        {
            return Path.Combine(
                SettingsFolder,
                "AppSettings.json"
            );
        }
    }

    public static bool TryLoad(out AppSettings settings)
    {
        if (!File.Exists(SettingsPath))
        {
            settings = new AppSettings();
            return false;
        }

        string json = File.ReadAllText(SettingsPath);

        // The JSON literal null deserializes to null and is rejected here, while malformed JSON
        // makes Deserialize throw.
        settings = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions) ?? throw new Exception(
                "Unable to load AppSettings.json.");

        // The default path is filled in memory only, and the file keeps the blank value unless a
        // migration save follows.
        if (string.IsNullOrWhiteSpace(settings.DataPath))
        {
            settings.DataPath = DefaultDataPath;
        }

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

            Save(settings);
            return settings;
        }

        if (Migrate(settings))
        {
            Save(settings);
        }

        return settings;
    }

    public static void Save(AppSettings settings)
    {
        Directory.CreateDirectory(SettingsFolder);

        string json =
            JsonSerializer.Serialize(
                settings,
                JsonOptions
            );

        File.WriteAllText(
            SettingsPath,
            json
        );
    }

    /// <summary>
    /// Steps run in order, and each one raises the version. Example: version 0 sets
    /// ArenaIntegrationEnabled, becomes 1 and then 2, and returns true. A file with no
    /// SettingsVersion property keeps the initializer value 2, so it is not migrated.
    /// </summary>
    private static bool Migrate(AppSettings settings)
    {
        bool changed = false;

        if (settings.SettingsVersion < 1)
        {
            // New settings introduced or changed values
            settings.ArenaIntegrationEnabled = true;

            settings.SettingsVersion = 1;
            changed = true;
        }
        if (settings.SettingsVersion < 2)
        {
            settings.SettingsVersion = 2;
            changed = true;
        }

        return changed;
    }
}
