/*
 * Turns one stored deck summary into a panel element whose values are text keyed by DeckField
 * names. Create builds the element from the column configs, then sets every field value. Counts
 * get group separators, nullable dates show in short general form or stay empty, and nonzero flags
 * become a checkmark. The design format has its underscores turned into spaces. Percentages go to
 * the shared formatter on ScriptMGR together with the matching column config, so their precision
 * follows each column's saved setting.
 */
using System.Collections.Generic;

/// <summary>
/// Adapts a persisted DeckSummary into a generic InfoPanelElement.
/// </summary>
public class DeckInfoPanelAdapter
{
    /// <summary>
    /// Shown for any nonzero flag; a zero flag yields an empty string rather than a negative
    /// marker.
    /// </summary>
    private const string Checkmark = "✓";

    /// <summary>
    /// Creates an InfoPanelElement from a DeckSummary.
    /// </summary>
    public InfoPanelElement Create(DeckSummary deck, List<FieldDisplayConfig> configs)
    {
        InfoPanelElement element = new InfoPanelElement(configs);

        // -----------------------------------------------------
        // BASIC SCALAR VALUES
        // -----------------------------------------------------

        element.SetValue(DeckField.DeckName.ToString(), deck.DeckName);
        element.SetValue(DeckField.VersionsPlayed.ToString(), deck.VersionsPlayed.ToString());
        element.SetValue(DeckField.VersionNumber.ToString(), deck.VersionNumber.ToString());
        element.SetValue(DeckField.DesignFormat.ToString(), FormatDesignFormat(deck.DesignFormat));

        element.SetValue(DeckField.ArenaFavorite.ToString(), deck.ArenaFavorite != 0 ? Checkmark : "");
        element.SetValue(DeckField.ArenaPrecon.ToString(), deck.ArenaPrecon != 0 ? Checkmark : "");
        // "N0" adds the culture's group separators and drops decimals, so 1234 shows as "1,234"
        // under en-US; VersionsPlayed and VersionNumber above use plain ToString with no
        // separators.
        element.SetValue(DeckField.GamesPlayed.ToString(), deck.GamesPlayed.ToString("N0"));

        // -----------------------------------------------------
        // DATE VALUES
        // -----------------------------------------------------

        element.SetValue(
            DeckField.FirstPlayed.ToString(),
            deck.FirstPlayed?.ToString("g") ?? "");

        // A null date gives an empty string; otherwise "g" gives the culture's short date plus
        // short time, with no seconds.
        element.SetValue(
            DeckField.LastPlayed.ToString(),
            deck.LastPlayed?.ToString("g") ?? "");

        // -----------------------------------------------------
        // AGGREGATE VALUES
        // -----------------------------------------------------

        element.SetValue(DeckField.UniqueOpponents.ToString(), deck.UniqueOpponents.ToString("N0"));
        element.SetValue(DeckField.GamesWon.ToString(), deck.GamesWon.ToString("N0"));
        element.SetValue(DeckField.GamesLost.ToString(), deck.GamesLost.ToString("N0"));

        // -----------------------------------------------------
        // PERCENTAGE VALUES
        // -----------------------------------------------------

        element.SetValue(DeckField.WinRate.ToString(), FormatPercentage(deck.WinRate, DeckField.WinRate, configs));
        // Each rate passes its own DeckField so that FormatPercentage can find that column's
        // config by name.
        element.SetValue(DeckField.EndWithVictory.ToString(), FormatPercentage(deck.EndWithVictory, DeckField.EndWithVictory, configs));
        element.SetValue(DeckField.EndWithConcede.ToString(), FormatPercentage(deck.EndWithConcede, DeckField.EndWithConcede, configs));
        element.SetValue(DeckField.EndWithTimeout.ToString(), FormatPercentage(deck.EndWithTimeout, DeckField.EndWithTimeout, configs));

        return element;
    }

    /// <summary>
    /// Converts stored Arena enum text into display text.
    /// </summary>
    private string FormatDesignFormat(string rawValue)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return "";
        }

        // Trim strips whitespace left by leading or trailing underscores, so "_A_B_" becomes "A
        // B"; null, empty or all-whitespace input returns "" before this line.
        return rawValue.Replace('_', ' ').Trim();
    }

    /// <summary>
    /// Formats a percentage value using the field's display decimal-place setting.
    /// </summary>
    private string FormatPercentage(double value, DeckField field, List<FieldDisplayConfig> configs)
    {
        // Find returns null when no config has this field id, and that null is handed to the
        // formatter as it is.
        FieldDisplayConfig config = configs.Find(candidate => candidate.FieldId == field.ToString());
        return ScriptMGR.Instance.tableValueFormatMGR.FormatPercentage(value, config);
    }
}
