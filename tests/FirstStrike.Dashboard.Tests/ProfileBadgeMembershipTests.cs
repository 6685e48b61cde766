using System.Text.Json;
using System.Text.RegularExpressions;
using SQLite;
using UnityEngine.Networking;

/// <summary>Profiles, badges and membership through the start's commands.</summary>
[Collection("Dashboard")]
public class ProfileBadgeMembershipTests
{
    /// <summary>
    /// The index appended to this prefix picks a toggle in the order given at 494, counting from 1:
    /// 1 is Main, 4 is Collections and 5 is Card Catalog.
    /// </summary>
    private const string Toggle = "ToggleControl#togglePrefab(Clone)#";
    private const string MeadowSentry = "6255f526-a668-5bd3-a403-d98019e84585";

    [Fact]
    public void ProfilesAreCreatedRenamedLinkedSwitchedAndDeleted()
    {
        using var run = new DashboardRun();
        run.Prepare(arenaIntegration: false);
        // What the Analyzer found in the game's log: two Arena accounts, both kept in setup's review.
        Directory.CreateDirectory(Path.Combine(run.DataPath, "Database"));
        // The Analyzer's database is written before the start, so setup's review lists PLAYER-A
        // and PLAYER-B and SignUpToMainMenu submits it with both kept.
        using (var arena = new SQLiteConnection(Path.Combine(run.DataPath, "Database", "FirstStrike.db")))
        {
            arena.Execute("CREATE TABLE Accounts (PlayerId TEXT NOT NULL, PlayerName TEXT)");
            arena.Execute("INSERT INTO Accounts VALUES ('PLAYER-A', 'Main'), ('PLAYER-B', 'Alt')");
        }
        run.StartUntilScreen("loginCanvas");
        run.SignUpToMainMenu("ann", "Secret#123");

        // The current profile is Alt (PLAYER-B); toggles: Main, Alt, then Match History, Collections, Card Catalog.
        string shown = run.Commands("set SettingsSwitcher.settingsOptions Profiles", "wait profileCanvas", "sleep 0.2", "show");
        Assert.Contains("dropdown accountDropdown: 0 \"Alt\" of [Alt, Main]", shown);
        // TemplateId 3 (Card Catalog) is always on.
        Assert.Matches("toggle toggle: on \\(disabled\\)\\s+text label: \"Card Catalog\"", shown);
        // Setting the always-on Card Catalog toggle is refused, and the command output says so.
        Assert.Contains("is disabled", run.Commands($"set {Toggle}5.toggle off"));

        // Turning Main on links PLAYER-A to Alt next to PLAYER-B, and turning Collections off adds
        // one workspace exclusion; both take effect when SaveProfile is pressed. A new profile,
        // Ladder, is then created.
        run.Commands($"set {Toggle}1.toggle on", $"set {Toggle}4.toggle off", "press ProfileCanvas.SaveProfile",
            "press ProfileCanvas.AddNewProfile", "set ProfileCanvas.nameInput Ladder", "press ProfileCanvas.SaveProfile", "sleep 0.2");
        // The dropdown is sorted by name, so Ladder, the current profile, appears at index 1
        // between Alt and Main.
        Assert.Contains("dropdown accountDropdown: 1 \"Ladder\" of [Alt, Ladder, Main]", run.Commands("show"));
        Assert.Equal(["PLAYER-A", "PLAYER-B"], DashboardRun.Read<string>(run.UserDatabase,
            "SELECT a.ArenaPlayerID FROM ProfileArenaAccounts a JOIN Profiles p ON p.ProfileID = a.ProfileID WHERE p.ProfileName = 'Alt' ORDER BY 1"));
        Assert.Single(DashboardRun.Read<string>(run.UserDatabase,
            "SELECT e.WorkspaceID FROM ProfileWorkspaceExclusions e JOIN Profiles p ON p.ProfileID = e.ProfileID WHERE p.ProfileName = 'Alt'"));

        // Selecting index 0 then index 1 makes Ladder current again, and the delete confirmation
        // removes it, leaving Alt as current at index 0.
        run.Commands("press ProfileMGR.SelectProfile 0", "press ProfileMGR.SelectProfile 1", "press ProfileCanvas.ConfirmDeleteProfile", "sleep 0.2");
        Assert.Contains("dropdown accountDropdown: 0 \"Alt\" of [Alt, Main]", run.Commands("show"));
        Assert.Equal(["Alt", "Main"], DashboardRun.Read<string>(run.UserDatabase, "SELECT ProfileName FROM Profiles ORDER BY 1"));
    }

