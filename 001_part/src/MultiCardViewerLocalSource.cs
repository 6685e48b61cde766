/// <summary>
/// Local card sources for the multi-card viewer: none, the deck collection, or a deck.
/// </summary>
public enum MultiCardViewerLocalSource
{
    None,
    DeckCollection,
    Deck
}
