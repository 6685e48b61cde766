/*
 * Keeps the collector's readiness and arena availability in a JSON file under the local
 * application data folder. Load reads the file back and Save rewrites it with a new timestamp.
 * Load returns a default status when the file is missing or when it deserializes to null. A read
 * or parse failure propagates to the caller.
 */
using System;
using System.IO;
using System.Text.Json;

namespace FirstStrike.Shared
{
    [Serializable]
    public class CollectorStatus
    {
        public bool CollectorReady { get; set; }

        public bool ArenaAvailable { get; set; }

        public bool DetailedLogsEnabled { get; set; }

        public DateTime LastUpdated { get; set; }

        public int StatusVersion { get; set; } = 1;
    }

    public static class CollectorStatusManager
    {
        /// <summary>
        /// Resolves to the same folder as SettingsStore.ApplicationFolder, so the status file sits
        /// beside AppSettings.json in the Settings subfolder.
        /// </summary>
        private static string ApplicationFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "First Strike");

        private static string SettingsFolder => Path.Combine(ApplicationFolder, "Settings");

        private static string StatusPath => Path.Combine(SettingsFolder, "CollectorStatus.json");

        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true
        };

        public static CollectorStatus Load()
        {
            if (!File.Exists(StatusPath))
                return new CollectorStatus();

            string content = File.ReadAllText(StatusPath);

            return JsonSerializer.Deserialize<CollectorStatus>(
                content,
                JsonOptions) ?? new CollectorStatus();
        }

        public static void Save(CollectorStatus status)
        {
            // Save overwrites the caller's LastUpdated with local time, so any value set before
            // the call is lost.
            status.LastUpdated = DateTime.Now;

            Directory.CreateDirectory(SettingsFolder);

            string json = JsonSerializer.Serialize(status, JsonOptions);

            File.WriteAllText(StatusPath, json);
        }
    }
}