    [Fact]
    public void TenRatingsEarnTheFirstRatingBadgeWhoseNoticeIsDismissedAndTheBadgeSet()
    {
        using var run = new DashboardRun();
        run.Prepare(arenaIntegration: false);
        run.FixCardOfTheDay(MeadowSentry);
        run.StartUntilScreen("loginCanvas");
        run.SignUpToMainMenu("ann", "Secret#123");
        run.ShowWhen("image cardDisplay: " + MeadowSentry);

        // Each card is rated on all three bars; the next random card may repeat a rated one, so the
        // count is read back after each press: no notice before the tenth new rating, the notice right after it.
        string noticed = "";
        // A limit of 20 cards bounds the loop; it stops as soon as a notice has been captured.
        for (int cards = 0; cards < 20 && noticed == ""; cards++)
        {
            foreach (string bar in new[] { "mechanicsRatings", "favoriteRatings", "designRatings" })
            {
                // The count is checked after every single press, so the notice is taken from the
                // exact press that made the tenth stored rating.
                string shown = run.Commands($"press RatingsBar#{bar}.RecordUserRating 3", "show");
                // For example, three new cards give 3 × 3 = 9 ratings, and the first bar of a
                // fourth new card makes 10; a repeated card overwrites its ratings instead of
                // adding new ones, so more presses are needed.
                if (StoredRatingCount(run) == 10)
                {
                    noticed = shown;
                    break;
                }
                // Any press before the tenth stored rating must not show the notice.
                Assert.DoesNotContain("noticeMessage", shown);
            }
            if (noticed == "")
            {
                run.Commands("press CardOfTheDay.NextCardPressed");
                // The newest history row by HistoryID is the card the last press drew, and the
                // loop waits for it to be shown before rating again.
                List<string> drawn = DashboardRun.Read<string>(run.UserDatabase, "SELECT CatalogID FROM RandomCardHistory ORDER BY HistoryID DESC LIMIT 1");
                run.ShowWhen("image cardDisplay: " + drawn.Single());
                // The flip binds the bars to the card halfway and ends 0.25 s later.
                run.Commands("sleep 0.5");
            }
        }
        Assert.Contains("text noticeMessage: \"You've earned a new badge!\"", noticed);

        // Dismissing removes the notice from the next show.
        Assert.DoesNotContain("noticeMessage", run.Commands("press MainMenu.DismissNewBadgeNotice", "show"));
        // The Badges canvas is opened directly on the badge just earned, so its title and set
        // button can be checked.
        string badge = run.Commands("set SettingsSwitcher.settingsOptions Badges", "wait badgesCanvas", "sleep 0.2",
            "press BadgesCanvas.OpenWithBadge RatedCommon", "show");
        Assert.Contains("text badgeTitleDisplay: \"Rated Common\"", badge);
        Assert.Contains("button setBadge", badge);
        string set = run.Commands("press BadgesCanvas.SetBadgePressed", "show");
        Assert.Contains("button alreadySet (disabled)", set);
        Assert.DoesNotContain("button setBadge", set);
        // Setting the badge stores it as the SelectedBadgeDesign user setting, and the panel then
        // shows it as already set.
        Assert.Equal(["RatedCommon"], DashboardRun.Read<string>(run.UserDatabase,
            "SELECT SettingValue FROM UserSettings WHERE SettingKey = 'SelectedBadgeDesign'"));
    }

