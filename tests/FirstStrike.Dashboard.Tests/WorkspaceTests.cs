/*
 * Tests the data workspace: its three sections and their widgets, tables filled from the
 * analyzer's database, table settings that requery and persist, adding and deleting widgets, a
 * match appended to the game log appearing live, and custom displays gated by account tier.
 * SignedIn sets up each run. It appends Session to the game log, starts, waits for the analyzer's
 * two matches when the integration is on, then signs up, and the test owns the returned run.
 * Workspace and Index read the JSON files the dashboard saves under the settings folder. Rows and
 * Normalized reduce the "show" text so the assertions can compare it line by line.
 */
using System.Text.Json.Nodes;
using SQLite;
using UnityEngine.StandIn;

[Collection("Dashboard")]
public class WorkspaceTests
{
    /// <summary>
    /// A deck summary used twice in Session: once in the inventory and once as the deck chosen for
    /// the event.
    /// </summary>
    private const string Deck =
        "{\"DeckId\":\"deck-1\",\"Name\":\"Mono Red\",\"Attributes\":[{\"name\":\"Format\",\"value\":\"Standard\"}],\"DeckTileId\":87001,\"IsNetDeck\":false}";

    /// <summary>
    /// The deck's cards: 4 copies of one card and 20 of another, 24 in the main deck, with no
    /// sideboard.
    /// </summary>
    private const string Cards =
        "{\"MainDeck\":[{\"cardId\":87001,\"quantity\":4},{\"cardId\":87002,\"quantity\":20}],\"Sideboard\":[],\"CommandZone\":[],\"Companions\":[]}";

    /// <summary>One session of the game's log: sign-in, a deck chosen for an event, a won match in Ladder and a lost one in Play.</summary>
    private static readonly string Session = string.Join("\n",
        "[UnityCrossThreadLogger]1/15/2025 7:00:00 PM",
        "{\"transactionId\":\"a1\",\"authenticateResponse\":{\"clientId\":\"PLAYER123\",\"sessionId\":\"s1\",\"screenName\":\"TestPlayer#12345\"}}",
        "[UnityCrossThreadLogger]<== StartHook(0001)",
        "{\"InventoryInfo\":{\"WildCardCommons\":1,\"WildCardUnCommons\":1,\"WildCardRares\":1,\"WildCardMythics\":1},\"DeckSummaries\":[" + Deck + "],\"Decks\":{\"deck-1\":" + Cards + "}}",
        "[UnityCrossThreadLogger]<== EventSetDeckV3(0002)",
        "{\"CourseId\":\"c1\",\"CourseDeckSummary\":" + Deck + ",\"CourseDeck\":" + Cards + "}",
        Match("match-0001", "Ladder", "Opponent", 1736967660000, 1),
        Match("match-0002", "Play", "Zed", 1736977660000, 2), "");

