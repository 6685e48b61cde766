/*
 * Checks the MTGAAnalyzer program and its LogScanner on an archived game log by querying the
 * SQLite database they write. Each test gets a temporary home with saved settings. WriteArchive
 * places SessionLog under RawLogs, and the tests either start the analyzer and wait until
 * MatchesWritten, or call LogScanner.Scan directly. Count then checks the stored rows, and Scan's
 * result checks what a second scan adds. The xUnit collection keeps these tests from running in
 * parallel with the others in "Environment".
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

[Collection("Environment")]
public class AnalyzerTests
{
    /// <summary>
    /// The IsFavorite attribute is what the Favorite = 1 check looks for.
    /// </summary>
    private const string Summary =
        "{\"DeckId\":\"deck-1\",\"Name\":\"Mono Red\",\"Attributes\":[{\"name\":\"IsFavorite\",\"value\":\"true\"},{\"name\":\"Format\",\"value\":\"Standard\"}],\"DeckTileId\":87001,\"IsNetDeck\":false}";

    /// <summary>
    /// Three distinct cards, so each stored deck version has three DeckCards rows. The main deck
    /// holds 4 + 20 = 24 cards.
    /// </summary>
    private const string Cards =
        "{\"MainDeck\":[{\"cardId\":87001,\"quantity\":4},{\"cardId\":87002,\"quantity\":20}],\"Sideboard\":[{\"cardId\":87003,\"quantity\":2}],\"CommandZone\":[],\"Companions\":[]}";

    private const string Players =
        "\"gameRoomConfig\":{\"reservedPlayers\":[{\"userId\":\"PLAYER123\",\"playerName\":\"TestPlayer\",\"eventId\":\"Ladder\"},{\"userId\":\"OPP456\",\"playerName\":\"Opponent\",\"eventId\":\"Ladder\"}]}";

    /// <summary>
    /// One session of the game's log: sign-in, inventory with a deck, a deck chosen for an event,
    /// a best-of-three match played with it (two games recorded).
    /// </summary>
    private static readonly string SessionLog = string.Join("\n",
        "DETAILED LOGS: ENABLED",
        "[UnityCrossThreadLogger]1/15/2025 7:00:00 PM",
        "{\"transactionId\":\"a1\",\"authenticateResponse\":{\"clientId\":\"PLAYER123\",\"sessionId\":\"s1\",\"screenName\":\"TestPlayer#12345\"}}",
        "[UnityCrossThreadLogger]<== StartHook(0001)",
        "{\"InventoryInfo\":{\"WildCardCommons\":10,\"WildCardUnCommons\":8,\"WildCardRares\":3,\"WildCardMythics\":1},\"DeckSummaries\":[" + Summary + "],\"Decks\":{\"deck-1\":" + Cards + "}}",
        "[UnityCrossThreadLogger]<== EventSetDeckV3(0002)",
        "{\"CourseId\":\"c1\",\"CourseDeckSummary\":" + Summary + ",\"CourseDeck\":" + Cards + "}",
        "[UnityCrossThreadLogger] Match to PLAYER123: MatchGameRoomStateChangedEvent",
        "{\"timestamp\":\"1736967660000\",\"matchGameRoomStateChangedEvent\":{\"gameRoomInfo\":{" + Players + ",\"stateType\":\"MatchGameRoomStateType_Playing\"}}}",
        "[UnityCrossThreadLogger] Match to PLAYER123: GreToClientEvent",
        "{\"greToClientEvent\":{\"greToClientMessages\":[{\"connectResp\":{\"deckMessage\":{\"deckCards\":["
            + string.Join(",", Enumerable.Repeat(87001, 4).Concat(Enumerable.Repeat(87002, 20)))
            + "],\"sideboardCards\":[87003,87003]}}},{\"gameStateMessage\":{\"gameInfo\":{\"matchID\":\"match-0001\",\"gameNumber\":1,\"stage\":\"GameStage_Start\"}}}]}}",
        "[UnityCrossThreadLogger] Match to PLAYER123: MatchGameRoomStateChangedEvent",
        "{\"timestamp\":\"1736968800000\",\"matchGameRoomStateChangedEvent\":{\"gameRoomInfo\":{" + Players + ",\"stateType\":\"MatchGameRoomStateType_MatchCompleted\",\"finalMatchResult\":{\"matchId\":\"match-0001\",\"matchCompletedReason\":\"MatchCompletedReasonType_Success\",\"resultList\":["
            + "{\"scope\":\"MatchScope_Game\",\"result\":\"ResultType_WinLoss\",\"winningTeamId\":1,\"reason\":\"ResultReason_Game\"},"
            + "{\"scope\":\"MatchScope_Game\",\"result\":\"ResultType_WinLoss\",\"winningTeamId\":1,\"reason\":\"ResultReason_Concede\"},"
            + "{\"scope\":\"MatchScope_Match\",\"result\":\"ResultType_WinLoss\",\"winningTeamId\":1,\"reason\":\"ResultReason_Game\"}]}}}}",
        "");

    private static string DatabasePath(string dataPath) => Path.Combine(dataPath, "Database", "FirstStrike.db");

    private static long Count(string dataPath, string sql)
    {
        // With pooling off, disposing of the connection closes the database file instead of
        // keeping its handle in a pool.
        using var connection = new SqliteConnection("Data Source=" + DatabasePath(dataPath) + ";Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return Convert.ToInt64(command.ExecuteScalar());
    }

    /// <summary>
    /// True once the match's two game rows exist. While the tables are not created yet, the query
    /// throws and the result is false.
    /// </summary>
    private static bool MatchesWritten(string dataPath)
    {
        try
        {
            return File.Exists(DatabasePath(dataPath)) && Count(dataPath, "SELECT COUNT(*) FROM Matches") == 2;
        }
        catch (SqliteException)
        {
            return false;
        }
    }

    private static void WriteArchive(string dataPath)
    {
        Directory.CreateDirectory(Path.Combine(dataPath, "RawLogs"));
        File.WriteAllText(Path.Combine(dataPath, "RawLogs", "2025-01-15_Player.log"), SessionLog);
    }

    [Fact]
    public void ArchivedLogFillsTheDatabaseOnceAndFlagsTheChanges()
    {
        using var home = new TempHome();
        home.WriteSettings();
        WriteArchive(home.DataPath);

        // The analyzer process lives only inside this block; the queries below run after it has
        // been disposed.
        using (var analyzer = home.Start("MTGAAnalyzer"))
        {
            Wait.Until(() => MatchesWritten(home.DataPath), "match rows");
        }

        var data = home.DataPath;
        Assert.Equal(1, Count(data, "SELECT COUNT(*) FROM Accounts WHERE PlayerId = 'PLAYER123' AND PlayerName = 'TestPlayer#12345' AND WildCardRares = 3"));
        // Version 0 comes from the inventory's deck and version 1 from the deck chosen for the
        // event, which gives two Decks rows.
        Assert.Equal(1, Count(data, "SELECT COUNT(*) FROM Decks WHERE DeckId = 'deck-1' AND Version = 0 AND Name = 'Mono Red' AND Format = 'Standard' AND Favorite = 1 AND DeckTileId = 87001"));
        Assert.Equal(1, Count(data, "SELECT COUNT(*) FROM Decks WHERE DeckId = 'deck-1' AND Version = 1"));
        Assert.Equal(3, Count(data, "SELECT COUNT(*) FROM DeckCards WHERE Version = 0"));
        Assert.Equal(3, Count(data, "SELECT COUNT(*) FROM DeckCards WHERE Version = 1"));
        Assert.Equal(24, Count(data, "SELECT SUM(Quantity) FROM DeckCards WHERE Version = 1 AND Section = 'MainDeck'"));
        // Both game rows point to the deck version chosen for the event.
        Assert.Equal(2, Count(data, "SELECT COUNT(*) FROM Matches WHERE MatchId = 'match-0001' AND DeckId = 'deck-1' AND DeckVersion = 1 AND ArenaEvent = 'Ladder' AND MatchWinningTeamId = '1' AND Player2Name = 'Opponent'"));
        Assert.Equal(1, Count(data, "SELECT COUNT(*) FROM Matches WHERE GameNumber = '2' AND ResultReason = 'ResultReason_Concede'"));

        // Each table the scan changed sets its flag in the state file.
        var flags = JsonDocument.Parse(File.ReadAllText(Path.Combine(data, "Database", "DatabaseState.json"))).RootElement;
        foreach (var flag in new[] { "AccountsUpdated", "DecksUpdated", "DeckCardsUpdated", "MatchesUpdated" })
        {
            Assert.True(flags.GetProperty(flag).GetBoolean(), flag);
        }

        // A second scan, as after a restart, resumes from the saved checkpoints and adds nothing.
        using var environment = new LocalAppData(home);
        // The scan is called directly, not through the program.
        var result = new LogScanner(new AppSettings { DataPath = data }).Scan();
        Assert.Equal(0, result.MatchRecordsAddedCount);
        Assert.Equal(2, Count(data, "SELECT COUNT(*) FROM Matches"));
        Assert.Equal(2, Count(data, "SELECT COUNT(*) FROM Decks"));
    }

    [Fact]
    public void AnUnreadableBlockIsSkippedAndTheLastBlockWaitsForItsPayload()
    {
        using var home = new TempHome();
        home.WriteSettings();
        using var environment = new LocalAppData(home);
        string archive = Path.Combine(home.DataPath, "RawLogs", "2025-01-15_Player.log");
        Directory.CreateDirectory(Path.GetDirectoryName(archive)!);
        // A block whose text holds an unmatched brace comes first; the file, written today as by a
        // game still running, ends on the header of the match's last block.
        string[] lines = SessionLog.Split('\n');
        string[] unreadable = ["[UnityCrossThreadLogger]<== Note(0003)", "{\"text\":\"{\"}"];
        int lastPayload = lines.Length - 2;
        File.WriteAllText(archive, string.Join("\n", lines[..1].Concat(unreadable).Concat(lines[1..lastPayload])) + "\n");
        var scanner = new LogScanner(new AppSettings { DataPath = home.DataPath });
        // Without the completed payload, the match is not recorded.
        Assert.Equal(0, scanner.Scan().MatchRecordsAddedCount);

        File.AppendAllText(archive, lines[lastPayload] + "\n");

        // The same scanner, scanning again after the payload arrives, records both game rows.
        Assert.Equal(2, scanner.Scan().MatchRecordsAddedCount);
    }

    [Fact]
    public void TestDataPathMustNotBeTheProductionDataPath()
    {
        using var home = new TempHome();
        home.WriteSettings();
        WriteArchive(home.DataPath);

        // The test data path given is the production data path.
        using var analyzer = home.Start("MTGAAnalyzer", "--test-data-path", home.DataPath);

        // WaitForExit(90_000) returns true only if the program ended within 90 seconds.
        Assert.True(analyzer.Process.WaitForExit(90_000));
        // Only the wait without a limit waits for the redirected output to be read to its end.
        analyzer.Process.WaitForExit();
        Assert.Contains("Test DataPath cannot match the production DataPath", analyzer.Output);
        // The refusal happens before any database is created.
        Assert.False(File.Exists(DatabasePath(home.DataPath)));
    }

    [Fact]
    public void TestDataPathIsUsedInsteadOfTheProductionOne()
    {
        using var home = new TempHome();
        home.WriteSettings();
        var testData = Path.Combine(home.Root, "testdata");
        WriteArchive(testData);
        Directory.CreateDirectory(Path.Combine(testData, "Database"));
        // An empty file is placed as the test database before the start. The wait below shows the
        // analyzer writing its matches into it.
        File.WriteAllBytes(DatabasePath(testData), []);

        using (var analyzer = home.Start("MTGAAnalyzer", "--test-data-path", testData))
        {
            Wait.Until(() => MatchesWritten(testData), "match rows in the test data");
        }

        // The production data path is left without a database.
        Assert.False(File.Exists(DatabasePath(home.DataPath)));
    }
}
