/// <summary>
/// Lists the match fields, including opponent, event, deck, result and timing.
/// </summary>
public enum MatchField
{
    Opponent,
    ArenaEvent,
    Deck,
    DeckVersion,
    GameNumber,
    Result,
    ResultReason,
    Date,
    StartTime,
    EndTime,
    Duration
}
