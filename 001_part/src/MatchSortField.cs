/// <summary>
/// Lists the match fields offered for sorting, a subset of MatchField.
/// </summary>
public enum MatchSortField
{
    StartTime,
    EndTime,
    Opponent,
    ArenaEvent,
    Deck,
    Result
}
