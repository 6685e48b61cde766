/*
 * Holds one row of the deck table: a deck's identity, design settings and match statistics. Its
 * property names match the column aliases of DeckTableDatabaseQuery, so SQLite fills it by name.
 */
using System;

using UnityEngine;
using SQLite;
using TMPro;

public class DeckSummary : IDataTableRowRecord
{
    public string DeckId { get; set; } = "";

    public string DeckName { get; set; } = "";

    public int VersionsPlayed { get; set; }
    public int VersionNumber { get; set; }

    public string DesignFormat { get; set; } = "";

    public int ArenaFavorite { get; set; }
    public int ArenaPrecon { get; set; }

    public int GamesPlayed { get; set; }

    public DateTime? FirstPlayed { get; set; }
    public DateTime? LastPlayed { get; set; }

    public int UniqueOpponents { get; set; }

    public int GamesWon { get; set; }
    public int GamesLost { get; set; }

    /// <summary>
    /// WinRate and the three EndWith values are fractions from 0 to 1, such as 0.75, not percents.
    /// </summary>
    public double WinRate { get; set; }

    public double EndWithVictory { get; set; }
    public double EndWithConcede { get; set; }
    public double EndWithTimeout { get; set; }
}
