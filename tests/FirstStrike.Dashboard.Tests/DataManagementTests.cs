/*
 * Exercises the data management screen: creating, editing and archiving historical entries, and
 * managing historical sources. PlayerLog is a game log describing one signed-in session that plays
 * one game with deck "deck-1". When a test asks for a played deck, SignUp writes this log, turns
 * Arena integration on, and holds setup back until the Analyzer reports a version of that deck.
 * Only then can the entry form offer that deck and its version. Results are checked against the
 * printed screen and against the HistoricalDataEntries and HistoricalDataSources tables, which
 * Query reads read-only.
 */
using SQLite;
using UnityEngine.StandIn;

/// <summary>The data management screen (DataManagementUI), opened from the settings picker, through the start's commands.</summary>
[Collection("Dashboard")]
public class DataManagementTests
{
    /// <summary>
    /// The same deck summary is used in both the StartHook inventory and the EventSetDeckV3 course,
    /// so both log entries refer to deck "deck-1".
    /// </summary>
    private const string Deck = "{\"DeckId\":\"deck-1\",\"Name\":\"Mono Red\",\"Attributes\":[{\"name\":\"Format\",\"value\":\"Standard\"}],\"DeckTileId\":87001,\"IsNetDeck\":false}";
    private const string Cards = "{\"MainDeck\":[{\"cardId\":87001,\"quantity\":4}],\"Sideboard\":[],\"CommandZone\":[],\"Companions\":[]}";
    /// <summary>
    /// This is a bare property with no surrounding braces; it is spliced into both gameRoomInfo
    /// objects below so the playing and completed events name the same two players.
    /// </summary>
    private const string Players = "\"gameRoomConfig\":{\"reservedPlayers\":[{\"userId\":\"PLAYER123\",\"playerName\":\"TestPlayer\",\"eventId\":\"Ladder\"},{\"userId\":\"OPP456\",\"playerName\":\"Opponent\",\"eventId\":\"Ladder\"}]}";

    /// <summary>The game's log of one session: the account signs in and plays one game with the deck "Mono Red" (its played version 1).</summary>
    private static readonly string PlayerLog = string.Join("\n",
        "DETAILED LOGS: ENABLED",
        "[UnityCrossThreadLogger]1/15/2025 7:00:00 PM",
        "{\"transactionId\":\"a1\",\"authenticateResponse\":{\"clientId\":\"PLAYER123\",\"sessionId\":\"s1\",\"screenName\":\"TestPlayer#12345\"}}",
        "[UnityCrossThreadLogger]<== StartHook(0001)",
        "{\"InventoryInfo\":{\"WildCardCommons\":10},\"DeckSummaries\":[" + Deck + "],\"Decks\":{\"deck-1\":" + Cards + "}}",
        "[UnityCrossThreadLogger]<== EventSetDeckV3(0002)",
        "{\"CourseId\":\"c1\",\"CourseDeckSummary\":" + Deck + ",\"CourseDeck\":" + Cards + "}",
        "[UnityCrossThreadLogger] Match to PLAYER123: MatchGameRoomStateChangedEvent",
        "{\"timestamp\":\"1736967660000\",\"matchGameRoomStateChangedEvent\":{\"gameRoomInfo\":{" + Players + ",\"stateType\":\"MatchGameRoomStateType_Playing\"}}}",
        "[UnityCrossThreadLogger] Match to PLAYER123: GreToClientEvent",
        "{\"greToClientEvent\":{\"greToClientMessages\":[{\"connectResp\":{\"deckMessage\":{\"deckCards\":[87001,87001,87001,87001],\"sideboardCards\":[]}}},{\"gameStateMessage\":{\"gameInfo\":{\"matchID\":\"match-0001\",\"gameNumber\":1,\"stage\":\"GameStage_Start\"}}}]}}",
        "[UnityCrossThreadLogger] Match to PLAYER123: MatchGameRoomStateChangedEvent",
        "{\"timestamp\":\"1736968800000\",\"matchGameRoomStateChangedEvent\":{\"gameRoomInfo\":{" + Players + ",\"stateType\":\"MatchGameRoomStateType_MatchCompleted\",\"finalMatchResult\":{\"matchId\":\"match-0001\",\"matchCompletedReason\":\"MatchCompletedReasonType_Success\",\"resultList\":["
            + "{\"scope\":\"MatchScope_Game\",\"result\":\"ResultType_WinLoss\",\"winningTeamId\":1,\"reason\":\"ResultReason_Game\"},"
            + "{\"scope\":\"MatchScope_Match\",\"result\":\"ResultType_WinLoss\",\"winningTeamId\":1,\"reason\":\"ResultReason_Game\"}]}}}}",
        "");

