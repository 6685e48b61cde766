/*
 * Loads application settings on start and passes one database path to both the database monitor
 * and the query manager. Other code reloads or saves the same AppSettings through this component.
 */
using System.IO;
using UnityEngine;

public class SettingsMGR : MonoBehaviour
{
    public string applicationFolder;
    private string databasePath;
    public AppSettings appSettings;

    private void Start()
    {
        applicationFolder = SettingsStore.ApplicationFolder;
        LoadSettings();
        // Example: DataPath "D:\FS" gives "D:\FS\Database\FirstStrike.db". The same path goes to
        // both managers, so their files stay together.
        databasePath = Path.Combine(appSettings.DataPath, "Database", "FirstStrike.db");
        ScriptMGR.Instance.databaseMGR.Initialize(databasePath);
        ScriptMGR.Instance.databaseQueryMGR.Initialize(databasePath);
    }

    public void LoadSettings()
    {
        appSettings = SettingsStore.LoadOrCreate();
    }

    public void SaveSettings()
    {
        SettingsStore.Save(appSettings);
    }

    public void EnableArenaLogs(bool enabled)
    {
        // Loads first when settings are missing, so the flag is not set on a null object.
        if (appSettings == null)
        {
            LoadSettings();
        }

        appSettings.ArenaIntegrationEnabled = enabled;
        SaveSettings();
    }
}
