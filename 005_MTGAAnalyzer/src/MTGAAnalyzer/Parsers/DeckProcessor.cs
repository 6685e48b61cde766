/*
 * Turns deck JSON into deck records with an extractor it creates itself and passes them to a
 * repository supplied by the caller. ProcessSummary works through an array of summaries and folds
 * each save's outcome into DatabaseUpdateType flags. The played-deck methods take a single summary
 * and either resolve the stored version or only look it up.
 */
using System.Text.Json;
using MTGAAnalyzer.Parsers;
using MTGAAnalyzer.Services;

namespace MTGAAnalyzer.Parsers;

public class DeckProcessor
{
    private DeckExtractor extractor;
    private DeckRepository repository;

    public DeckProcessor(DeckRepository repository)
    {
        this.extractor = new DeckExtractor();
        this.repository = repository;
    }

    public DatabaseUpdateType ProcessSummary(
        JsonElement summaries,
        JsonElement decks)
    {
        DatabaseUpdateType result = DatabaseUpdateType.None;

        // EnumerateArray sits outside the try, so a summaries value that is not a JSON array
        // throws to the caller.
        foreach (var summary in summaries.EnumerateArray())
        {
            // A summary that fails to extract or save is logged and skipped, so the others are
            // still processed and the flags reflect only successful saves.
            try
            {
                var deck = extractor.ExtractDeck(summary, decks);
                var saveResult = repository.SaveDeck(deck);

                if (saveResult.DeckUpdated)
                {
                    result |= DatabaseUpdateType.Decks;
                }

                if (saveResult.DeckCardsUpdated)
                {
                    result |= DatabaseUpdateType.DeckCards;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        return result;
    }

    public DeckSaveResult ProcessPlayedDeck(
        JsonElement summary,
        JsonElement deckJson)
    {
        var deck = extractor.ExtractPlayedDeck(summary, deckJson);

        return repository.ResolvePlayedDeck(deck);
    }

    /// <summary>
    /// Same extraction as ProcessPlayedDeck, but the repository is only queried.
    /// </summary>
    public int? FindExistingPlayedVersion(JsonElement summary, JsonElement deckJson)
    {
        var deck = extractor.ExtractPlayedDeck(summary, deckJson);

        return repository.FindExistingPlayedVersion(deck);
    }
}
