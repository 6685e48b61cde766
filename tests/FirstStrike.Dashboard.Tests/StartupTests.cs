/*
 * Checks which screen a dashboard start stops on and what it leaves behind, depending on the
 * options given to Prepare. With the defaults, the start logs a telemetry event, creates the user
 * and card catalog databases, enables detailed logs and launches three helper programs. With the
 * Arena integration off, it skips the collector and the analyzer. With detailed logs off, it stops
 * on the Arena setup canvas. One test also checks how the command language reports commands it
 * cannot carry out.
 */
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

        // Read runs the query on the telemetry outbox database and returns the column's values.
        Assert.Contains("DashboardStartup", DashboardRun.Read<string>(run.TelemetryOutbox, "SELECT EventType FROM ApplicationEvents"));
        Assert.True(File.Exists(run.UserDatabase));
        Assert.True(File.Exists(Path.Combine(SettingsStore.DefaultDataPath, "FirstStrikeCardCatalog.db")));
        Assert.True(CollectorStatusManager.Load().DetailedLogsEnabled);
        // Assert.Equal on the list checks the order too: exactly these three helpers, in this
        // order.
        Assert.Equal(["FirstStrikeCollector", "FirstStrikeTelemetryManager", "MTGAAnalyzer"], run.Helpers());
    }

    [Fact]
    public void TheStartsCommandsPressSetAndShowAndRefuseWhatTheSceneLacks()
    {
        using var run = new DashboardRun();
        run.Prepare(arenaIntegration: false);
        run.StartUntilScreen("loginCanvas");

        // The three commands after the second show each name something the scene lacks or cannot
        // be set. All of them sit in one call, so a failed command does not stop the ones after
        // it.
        string output = run.Commands("press LoginCanvas.LoginPressed", "show", "set LoginCanvas.userNameInput \"a player\"  # after a word, # begins a comment",
            "set LoginCanvas.passwordInput secret", "show", "press NoSuch.Thing", "press LoginCanvas.Nothing", "set LoginCanvas.errorMessage x");

        // Splitting on the echoed command puts the text before the first show in element 0.
        // Element 1 holds the output from the first show onward, element 2 from the second.
        string[] shows = output.Split("> show");
        // Before anything is typed, the login button is disabled.
        Assert.Contains("button loginFunction (disabled)", shows[1]);
        Assert.Contains("input userNameInput: \"a player\"", shows[2]);
        // The inputs' value events run the screen's checks, which unlock the login button.
        Assert.Contains("button loginFunction\n", shows[2].Replace("\r", ""));
        Assert.Contains("failed: no NoSuch in the scene", output);
        Assert.Contains("failed: LoginCanvas has no public method Nothing with no parameter", output);
        Assert.Contains("failed: errorMessage is a TextMeshProUGUI, not an input field, toggle or dropdown", output);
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
    public void AnUpdateAnswerWithoutAVersionGoesOnToTheLoginCanvas()
    {
        using var run = new DashboardRun();
        run.Prepare(arenaIntegration: false);
        // The backend stand-in answers this address with a JSON list, which holds no "Version=".
        AppSettings settings = SettingsStore.LoadOrCreate();
        // The settings are saved before the start so that the start's update check reads this
        // address.
        settings.UpdateVersionUrl = "https://updates.example/stub/telemetry";
        SettingsStore.Save(settings);

        run.StartUntilScreen("loginCanvas");

        // The failed check is logged as a telemetry event, yet the start still reaches the login
        // canvas.
        Assert.Contains("UpdateCheckFailed", DashboardRun.Read<string>(run.TelemetryOutbox, "SELECT EventType FROM ApplicationEvents"));
    }

    [Fact]
    public void WithDetailedLogsDisabledItStopsOnTheArenaSetupCanvas()
    {
        using var run = new DashboardRun();
        // Only detailed logs are off here; the Arena integration keeps its default.
        run.Prepare(detailedLogs: false);

        run.StartUntilScreen("arenaSetup");

        // The collector status keeps the disabled state, and the analyzer is not launched while
        // the start waits on the setup canvas.
        Assert.False(CollectorStatusManager.Load().DetailedLogsEnabled);
        Assert.DoesNotContain("MTGAAnalyzer", run.Helpers());
    }
}
