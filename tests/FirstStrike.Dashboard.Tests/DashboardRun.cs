using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using SQLite;
using FirstStrike.Backend;
using FirstStrike.DashboardStart;
using UnityEngine.Networking;
using UnityEngine.StandIn;

/// <summary>
/// One Dashboard start in this process: a temporary home (LocalApplicationData), an install folder
/// with the built helpers, the backend stand-in on a free port, and the scene on the player loop.
/// </summary>
public sealed class DashboardRun : IDisposable
{
    private readonly string previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string previousHostMap = Environment.GetEnvironmentVariable(HostMap.Variable);
    private readonly WebApplication backend;

    public DashboardRun()
    {
        Root = Directory.CreateTempSubdirectory("fs-dash-").FullName;
        // GetFolderPath answers "" for a folder that does not exist yet.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "share")).FullName);
        backend = BackendProgram.Build(["--urls", "http://127.0.0.1:0", "--storage", Path.Combine(Root, "backend"), "--Logging:LogLevel:Default", "Warning"]);
        Task.Run(() => backend.StartAsync()).GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable(HostMap.Variable, "*=" + backend.Urls.First());
        Install = Path.Combine(Root, "install");
        DataPath = Path.Combine(Root, "data");
    }

    public string Root { get; }

    public string Install { get; }

    public string DataPath { get; }

    public string ArenaLog => Path.Combine(Root, "arena", "Player.log");

    /// <summary>The Dashboard's user database (accounts, profiles, ratings, settings).</summary>
    public string UserDatabase => Path.Combine(DataPath, "Database", "FirstStrikeUser.db");

    /// <summary>The Dashboard's telemetry outbox.</summary>
    public string TelemetryOutbox => Path.Combine(DataPath, "Telemetry", "TelemetryOutbox.db");

    public DashboardScene Scene { get; private set; }

    /// <summary>Writes the settings and the game's log (with detailed logs on or off) as a user's machine would hold them.</summary>
    public void Prepare(bool arenaIntegration = true, bool detailedLogs = true)
    {
        AppSettings settings = SettingsStore.LoadOrCreate();
        settings.DataPath = DataPath;
        settings.ArenaIntegrationEnabled = arenaIntegration;
        settings.TelemetryEndpointUrl = backend.Urls.First() + "/api/submitTelemetry.php";
        SettingsStore.Save(settings);
        Directory.CreateDirectory(Path.GetDirectoryName(ArenaLog));
        File.WriteAllText(ArenaLog, $"DETAILED LOGS: {(detailedLogs ? "ENABLED" : "DISABLED")}\n");
        File.WriteAllText(Path.Combine(SettingsStore.SettingsFolder, "CollectorConfig.json"),
            $"{{\"ConfigVersion\": 1, \"ArenaLogPath\": \"{ArenaLog}\", \"PreviousArenaLogPath\": \"{ArenaLog}.prev\"}}");
    }

    /// <summary>Builds the install folder, loads the scene and runs frames until only the canvas is showing.</summary>
    public void StartUntilScreen(string canvas, int seconds = 120)
    {
        Scene = DashboardScene.Load(DashboardInstall.Build(Install));
        var limit = DateTime.UtcNow.AddSeconds(seconds);
        while (!Scene.ActiveCanvases.SequenceEqual([canvas]))
        {
            if (DateTime.UtcNow > limit)
            {
                throw new TimeoutException($"Waiting for {canvas}; showing: {string.Join(", ", Scene.ActiveCanvases)}; status: {Scene.UpdateStatus}");
            }
            PlayerLoop.RunFrame();
            Thread.Sleep(10);
        }
    }

    /// <summary>Carries out the start's command lines on the player loop, as the user types them; returns what they printed.</summary>
    public string Commands(params string[] lines)
    {
        var output = new StringWriter();
        var commands = new DashboardCommands(Scene, output);
        foreach (string line in lines)
        {
            commands.Execute(line);
        }
        return output.ToString();
    }

