/*
 * Defines the user's application settings; its property defaults apply to a newly created file and
 * to any property missing from loaded JSON.
 */
using System;

namespace FirstStrike.Shared
{
    [Serializable]
    public class AppSettings
    {
        public bool ArenaIntegrationEnabled { get; set; } = true;

        /// <summary>
        /// New settings start at the store's current version, so Migrate changes nothing for them.
        /// </summary>
        public int SettingsVersion { get; set; } = SettingsStore.CurrentSettingsVersion;

        public bool CollectorEnabled { get; set; } = true;

        /// <summary>
        /// TryLoad replaces an empty or whitespace value with the default data path.
        /// </summary>
        public string DataPath { get; set; } = "";
        public string UpdateVersionUrl { get; set; } = "https://firststrike.velnevio.example/FirstStrikeVersion.txt";

        /// <summary>
        /// Where the Telemetry Manager posts its batches.
        /// </summary>
        public string TelemetryEndpointUrl { get; set; } = "https://firststrike.example/api/submitTelemetry.php";
    }
}
