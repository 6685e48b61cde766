/*
 * Stores decks and their card lists in the SQLite tables Decks and DeckCards, keyed by DeckId and
 * Version. Version 0 is a single current copy per deck that is overwritten whenever its summary or
 * cards change. Versions from 1 up are played snapshots, numbered in order per deck. SaveDeck
 * writes either kind, ResolvePlayedDeck finds or creates the played snapshot matching a deck's
 * cards, and both report what changed through DeckSaveResult. Every helper opens its own
 * connection, and only ReplaceCurrentDeck groups its writes in a transaction.
 */
namespace MTGAAnalyzer.Services;

using Microsoft.Data.Sqlite;
using MTGAAnalyzer.Parsers;

public class DeckRepository
{
    private readonly string connectionString;

    public DeckRepository(string databasePath)
    {
        connectionString = $"Data Source={databasePath}";
    }

    /// <summary>
    /// For version 0, the stored copy is compared field by field and card by card, and it is
    /// rewritten as a whole only when something differs. In that case both flags are set, even if
    /// only the name changed. For any other version, the row is written only when that DeckId and
    /// Version pair is absent, so an existing snapshot is never altered here. Cards are added only
    /// when the deck has some. The result's Version is never set here and stays 0.
    /// </summary>
    public DeckSaveResult SaveDeck(
        ArenaDeck deck)
    {
        var result = new DeckSaveResult();

        if (deck.Version == 0)
        {
            if (CurrentDeckMatches(deck))
                return result;

            ReplaceCurrentDeck(deck);

            result.DeckUpdated = true;
            result.DeckCardsUpdated = true;

            return result;
        }

        if (DeckExists(
            deck.DeckId,
            deck.Version))
        {
            return result;
        }

        InsertDeck(deck);

        result.DeckUpdated = true;

        if (deck.Cards != null &&
            deck.Cards.Count > 0)
        {
            InsertCards(deck);
            result.DeckCardsUpdated = true;
        }

        return result;
    }

    /// <summary>
    /// COUNT(*) always yields exactly one row, and the SQLite provider returns it as a 64-bit
    /// integer, which is why it is cast to long.
    /// </summary>
    private bool DeckExists(
        string deckId,
        int version)
    {
        Console.WriteLine($"Checking if {deckId} version {version} exists");
        using SqliteConnection connection =
            new(connectionString);

        connection.Open();

        SqliteCommand command =
            connection.CreateCommand();

        command.CommandText =
@"SELECT COUNT(*)
FROM Decks
WHERE DeckId = $deckId
AND Version = $version;";

        command.Parameters.AddWithValue(
            "$deckId",
            deckId);

        command.Parameters.AddWithValue(
            "$version",
            version);

        long count =
            (long)command.ExecuteScalar()!;

        return count > 0;
    }

