/*
 * Reads deck lists and deck cards from a SQLite file, opening a short-lived read-only connection
 * on each call. Each Try method first sets its out value to an empty result. It returns false when
 * the file is missing or a query throws, logging a warning in the second case, and returns true
 * otherwise. Rows with Version 0 are the ones read as current decks.
 * TryQueryDeckVersionsForPlayers lists only positive versions that appear in matches.
 * Player-filtered queries bind every player ID once for each IN list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using SQLite;

public class DeckContentDatabaseQuery
{
    private readonly string databasePath;

    public DeckContentDatabaseQuery(string databasePath)
    {
        this.databasePath = databasePath;
    }

    public bool TryQueryCurrentDecks(
        out List<DeckContentRecord> decks)
    {
        // Set before any early return, so callers get a list even when the method returns false.
        decks = new List<DeckContentRecord>();

        // A missing file gives false without a log entry. Only exceptions are logged.
        if (!File.Exists(databasePath))
        {
            return false;
        }

        try
        {
            using SQLiteConnection connection = new(
                databasePath,
                SQLiteOpenFlags.ReadOnly,
                false);

            // A null name sorts as an empty string. Names are compared case-insensitively, and
            // DeckId breaks ties so the order stays stable when names are equal.
            decks = connection.Query<DeckContentRecord>(@"               
                SELECT DeckId, Name AS DeckName, DeckTileId AS DeckTileID, IsNetDeck
                FROM Decks
                WHERE Version = 0
                ORDER BY COALESCE(Name, '') COLLATE NOCASE, DeckId;");
            return true;
        }
        catch (Exception exception)
        {
            Debug.LogWarning(
                "DeckContentDatabaseQuery: Unable to read current decks: " +
                exception.Message);
            return false;
        }
    }

    public bool TryQueryDecksForPlayers(
        List<string> playerIDs,
        out List<DeckContentRecord> decks)
    {
        decks = new List<DeckContentRecord>();

        // With no players nothing can match, so this counts as success with an empty list. A
        // missing file, by contrast, gives false.
        if (playerIDs == null || playerIDs.Count == 0)
        {
            return true;
        }

        if (!File.Exists(databasePath))
        {
            return false;
        }

        try
        {
            using SQLiteConnection connection = new(
                databasePath,
                SQLiteOpenFlags.ReadOnly,
                false);
            // Makes one '?' per ID, e.g. three IDs give '?, ?, ?'.
            string playerPlaceholders = string.Join(
                ", ",
                playerIDs.Select(_ => "?"));
            string commandText = $@"
            SELECT d.DeckId, d.Name AS DeckName, d.DeckTileId AS DeckTileID, d.IsNetDeck
            FROM Decks d
            WHERE d.Version = 0
                AND EXISTS
                (
                    SELECT 1 FROM Matches m
                    WHERE m.DeckId = d.DeckId
                        AND (m.Player1Id IN ({playerPlaceholders}) OR m.Player2Id IN ({playerPlaceholders}))
                )
            ORDER BY COALESCE(d.Name, '') COLLATE NOCASE, d.DeckId;";

            List<object> parameters = new();
            // The ID list is bound twice, in order, because the placeholder list appears in both
            // the Player1Id and the Player2Id IN clause. For example, IDs a, b bind as a, b, a, b.
            parameters.AddRange(playerIDs);
            parameters.AddRange(playerIDs);

            decks = connection.Query<DeckContentRecord>(
                commandText,
                parameters.ToArray());
            return true;
        }
        catch (Exception exception)
        {
            Debug.LogWarning(
                "DeckContentDatabaseQuery: Unable to query profile decks: " +
                exception.Message);
            return false;
        }
    }

    public bool TryQueryDeckVersionsForPlayers(
        string deckID,
        List<string> playerIDs,
        out List<int> versions)
    {
        versions = new List<int>();

        // A blank deck ID is invalid input and gives false, while an empty player list gives true.
        if (string.IsNullOrWhiteSpace(deckID))
        {
            return false;
        }

        if (playerIDs == null || playerIDs.Count == 0)
        {
            return true;
        }

        if (!File.Exists(databasePath))
        {
            return false;
        }

        try
        {
            using SQLiteConnection connection = new(
                databasePath,
                SQLiteOpenFlags.ReadOnly,
                false);
            string playerPlaceholders = string.Join(
                ", ",
                playerIDs.Select(_ => "?"));
            // Lists versions above zero that a match by a selected player used, in ascending
            // order. For example, stored versions 1, 2, 3 with matches only on 1 and 3 give [1,
            // 3].
            string commandText = $@"
            SELECT d.Version
            FROM Decks d
            WHERE d.DeckId = ?
                AND d.Version > 0
                AND EXISTS
                (
                    SELECT 1
                    FROM Matches m
                    WHERE m.DeckId = d.DeckId
                        AND m.DeckVersion = d.Version
                        AND (m.Player1Id IN ({playerPlaceholders}) OR m.Player2Id IN ({playerPlaceholders}))
                )
            ORDER BY d.Version ASC;";

            // The trimmed deck ID comes first because its placeholder precedes the two IN lists in
            // the statement text.
            List<object> parameters = new() { deckID.Trim() };
            parameters.AddRange(playerIDs);
            parameters.AddRange(playerIDs);

            versions = connection.QueryScalars<int>(
                commandText,
                parameters.ToArray());
            return true;
        }
        catch (Exception exception)
        {
            Debug.LogWarning(
                "DeckContentDatabaseQuery: Unable to query deck versions: " +
                exception.Message);
            return false;
        }
    }

    public bool TryQueryCurrentDeck(
        string deckId,
        out DeckContentRecord deck,
        out List<DeckContentCardRecord> cards)
    {
        deck = null;
        cards = new List<DeckContentCardRecord>();

        if (string.IsNullOrWhiteSpace(deckId) || !File.Exists(databasePath))
        {
            return false;
        }

        try
        {
            using SQLiteConnection connection = new(
                databasePath,
                SQLiteOpenFlags.ReadOnly,
                false);
            // Both reads run in one transaction, so the deck row and its cards come from the same
            // database state.
            connection.BeginTransaction();

            DeckContentRecord currentDeck = connection.Query<DeckContentRecord>(@"
                SELECT DeckId, Name AS DeckName, DeckTileId AS DeckTileID, IsNetDeck
                FROM Decks
                WHERE DeckId = ? AND Version = 0;", deckId)
                .FirstOrDefault();
            List<DeckContentCardRecord> currentCards = new();

            // When no Version 0 row exists, the method still returns true, with deck null and no
            // cards. Callers must check deck.
            if (currentDeck != null)
            {
                // Rows with zero quantity are dropped. Sections sort as MainDeck, Sideboard,
                // CommandZone, Companions, then any other section by name, then by CardId.
                currentCards = connection.Query<DeckContentCardRecord>(@"
                    SELECT Section, CardId AS ArenaID, Quantity
                    FROM DeckCards
                    WHERE DeckId = ? AND Version = 0 AND Quantity > 0
                    ORDER BY CASE Section
                        WHEN 'MainDeck' THEN 0
                        WHEN 'Sideboard' THEN 1
                        WHEN 'CommandZone' THEN 2
                        WHEN 'Companions' THEN 3
                        ELSE 4
                    END, Section COLLATE NOCASE, CardId;", deckId);
            }

            connection.Commit();
            // The out values are set only after the commit, so a failure leaves the caller with
            // null and an empty list.
            deck = currentDeck;
            cards = currentCards;
            return true;
        }
        catch (Exception exception)
        {
            Debug.LogWarning(
                $"DeckContentDatabaseQuery: Unable to read current deck '{deckId}': " +
                exception.Message);
            return false;
        }
    }
}
