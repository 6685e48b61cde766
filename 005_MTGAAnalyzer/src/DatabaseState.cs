/// <summary>
/// Flags recording which data categories changed, persisted as JSON.
/// </summary>
public class DatabaseState
{
    public bool AccountsUpdated { get; set; }
    public bool DeckCardsUpdated { get; set; }
    public bool DecksUpdated { get; set; }
    public bool MatchesUpdated { get; set; }
}
