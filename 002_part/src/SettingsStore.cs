/*
 * Loads, creates and upgrades the JSON settings file under the user's local application data.
 * LoadOrCreate writes defaults when no file exists. Otherwise it runs Migrate and saves only if
 * some step changed the settings. TryLoad returns false with a default object when the file is
 * absent.
 */
using System;
using System.IO;
using System.Text.Json;

public static class SettingsStore
{
    public const int CurrentSettingsVersion = 2;

    public static string ApplicationFolder =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "First Strike");

    public static string DefaultDataPath => Path.Combine(ApplicationFolder, "Data");

    public static string SettingsFolder => Path.Combine(ApplicationFolder, "Settings");

    public static string SettingsPath => Path.Combine(SettingsFolder, "AppSettings.json");

    public static bool TryLoad(out AppSettings settings)
    {
        if (!File.Exists(SettingsPath))
        {
            settings = new AppSettings();
            return false;
        }

        string json = File.ReadAllText(SettingsPath);
        // A file holding JSON null throws here; malformed JSON throws from the deserializer, and
        // neither is caught.
        settings = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions)
                   ?? throw new Exception("Unable to load AppSettings.json.");

        // The fallback path is set in memory only and reaches disk only if a later Save runs.
        if (string.IsNullOrWhiteSpace(settings.DataPath))
        {
            settings.DataPath = DefaultDataPath;
        }

        return true;
    }

    public static AppSettings LoadOrCreate()
    {
        if (!TryLoad(out var settings))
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

        string json = JsonSerializer.Serialize(settings, JsonOptions);
        File.WriteAllText(SettingsPath, json);
    }

    /// <summary>
    /// Steps run in order, so an old file climbs one version at a time: a version 0 file gets
    /// ArenaIntegrationEnabled set to true, becomes 1, then becomes CurrentSettingsVersion, and the
    /// method reports a change.
    /// </summary>
    private static bool Migrate(AppSettings settings)
    {
        var changed = false;

        if (settings.SettingsVersion < 1)
        {
            settings.ArenaIntegrationEnabled = true;
            settings.SettingsVersion = 1;
            changed = true;
        }

        if (settings.SettingsVersion < 2)
        {
            settings.SettingsVersion = CurrentSettingsVersion;
            changed = true;
        }

        return changed;
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };
}
