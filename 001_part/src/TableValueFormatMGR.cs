/*
 * Turns raw table values into display text. Blank input becomes empty, the ArenaEvent and
 * ResultReason fields of Match rows get special wording, and other values pass through unchanged;
 * percentages use the standard "P" format.
 */
using System;
using UnityEngine;

public class TableValueFormatMGR : MonoBehaviour
{
    public string FormatPercentage(double value, FieldDisplayConfig config)
    {
        int decimalPlaces = config?.PercentageDecimalPlaces ?? 0;
        // Example: 0.256 with 1 decimal place formats as 25.6% in the current culture's style; a
        // null config gives 0 places.
        return value.ToString($"P{decimalPlaces}");
    }

    public string Format(TableRowType rowType, string fieldId, string rawValue)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return "";
        }

        if (rowType == TableRowType.Match && fieldId == MatchField.ArenaEvent.ToString())
        {
            // Example: "Quick_Draft_" becomes "Quick Draft " and then "Quick Draft".
            return rawValue.Replace('_', ' ').Trim();
        }

        if (rowType == TableRowType.Match && fieldId == MatchField.ResultReason.ToString())
        {
            return FormatResultReason(rawValue);
        }

        return rawValue;
    }

    private string FormatResultReason(string rawValue)
    {
        return rawValue switch
        {
            "ResultReason_Concede" => "Conceded",
            "ResultReason_Game" => "Victory",
            "ResultReason_Timeout" => "Timeout",
            _ => rawValue
        };
    }

    public string FormatResultReason(string rawValue, string result)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return "";
        }

        // Win and Loss pick side-specific wording. Any other result, such as null, uses the
        // one-argument mapping, so ResultReason_Game then reads "Victory".
        return (rawValue, result) switch
        {
            ("ResultReason_Concede", "Win") => "Opp Conceded",
            ("ResultReason_Concede", "Loss") => "Conceded",
            ("ResultReason_Game", "Win") => "Victory",
            ("ResultReason_Game", "Loss") => "Defeat",
            ("ResultReason_Timeout", "Win") => "Opp Timeout",
            ("ResultReason_Timeout", "Loss") => "Timed Out",
            _ => FormatResultReason(rawValue)
        };
    }
}
