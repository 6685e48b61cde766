/*
 * Drives the Dashboard end to end through its login and account screens. Each test prepares a
 * fresh DashboardRun, starts it to the login screen and signs up through setup to the main menu.
 * It then issues screen commands while the helpers below step PlayerLoop frames by hand. Results
 * are read from the command output, the backend's stored player JSON files and mail folder, the
 * SQLite databases, the settings files, and a direct sign-in at the backend over HTTP. The
 * Collection attribute keeps these tests from running in parallel with others in the Dashboard
 * collection, which matters because PlayerLoop's state is static.
 */
using System.Text.Json.Nodes;
using SQLite;
using UnityEngine.Networking;
using UnityEngine.StandIn;

[Collection("Dashboard")]
public class AccountTests
{
    [Fact]
    public void SignUpWalksSetupThroughTheArenaAccountsReviewToTheMainMenu()
    {
        using var run = new DashboardRun();
        run.Prepare();
        // The appended log entry is an authenticate response with a client id and screen name, so
        // the Analyzer can find an Arena account; the screen name is the profile name later
        // expected in the user database.
        File.AppendAllText(run.ArenaLog, "[UnityCrossThreadLogger]1/15/2025 7:00:00 PM\n"
            + "{\"transactionId\":\"a1\",\"authenticateResponse\":{\"clientId\":\"PLAYER123\",\"sessionId\":\"s1\",\"screenName\":\"TestPlayer#12345\"}}\n");
        run.StartUntilScreen("loginCanvas");
        // The review lists what the Analyzer found, so setup starts once the account is in its database.
        Until(() => ArenaAccounts(run).Count > 0);

        run.SignUpToMainMenu("ann", "Secret#123");

        JsonNode account = StoredPlayer(run, "ann")["Account"];
        Assert.Equal("ann", (string)account["FirstStrikeName"]);
        Assert.Empty(account["Requirements"].AsArray());
        Assert.Equal("AlphaAccess", (string)account["AccessGroup"]);
        string userId = (string)account["FirstStrikeUserId"];
        // The new user id must be recorded in SetupState.json in the settings folder.
        Assert.Contains(userId, File.ReadAllText(Path.Combine(SettingsStore.SettingsFolder, "SetupState.json")));
        using (var user = new SQLiteConnection(run.UserDatabase, SQLiteOpenFlags.ReadOnly))
        {
            Assert.Equal(["TestPlayer#12345"], user.QueryScalars<string>("SELECT ProfileName FROM Profiles WHERE FirstStrikeUserID = ?", userId));
        }
        // Exactly one WorkspaceIndex.json may exist anywhere under the Workspaces folder.
        Assert.Single(Directory.GetFiles(Path.Combine(SettingsStore.SettingsFolder, "Workspaces"), "WorkspaceIndex.json", SearchOption.AllDirectories));
    }

    [Fact]
    public void ASecondStartContinuesToTheMainMenuWithoutSetup()
    {
        using var run = new DashboardRun();
        // Without the Arena integration the start needs no helpers and setup has no Arena accounts to review.
        run.Prepare(arenaIntegration: false);
        run.StartUntilScreen("loginCanvas");
        run.SignUpToMainMenu("ann", "Secret#123");

        // Starting the same run again reuses the stored data, so the login screen should name the
        // previous user, and Continue should lead straight to the main menu.
        run.StartUntilScreen("loginCanvas");
        string output = run.Commands("show", "press LoginCanvas.ContinuePressed", "wait mainMenuCanvas");

        Assert.Contains("text previousUserName: \"ann\"", output);
        Assert.Contains("ok: mainMenuCanvas", output);
    }

    [Fact]
    public void AWrongPasswordShowsTheServicesMessageAndRestoresThePreviousSession()
    {
        using var run = new DashboardRun();
        run.Prepare(arenaIntegration: false);
        run.StartUntilScreen("loginCanvas");
        run.SignUpToMainMenu("ann", "Secret#123");
        run.StartUntilScreen("loginCanvas");

        run.Commands("press LoginCanvas.LoginPressed", "set LoginCanvas.userNameInput ann", "set LoginCanvas.passwordInput wrong",
            "press LoginCanvas.LoginPressed");
        // Frames are run until the authentication manager reports a signed-in user before the
        // screens are read.
        Until(() => run.Scene.Scripts.authenticationMGR.IsSignedIn);
        string output = run.Commands("show", "press LoginCanvas.BackPressed", "show", "press LoginCanvas.ContinuePressed", "wait mainMenuCanvas");

        // Splitting on the echoed "> show" leaves the output before the first show in shows[0], so
        // shows[1] is the screen after the failed login and shows[2] the screen after Back.
        string[] shows = output.Split("> show");
        Assert.Contains("text errorMessage: \"Invalid username or password.\"", shows[1]);
        Assert.Contains("text previousUserName: \"ann\"", shows[2]);
        Assert.Contains("ok: mainMenuCanvas", output);
    }