    /// <summary>Signs up and opens the screen from the settings picker.</summary>
    private static DashboardRun Open(string username, bool playedDeck = false)
    {
        // The screen can only be opened from the main menu, so sign-up has to finish before the
        // settings picker is used.
        DashboardRun run = SignUp(username, playedDeck);
        OpenScreen(run);
        return run;
    }

    /// <summary>
    /// With a played deck, the game's log holds it and setup starts once the Analyzer has it in its database;
    /// without, the start runs no helpers.
    /// </summary>
    private static DashboardRun SignUp(string username, bool playedDeck = false)
    {
        var run = new DashboardRun();
        // Arena integration follows playedDeck, so a start without a played deck runs no helpers
        // and the Analyzer never reads the log.
        run.Prepare(arenaIntegration: playedDeck);
        // The session log replaces the one-line log written by Prepare; it is written before the
        // start, so the Analyzer sees it from the beginning.
        File.WriteAllText(run.ArenaLog, PlayerLog);
        run.StartUntilScreen("loginCanvas");
        var limit = DateTime.UtcNow.AddSeconds(90);
        // When playedDeck is false, the loop is skipped at once; otherwise frames run until the
        // query returns at least one version of deck-1 for PLAYER123, or the 90 s limit fails the
        // test.
        while (playedDeck && !(run.Scene.Scripts.databaseQueryMGR.TryQueryPlayedDeckVersions("deck-1", ["PLAYER123"], out var versions) && versions.Count > 0))
        {
            Assert.True(DateTime.UtcNow < limit, "The Analyzer did not record the played deck.");
            PlayerLoop.RunFrame();
            Thread.Sleep(10);
        }
        // Sign-up comes only after the deck is recorded, because the entry form builds its deck
        // and version choices from the Analyzer's data.
        run.SignUpToMainMenu(username, "secret-1");
        return run;
    }

    /// <summary>
    /// The switcher option is chosen by its display name, and the "ok:" line from the wait confirms
    /// the canvas became active.
    /// </summary>
    private static void OpenScreen(DashboardRun run) =>
        Assert.Contains("ok: dataManagementCanvas", run.Commands("set SettingsSwitcher.settingsOptions \"Data Management\"", "wait dataManagementCanvas"));


    /// <summary>
    /// sqlite-net maps each row onto a new T by column name, which is why T needs a parameterless
    /// constructor.
    /// </summary>
    private static List<T> Query<T>(DashboardRun run, string sql) where T : new()
    {
        // The database is opened read-only, so checking results cannot change the Dashboard's own
        // data.
        using var connection = new SQLiteConnection(run.UserDatabase, SQLiteOpenFlags.ReadOnly);
        return connection.Query<T>(sql);
    }

    [Fact]
    public void AnEntryWithAPlayedDeckVersionIsAddedEditedArchivedAndListedWithShowArchived()
    {
        using var run = Open("dm-entry", playedDeck: true);

        // The deck and version labels are built from the Analyzer's record of deck-1, so this test
        // needs the played deck to pick them.
        string added = run.Commands("click DataManagementUI add-entry-button",
            "set DataManagementUI entry-deck-dropdown \"Mono Red (Arena Deck)\"", "set DataManagementUI entry-deck-version-dropdown \"Version 1\"",
            "set DataManagementUI entry-format-field Standard", "set DataManagementUI entry-date-field 2025-01-15",
            "set DataManagementUI entry-games-played-field 3", "click DataManagementUI save-entry-button", "show");
        Assert.Contains("\"2025-01-15  |  Standard\"", added);
        // No match count was entered, so the list shows "Matches: ?" next to the three games
        // played.
        Assert.Contains("\"General History  |  Games: 3  |  Matches: ?\"", added);

        // The edit and the archive both act on the list's single entry; "show" is printed twice,
        // once before and once after the archived toggle is turned on.
        string edited = run.Commands("click DataManagementUI records-list/Edit", "set DataManagementUI entry-games-played-field 5",
            "click DataManagementUI save-entry-button", "click DataManagementUI records-list/Archive", "show",
            "set DataManagementUI show-archived-toggle on", "show");
        // Splitting on the echoed "> show" gives three pieces: index 0 is everything before the
        // first show, index 1 is the first show with archived entries hidden, and index 2 is the
        // show after the toggle.
        string[] shows = edited.Split("> show");
        Assert.DoesNotContain("Games: 5", shows[1]);
        Assert.Contains("\"General History  |  Games: 5  |  Matches: ?\"", shows[2]);
        Assert.Contains("\"Archived entry\"", shows[2]);

        var entry = Assert.Single(Query<HistoricalDataEntryRecord>(run, "SELECT * FROM HistoricalDataEntries"));
        // One row holds the whole history: deck-1 at version 1, games raised from 3 to 5, and the
        // Archived status.
        Assert.Equal(("deck-1", 1, 5, "Archived"), (entry.ArenaDeckID, entry.ArenaDeckVersion, entry.GamesPlayed, entry.Status));
    }

