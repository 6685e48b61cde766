/*
 * Describes one game of a match, with fields that line up with the Matches table columns. The
 * match-level fields carry the same values on every game of a match, while the game-level fields
 * differ per game.
 */
namespace MTGAAnalyzer.Models;

public class GameResult
{
    // Match Level
    public string MatchId { get; set; } = "";
    public string ArenaEvent { get; set; } = "";
    public string DeckId { get; set; } = "";
    public string Player1Name { get; set; } = "";
    public string Player2Name { get; set; } = "";
    public string Player1Id { get; set; } = "";
    public string Player2Id { get; set; } = "";
    public string MatchResultType { get; set; } = "";
    public string MatchResultReason { get; set; } = "";
    public string MatchCompletedReason { get; set; } = "";
    public int MatchWinningTeamId { get; set; }


    // Game level
    public int GameNumber { get; set; }
    /// <summary>
    /// StartTime and DeckVersion are left null by extraction; MatchProcessor fills them from
    /// pre-match data and skips saving a game whose StartTime is still null.
    /// </summary>
    public DateTime? StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public int? DeckVersion { get; set; }
    public int WinningTeamId { get; set; }
    public string ResultType { get; set; } = "";
    public string ResultReason { get; set; } = "";
}
