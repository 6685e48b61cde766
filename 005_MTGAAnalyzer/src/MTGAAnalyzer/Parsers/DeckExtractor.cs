/*
 * Maps deck JSON into ArenaDeck objects with their card lists. ExtractDeck reads a summary plus an
 * object of card lists keyed by deck id, and marks the result as version 0. ExtractPlayedDeck
 * reads a summary plus the card lists directly; it sets no version and skips the tile and net-deck
 * fields. Both share the same attribute loop and fill cards through ExtractCards.
 */
namespace MTGAAnalyzer.Parsers;

using System.Text.Json;

public class DeckExtractor
{
    public ArenaDeck ExtractDeck(
        JsonElement summary,
        JsonElement decks)
    {
        JsonElement attributes =
            summary.GetProperty("Attributes");

        var deck = new ArenaDeck();

        // Version 0 is the slot that DeckRepository.SaveDeck treats as the current copy of a deck,
        // replaced in place.
        deck.Version = 0;

        deck.DeckId =
            summary.GetProperty("DeckId").GetString() ?? "";

        deck.Name =
            summary.GetProperty("Name").GetString() ?? "";

        if (summary.TryGetProperty(
            "DeckTileId",
            out JsonElement tile))
        {
            deck.DeckTileId =
                tile.GetInt32();
        }

        if (summary.TryGetProperty(
            "IsNetDeck",
            out JsonElement net))
        {
            deck.IsNetDeck =
                net.GetBoolean();
        }

        // Attributes is an array of name/value objects whose values are strings, and names other
        // than Format and IsFavorite are ignored. bool.Parse accepts only true or false, in any
        // letter case, and throws on anything else.
        foreach (JsonElement attribute in attributes.EnumerateArray())
        {
            string? name =
                attribute.GetProperty("name").GetString();

            if (name == "Format")
            {
                deck.Format =
                    attribute.GetProperty("value").GetString() ?? "";
            }
            else if (name == "IsFavorite")
            {
                deck.Favorite =
                    bool.Parse(
                        attribute.GetProperty("value").GetString()!);
            }
        }

        // The card lists are looked up by this deck's id, so the decks object must have an entry
        // for it or GetProperty throws.
        JsonElement deckCards =
            decks.GetProperty(deck.DeckId);

        ExtractCards(
            deckCards,
            "MainDeck",
            deck);

        ExtractCards(
            deckCards,
            "Sideboard",
            deck);

        ExtractCards(
            deckCards,
            "CommandZone",
            deck);

        ExtractCards(
            deckCards,
            "Companions",
            deck);

        return deck;
    }

    /// <summary>
    /// Appends to deck.Cards rather than replacing, and tags each card with the section name as
    /// given. The section array must exist. A card listed twice yields two entries, which
    /// DeckRepository's card comparison sums.
    /// </summary>
    private void ExtractCards(
        JsonElement deckJson,
        string section,
        ArenaDeck deck)
    {
        foreach (
            JsonElement card
                in deckJson.GetProperty(section).EnumerateArray())
        {
            deck.Cards.Add(
                new DeckCard
                {
                    Section = section,

                    CardId =
                        card.GetProperty("cardId").GetInt32(),

                    Quantity =
                        card.GetProperty("quantity").GetInt32()
                });
        }
    }

    /// <summary>
    /// Unlike ExtractDeck, leaves Version, DeckTileId and IsNetDeck at their ArenaDeck defaults.
    /// The card JSON is used as passed instead of being looked up by deck id.
    /// </summary>
    public ArenaDeck ExtractPlayedDeck(
        JsonElement summary,
        JsonElement deckJson)
    {
        var attributes =
            summary.GetProperty("Attributes");

        var deck = new ArenaDeck();

        deck.DeckId = summary.GetProperty("DeckId").GetString() ?? "";
        deck.Name = summary.GetProperty("Name").GetString() ?? "";

        foreach (var attribute in attributes.EnumerateArray())
        {
            var name = attribute.GetProperty("name").GetString();

            if (name == "Format")
            {
                deck.Format = attribute.GetProperty("value").GetString() ?? "";
            }
            else if (name == "IsFavorite")
            {
                deck.Favorite = bool.Parse(
                    attribute.GetProperty("value").GetString()!);
            }
        }

        ExtractCards(deckJson, "MainDeck", deck);
        ExtractCards(deckJson, "Sideboard", deck);
        ExtractCards(deckJson, "CommandZone", deck);
        ExtractCards(deckJson, "Companions", deck);

        return deck;
    }

}
