using SQLite;

[Collection("Dashboard")]
public class StartupTests
{
    [Fact]
    public void StartupEndsOnTheLoginCanvasWithItsFilesAndHelpers()
    {
        using var run = new DashboardRun();
        run.Prepare();

        run.StartUntilScreen("loginCanvas");

        string outbox = Path.Combine(run.DataPath, "Telemetry", "TelemetryOutbox.db");
        Assert.Contains("DashboardStartup", ReadColumn(outbox, "SELECT EventType FROM ApplicationEvents"));
        Assert.True(File.Exists(Path.Combine(run.DataPath, "Database", "FirstStrikeUser.db")));
        Assert.True(File.Exists(Path.Combine(SettingsStore.DefaultDataPath, "FirstStrikeCardCatalog.db")));
        Assert.True(CollectorStatusManager.Load().DetailedLogsEnabled);
        Assert.Equal(["FirstStrikeCollector", "FirstStrikeTelemetryManager", "MTGAAnalyzer"], run.Helpers());
    }

    [Fact]
    public void WithArenaIntegrationOffItGoesToLoginWithoutTheCollector()
    {
        using var run = new DashboardRun();
        run.Prepare(arenaIntegration: false);

        run.StartUntilScreen("loginCanvas");

        Assert.DoesNotContain("FirstStrikeCollector", run.Helpers());
        Assert.DoesNotContain("MTGAAnalyzer", run.Helpers());
        Assert.False(File.Exists(Path.Combine(SettingsStore.SettingsFolder, "CollectorStatus.json")));
    }

    [Fact]
    public void WithDetailedLogsDisabledItStopsOnTheArenaSetupCanvas()
    {
        using var run = new DashboardRun();
        run.Prepare(detailedLogs: false);

        run.StartUntilScreen("arenaSetup");

        Assert.False(CollectorStatusManager.Load().DetailedLogsEnabled);
        Assert.DoesNotContain("MTGAAnalyzer", run.Helpers());
    }

    private static List<string> ReadColumn(string database, string sql)
    {
        using var connection = new SQLiteConnection(database, SQLiteOpenFlags.ReadOnly);
        return connection.QueryScalars<string>(sql);
    }
}