    /// <summary>A best-of-one match of PLAYER123 (team 1) with the deck, in the event, against the opponent.</summary>
    private static string Match(string id, string arenaEvent, string opponent, long start, int winningTeam)
    {
        // Both reserved players carry the same event id. The opponent's user id is "OPP-" followed
        // by the name.
        string room = "\"gameRoomConfig\":{\"reservedPlayers\":[{\"userId\":\"PLAYER123\",\"playerName\":\"TestPlayer\",\"eventId\":\"" + arenaEvent
            + "\"},{\"userId\":\"OPP-" + opponent + "\",\"playerName\":\"" + opponent + "\",\"eventId\":\"" + arenaEvent + "\"}]}";
        // One game result and one match result, both won by winningTeam. Team 1 is the player, so
        // 1 gives a win and 2 a loss, as for match-0002 in Session.
        string result = "{\"scope\":\"MatchScope_Game\",\"result\":\"ResultType_WinLoss\",\"winningTeamId\":" + winningTeam + ",\"reason\":\"ResultReason_Game\"},"
            + "{\"scope\":\"MatchScope_Match\",\"result\":\"ResultType_WinLoss\",\"winningTeamId\":" + winningTeam + ",\"reason\":\"ResultReason_Game\"}";
        // Four log blocks: the room entering play at start, the deck sent with the game's start,
        // and the room completing at start + 600000, which is ten minutes later in milliseconds.
        return string.Join("\n",
            "[UnityCrossThreadLogger] Match to PLAYER123: MatchGameRoomStateChangedEvent",
            "{\"timestamp\":\"" + start + "\",\"matchGameRoomStateChangedEvent\":{\"gameRoomInfo\":{" + room + ",\"stateType\":\"MatchGameRoomStateType_Playing\"}}}",
            "[UnityCrossThreadLogger] Match to PLAYER123: GreToClientEvent",
            "{\"greToClientEvent\":{\"greToClientMessages\":[{\"connectResp\":{\"deckMessage\":{\"deckCards\":["
                + string.Join(",", Enumerable.Repeat(87001, 4).Concat(Enumerable.Repeat(87002, 20)))
                + "],\"sideboardCards\":[]}}},{\"gameStateMessage\":{\"gameInfo\":{\"matchID\":\"" + id + "\",\"gameNumber\":1,\"stage\":\"GameStage_Start\"}}}]}}",
            "[UnityCrossThreadLogger] Match to PLAYER123: MatchGameRoomStateChangedEvent",
            "{\"timestamp\":\"" + (start + 600000) + "\",\"matchGameRoomStateChangedEvent\":{\"gameRoomInfo\":{" + room
                + ",\"stateType\":\"MatchGameRoomStateType_MatchCompleted\",\"finalMatchResult\":{\"matchId\":\"" + id
                + "\",\"matchCompletedReason\":\"MatchCompletedReasonType_Success\",\"resultList\":[" + result + "]}}}}");
    }

    [Fact]
    public void EachSectionOpensWithItsTemplatesWidgetsAndTheDisplayDropdownSwitches()
    {
        using var run = SignedIn(arenaIntegration: false);

        // The shows in order: Match History, Collections after the dropdown switch, Tools and
        // Resources, then Collections opened from the main menu.
        string output = run.Commands("press DataStateMGR.OpenHistoricalData", "wait dataCanvas", "show",
            "set WorkspaceMGR.displayDropdown Collections", "show", "press DataHeader.BackButtonPressed", "wait mainMenuCanvas",
            "press DataStateMGR.OpenToolsAndResources", "wait dataCanvas", "sleep 0.5", "show",
            "press DataHeader.BackButtonPressed", "wait mainMenuCanvas", "press DataStateMGR.OpenCollections", "wait dataCanvas", "show");

        string[] shows = output.Split("> show");
        Assert.Contains("dropdown displayDropdown: 0 \"Match History\" of [Match History, Collections, Card Catalog]", shows[1]);
        Assert.Contains("Label Date: \"Match Date\"", shows[1]);
        Assert.Contains("dropdown displayDropdown: 1 \"Collections\"", shows[2]);
        Assert.Contains("VisualElement deck-widget", shows[2]);
        Assert.Contains("ok: mainMenuCanvas", output);
        foreach (string widget in new[] { "card-search-widget", "card-widget", "card-info-widget" })
        {
            Assert.Contains("VisualElement " + widget, shows[3]);
        }
        Assert.Contains("VisualElement deck-widget", shows[4]);
        // The grid placed the catalog's three widgets (4 + 3 + 5 columns) side by side in one row, centred below the top.
        JsonNode catalog = Workspace("Card Catalog");
        // Each column is where the previous widget's width ends: 0, then 0 + 4, then 4 + 3.
        Assert.Equal([0, 4, 7], catalog["Items"].AsArray().Select(i => (int)i["Layout"]["Column"]));
        int[] rows = catalog["Items"].AsArray().Select(i => (int)i["Layout"]["Row"]).Distinct().ToArray();
        // The failure message lists the rows found, to show why the check failed.
        Assert.True(rows.Length == 1 && rows[0] > 0, "rows: " + string.Join(", ", rows));
    }

