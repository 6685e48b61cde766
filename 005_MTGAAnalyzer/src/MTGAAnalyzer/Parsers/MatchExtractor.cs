/*
 * Reads one log line and, when it holds a completed-match room state event, builds one GameResult
 * per game of that match. ExtractGames cuts the first balanced {...} object out of the line,
 * parses it and checks the state type. ExtractCompletedGames then reads the players, the event and
 * the per-game results, and stamps every game with the match-level result. Any exception, from a
 * bad object, a missing property or a failed number parse, is logged and yields null, so callers
 * get null for both unrelated and malformed lines.
 */
using MTGAAnalyzer.Models;
using System.Text.Json;

namespace MTGAAnalyzer.Parsers;

public class MatchExtractor
{
    public List<GameResult>? ExtractGames(string jsonLine)
    {
        try
        {
            int start = jsonLine.IndexOf('{');
            if (start < 0)
                return null;

            int depth = 0;
            bool foundOpen = false;

            int end = -1;

            // Counts every brace character, including any inside string values; e.g. in "log
            // {"a":{}} tail" depth goes 1, 2, 1, 0 and end lands on the last brace, dropping the
            // tail.
            for (int i = start; i < jsonLine.Length; i++)
            {
                char c = jsonLine[i];

                if (c == '{')
                {
                    depth++;
                    foundOpen = true;
                }
                else if (c == '}')
                {
                    depth--;

                    if (foundOpen && depth == 0)
                    {
                        end = i;
                        break;
                    }
                }
            }

            // An object that never closes leaves end at -1, and the line is treated as not a match
            // event.
            if (end < 0)
                return null;

            jsonLine = jsonLine.Substring(start, end - start + 1);

            using var document = JsonDocument.Parse(jsonLine);

            var root = document.RootElement;

            var matchRoomState =
                root.GetProperty("matchGameRoomStateChangedEvent");

            var gameRoomInfo =
                matchRoomState.GetProperty("gameRoomInfo");

            var stateType =
                gameRoomInfo.GetProperty("stateType")
                    .GetString() ?? "";

            // Only completed-match states produce results; every other room state change returns
            // null, as unrelated lines do.
            if (stateType !=
                "MatchGameRoomStateType_MatchCompleted")
            {
                return null;
            }

            return ExtractCompletedGames(root, gameRoomInfo);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Match extraction failed: {ex.ToString()}");
            return null;
        }
    }

    private List<GameResult> ExtractCompletedGames(JsonElement root, JsonElement gameRoomInfo)
    {
        int gameNumber = 1;

        List<GameResult> results = new List<GameResult>();

        var gameRoomConfig = gameRoomInfo.GetProperty("gameRoomConfig");

        var reservedPlayers = gameRoomConfig.GetProperty("reservedPlayers");

        // Indexing throws if fewer than two players are reserved; player 1's eventId is used as
        // the event for the whole match.
        var player1 = reservedPlayers[0];
        var player2 = reservedPlayers[1];

        string player1Name = player1.GetProperty("playerName").GetString() ?? "";
        string player2Name = player2.GetProperty("playerName").GetString() ?? "";
        string player1Id = player1.GetProperty("userId").GetString() ?? "";
        string player2Id = player2.GetProperty("userId").GetString() ?? "";
        string arenaEvent = player1.GetProperty("eventId").GetString() ?? "";
        
        var finalMatchResult = gameRoomInfo.GetProperty("finalMatchResult");

        // Get the result list
        var resultList = finalMatchResult.GetProperty("resultList");

        // Find the match result
        var matchResult = resultList.EnumerateArray().First(r => r.GetProperty("scope").GetString() == ("MatchScope_Match"));

        // Build the GameResult objects
        foreach (var item in resultList.EnumerateArray())
        {
            // Only game-scope entries become results, and gameNumber counts just those, so games
            // are numbered 1, 2, 3 in array order.
            if ((item.GetProperty("scope").GetString() ?? "") != "MatchScope_Game") continue;

            // Every game gets the same EndTime, the event's timestamp string read as Unix
            // milliseconds and converted to local time; StartTime and the deck fields are left for
            // the caller.
            results.Add(new GameResult()
            {
                MatchId = finalMatchResult.GetProperty("matchId").GetString() ?? "",
                GameNumber = gameNumber++,
                EndTime = DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(root.GetProperty("timestamp").GetString() ?? "")).LocalDateTime,
                
                ArenaEvent = arenaEvent,

                Player1Id = player1Id,
                Player2Id = player2Id,
                Player1Name = player1Name,
                Player2Name = player2Name,


                WinningTeamId = item.GetProperty("winningTeamId").GetInt32(),
                ResultType = item.GetProperty("result").GetString() ?? "",
                ResultReason = item.GetProperty("reason").GetString() ?? "",
            });
        }

        // Add the overall match result data
        foreach (var result in results)
        {
            // Match-level values are copied after the loop because they are identical for each
            // game of the match.
            result.MatchWinningTeamId = matchResult.GetProperty("winningTeamId").GetInt32();
            result.MatchResultType = matchResult.GetProperty("result").GetString() ?? "";
            result.MatchResultReason = matchResult.GetProperty("reason").GetString() ?? "";
            result.MatchCompletedReason = finalMatchResult.GetProperty("matchCompletedReason").GetString() ?? "";
        }

        // An event with no game-scope entries returns an empty list, not null.
        return results;
    }


}
