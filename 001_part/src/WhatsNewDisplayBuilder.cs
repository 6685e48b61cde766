/*
 * Turns a What's New catalog into a three-part display model for the user's chosen view level.
 * Build filters entries by significance, sorts them newest version first, then sorts each section
 * by DisplayOrder, and splits them against the current version and the per-version view level held
 * in the state store. MarkDisplayedVersionsViewed takes a model from Build and raises the stored
 * level of each shown version to the selected level. Version ordering comes from
 * WhatsNewVersionUtility throughout.
 */
using System.Collections.Generic;
using System.Linq;

public class WhatsNewDisplayBuilder
{
    /// <summary>
    /// Created once in the constructor; it is shared by Build's comparisons and by the sort
    /// comparer.
    /// </summary>
    private readonly WhatsNewVersionUtility versionUtility;

    public WhatsNewDisplayBuilder()
    {
        versionUtility = new WhatsNewVersionUtility();
    }

    public WhatsNewDisplayModel Build(WhatsNewCatalog catalog, string currentVersion, WhatsNewViewLevel selectedViewLevel, IWhatsNewViewStateStore viewStateStore)
    {
        WhatsNewDisplayModel model = new WhatsNewDisplayModel();
        // Entries are sorted with the newest version first, then by ascending DisplayOrder within
        // a version, and each model list keeps this order.
        List<WhatsNewEntry> visibleEntries = catalog.Entries
            .Where(entry => IsVisible(entry.Significance, selectedViewLevel))
            .OrderByDescending(entry => entry.Version, new VersionComparer(versionUtility))
            .ThenBy(entry => entry.DisplayOrder)
            .ToList();

        foreach (WhatsNewEntry entry in visibleEntries)
        {
            // Entries newer than currentVersion are skipped, entries for exactly that version go
            // to NewToThisVersion, and only older entries consult the view-state store.
            int comparison = versionUtility.Compare(entry.Version, currentVersion);

            if (comparison > 0)
            {
                continue;
            }

            if (comparison == 0)
            {
                model.NewToThisVersion.Add(entry);

                continue;
            }

            // Example: a SignificantChange entry for 1.2.0 needs Significant (2); if 1.2.0 was
            // stored as Features (1), then 2 > 1 and the entry lands in ChangedSinceReviewing.
            WhatsNewViewLevel viewedLevel = viewStateStore.GetViewedLevel(entry.Version);
            WhatsNewViewLevel requiredLevel = GetRequiredViewLevel(entry.Significance);

            if (requiredLevel > viewedLevel)
            {
                model.ChangedSinceReviewing.Add(entry);
            }
            else
            {
                model.PreviousChanges.Add(entry);
            }
        }

        return model;
    }

    /// <summary>
    /// Only raises stored levels, never lowers them; for example, a version stored at All stays All
    /// when the selected level is Features.
    /// </summary>
    public void MarkDisplayedVersionsViewed(WhatsNewDisplayModel model, WhatsNewViewLevel selectedViewLevel, IWhatsNewViewStateStore viewStateStore)
    {
        // Distinct compares version strings exactly, so each version is read and written at most
        // once.
        List<string> displayedVersions = model.NewToThisVersion
            .Concat(model.ChangedSinceReviewing)
            .Concat(model.PreviousChanges)
            .Select(entry => entry.Version)
            .Distinct()
            .ToList();

        foreach (string version in displayedVersions)
        {
            WhatsNewViewLevel viewedLevel = viewStateStore.GetViewedLevel(version);

            if (selectedViewLevel > viewedLevel)
            {
                viewStateStore.SetViewedLevel(version, selectedViewLevel);
            }
        }
    }

    /// <summary>
    /// Each level shows its own significance plus every more important one. None, or any unlisted
    /// value, shows nothing, which leaves the model empty.
    /// </summary>
    private bool IsVisible(WhatsNewSignificance significance, WhatsNewViewLevel selectedViewLevel)
    {
        switch (selectedViewLevel)
        {
            case WhatsNewViewLevel.Features:
                return significance == WhatsNewSignificance.NewFeature;
            case WhatsNewViewLevel.Significant:
                return significance == WhatsNewSignificance.NewFeature || significance == WhatsNewSignificance.SignificantChange;
            case WhatsNewViewLevel.All:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Maps each significance to the view level with the same number; unknown values need All.
    /// </summary>
    private WhatsNewViewLevel GetRequiredViewLevel(WhatsNewSignificance significance)
    {
        switch (significance)
        {
            case WhatsNewSignificance.NewFeature:
                return WhatsNewViewLevel.Features;
            case WhatsNewSignificance.SignificantChange:
                return WhatsNewViewLevel.Significant;
            case WhatsNewSignificance.MinorChange:
                return WhatsNewViewLevel.All;
            default:
                return WhatsNewViewLevel.All;
        }
    }

    /// <summary>
    /// Adapts WhatsNewVersionUtility.Compare to IComparer so that LINQ ordering can use it.
    /// </summary>
    private class VersionComparer : IComparer<string>
    {
        private readonly WhatsNewVersionUtility versionUtility;

        public VersionComparer(WhatsNewVersionUtility versionUtility)
        {
            this.versionUtility = versionUtility;
        }

        public int Compare(string x, string y)
        {
            return versionUtility.Compare(x, y);
        }
    }
}