    [Fact]
    public void TheMatchAndDeckTablesShowTheAnalyzersMatchesForTheProfile()
    {
        // The Arena integration stays on, so the analyzer's two matches are in the database before
        // the tables query it.
        using var run = SignedIn();

        string output = run.Commands("press DataStateMGR.OpenHistoricalData", "wait dataCanvas", "press WorkspaceMGR.AddDeckTableWidget", "show");

        string shown = output.Replace("\r", "");
        // Most recent first: the lost match in Play, then the won one in Ladder, both with the deck.
        Assert.Contains("Label: \"Play\"\n Label: \"Mono Red\"\n Label: \"Loss\"", Normalized(shown));
        Assert.Contains("Label: \"Ladder\"\n Label: \"Mono Red\"\n Label: \"Win\"", Normalized(shown));
        Assert.Contains("Label widget-header-title: \"D<size=70%>ECKS</size>\"", shown);
        // The deck row: its name and format, two games, one won, one lost, half of them won.
        Assert.Contains("Label: \"Mono Red\"\n Label: \"Standard\"\n Label: \"2\"\n Label: \"1\"\n Label: \"1\"\n Label: \"50", Normalized(shown));
    }

    [Fact]
    public void ATablesSettingsChangeRequeriesAndIsThereAfterARestart()
    {
        using var run = SignedIn();

        // The settings panel sets a record limit of 1, turns the sort direction off and reorders
        // the columns, then adds an event filter set to Play, with a show before and after the
        // filter.
        string output = run.Commands("press DataStateMGR.OpenHistoricalData", "wait dataCanvas",
            "click HistoricalDataUI widget-header-settings-button", "sleep 0.5",
            "set HistoricalDataUI .record-limit-control/.widget-settings-record-limit 1",
            "set HistoricalDataUI .widget-settings-sort-direction off", "click HistoricalDataUI \"Show Advanced Column Settings\"",
            "set HistoricalDataUI .advanced-column-settings-content \"8 0\"", "show",
            "click HistoricalDataUI \"Add Filter\"", "set HistoricalDataUI .widget-settings-filter-rows/.first-strike-dropdown \"Event Structure\"",
            "set HistoricalDataUI .widget-settings-filter-rows/.first-strike-dropdown#3 Play", "show", "click HistoricalDataUI done-button");

        string[] shows = output.Split("> show");
        // One row, the oldest first: the Ladder match; then the filter keeps only Play.
        Assert.Contains("Ladder", Rows(shows[1]));
        Assert.DoesNotContain("Play", Rows(shows[1]));
        // The result column, dragged to the front, comes first.
        Assert.Contains("VisualElement column-header-row\n Label Result: \"Match Result\"\n Label Date:", Normalized(shows[1].Replace("\r", "")));
        // The filter's values are the events in the database.
        Assert.Contains("FirstStrikeDropdownField = \"Play\" of [All Values, Ladder, Play]", shows[2]);
        Assert.Contains("Play", Rows(shows[2]));
        Assert.DoesNotContain("Ladder", Rows(shows[2]));
        // The saved workspace file holds the same limit and filter that the panel set.
        JsonNode definition = Workspace("Match History")["Items"][0]["Settings"]["Definition"];
        Assert.Equal(1, (int)definition["RecordLimit"]);
        Assert.Equal("Play", (string)definition["Filters"][0]["Value"]);

        // Restarting within the run keeps the account and its workspace files, so the settings
        // must come back from disk.
        run.StartUntilScreen("loginCanvas");
        output = run.Commands("press LoginCanvas.ContinuePressed", "wait mainMenuCanvas", "press DataStateMGR.OpenHistoricalData", "wait dataCanvas",
            "click HistoricalDataUI widget-header-settings-button", "sleep 0.5", "show");

        Assert.Contains("Play", Rows(output));
        Assert.DoesNotContain("Ladder", Rows(output));
        // The record-limit slider shows the saved value of 1.
        Assert.Contains("SliderInt = 1", output);
        Assert.Contains("column-header-row\n Label Result:", Normalized(output.Replace("\r", "")));
    }

