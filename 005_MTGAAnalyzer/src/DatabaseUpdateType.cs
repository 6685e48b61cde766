/*
 * Bit flags for which tables a step changed, combined with |.
 */
using System;

[Flags]
public enum DatabaseUpdateType
{
    None = 0,

    Accounts = 1,
    Decks = 2,
    DeckCards = 4,
    Matches = 8
}
