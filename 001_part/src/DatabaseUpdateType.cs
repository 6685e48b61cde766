/*
 * Bit flags naming the kinds of database data updated; values combine, for example Decks |
 * DeckCards = 6.
 */
using System;

[Flags]
public enum DatabaseUpdateType
{
    None = 0,
    Accounts = 1 << 0,
    Decks = 1 << 1,
    DeckCards = 1 << 2,
    Matches = 1 << 3
}