    [Fact]
    public void WidgetsAreAddedAndOneIsDeletedThroughItsSettingsPanel()
    {
        using var run = SignedIn(arenaIntegration: false);

        // Deleting the section's only widget leaves the empty workspace. Its button and six add
        // commands then fill it again.
        string output = run.Commands("press DataStateMGR.OpenHistoricalData", "wait dataCanvas",
            "click HistoricalDataUI widget-header-settings-button", "sleep 0.5", "click HistoricalDataUI delete-button",
            "click HistoricalDataUI confirm-delete-button", "show", "click HistoricalDataUI .empty-workspace-button",
            "press WorkspaceMGR.AddMatchListWidget", "press WorkspaceMGR.AddDeckTableWidget", "press WorkspaceMGR.AddCardWidget",
            "press WorkspaceMGR.AddCardSearchWidget", "press WorkspaceMGR.AddCardInfoWidget", "press WorkspaceMGR.AddMultiCardViewerWidget",
            "sleep 0.5", "show");

        string[] shows = output.Split("> show");
        Assert.Contains("Label: \"Add First Widget\"", shows[1]);
        Assert.DoesNotContain("widget-header-title", shows[1]);
        foreach (string widget in new[] { "card-search-widget", "card-widget", "card-info-widget", "deck-widget" })
        {
            Assert.Contains("VisualElement " + widget, shows[2]);
        }
        // The seven items follow the order of the click and the six presses, which puts the deck
        // table third among the data tables.
        Assert.Equal(["data-table", "data-table", "data-table", "card", "card-search", "card-info", "deck"],
            Workspace("Match History")["Items"].AsArray().Select(i => (string)i["ContentType"]));

        // The deck table (the third table) is deleted through its own settings panel.
        run.Commands("click HistoricalDataUI widget-header-settings-button#3", "sleep 0.5", "click HistoricalDataUI delete-button",
            "click HistoricalDataUI confirm-delete-button");

        Assert.Equal(["data-table", "data-table", "card", "card-search", "card-info", "deck"],
            Workspace("Match History")["Items"].AsArray().Select(i => (string)i["ContentType"]));
        // Show no longer prints the deck table's header, confirming the widget left the screen as
        // well as the file.
        Assert.DoesNotContain("D<size=70%>ECKS</size>", run.Commands("show"));
    }

    [Fact]
    public void AMatchAddedToTheLogAppearsInTheOpenTable()
    {
        using var run = SignedIn();
        run.Commands("press DataStateMGR.OpenHistoricalData", "wait dataCanvas");

        // The new match is won by team 1 and is more recent than both in Session.
        File.AppendAllText(run.ArenaLog, Match("match-0003", "Brawl", "Newcomer", 1736987660000, 1) + "\n");

        // The Collector copies the new block, the Analyzer adds the match and flags it, the Dashboard's poll re-queries the table.
        string output = "";
        // The loop polls every two seconds and stops as soon as a row shows "Brawl". After four
        // minutes the assertion below fails instead.
        var limit = DateTime.UtcNow.AddMinutes(4);
        while (!Rows(output).Contains("Brawl") && DateTime.UtcNow < limit)
        {
            output = run.Commands("sleep 2", "show");
        }
        Assert.Contains("Brawl", Rows(output));
    }

