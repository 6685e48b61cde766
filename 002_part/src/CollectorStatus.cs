/*
 * Stores a small status record as indented JSON in a Settings folder under the user's local
 * application data. Load returns a default record when the file is missing or contains JSON null.
 * Save stamps the time and then writes the record.
 */
using System;
using System.IO;
using System.Text.Json;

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
    private static string ApplicationFolder =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "First Strike");

    private static string SettingsFolder => Path.Combine(ApplicationFolder, "Settings");

    private static string StatusPath => Path.Combine(SettingsFolder, "CollectorStatus.json");

    public static CollectorStatus Load()
    {
        if (!File.Exists(StatusPath))
        {
            return new CollectorStatus();
        }

        string json = File.ReadAllText(StatusPath);
        return JsonSerializer.Deserialize<CollectorStatus>(json, JsonOptions) ?? new CollectorStatus();
    }

    public static void Save(CollectorStatus status)
    {
        // This changes the caller's object: LastUpdated is set to local time just before
        // serializing, so the stamp marks when it was written.
        status.LastUpdated = DateTime.Now;
        Directory.CreateDirectory(SettingsFolder);

        string json = JsonSerializer.Serialize(status, JsonOptions);
        File.WriteAllText(StatusPath, json);
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };
}
