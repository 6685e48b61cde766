/// <summary>
/// Plain data for a match: ids, event, player and opponent names and ids, optional start and end
/// times, and a status. Strings default to empty.
/// </summary>
public class MatchInfo
{
    public string MatchId { get; set; } = "";
    public string EventId { get; set; } = "";
    public DateTime? StartTime { get; set; }
    public DateTime? EndTime { get; set; }

    public string PlayerName { get; set; } = "";
    public string OpponentName { get; set; } = "";

    public string PlayerId { get; set; } = "";
    public string OpponentId { get; set; } = "";

    public string Status { get; set; } = "";
}