    /// <summary>
    /// INSERT OR REPLACE overwrites any row that collides on a unique constraint of Decks instead
    /// of failing. Booleans are stored as 1 or 0, the same encoding CurrentDeckMatches reads back.
    /// </summary>
    private void InsertDeck(
        ArenaDeck deck)
    {
        using SqliteConnection connection =
            new(connectionString);

        connection.Open();

        SqliteCommand command =
            connection.CreateCommand();

        command.CommandText =
@"INSERT OR REPLACE INTO Decks
(
    DeckId,
    Version,
    Name,
    Format,
    Favorite,
    DeckTileId,
    IsNetDeck
)
VALUES
(
    $deckId,
    $version,
    $name,
    $format,
    $favorite,
    $deckTileId,
    $isNetDeck
);";

        command.Parameters.AddWithValue(
            "$deckId",
            deck.DeckId);

        command.Parameters.AddWithValue(
            "$version",
            deck.Version);

        command.Parameters.AddWithValue(
            "$name",
            deck.Name);

        command.Parameters.AddWithValue(
            "$format",
            deck.Format);

        command.Parameters.AddWithValue(
            "$favorite",
            deck.Favorite ? 1 : 0);

        command.Parameters.AddWithValue(
            "$deckTileId",
            deck.DeckTileId);

        command.Parameters.AddWithValue(
            "$isNetDeck",
            deck.IsNetDeck ? 1 : 0);

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Uses one command per card on a shared connection, with no transaction. Existing card rows
    /// for the version are not cleared first; both callers reach this only for a version that had
    /// no deck row.
    /// </summary>
    private void InsertCards(
        ArenaDeck deck)
    {
        using SqliteConnection connection =
            new(connectionString);

        connection.Open();

        foreach (DeckCard card in deck.Cards)
        {
            SqliteCommand command =
                connection.CreateCommand();

            command.CommandText =
@"INSERT OR REPLACE INTO DeckCards
(
    DeckId,
    Version,
    Section,
    CardId,
    Quantity
)
VALUES
(
    $deckId,
    $version,
    $section,
    $cardId,
    $quantity
);";

            command.Parameters.AddWithValue(
                "$deckId",
                deck.DeckId);

            command.Parameters.AddWithValue(
                "$version",
                deck.Version);

            command.Parameters.AddWithValue(
                "$section",
                card.Section);

            command.Parameters.AddWithValue(
                "$cardId",
                card.CardId);

            command.Parameters.AddWithValue(
                "$quantity",
                card.Quantity);

            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Removes every card row of one deck version and leaves the Decks row in place.
    /// </summary>
    private void DeleteCards(
    string deckId,
    int version)
    {
        using SqliteConnection connection =
            new(connectionString);

        connection.Open();

        SqliteCommand command =
            connection.CreateCommand();

        command.CommandText =
@"
    DELETE FROM DeckCards
    WHERE DeckId = $deckId
    AND Version = $version;";

        command.Parameters.AddWithValue(
            "$deckId",
            deckId);

        command.Parameters.AddWithValue(
            "$version",
            version);

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns false when no version 0 row exists, which sends SaveDeck on to ReplaceCurrentDeck.
    /// NULL columns read as null text or false flags, so a stored NULL name equals only a null deck
    /// name, and a NULL tile id never equals a set DeckTileId. Text is compared ordinally, so a
    /// change in letter case alone counts as a difference.
    /// </summary>
    private bool CurrentDeckMatches(
        ArenaDeck deck)
    {
        using SqliteConnection connection =
            new(connectionString);

        connection.Open();

        using SqliteCommand command =
            connection.CreateCommand();

        command.CommandText =
@"SELECT
    Name,
    Format,
    Favorite,
    DeckTileId,
    IsNetDeck
FROM Decks
WHERE DeckId = $deckId
AND Version = 0;";

        command.Parameters.AddWithValue(
            "$deckId",
            deck.DeckId);

        using SqliteDataReader reader =
            command.ExecuteReader();

        if (!reader.Read())
            return false;

        string? name =
            reader.IsDBNull(0)
                ? null
                : reader.GetString(0);

        string? format =
            reader.IsDBNull(1)
                ? null
                : reader.GetString(1);

        bool favorite =
            !reader.IsDBNull(2) &&
            reader.GetInt32(2) != 0;

        int? deckTileId =
            reader.IsDBNull(3)
                ? null
                : reader.GetInt32(3);

        bool isNetDeck =
            !reader.IsDBNull(4) &&
            reader.GetInt32(4) != 0;

        bool summaryMatches =
            string.Equals(
                name,
                deck.Name,
                StringComparison.Ordinal)
            &&
            string.Equals(
                format,
                deck.Format,
                StringComparison.Ordinal)
            &&
            favorite == deck.Favorite
            &&
            deckTileId == deck.DeckTileId
            &&
            isNetDeck == deck.IsNetDeck;

        // The card query runs only when the summary already matches, which avoids opening a second
        // connection for a deck known to differ.
        if (!summaryMatches)
            return false;

        // Cards are checked with the same grouped comparison that played versions use, applied to
        // version 0.
        return PlayedVersionMatches(deck, 0);
    }

    /// <summary>
    /// Upserts the version 0 row, deletes all its card rows and inserts the new ones inside one
    /// transaction, so the stored copy ends up as either the whole old one or the whole new one.
    /// Any failure rolls back and rethrows. The ON CONFLICT clause needs a unique key on DeckId and
    /// Version in Decks. Deleting first makes cards removed from the deck disappear instead of
    /// lingering beside the new list.
    /// </summary>
    private void ReplaceCurrentDeck(
        ArenaDeck deck)
    {
        using SqliteConnection connection =
            new(connectionString);

        connection.Open();

        using SqliteTransaction transaction =
            connection.BeginTransaction();

        try
        {
            using SqliteCommand deckCommand =
                connection.CreateCommand();

            // Microsoft.Data.Sqlite requires every command on a connection with an open
            // transaction to name that transaction, otherwise execution throws.
            deckCommand.Transaction = transaction;

            deckCommand.CommandText =
@"INSERT INTO Decks
(
    DeckId,
    Version,
    Name,
    Format,
    Favorite,
    DeckTileId,
    IsNetDeck
)
VALUES
(
    $deckId,
    0,
    $name,
    $format,
    $favorite,
    $deckTileId,
    $isNetDeck
)
ON CONFLICT (DeckId, Version)
DO UPDATE SET
    Name = excluded.Name,
    Format = excluded.Format,
    Favorite = excluded.Favorite,
    DeckTileId = excluded.DeckTileId,
    IsNetDeck = excluded.IsNetDeck;";

            deckCommand.Parameters.AddWithValue(
                "$deckId",
                deck.DeckId);

            // A null Name or Format is stored as SQL NULL, which CurrentDeckMatches reads back as
            // null, so the next comparison still matches.
            deckCommand.Parameters.AddWithValue(
                "$name",
                (object?)deck.Name ?? DBNull.Value);

            deckCommand.Parameters.AddWithValue(
                "$format",
                (object?)deck.Format ?? DBNull.Value);

            deckCommand.Parameters.AddWithValue(
                "$favorite",
                deck.Favorite ? 1 : 0);

            deckCommand.Parameters.AddWithValue(
                "$deckTileId",
                deck.DeckTileId);

            deckCommand.Parameters.AddWithValue(
                "$isNetDeck",
                deck.IsNetDeck ? 1 : 0);

            deckCommand.ExecuteNonQuery();

            using SqliteCommand deleteCommand =
                connection.CreateCommand();

            deleteCommand.Transaction = transaction;

            deleteCommand.CommandText =
@"DELETE FROM DeckCards
WHERE DeckId = $deckId
AND Version = 0;";

            deleteCommand.Parameters.AddWithValue(
                "$deckId",
                deck.DeckId);

            deleteCommand.ExecuteNonQuery();

            if (deck.Cards != null && deck.Cards.Count > 0)
            {
                using SqliteCommand cardCommand =
                    connection.CreateCommand();

                cardCommand.Transaction = transaction;

                cardCommand.CommandText =
@"INSERT INTO DeckCards
(
    DeckId,
    Version,
    Section,
    CardId,
    Quantity
)
VALUES
(
    $deckId,
    0,
    $section,
    $cardId,
    $quantity
);";

                // The command and its typed parameters are built once, and only their values
                // change per card.
                SqliteParameter deckIdParameter =
                    cardCommand.Parameters.Add(
                        "$deckId",
                        SqliteType.Text);

                SqliteParameter sectionParameter =
                    cardCommand.Parameters.Add(
                        "$section",
                        SqliteType.Text);

                SqliteParameter cardIdParameter =
                    cardCommand.Parameters.Add(
                        "$cardId",
                        SqliteType.Integer);

                SqliteParameter quantityParameter =
                    cardCommand.Parameters.Add(
                        "$quantity",
                        SqliteType.Integer);

                foreach (DeckCard card in deck.Cards)
                {
                    deckIdParameter.Value =
                        deck.DeckId;

                    sectionParameter.Value =
                        card.Section;

                    cardIdParameter.Value =
                        card.CardId;

                    quantityParameter.Value =
                        card.Quantity;

                    cardCommand.ExecuteNonQuery();
                }
            }

            transaction.Commit();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Matching looks at cards only, so a played deck whose name or format changed but whose cards
    /// did not reuses the existing version, and that row keeps its old name and format. On a match
    /// nothing is written and both flags stay false; otherwise the deck gets the next number and is
    /// inserted. Either way, deck.Version and the result's Version are set. Example: versions 1 and
    /// 2 exist and neither matches, so the deck is stored as version 3.
    /// </summary>
    public DeckSaveResult ResolvePlayedDeck(
        ArenaDeck deck)
    {
        var result = new DeckSaveResult();

        int? existingVersion =
            FindMatchingPlayedVersion(deck);

        if (existingVersion.HasValue)
        {
            deck.Version = existingVersion.Value;
            result.Version = existingVersion.Value;

            return result;
        }

        deck.Version =
            GetNextPlayedVersion(deck.DeckId);

        InsertDeck(deck);
        result.DeckUpdated = true;

        if (deck.Cards != null && deck.Cards.Count > 0)
        {
            InsertCards(deck);
            result.DeckCardsUpdated = true;
        }

        result.Version = deck.Version;

        return result;
    }

    /// <summary>
    /// Runs the same lookup as the first step of ResolvePlayedDeck without writing anything. Null
    /// means no stored played version has these cards.
    /// </summary>
    public int? FindExistingPlayedVersion(
    ArenaDeck deck)
    {
        return FindMatchingPlayedVersion(deck);
    }
  

    /// <summary>
    /// Version 0 is excluded, so the current copy is never returned as a played version. The
    /// version list is read in full and the connection closed before matching, since each
    /// PlayedVersionMatches call opens its own connection. Versions are tried in ascending order,
    /// so the lowest matching one wins.
    /// </summary>
    private int? FindMatchingPlayedVersion(
    ArenaDeck deck)
    {
        List<int> versions = new();

        using (SqliteConnection connection =
            new(connectionString))
        {
            connection.Open();

            using SqliteCommand command =
                connection.CreateCommand();

            command.CommandText =
@"
    SELECT Version
    FROM Decks
    WHERE DeckId = $deckId
    AND Version > 0
    ORDER BY Version;";

            command.Parameters.AddWithValue(
                "$deckId",
                deck.DeckId);

            using SqliteDataReader reader =
                command.ExecuteReader();

            while (reader.Read())
            {
                versions.Add(
                    reader.GetInt32(0));
            }
        }

        foreach (int version in versions)
        {
            if (PlayedVersionMatches(
                deck,
                version))
            {
                return version;
            }
        }

        return null;
    }

    /// <summary>
    /// Both sides are reduced to a map from section and card id to total quantity, so row order and
    /// split entries do not matter. Example: MainDeck card 123 listed as 2 and as 1 in the deck
    /// equals one stored row of 3. Sections compare ordinally. A deck with no cards matches a
    /// version that has no card rows.
    /// </summary>
    private bool PlayedVersionMatches(
        ArenaDeck deck,
        int version)
    {
        List<DeckCard> existingCards =
            new();

        using var connection =
            new SqliteConnection(connectionString);

        connection.Open();

        using var command =
            connection.CreateCommand();

        command.CommandText =
@"
    SELECT Section, CardId, Quantity
    FROM DeckCards
    WHERE DeckId = $deckId
    AND Version = $version;";

        command.Parameters.AddWithValue(
            "$deckId",
            deck.DeckId);

        command.Parameters.AddWithValue(
            "$version",
            version);

        using var reader =
            command.ExecuteReader();

        while (reader.Read())
        {
            existingCards.Add(
                new DeckCard
                {
                    Section = reader.GetString(0),
                    CardId = reader.GetInt32(1),
                    Quantity = reader.GetInt32(2)
                });
        }

        Dictionary<(string, int), int>
            existingLookup =
                existingCards
                    .GroupBy(
                        card => (card.Section, card.CardId))
                    .ToDictionary(
                        group => group.Key,
                        group =>
                            group.Sum(card => card.Quantity));

        Dictionary<(string, int), int>
        currentLookup =
            deck.Cards
                .GroupBy(
                    card => (card.Section, card.CardId))
                .ToDictionary(
                    group => group.Key,
                    group => group.Sum(card => card.Quantity));

        // With equal sizes, finding every stored key in the current map with the same total proves
        // that the two maps are identical.
        if (existingLookup.Count != currentLookup.Count)
        {
            return false;
        }

        foreach (var pair in existingLookup)
        {
            if (!currentLookup.TryGetValue(
                pair.Key,
                out int currentQuantity))
            {
                return false;
            }

            if (currentQuantity !=
                pair.Value)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// COALESCE turns the NULL maximum of a deck with no played versions into 0, so the first
    /// played version is 1. Version 0 is left out so the current copy does not shift the numbering.
    /// The scalar comes back as a 64-bit integer, hence Convert.ToInt32.
    /// </summary>
    private int GetNextPlayedVersion(
        string deckId)
    {
        using var connection =
            new SqliteConnection(connectionString);

        connection.Open();

        using var command =
            connection.CreateCommand();

        command.CommandText =
@"
    SELECT COALESCE(MAX(Version), 0) + 1
    FROM Decks
    WHERE DeckId = $deckId
    AND Version > 0;";

        command.Parameters.AddWithValue(
            "$deckId",
            deckId);

        return Convert.ToInt32(
            command.ExecuteScalar());
    }    
}
