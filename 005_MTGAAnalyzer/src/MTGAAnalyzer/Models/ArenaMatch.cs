/*
 * Holds one match's ids, players, team ids, timing and result as settable properties, with strings
 * defaulting to empty instead of null.
 */
namespace MTGAAnalyzer.Models;

public class ArenaMatch
{
    public string MatchId { get; set; } = "";

    public string QueueType { get; set; } = "";

    public string Format { get; set; } = "";

    public string Player1Name { get; set; } = "";
    public string Player2Name { get; set; } = "";
    public string Player1Id { get; set; } = "";
    public string Player2Id { get; set; } = "";

    public DateTime StartTime { get; set; }
    public DateTime? EndTime { get; set; }

    public int Player1TeamId { get; set; }
    public int Player2TeamId { get; set; }

    public int WinningTeamId { get; set; }

    public string ResultType { get; set; } = "";
    public string ResultReason { get; set; } = "";

    /// <summary>
    /// Whole seconds from StartTime to EndTime, truncated by the int cast, e.g. a 95.7-second gap
    /// gives 95; 0 while EndTime is unset.
    /// </summary>
    public int DurationSeconds =>
        EndTime.HasValue
            ? (int)(EndTime.Value - StartTime).TotalSeconds
            : 0;
}
