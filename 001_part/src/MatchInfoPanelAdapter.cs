/*
 * Turns one MatchSummary into an InfoPanelElement. Each match field is computed as a string and
 * handed to the panel under its MatchField name, and the panel ignores any field the configs leave
 * out. The identity scope decides which player is the user.
 */
using System.Collections.Generic;
using UnityEngine;

public class MatchInfoPanelAdapter : MonoBehaviour
{
    public InfoPanelElement Create(
        MatchSummary match,
        PlayerIdentityScope identityScope,
        List<FieldDisplayConfig> configs)
    {
        // Computed first because the result reason text is also formatted from it.
        string result = GetResult(match, identityScope);
        InfoPanelElement panel = new InfoPanelElement(configs);

        panel.SetValue(MatchField.Opponent.ToString(), GetOpponentName(match, identityScope));
        panel.SetValue(
            MatchField.ArenaEvent.ToString(),
            ScriptMGR.Instance.tableValueFormatMGR.Format(
                TableRowType.Match,
                MatchField.ArenaEvent.ToString(),
                match.ArenaEvent)
        );
        panel.SetValue(MatchField.Deck.ToString(), match.DeckName);
        panel.SetValue(MatchField.DeckVersion.ToString(), match.DeckVersion?.ToString() ?? "");
        panel.SetValue(MatchField.GameNumber.ToString(), match.GameNumber);
        panel.SetValue(MatchField.Result.ToString(), result);
        panel.SetValue(
            MatchField.ResultReason.ToString(),
            ScriptMGR.Instance.tableValueFormatMGR.FormatResultReason(match.ResultReason, result)
        );
        // The date and times use the culture's short date ("d") and short time ("t") formats. A
        // missing time gives an empty string.
        panel.SetValue(MatchField.Date.ToString(), match.StartTime?.ToString("d") ?? "");
        panel.SetValue(MatchField.StartTime.ToString(), match.StartTime?.ToString("t") ?? "");
        panel.SetValue(MatchField.EndTime.ToString(), match.EndTime?.ToString("t") ?? "");
        // Null when either time is missing. Otherwise, for example, 1 h 5 min 9 s is shown as
        // 1:05:09.
        panel.SetValue(MatchField.Duration.ToString(), (match.EndTime - match.StartTime)?.ToString(@"h\:mm\:ss") ?? "");

        return panel;
    }

    private string GetOpponentName(
        MatchSummary match,
        PlayerIdentityScope identityScope)
    {
        // Player1 is checked first, so when both players are in scope, the opponent is Player2.
        if (identityScope.ContainsArenaPlayer(match.Player1Id))
        {
            return match.Player2Name;
        }
        if (identityScope.ContainsArenaPlayer(match.Player2Id))
        {
            return match.Player1Name;
        }

        return "";
    }

    private string GetResult(
        MatchSummary match,
        PlayerIdentityScope identityScope)
    {
        if (string.IsNullOrWhiteSpace(match.MatchWinningTeamId))
        {
            return "";
        }

        // Team id "1" is taken as Player1's side and "2" as Player2's, and any other winning id
        // counts as a loss for the user. A match with no winner, or with no user in scope, gives
        // an empty result.
        if (identityScope.ContainsArenaPlayer(match.Player1Id))
        {
            return match.MatchWinningTeamId == "1"
                ? "Win"
                : "Loss";
        }

        if (identityScope.ContainsArenaPlayer(match.Player2Id))
        {
            return match.MatchWinningTeamId == "2"
                ? "Win"
                : "Loss";
        }

        return "";
    }
}
