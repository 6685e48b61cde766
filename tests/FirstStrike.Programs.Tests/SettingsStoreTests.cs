/*
 * Checks the settings store inside this test process: a missing settings file is created with
 * defaults, and a version-zero file is migrated and written back. Both tests swap XDG_DATA_HOME
 * through LocalAppData, so the class sits in the non-parallel "Environment" collection.
 */
using System.Text.Json;

[Collection("Environment")]
public class SettingsStoreTests
{
    [Fact]
    public void MissingFileIsCreatedWithDefaults()
    {
        using var home = new TempHome();
        // Without this the store would resolve its folder from the machine's own XDG_DATA_HOME
        // instead of the temporary home.
        using var environment = new LocalAppData(home);

        // No file exists yet, so loading must fail before LoadOrCreate writes one.
        Assert.False(SettingsStore.TryLoad(out _));
        var settings = SettingsStore.LoadOrCreate();

        Assert.Equal(Path.Combine(home.AppFolder, "Data"), settings.DataPath);
        var saved = JsonDocument.Parse(File.ReadAllText(Path.Combine(home.SettingsFolder, "AppSettings.json"))).RootElement;
        Assert.Equal(SettingsStore.CurrentSettingsVersion, saved.GetProperty("SettingsVersion").GetInt32());
        Assert.Equal(settings.DataPath, saved.GetProperty("DataPath").GetString());
        Assert.True(SettingsStore.TryLoad(out _));
    }

    [Fact]
    public void VersionZeroFileIsMigratedAndSaved()
    {
        using var home = new TempHome();
        using var environment = new LocalAppData(home);
        // An old file at version zero, with Arena integration switched off and an empty DataPath.
        home.WriteSettings("{\"SettingsVersion\":0,\"ArenaIntegrationEnabled\":false,\"DataPath\":\"\"}");

        var settings = SettingsStore.LoadOrCreate();

        Assert.True(settings.ArenaIntegrationEnabled);
        Assert.Equal(2, settings.SettingsVersion);
        var saved = JsonDocument.Parse(File.ReadAllText(Path.Combine(home.SettingsFolder, "AppSettings.json"))).RootElement;
        Assert.Equal(2, saved.GetProperty("SettingsVersion").GetInt32());
        Assert.True(saved.GetProperty("ArenaIntegrationEnabled").GetBoolean());
    }
}
