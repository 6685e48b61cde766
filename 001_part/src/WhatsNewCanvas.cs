/*
 * Builds the What's New list each time the canvas is enabled and destroys it when the canvas is
 * disabled. Catalog entries whose version compares at or below Application.version are
 * instantiated from a prefab chosen by significance. They are split into a current section for the
 * same version, an unseen section and a previous section, each sorted and placed under its header.
 * The view level, taken from user settings or the toggles, hides items that need a higher level,
 * hides empty sections and raises the recorded viewed level of every version still on screen.
 * Sections are fixed when built; later filter changes only show or hide items.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class WhatsNewCanvas : MonoBehaviour
{
    [SerializeField] private GameObject sectionHeaderCurrent;
    [SerializeField] private GameObject sectionHeaderUnseen;
    [SerializeField] private GameObject sectionHeaderPrevious;

    [SerializeField] private GameObject mainFeaturePrefab;
    [SerializeField] private GameObject minorItemPrefab;
    [SerializeField] private GameObject significantPrefab;

    [SerializeField] private Toggle featuresToggle;
    [SerializeField] private Toggle significantToggle;
    [SerializeField] private Toggle allToggle;
    [SerializeField] private Transform itemContent;

    /// <summary>
    /// The three sections in display order; each item keeps its entry for filtering and sorting.
    /// </summary>
    private readonly List<RuntimeItem> currentItems = new List<RuntimeItem>();
    private readonly List<RuntimeItem> unseenItems = new List<RuntimeItem>();
    private readonly List<RuntimeItem> previousItems = new List<RuntimeItem>();
    /// <summary>
    /// Viewed level per version, read once before items are built; IsUnseen reads this copy, not
    /// the stored levels that ApplyViewFilter raises.
    /// </summary>
    private readonly Dictionary<string, WhatsNewViewLevel> viewedSnapshot
        = new Dictionary<string, WhatsNewViewLevel>();

    /// <summary>
    /// Starting value only; OnEnable replaces it with the saved setting.
    /// </summary>
    private WhatsNewViewLevel selectedViewLevel = WhatsNewViewLevel.Significant;

    private class RuntimeItem
    {
        public WhatsNewEntry Entry { get; }
        public GameObject GameObject { get; }

        public RuntimeItem(WhatsNewEntry entry, GameObject gameObject)
        {
            Entry = entry;
            GameObject = gameObject;
        }
    }

    private void OnEnable()
    {
        // On any missing dependency nothing is built and the saved level is not loaded, so the
        // canvas stays empty until it is enabled again.
        if (!ValidateDependencies())
        {
            return;
        }

        selectedViewLevel = ScriptMGR.Instance.userSettingsMGR.GetWhatsNewViewLevel();
        // Sets the toggles without firing their change events, so loading the saved level does not
        // call back into SetViewLevel and save it again.
        UpdateFilterToggles();

        BuildItems();
        ApplyViewFilter(selectedViewLevel);
        // Called after ApplyViewFilter has stored the new viewed levels.
        ScriptMGR.Instance.whatsNewMGR.RefreshUnseenState();
    }

    private void OnDisable()
    {
        // Nothing persists between openings; the next OnEnable rebuilds the list from the catalog.
        ClearGeneratedItems();
    }

    public void ShowOnlyNewFeatures(bool isOn)
    {
        // Toggles also report being switched off; only a change to on sets a level.
        if (!isOn)
        {
            return;
        }

        SetViewLevel(WhatsNewViewLevel.Features, true);
    }

    public void ShowSignificantChanges(bool isOn)
    {
        if (!isOn)
        {
            return;
        }

        SetViewLevel(WhatsNewViewLevel.Significant, true);
    }

    public void ShowAllChanges(bool isOn)
    {
        if (!isOn)
        {
            return;
        }

        SetViewLevel(WhatsNewViewLevel.All, true);
    }


    private void BuildItems()
    {
        // Clears the old objects and the snapshot first, then refills the snapshot before any item
        // is classified.
        ClearGeneratedItems();
        CaptureViewedSnapshot();

        foreach (WhatsNewEntry entry in ScriptMGR.Instance.whatsNewMGR.Catalog.Entries)
        {
            int versionRelation = ScriptMGR.Instance.whatsNewMGR.CompareVersions(
                entry.Version,
                Application.version);

            // A positive comparison of the entry version against Application.version skips the
            // entry; zero puts it in the current section below.
            if (versionRelation > 0)
            {
                continue;
            }

            GameObject prefab = GetPrefab(entry.Significance);
            // A significance with no prefab logs a warning, and the entry is left out.
            if (prefab == null)
            {
                Debug.LogWarning(
                    $"No What's New prefab is assigned for {entry.Significance}.",
                    this);
                continue;
            }

            GameObject itemObject = Instantiate(prefab, itemContent);
            WhatsNewDisplay display = itemObject.GetComponent<WhatsNewDisplay>();
            if (display == null)
            {
                Debug.LogWarning(
                    "What's New prefab '" + prefab.name +
                    "' does not contain a WhatsNewDisplay component.",
                    prefab);
                // The instance is destroyed so that no item without content is left in the list.
                Destroy(itemObject);
                continue;
            }

            display.SetContent(entry.Image, entry.Header, entry.Description);

            RuntimeItem runtimeItem = new RuntimeItem(entry, itemObject);

            // Entries outside the current version go to unseen when their required level is above
            // the level recorded before this build, and to previous otherwise.
            if (versionRelation == 0)
            {
                currentItems.Add(runtimeItem);
            }
            else if (IsUnseen(entry))
            {
                unseenItems.Add(runtimeItem);
            }
            else
            {
                previousItems.Add(runtimeItem);
            }
        }

        // Sorting happens after all items are made; ApplySiblingOrder then reorders the transforms
        // to match.
        currentItems.Sort(CompareRuntimeItems);
        unseenItems.Sort(CompareRuntimeItems);
        previousItems.Sort(CompareRuntimeItems);

        ApplySiblingOrder();
    }

    private void CaptureViewedSnapshot()
    {
        viewedSnapshot.Clear();

        foreach (WhatsNewEntry entry in ScriptMGR.Instance.whatsNewMGR.Catalog.Entries)
        {
            int versionRelation = ScriptMGR.Instance.whatsNewMGR.CompareVersions(
                entry.Version,
                Application.version);

            // Each version is read once, even when several entries share it.
            if (versionRelation > 0 || viewedSnapshot.ContainsKey(entry.Version))
            {
                continue;
            }

            viewedSnapshot.Add(
                entry.Version,
                ScriptMGR.Instance.whatsNewMGR.GetViewedLevel(entry.Version));
        }
    }

    private bool IsUnseen(WhatsNewEntry entry)
    {
        WhatsNewViewLevel viewedLevel = GetSnapshotViewedLevel(entry.Version);
        WhatsNewViewLevel requiredLevel = ScriptMGR.Instance
            .whatsNewMGR
            .GetRequiredViewLevel(entry.Significance);

        // WhatsNewViewLevel values compare by their enum order; a version that was never recorded
        // counts as None.
        return requiredLevel > viewedLevel;
    }


    private void ApplyViewFilter(WhatsNewViewLevel viewLevel)
    {
        selectedViewLevel = viewLevel;

        // Visibility is recalculated for every section, but items never move between sections
        // here.
        int visibleCurrent = ApplyVisibility(currentItems);
        int visibleUnseen = ApplyVisibility(unseenItems);
        int visiblePrevious = ApplyVisibility(previousItems);

        // A header shows only while its section has at least one visible item; an unseen section
        // whose items all need a higher level than the selected one is hidden along with its
        // header.
        sectionHeaderCurrent.SetActive(visibleCurrent > 0);
        sectionHeaderUnseen.SetActive(visibleUnseen > 0);
        sectionHeaderPrevious.SetActive(visiblePrevious > 0);

        // Runs after visibility is set, because it reads each item's active state.
        PersistDisplayedVersions();
    }

    private int ApplyVisibility(List<RuntimeItem> items)
    {
        int visibleCount = 0;

        foreach (RuntimeItem item in items)
        {
            bool visible = IsVisibleAtLevel(item.Entry.Significance, selectedViewLevel);
            item.GameObject.SetActive(visible);

            if (visible)
            {
                visibleCount++;
            }
        }

        return visibleCount;
    }

    private void PersistDisplayedVersions()
    {
        // A set, so a version with several entries is written at most once.
        HashSet<string> displayedVersions = new HashSet<string>();

        AddDisplayedVersions(currentItems, displayedVersions);
        AddDisplayedVersions(unseenItems, displayedVersions);
        AddDisplayedVersions(previousItems, displayedVersions);

        foreach (string version in displayedVersions)
        {
            WhatsNewViewLevel currentLevel = ScriptMGR.Instance
                .whatsNewMGR
                .GetViewedLevel(version);

            // Stored levels only rise; viewing at a lower level never lowers a version's recorded
            // level.
            if (selectedViewLevel > currentLevel)
            {
                ScriptMGR.Instance.whatsNewMGR.SetViewedLevel(version, selectedViewLevel);
            }
        }
    }

    private void AddDisplayedVersions(
        List<RuntimeItem> items,
        HashSet<string> displayedVersions)
    {
        foreach (RuntimeItem item in items)
        {
            // Hidden items do not count, so a version is marked only for what the filter actually
            // showed.
            if (item.GameObject.activeSelf)
            {
                displayedVersions.Add(item.Entry.Version);
            }
        }
    }


    private void ApplySiblingOrder()
    {
        // Moving each object to the end in turn leaves them in this order among their siblings:
        // current header, current items, unseen header, unseen items, previous header, previous
        // items.
        sectionHeaderCurrent.transform.SetAsLastSibling();
        foreach (RuntimeItem item in currentItems)
        {
            item.GameObject.transform.SetAsLastSibling();
        }

        sectionHeaderUnseen.transform.SetAsLastSibling();
        foreach (RuntimeItem item in unseenItems)
        {
            item.GameObject.transform.SetAsLastSibling();
        }

        sectionHeaderPrevious.transform.SetAsLastSibling();
        foreach (RuntimeItem item in previousItems)
        {
            item.GameObject.transform.SetAsLastSibling();
        }
    }

    private GameObject GetPrefab(WhatsNewSignificance significance)
    {
        switch (significance)
        {
            case WhatsNewSignificance.NewFeature:
                return mainFeaturePrefab;
            case WhatsNewSignificance.SignificantChange:
                return significantPrefab;
            case WhatsNewSignificance.MinorChange:
                return minorItemPrefab;
            default:
                return null;
        }
    }

    private WhatsNewViewLevel GetSnapshotViewedLevel(string version)
    {
        if (viewedSnapshot.TryGetValue(version, out WhatsNewViewLevel viewedLevel))
        {
            return viewedLevel;
        }

        return WhatsNewViewLevel.None;
    }

    private bool IsVisibleAtLevel(
        WhatsNewSignificance significance,
        WhatsNewViewLevel viewLevel)
    {
        return ScriptMGR.Instance.whatsNewMGR.GetRequiredViewLevel(significance)
            <= viewLevel;
    }

    private int CompareRuntimeItems(RuntimeItem a, RuntimeItem b)
    {
        // The arguments are swapped, so versions run in the reverse of CompareVersions' order;
        // ties fall back to ascending DisplayOrder.
        int versionComparison = ScriptMGR.Instance.whatsNewMGR.CompareVersions(
            b.Entry.Version,
            a.Entry.Version);

        if (versionComparison != 0)
        {
            return versionComparison;
        }

        return a.Entry.DisplayOrder.CompareTo(b.Entry.DisplayOrder);
    }


    private void ClearGeneratedItems()
    {
        DestroyRuntimeItems(currentItems);
        DestroyRuntimeItems(unseenItems);
        DestroyRuntimeItems(previousItems);

        // Destroy takes effect at frame end; the lists are cleared right away so their references
        // are dropped now.
        currentItems.Clear();
        unseenItems.Clear();
        previousItems.Clear();
        // The snapshot is cleared too, so a later build reads the stored levels afresh.
        viewedSnapshot.Clear();
    }

    private void DestroyRuntimeItems(List<RuntimeItem> items)
    {
        foreach (RuntimeItem item in items)
        {
            // Unity's null check also catches objects that were already destroyed elsewhere.
            if (item.GameObject != null)
            {
                Destroy(item.GameObject);
            }
        }
    }

    private bool ValidateDependencies()
    {
        // Each manager is null-checked before its IsReady is read.
        if (ScriptMGR.Instance.whatsNewMGR == null)
        {
            Debug.LogError("What's New manager is not assigned.", this);
            return false;
        }

        if (!ScriptMGR.Instance.whatsNewMGR.IsReady)
        {
            Debug.LogWarning("What's New manager is not ready.", this);
            return false;
        }

        if (itemContent == null)
        {
            Debug.LogError("What's New item content is not assigned.", this);
            return false;
        }

        if (ScriptMGR.Instance.userSettingsMGR == null)
        {
            Debug.LogError("User Settings MGR is not assigned.", this);
            return false;
        }

        if (!ScriptMGR.Instance.userSettingsMGR.IsReady)
        {
            Debug.LogWarning("User settings are not ready.", this);
            return false;
        }

        if (featuresToggle == null || significantToggle == null || allToggle == null)
        {
            Debug.LogError("What's New filter toggles are not assigned.", this);
            return false;
        }

        return true;
    }

    private void SetFilterToggle(WhatsNewViewLevel viewLevel)
    {
        featuresToggle.SetIsOnWithoutNotify(viewLevel == WhatsNewViewLevel.Features);
        significantToggle.SetIsOnWithoutNotify(viewLevel == WhatsNewViewLevel.Significant);
        allToggle.SetIsOnWithoutNotify(viewLevel == WhatsNewViewLevel.All);
    }

    /// <summary>
    /// Applies a level chosen with a toggle: it filters, stores viewed levels, optionally saves the
    /// choice and then refreshes the manager's unseen state.
    /// </summary>
    private void SetViewLevel(WhatsNewViewLevel viewLevel, bool savePreference)
    {
        selectedViewLevel = viewLevel;
        ApplyViewFilter(viewLevel);

        if (savePreference)
        {
            ScriptMGR.Instance.userSettingsMGR.SetWhatsNewViewLevel(viewLevel);
        }

        ScriptMGR.Instance.whatsNewMGR.RefreshUnseenState();
    }

    private void UpdateFilterToggles()
    {
        featuresToggle.SetIsOnWithoutNotify(selectedViewLevel == WhatsNewViewLevel.Features);
        significantToggle.SetIsOnWithoutNotify(selectedViewLevel == WhatsNewViewLevel.Significant);
        allToggle.SetIsOnWithoutNotify(selectedViewLevel == WhatsNewViewLevel.All);

    }
}
