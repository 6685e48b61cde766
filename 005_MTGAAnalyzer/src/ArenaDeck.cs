/*
 * Plain data holders for a deck and its cards: the deck keeps its id, name, format, version, flags
 * and tile id, and each card keeps a card id, a quantity and a section name.
 */
using System.Text.Json;

public class ArenaDeck
{
    public string DeckId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Format { get; set; } = "";

    public int Version { get; set; }

    public bool Favorite { get; set; }

    public int DeckTileId { get; set; }

    public bool IsNetDeck { get; set; }

    public List<DeckCard> Cards { get; } = new();
}

public class DeckCard
{
    public int CardId { get; set; }

    public int Quantity { get; set; }

    public string Section { get; set; } = "";
}
