/*
 * Holds Build's three ordered entry lists, which are created empty and filled in place.
 */
using System.Collections.Generic;

public class WhatsNewDisplayModel
{
    public List<WhatsNewEntry> NewToThisVersion { get; } = new List<WhatsNewEntry>();
    public List<WhatsNewEntry> ChangedSinceReviewing { get; } = new List<WhatsNewEntry>();
    public List<WhatsNewEntry> PreviousChanges { get; } = new List<WhatsNewEntry>();
}
