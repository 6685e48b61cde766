/*
 * Keeps a local SQLite file of First Strike user data: profiles and their Arena player links,
 * historical data sources and entries with user-named decks, hidden workspaces, What's New
 * progress, interface settings, and card ratings with a queue of ratings waiting to sync.
 * Initialize must succeed first; it builds the path from the app settings, creates or migrates the
 * schema, and sets IsInitialized, which most public methods check before any work. Each call opens
 * its own short-lived connection and runs multi-step writes inside RunInTransaction, so a check
 * that throws rolls back every earlier step. Failures come back as false or a fallback value, with
 * the reason in LastError.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Globalization;

/// <summary>
/// No connection is held between calls; DatabasePath, LastError and IsInitialized are the only
/// state kept, so every method reopens the file by path and depends on Initialize having created
/// it. Several write and query methods also read the account and membership managers from
/// ScriptMGR.Instance to confirm the signed-in user and Gold tier before touching the database.
/// </summary>
public class UserDatabaseMGR : MonoBehaviour
{
    /// <summary>
    /// Row shape for the older Profiles table, which identified a profile by user and name and
    /// stored one ArenaPlayerID per row. EnsureProfileSchema reads it only while migrating, and the
    /// query fills these properties by column name, so the property names must keep matching the
    /// selected columns.
    /// </summary>
    private class LegacyProfileDatabaseRecord
    {
        // Properties
        public string FirstStrikeUserID { get; set; } = "";
        public string ProfileName { get; set; } = "";
        public string ArenaPlayerID { get; set; } = "";
    }

    /// <summary>
    /// One row of the Profiles to ProfileArenaAccounts left join in TryQueryProfiles: a profile
    /// with several Arena assignments appears once per assignment, and a profile with none appears
    /// once with no ArenaPlayerID.
    /// </summary>
    private class ProfileDatabaseRecord
    {
        // Properties
        public string ProfileID { get; set; } = "";
        public string ProfileName { get; set; } = "";
        public string ArenaPlayerID { get; set; } = "";
    }

    /// <summary>
    /// Both ratings are nullable because an OracleRatings row is created by whichever rating is
    /// recorded first, and the other column stays NULL until that rating is given too.
    /// </summary>
    private class OracleRatingRecord
    {
        // Properties
        public int? MechanicsRating { get; set; }
        public int? FavoriteRating { get; set; }
    }

    /// <summary>
    /// Single-column result of the VersionRatings lookup in TryGetDesignRating; nullable to match
    /// the DesignRating column, which accepts NULL.
    /// </summary>
    private class DesignRatingRecord
    {
        // Properties
        public int? DesignRating { get; set; }
    }

    // Properties
    // Provides the full path to the active First Strike user database.
    public string DatabasePath { get; private set; } = "";

    // Provides the most recent user database error message.
    public string LastError { get; private set; } = "";

    // Indicates whether the user database has been initialized.
    public bool IsInitialized { get; private set; }

    // Methods
    // Initializes the First Strike user database.
    public bool Initialize()
    {
        // Cleared on entry so a message from an earlier failed call does not survive a later
        // success; almost every public method starts the same way.
        LastError = "";

        // Repeat calls return at once without reading settings or touching the schema. A failed
        // earlier attempt leaves the flag false, so the next call runs the whole sequence again.
        if (IsInitialized)
        {
            return true;
        }

        try
        {
            // The database lives in a Database subfolder of the data path from the app settings;
            // CreateDirectory does nothing when the folder already exists.
            AppSettings settings = SettingsStore.LoadOrCreate();
            string databaseDirectory = Path.Combine(settings.DataPath, "Database");
            Directory.CreateDirectory(databaseDirectory);

            // Assigned before the schema step, so after a failed initialization DatabasePath
            // already holds the path even though IsInitialized stays false.
            DatabasePath = Path.Combine(databaseDirectory, "FirstStrikeUser.db");

            // The only connection opened with the Create flag. Every other method opens with
            // ReadWrite or ReadOnly alone, so they need the file this call creates.
            using var connection = new SQLite.SQLiteConnection(
                DatabasePath,
                SQLite.SQLiteOpenFlags.ReadWrite |
                SQLite.SQLiteOpenFlags.Create,
                false);

            // Schema work is repeatable: each statement uses IF NOT EXISTS or inspects the current
            // shape first, so on an existing file it only adds what is absent or migrates the
            // older profile layout.
            EnsureSchema(connection);

            // Set only after the schema step returns without throwing; most public methods test
            // this flag and return false or a fallback while it is unset.
            IsInitialized = true;
            return true;
        }
        catch (Exception exception)
        {
            // Failures from settings, directory creation, opening the file or schema work all land
            // here. Unlike the other methods, this one fills LastError without writing a log
            // warning.
            LastError =
                "Unable to initialize First Strike user database: " +
                exception.Message;

            return false;
        }
    }

    // Ensures all required user database tables and indexes exist.
    private void EnsureSchema(SQLite.SQLiteConnection connection)
    {
        // Order puts each referenced table ahead of the tables that declare foreign keys to it:
        // profiles, then historical sources and their profile links, then user decks, then the
        // entries that point to sources and decks.
        EnsureProfileSchema(connection);
        EnsureHistoricalSourceSchema(connection);
        EnsureUserDeckSchema(connection);
        EnsureHistoricalEntrySchema(connection);

        // Each row hides one workspace for one profile; the key lets a workspace appear once per
        // profile, and FirstStrikeUserID is stored alongside so reads and deletes can also filter
        // by owner.
        connection.Execute(
            @"CREATE TABLE IF NOT EXISTS ProfileWorkspaceExclusions
            (
                FirstStrikeUserID TEXT NOT NULL,
                ProfileID TEXT NOT NULL,
                WorkspaceID TEXT NOT NULL,
                PRIMARY KEY (ProfileID, WorkspaceID),
                FOREIGN KEY (ProfileID) REFERENCES Profiles(ProfileID) ON DELETE CASCADE
            );");

        // One row per user and version string. ViewedLevel holds the integer value of
        // WhatsNewViewLevel, and SetWhatsNewViewedLevel only ever raises it.
        connection.Execute(
            @"CREATE TABLE IF NOT EXISTS WhatsNewViewed
            (
                FirstStrikeUserID TEXT NOT NULL,
                Version TEXT NOT NULL,
                ViewedLevel INTEGER NOT NULL,
                PRIMARY KEY
                (
                    FirstStrikeUserID,
                    Version
                )
            );");

        // Per-user key and value store; the composite key is what SetUserSetting's ON CONFLICT
        // clause targets to replace an existing value.
        connection.Execute(
            @"CREATE TABLE IF NOT EXISTS UserSettings
            (
                FirstStrikeUserID TEXT NOT NULL,
                SettingKey TEXT NOT NULL,
                SettingValue TEXT NOT NULL,
                PRIMARY KEY
                (
                    FirstStrikeUserID,
                    SettingKey
                )
            );");
	    
        // One row per user and oracle ID holding both the Mechanics and the Favorite rating;
        // either column stays NULL until its own rating is recorded.
        connection.Execute(
            @"CREATE TABLE IF NOT EXISTS OracleRatings
            (
                FirstStrikeUserID TEXT NOT NULL,
                OracleID TEXT NOT NULL,
                MechanicsRating INTEGER NULL,
                FavoriteRating INTEGER NULL,
                PRIMARY KEY (FirstStrikeUserID, OracleID)
            );");

        // Design ratings are keyed by catalog entry rather than by oracle ID, with the oracle ID
        // stored next to it so prints of the same card can be grouped. FavoritePrint starts at 0
        // on insert.
        connection.Execute(
            @"CREATE TABLE IF NOT EXISTS VersionRatings
            (
                FirstStrikeUserID TEXT NOT NULL,
                CatalogID TEXT NOT NULL,
                OracleID TEXT NOT NULL,
                DesignRating INTEGER NULL,
                FavoritePrint INTEGER NOT NULL DEFAULT 0,
                PRIMARY KEY (FirstStrikeUserID, CatalogID)
            );");

        // Partial unique index over rows with FavoritePrint = 1: a user may mark at most one print
        // per oracle ID, so a second favorite print of the same card violates it.
        connection.Execute(
            @"CREATE UNIQUE INDEX IF NOT EXISTS UX_VersionRatings_FavoritePrint
            ON VersionRatings (FirstStrikeUserID, OracleID)
            WHERE FavoritePrint = 1;");

        // Holds the most recent rating each user wants sent, per rating type and target. The key
        // means a newer rating overwrites the pending row rather than adding a second one, and the
        // CHECK matches the 1 to 5 range the record methods test.
        connection.Execute(
            @"CREATE TABLE IF NOT EXISTS RatingsSyncQueue
            (
                FirstStrikeUserID TEXT NOT NULL,
                RatingType TEXT NOT NULL,
                TargetID TEXT NOT NULL,
                DesiredRating INTEGER NOT NULL CHECK (DesiredRating BETWEEN 1 AND 5),
                OperationID TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL,
                PRIMARY KEY (FirstStrikeUserID, RatingType, TargetID)
            );");

        // OperationID is unique across the whole queue, so each freshly generated GUID names
        // exactly one pending row; TryAcknowledgeRating matches on it.
        connection.Execute(
            @"CREATE UNIQUE INDEX IF NOT EXISTS UX_RatingsSyncQueue_OperationID
            ON RatingsSyncQueue (OperationID);");
    }

    // Ensures the profile schema exists and contains required columns.
    private void EnsureProfileSchema(SQLite.SQLiteConnection connection)
    {
        // sqlite_master tells a fresh file from an existing one. The outcome selects one of three
        // paths: create the tables, top up an already current layout, or migrate the older layout.
        bool profilesExists = connection.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'Profiles';") > 0;

        if (!profilesExists)
        {
            // Fresh file: the tables are created and then EnsureProfileArenaAccountSchema finds
            // FirstStrikeUserID in the new ProfileArenaAccounts table, so it only adds the
            // indexes.
            CreateProfileTables(connection);
            EnsureProfileArenaAccountSchema(connection);
            return;
        }

        bool hasProfileID = false;

        // A ProfileID column marks the current layout; the older layout identified profiles by
        // user and name and had no such column.
        foreach (SQLite.SQLiteConnection.ColumnInfo column in connection.GetTableInfo("Profiles"))
        {
            if (column.Name == "ProfileID")
            {
                hasProfileID = true;
                break;
            }
        }

        if (hasProfileID)
        {
            // Current layout: CreateProfileTables leaves existing tables alone but still creates
            // ProfileArenaAccounts or the index if either is absent, and the Arena step may
            // rebuild an older ProfileArenaAccounts that lacks FirstStrikeUserID.
            CreateProfileTables(connection);
            EnsureProfileArenaAccountSchema(connection);
            return;
        }

        // The migration runs as one transaction, so a failure part way restores the original
        // Profiles table instead of leaving ProfilesLegacy beside a half-filled new table.
        connection.RunInTransaction(() =>
        {
            // Renaming frees the Profiles name for the new ProfileID-keyed table; the old rows
            // stay readable as ProfilesLegacy until the drop at the end.
            connection.Execute("ALTER TABLE Profiles RENAME TO ProfilesLegacy;");

            CreateProfileTables(connection);
            // Must come before the inserts below: it creates the partial unique indexes that make
            // the INSERT OR IGNORE statements skip repeated Arena links instead of adding
            // duplicates.
            EnsureProfileArenaAccountSchema(connection);

            // Sorting by user, then name places every legacy row of one profile next to each
            // other, which the loop relies on to give them all one new ProfileID.
            var legacyProfiles = connection.Query<LegacyProfileDatabaseRecord>(
                @"SELECT FirstStrikeUserID, ProfileName, ArenaPlayerID
                FROM ProfilesLegacy
                ORDER BY FirstStrikeUserID, ProfileName, ArenaPlayerID;");

            // Tracks the profile currently being rebuilt; starting from null guarantees the first
            // row opens a new profile.
            string? currentUser = null;
            string? currentProfileName = null;
            string currentProfileID = "";

            foreach (LegacyProfileDatabaseRecord legacyProfile in legacyProfiles)
            {
                // A change of user or name starts a new profile with a fresh GUID. Example: rows
                // (u, Main, A), (u, Main, B), (u, Alt, C) are read as Alt first, so Alt gets one
                // ID linked to C and Main a second ID linked to A and B.
                if (legacyProfile.FirstStrikeUserID != currentUser ||
                    legacyProfile.ProfileName != currentProfileName)
                {
                    currentUser = legacyProfile.FirstStrikeUserID;
                    currentProfileName = legacyProfile.ProfileName;
                    currentProfileID = Guid.NewGuid().ToString("D");

                    connection.Execute(
                        "INSERT INTO Profiles (ProfileID, FirstStrikeUserID, ProfileName) VALUES (?, ?, ?);",
                        currentProfileID,
                        legacyProfile.FirstStrikeUserID,
                        legacyProfile.ProfileName);
                }

                // A legacy row with a blank ArenaPlayerID still produced its profile above but
                // adds no Arena links.
                if (!string.IsNullOrWhiteSpace(legacyProfile.ArenaPlayerID))
                {
                    // Each Arena ID is written twice: once assigned to the profile, and once with
                    // a NULL ProfileID as the user-level link. The user-level insert is ignored
                    // when another profile of the same user already added that ID.
                    connection.Execute(
                        "INSERT OR IGNORE INTO ProfileArenaAccounts (FirstStrikeUserID, ProfileID, ArenaPlayerID) VALUES (?, ?, ?);",
                        legacyProfile.FirstStrikeUserID,
                        currentProfileID,
                        legacyProfile.ArenaPlayerID);

                    connection.Execute(
                        "INSERT OR IGNORE INTO ProfileArenaAccounts (FirstStrikeUserID, ProfileID, ArenaPlayerID) VALUES (?, NULL, ?);",
                        legacyProfile.FirstStrikeUserID,
                        legacyProfile.ArenaPlayerID);
                }
            }

            // Dropped inside the transaction, so a committed migration never leaves the legacy
            // table behind.
            connection.Execute("DROP TABLE ProfilesLegacy;");
        });

        // Runs once more after the migration; the table now has FirstStrikeUserID and every index
        // uses IF NOT EXISTS, so this only confirms the indexes.
        EnsureProfileArenaAccountSchema(connection);
    }

    // Ensures the historical source tables and indexes exist.
    private void EnsureHistoricalSourceSchema(SQLite.SQLiteConnection connection)
    {
        // Sources group a user's historical entries. CreatedAt and UpdatedAt hold round-trip UTC
        // text, and the archive method moves Status only between 'Active' and 'Archived'.
        connection.Execute(
            @"CREATE TABLE IF NOT EXISTS HistoricalDataSources
        (
            SourceID TEXT NOT NULL PRIMARY KEY,
            FirstStrikeUserID TEXT NOT NULL,
            SourceName TEXT NOT NULL,
            IsDefault INTEGER NOT NULL DEFAULT 0 CHECK (IsDefault IN (0, 1)),
            Status TEXT NOT NULL DEFAULT 'Active',
            CreatedAt TEXT NOT NULL,
            UpdatedAt TEXT NOT NULL
        );");

        // Partial unique index allowing one IsDefault = 1 row per user, backing the count that
        // TryEnsureDefaultHistoricalSource performs before inserting its default source.
        connection.Execute(
            @"CREATE UNIQUE INDEX IF NOT EXISTS UX_HistoricalDataSources_Default
        ON HistoricalDataSources (FirstStrikeUserID)
        WHERE IsDefault = 1;");

        connection.Execute(
            @"CREATE INDEX IF NOT EXISTS IX_HistoricalDataSources_User
        ON HistoricalDataSources (FirstStrikeUserID);");

        // Link table recording which sources a profile includes; the composite key is what lets
        // the INSERT OR IGNORE statements elsewhere skip links that already exist.
        connection.Execute(
            @"CREATE TABLE IF NOT EXISTS ProfileHistoricalSources
        (
            ProfileID TEXT NOT NULL,
            SourceID TEXT NOT NULL,
            PRIMARY KEY (ProfileID, SourceID),
            FOREIGN KEY (ProfileID) REFERENCES Profiles(ProfileID) ON DELETE CASCADE,
            FOREIGN KEY (SourceID) REFERENCES HistoricalDataSources(SourceID) ON DELETE CASCADE
        );");

        // Source-only lookups need their own index because the primary key leads with ProfileID.
        connection.Execute(
            @"CREATE INDEX IF NOT EXISTS IX_ProfileHistoricalSources_Source
        ON ProfileHistoricalSources (SourceID);");
    }

    // Ensures the user-defined deck table and indexes exist.
    private void EnsureUserDeckSchema(SQLite.SQLiteConnection connection)
    {
        // User-named decks that an entry can reference instead of an Arena deck; rows are added
        // only while creating or updating an entry with a new deck name.
        connection.Execute(
            @"CREATE TABLE IF NOT EXISTS UserDecks
        (
            UserDeckID TEXT NOT NULL PRIMARY KEY,
            FirstStrikeUserID TEXT NOT NULL,
            DeckName TEXT NOT NULL,
            CreatedAt TEXT NOT NULL,
            UpdatedAt TEXT NOT NULL
        );");

        // Neither the index nor the table makes names unique, so two decks of one user may share a
        // name; the index follows the user plus case-insensitive name order used when listing
        // decks.
        connection.Execute(
            @"CREATE INDEX IF NOT EXISTS IX_UserDecks_User_Name
        ON UserDecks (FirstStrikeUserID, DeckName COLLATE NOCASE);");
    }

    // Ensures the historical entry table and indexes exist.
    private void EnsureHistoricalEntrySchema(SQLite.SQLiteConnection connection)
    {
        // The CHECK clauses restate the rules the entry create and update methods test in C#: an
        // Arena deck or a user deck but not both, a positive version only next to an Arena deck
        // ID, one Date or an EarlyDate and LateDate range but not both, and a range whose start
        // text is not greater than its end text.
        connection.Execute(
            @"CREATE TABLE IF NOT EXISTS HistoricalDataEntries
        (
            EntryID TEXT NOT NULL PRIMARY KEY,
            SourceID TEXT NOT NULL,

            ArenaDeckID TEXT NULL,
            ArenaDeckVersion INTEGER NULL,
            UserDeckID TEXT NULL,

            Format TEXT NULL,

            Date TEXT NULL,
            EarlyDate TEXT NULL,
            LateDate TEXT NULL,

            GamesPlayed INTEGER NULL,
            GameWins INTEGER NULL,
            GameLosses INTEGER NULL,
            GameDraws INTEGER NULL,

            MatchGroupsPlayed INTEGER NULL,
            MatchGroupWins INTEGER NULL,
            MatchGroupLosses INTEGER NULL,
            MatchGroupDraws INTEGER NULL,

            SourceNote TEXT NULL,
            Status TEXT NOT NULL DEFAULT 'Active'
                CHECK (Status IN ('Active', 'Archived')),
            CreatedAt TEXT NOT NULL,
            UpdatedAt TEXT NOT NULL,

            FOREIGN KEY (SourceID) REFERENCES HistoricalDataSources(SourceID),
            FOREIGN KEY (UserDeckID) REFERENCES UserDecks(UserDeckID),

            CHECK (ArenaDeckID IS NULL OR UserDeckID IS NULL),
            CHECK (ArenaDeckVersion IS NULL OR
                (ArenaDeckID IS NOT NULL AND ArenaDeckVersion > 0)),
            CHECK (Date IS NULL OR
                (EarlyDate IS NULL AND LateDate IS NULL)),
            CHECK (EarlyDate IS NULL OR LateDate IS NULL OR EarlyDate <= LateDate)
        );");

        // Supports the per-source listing with its Status filter in TryQueryHistoricalEntries.
        connection.Execute(
            @"CREATE INDEX IF NOT EXISTS IX_HistoricalDataEntries_Source_Status
        ON HistoricalDataEntries (SourceID, Status);");

        // Lookups of entries by Arena deck and version, and by user deck.
        connection.Execute(
            @"CREATE INDEX IF NOT EXISTS IX_HistoricalDataEntries_ArenaDeck
        ON HistoricalDataEntries (ArenaDeckID, ArenaDeckVersion);");

        connection.Execute(
            @"CREATE INDEX IF NOT EXISTS IX_HistoricalDataEntries_UserDeck
        ON HistoricalDataEntries (UserDeckID);");
    }

    // Ensures the current profile is assigned to the default historical source.
    public bool TryEnsureDefaultHistoricalSource(string firstStrikeUserID)
    {
        LastError = "";

        // Only the user ID is validated; the new default source is linked to the profiles the user
        // has at this moment, and profiles made later receive it through
        // AssignHistoricalSourcesToProfile.
        if (!IsInitialized || string.IsNullOrWhiteSpace(firstStrikeUserID))
        {
            LastError = "Unable to initialize default historical source: database is not initialized or user ID is invalid.";
            return false;
        }

        try
        {
            using var connection = new SQLite.SQLiteConnection(
                DatabasePath,
                SQLite.SQLiteOpenFlags.ReadWrite,
                false);

            // The existence check and the insert share one transaction so both see the same state;
            // the partial unique index on IsDefault would also reject a second default row.
            connection.RunInTransaction(() =>
            {
                bool hasDefaultSource = connection.ExecuteScalar<int>(
                    @"SELECT COUNT(*)
                  FROM HistoricalDataSources
                  WHERE FirstStrikeUserID = ? AND IsDefault = 1;",
                    firstStrikeUserID) > 0;

                // An existing default makes the call a successful no-op; profile links are not
                // revisited in that case.
                if (hasDefaultSource)
                {
                    return;
                }

                // GUIDs are written in the hyphenated "D" form, the same form other methods
                // normalize incoming IDs to before comparing them with stored text.
                string sourceID = Guid.NewGuid().ToString("D");
                // Round-trip "O" strings from UtcNow have a fixed width and a +00:00 offset, so
                // these timestamps sort correctly as plain text.
                string timestamp = DateTimeOffset.UtcNow.ToString("O");

                connection.Execute(
                    @"INSERT INTO HistoricalDataSources
                (SourceID, FirstStrikeUserID, SourceName, IsDefault, Status, CreatedAt, UpdatedAt)
                VALUES (?, ?, 'General History', 1, 'Active', ?, ?);",
                    sourceID,
                    firstStrikeUserID,
                    timestamp,
                    timestamp);

                // Links the new default source to every existing profile of the user; OR IGNORE
                // passes over pairs already present.
                connection.Execute(
                    @"INSERT OR IGNORE INTO ProfileHistoricalSources (ProfileID, SourceID)
                SELECT ProfileID, ? FROM Profiles WHERE FirstStrikeUserID = ?;",
                    sourceID,
                    firstStrikeUserID);
            });

            return true;
        }
        catch (Exception exception)
        {
            LastError = "Unable to initialize default historical source: " + exception.Message;

            Debug.LogWarning(LastError);
            return false;
        }
    }

    // Assigns all existing historical sources to a newly created profile.
    private void AssignHistoricalSourcesToProfile(
        SQLite.SQLiteConnection connection,
        string firstStrikeUserID,
        string profileID)
    {
        // Gives a profile every source the user owns, including archived and non-default ones. It
        // runs inside the caller's transaction, so the links roll back together with the profile
        // if a later step throws.
        connection.Execute(
            @"INSERT OR IGNORE INTO ProfileHistoricalSources (ProfileID, SourceID)
        SELECT ?, SourceID
        FROM HistoricalDataSources
        WHERE FirstStrikeUserID = ?;",
            profileID,
            firstStrikeUserID);
    }

    // Queries historical sources and whether the selected profile uses each source.
    public bool TryQueryHistoricalSources(
        string firstStrikeUserID,
        string profileID,
        out List<HistoricalDataSourceRecord> sources)
    {
        // The out list starts empty so callers receive an empty list, not null, on every failure
        // path.
        sources = new List<HistoricalDataSourceRecord>();
        LastError = "";

        if (!IsInitialized ||
            string.IsNullOrWhiteSpace(firstStrikeUserID) ||
            string.IsNullOrWhiteSpace(profileID))
        {
            LastError =
                "Unable to query historical sources: database is not initialized " +
                "or required information is missing.";

            return false;
        }

        try
        {
            using var connection = new SQLite.SQLiteConnection(
                DatabasePath,
                SQLite.SQLiteOpenFlags.ReadOnly,
                false);

            // The profile must exist under this user; otherwise the throw is turned into a false
            // return with the message in LastError by the catch below.
            int profileMatches = connection.ExecuteScalar<int>(
                @"SELECT COUNT(*)
              FROM Profiles
              WHERE FirstStrikeUserID = ? AND ProfileID = ?;",
                firstStrikeUserID,
                profileID);

            if (profileMatches != 1)
            {
                throw new InvalidOperationException(
                    "The selected profile does not belong to this First Strike user.");
            }

            // EXISTS yields 1 or 0 per source for whether the profile links it, and that value
            // fills IsIncluded. Defaults sort first, then names ignoring case. The profile ID
            // binds to the first placeholder and the user ID to the second, in the order they
            // appear in the SQL.
            sources = connection.Query<HistoricalDataSourceRecord>(
                @"SELECT
                s.SourceID,
                s.SourceName,
                s.IsDefault,
                s.Status,
                EXISTS (
                    SELECT 1
                    FROM ProfileHistoricalSources p
                    WHERE p.ProfileID = ?
                      AND p.SourceID = s.SourceID
                ) AS IsIncluded
            FROM HistoricalDataSources s
            WHERE s.FirstStrikeUserID = ?
            ORDER BY s.IsDefault DESC, s.SourceName COLLATE NOCASE ASC;",
                profileID,
                firstStrikeUserID);

            return true;
        }
        catch (Exception exception)
        {
            LastError =
                "Unable to query historical sources: " +
                exception.Message;

            Debug.LogWarning(LastError);
            return false;
        }
    }

    // Saves the complete selected historical source set for a profile.
    public bool TrySetProfileHistoricalSources(
        string firstStrikeUserID,
        string profileID,
        List<string> sourceIDs)
    {
        LastError = "";

        if (!IsInitialized ||
            string.IsNullOrWhiteSpace(firstStrikeUserID) ||
            string.IsNullOrWhiteSpace(profileID) ||
            sourceIDs == null)
        {
            LastError =
                "Unable to update historical sources: database is not initialized " +
                "or required information is missing.";

            return false;
        }

        // Each ID is parsed and rewritten in "D" form, so differently cased or braced spellings of
        // one GUID collapse into one entry and match the stored IDs. A single unparseable ID
        // rejects the call before the file is opened.
        var selectedSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (string sourceID in sourceIDs)
        {
            if (!Guid.TryParse(sourceID, out Guid parsedSourceID))
            {
                LastError =
                    "Unable to update historical sources: an invalid SourceID was provided.";

                return false;
            }

            selectedSources.Add(parsedSourceID.ToString("D"));
        }

        try
        {
            using var connection = new SQLite.SQLiteConnection(
                DatabasePath,
                SQLite.SQLiteOpenFlags.ReadWrite,
                false);

            connection.RunInTransaction(() =>
            {
                int profileMatches = connection.ExecuteScalar<int>(
                    @"SELECT COUNT(*)
                  FROM Profiles
                  WHERE FirstStrikeUserID = ? AND ProfileID = ?;",
                    firstStrikeUserID,
                    profileID);

                if (profileMatches != 1)
                {
                    throw new InvalidOperationException(
                        "The selected profile does not belong to this First Strike user.");
                }

                // Every selected source is checked for ownership before anything is deleted, so
                // one unknown or foreign ID leaves the profile's current links untouched.
                foreach (string selectedSource in selectedSources)
                {
                    int sourceMatches = connection.ExecuteScalar<int>(
                        @"SELECT COUNT(*)
                      FROM HistoricalDataSources
                      WHERE FirstStrikeUserID = ? AND SourceID = ?;",
                        firstStrikeUserID,
                        selectedSource);

                    if (sourceMatches != 1)
                    {
                        throw new InvalidOperationException(
                            "Historical source '" +
                            selectedSource +
                            "' does not belong to this First Strike user.");
                    }
                }

                // Replace-all: existing links are removed and the validated set inserted, so an
                // empty list leaves the profile with no sources.
                connection.Execute(
                    "DELETE FROM ProfileHistoricalSources WHERE ProfileID = ?;",
                    profileID);

                foreach (string selectedSource in selectedSources)
                {
                    connection.Execute(
                        "INSERT INTO ProfileHistoricalSources (ProfileID, SourceID) VALUES (?, ?);",
                        profileID,
                        selectedSource);
                }
            });

            return true;
        }
        catch (Exception exception)
        {
            LastError =
                "Unable to update historical sources: " +
                exception.Message;

            Debug.LogWarning(LastError);
            return false;
        }
    }

    // Creates an additional historical source and records its stable generated identifier.
    public bool TryCreateHistoricalSource(
        string firstStrikeUserID,
        string sourceName,
        string currentProfileID,
        bool assignToAllProfiles,
        out string sourceID)
    {
        sourceID = "";
        LastError = "";

        if (!IsInitialized ||
            string.IsNullOrWhiteSpace(firstStrikeUserID) ||
            string.IsNullOrWhiteSpace(sourceName) ||
            string.IsNullOrWhiteSpace(currentProfileID))
        {
            LastError =
                "Unable to create historical source: database is not initialized or required information is missing.";
            return false;
        }

        // Beyond the IDs passed in, the call requires AccountMGR to have this user loaded and
        // MembershipMGR to report Gold; both are tested before the file is opened.
        AccountMGR account = ScriptMGR.Instance.accountMGR;
        MembershipMGR membership = ScriptMGR.Instance.membershipMGR;

        if (!account.IsAccountLoaded || account.FirstStrikeUserID != firstStrikeUserID)
        {
            LastError =
                "Unable to create historical source: the First Strike account does not match.";
            return false;
        }

        if (!membership.IsLoaded ||
            membership.CurrentMembershipTier != MembershipTier.Gold)
        {
            LastError =
                "Gold membership is required to create additional Historical Data Sources.";
            return false;
        }

        // The name is trimmed before the duplicate check and the insert, so ' Paper ' and 'paper'
        // collide under the NOCASE comparison.
        string normalizedName = sourceName.Trim();
        string newSourceID = Guid.NewGuid().ToString("D");
        string timestamp = DateTimeOffset.UtcNow.ToString("O");

        try
        {
            using var connection = new SQLite.SQLiteConnection(
                DatabasePath,
                SQLite.SQLiteOpenFlags.ReadWrite,
                false);

            connection.RunInTransaction(() =>
            {
                int profileMatches = connection.ExecuteScalar<int>(
                    @"SELECT COUNT(*)
                  FROM Profiles
                  WHERE FirstStrikeUserID = ? AND ProfileID = ?;",
                    firstStrikeUserID,
                    currentProfileID);

                if (profileMatches != 1)
                {
                    throw new InvalidOperationException(
                        "The selected profile does not belong to this First Strike user.");
                }

                // Case-insensitive clash test across all of the user's sources, archived ones
                // included.
                int duplicateName = connection.ExecuteScalar<int>(
                    @"SELECT COUNT(*)
                  FROM HistoricalDataSources
                  WHERE FirstStrikeUserID = ? AND SourceName = ? COLLATE NOCASE;",
                    firstStrikeUserID,
                    normalizedName);

                if (duplicateName > 0)
                {
                    throw new InvalidOperationException(
                        "A Historical Data Source with that name already exists.");
                }

                connection.Execute(
                    @"INSERT INTO HistoricalDataSources
                (SourceID, FirstStrikeUserID, SourceName, IsDefault, Status, CreatedAt, UpdatedAt)
                VALUES (?, ?, ?, 0, 'Active', ?, ?);",
                    newSourceID,
                    firstStrikeUserID,
                    normalizedName,
                    timestamp,
                    timestamp);

                // Either every profile of the user is linked to the new source, or only the
                // profile passed as currentProfileID.
                if (assignToAllProfiles)
                {
                    connection.Execute(
                        @"INSERT INTO ProfileHistoricalSources (ProfileID, SourceID)
                    SELECT ProfileID, ? FROM Profiles WHERE FirstStrikeUserID = ?;",
                        newSourceID,
                        firstStrikeUserID);
                }
                else
                {
                    connection.Execute(
                        "INSERT INTO ProfileHistoricalSources (ProfileID, SourceID) VALUES (?, ?);",
                        currentProfileID,
                        newSourceID);
                }
            });

            // Assigned only after the transaction commits, so a failed call leaves sourceID empty.
            sourceID = newSourceID;
            return true;
        }
        catch (Exception exception)
        {
            LastError =
                "Unable to create historical source: " +
                exception.Message;

            Debug.LogWarning(LastError);
            return false;
        }
    }

    // Archives or restores a non-default historical source without deleting entries.
    public bool TrySetHistoricalSourceArchived(
        string firstStrikeUserID,
        string sourceID,
        bool archived)
    {
        LastError = "";

        if (!IsInitialized ||
            string.IsNullOrWhiteSpace(firstStrikeUserID) ||
            !Guid.TryParse(sourceID, out Guid parsedSourceID))
        {
            LastError =
                "Unable to update historical source: database is not initialized or identifiers are invalid.";
            return false;
        }

        AccountMGR account = ScriptMGR.Instance.accountMGR;

        if (!account.IsAccountLoaded || account.FirstStrikeUserID != firstStrikeUserID)
        {
            LastError =
                "Unable to update historical source: the First Strike account does not match.";
            return false;
        }

        try
        {
            using var connection = new SQLite.SQLiteConnection(
                DatabasePath,
                SQLite.SQLiteOpenFlags.ReadWrite,
                false);

            // One conditional UPDATE performs lookup and change: user, ID, IsDefault = 0 and a
            // known status must all hold. Setting the status the row already has still matches it,
            // so the call succeeds and refreshes UpdatedAt.
            int rowsChanged = connection.Execute(
                @"UPDATE HistoricalDataSources
            SET Status = ?, UpdatedAt = ?
            WHERE FirstStrikeUserID = ?
                AND SourceID = ?
                AND IsDefault = 0
                AND Status IN ('Active', 'Archived');",
                archived ? "Archived" : "Active",
                DateTimeOffset.UtcNow.ToString("O"),
                firstStrikeUserID,
                parsedSourceID.ToString("D"));

            // Zero rows covers an unknown ID, another user's source and the default source alike;
            // all produce the same message.
            if (rowsChanged != 1)
            {
                LastError =
                    "Historical source was not found or cannot be archived/restored.";
                return false;
            }

            return true;
        }
        catch (Exception exception)
        {
            LastError =
                "Unable to update historical source: " +
                exception.Message;

            Debug.LogWarning(LastError);
            return false;
        }
    }

    // Changes the display name of a non-default historical source.
    public bool TryRenameHistoricalSource(
        string firstStrikeUserID,
        string sourceID,
        string newName)
    {
        LastError = "";

        if (!IsInitialized ||
            string.IsNullOrWhiteSpace(firstStrikeUserID) ||
            !Guid.TryParse(sourceID, out Guid parsedSourceID) ||
            string.IsNullOrWhiteSpace(newName))
        {
            LastError =
                "Unable to rename historical source: database is not initialized or required information is invalid.";
            return false;
        }

        AccountMGR account = ScriptMGR.Instance.accountMGR;

        if (!account.IsAccountLoaded || account.FirstStrikeUserID != firstStrikeUserID)
        {
            LastError =
                "Unable to rename historical source: the First Strike account does not match.";
            return false;
        }

        string normalizedName = newName.Trim();
        string normalizedSourceID = parsedSourceID.ToString("D");

        try
        {
            using var connection = new SQLite.SQLiteConnection(
                DatabasePath,
                SQLite.SQLiteOpenFlags.ReadWrite,
                false);

            connection.RunInTransaction(() =>
            {
                // The source being renamed is excluded from the clash test, so changing only the
                // letter case of its own name passes, while matching any other source of the user,
                // ignoring case, aborts the transaction.
                int duplicateName = connection.ExecuteScalar<int>(
                    @"SELECT COUNT(*) FROM HistoricalDataSources
                WHERE FirstStrikeUserID = ?
                    AND SourceID != ?
                    AND SourceName = ? COLLATE NOCASE;",
                    firstStrikeUserID,
                    normalizedSourceID,
                    normalizedName);

                if (duplicateName > 0)
                {
                    throw new InvalidOperationException(
                        "A Historical Data Source with that name already exists.");
                }

                // The UPDATE matches on user and ID only; zero rows means no such source for this
                // user, and the throw below rolls back the transaction.
                int rowsChanged = connection.Execute(
                    @"UPDATE HistoricalDataSources
                SET SourceName = ?, UpdatedAt = ?
                WHERE FirstStrikeUserID = ? AND SourceID = ?;",
                    normalizedName,
                    DateTimeOffset.UtcNow.ToString("O"),
                    firstStrikeUserID,
                    normalizedSourceID);

                if (rowsChanged != 1)
                {
                    throw new InvalidOperationException(
                        "The selected Historical Data Source was not found.");
                }
            });

            return true;
        }
        catch (Exception exception)
        {
            LastError =
                "Unable to rename historical source: " +
                exception.Message;

            Debug.LogWarning(LastError);
            return false;
        }
    }

    // Queries one historical entry while validating account ownership through its source.
    public bool TryGetHistoricalEntry(
        string firstStrikeUserID,
        string entryID,
        out HistoricalDataEntryRecord? entry)
    {
        entry = null;
        LastError = "";

        if (!IsInitialized ||
            string.IsNullOrWhiteSpace(firstStrikeUserID) ||
            !Guid.TryParse(entryID, out Guid parsedEntryID))
        {
            LastError =
                "Unable to query historical entry: database is not initialized or identifiers are invalid.";
            return false;
        }

        try
        {
            using var connection = new SQLite.SQLiteConnection(
                DatabasePath,
                SQLite.SQLiteOpenFlags.ReadOnly,
                false);

            // Joining through the source makes ownership part of the lookup, so an entry owned by
            // another user looks the same as a missing one.
            var entries = connection.Query<HistoricalDataEntryRecord>(
            @"SELECT e.*
            FROM HistoricalDataEntries e
            INNER JOIN HistoricalDataSources s ON s.SourceID = e.SourceID
            WHERE s.FirstStrikeUserID = ?
                AND e.EntryID = ?
            LIMIT 1;",
            firstStrikeUserID,
            parsedEntryID.ToString("D"));

            // Not found still returns true with entry null; false is kept for bad input and
            // database errors.
            if (entries.Count > 0)
            {
                entry = entries[0];
            }

            return true;
        }
        catch (Exception exception)
        {
            LastError =
                "Unable to query historical entry: " +
                exception.Message;

            Debug.LogWarning(LastError);
            return false;
        }
    }

    // Validates an empty entry-date string or a real yyyy-MM-dd calendar date.
    private bool IsValidHistoricalDate(string? value)
    {
        // Null or blank is valid because all three date fields are optional. Otherwise the string
        // must match the pattern exactly and name a real day, so a thirteenth month, a thirtieth
        // of February, or a single-digit month or day is rejected.
        return string.IsNullOrWhiteSpace(value) ||
            DateTime.TryParseExact(
                value,
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out _);
    }

    // Creates a manual or Arena-imported historical entry.
    public bool TryCreateHistoricalEntry(
        string firstStrikeUserID,
        HistoricalDataEntryRecord entry,
        string? newUserDeckName,
        out string entryID)
    {
        entryID = "";
        LastError = "";

        if (!IsInitialized ||
            entry == null ||
            string.IsNullOrWhiteSpace(firstStrikeUserID) ||
            !Guid.TryParse(entry.SourceID, out Guid parsedSourceID))
        {
            LastError =
                "Unable to create historical entry: database is not initialized or required information is invalid.";
            return false;
        }

        AccountMGR account = ScriptMGR.Instance.accountMGR;
        MembershipMGR membership = ScriptMGR.Instance.membershipMGR;

        if (!account.IsAccountLoaded || account.FirstStrikeUserID != firstStrikeUserID)
        {
            LastError =
                "Unable to create historical entry: the First Strike account does not match.";
            return false;
        }

        // The three deck flags treat blank or whitespace strings as absent.
        bool hasArenaDeck = !string.IsNullOrWhiteSpace(entry.ArenaDeckID);
        bool hasExistingUserDeck = !string.IsNullOrWhiteSpace(entry.UserDeckID);
        bool createUserDeck = !string.IsNullOrWhiteSpace(newUserDeckName);

        // Deck rules, tested before the file is opened: at most one of Arena deck, existing user
        // deck or new deck name, and an ArenaDeckVersion only with an Arena deck and above zero.
        // Example: an ArenaDeckID together with a newUserDeckName fails, and so does an
        // ArenaDeckVersion of 0 beside an ArenaDeckID.
        if (hasArenaDeck && (hasExistingUserDeck || createUserDeck) ||
            hasExistingUserDeck && createUserDeck ||
            entry.ArenaDeckVersion.HasValue &&
                (!hasArenaDeck || entry.ArenaDeckVersion.Value <= 0))
        {
            LastError =
                "Unable to create historical entry: conflicting or invalid deck references.";
            return false;
        }

        string? existingUserDeckID = null;

        if (hasExistingUserDeck)
        {
            // Normalized to "D" form so it compares equal to the stored ID in the ownership query
            // and is stored in that form.
            if (!Guid.TryParse(entry.UserDeckID, out Guid parsedDeckID))
            {
                LastError =
                    "Unable to create historical entry: UserDeckID is invalid.";
                return false;
            }

            existingUserDeckID = parsedDeckID.ToString("D");
        }

        // Blank date strings become NULL, the value the table's date CHECKs treat as absent.
        string? date = string.IsNullOrWhiteSpace(entry.Date) ? null : entry.Date;
        string? earlyDate = string.IsNullOrWhiteSpace(entry.EarlyDate) ? null : entry.EarlyDate;
        string? lateDate = string.IsNullOrWhiteSpace(entry.LateDate) ? null : entry.LateDate;

        // Gives a specific message before the table CHECKs would reject the row: each date
        // well-formed, no single Date together with a range, and EarlyDate not after LateDate by
        // ordinal comparison, which for yyyy-MM-dd text follows year, then month, then day.
        if (!IsValidHistoricalDate(date) ||
            !IsValidHistoricalDate(earlyDate) ||
            !IsValidHistoricalDate(lateDate) ||
            date != null && (earlyDate != null || lateDate != null) ||
            earlyDate != null && lateDate != null &&
                string.CompareOrdinal(earlyDate, lateDate) > 0)
        {
            LastError =
                "Unable to create historical entry: historical dates are invalid or contradictory.";
            return false;
        }

        // An entry with every game and match-group count null is refused; counts of zero are
        // accepted, since only null is tested.
        if (!entry.GamesPlayed.HasValue &&
            !entry.GameWins.HasValue &&
            !entry.GameLosses.HasValue &&
            !entry.GameDraws.HasValue &&
            !entry.MatchGroupsPlayed.HasValue &&
            !entry.MatchGroupWins.HasValue &&
            !entry.MatchGroupLosses.HasValue &&
            !entry.MatchGroupDraws.HasValue)
        {
            LastError =
                "Unable to create historical entry: at least one statistic must be provided.";
            return false;
        }

        // IDs and the timestamp are made up front so the same values are written and then returned
        // after commit; a deck ID exists only when a new deck name was given.
        string newEntryID = Guid.NewGuid().ToString("D");
        string? newDeckID = createUserDeck ? Guid.NewGuid().ToString("D") : null;
        string timestamp = DateTimeOffset.UtcNow.ToString("O");

        try
        {
            using var connection = new SQLite.SQLiteConnection(
                DatabasePath,
                SQLite.SQLiteOpenFlags.ReadWrite,
                false);

            connection.RunInTransaction(() =>
            {
                // The source is checked inside the transaction: it must belong to the user, be
                // Active, and be either the default source or used by a Gold member.
                var sources = connection.Query<HistoricalDataSourceRecord>(
                    @"SELECT SourceID, SourceName, IsDefault, Status
                FROM HistoricalDataSources
                WHERE FirstStrikeUserID = ? AND SourceID = ? LIMIT 1;",
                    firstStrikeUserID,
                    parsedSourceID.ToString("D"));

                if (sources.Count != 1)
                {
                    throw new InvalidOperationException(
                        "The selected historical source does not belong to this account.");
                }

                if (sources[0].Status != "Active")
                {
                    throw new InvalidOperationException(
                        "New entries cannot be added to archived historical sources.");
                }

                // The Gold rule applies to non-default sources only; the membership manager was
                // captured before the transaction began.
                if (!sources[0].IsDefault &&
                    (!membership.IsLoaded || membership.CurrentMembershipTier != MembershipTier.Gold))
                {
                    throw new InvalidOperationException(
                        "Gold membership is required to add entries to premium historical sources.");
                }

                // An existing deck must belong to this user; the count must be exactly 1.
                if (existingUserDeckID != null)
                {
                    int deckOwnership = connection.ExecuteScalar<int>(
                        "SELECT COUNT(*) FROM UserDecks WHERE FirstStrikeUserID = ? AND UserDeckID = ?;",
                        firstStrikeUserID,
                        existingUserDeckID);

                    if (deckOwnership != 1)
                    {
                        throw new InvalidOperationException(
                            "The selected user deck does not belong to this account.");
                    }
                }

                // The new deck is inserted in the same transaction as the entry, so it is rolled
                // back if the entry insert fails.
                if (createUserDeck)
                {
                    connection.Execute(
                        @"INSERT INTO UserDecks (UserDeckID, FirstStrikeUserID, DeckName, CreatedAt, UpdatedAt)
                    VALUES (?, ?, ?, ?, ?);",
                        newDeckID,
                        firstStrikeUserID,
                        newUserDeckName!.Trim(),
                        timestamp,
                        timestamp);
                }

                // Status is fixed to 'Active' and both timestamps share one value; the Arena deck
                // ID is trimmed, and the user deck column receives the new deck ID or else the
                // existing one.
                connection.Execute(
                    @"INSERT INTO HistoricalDataEntries
                (
                    EntryID, SourceID, ArenaDeckID, ArenaDeckVersion, UserDeckID,
                    Format, Date, EarlyDate, LateDate,
                    GamesPlayed, GameWins, GameLosses, GameDraws,
                    MatchGroupsPlayed, MatchGroupWins, MatchGroupLosses, MatchGroupDraws,
                    SourceNote, Status, CreatedAt, UpdatedAt
                )
                VALUES
                (
                    ?, ?, ?, ?, ?,
                    ?, ?, ?, ?,
                    ?, ?, ?, ?,
                    ?, ?, ?, ?,
                    ?, 'Active', ?, ?
                );",
                    newEntryID,
                    parsedSourceID.ToString("D"),
                    hasArenaDeck ? entry.ArenaDeckID!.Trim() : null,
                    entry.ArenaDeckVersion,
                    newDeckID ?? existingUserDeckID,
                    entry.Format,
                    date,
                    earlyDate,
                    lateDate,
                    entry.GamesPlayed,
                    entry.GameWins,
                    entry.GameLosses,
                    entry.GameDraws,
                    entry.MatchGroupsPlayed,
                    entry.MatchGroupWins,
                    entry.MatchGroupLosses,
                    entry.MatchGroupDraws,
                    entry.SourceNote,
                    timestamp,
                    timestamp);
            });

            // After commit the caller's record receives the generated ID, the resolved deck ID,
            // the status and the timestamps, alongside the ID returned through the out parameter.
            entryID = newEntryID;
            entry.EntryID = newEntryID;
            entry.UserDeckID = newDeckID ?? existingUserDeckID;
            entry.Status = "Active";
            entry.CreatedAt = timestamp;
            entry.UpdatedAt = timestamp;
            return true;
        }
        catch (Exception exception)
        {
            LastError =
                "Unable to create historical entry: " +
                exception.Message;

            Debug.LogWarning(LastError);
            return false;
        }
    }

    // Archives or restores a non-deleted historical entry.
    public bool TrySetHistoricalEntryArchived(
        string firstStrikeUserID,
        string entryID,
        bool archived)
    {
        LastError = "";

        if (!IsInitialized ||
            string.IsNullOrWhiteSpace(firstStrikeUserID) ||
            !Guid.TryParse(entryID, out Guid parsedEntryID))
        {
            LastError =
                "Unable to update historical entry: database is not initialized or identifiers are invalid.";
            return false;
        }

        AccountMGR account = ScriptMGR.Instance.accountMGR;

        if (!account.IsAccountLoaded || account.FirstStrikeUserID != firstStrikeUserID)
        {
            LastError =
                "Unable to update historical entry: the First Strike account does not match.";
            return false;
        }

        try
        {
            using var connection = new SQLite.SQLiteConnection(
                DatabasePath,
                SQLite.SQLiteOpenFlags.ReadWrite,
                false);

            // Ownership comes from the subquery over the user's sources; Status IN limits the
            // change to entries in one of the two known states.
            int rowsChanged = connection.Execute(
                @"UPDATE HistoricalDataEntries
            SET Status = ?, UpdatedAt = ?
            WHERE EntryID = ?
                AND SourceID IN
                (
                    SELECT SourceID
                    FROM HistoricalDataSources
                    WHERE FirstStrikeUserID = ?
                )
                AND Status IN ('Active', 'Archived');",
                archived ? "Archived" : "Active",
                DateTimeOffset.UtcNow.ToString("O"),
                parsedEntryID.ToString("D"),
                firstStrikeUserID);

            // Zero rows means the entry is unknown or lives in another user's source.
            if (rowsChanged != 1)
            {
                LastError =
                    "Historical entry was not found or could not be archived/restored.";
                return false;
            }

            return true;
        }
        catch (Exception exception)
        {
            LastError =
                "Unable to update historical entry: " +
                exception.Message;

            Debug.LogWarning(LastError);
            return false;
        }
    }

    // Updates every editable field of an existing non-deleted historical entry.
    public bool TryUpdateHistoricalEntry(
        string firstStrikeUserID,
        HistoricalDataEntryRecord entry,
        string? newUserDeckName = null)
    {
        LastError = "";

        // Both IDs must parse; the SourceID on the record is the destination, which may differ
        // from the source the entry currently sits in.
        if (!IsInitialized ||
            entry == null ||
            string.IsNullOrWhiteSpace(firstStrikeUserID) ||
            !Guid.TryParse(entry.EntryID, out Guid parsedEntryID) ||
            !Guid.TryParse(entry.SourceID, out Guid parsedSourceID))
        {
            LastError =
                "Unable to update historical entry: database is not initialized or identifiers are invalid.";
            return false;
        }

        AccountMGR account = ScriptMGR.Instance.accountMGR;
        MembershipMGR membership = ScriptMGR.Instance.membershipMGR;

        if (!account.IsAccountLoaded || account.FirstStrikeUserID != firstStrikeUserID)
        {
            LastError =
                "Unable to update historical entry: the First Strike account does not match.";
            return false;
        }

        bool hasArenaDeck = !string.IsNullOrWhiteSpace(entry.ArenaDeckID);
        bool hasExistingUserDeck = !string.IsNullOrWhiteSpace(entry.UserDeckID);
        bool createUserDeck = !string.IsNullOrWhiteSpace(newUserDeckName);

        if (hasArenaDeck && (hasExistingUserDeck || createUserDeck) ||
            hasExistingUserDeck && createUserDeck ||
            entry.ArenaDeckVersion.HasValue &&
                (!hasArenaDeck || entry.ArenaDeckVersion.Value <= 0))
        {
            LastError =
                "Unable to update historical entry: conflicting or invalid deck references.";
            return false;
        }

        string? userDeckID = null;

        if (hasExistingUserDeck)
        {
            if (!Guid.TryParse(entry.UserDeckID, out Guid parsedDeckID))
            {
                LastError =
                    "Unable to update historical entry: UserDeckID is invalid.";
                return false;
            }

            userDeckID = parsedDeckID.ToString("D");
        }

        // Dates are trimmed here, and the trimmed strings are what get validated, stored and
        // copied back to the caller.
        string? date = string.IsNullOrWhiteSpace(entry.Date) ? null : entry.Date!.Trim();
        string? earlyDate = string.IsNullOrWhiteSpace(entry.EarlyDate) ? null : entry.EarlyDate!.Trim();
        string? lateDate = string.IsNullOrWhiteSpace(entry.LateDate) ? null : entry.LateDate!.Trim();

        if (!IsValidHistoricalDate(date) ||
            !IsValidHistoricalDate(earlyDate) ||
            !IsValidHistoricalDate(lateDate) ||
            date != null && (earlyDate != null || lateDate != null) ||
            earlyDate != null && lateDate != null &&
                string.CompareOrdinal(earlyDate, lateDate) > 0)
        {
            LastError =
                "Unable to update historical entry: historical dates are invalid or contradictory.";
            return false;
        }

        if (!entry.GamesPlayed.HasValue &&
            !entry.GameWins.HasValue &&
            !entry.GameLosses.HasValue &&
            !entry.GameDraws.HasValue &&
            !entry.MatchGroupsPlayed.HasValue &&
            !entry.MatchGroupWins.HasValue &&
            !entry.MatchGroupLosses.HasValue &&
            !entry.MatchGroupDraws.HasValue)
        {
            LastError =
                "Unable to update historical entry: at least one statistic must be provided.";
            return false;
        }

        string normalizedEntryID = parsedEntryID.ToString("D");
        string normalizedSourceID = parsedSourceID.ToString("D");
        string? newDeckID = createUserDeck ? Guid.NewGuid().ToString("D") : null;
        string timestamp = DateTimeOffset.UtcNow.ToString("O");

        try
        {
            using var connection = new SQLite.SQLiteConnection(
                DatabasePath,
                SQLite.SQLiteOpenFlags.ReadWrite,
                false);

            // Assigned inside the transaction and read only after RunInTransaction returns without
            // throwing, by which point the lambda has loaded it.
            HistoricalDataEntryRecord originalEntry = null!;

            connection.RunInTransaction(() =>
            {
                // The current row is loaded through a join on the user's sources, so the entry
                // must already belong to this user whatever the destination.
                var entries = connection.Query<HistoricalDataEntryRecord>(
                    @"SELECT e.*
                FROM HistoricalDataEntries e
                INNER JOIN HistoricalDataSources s ON s.SourceID = e.SourceID
                WHERE e.EntryID = ? AND s.FirstStrikeUserID = ?
                LIMIT 1;",
                    normalizedEntryID,
                    firstStrikeUserID);

                if (entries.Count != 1)
                {
                    throw new InvalidOperationException(
                        "The selected historical entry does not belong to this account.");
                }

                originalEntry = entries[0];
                // The Active and Gold rules below apply only when the entry moves; an entry can be
                // edited in place even if its current source is archived or non-default.
                bool changingSource = originalEntry.SourceID != normalizedSourceID;

                // The destination must belong to the user in every case, including when it equals
                // the current source.
                var destinationSources = connection.Query<HistoricalDataSourceRecord>(
                    @"SELECT SourceID, SourceName, IsDefault, Status
                FROM HistoricalDataSources
                WHERE SourceID = ? AND FirstStrikeUserID = ?
                LIMIT 1;",
                    normalizedSourceID,
                    firstStrikeUserID);

                if (destinationSources.Count != 1)
                {
                    throw new InvalidOperationException(
                        "The destination historical source does not belong to this account.");
                }

                if (changingSource)
                {
                    if (destinationSources[0].Status != "Active")
                    {
                        throw new InvalidOperationException(
                            "Entries cannot be moved into archived historical sources.");
                    }

                    if (!destinationSources[0].IsDefault &&
                        (!membership.IsLoaded ||
                         membership.CurrentMembershipTier != MembershipTier.Gold))
                    {
                        throw new InvalidOperationException(
                            "Gold membership is required to move entries into premium historical sources.");
                    }
                }

                if (userDeckID != null)
                {
                    int deckOwnership = connection.ExecuteScalar<int>(
                        "SELECT COUNT(*) FROM UserDecks WHERE FirstStrikeUserID = ? AND UserDeckID = ?;",
                        firstStrikeUserID,
                        userDeckID);

                    if (deckOwnership != 1)
                    {
                        throw new InvalidOperationException(
                            "The selected user deck does not belong to this account.");
                    }
                }

                if (createUserDeck)
                {
                    connection.Execute(
                        @"INSERT INTO UserDecks (UserDeckID, FirstStrikeUserID, DeckName, CreatedAt, UpdatedAt)
                    VALUES (?, ?, ?, ?, ?);",
                        newDeckID,
                        firstStrikeUserID,
                        newUserDeckName!.Trim(),
                        timestamp,
                        timestamp);
                }

                // Every editable column is overwritten; Status and CreatedAt are absent from the
                // SET list and keep their stored values. Matching on the source read earlier means
                // a row whose source changed in the meantime updates zero rows and aborts.
                int rowsChanged = connection.Execute(
                    @"UPDATE HistoricalDataEntries
                SET SourceID = ?,
                    ArenaDeckID = ?,
                    ArenaDeckVersion = ?,
                    UserDeckID = ?,
                    Format = ?,
                    Date = ?,
                    EarlyDate = ?,
                    LateDate = ?,
                    GamesPlayed = ?,
                    GameWins = ?,
                    GameLosses = ?,
                    GameDraws = ?,
                    MatchGroupsPlayed = ?,
                    MatchGroupWins = ?,
                    MatchGroupLosses = ?,
                    MatchGroupDraws = ?,
                    SourceNote = ?,
                    UpdatedAt = ?
                WHERE EntryID = ? AND SourceID = ?;",
                    normalizedSourceID,
                    hasArenaDeck ? entry.ArenaDeckID!.Trim() : null,
                    entry.ArenaDeckVersion,
                    newDeckID ?? userDeckID,
                    entry.Format,
                    date,
                    earlyDate,
                    lateDate,
                    entry.GamesPlayed,
                    entry.GameWins,
                    entry.GameLosses,
                    entry.GameDraws,
                    entry.MatchGroupsPlayed,
                    entry.MatchGroupWins,
                    entry.MatchGroupLosses,
                    entry.MatchGroupDraws,
                    entry.SourceNote,
                    timestamp,
                    normalizedEntryID,
                    originalEntry.SourceID);

                if (rowsChanged != 1)
                {
                    throw new InvalidOperationException(
                        "The historical entry could not be updated.");
                }
            });

            // The caller's record is aligned with what was written: normalized IDs, trimmed dates,
            // the resolved deck, and Status and CreatedAt taken from the stored row.
            entry.EntryID = normalizedEntryID;
            entry.SourceID = normalizedSourceID;
            entry.UserDeckID = newDeckID ?? userDeckID;
            entry.Date = date;
            entry.EarlyDate = earlyDate;
            entry.LateDate = lateDate;
            entry.Status = originalEntry.Status;
            entry.CreatedAt = originalEntry.CreatedAt;
            entry.UpdatedAt = timestamp;
            return true;
        }
        catch (Exception exception)
        {
            LastError =
                "Unable to update historical entry: " +
                exception.Message;

            Debug.LogWarning(LastError);
            return false;
        }
    }

    // Queries historical entries, optionally limited to one source.
    public bool TryQueryHistoricalEntries(
        string firstStrikeUserID,
        string? sourceID,
        bool includeArchived,
        out List<HistoricalDataEntryRecord> entries)
    {
        entries = new List<HistoricalDataEntryRecord>();
        LastError = "";

        if (!IsInitialized || string.IsNullOrWhiteSpace(firstStrikeUserID))
        {
            LastError =
                "Unable to query historical entries: database is not initialized or user ID is invalid.";
            return false;
        }

        // A blank sourceID means all of the user's sources; a non-blank one must parse as a GUID.
        string? normalizedSourceID = null;

        if (!string.IsNullOrWhiteSpace(sourceID))
        {
            if (!Guid.TryParse(sourceID, out Guid parsedSourceID))
            {
                LastError =
                    "Unable to query historical entries: SourceID is invalid.";
                return false;
            }

            normalizedSourceID = parsedSourceID.ToString("D");
        }

        try
        {
            using var connection = new SQLite.SQLiteConnection(
                DatabasePath,
                SQLite.SQLiteOpenFlags.ReadOnly,
                false);

            // The SQL is assembled only from fixed fragments; the user and source values go
            // through placeholders, and the parameter list grows in the same order as the
            // fragments.
            string sql =
            @"SELECT e.*
            FROM HistoricalDataEntries e
            INNER JOIN HistoricalDataSources s ON s.SourceID = e.SourceID
            WHERE s.FirstStrikeUserID = ?";

            var parameters = new List<object?> { firstStrikeUserID };

            if (normalizedSourceID != null)
            {
                sql += " AND e.SourceID = ?";
                parameters.Add(normalizedSourceID);
            }

            // Hiding archived data filters both the entry and its source, so active entries inside
            // an archived source are hidden as well.
            if (!includeArchived)
            {
                sql += " AND e.Status = 'Active' AND s.Status = 'Active'";
            }

            // Newest first by the fixed-width ISO timestamp, with EntryID breaking ties so the
            // order stays stable.
            sql += " ORDER BY e.CreatedAt DESC, e.EntryID;";

            entries = connection.Query<HistoricalDataEntryRecord>(sql, parameters.ToArray());
            return true;
        }
        catch (Exception exception)
        {
            LastError =
                "Unable to query historical entries: " +
                exception.Message;

            Debug.LogWarning(LastError);
            return false;
        }
    }

    // Queries every user-named deck available for converted historical entries.
    public bool TryQueryUserDecks(
        string firstStrikeUserID,
        out List<UserDeckRecord> decks)
    {
        decks = new List<UserDeckRecord>();
        LastError = "";

        if (!IsInitialized || string.IsNullOrWhiteSpace(firstStrikeUserID))
        {
            LastError =
                "Unable to query user decks: database is not initialized or user ID is invalid.";
            return false;
        }

        // Listing decks also requires AccountMGR to have this same user loaded.
        AccountMGR account = ScriptMGR.Instance.accountMGR;

        if (!account.IsAccountLoaded || account.FirstStrikeUserID != firstStrikeUserID)
        {
            LastError =
                "Unable to query user decks: the First Strike account does not match.";
            return false;
        }

        try
        {
            using var connection = new SQLite.SQLiteConnection(
                DatabasePath,
                SQLite.SQLiteOpenFlags.ReadOnly,
                false);

            // Sorted by name ignoring case, then by ID, so decks sharing a name keep a fixed
            // order.
            decks = connection.Query<UserDeckRecord>(
                @"SELECT UserDeckID, DeckName, CreatedAt, UpdatedAt
            FROM UserDecks
            WHERE FirstStrikeUserID = ?
            ORDER BY DeckName COLLATE NOCASE ASC, UserDeckID;",
                firstStrikeUserID);

            return true;
        }
        catch (Exception exception)
        {
            LastError =
                "Unable to query user decks: " +
                exception.Message;

            Debug.LogWarning(LastError);
            return false;
        }
    }

    // Creates the profile row and profile-scoped Arena account links.
    private void CreateProfileTables(SQLite.SQLiteConnection connection)
    {
        // The UNIQUE pair uses the default binary collation and only blocks exact duplicates; the
        // case-insensitive name tests in TryCreateProfile, TryRenameProfile and
        // GetAvailableProfileName run as separate queries before writing.
        connection.Execute(
            @"CREATE TABLE IF NOT EXISTS Profiles
            (
                ProfileID TEXT NOT NULL PRIMARY KEY,
                FirstStrikeUserID TEXT NOT NULL,
                ProfileName TEXT NOT NULL,
                UNIQUE (FirstStrikeUserID, ProfileName)
            );");

        // A NULL ProfileID marks a user-level link, an Arena ID belonging to the First Strike
        // user; a non-null ProfileID assigns that ID to one profile. The partial unique indexes
        // keep each kind free of duplicates.
        connection.Execute(
            @"CREATE TABLE IF NOT EXISTS ProfileArenaAccounts
            (
                FirstStrikeUserID TEXT NOT NULL,
                ProfileID TEXT NULL,
                ArenaPlayerID TEXT NOT NULL,
                FOREIGN KEY (ProfileID) REFERENCES Profiles(ProfileID) ON DELETE CASCADE
            );");

        connection.Execute(
            @"CREATE INDEX IF NOT EXISTS IX_Profiles_FirstStrikeUserID ON Profiles (FirstStrikeUserID);");
    }

    // Ensures the Arena account table supports unlinked, profile-linked, and migrated account rows.
    private void EnsureProfileArenaAccountSchema(SQLite.SQLiteConnection connection)
    {
        // Detects an older table without FirstStrikeUserID. Both callers run CreateProfileTables
        // first, so the table exists whenever this runs.
        bool hasFirstStrikeUserID = false;

        foreach (SQLite.SQLiteConnection.ColumnInfo column in
                 connection.GetTableInfo("ProfileArenaAccounts"))
        {
            if (column.Name == "FirstStrikeUserID")
            {
                hasFirstStrikeUserID = true;
                break;
            }
        }

        if (!hasFirstStrikeUserID)
        {
            // Rebuild the table because SQLite cannot add a column whose default depends on another table.
            connection.RunInTransaction(() =>
            {
                connection.Execute(
                    "ALTER TABLE ProfileArenaAccounts RENAME TO ProfileArenaAccountsLegacy;");

                connection.Execute(
                    @"CREATE TABLE ProfileArenaAccounts
                (
                    FirstStrikeUserID TEXT NOT NULL,
                    ProfileID TEXT NULL,
                    ArenaPlayerID TEXT NOT NULL,
                    FOREIGN KEY (ProfileID) REFERENCES Profiles(ProfileID) ON DELETE CASCADE
                );");

                // Profile-linked rows are copied with their owner taken from Profiles; the inner
                // join drops rows whose profile no longer exists.
                connection.Execute(
                    @"INSERT INTO ProfileArenaAccounts (FirstStrikeUserID, ProfileID, ArenaPlayerID)
                SELECT p.FirstStrikeUserID, a.ProfileID, a.ArenaPlayerID
                FROM ProfileArenaAccountsLegacy a
                JOIN Profiles p ON p.ProfileID = a.ProfileID;");

                // DISTINCT adds one user-level row per user and Arena ID derived from the profile
                // links, so the unique index created right after is not violated.
                connection.Execute(
                    @"INSERT INTO ProfileArenaAccounts (FirstStrikeUserID, ProfileID, ArenaPlayerID)
                SELECT DISTINCT p.FirstStrikeUserID, NULL, a.ArenaPlayerID
                FROM ProfileArenaAccountsLegacy a
                JOIN Profiles p ON p.ProfileID = a.ProfileID;");

                connection.Execute("DROP TABLE ProfileArenaAccountsLegacy;");
                // The indexes are built inside the rebuild transaction, after the copies, because
                // the newly created table starts without them.
                CreateProfileArenaAccountIndexes(connection);
            });

            return;
        }

        CreateProfileArenaAccountIndexes(connection);
    }

    // Creates uniqueness and lookup indexes for the profile Arena account table.
    private void CreateProfileArenaAccountIndexes(SQLite.SQLiteConnection connection)
    {
        // The two partial unique indexes split rows by kind: user-level rows are unique per user
        // and Arena ID, profile rows per profile and Arena ID. An Arena ID can therefore be
        // assigned to several profiles of one user but appears once at user level.
        connection.Execute(
            "CREATE UNIQUE INDEX IF NOT EXISTS UX_ProfileArenaAccounts_Account " +
            "ON ProfileArenaAccounts (FirstStrikeUserID, ArenaPlayerID) WHERE ProfileID IS NULL;");

        connection.Execute(
            "CREATE UNIQUE INDEX IF NOT EXISTS UX_ProfileArenaAccounts_Profile " +
            "ON ProfileArenaAccounts (ProfileID, ArenaPlayerID) WHERE ProfileID IS NOT NULL;");

        // Plain indexes for lookups by Arena ID alone, as in the other-user test, and by owner.
        connection.Execute(
            "CREATE INDEX IF NOT EXISTS IX_ProfileArenaAccounts_ArenaPlayerID " +
            "ON ProfileArenaAccounts (ArenaPlayerID);");

        connection.Execute(
            "CREATE INDEX IF NOT EXISTS IX_ProfileArenaAccounts_FirstStrikeUserID " +
            "ON ProfileArenaAccounts (FirstStrikeUserID);");
    }

    // Indicates whether an Arena player ID is already linked to the signed-in First Strike user.
    public bool IsArenaPlayerMappedToUser(string firstStrikeUserID, string arenaPlayerID)
    {
        // Without a try/catch here, any error from opening the file or running the query reaches
        // the caller as an exception rather than through LastError.
        using var connection = new SQLite.SQLiteConnection(
            DatabasePath,
            SQLite.SQLiteOpenFlags.ReadOnly,
            false);

        // Only user-level rows (ProfileID NULL) count; the write paths in this class add such a
        // row whenever they add a profile assignment.
        int count = connection.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM ProfileArenaAccounts " +
            "WHERE FirstStrikeUserID = ? AND ProfileID IS NULL AND ArenaPlayerID = ?;",
            firstStrikeUserID, arenaPlayerID);

        return count > 0;
    }

    // Indicates whether an Arena player ID is already linked under another First Strike user.
    public bool IsArenaPlayerMappedToOtherUser(string firstStrikeUserID, string arenaPlayerID)
    {
        using var connection = new SQLite.SQLiteConnection(
            DatabasePath,
            SQLite.SQLiteOpenFlags.ReadOnly,
            false);

        // Same user-level test for every owner other than the given user; a positive result means
        // another First Strike user already has this Arena ID.
        int count = connection.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM ProfileArenaAccounts " +
            "WHERE FirstStrikeUserID != ? AND ProfileID IS NULL AND ArenaPlayerID = ?;",
            firstStrikeUserID,
            arenaPlayerID);

        return count > 0;
    }

    // Queries First Strike user-level Arena account identifiers.
    public bool TryQueryLinkedArenaAccounts(
        string firstStrikeUserID,
        out List<string> arenaPlayerIDs)
    {
        arenaPlayerIDs = new List<string>();
        LastError = "";

        if (!IsInitialized || string.IsNullOrWhiteSpace(firstStrikeUserID))
        {
            LastError =
                "Unable to query linked Arena accounts: database is not initialized or user ID is invalid.";

            return false;
        }

        try
        {
            using var connection = new SQLite.SQLiteConnection(
                DatabasePath,
                SQLite.SQLiteOpenFlags.ReadOnly,
                false);

            // The user's user-level Arena IDs; no DISTINCT is needed because the partial unique
            // index allows one such row per ID.
            arenaPlayerIDs = connection.QueryScalars<string>(
                @"SELECT ArenaPlayerID
            FROM ProfileArenaAccounts
            WHERE FirstStrikeUserID = ?
                AND ProfileID IS NULL
            ORDER BY ArenaPlayerID COLLATE NOCASE ASC;",
                firstStrikeUserID);

            return true;
        }
        catch (Exception exception)
        {
            LastError =
                "Unable to query linked Arena accounts: " +
                exception.Message;

            Debug.LogWarning(LastError);
            return false;
        }
    }

    // Saves the initial inferred profiles and their Arena player ID links.
    public bool SaveInitialProfiles(
        string firstStrikeUserID,
        string firstStrikeName,
        List<AccountSummary>? selectedAccounts)
    {
        LastError = "";

        if (!IsInitialized || string.IsNullOrWhiteSpace(firstStrikeUserID))
        {
            LastError = "User database is not initialized or a First Strike user ID is missing.";
            return false;
        }

        try
        {
            using var connection = new SQLite.SQLiteConnection(
                DatabasePath,
                SQLite.SQLiteOpenFlags.ReadWrite,
                false);

            connection.RunInTransaction(() =>
            {
                // Without selected accounts the method only makes sure the user has a profile at
                // all, named after firstStrikeName, or 'Profile' if blank, numbered if taken; an
                // existing profile makes it a no-op.
                if (selectedAccounts == null || selectedAccounts.Count == 0)
                {
                    int existingProfiles = connection.ExecuteScalar<int>(
                        "SELECT COUNT(*) FROM Profiles WHERE FirstStrikeUserID = ?;",
                        firstStrikeUserID);

                    if (existingProfiles == 0)
                    {
                        string blankProfileID = Guid.NewGuid().ToString("D");

                        connection.Execute(
                            "INSERT INTO Profiles (ProfileID, FirstStrikeUserID, ProfileName) VALUES (?, ?, ?);",
                            blankProfileID,
                            firstStrikeUserID,
                            GetAvailableProfileName(connection, firstStrikeUserID, firstStrikeName));

                        AssignHistoricalSourcesToProfile(
                            connection,
                            firstStrikeUserID,
                            blankProfileID);
                    }

                    return;
                }

                foreach (AccountSummary account in selectedAccounts)
                {
                    // Accounts without a player ID are skipped silently.
                    if (string.IsNullOrWhiteSpace(account.PlayerId))
                    {
                        continue;
                    }

                    int existingLinks = connection.ExecuteScalar<int>(
                        "SELECT COUNT(*) FROM ProfileArenaAccounts WHERE FirstStrikeUserID = ? " +
                        "AND ProfileID IS NULL AND ArenaPlayerID = ?;",
                        firstStrikeUserID, account.PlayerId);

                    // An Arena ID already linked to this user is skipped entirely, so running
                    // again with the same list creates no extra profiles.
                    if (existingLinks > 0)
                    {
                        continue;
                    }

                    connection.Execute(
                        "INSERT INTO ProfileArenaAccounts (FirstStrikeUserID, ProfileID, ArenaPlayerID) " +
                        "VALUES (?, NULL, ?);",
                        firstStrikeUserID, account.PlayerId);

                    // The profile is named after the player name, falling back to the player ID,
                    // then made unique by GetAvailableProfileName.
                    string proposedName =
                        string.IsNullOrWhiteSpace(account.PlayerName) ?
                            account.PlayerId :
                            account.PlayerName;

                    string newProfileID = Guid.NewGuid().ToString("D");

                    string profileName = GetAvailableProfileName(
                        connection,
                        firstStrikeUserID,
                        proposedName);

                    connection.Execute(
                        "INSERT INTO Profiles (ProfileID, FirstStrikeUserID, ProfileName) VALUES (?, ?, ?);",
                        newProfileID, firstStrikeUserID, profileName);

                    connection.Execute(
                        "INSERT INTO ProfileArenaAccounts (FirstStrikeUserID, ProfileID, ArenaPlayerID) " +
                        "VALUES (?, ?, ?);",
                        firstStrikeUserID, newProfileID, account.PlayerId);

                    // Each new profile is linked to every source the user already has, as in the
                    // other profile-creating paths.
                    AssignHistoricalSourcesToProfile(
                        connection,
                        firstStrikeUserID,
                        newProfileID);
                }
            });

            return true;
        }
        catch (Exception exception)
        {
            LastError = "Unable to save initial profiles: " + exception.Message;
            Debug.LogWarning(LastError);
            return false;
        }
    }

    // Creates a new profile and optionally assigns selected Arena account identifiers to it.
    public bool TryCreateProfile(
        string firstStrikeUserID,
        string profileName,
        List<string>? arenaPlayerIDs,
        out string profileID)
    {
        profileID = "";
        LastError = "";

        if (!IsInitialized ||
            string.IsNullOrWhiteSpace(firstStrikeUserID) ||
            string.IsNullOrWhiteSpace(profileName))
        {
            LastError = "Unable to create profile: database is not initialized or required fields are missing.";
            return false;
        }

        string normalizedName = profileName.Trim();
        // IDs are trimmed and de-duplicated by exact text; any blank ID fails the whole call
        // before the file is opened.
        var uniqueArenaIDs = new HashSet<string>(StringComparer.Ordinal);

        if (arenaPlayerIDs != null)
        {
            foreach (string arenaPlayerID in arenaPlayerIDs)
            {
                if (string.IsNullOrWhiteSpace(arenaPlayerID))
                {
                    LastError = "Unable to create profile: Arena player IDs cannot be empty.";
                    return false;
                }

                uniqueArenaIDs.Add(arenaPlayerID.Trim());
            }
        }

        string newProfileID = Guid.NewGuid().ToString("D");

        try
        {
            using var connection = new SQLite.SQLiteConnection(
                DatabasePath,
                SQLite.SQLiteOpenFlags.ReadWrite,
                false);

            connection.RunInTransaction(() =>
            {
                // Names are compared ignoring case, which is stricter than the table's binary
                // UNIQUE constraint.
                int duplicateCount = connection.ExecuteScalar<int>(
                    @"SELECT COUNT(*)
                FROM Profiles
                WHERE FirstStrikeUserID = ?
                AND ProfileName = ? COLLATE NOCASE;",
                    firstStrikeUserID,
                    normalizedName);

                if (duplicateCount > 0)
                {
                    throw new InvalidOperationException("A profile with that name already exists.");
                }

                connection.Execute(
                    "INSERT INTO Profiles (ProfileID, FirstStrikeUserID, ProfileName) VALUES (?, ?, ?);",
                    newProfileID,
                    firstStrikeUserID,
                    normalizedName);

                AssignHistoricalSourcesToProfile(
                    connection,
                    firstStrikeUserID,
                    newProfileID);

                foreach (string arenaPlayerID in uniqueArenaIDs)
                {
                    // OR IGNORE lets an Arena ID the user already holds pass through, while an ID
                    // not yet linked becomes a user-level link of this user here.
                    connection.Execute(
                        "INSERT OR IGNORE INTO ProfileArenaAccounts (FirstStrikeUserID, ProfileID, ArenaPlayerID) " +
                        "VALUES (?, NULL, ?);",
                        firstStrikeUserID,
                        arenaPlayerID);

                    // Plain insert: the profile was created just above, so it cannot yet have a
                    // row for this ID.
                    connection.Execute(
                        "INSERT INTO ProfileArenaAccounts (FirstStrikeUserID, ProfileID, ArenaPlayerID) " +
                        "VALUES (?, ?, ?);",
                        firstStrikeUserID,
                        newProfileID,
                        arenaPlayerID);
                }
            });

            profileID = newProfileID;
            return true;
        }
        catch (Exception exception)
        {
            LastError = "Unable to create profile: " + exception.Message;
            Debug.LogWarning(LastError);
            return false;
        }
    }

    // Replaces the complete Arena account assignment set for an existing profile.
    public bool TrySetProfileArenaAccounts(
        string firstStrikeUserID,
        string profileID,
        List<string> arenaPlayerIDs)
    {
        LastError = "";

        if (!IsInitialized ||
            string.IsNullOrWhiteSpace(firstStrikeUserID) ||
            string.IsNullOrWhiteSpace(profileID) ||
            arenaPlayerIDs == null)
        {
            LastError =
                "Unable to update profile Arena accounts: database is not initialized or required information is missing.";
            return false;
        }

        // Exact-text de-duplication after trimming; unlike TryCreateProfile, every ID must already
        // be a user-level link of this user.
        var selectedAccounts = new HashSet<string>(StringComparer.Ordinal);

        foreach (string arenaPlayerID in arenaPlayerIDs)
        {
            if (string.IsNullOrWhiteSpace(arenaPlayerID))
            {
                LastError =
                    "Unable to update profile Arena accounts: Arena player IDs cannot be empty.";
                return false;
            }

            selectedAccounts.Add(arenaPlayerID.Trim());
        }

        try
        {
            using var connection = new SQLite.SQLiteConnection(
                DatabasePath,
                SQLite.SQLiteOpenFlags.ReadWrite,
                false);

            connection.RunInTransaction(() =>
            {
                int profileMatches = connection.ExecuteScalar<int>(
                    "SELECT COUNT(*) FROM Profiles WHERE FirstStrikeUserID = ? AND ProfileID = ?;",
                    firstStrikeUserID,
                    profileID);

                if (profileMatches != 1)
                {
                    throw new InvalidOperationException(
                        "The selected profile does not belong to this First Strike user.");
                }

                // All IDs are checked before the delete, so one unlinked ID leaves the current
                // assignments as they were.
                foreach (string selectedAccount in selectedAccounts)
                {
                    int accountMatches = connection.ExecuteScalar<int>(
                        @"SELECT COUNT(*) FROM ProfileArenaAccounts
                    WHERE FirstStrikeUserID = ? AND ProfileID IS NULL AND ArenaPlayerID = ?;",
                        firstStrikeUserID,
                        selectedAccount);

                    if (accountMatches == 0)
                    {
                        throw new InvalidOperationException(
                            "Arena account '" + selectedAccount + "' is not linked to this First Strike user.");
                    }
                }

                // Replace-all: only this profile's assignment rows are removed, user-level links
                // stay, and an empty list leaves the profile with no Arena IDs.
                connection.Execute(
                    "DELETE FROM ProfileArenaAccounts WHERE FirstStrikeUserID = ? AND ProfileID = ?;",
                    firstStrikeUserID,
                    profileID);

                foreach (string selectedAccount in selectedAccounts)
                {
                    connection.Execute(
                        @"INSERT INTO ProfileArenaAccounts (FirstStrikeUserID, ProfileID, ArenaPlayerID)
                    VALUES (?, ?, ?);",
                        firstStrikeUserID,
                        profileID,
                        selectedAccount);
                }
            });

            return true;
        }
        catch (Exception exception)
        {
            LastError =
                "Unable to update profile Arena accounts: " +
                exception.Message;

            Debug.LogWarning(LastError);
            return false;
        }
    }

    // Renames an existing profile after verifying ownership and uniqueness.
    public bool TryRenameProfile(string firstStrikeUserID, string profileID, string newName)
    {
        LastError = "";

        if (!IsInitialized ||
            string.IsNullOrWhiteSpace(firstStrikeUserID) ||
            string.IsNullOrWhiteSpace(profileID) ||
            string.IsNullOrWhiteSpace(newName))
        {
            LastError = "Unable to rename profile: required information is missing.";
            return false;
        }

        string normalizedName = newName.Trim();

        try
        {
            using var connection = new SQLite.SQLiteConnection(
                DatabasePath,
                SQLite.SQLiteOpenFlags.ReadWrite,
                false);

            connection.RunInTransaction(() =>
            {
                int profileMatches = connection.ExecuteScalar<int>(
                    "SELECT COUNT(*) FROM Profiles WHERE FirstStrikeUserID = ? AND ProfileID = ?;",
                    firstStrikeUserID,
                    profileID);

                if (profileMatches != 1)
                {
                    throw new InvalidOperationException(
                        "The selected profile does not belong to this First Strike user.");
                }

                // Excludes the profile itself, so a rename that only changes letter case succeeds.
                int duplicateCount = connection.ExecuteScalar<int>(
                    @"SELECT COUNT(*)
                FROM Profiles
                WHERE FirstStrikeUserID = ?
                AND ProfileID != ?
                AND ProfileName = ? COLLATE NOCASE;",
                    firstStrikeUserID,
                    profileID,
                    normalizedName);

                if (duplicateCount > 0)
                {
                    throw new InvalidOperationException(
                        "A profile with that name already exists.");
                }

                connection.Execute(
                    "UPDATE Profiles SET ProfileName = ? WHERE FirstStrikeUserID = ? AND ProfileID = ?;",
                    normalizedName,
                    firstStrikeUserID,
                    profileID);
            });

            return true;
        }
        catch (Exception exception)
        {
            LastError = "Unable to rename profile: " + exception.Message;
            Debug.LogWarning(LastError);
            return false;
        }
    }

    // Deletes a profile and its Arena account assignments after verification.
    public bool TryDeleteProfile(string firstStrikeUserID, string profileID)
    {
        LastError = "";

        if (!IsInitialized ||
            string.IsNullOrWhiteSpace(firstStrikeUserID) ||
            string.IsNullOrWhiteSpace(profileID))
        {
            LastError = "Unable to delete profile: required information is missing.";
            return false;
        }

        try
        {
            using var connection = new SQLite.SQLiteConnection(
                DatabasePath,
                SQLite.SQLiteOpenFlags.ReadWrite,
                false);

            connection.RunInTransaction(() =>
            {
                // A user must keep at least one profile. This is tested before ownership, so a
                // user with one profile gets this message even for an unknown ID.
                int profileCount = connection.ExecuteScalar<int>(
                    "SELECT COUNT(*) FROM Profiles WHERE FirstStrikeUserID = ?;",
                    firstStrikeUserID);

                if (profileCount <= 1)
                {
                    throw new InvalidOperationException(
                        "At least one profile must remain on the First Strike account.");
                }

                int profileMatches = connection.ExecuteScalar<int>(
                    "SELECT COUNT(*) FROM Profiles WHERE FirstStrikeUserID = ? AND ProfileID = ?;",
                    firstStrikeUserID,
                    profileID);

                if (profileMatches != 1)
                {
                    throw new InvalidOperationException(
                        "The selected profile does not belong to this First Strike user.");
                }

                // Dependent rows are deleted explicitly before the profile row, so nothing keeps
                // referencing the removed ProfileID whether or not the connection enforces the ON
                // DELETE CASCADE clauses.
                connection.Execute(
                    "DELETE FROM ProfileWorkspaceExclusions WHERE FirstStrikeUserID = ? AND ProfileID = ?;",
                    firstStrikeUserID,
                    profileID);

                connection.Execute(
                    "DELETE FROM ProfileArenaAccounts WHERE FirstStrikeUserID = ? AND ProfileID = ?;",
                    firstStrikeUserID, profileID);

                connection.Execute(
                    "DELETE FROM ProfileHistoricalSources WHERE ProfileID = ?;",
                    profileID);

                connection.Execute(
                    "DELETE FROM Profiles WHERE FirstStrikeUserID = ? AND ProfileID = ?;",
                    firstStrikeUserID, profileID);
            });

            return true;
        }
        catch (Exception exception)
        {
            LastError = "Unable to delete profile: " + exception.Message;
            Debug.LogWarning(LastError);
            return false;
        }
    }

    // Returns the proposed profile name or a numbered duplicate.
    private string GetAvailableProfileName(
        SQLite.SQLiteConnection connection,
        string firstStrikeUserID,
        string proposedName)
    {
        // Blank proposals fall back to 'Profile'. The loop tries the base name, then appends (2),
        // (3) and so on until no profile of the user has that name ignoring case. Example: with
        // 'Main' and 'main (2)' taken, it returns 'Main (3)'.
        string baseName = string.IsNullOrWhiteSpace(proposedName) ? "Profile" : proposedName.Trim();
        string candidate = baseName;
        int suffix = 2;

        while (connection.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM Profiles WHERE FirstStrikeUserID = ? AND ProfileName = ? COLLATE NOCASE;",
            firstStrikeUserID, candidate) > 0)
        {
            candidate = baseName + " (" + suffix + ")";
            suffix++;
        }

        return candidate;
    }

    // Marks unclaimed Arena account identifiers before the Add Profile dialog is shown.
    public bool PrepareInitialArenaAccounts(
        string firstStrikeUserID,
        List<AccountSummary> accounts)
    {
        LastError = "";

        if (!IsInitialized)
        {
            LastError = "User database has not been initialized.";
            return false;
        }

        try
        {
            using var connection = new SQLite.SQLiteConnection(
                DatabasePath,
                SQLite.SQLiteOpenFlags.ReadOnly,
                false);

            // Sets IsAssigned on each summary in place: false when this user already holds the ID,
            // true when only another user holds it, false when nobody does. An ID held by both
            // this user and another reports false, since the first test wins.
            foreach (AccountSummary account in accounts)
            {
                int linkedCount = connection.ExecuteScalar<int>(
                    "SELECT COUNT(*) FROM ProfileArenaAccounts " +
                    "WHERE FirstStrikeUserID = ? AND ProfileID IS NULL AND ArenaPlayerID = ?;",
                    firstStrikeUserID,
                    account.PlayerId);

                if (linkedCount > 0)
                {
                    account.IsAssigned = false;
                    continue;
                }

                int otherUserCount = connection.ExecuteScalar<int>(
                    "SELECT COUNT(*) FROM ProfileArenaAccounts " +
                    "WHERE FirstStrikeUserID != ? AND ProfileID IS NULL AND ArenaPlayerID = ?;",
                    firstStrikeUserID,
                    account.PlayerId);

                account.IsAssigned = otherUserCount > 0;
            }

            return true;
        }
        catch (Exception exception)
        {
            LastError = "Unable to prepare Arena account list: " + exception.Message;
            Debug.LogWarning(LastError);
            return false;
        }
    }

    // Queries profiles belonging to the logged-in First Strike user.
    public bool TryQueryProfiles(string firstStrikeUserID, out List<PlayerIdentityScope>? profiles)
    {
        // Starts empty so callers get an empty list on failure despite the nullable out type.
        profiles = new List<PlayerIdentityScope>();

        LastError = "";

        if (!IsInitialized)
        {
            LastError = "User database has not been initialized.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(firstStrikeUserID))
        {
            LastError = "A First Strike user ID is required.";
            return false;
        }

        try
        {
            using var connection = new SQLite.SQLiteConnection(
                DatabasePath,
                SQLite.SQLiteOpenFlags.ReadOnly,
                false);

            // One row per profile and assignment; a profile without assignments still yields one
            // row with a NULL ArenaPlayerID through the LEFT JOIN. Because NULL never equals a
            // ProfileID, user-level links never appear here.
            var profileRecords = connection.Query<ProfileDatabaseRecord>(
                @"SELECT p.ProfileID, p.ProfileName, a.ArenaPlayerID
                FROM Profiles p
                LEFT JOIN ProfileArenaAccounts a ON a.ProfileID = p.ProfileID
                WHERE p.FirstStrikeUserID = ?
                ORDER BY p.ProfileName COLLATE NOCASE ASC, p.ProfileID, a.ArenaPlayerID;",
                firstStrikeUserID);

            foreach (ProfileDatabaseRecord record in profileRecords)
            {
                // Rows are merged by ProfileID with a linear search; the profiles list keeps the
                // ORDER BY sequence, name first, with each profile's Arena IDs in order.
                PlayerIdentityScope? profile = profiles.Find(
                    existing => existing.ProfileID == record.ProfileID);

                if (profile == null)
                {
                    profile = new PlayerIdentityScope
                    {
                        ProfileID = record.ProfileID,
                        Name = record.ProfileName,
                        ArenaPlayerIds = new List<string>()
                    };

                    profiles.Add(profile);
                }

                // Skips the empty value produced for profiles that have no assignments.
                if (!string.IsNullOrWhiteSpace(record.ArenaPlayerID))
                {
                    profile.ArenaPlayerIds.Add(record.ArenaPlayerID);
                }
            }

            return true;
        }
        catch (Exception exception)
        {
            LastError = "Unable to query profiles: " + exception.Message;
            Debug.LogWarning(LastError);
            return false;
        }
    }

    // Queries the WorkspaceIDs hidden for a specific local profile.
    public bool TryQueryProfileWorkspaceExclusions(
        string firstStrikeUserID,
        string profileID,
        out List<string> excludedWorkspaceIDs)
    {
        excludedWorkspaceIDs = new List<string>();
        LastError = "";

        if (!IsInitialized ||
            string.IsNullOrWhiteSpace(firstStrikeUserID) ||
            string.IsNullOrWhiteSpace(profileID))
        {
            LastError =
                "Unable to query workspace exclusions: database is not initialized or required information is missing.";
            return false;
        }

        try
        {
            using var connection =
                new SQLite.SQLiteConnection(
                    DatabasePath,
                    SQLite.SQLiteOpenFlags.ReadOnly,
                    false);

            int profileMatches = connection.ExecuteScalar<int>(
                @"SELECT COUNT(*)
                FROM Profiles
                WHERE FirstStrikeUserID = ? AND ProfileID = ?;",
                firstStrikeUserID,
                profileID);

            if (profileMatches != 1)
            {
                throw new InvalidOperationException(
                    "The selected profile does not belong to this First Strike user.");
            }

            // Returned in WorkspaceID order; an empty list means nothing is hidden for this
            // profile.
            excludedWorkspaceIDs = connection.QueryScalars<string>(
                @"SELECT WorkspaceID
                FROM ProfileWorkspaceExclusions
                WHERE FirstStrikeUserID = ? AND ProfileID = ?
                ORDER BY WorkspaceID;",
                firstStrikeUserID,
                profileID);

            return true;
        }
        catch (Exception exception)
        {
            LastError =
                "Unable to query workspace exclusions: " +
                exception.Message;

            Debug.LogWarning(LastError);
            return false;
        }
    }

    // Replaces the set of workspaces hidden for a specific local profile.
    public bool TrySetProfileWorkspaceExclusions(
        string firstStrikeUserID,
        string profileID,
        List<string> excludedWorkspaceIDs,
        List<string> allWorkspaceIDs,
        string requiredWorkspaceID)
    {
        LastError = "";

        if (!IsInitialized ||
            string.IsNullOrWhiteSpace(firstStrikeUserID) ||
            string.IsNullOrWhiteSpace(profileID) ||
            excludedWorkspaceIDs == null ||
            allWorkspaceIDs == null ||
            allWorkspaceIDs.Count == 0)
        {
            LastError =
                "Unable to save workspace exclusions: " +
                "database is not initialized or required information is missing.";
            return false;
        }

        // Both lists are parsed and normalized to "D" form in case-insensitive sets; an
        // unparseable ID in either list ends the call before the file is opened.
        var exclusions =
            new HashSet<string>(
                StringComparer.OrdinalIgnoreCase);

        foreach (string excludedWorkspaceID in excludedWorkspaceIDs)
        {
            if (!Guid.TryParse(excludedWorkspaceID, out Guid parsedExclusion))
            {
                LastError =
                    "Unable to save workspace exclusions: an invalid WorkspaceID was provided.";

                return false;
            }

            exclusions.Add(parsedExclusion.ToString("D"));
        }

        var availableWorkspaces =
            new HashSet<string>(
                StringComparer.OrdinalIgnoreCase);

        foreach (string workspaceID in allWorkspaceIDs)
        {
            if (!Guid.TryParse(workspaceID, out Guid parsedWorkspace))
            {
                LastError =
                    "Unable to save workspace exclusions: an invalid available WorkspaceID was provided.";

                return false;
            }

            availableWorkspaces.Add(parsedWorkspace.ToString("D"));
        }

        bool hasEnabledWorkspace = false;

        // Looks for any available workspace that is not excluded. Example: with A, B and C
        // available and B and C excluded, A remains enabled.
        foreach (string workspaceID in availableWorkspaces)
        {
            if (!exclusions.Contains(workspaceID))
            {
                hasEnabledWorkspace = true;
                break;
            }
        }

        if (!Guid.TryParse(
                requiredWorkspaceID,
                out Guid parsedRequiredWorkspace))
        {
            LastError =
                "Unable to save workspace exclusions: the required workspace ID is invalid.";

            return false;
        }

        string normalizedRequiredWorkspace =
            parsedRequiredWorkspace.ToString("D");

        // The required workspace must be in the available list and not excluded. With A and B
        // available and A required, excluding A fails here while excluding B passes.
        if (!availableWorkspaces.Contains(
                normalizedRequiredWorkspace) ||
            exclusions.Contains(
                normalizedRequiredWorkspace))
        {
            LastError =
                "Unable to save workspace exclusions: the Card Catalog must remain enabled.";

            return false;
        }

        // Tested after the required-workspace rule, so a request that excludes everything reports
        // the required-workspace message first.
        if (!hasEnabledWorkspace)
        {
            LastError =
                "Unable to save workspace exclusions: at least one workspace must remain enabled.";

            return false;
        }

        try
        {
            using var connection =
                new SQLite.SQLiteConnection(
                    DatabasePath,
                    SQLite.SQLiteOpenFlags.ReadWrite,
                    false);

            connection.RunInTransaction(() =>
            {
                int profileMatches = connection.ExecuteScalar<int>(
                    @"SELECT COUNT(*)
                    FROM Profiles
                    WHERE FirstStrikeUserID = ? AND ProfileID = ?;",
                    firstStrikeUserID,
                    profileID);

                if (profileMatches != 1)
                {
                    throw new InvalidOperationException(
                        "The selected profile does not belong to this First Strike user.");
                }

                // Replace-all: the profile's exclusions are cleared and the normalized set
                // written, so an empty exclusion list unhides every workspace.
                connection.Execute(
                    @"DELETE FROM ProfileWorkspaceExclusions
                    WHERE FirstStrikeUserID = ? AND ProfileID = ?;",
                    firstStrikeUserID,
                    profileID);

                foreach (string excludedWorkspaceID in exclusions)
                {
                    connection.Execute(
                        @"INSERT INTO ProfileWorkspaceExclusions
                        (FirstStrikeUserID, ProfileID, WorkspaceID)
                        VALUES (?, ?, ?);",
                        firstStrikeUserID,
                        profileID,
                        excludedWorkspaceID);
                }
            });

            return true;
        }
        catch (Exception exception)
        {
            LastError =
                "Unable to save workspace exclusions: " +
                exception.Message;

            Debug.LogWarning(LastError);
            return false;
        }
    }

    // Queries the highest What's New disclosure level already completed by a First Strike user.
    public WhatsNewViewLevel GetWhatsNewViewedLevel(string firstStrikeUserID, string version)
    {
        LastError = "";

        if (!IsInitialized)
        {
            LastError = "User database has not been initialized.";
            return WhatsNewViewLevel.None;
        }

        if (string.IsNullOrWhiteSpace(firstStrikeUserID) ||
            string.IsNullOrWhiteSpace(version))
        {
            return WhatsNewViewLevel.None;
        }

        try
        {
            using var connection = new SQLite.SQLiteConnection(
                DatabasePath,
                SQLite.SQLiteOpenFlags.ReadOnly,
                false);

            // COALESCE turns the empty result into 0 when the user has no row for this version,
            // and that 0 is cast like any stored level.
            int viewedLevel = connection.ExecuteScalar<int>(
                @"SELECT COALESCE(MAX(ViewedLevel), 0)
            FROM WhatsNewViewed
            WHERE FirstStrikeUserID = ?
                AND Version = ?;",
                firstStrikeUserID,
                version);

            // Values outside 0 to 3 fall back to None instead of being cast to an undefined enum
            // value.
            if (viewedLevel < 0 || viewedLevel > 3)
            {
                return WhatsNewViewLevel.None;
            }

            return (WhatsNewViewLevel)viewedLevel;
        }
        catch (Exception exception)
        {
            LastError = "Unable to query What's New viewed state: " + exception.Message;
            Debug.LogWarning(LastError);
            return WhatsNewViewLevel.None;
        }
    }

    // Records a What's New disclosure level for a First Strike user and release.
    public bool SetWhatsNewViewedLevel(
        string firstStrikeUserID,
        string version,
        WhatsNewViewLevel viewedLevel)
    {
        LastError = "";

        if (!IsInitialized)
        {
            LastError = "User database has not been initialized.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(firstStrikeUserID))
        {
            LastError = "A First Strike user ID is required.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(version))
        {
            LastError = "A version is required.";
            return false;
        }

        // Levels at or below None write nothing and still report success.
        if (viewedLevel <= WhatsNewViewLevel.None)
        {
            return true;
        }

        try
        {
            using var connection = new SQLite.SQLiteConnection(
                DatabasePath,
                SQLite.SQLiteOpenFlags.ReadWrite,
                false);

            // Upsert that only raises the level, because the DO UPDATE WHERE skips lower or equal
            // values. Example: with 2 stored, saving 1 keeps 2 and saving 3 stores 3.
            connection.Execute(
                @"INSERT INTO WhatsNewViewed
            (
                FirstStrikeUserID,
                Version,
                ViewedLevel
            )
            VALUES (?, ?, ?)
            ON CONFLICT
            (
                FirstStrikeUserID,
                Version
            )
            DO UPDATE SET
                ViewedLevel = excluded.ViewedLevel
            WHERE excluded.ViewedLevel > WhatsNewViewed.ViewedLevel;",
                firstStrikeUserID,
                version,
                (int)viewedLevel);

            return true;
        }
        catch (Exception exception)
        {
            LastError = "Unable to save What's New viewed state: " + exception.Message;
            Debug.LogWarning(LastError);
            return false;
        }
    }

    // Reads a saved user-interface setting for a First Strike user.
    public bool TryGetUserSetting(
        string firstStrikeUserID,
        string settingKey,
        out string value)
    {
        value = "";
        LastError = "";

        if (!IsInitialized)
        {
            LastError = "User database has not been initialized.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(firstStrikeUserID))
        {
            LastError = "A First Strike user ID is required.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(settingKey))
        {
            LastError = "A user setting key is required.";
            return false;
        }

        try
        {
            using var connection = new SQLite.SQLiteConnection(
                DatabasePath,
                SQLite.SQLiteOpenFlags.ReadOnly,
                false);

            var values = connection.QueryScalars<string>(
                @"SELECT SettingValue
            FROM UserSettings
            WHERE FirstStrikeUserID = ?
                AND SettingKey = ?
            LIMIT 1;",
                firstStrikeUserID,
                settingKey);

            // A missing key returns false with LastError left empty, which is how a caller can
            // tell it from a database failure.
            if (values.Count == 0)
            {
                return false;
            }

            value = values[0];
            return true;
        }
        catch (Exception exception)
        {
            LastError = "Unable to query user setting: " + exception.Message;
            Debug.LogWarning(LastError);
            return false;
        }
    }

    // Saves a user-interface setting for a First Strike user.
    public bool SetUserSetting(
        string firstStrikeUserID,
        string settingKey,
        string value)
    {
        LastError = "";

        if (!IsInitialized)
        {
            LastError = "User database has not been initialized.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(firstStrikeUserID))
        {
            LastError = "A First Strike user ID is required.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(settingKey))
        {
            LastError = "A user setting key is required.";
            return false;
        }

        try
        {
            using var connection = new SQLite.SQLiteConnection(
                DatabasePath,
                SQLite.SQLiteOpenFlags.ReadWrite,
                false);

            // Upsert keyed by user and setting key; a null value is stored as an empty string,
            // since the column is NOT NULL.
            connection.Execute(
                @"INSERT INTO UserSettings
            (
                FirstStrikeUserID,
                SettingKey,
                SettingValue
            )
            VALUES (?, ?, ?)
            ON CONFLICT
            (
                FirstStrikeUserID,
                SettingKey
            )
            DO UPDATE SET
                SettingValue = excluded.SettingValue;",
                firstStrikeUserID,
                settingKey,
                value ?? "");

            return true;
        }
        catch (Exception exception)
        {
            LastError = "Unable to save user setting: " + exception.Message;
            Debug.LogWarning(LastError);
            return false;
        }
    }
    /// <summary>
    /// Counts individual ratings, not cards: an oracle row holding both a Mechanics and a Favorite
    /// rating counts twice. Example: one card rated for both plus one print with a Design rating
    /// gives 3. CheckForNewRatingBadge compares this total with its thresholds.
    /// </summary>
    public bool TryGetCurrentRatingCount(string firstStrikeUserID, out int ratingCount)
    {
        ratingCount = 0;
        LastError = "";

        if (!IsInitialized || string.IsNullOrWhiteSpace(firstStrikeUserID))
        {
            LastError = "Unable to query rating count: database is not initialized or user ID is invalid.";
            return false;
        }

        try
        {
            using var connection = new SQLite.SQLiteConnection(
                DatabasePath,
                SQLite.SQLiteOpenFlags.ReadOnly,
                false);

            // The same user ID is bound three times, once per subquery placeholder.
            ratingCount = connection.ExecuteScalar<int>(
                @"SELECT
                (SELECT COUNT(*) FROM OracleRatings WHERE FirstStrikeUserID = ? AND MechanicsRating IS NOT NULL) +
                (SELECT COUNT(*) FROM OracleRatings WHERE FirstStrikeUserID = ? AND FavoriteRating IS NOT NULL) +
                (SELECT COUNT(*) FROM VersionRatings WHERE FirstStrikeUserID = ? AND DesignRating IS NOT NULL);",
                firstStrikeUserID,
                firstStrikeUserID,
                firstStrikeUserID);

            return true;
        }
        catch (Exception exception)
        {
            LastError = "Unable to query current rating count: " + exception.Message;
            Debug.LogWarning(LastError);
            return false;
        }
    }

    /// <summary>
    /// Reads both Oracle ratings for one card; a missing row returns true with both outputs null.
    /// </summary>
    public bool TryGetOracleRatings(
        string firstStrikeUserID,
        string oracleID,
        out int? mechanicsRating,
        out int? favoriteRating)
    {
        mechanicsRating = null;
        favoriteRating = null;
        LastError = "";

        if (!IsInitialized ||
            string.IsNullOrWhiteSpace(firstStrikeUserID) ||
            !Guid.TryParse(oracleID, out Guid parsedOracleID))
        {
            LastError = "Unable to query Oracle ratings: database is not initialized or identifiers are invalid.";
            return false;
        }

        try
        {
            using var connection =
                new SQLite.SQLiteConnection(
                    DatabasePath,
                    SQLite.SQLiteOpenFlags.ReadOnly,
                    false);

            // The oracle ID is normalized with the default GUID format, the same hyphenated form
            // the record methods store.
            var results = connection.Query<OracleRatingRecord>(
                @"SELECT MechanicsRating, FavoriteRating
            FROM OracleRatings
            WHERE FirstStrikeUserID = ? AND OracleID = ?
            LIMIT 1;",
                firstStrikeUserID,
                parsedOracleID.ToString());

            if (results.Count > 0)
            {
                mechanicsRating = results[0].MechanicsRating;
                favoriteRating = results[0].FavoriteRating;
            }

            return true;
        }
        catch (Exception exception)
        {
            LastError = "Unable to query Oracle ratings: " + exception.Message;
            Debug.LogWarning(LastError);
            return false;
        }
    }

    /// <summary>
    /// Reads the Design rating of one catalog print; a missing row and a NULL DesignRating both
    /// come back as null with a true result.
    /// </summary>
    public bool TryGetDesignRating(
        string firstStrikeUserID,
        string catalogID,
        out int? designRating)
    {
        designRating = null;
        LastError = "";

        if (!IsInitialized ||
            string.IsNullOrWhiteSpace(firstStrikeUserID) ||
            !Guid.TryParse(catalogID, out Guid parsedCatalogID))
        {
            LastError = "Unable to query Design rating: database is not initialized or identifiers are invalid.";
            return false;
        }

        try
        {
            using var connection =
                new SQLite.SQLiteConnection(
                    DatabasePath,
                    SQLite.SQLiteOpenFlags.ReadOnly,
                    false);

            var results = connection.Query<DesignRatingRecord>(
                @"SELECT DesignRating
            FROM VersionRatings
            WHERE FirstStrikeUserID = ? AND CatalogID = ?
            LIMIT 1;",
                firstStrikeUserID,
                parsedCatalogID.ToString());

            if (results.Count > 0)
            {
                designRating = results[0].DesignRating;
            }

            return true;
        }
        catch (Exception exception)
        {
            LastError = "Unable to query Design rating: " + exception.Message;
            Debug.LogWarning(LastError);
            return false;
        }
    }

    /// <summary>
    /// Stores a Mechanics rating from 1 to 5 and queues it for sync; the range test matches the
    /// queue table's CHECK.
    /// </summary>
    public bool TryRecordMechanicsRating(
        string firstStrikeUserID,
        string oracleID,
        int rating)
    {
        LastError = "";

        if (!IsInitialized ||
            string.IsNullOrWhiteSpace(firstStrikeUserID) ||
            !Guid.TryParse(oracleID, out Guid parsedOracleID) ||
            rating < 1 ||
            rating > 5)
        {
            LastError = "Unable to record Mechanics rating: database is not initialized or input is invalid.";
            return false;
        }

        try
        {
            string normalizedOracleID = parsedOracleID.ToString();
            string operationID = Guid.NewGuid().ToString("D");
            string updatedAtUtc = DateTimeOffset.UtcNow.ToString("O");

            using var connection =
                new SQLite.SQLiteConnection(
                    DatabasePath,
                    SQLite.SQLiteOpenFlags.ReadWrite,
                    false);

            // Read before the write to learn whether this card had no Mechanics rating yet; only
            // such a first rating leads to the badge check.
            bool isFirstMechanicsRating =
                connection.ExecuteScalar<int>(
                    @"SELECT COUNT(*) FROM OracleRatings
                  WHERE FirstStrikeUserID = ? AND OracleID = ? AND MechanicsRating IS NOT NULL;",
                    firstStrikeUserID,
                    normalizedOracleID) == 0;

            connection.RunInTransaction(() =>
            {
                // The conflict branch sets MechanicsRating alone, so an existing FavoriteRating in
                // the same row is kept.
                connection.Execute(
                    @"INSERT INTO OracleRatings (FirstStrikeUserID, OracleID, MechanicsRating)
                VALUES (?, ?, ?)
                ON CONFLICT (FirstStrikeUserID, OracleID)
                DO UPDATE SET MechanicsRating = excluded.MechanicsRating;",
                    firstStrikeUserID,
                    normalizedOracleID,
                    rating);

                // Replaces any pending Mechanics sync for this card with the new value and a new
                // OperationID. Example: rate 3 (operation A), a sync reads A, the user rates 5
                // (operation B); acknowledging A then deletes nothing and B stays pending.
                connection.Execute(
                    @"INSERT INTO RatingsSyncQueue
                (FirstStrikeUserID, RatingType, TargetID, DesiredRating, OperationID, UpdatedAtUtc)
                VALUES (?, 'Mechanics', ?, ?, ?, ?)
                ON CONFLICT (FirstStrikeUserID, RatingType, TargetID)
                DO UPDATE SET
                    DesiredRating = excluded.DesiredRating,
                    OperationID = excluded.OperationID,
                    UpdatedAtUtc = excluded.UpdatedAtUtc;",
                    firstStrikeUserID,
                    normalizedOracleID,
                    rating,
                    operationID,
                    updatedAtUtc);
            });

            // Runs after the commit; a failed count inside it is logged there and does not change
            // the result of this call.
            if (isFirstMechanicsRating)
            {
                CheckForNewRatingBadge(firstStrikeUserID);
            }

            return true;
        }
        catch (Exception exception)
        {
            LastError = "Unable to record Mechanics rating: " + exception.Message;
            Debug.LogWarning(LastError);
            return false;
        }
    }

    /// <summary>
    /// Same flow as the Mechanics rating, applied to the Favorite column and queued under rating
    /// type 'Favorite'.
    /// </summary>
    public bool TryRecordFavoriteRating(
        string firstStrikeUserID,
        string oracleID,
        int rating)
    {
        LastError = "";

        if (!IsInitialized ||
            string.IsNullOrWhiteSpace(firstStrikeUserID) ||
            !Guid.TryParse(oracleID, out Guid parsedOracleID) ||
            rating < 1 ||
            rating > 5)
        {
            LastError = "Unable to record Favorite rating: database is not initialized or input is invalid.";
            return false;
        }

        try
        {
            string normalizedOracleID = parsedOracleID.ToString();
            string operationID = Guid.NewGuid().ToString("D");
            string updatedAtUtc = DateTimeOffset.UtcNow.ToString("O");

            using var connection =
                new SQLite.SQLiteConnection(
                    DatabasePath,
                    SQLite.SQLiteOpenFlags.ReadWrite,
                    false);

            bool isFirstFavoriteRating =
                connection.ExecuteScalar<int>(
                    @"SELECT COUNT(*) FROM OracleRatings
                  WHERE FirstStrikeUserID = ? AND OracleID = ? AND FavoriteRating IS NOT NULL;",
                    firstStrikeUserID,
                    normalizedOracleID) == 0;

            connection.RunInTransaction(() =>
            {
                // The conflict branch sets FavoriteRating alone, leaving MechanicsRating intact.
                connection.Execute(
                    @"INSERT INTO OracleRatings (FirstStrikeUserID, OracleID, FavoriteRating)
                VALUES (?, ?, ?)
                ON CONFLICT (FirstStrikeUserID, OracleID)
                DO UPDATE SET FavoriteRating = excluded.FavoriteRating;",
                    firstStrikeUserID,
                    normalizedOracleID,
                    rating);

                connection.Execute(
                    @"INSERT INTO RatingsSyncQueue
                (FirstStrikeUserID, RatingType, TargetID, DesiredRating, OperationID, UpdatedAtUtc)
                VALUES (?, 'Favorite', ?, ?, ?, ?)
                ON CONFLICT (FirstStrikeUserID, RatingType, TargetID)
                DO UPDATE SET
                    DesiredRating = excluded.DesiredRating,
                    OperationID = excluded.OperationID,
                    UpdatedAtUtc = excluded.UpdatedAtUtc;",
                    firstStrikeUserID,
                    normalizedOracleID,
                    rating,
                    operationID,
                    updatedAtUtc);
            });

            if (isFirstFavoriteRating)
            {
                CheckForNewRatingBadge(firstStrikeUserID);
            }

            return true;
        }
        catch (Exception exception)
        {
            LastError = "Unable to record Favorite rating: " + exception.Message;
            Debug.LogWarning(LastError);
            return false;
        }
    }

    /// <summary>
    /// Design ratings are keyed by catalog print; the oracle ID must parse and is written only when
    /// the row is first inserted, since the conflict branch changes DesignRating alone.
    /// </summary>
    public bool TryRecordDesignRating(
        string firstStrikeUserID,
        string oracleID,
        string catalogID,
        int rating)
    {
        LastError = "";

        if (!IsInitialized ||
            string.IsNullOrWhiteSpace(firstStrikeUserID) ||
            !Guid.TryParse(oracleID, out Guid parsedOracleID) ||
            !Guid.TryParse(catalogID, out Guid parsedCatalogID) ||
            rating < 1 ||
            rating > 5)
        {
            LastError = "Unable to record Design rating: database is not initialized or input is invalid.";
            return false;
        }

        try
        {
            string normalizedOracleID = parsedOracleID.ToString();
            string normalizedCatalogID = parsedCatalogID.ToString();
            string operationID = Guid.NewGuid().ToString("D");
            string updatedAtUtc = DateTimeOffset.UtcNow.ToString("O");

            using var connection =
                new SQLite.SQLiteConnection(
                    DatabasePath,
                    SQLite.SQLiteOpenFlags.ReadWrite,
                    false);

            // The first-rating test is per catalog print, so rating a second print of a card
            // already rated counts as new.
            bool isFirstDesignRating =
                connection.ExecuteScalar<int>(
                    @"SELECT COUNT(*) FROM VersionRatings
                  WHERE FirstStrikeUserID = ? AND CatalogID = ? AND DesignRating IS NOT NULL;",
                    firstStrikeUserID,
                    normalizedCatalogID) == 0;

            connection.RunInTransaction(() =>
            {
                connection.Execute(
                    @"INSERT INTO VersionRatings (FirstStrikeUserID, CatalogID, OracleID, DesignRating)
                VALUES (?, ?, ?, ?)
                ON CONFLICT (FirstStrikeUserID, CatalogID)
                DO UPDATE SET DesignRating = excluded.DesignRating;",
                    firstStrikeUserID,
                    normalizedCatalogID,
                    normalizedOracleID,
                    rating);

                // The sync target for Design ratings is the catalog ID, not the oracle ID.
                connection.Execute(
                    @"INSERT INTO RatingsSyncQueue
                (FirstStrikeUserID, RatingType, TargetID, DesiredRating, OperationID, UpdatedAtUtc)
                VALUES (?, 'Design', ?, ?, ?, ?)
                ON CONFLICT (FirstStrikeUserID, RatingType, TargetID)
                DO UPDATE SET
                    DesiredRating = excluded.DesiredRating,
                    OperationID = excluded.OperationID,
                    UpdatedAtUtc = excluded.UpdatedAtUtc;",
                    firstStrikeUserID,
                    normalizedCatalogID,
                    rating,
                    operationID,
                    updatedAtUtc);
            });

            if (isFirstDesignRating)
            {
                CheckForNewRatingBadge(firstStrikeUserID);
            }

            return true;
        }
        catch (Exception exception)
        {
            LastError = "Unable to record Design rating: " + exception.Message;
            Debug.LogWarning(LastError);
            return false;
        }
    }

    /// <summary>
    /// Returns the oldest pending rating by UpdatedAtUtc, with OperationID breaking ties; the row
    /// stays queued until TryAcknowledgeRating removes it. An empty queue leaves the output null
    /// with a true result.
    /// </summary>
    public bool TryGetNextPendingRating(
        string firstStrikeUserID,
        out RatingSyncRecord? pendingRating)
    {
        pendingRating = null;
        LastError = "";

        if (!IsInitialized || string.IsNullOrWhiteSpace(firstStrikeUserID))
        {
            LastError = "Unable to query pending ratings: database is not initialized or user ID is invalid.";
            return false;
        }

        try
        {
            using var connection =
                new SQLite.SQLiteConnection(
                    DatabasePath,
                    SQLite.SQLiteOpenFlags.ReadOnly,
                    false);

            var results = connection.Query<RatingSyncRecord>(
                @"SELECT FirstStrikeUserID, RatingType, TargetID, DesiredRating, OperationID, UpdatedAtUtc
            FROM RatingsSyncQueue
            WHERE FirstStrikeUserID = ?
            ORDER BY UpdatedAtUtc ASC, OperationID ASC
            LIMIT 1;",
                firstStrikeUserID);

            if (results.Count > 0)
            {
                pendingRating = results[0];
            }

            return true;
        }
        catch (Exception exception)
        {
            LastError = "Unable to query pending ratings: " + exception.Message;
            Debug.LogWarning(LastError);
            return false;
        }
    }

    /// <summary>
    /// Deletes the queued row only while its OperationID still matches, so a rating replaced after
    /// it was read stays pending; deleting nothing still returns true.
    /// </summary>
    public bool TryAcknowledgeRating(RatingSyncRecord acknowledgedRating)
    {
        LastError = "";

        if (!IsInitialized ||
            acknowledgedRating == null ||
            string.IsNullOrWhiteSpace(acknowledgedRating.FirstStrikeUserID) ||
            string.IsNullOrWhiteSpace(acknowledgedRating.RatingType) ||
            string.IsNullOrWhiteSpace(acknowledgedRating.TargetID) ||
            string.IsNullOrWhiteSpace(acknowledgedRating.OperationID))
        {
            LastError = "Unable to acknowledge pending rating: database is not initialized or input is invalid.";
            return false;
        }

        try
        {
            using var connection =
                new SQLite.SQLiteConnection(
                    DatabasePath,
                    SQLite.SQLiteOpenFlags.ReadWrite,
                    false);

            connection.Execute(
                @"DELETE FROM RatingsSyncQueue
            WHERE FirstStrikeUserID = ?
                AND RatingType = ?
                AND TargetID = ?
                AND OperationID = ?;",
                acknowledgedRating.FirstStrikeUserID,
                acknowledgedRating.RatingType,
                acknowledgedRating.TargetID,
                acknowledgedRating.OperationID);

            return true;
        }
        catch (Exception exception)
        {
            LastError = "Unable to acknowledge pending rating: " + exception.Message;
            Debug.LogWarning(LastError);
            return false;
        }
    }
    /// <summary>
    /// Sets a badge notice only when the total lands exactly on 10, 100, 1000 or 10000, and runs
    /// only after a first rating of a kind, so changing an existing rating never triggers it.
    /// Example: with 9 ratings stored, a first Design rating of a print brings the total to 10 and
    /// raises the RatedCommon notice.
    /// </summary>
    private void CheckForNewRatingBadge(string firstStrikeUserID)
    {
        // TryGetCurrentRatingCount clears LastError, so a successful count leaves it empty even
        // after an earlier failure; on failure its message is logged with this component as
        // context.
        if (!TryGetCurrentRatingCount(firstStrikeUserID, out int ratingCount))
        {
            Debug.LogWarning(LastError, this);
            return;
        }

        BadgeDesign? newBadge =
            ratingCount switch
            {
                10 => BadgeDesign.RatedCommon,
                100 => BadgeDesign.RatedUncommon,
                1000 => BadgeDesign.RatedRare,
                10000 => BadgeDesign.RatedMythic,
                _ => null
            };

        if (newBadge.HasValue)
        {
            ScriptMGR.Instance.userSettingsMGR.SetNewBadgeNotice(newBadge.Value);
        }
    }
}
