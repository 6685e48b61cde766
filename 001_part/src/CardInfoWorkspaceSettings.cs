/*
 * Holds the card info widget's settings and repairs them after loading. Normalize replaces missing
 * sections with fresh ones and rebuilds Items so that it holds each supported id exactly once. The
 * stored order and flags are kept, and any absent default items are appended at the end. Normalize
 * returns whether anything was changed.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class CardInfoWorkspaceSettings
{
    public WidgetHeaderSettings Header { get; set; } =
        new WidgetHeaderSettings();

    public WorkspaceSourceSettings WorkspaceSources { get; set; } =
        new WorkspaceSourceSettings();

    public List<CardInfoItemSettings> Items { get; set; } =
        CreateDefaultItems();

    /// <summary>
    /// For example, Items [Set, Set, Foo] becomes Set followed by the other 15 default items in
    /// default order, and the method returns true. The second Set is a duplicate, and Foo is not
    /// among the 16 default ids.
    /// </summary>
    public bool Normalize()
    {
        bool changed = false;

        if (Header == null)
        {
            Header = new WidgetHeaderSettings();
            changed = true;
        }

        if (WorkspaceSources == null)
        {
            WorkspaceSources = new WorkspaceSourceSettings();
            changed = true;
        }

        if (WorkspaceSources.DisabledSourceIds == null)
        {
            WorkspaceSources.DisabledSourceIds =
                new List<string>();
            changed = true;
        }

        List<CardInfoItemSettings> defaults = CreateDefaultItems();
        if (Items == null)
        {
            // A null Items is simply reset to the defaults, so the filtering below is skipped.
            Items = defaults;
            return true;
        }

        // Ids are matched ordinally and case-sensitively, so "set" counts as unsupported and is
        // dropped.
        HashSet<string> supported =
            new HashSet<string>(StringComparer.Ordinal);
        HashSet<string> used =
            new HashSet<string>(StringComparer.Ordinal);
        List<CardInfoItemSettings> normalized =
            new List<CardInfoItemSettings>();

        foreach (CardInfoItemSettings item in defaults)
        {
            supported.Add(item.ItemId);
        }

        foreach (CardInfoItemSettings item in Items)
        {
            // The first entry with a given id wins. Later duplicates, nulls, blank ids and ids
            // outside the default list are all dropped.
            if (
                item == null
                || string.IsNullOrWhiteSpace(item.ItemId)
                || !supported.Contains(item.ItemId)
                || !used.Add(item.ItemId)
            )
            {
                changed = true;
                continue;
            }

            normalized.Add(item);
        }

        foreach (CardInfoItemSettings item in defaults)
        {
            if (used.Add(item.ItemId))
            {
                normalized.Add(item);
                changed = true;
            }
        }

        // Items is replaced only when something changed, so a list that is already valid keeps its
        // instance and order.
        if (changed)
        {
            Items = normalized;
        }

        return changed;
    }

    /// <summary>
    /// Builds new instances on every call, so the defaults never share objects with stored
    /// settings. ReleaseDate and FlavorText start hidden.
    /// </summary>
    private static List<CardInfoItemSettings> CreateDefaultItems()
    {
        return new List<CardInfoItemSettings>
        {
            new CardInfoItemSettings { ItemId = "CardName" },
            new CardInfoItemSettings { ItemId = "Set" },
            new CardInfoItemSettings { ItemId = "AdditionalSets" },
            new CardInfoItemSettings
            {
                ItemId = "ReleaseDate",
                Visible = false
            },
            new CardInfoItemSettings { ItemId = "Rarity" },
            new CardInfoItemSettings { ItemId = "TypeClassification" },
            new CardInfoItemSettings { ItemId = "CastingCost" },
            new CardInfoItemSettings { ItemId = "ColorsAndConnection" },
            new CardInfoItemSettings { ItemId = "PowerToughness" },
            new CardInfoItemSettings { ItemId = "OfficialText" },
            new CardInfoItemSettings
            {
                ItemId = "FlavorText",
                Visible = false
            },
            new CardInfoItemSettings { ItemId = "Languages" },
            new CardInfoItemSettings { ItemId = "ArtistName" },
            new CardInfoItemSettings { ItemId = "FormatLegality" },
            new CardInfoItemSettings { ItemId = "Keywords" },
            new CardInfoItemSettings { ItemId = "RelatedCards" }
        };
    }
}
