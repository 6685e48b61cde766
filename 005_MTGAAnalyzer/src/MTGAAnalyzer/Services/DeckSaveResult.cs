/*
 * Reports what a deck save changed and which deck version was used.
 */
namespace MTGAAnalyzer.Services;

public class DeckSaveResult
{
    public bool DeckUpdated
    {
        get;
        set;
    }

    public bool DeckCardsUpdated
    {
        get;
        set;
    }

    /// <summary>
    /// Only ResolvePlayedDeck sets this; SaveDeck leaves it at 0.
    /// </summary>
    public int Version
    {
        get;
        set;
    }
}
