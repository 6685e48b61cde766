/*
 * Holds the options that SettingsStore writes to and reads from JSON; each property initializer
 * supplies the value a newly constructed object starts with.
 */
using System;
using System.Text.Json;

[Serializable]
public class AppSettings
{
    public bool ArenaIntegrationEnabled { get; set; } = true;

    public int SettingsVersion { get; set; } = SettingsStore.CurrentSettingsVersion;

    public bool CollectorEnabled { get; set; } = true;

    public string DataPath { get; set; } = "";

    public string UpdateVersionUrl { get; set; } =
        "https://firststrike.velnevio.com/FirstStrikeVersion.txt";
}
