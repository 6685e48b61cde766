/// <summary>
/// Lists the deck fields offered for sorting, a subset of DeckField.
/// </summary>
public enum DeckSortField
{
    DeckName,
    VersionsPlayed,
    VersionNumber,
    ArenaFavorite,
    ArenaPrecon,
    GamesPlayed,
    FirstPlayed,
    LastPlayed,
    UniqueOpponents,
    GamesWon,
    WinRate
}
