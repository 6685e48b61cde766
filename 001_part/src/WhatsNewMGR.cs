/*
 * Unity component that connects the What's New catalog to persisted view state and to the user's
 * selected view level. Initialize must succeed before anything else, because it binds the
 * view-state store from ScriptMGR and creates the version utility. After that, RefreshUnseenState
 * computes HasUnseenItems, and the view-level accessors delegate to the store once IsReady holds.
 * IsReady also requires ScriptMGR's user settings manager to be ready, so it can change after
 * initialization.
 */
using UnityEngine;

public class WhatsNewMGR : MonoBehaviour
{
    /// <summary>
    /// Assigned in the inspector; Initialize refuses to complete while it is null.
    /// </summary>
    [SerializeField] private WhatsNewCatalog catalog;

    private IWhatsNewViewStateStore viewStateStore;
    private WhatsNewVersionUtility versionUtility;

    public bool HasUnseenItems { get; private set; }
    public bool IsInitialized { get; private set; }

    public WhatsNewCatalog Catalog
    {
        get { return catalog; }
    }

    /// <summary>
    /// Checked on every call rather than cached, since the store and settings manager become ready
    /// on their own schedule.
    /// </summary>
    public bool IsReady
    {
        get
        {
            return IsInitialized
                && viewStateStore != null
                && viewStateStore.IsReady
                && ScriptMGR.Instance.userSettingsMGR != null
                && ScriptMGR.Instance.userSettingsMGR.IsReady;
        }
    }

    /// <summary>
    /// Idempotent once it succeeds. On a missing catalog or store it logs an error and leaves
    /// IsInitialized false, so a later call can retry.
    /// </summary>
    public void Initialize()
    {
        if (IsInitialized)
        {
            return;
        }

        if (catalog == null)
        {
            Debug.LogError("What's New catalog is not assigned.", this);

            return;
        }

        viewStateStore = ScriptMGR.Instance.whatsNewViewStateStore;

        if (viewStateStore == null)
        {
            Debug.LogError("What's New view-state store is not assigned in ScriptMGR.", this);

            return;
        }

        versionUtility = new WhatsNewVersionUtility();
        HasUnseenItems = false;
        IsInitialized = true;
    }

    /// <summary>
    /// Clears the flag first, so a manager that is not ready always reports no unseen items.
    /// </summary>
    public void RefreshUnseenState()
    {
        HasUnseenItems = false;

        if (IsReady == false)
        {
            return;
        }

        WhatsNewViewLevel selectedLevel = ScriptMGR.Instance.userSettingsMGR.GetWhatsNewViewLevel();

        foreach (WhatsNewEntry entry in catalog.Entries)
        {
            // Entries newer than the running app version are ignored; entries for the current
            // version are still counted here.
            if (CompareVersions(entry.Version, Application.version) > 0)
            {
                continue;
            }

            WhatsNewViewLevel requiredLevel = GetRequiredViewLevel(entry.Significance);

            // Skips entries the user's level would hide; for example, MinorChange needs All, which
            // exceeds a Significant setting.
            if (requiredLevel > selectedLevel)
            {
                continue;
            }

            WhatsNewViewLevel viewedLevel = viewStateStore.GetViewedLevel(entry.Version);

            // Stops at the first entry whose stored level is below the level it needs; one such
            // entry is enough to set the flag.
            if (requiredLevel > viewedLevel)
            {
                HasUnseenItems = true;

                return;
            }
        }
    }

    /// <summary>
    /// Uses the versionUtility created by Initialize.
    /// </summary>
    public int CompareVersions(string leftVersion, string rightVersion)
    {
        return versionUtility.Compare(leftVersion, rightVersion);
    }

    /// <summary>
    /// Same mapping as the builder: each significance maps to the level with its number, with All
    /// as the fallback.
    /// </summary>
    public WhatsNewViewLevel GetRequiredViewLevel(WhatsNewSignificance significance)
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
    /// Returns None when not ready, which callers treat as never viewed.
    /// </summary>
    public WhatsNewViewLevel GetViewedLevel(string version)
    {
        if (IsReady == false)
        {
            return WhatsNewViewLevel.None;
        }

        return viewStateStore.GetViewedLevel(version);
    }

    /// <summary>
    /// Logs a warning and writes nothing when not ready.
    /// </summary>
    public void SetViewedLevel(string version, WhatsNewViewLevel viewedLevel)
    {
        if (IsReady == false)
        {
            Debug.LogWarning("What's New manager is not ready.", this);

            return;
        }

        viewStateStore.SetViewedLevel(version, viewedLevel);
    }
}