    [Fact]
    public void CustomDisplaysAreLockedOnTheFreeTierAndMadeAndRemovedWithGold()
    {
        using var run = SignedIn(arenaIntegration: false);

        // On the free tier, creating a display opens the gold display canvas instead.
        string output = run.Commands("press DataStateMGR.OpenHistoricalData", "wait dataCanvas", "press WorkspaceMGR.CreateDisplay",
            "wait goldDisplayCanvas");

        Assert.Contains("ok: goldDisplayCanvas", output);
        // Nothing was added to the workspace index.
        Assert.DoesNotContain("Custom Display", File.ReadAllText(Index()));

        // The new tier is applied through a restart and a fresh login.
        run.SetTier("ann", "Gold");
        run.StartUntilScreen("loginCanvas");
        output = run.Commands("press LoginCanvas.ContinuePressed", "wait mainMenuCanvas", "press DataStateMGR.OpenHistoricalData",
            "wait dataCanvas", "press WorkspaceMGR.CreateDisplay", "sleep 0.5", "show", "press WorkspaceMGR.RemoveCurrentDisplay",
            "wait dataCanvas", "show");

        string[] shows = output.Split("> show");
        // The new display is appended as the fourth entry, index 3, and opens empty.
        Assert.Contains("dropdown displayDropdown: 3 \"Custom Display 1\" of [Match History, Collections, Card Catalog, Custom Display 1]", shows[1]);
        Assert.Contains("Label: \"Add First Widget\"", shows[1]);
        Assert.Contains("of [Match History, Collections, Card Catalog]", shows[2]);
        // Removing the display also takes it out of the saved index, not only out of the dropdown.
        Assert.DoesNotContain("Custom Display", File.ReadAllText(Index()));
    }

    /// <summary>Signed up to the main menu; with the Arena integration on, once the Analyzer has read the session's matches.</summary>
    private static DashboardRun SignedIn(bool arenaIntegration = true)
    {
        var run = new DashboardRun();
        run.Prepare(arenaIntegration);
        File.AppendAllText(run.ArenaLog, Session);
        run.StartUntilScreen("loginCanvas");
        if (arenaIntegration)
        {
            string database = Path.Combine(run.DataPath, "Database", "FirstStrike.db");
            var limit = DateTime.UtcNow.AddSeconds(120);
            // The wait runs frames of the player loop, so the dashboard keeps updating between
            // checks. The limit is asserted inside the loop, which turns a timeout into a test
            // failure with a message.
            while (MatchCount(database) < 2)
            {
                Assert.True(DateTime.UtcNow < limit, "The Analyzer did not write the session's matches.");
                PlayerLoop.RunFrame();
                Thread.Sleep(10);
            }
        }
        run.SignUpToMainMenu("ann", "Secret#123");
        return run;
    }

    /// <summary>
    /// Counts the analyzer's match rows, returning 0 until the database can be queried.
    /// </summary>
    private static int MatchCount(string database)
    {
        // Until the analyzer has created the file and its Matches table, opening or querying
        // throws SQLiteException, which counts as no matches yet.
        try
        {
            using var connection = new SQLiteConnection(database, SQLiteOpenFlags.ReadOnly);
            return connection.ExecuteScalar<int>("SELECT COUNT(*) FROM Matches");
        }
        catch (SQLiteException)
        {
            return 0;
        }
    }

    /// <summary>The texts of the table rows that a show printed.</summary>
    private static string Rows(string shown) => string.Join("\n", shown.Replace("\r", "").Split('\n')
        .SkipWhile(l => !l.Contains("ScrollView content-scroll")).Where(l => l.Trim().StartsWith("Label: ")));

    /// <summary>
    /// Collapses any indent after a line break to one space, so "\n      Label" becomes "\n Label".
    /// </summary>
    private static string Normalized(string shown) => System.Text.RegularExpressions.Regex.Replace(shown, "\n *", "\n ");

    /// <summary>
    /// Single fails unless exactly one index file exists below the workspaces folder, that is, one
    /// account's workspace folder.
    /// </summary>
    private static string Index() => Directory.GetFiles(Path.Combine(SettingsStore.SettingsFolder, "Workspaces"), "WorkspaceIndex.json", SearchOption.AllDirectories).Single();

    /// <summary>The signed-in account's workspace file of that title.</summary>
    private static JsonNode Workspace(string title) => Directory.GetFiles(Path.GetDirectoryName(Index()), "*.json")
        .Where(f => !f.EndsWith("WorkspaceIndex.json")).Select(f => JsonNode.Parse(File.ReadAllText(f))).Single(w => (string)w["Title"] == title);
}
