/// <summary>
/// Plain serializable settings data; field initializers give a new instance its defaults.
/// </summary>
[System.Serializable]
public class AppSettings
{
    public bool Initialized = false;
    public string DataPath = "";

    public string UpdateVersionUrl = "https://updates.example/FirstStrikeVersion.txt";
}
