/*
 * Sets up the SQLite schema for matches, decks, deck cards and accounts. The constructor turns the
 * given path into a connection string and queues one CREATE TABLE IF NOT EXISTS statement per
 * table. Initialize must then be called to open a connection and run the queued statements in list
 * order. Because each statement uses IF NOT EXISTS, running Initialize against a database that
 * already has these tables leaves them and their rows as they are, and a table with different
 * columns is not altered.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;

namespace MTGAAnalyzer.Database;

public class DatabaseManager
{
    private readonly string connectionString;

    /// <summary>
    /// Filled by the Add...Table methods in the constructor and read only by Initialize, which runs
    /// the statements in this order.
    /// </summary>
    List<string> tables;

    public DatabaseManager(string databasePath)
    {
        connectionString =
            $"Data Source={databasePath}";

        tables = new List<string>();

        AddMatchTable();
        AddDeckTable();
        AddDeckCardsTable();
        AddAccountsTable();
    }

    // =====================================================
    // CREATE TABLES
    // =====================================================

    public void Initialize()
    {
        // The using declaration closes the connection when Initialize returns or throws; a failing
        // statement stops the ones after it from running.
        using var connection =
            new SqliteConnection(connectionString);

        connection.Open();

        foreach (string table in tables)
        {
            var createTableCommand = connection.CreateCommand();

            createTableCommand.CommandText = table;

            createTableCommand.ExecuteNonQuery();
        }
    }

    // =====================================================
    // CREATE TABLE DEFINITIONS
    // =====================================================

    private void AddMatchTable()
    {
        // Matches has no primary key, so nothing here rejects a second row with the same MatchId
        // and GameNumber; StartTime is the only required column.
        tables.Add(@"CREATE TABLE IF NOT EXISTS Matches
(
    MatchId TEXT,
    GameNumber TEXT,

    StartTime TEXT NOT NULL,
    EndTime TEXT,

    ArenaEvent TEXT,
    
    DeckId TEXT,
    DeckVersion INTEGER,

    Player1Name TEXT,
    Player2Name TEXT,
    Player1Id TEXT,
    Player2Id TEXT,
    WinningTeamId TEXT,

    ResultType TEXT,
    ResultReason TEXT,

    MatchWinningTeamId TEXT,
    MatchResultType TEXT,
    MatchResultReason TEXT,
    MatchCompletedReason TEXT
);");
    }

    private void AddDeckTable()
    {
        // Keyed by DeckId plus Version, so each version of a deck is its own row.
        tables.Add(@"CREATE TABLE IF NOT EXISTS Decks
(
    DeckId TEXT NOT NULL,
    Version INTEGER NOT NULL,

    Name TEXT,
    Format TEXT,
    Favorite INTEGER,
    DeckTileId INTEGER,
    IsNetDeck INTEGER,

    PRIMARY KEY (DeckId, Version)
);");
    }

    private void AddDeckCardsTable()
    {
        // One row per card per section of a deck version; the same card in two sections gives two
        // rows.
        tables.Add(@"CREATE TABLE IF NOT EXISTS DeckCards
(
    DeckId TEXT NOT NULL,
    Version INTEGER NOT NULL,

    Section TEXT NOT NULL,

    CardId INTEGER NOT NULL,
    Quantity INTEGER NOT NULL,

    PRIMARY KEY
    (
        DeckId,
        Version,
        Section,
        CardId
    )
);");
    }

    private void AddAccountsTable()
    {
        tables.Add(@"CREATE TABLE IF NOT EXISTS Accounts
(
    PlayerId TEXT NOT NULL,
    PlayerName TEXT,

    WildCardCommons INTEGER,
    WildCardUnCommons INTEGER,
    WildCardRares INTEGER,
    WildCardMythics INTEGER,

    PRIMARY KEY (PlayerId)
);");
    }
}
