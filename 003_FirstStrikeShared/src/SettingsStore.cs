/*
 * Keeps the application settings in AppSettings.json under the local application data folder and
 * upgrades older files on load. LoadOrCreate is the usual entry point: it calls TryLoad and writes
 * a fresh file when none exists. Otherwise it runs Migrate and saves only when a version step
 * changed something. TryLoad also fills an empty DataPath with the default in memory, but that
 * change alone is not saved.
 */
using System;
using System.IO;
using System.Text.Json;

namespace FirstStrike.Shared
{
    public static class SettingsStore
    {
        public const int CurrentSettingsVersion = 2;

        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true
        };

        public static string ApplicationFolder
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "First Strike");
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
                return Path.Combine(SettingsFolder, "AppSettings.json");
            }
        }

        public static bool TryLoad(out AppSettings settings)
        {
            if (!File.Exists(SettingsPath))
            {
                settings = new AppSettings();
                return false;
            }

            var json = File.ReadAllText(SettingsPath);

            // A JSON literal null deserializes to null and is turned into an exception here;
            // malformed JSON and read errors also throw out of TryLoad.
            settings = JsonSerializer.Deserialize<AppSettings>(
                json,
                JsonOptions) ?? throw new Exception("Unable to load AppSettings.json.");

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

                Save(settings);
                return settings;
            }

            if (Migrate(settings))
                Save(settings);

            return settings;
        }

        public static void Save(AppSettings settings)
        {
            Directory.CreateDirectory(SettingsFolder);

            var json = JsonSerializer.Serialize(settings, JsonOptions);

            File.WriteAllText(SettingsPath, json);
        }

        private static bool Migrate(AppSettings settings)
        {
            bool changed = false;

            // Each step runs when the stored version is below its number. A version-0 file passes
            // through both steps and ends at 2, while a file already at 2 or higher is returned
            // unchanged.
            if (settings.SettingsVersion < 1)
            {
                settings.ArenaIntegrationEnabled = true;

                settings.SettingsVersion = 1;
                changed = true;
            }

            // This step changes no fields; it only raises the number, which still causes
            // LoadOrCreate to save.
            if (settings.SettingsVersion < 2)
            {
                settings.SettingsVersion = 2;
                changed = true;
            }

            return changed;
        }
    }
}