    [Fact]
    public void TheRecoveryEmailIsVerifiedThroughTheLinkInTheStandInsMail()
    {
        using var run = new DashboardRun();
        run.Prepare(arenaIntegration: false);
        run.StartUntilScreen("loginCanvas");
        run.SignUpToMainMenu("ann", "Secret#123");

        // The screen refreshes the recovery address when it opens; typing waits for that.
        run.Commands("press SettingsSwitcher.SettingsOptionSelected 0", "wait accountSettings", "sleep 1",
            "set AccountSettingsCanvas.recoveryEmailInput ann@example.org", "press AccountSettingsCanvas.RecoveryEmailPressed");
        string mails = Path.Combine(run.Root, "backend", "Mails");
        Until(() => Directory.GetFiles(mails).Length == 1);
        string link = File.ReadAllLines(Directory.GetFiles(mails)[0]).Single(l => l.StartsWith("http://"));
        // The request runs on a pool thread and this thread blocks on it. That keeps the work off
        // the main-thread SynchronizationContext, whose posted work runs only inside RunFrame,
        // which a blocked thread never calls.
        Task.Run(() => new HttpClient().GetStringAsync(link)).GetAwaiter().GetResult();
        run.Commands("press AccountSettingsCanvas.RefreshRecoveryEmailPressed");
        Until(() => run.Scene.Scripts.accountMGR.RecoveryEmailVerified);
        // Switching to Badges and back reopens the account settings screen, so the final show
        // reflects the verified state.
        string output = run.Commands("set SettingsSwitcher.settingsOptions Badges", "wait badgesCanvas",
            "press SettingsSwitcher.SettingsOptionSelected 0", "wait accountSettings", "show");

        Assert.Contains("This email has been verified", output);
        Assert.Contains("input recoveryEmailInput: \"ann@example.org\"", output);
        Assert.Equal("ann@example.org", (string)StoredPlayer(run, "ann")["Account"]["RecoveryEmail"]);
    }

    [Fact]
    public void AfterAPasswordChangeTheOldPasswordNoLongerSignsIn()
    {
        using var run = new DashboardRun();
        run.Prepare(arenaIntegration: false);
        run.StartUntilScreen("loginCanvas");
        run.SignUpToMainMenu("ann", "Secret#123");

        run.Commands("press SettingsSwitcher.SettingsOptionSelected 0", "wait accountSettings",
            "set AccountSettingsCanvas.currentPasswordInput Secret#123", "set AccountSettingsCanvas.newPasswordInput Newer#456",
            "set AccountSettingsCanvas.confirmPasswordInput Newer#456", "press AccountSettingsCanvas.ChangePasswordPressed");
        // The screen is polled with show until the confirmation text appears, and frames keep
        // running meanwhile.
        Until(() => run.Commands("show").Contains("Your password has been changed."));

        // The old password must now be refused with 401, and the new one accepted with 200.
        Assert.Equal(401, SignIn("ann", "Secret#123"));
        Assert.Equal(200, SignIn("ann", "Newer#456"));
    }

    private static void Until(Func<bool> done)
    {
        // Gives up after 60 seconds. Each pass runs one frame by hand and sleeps 10 ms, because
        // nothing else advances the loop in these tests.
        var limit = DateTime.UtcNow.AddSeconds(60);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < limit, "The Dashboard did not get there.");
            PlayerLoop.RunFrame();
            Thread.Sleep(10);
        }
    }

    private static List<string> ArenaAccounts(DashboardRun run)
    {
        // The database may not exist yet or may not be readable; a SQLiteException then yields an
        // empty list, so Until keeps polling.
        string database = Path.Combine(run.DataPath, "Database", "FirstStrike.db");
        try
        {
            using var connection = new SQLiteConnection(database, SQLiteOpenFlags.ReadOnly);
            return connection.QueryScalars<string>("SELECT PlayerId FROM Accounts");
        }
        catch (SQLiteException)
        {
            return [];
        }
    }

    private static JsonNode StoredPlayer(DashboardRun run, string username)
    {
        // Single fails the test if no stored player, or more than one, has this username.
        return Directory.GetFiles(Path.Combine(run.Root, "backend", "Players")).Select(f => JsonNode.Parse(File.ReadAllText(f)))
            .Single(p => (string)p["Username"] == username);
    }

    /// <summary>Signs in at the backend's sign-in service as the sign-in stand-in does; answers the HTTP status.</summary>
    private static int SignIn(string username, string password)
    {
        // The environment variable's value, minus its first two characters, is taken as the
        // backend's base address.
        string backend = Environment.GetEnvironmentVariable(HostMap.Variable)[2..];
        var body = new StringContent(new JsonObject { ["username"] = username, ["password"] = password }.ToJsonString(), System.Text.Encoding.UTF8, "application/json");
        // As with the mail link, the request runs on a pool thread so that the blocking wait does
        // not depend on the main-thread context.
        return Task.Run(async () => (int)(await new HttpClient().PostAsync(backend + "/auth/signin", body)).StatusCode).GetAwaiter().GetResult();
    }
}
