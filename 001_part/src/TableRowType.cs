/// <summary>
/// Enumerates the two kinds of table rows: matches and decks.
/// </summary>
public enum TableRowType
{
    Match,
    Deck
}