    [Fact]
    public void CheckoutOpensTheStandInsPageWhichTakesNoPaymentAndTheTierStaysFree()
    {
        using var run = new DashboardRun();
        run.Prepare(arenaIntegration: false);
        run.StartUntilScreen("loginCanvas");
        run.SignUpToMainMenu("ann", "Secret#123");

        // Console output is redirected to capture the membership message and the opened URL; the
        // finally block restores the previous writer even if a command throws.
        TextWriter previous = Console.Out;
        var console = new StringWriter();
        Console.SetOut(console);
        try
        {
            // To the browser and back: regaining the focus polls the membership.
            run.Commands("press StripeCheckoutMGR.StartCheckout gold", "sleep 0.5", "focus off", "focus on");
            // Polls for at most 60 × 0.5 s = 30 s until the membership message appears.
            for (int i = 0; i < 60 && !console.ToString().Contains("Membership loaded."); i++)
            {
                run.Commands("sleep 0.5");
            }
        }
        finally
        {
            Console.SetOut(previous);
        }

        Assert.Contains("Membership loaded. Tier: Free, Vanguard: None, Custom Displays: False, Max Query Results: 20", console.ToString());
        string url = Regex.Match(console.ToString(), @"OpenURL: (https://checkout\.stripe\.com/c/pay/\S+)").Groups[1].Value;
        using var http = new HttpClient();
        Assert.Contains("Payment can't be taken here", http.GetStringAsync(HostMap.Apply(url)).Result);
        // The run's only player file is ann's, and its tier is still Free after checkout.
        string player = Directory.GetFiles(Path.Combine(run.Root, "backend", "Players")).Single();
        Assert.Equal("Free", JsonDocument.Parse(File.ReadAllText(player)).RootElement.GetProperty("Tier").GetString());
        // Because ann is still Free, the Gold badge can be viewed but offers no set button.
        string gold = run.Commands("set SettingsSwitcher.settingsOptions Badges", "wait badgesCanvas", "sleep 0.2",
            "press BadgesCanvas.OpenWithBadge Gold", "show");
        Assert.Contains("text badgeTitleDisplay: \"Gold\"", gold);
        Assert.DoesNotContain("button setBadge", gold);
    }

    [Fact]
    public void TheSignatureCardIsRefusedForAFreeAccountAndStoredForAVanguardTheTestSet()
    {
        const string MeadowSentryOracle = "77757e52-5825-5789-8e92-38855820e1ca";
        using var run = new DashboardRun();
        run.Prepare(arenaIntegration: false);
        string cards = run.FixCardOfTheDay(MeadowSentry);
        run.StartUntilScreen("loginCanvas");
        run.SignUpToMainMenu("ann", "Secret#123");

        // Free: the card selected in the catalog offers no signature button, and pressing it does nothing.
        run.ShowWhen("image cardDisplay: " + MeadowSentry);
        run.Commands("press CardOfTheDay.OpenCatalogPressed", "wait dataCanvas");
        string free = run.ShowWhen("selected-card-name: \"Meadow Sentry\"");
        Assert.DoesNotContain("signature", free);
        // On a Free account, pressing the signature button shows no notification and stores
        // nothing.
        Assert.DoesNotContain("notificationDisplay", run.Commands("press DataHeader.SignatureButtonPressed", "sleep 0.5", "show"));
        Assert.False(File.Exists(Path.Combine(cards, "Signatures.json")));

        // The test's own call makes ann a Vanguard; the Dashboard, started again, continues the session.
        using var http = new HttpClient();
        // The host map holds "*=" followed by the backend URL; slicing from index 2 leaves only
        // that URL for the direct API call at 630.
        string backend = Environment.GetEnvironmentVariable(HostMap.Variable)[2..];
        run.SetTier("ann", "Vanguard");
        // The Vanguard tier is only read at sign-in, so the scene is loaded again and the stored
        // session continued.
        run.StartUntilScreen("loginCanvas");
        run.Commands("press LoginCanvas.ContinuePressed", "wait mainMenuCanvas");
        run.ShowWhen("image cardDisplay: " + MeadowSentry);
        run.Commands("press CardOfTheDay.OpenCatalogPressed", "wait dataCanvas");
        run.ShowWhen("button signatureMissingBTN");
        run.Commands("press DataHeader.SignatureButtonPressed");
        string stored = run.ShowWhen("is now your Vanguard Signature Card");
        Assert.Contains("text notificationDisplay: \"Meadow Sentry is now your Vanguard Signature Card!\"", stored);
        Assert.Contains(MeadowSentry, File.ReadAllText(Path.Combine(cards, "Signatures.json")));
        // The community info is looked up by oracle ID and now names ann as the signature holder.
        Assert.Contains("\"signatureHolder\":\"ann\"", http.GetStringAsync(backend + "/api/getCardCommunityInfo.php?oracleId=" + MeadowSentryOracle).Result);
    }

    /// <summary>
    /// COUNT over a column counts only non-null values, so this sums the ratings actually given:
    /// Mechanics and Favorite per oracle card, plus Design per printing.
    /// </summary>
    private static int StoredRatingCount(DashboardRun run) => DashboardRun.Read<int>(run.UserDatabase,
        "SELECT (SELECT COUNT(MechanicsRating) + COUNT(FavoriteRating) FROM OracleRatings) + (SELECT COUNT(DesignRating) FROM VersionRatings)").Single();

}