    [Fact]
    public void ADateInAnotherFormIsRefused()
    {
        using var run = Open("dm-date");

        // The date uses day/month/year instead of the yyyy-MM-dd form that is accepted at 401.
        string output = run.Commands("click DataManagementUI add-entry-button", "set DataManagementUI entry-date-field 15/01/2025",
            "set DataManagementUI entry-games-played-field 3", "click DataManagementUI save-entry-button", "show");

        Assert.Contains("\"Unable to create historical entry: historical dates are invalid or contradictory.\"", output);
        // A refused date writes no row.
        Assert.Empty(Query<HistoricalDataEntryRecord>(run, "SELECT * FROM HistoricalDataEntries"));
    }

    [Fact]
    public void AnotherSourceIsRefusedOnTheFreeTier()
    {
        using var run = Open("dm-free");

        // The source list is printed before the create button is clicked, so both the default
        // source and the disabled button appear in the output.
        string output = run.Commands("click DataManagementUI manage-sources-button", "show", "click DataManagementUI create-source-button");

        Assert.Contains("Label: \"General History\"", output);
        Assert.Contains("Button create-source-button: \"Create Source\" (disabled)", output);
        Assert.Contains("\"Gold membership is required to create additional sources. Your default source remains available.\"", output);
        // The command runner itself reports the click as failed, because the button is disabled.
        Assert.Contains("failed: create-source-button is disabled", output);
        // Only the default source exists after the refused create.
        Assert.Single(Query<HistoricalDataSourceRecord>(run, "SELECT * FROM HistoricalDataSources"));
    }

    [Fact]
    public void WithGoldSetByTheTestAnotherSourceIsCreatedRenamedAndArchived()
    {
        // SetTier changes the tier in the backend only; the running Dashboard keeps the membership
        // it read when ann signed in.
        using var run = SignUp("dm-gold");
        run.SetTier("dm-gold", "Gold");
        // Membership is read at sign-in: a second start continues the session.
        run.StartUntilScreen("loginCanvas");
        // Continue resumes the stored session instead of signing in again, and that is when the
        // Gold tier is read.
        run.Commands("press LoginCanvas.ContinuePressed", "wait mainMenuCanvas");
        OpenScreen(run);

        // The new source is named Tournaments, renamed to Paper Events, then archived; the final
        // show prints the list after all three changes.
        string output = run.Commands("click DataManagementUI manage-sources-button", "click DataManagementUI create-source-button",
            "set DataManagementUI source-name-field Tournaments", "click DataManagementUI save-source-button",
            "click DataManagementUI historical-sources-list/Rename#2", "set DataManagementUI source-name-field \"Paper Events\"",
            "click DataManagementUI save-source-button", "click DataManagementUI historical-sources-list/Archive", "show");

        Assert.Contains("\"Additional source  |  Archived  |  Included in current profile\"", output);
        // Sorting by IsDefault descending puts the default source first, so the expected pairs
        // have a fixed order.
        var sources = Query<HistoricalDataSourceRecord>(run, "SELECT * FROM HistoricalDataSources ORDER BY IsDefault DESC");
        Assert.Equal([("General History", "Active"), ("Paper Events", "Archived")], sources.Select(s => (s.SourceName, s.Status)));
    }
}
