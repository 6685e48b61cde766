/*
 * Works with the Accounts table in a SQLite database, and each method opens and closes its own
 * connection. SaveAccount checks whether the player id exists, then inserts only the id and name,
 * and reports whether a row was added. UpdateInventory sets the four wildcard counts for an
 * existing player id and reports whether a row matched. Rows for unknown players are never created
 * by the update.
 */
using MTGAAnalyzer.Models;
using Microsoft.Data.Sqlite;

namespace MTGAAnalyzer.Services
{
    public class AccountRepository
    {
        private readonly string connectionString;

        public AccountRepository(string databasePath)
        {
            connectionString = "Data Source=" + databasePath;
        }

        public bool SaveAccount(PlayerAccount account)
        {
            // An existing row is left as it is, so a name change is not written, and the method
            // returns false.
            if (AccountExists(account.PlayerId))
            {
                return false;
            }

            InsertAccount(account);

            return true;
        }

        public bool UpdateInventory(
            PlayerAccount account)
        {
            using var connection =
                new SqliteConnection(
                    connectionString
                );

            connection.Open();

            using var command =
                connection.CreateCommand();

            command.CommandText =
            @"UPDATE Accounts
SET
    WildCardCommons = $wildCardCommons,
    WildCardUnCommons = $wildCardUnCommons,
    WildCardRares = $wildCardRares,
    WildCardMythics = $wildCardMythics
WHERE PlayerId = $playerId;";

            // A null count must be passed as DBNull.Value for the column to be stored as SQL NULL.
            command.Parameters.AddWithValue(
                "$wildCardCommons",
                (object?)account.WildCardCommons ?? DBNull.Value
            );

            command.Parameters.AddWithValue(
                "$wildCardUnCommons",
                (object?)account.WildCardUnCommons ?? DBNull.Value
            );

            command.Parameters.AddWithValue(
                "$wildCardRares",
                (object?)account.WildCardRares ?? DBNull.Value
            );

            command.Parameters.AddWithValue(
                "$wildCardMythics",
                (object?)account.WildCardMythics ?? DBNull.Value
            );

            command.Parameters.AddWithValue(
                "$playerId",
                account.PlayerId
            );

            // Returns false when no row has this PlayerId, for example when the inventory arrives
            // before SaveAccount has run.
            return command.ExecuteNonQuery() > 0;
        }

        private bool AccountExists(
            string playerId)
        {
            using var connection =
                new SqliteConnection(
                    connectionString
                );

            connection.Open();

            using var command =
                connection.CreateCommand();

            command.CommandText =
            @"SELECT EXISTS
(
    SELECT 1
    FROM Accounts
    WHERE PlayerId = $playerId
);";

            command.Parameters.AddWithValue(
                "$playerId",
                playerId
            );

            // SELECT EXISTS yields 0 or 1, which the driver returns as a 64-bit integer.
            return Convert.ToInt64(
                command.ExecuteScalar()
            ) == 1;
        }

        private void InsertAccount(
            PlayerAccount account)
        {
            using var connection =
                new SqliteConnection(
                    connectionString
                );

            connection.Open();

            using var command =
                connection.CreateCommand();

            command.CommandText =
            @"INSERT INTO Accounts
(
    PlayerId,
    PlayerName
)
VALUES
(
    $playerId,
    $playerName
);";

            command.Parameters.AddWithValue(
                "$playerId",
                account.PlayerId
            );

            command.Parameters.AddWithValue(
                "$playerName",
                account.PlayerName
            );

            command.ExecuteNonQuery();
        }
    }
}
