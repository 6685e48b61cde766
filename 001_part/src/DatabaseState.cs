/// <summary>
/// Four flags, one each for accounts, decks, deck cards and matches.
/// </summary>
public class DatabaseState
{
    public bool AccountsUpdated { get; set; }
    public bool DecksUpdated { get; set; }
    public bool DeckCardsUpdated { get; set; }
    public bool MatchesUpdated { get; set; }
}
