/*
 * Pre-match context passed between log blocks: the chosen deck and its summary as JSON, whether
 * the loaded deck matched, match id, start time and played deck version.
 */
using System;
using System.Text.Json;

public class PreMatchInfo
{
    public bool SelectedDeckConfirmed { get; set; }

    public DateTime? StartTime { get; set; }
    public int? PlayedDeckVersion { get; set; }
    public JsonElement? SelectedDeck { get; set; }
    public JsonElement? SelectedDeckSummary { get; set; }

    public string? MatchId { get; set; }

    public string? SelectedDeckId { get; set; }
}
