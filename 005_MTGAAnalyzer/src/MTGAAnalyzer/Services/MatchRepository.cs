namespace MTGAAnalyzer.Services;

using Microsoft.Data.Sqlite;
using MTGAAnalyzer.Models;

public class MatchRepository
{
    private readonly string connectionString;

    public MatchRepository(string databasePath)
    {
        connectionString =
            $"Data Source={databasePath}";
    }

    /// <summary>
    /// Each game is stored once per MatchId and GameNumber; false means that game was already
    /// recorded and nothing was written.
    /// </summary>
    public bool SaveGame(
        GameResult game)
    {
        if (MatchExists(game.MatchId, game.GameNumber))
        {
            return false;
        }

        InsertGame(game);

        return true;
    }

    public void InsertGame(GameResult game)
    {
        using var connection =
            new SqliteConnection(connectionString);

        connection.Open();

        var command = connection.CreateCommand();

        // OR REPLACE lets a direct InsertGame call overwrite an existing game row; SaveGame's
        // check stops that on its own path.
        command.CommandText =
@"INSERT OR REPLACE INTO Matches
(
    MatchId,
    GameNumber,
    StartTime,
    EndTime,
    ArenaEvent,
    DeckId,
    DeckVersion,
    Player1Name,
    Player2Name,
    Player1Id,
    Player2Id,
    WinningTeamId,
    ResultType,
    ResultReason,
    MatchWinningTeamId,
    MatchResultType,
    MatchResultReason,
    MatchCompletedReason
)
VALUES
(
    $matchId,
    $gameNumber,
    $startTime,
    $endTime,
    $arenaEvent,
    $deckId,
    $deckVersion,
    $player1Name,
    $player2Name,
    $player1Id,
    $player2Id,
    $winningTeamId,
    $resultType,
    $resultReason,
    $matchWinningTeamId,
    $matchResultType,
    $matchResultReason,
    $matchCompletedReason
);";

        command.Parameters.AddWithValue(
            "$matchId",
            game.MatchId);

        command.Parameters.AddWithValue(
            "$gameNumber",
            game.GameNumber);

        // Times are written as text in this fixed form so they sort in time order; a missing time
        // is stored as NULL.
        command.Parameters.AddWithValue(
            "$startTime",
            (object?)game.StartTime
                ?.ToString("yyyy-MM-dd HH:mm:ss")
            ?? DBNull.Value);

        command.Parameters.AddWithValue(
            "$endTime",
            (object?)game.EndTime
                ?.ToString("yyyy-MM-dd HH:mm:ss")
            ?? DBNull.Value);

        command.Parameters.AddWithValue(
            "$arenaEvent",
            game.ArenaEvent);

        // A blank or whitespace DeckId is stored as NULL, not as an empty string.
        command.Parameters.AddWithValue(
            "$deckId",
            string.IsNullOrWhiteSpace(game.DeckId)
                ? DBNull.Value
                : (object?)game.DeckId);

        command.Parameters.AddWithValue(
            "$deckVersion",
            (object?)game.DeckVersion ?? DBNull.Value);

        command.Parameters.AddWithValue(
            "$player1Name",
            game.Player1Name);

        command.Parameters.AddWithValue(
            "$player2Name",
            game.Player2Name);

        command.Parameters.AddWithValue(
            "$player1Id",
            game.Player1Id);

        command.Parameters.AddWithValue(
            "$player2Id",
            game.Player2Id);

        command.Parameters.AddWithValue(
            "$winningTeamId",
            game.WinningTeamId);

        command.Parameters.AddWithValue(
            "$resultType",
            game.ResultType);

        command.Parameters.AddWithValue(
            "$resultReason",
            game.ResultReason);

        command.Parameters.AddWithValue(
            "$matchWinningTeamId",
            game.MatchWinningTeamId);

        command.Parameters.AddWithValue(
            "$matchResultType",
            game.MatchResultType);

        command.Parameters.AddWithValue(
            "$matchResultReason",
            game.MatchResultReason);

        command.Parameters.AddWithValue(
            "$matchCompletedReason",
            game.MatchCompletedReason);

        command.ExecuteNonQuery();
    }

    public bool MatchExists(
        string matchId,
        int gameNumber)
    {
        using var connection = new Microsoft.Data.Sqlite.SqliteConnection(
            connectionString);

        connection.Open();

        var command = connection.CreateCommand();

        command.CommandText =
        @"SELECT COUNT(*)
        FROM Matches
        WHERE MatchId = $matchId
        AND GameNumber = $gameNumber;";

        command.Parameters.AddWithValue(
            "$matchId",
            matchId);

        command.Parameters.AddWithValue(
            "$gameNumber",
            gameNumber);

        // COUNT(*) always returns one row as long, so the cast does not meet null.
        long count = (long)
            command.ExecuteScalar()!;

        return count > 0;
    }
}