    /// <summary>
    /// From the login screen: creates the account, then walks setup (name from the credentials, alpha
    /// screening, the Arena accounts review when the Analyzer has found accounts) to the main menu.
    /// </summary>
    public string SignUpToMainMenu(string username, string password)
    {
        string output = Commands("wait loginCanvas", "press LoginCanvas.CreatePressed", $"set LoginCanvas.userNameInput \"{username}\"",
            $"set LoginCanvas.passwordInput \"{password}\"", "press LoginCanvas.CreatePressed", "wait nameSelectionCanvas",
            "press NameSelection.UseCredentialsPressed", "wait alphaScreening", "set AlphaCanvas.alphaAcknowledgement on",
            "set AlphaCanvas.dataSharingAcknowledgement on", "set AlphaCanvas.ageVerification on", "set AlphaCanvas.activePlayer on",
            "press AlphaCanvas.SetActivityLevel 0", "press AlphaCanvas.SubmitPressed");
        var limit = DateTime.UtcNow.AddSeconds(60);
        while (!Scene.ActiveCanvases.SequenceEqual(["mainMenuCanvas"]) && !Scene.ActiveCanvases.SequenceEqual(["arenaAccountsCanvas"]) && DateTime.UtcNow < limit)
        {
            PlayerLoop.RunFrame();
            Thread.Sleep(10);
        }
        if (Scene.ActiveCanvases.SequenceEqual(["arenaAccountsCanvas"]))
        {
            output += Commands("press ArenaAccounts.SubmitPressed");
        }
        output += Commands("wait mainMenuCanvas");
        return output.Contains("ok: mainMenuCanvas") ? output : throw new InvalidOperationException("Setup did not reach the main menu:\n" + output);
    }

    /// <summary>Lets the Dashboard run and shows the screen until it shows the text (and not the other), at most 30 s.</summary>
    public string ShowWhen(string text, string notContaining = null)
    {
        return ShowWhen(s => s.Contains(text) && (notContaining == null || !s.Contains(notContaining)));
    }

    /// <summary>Lets the Dashboard run and shows the screen until what it shows passes the check, at most 30 s.</summary>
    public string ShowWhen(Func<string, bool> done)
    {
        string shown = Showing(done);
        Assert.True(done(shown), shown);
        return shown;
    }

    /// <summary>Makes the catalog ID today's card of the day in the backend stand-in's storage; answers that folder.</summary>
    public string FixCardOfTheDay(string catalogId)
    {
        string cards = Directory.CreateDirectory(Path.Combine(Root, "backend", "Cards")).FullName;
        File.WriteAllText(Path.Combine(cards, "CardOfTheDay.json"),
            JsonSerializer.Serialize(new { date = DateTime.UtcNow.ToString("yyyy-MM-dd"), catalogId }));
        return cards;
    }

    /// <summary>A test's own call to the backend stand-in: gives the player a tier.</summary>
    public void SetTier(string username, string tier)
    {
        var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = username, ["tier"] = tier });
        Task.Run(async () => (await new HttpClient().PostAsync(backend.Urls.First() + "/stub/tier", form)).EnsureSuccessStatusCode()).GetAwaiter().GetResult();
    }

    /// <summary>The first column of a query's rows, read from the database file.</summary>
    public static List<T> Read<T>(string database, string sql)
    {
        using var connection = new SQLiteConnection(database, SQLiteOpenFlags.ReadOnly);
        return connection.QueryScalars<T>(sql);
    }

    private string Showing(Func<string, bool> done)
    {
        string shown = "";
        for (int i = 0; i < 60 && !done(shown); i++)
        {
            shown = Commands("sleep 0.5", "show");
        }
        return shown;
    }

    /// <summary>The helper programs (by name) running from this run's install folder.</summary>
    public List<string> Helpers()
    {
        var running = DashboardInstall.RunningHelpers(Install);
        var names = running.Select(p => p.ProcessName).OrderBy(n => n).ToList();
        running.ForEach(p => p.Dispose());
        return names;
    }

    public void Dispose()
    {
        PlayerLoop.Reset();
        // The player loop made this thread its main thread; waits below must not need it.
        SynchronizationContext.SetSynchronizationContext(null);
        DashboardInstall.StopHelpers(Install);
        Task.Run(async () =>
        {
            await backend.StopAsync();
            await backend.DisposeAsync();
        }).GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousDataHome);
        Environment.SetEnvironmentVariable(HostMap.Variable, previousHostMap);
        try
        {
            Directory.Delete(Root, true);
        }
        catch (IOException)
        {
        }
    }
}

/// <summary>The player loop and the environment are process-wide: the Dashboard tests run one at a time.</summary>
[CollectionDefinition("Dashboard", DisableParallelization = true)]
public sealed class DashboardCollection
{
}
