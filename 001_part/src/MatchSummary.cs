using System;

/// <summary>
/// One game row of the match table: the Matches columns plus the deck name joined from Decks.
/// Property names match the column names so SQLite-net can map them. Team ids and the game number
/// are kept as text because the columns store them as text ("1", "2").
/// </summary>
public class MatchSummary : IDataTableRowRecord
{
    public string MatchId { get; set; } = "";
    public string GameNumber { get; set; } = "";

    public DateTime? StartTime { get; set; }
    public DateTime? EndTime { get; set; }

    public string ArenaEvent { get; set; } = "";

    public string DeckId { get; set; } = "";
    public int? DeckVersion { get; set; }

    /// <summary>
    /// Null when the played deck version has no Decks row.
    /// </summary>
    public string DeckName { get; set; }

    public string Player1Name { get; set; } = "";
    public string Player2Name { get; set; } = "";
    public string Player1Id { get; set; } = "";
    public string Player2Id { get; set; } = "";
    public string WinningTeamId { get; set; } = "";

    public string ResultType { get; set; } = "";
    public string ResultReason { get; set; } = "";

    public string MatchWinningTeamId { get; set; } = "";
    public string MatchResultType { get; set; } = "";
    public string MatchResultReason { get; set; } = "";
    public string MatchCompletedReason { get; set; } = "";
}
