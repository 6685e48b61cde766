/*
 * Saves the completed games found in a log line, adding the pre-match start time and deck
 * selection to each. Process trims the text to run from its first '{' to its last '}', has
 * MatchExtractor pull out the games, fills StartTime and the deck fields from preMatchInfo, and
 * hands each game to the repository. The return value counts the games the repository reports as
 * saved, so a line that is not a completed match returns 0.
 */
using MTGAAnalyzer.Database;
using MTGAAnalyzer.Models;
using MTGAAnalyzer.Parsers;
using MTGAAnalyzer.Services;

namespace MTGAAnalyzer.Parsers;

public class MatchProcessor
{
    private readonly MatchRepository repository;

    public MatchProcessor(MatchRepository repository)
    {
        this.repository = repository;
    }

    public int Process(string json, PreMatchInfo preMatchInfo)
    {
        int start = json.IndexOf('{');
        if (start < 0)
        {
            return 0;
        }

        // The span runs to the last closing brace; the extractor's own balanced scan may narrow it
        // further.
        int end = json.LastIndexOf('}');
        if (end < start)
        {
            return 0;
        }

        json = json.Substring(start, end - start + 1);

        var extractor = new MatchExtractor();

        var games = extractor.ExtractGames(json);

        int savedGames = 0;

        if (games != null)
        {
            foreach (var game in games)
            {
                // A start time with no match ID recorded is still used; one recorded for another
                // match is not.
                if (preMatchInfo.MatchId == null || game.MatchId == preMatchInfo.MatchId)
                {
                    game.StartTime = preMatchInfo.StartTime;
                }

                // A game that still has no start time is logged and skipped, not saved.
                if (!game.StartTime.HasValue)
                {
                    Console.WriteLine($"Unresolved match: {game.MatchId}, GameNumber: {game.GameNumber}, EndTime: {game.EndTime:O}. Missing StartTime; record not saved.");
                    continue;
                }

                // Deck fields apply only when the ids are equal and the selection was confirmed,
                // so a null pre-match id never matches here, unlike the start-time rule above.
                if (game.MatchId == preMatchInfo.MatchId && preMatchInfo.SelectedDeckConfirmed)
                {
                    game.DeckId = preMatchInfo.SelectedDeckId ?? "";
                    game.DeckVersion = preMatchInfo.PlayedDeckVersion;
                }

                if (repository.SaveGame(game))
                {
                    savedGames++;
                }
            }
        }

        return savedGames;
    }
}
