/// <summary>
/// Lists deck fields, covering deck identity, Arena flags, play dates, win and loss counts, and how
/// games ended.
/// </summary>
public enum DeckField
{
    DeckName,
    VersionsPlayed,
    VersionNumber,
    DesignFormat,
    ArenaFavorite,
    ArenaPrecon,
    GamesPlayed,
    FirstPlayed,
    LastPlayed,
    UniqueOpponents,
    GamesWon,
    GamesLost,
    WinRate,
    EndWithVictory,
    EndWithConcede,
    EndWithTimeout
}
