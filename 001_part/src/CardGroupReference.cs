/*
 * Immutable data describing a card group: a group holds ordered sections, each section holds
 * entries, and each entry either points at a card version with a positive quantity or carries text
 * to show in place of a missing version. The constructors copy incoming sequences into read-only
 * lists and replace null names with empty strings.
 */
using System;
using System.Collections.Generic;

public sealed class CardGroupReference
{
    public string GroupId { get; }
    public string DisplayName { get; }
    public IReadOnlyList<CardGroupSection> Sections { get; }

    public CardGroupReference(
        string groupId,
        string displayName,
        IEnumerable<CardGroupSection> sections)
    {
        if (string.IsNullOrWhiteSpace(groupId))
        {
            throw new ArgumentException("A card group ID is required.", nameof(groupId));
        }

        GroupId = groupId;
        DisplayName = displayName ?? string.Empty;
        // Copying into a new list means later changes to the caller's collection do not alter the
        // group; a null sequence throws instead of giving an empty group.
        Sections = new List<CardGroupSection>(
            sections ?? throw new ArgumentNullException(nameof(sections))).AsReadOnly();
    }
}

public sealed class CardGroupSection
{
    public string SectionId { get; }
    public string DisplayName { get; }
    public IReadOnlyList<CardGroupEntry> Entries { get; }

    public CardGroupSection(
        string sectionId,
        string displayName,
        IEnumerable<CardGroupEntry> entries)
    {
        SectionId = sectionId ?? string.Empty;
        DisplayName = displayName ?? string.Empty;
        Entries = new List<CardGroupEntry>(
            entries ?? throw new ArgumentNullException(nameof(entries))).AsReadOnly();
    }
}

public sealed class CardGroupEntry
{
    public CardVersion CardVersion { get; }
    public int Quantity { get; }
    public string UnavailableText { get; }
    public bool IsAvailable => CardVersion != null;

    public CardGroupEntry(CardVersion cardVersion, int quantity = 1,
        string unavailableText = "")
    {
        if (quantity <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(quantity));
        }

        // An entry with no card version is valid only with non-blank display text, so an entry
        // whose IsAvailable is false always has text to show.
        if (cardVersion == null &&
            string.IsNullOrWhiteSpace(unavailableText))
        {
            throw new ArgumentException(
                "An unavailable card entry requires display text.",
                nameof(unavailableText));
        }

        CardVersion = cardVersion;
        Quantity = quantity;
        UnavailableText = unavailableText ?? string.Empty;
    }
}
