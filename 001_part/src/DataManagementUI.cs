/*
 * Drives a UI Toolkit data-management screen with three views that are switched by display style:
 * a filterable list of historical entries, an editor for adding or editing one entry, and a list
 * for managing historical sources. OnUIReloaded binds the controls from each newly built tree and
 * loads the sources. After that, button handlers switch views and call the user database manager
 * through ScriptMGR.Instance, rebuilding the affected lists after each successful write. Methods
 * share state through fields: cached source, user-deck and Arena-deck lists, whose order must
 * match the dropdown choices built from them, and the IDs of the entry or source being edited.
 * Errors are logged and shown in labels attached to the active view.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;

/// <summary>
/// Dropdown indexes in this class are only meaningful while the cached option lists are unchanged
/// since the dropdown was filled, because selections are turned back into list positions purely by
/// offset arithmetic.
/// </summary>
public class DataManagementUI : MonoBehaviour
{
    /// <summary>
    /// Must be assigned; without it OnEnable returns early and no controls are ever bound.
    /// </summary>
    [SerializeField] private PanelRenderer panelRenderer;

    /// <summary>
    /// Sentinel choice shown alone and disabled when an edited entry's Arena deck is not among the
    /// current profile's decks; SaveEntry recognises it and keeps the entry's original deck ID and
    /// version.
    /// </summary>
    private const string ExistingArenaDeckLabel = "Existing Arena deck (not available in current profile)";
    /// <summary>
    /// Always the last deck choice; selecting it reveals the new-deck name row and makes SaveEntry
    /// pass the typed name to the database call instead of a deck ID.
    /// </summary>
    private const string CreateNewUserDeckLabel = "Create New Deck...";
    /// <summary>
    /// Occupies index 0 of the version dropdown; choosing it leaves ArenaDeckVersion null on save.
    /// </summary>
    private const string AllArenaDeckVersionsLabel = "All Versions";

    private VisualElement historicalRecordsView;
    private VisualElement entryEditorView;
    private VisualElement historicalSourcesView;
    private Button manageSourcesButton;
    private Button backToRecordsButton;
    private Button createSourceButton;
    private Button saveSourceButton;
    private Button cancelSourceButton;
    private VisualElement createSourceForm;
    private TextField sourceNameField;
    private Toggle sourceAllProfilesToggle;
    private Label sourceFormTitle;
    private Label sourceAssignmentHelp;
    private Label sourceCreateHelpLabel;
    private Label sourceErrorLabel;
    private Button addEntryButton;
    private Button cancelEntryButton;
    private Button saveEntryButton;
    private DropdownField entryDeckDropdown;
    private DropdownField entryDeckVersionDropdown;
    private VisualElement entryDeckVersionRow;
    /// <summary>
    /// Set only after RefreshArenaDeckVersions loads versions for the selected Arena deck and
    /// cleared by every reset; SaveEntry refuses an Arena deck choice while it is false.
    /// </summary>
    private bool arenaVersionQuerySucceeded;
    /// <summary>
    /// Label for a saved version that is absent from the loaded versions; non-null only while that
    /// extra choice sits at the end of the version dropdown.
    /// </summary>
    private string preservedArenaVersionLabel;
    private VisualElement newUserDeckRow;
    private TextField newUserDeckNameField;
    /// <summary>
    /// Sources in query order; the source filter lists them in the same order after All Sources, so
    /// filter index n maps to sourceOptions[n - 1].
    /// </summary>
    private readonly List<HistoricalDataSourceRecord> sourceOptions = new List<HistoricalDataSourceRecord>();
    /// <summary>
    /// Together with arenaDeckOptions this mirrors the deck dropdown: index 0 is No Deck, 1..U are
    /// these user decks, U+1..U+A are Arena decks, and the final index is the create-new choice.
    /// </summary>
    private readonly List<UserDeckRecord> userDeckOptions = new List<UserDeckRecord>();
    private readonly List<DeckSummary> arenaDeckOptions = new List<DeckSummary>();
    /// <summary>
    /// Versions in the order returned by the query; version dropdown index i, counting from 1, maps
    /// to arenaDeckVersionOptions[i - 1].
    /// </summary>
    private readonly List<int> arenaDeckVersionOptions = new List<int>();
    /// <summary>
    /// Root of the current tree, kept so handlers that receive no root argument can still query the
    /// filter and the records list.
    /// </summary>
    private VisualElement currentRootElement;
    private Label entryErrorLabel;
    /// <summary>
    /// Null or empty means the editor is adding a new entry; OpenEditEntry sets it, and showing the
    /// records view clears it.
    /// </summary>
    private string editingEntryID;
    /// <summary>
    /// Null means the source form creates a source; a value means the form renames that source.
    /// </summary>
    private string editingSourceID;

    /// <summary>
    /// Runs only in play mode. It registers the reload callback and then enables the renderer; the
    /// controls are bound later by OnUIReloaded, not here.
    /// </summary>
    private void OnEnable()
    {
        if (!Application.isPlaying || panelRenderer == null)
            return;

        panelRenderer.RegisterUIReloadCallback(OnUIReloaded);
        panelRenderer.enabled = true;
    }

    /// <summary>
    /// Each field is null-checked because OnUIReloaded may have returned before acquiring controls;
    /// removing a handler that was never added has no effect on a C# event.
    /// </summary>
    private void OnDisable()
    {
        if (addEntryButton != null)
            addEntryButton.clicked -= OpenAddEntry;

        if (cancelEntryButton != null)
            cancelEntryButton.clicked -= ShowHistoricalRecords;

        if (saveEntryButton != null)
            saveEntryButton.clicked -= SaveEntry;

        if (manageSourcesButton != null)
            manageSourcesButton.clicked -= OpenManageSources;

        if (backToRecordsButton != null)
            backToRecordsButton.clicked -= ShowHistoricalRecords;

        if (createSourceButton != null)
            createSourceButton.clicked -= OpenCreateSource;

        if (saveSourceButton != null)
            saveSourceButton.clicked -= SaveHistoricalSource;

        if (cancelSourceButton != null)
            cancelSourceButton.clicked -= CloseSourceForm;

        if (entryDeckDropdown != null)
            entryDeckDropdown.UnregisterValueChangedCallback(OnDeckSelectionChanged);

        if (panelRenderer == null)
            return;

        // Removing the callback stops OnUIReloaded from binding a new tree while this behaviour is
        // disabled, and the renderer is switched off to match OnEnable.
        panelRenderer.UnregisterUIReloadCallback(OnUIReloaded);
        panelRenderer.enabled = false;
    }

    // Called when the UI is reloaded
    private void OnUIReloaded(PanelRenderer renderer, VisualElement rootElement)
    {
        // Stored before TryReloadHistoricalSources runs so that method can find this tree's source
        // filter.
        currentRootElement = rootElement;

        // Find the data management content container
        var contentContainer = rootElement.Q<VisualElement>("data-management-content");
        var sourceFilter = rootElement.Q<DropdownField>("source-filter");

        if (contentContainer == null || sourceFilter == null)
        {
            Debug.LogError("DataManagementUI: Required UI elements were not found.");
            return;
        }

        // The filter starts with only All Sources. TryReloadHistoricalSources repopulates it, or
        // returns false when no account or profile is loaded or the query fails, and that skips
        // all the binding below.
        sourceOptions.Clear();
        sourceFilter.choices = new List<string> { "All Sources" };
        sourceFilter.SetValueWithoutNotify("All Sources");

        if (!TryReloadHistoricalSources())
            return;

        // The filter, the archived toggle and the search field each rebuild the records list on
        // any change of value.
        sourceFilter.RegisterValueChangedCallback(evt =>
        {
            RefreshHistoricalRecords(rootElement);
        });

        var showArchivedToggle = rootElement.Q<Toggle>("show-archived-toggle");
        if (showArchivedToggle != null)
        {
            showArchivedToggle.RegisterValueChangedCallback(evt =>
            {
                RefreshHistoricalRecords(rootElement);
            });
        }

        var entrySearchField = rootElement.Q<TextField>("entry-search-field");
        if (entrySearchField != null)
        {
            entrySearchField.RegisterValueChangedCallback(evt =>
            {
                RefreshHistoricalRecords(rootElement);
            });
        }

        // Records are listed before the editor and source controls are acquired, so the list can
        // appear even if a later lookup fails.
        RefreshHistoricalRecords(rootElement);

        // The renderer can reload its visual tree while this behavior remains
        // enabled. Remove any listener registered for the previous tree before
        // acquiring and registering controls from the new tree.
        if (addEntryButton != null)
            addEntryButton.clicked -= OpenAddEntry;

        if (cancelEntryButton != null)
            cancelEntryButton.clicked -= ShowHistoricalRecords;

        if (saveEntryButton != null)
            saveEntryButton.clicked -= SaveEntry;

        if (manageSourcesButton != null)
            manageSourcesButton.clicked -= OpenManageSources;

        if (backToRecordsButton != null)
            backToRecordsButton.clicked -= ShowHistoricalRecords;

        if (createSourceButton != null)
            createSourceButton.clicked -= OpenCreateSource;

        if (saveSourceButton != null)
            saveSourceButton.clicked -= SaveHistoricalSource;

        if (cancelSourceButton != null)
            cancelSourceButton.clicked -= CloseSourceForm;

        if (entryDeckDropdown != null)
            entryDeckDropdown.UnregisterValueChangedCallback(OnDeckSelectionChanged);

        historicalRecordsView = rootElement.Q<VisualElement>("historical-records-view");
        entryEditorView = rootElement.Q<VisualElement>("historical-entry-editor-view");
        historicalSourcesView = rootElement.Q<VisualElement>("historical-sources-view");
        manageSourcesButton = rootElement.Q<Button>("manage-sources-button");
        backToRecordsButton = rootElement.Q<Button>("back-to-records-button");
        createSourceButton = rootElement.Q<Button>("create-source-button");
        saveSourceButton = rootElement.Q<Button>("save-source-button");
        cancelSourceButton = rootElement.Q<Button>("cancel-source-button");
        createSourceForm = rootElement.Q<VisualElement>("create-source-form");
        sourceNameField = rootElement.Q<TextField>("source-name-field");
        sourceAllProfilesToggle = rootElement.Q<Toggle>("source-all-profiles-toggle");
        sourceFormTitle = rootElement.Q<Label>("source-form-title");
        sourceAssignmentHelp = rootElement.Q<Label>("source-assignment-help");
        sourceCreateHelpLabel = rootElement.Q<Label>("source-create-help");
        sourceErrorLabel = rootElement.Q<Label>("source-error-label");
        addEntryButton = rootElement.Q<Button>("add-entry-button");
        cancelEntryButton = rootElement.Q<Button>("cancel-entry-button");
        saveEntryButton = rootElement.Q<Button>("save-entry-button");
        entryDeckDropdown = rootElement.Q<DropdownField>("entry-deck-dropdown");
        entryDeckVersionDropdown = rootElement.Q<DropdownField>("entry-deck-version-dropdown");
        entryDeckVersionRow = rootElement.Q<VisualElement>("entry-deck-version-row");
        newUserDeckRow = rootElement.Q<VisualElement>("entry-new-deck-row");
        newUserDeckNameField = rootElement.Q<TextField>("entry-new-deck-name-field");

        // Any missing element stops binding here, so none of this tree's buttons or the deck
        // dropdown gets a handler.
        if (historicalRecordsView == null ||
            entryEditorView == null ||
            historicalSourcesView == null ||
            manageSourcesButton == null ||
            backToRecordsButton == null ||
            createSourceButton == null ||
            saveSourceButton == null ||
            cancelSourceButton == null ||
            createSourceForm == null ||
            sourceNameField == null ||
            sourceAllProfilesToggle == null ||
            sourceFormTitle == null ||
            sourceAssignmentHelp == null ||
            sourceCreateHelpLabel == null ||
            sourceErrorLabel == null ||
            addEntryButton == null ||
            cancelEntryButton == null ||
            saveEntryButton == null ||
            entryDeckDropdown == null ||
            entryDeckVersionDropdown == null ||
            entryDeckVersionRow == null ||
            newUserDeckRow == null ||
            newUserDeckNameField == null)
        {
            Debug.LogError("DataManagementUI: Required Historical Records UI elements were not found.");
            return;
        }

        addEntryButton.clicked += OpenAddEntry;
        cancelEntryButton.clicked += ShowHistoricalRecords;
        saveEntryButton.clicked += SaveEntry;
        // A deck change drives both the visibility of the new-deck name row and the contents of
        // the Arena version dropdown.
        entryDeckDropdown.RegisterValueChangedCallback(OnDeckSelectionChanged);
        UpdateNewDeckFieldVisibility();
        ResetArenaDeckVersionOptions();
        manageSourcesButton.clicked += OpenManageSources;
        backToRecordsButton.clicked += ShowHistoricalRecords;
        createSourceButton.clicked += OpenCreateSource;
        saveSourceButton.clicked += SaveHistoricalSource;
        cancelSourceButton.clicked += CloseSourceForm;
        saveEntryButton.SetEnabled(true);
        // The entry error label is built in code, inserted as the editor's second child and stays
        // hidden until ShowEntryError reveals it.
        entryErrorLabel = new Label();
        entryErrorLabel.AddToClassList("dm-editor-help");
        entryErrorLabel.style.color = new StyleColor(new Color(1f, 0.55f, 0.55f));
        entryErrorLabel.style.display = DisplayStyle.None;
        entryEditorView.Insert(1, entryErrorLabel);
        // Binding ends on the records view, with the editor and sources view hidden and the source
        // form closed.
        ShowHistoricalRecords();
    }

    /// <summary>
    /// Returns false without touching sourceOptions when the account or profile is missing or the
    /// query fails, which leaves the previous list and filter in place. On success it replaces the
    /// list, rebuilds the filter choices in the same order with archived sources marked, and resets
    /// the filter to All Sources without raising a change event.
    /// </summary>
    private bool TryReloadHistoricalSources()
    {
        var account = ScriptMGR.Instance.accountMGR;
        var profile = ScriptMGR.Instance.profileMGR.CurrentProfile;
        var userDatabase = ScriptMGR.Instance.userDatabaseMGR;
        if (!account.IsAccountLoaded || profile == null)
        {
            Debug.LogWarning("DataManagementUI: Account or profile is not available.");
            return false;
        }

        if (!userDatabase.TryQueryHistoricalSources(account.FirstStrikeUserID, profile.ProfileID, out var sources))
        {
            Debug.LogWarning(userDatabase.LastError);
            return false;
        }

        sourceOptions.Clear();
        sourceOptions.AddRange(sources);
        // The filter is looked up only when a root is known; sourceOptions is still refreshed
        // without one.
        var filter = currentRootElement?.Q<DropdownField>("source-filter");
        if (filter != null)
        {
            var choices = new List<string> { "All Sources" };
            foreach (var source in sourceOptions)
                choices.Add(source.Status == "Archived" ? source.SourceName + " (Archived)" : source.SourceName);

            filter.choices = choices;
            filter.SetValueWithoutNotify("All Sources");
        }
        return true;
    }

    private void OpenAddEntry()
    {
        TryOpenAddEntry();
    }

    /// <summary>
    /// Resets the editor to add mode and shows it. It returns false and leaves the records view
    /// visible if a view is missing or the deck options cannot be loaded. OpenEditEntry calls this
    /// first and then overwrites the fields.
    /// </summary>
    private bool TryOpenAddEntry()
    {
        if (historicalRecordsView == null || entryEditorView == null)
            return false;

        editingEntryID = null;
        // The title is found by its class name, not by element name, and a missing title is
        // skipped.
        var title = entryEditorView.Q<Label>(className: "dm-page-title");
        if (title != null) title.text = "Add Historical Entry";
        saveEntryButton.text = "Save Entry";
        saveEntryButton.tooltip = "";
        saveEntryButton.SetEnabled(true);
        if (entryErrorLabel != null) entryErrorLabel.style.display = DisplayStyle.None;

        // Clears every text field in the editor, including the new-deck name, before the
        // visibility of the name row is recomputed.
        foreach (var field in entryEditorView.Query<TextField>().ToList())
            field.SetValueWithoutNotify("");
        UpdateNewDeckFieldVisibility();

        var sourceDropdown = entryEditorView.Q<DropdownField>("entry-source-dropdown");
        if (sourceDropdown != null)
        {
            var choices = new List<string>();
            string defaultChoice = null;
            // Only active sources are offered. The default source is preselected when it is
            // active; otherwise the first active source is chosen, or an empty value when none is
            // active, which SaveEntry then rejects.
            foreach (var source in sourceOptions)
            {
                if (source.Status != "Active")
                    continue;

                choices.Add(source.SourceName);
                if (source.IsDefault)
                    defaultChoice = source.SourceName;
            }

            sourceDropdown.choices = choices;
            sourceDropdown.SetValueWithoutNotify(defaultChoice ?? (choices.Count > 0 ? choices[0] : ""));
        }

        // Deck options load after the source dropdown. On failure the error appears on the records
        // list, because the editor is not yet visible.
        if (!TryLoadDeckOptions())
            return false;

        // The deck value is No Deck at this point, so this call resets and hides the version row.
        RefreshArenaDeckVersions();
        historicalRecordsView.style.display = DisplayStyle.None;
        entryEditorView.style.display = DisplayStyle.Flex;
        return true;
    }

    /// <summary>
    /// Rebuilds the deck choices from the account's user decks and, when the profile lists Arena
    /// player IDs, from the Arena decks of those players sorted by name. A failure listing Arena
    /// decks is only logged, so the dropdown still offers No Deck, the user decks and the
    /// create-new choice.
    /// </summary>
    private bool TryLoadDeckOptions()
    {
        var deckDropdown = entryEditorView.Q<DropdownField>("entry-deck-dropdown");
        if (deckDropdown == null)
        {
            ShowRecordsError("Historical entry deck dropdown was not found.");
            return false;
        }

        var account = ScriptMGR.Instance.accountMGR;
        var userDatabase = ScriptMGR.Instance.userDatabaseMGR;
        if (!account.IsAccountLoaded)
        {
            ShowRecordsError("Sign in to select a deck.");
            return false;
        }

        if (!userDatabase.TryQueryUserDecks(account.FirstStrikeUserID, out var userDecks))
        {
            ShowRecordsError(userDatabase.LastError);
            return false;
        }

        userDeckOptions.Clear();
        userDeckOptions.AddRange(userDecks);

        arenaDeckOptions.Clear();
        var profile = ScriptMGR.Instance.profileMGR.CurrentProfile;
        if (profile?.ArenaPlayerIds != null && profile.ArenaPlayerIds.Count > 0)
        {
            try
            {
                var arenaDecks = ScriptMGR.Instance.databaseMGR.GetDecks(new DeckQuery
                {
                    PlayerIds = new List<string>(profile.ArenaPlayerIds),
                    Limit = null,
                    SortBy = DeckSortField.DeckName,
                    SortDescending = false
                });

                if (arenaDecks != null)
                    arenaDeckOptions.AddRange(arenaDecks);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"DataManagementUI: Unable to list Arena decks: {ex.Message}");
            }
        }

        // Choices must stay in the order No Deck, user decks, Arena decks, create-new, because
        // selected indexes are translated back into list positions by offset.
        var choices = new List<string> { "No Deck" };
        foreach (var deck in userDeckOptions)
        {
            var label = deck.DeckName + " (User Deck)";
            // A repeated label gets the first eight characters of the UserDeckID in brackets. If
            // it still clashes, " (2)", " (3)" and so on are tried until it is unique, so each
            // choice string identifies one index.
            if (choices.Contains(label))
                label += " [" + deck.UserDeckID.Substring(0, 8) + "]";
            var candidate = label;
            var suffix = 2;
            while (choices.Contains(candidate))
                candidate = $"{label} ({suffix++})";
            choices.Add(candidate);
        }

        foreach (var deck in arenaDeckOptions)
        {
            // Arena decks without a name share one placeholder. For a clash, Math.Min and the
            // empty-string fallback handle IDs shorter than eight characters or null.
            var label = (string.IsNullOrWhiteSpace(deck.DeckName) ? "Unnamed Arena Deck" : deck.DeckName) + " (Arena Deck)";
            if (choices.Contains(label))
            {
                var identifier = deck.DeckId ?? "";
                label += " [" + identifier.Substring(0, Math.Min(8, identifier.Length)) + "]";
            }
            var candidate = label;
            var suffix = 2;
            while (choices.Contains(candidate))
                candidate = $"{label} ({suffix++})";
            choices.Add(candidate);
        }

        choices.Add(CreateNewUserDeckLabel);
        // Re-enabled because OpenEditEntry may have disabled the dropdown while it showed the
        // existing-deck sentinel.
        deckDropdown.SetEnabled(true);
        deckDropdown.tooltip = "Arena decks shown here have recorded matches in the current profile.";
        deckDropdown.choices = choices;
        deckDropdown.SetValueWithoutNotify("No Deck");
        UpdateNewDeckFieldVisibility();
        return true;
    }

    private void OnDeckSelectionChanged(ChangeEvent<string> evt)
    {
        UpdateNewDeckFieldVisibility();
        RefreshArenaDeckVersions();
    }

    /// <summary>
    /// The name row is visible only while the create-new choice is selected, and stays hidden if
    /// the dropdown was not found.
    /// </summary>
    private void UpdateNewDeckFieldVisibility()
    {
        if (newUserDeckRow != null)
            newUserDeckRow.style.display = entryDeckDropdown != null && entryDeckDropdown.value == CreateNewUserDeckLabel ? DisplayStyle.Flex : DisplayStyle.None;
    }

    /// <summary>
    /// Returns the version dropdown to a hidden, disabled state that holds only All Versions, and
    /// clears the success flag and the preserved label, so one deck's version list is never reused
    /// for another.
    /// </summary>
    private void ResetArenaDeckVersionOptions()
    {
        arenaDeckVersionOptions.Clear();
        preservedArenaVersionLabel = null;
        arenaVersionQuerySucceeded = false;
        if (entryDeckVersionRow != null)
            entryDeckVersionRow.style.display = DisplayStyle.None;

        if (entryDeckVersionDropdown != null)
        {
            entryDeckVersionDropdown.choices = new List<string> { AllArenaDeckVersionsLabel };
            entryDeckVersionDropdown.SetValueWithoutNotify(AllArenaDeckVersionsLabel);
            entryDeckVersionDropdown.SetEnabled(false);
            entryDeckVersionDropdown.tooltip = "";
        }
    }

    /// <summary>
    /// Loads the played versions of the selected Arena deck for the profile's Arena player IDs. The
    /// optional argument is the entry's saved version: it is preselected when it is in the list, or
    /// appended as an extra labelled choice when it is not. Deck changes call this without the
    /// argument, so the preserved choice is lost once the deck is changed.
    /// </summary>
    private void RefreshArenaDeckVersions(int? previouslySavedVersion = null)
    {
        ResetArenaDeckVersionOptions();
        if (entryDeckDropdown == null || entryDeckVersionDropdown == null || entryDeckVersionRow == null)
            return;

        // Maps the deck index to an Arena deck position. Example with 2 user decks and 3 Arena
        // decks: index 3 gives 0 and index 5 gives 2. The create-new index 6 gives 3 and returns
        // with the row hidden, as do No Deck and user decks, whose results are negative.
        var arenaIndex = entryDeckDropdown.index - userDeckOptions.Count - 1;
        if (entryDeckDropdown.value == ExistingArenaDeckLabel || arenaIndex < 0 || arenaIndex >= arenaDeckOptions.Count)
            return;

        entryDeckVersionRow.style.display = DisplayStyle.Flex;
        var deckId = arenaDeckOptions[arenaIndex].DeckId;
        var profile = ScriptMGR.Instance.profileMGR.CurrentProfile;
        // The row stays visible with an error when the deck has no ID, the profile has no Arena
        // player IDs, or the version query fails; arenaVersionQuerySucceeded then stays false, so
        // SaveEntry blocks this choice.
        if (string.IsNullOrWhiteSpace(deckId) || profile?.ArenaPlayerIds == null || profile.ArenaPlayerIds.Count == 0 || !ScriptMGR.Instance.databaseMGR.TryGetPlayedDeckVersions(deckId, new List<string>(profile.ArenaPlayerIds), out var versions))
        {
            ShowEntryError("Saved Arena deck versions could not be loaded. Select another deck or reopen the editor.");
            return;
        }

        arenaVersionQuerySucceeded = true;

        arenaDeckVersionOptions.AddRange(versions);
        var choices = new List<string> { AllArenaDeckVersionsLabel };
        foreach (var version in arenaDeckVersionOptions)
            choices.Add($"Version {version}");
        var selectedLabel = AllArenaDeckVersionsLabel;
        if (previouslySavedVersion.HasValue)
        {
            var existingVersionIndex = arenaDeckVersionOptions.IndexOf(previouslySavedVersion.Value);
            if (existingVersionIndex >= 0)
            {
                // Version labels are offset by one because All Versions occupies index 0.
                selectedLabel = choices[existingVersionIndex + 1];
            }
            else
            {
                // Example: loaded versions 3 and 5 with saved version 7 give the choices All
                // Versions, Version 3, Version 5 and this label at index 3, which SaveEntry
                // resolves back to 7.
                preservedArenaVersionLabel = $"Saved Version {previouslySavedVersion.Value} (outside current profile)";
                choices.Add(preservedArenaVersionLabel);
                selectedLabel = preservedArenaVersionLabel;
            }
        }

        entryDeckVersionDropdown.choices = choices;
        entryDeckVersionDropdown.SetValueWithoutNotify(selectedLabel);
        entryDeckVersionDropdown.SetEnabled(true);
        // The tooltip explains whichever mode applies: a normal choice of versions, or a preserved
        // saved version that stays until another choice replaces it.
        entryDeckVersionDropdown.tooltip = preservedArenaVersionLabel == null
            ? "All Versions applies to every version. Version numbers are saved played versions for this profile."
            : "The previously saved version is preserved; select All Versions or another available version to change it.";
    }

    /// <summary>
    /// Reads the entry from the database again instead of using the listed row, opens the editor in
    /// add mode, then switches to edit mode and fills it in. Values are set with
    /// SetValueWithoutNotify, so the deck change handler does not run, and the version list is
    /// refreshed explicitly instead.
    /// </summary>
    private void OpenEditEntry(string entryID)
    {
        var account = ScriptMGR.Instance.accountMGR;
        var userDatabase = ScriptMGR.Instance.userDatabaseMGR;
        if (!account.IsAccountLoaded)
        {
            ShowRecordsError("A First Strike account must be signed in to edit an entry.");
            return;
        }

        if (!userDatabase.TryGetHistoricalEntry(account.FirstStrikeUserID, entryID, out var entry))
        {
            ShowRecordsError(userDatabase.LastError);
            return;
        }

        if (entry == null)
        {
            ShowRecordsError("The selected historical entry was not found.");
            return;
        }

        if (!TryOpenAddEntry())
            return;

        editingEntryID = entry.EntryID;
        var editorTitle = entryEditorView.Q<Label>(className: "dm-page-title");
        if (editorTitle != null) editorTitle.text = "Edit Historical Entry";

        var sourceDropdown = entryEditorView.Q<DropdownField>("entry-source-dropdown");
        // The entry's source may be archived and therefore missing from the active choices, so its
        // name is appended to make it selectable and kept.
        var sourceOption = sourceOptions.Find(item => item.SourceID == entry.SourceID);
        if (sourceDropdown != null && sourceOption != null)
        {
            if (!sourceDropdown.choices.Contains(sourceOption.SourceName))
            {
                sourceDropdown.choices = new List<string>(sourceDropdown.choices) { sourceOption.SourceName };
            }

            sourceDropdown.SetValueWithoutNotify(sourceOption.SourceName);
        }

        var deckDropdown = entryEditorView.Q<DropdownField>("entry-deck-dropdown");
        if (deckDropdown != null && !string.IsNullOrWhiteSpace(entry.ArenaDeckID))
        {
            // An Arena deck that is among the profile's decks is selected at offset 1 plus the
            // user-deck count. Otherwise the dropdown is reduced to the disabled sentinel, which
            // keeps the original deck on save.
            var arenaIndex = arenaDeckOptions.FindIndex(deck => deck.DeckId == entry.ArenaDeckID);
            if (arenaIndex >= 0)
            {
                deckDropdown.SetValueWithoutNotify(deckDropdown.choices[1 + userDeckOptions.Count + arenaIndex]);
            }
            else
            {
                deckDropdown.choices = new List<string> { ExistingArenaDeckLabel };
                deckDropdown.SetValueWithoutNotify(ExistingArenaDeckLabel);
                deckDropdown.SetEnabled(false);
            }
        }
        else if (deckDropdown != null && !string.IsNullOrWhiteSpace(entry.UserDeckID))
        {
            // If the linked user deck no longer exists, the editor stays open with saving disabled
            // and the remaining fields left empty.
            var deckIndex = userDeckOptions.FindIndex(deck => deck.UserDeckID == entry.UserDeckID);
            if (deckIndex < 0)
            {
                ShowEntryError("The linked User Deck could not be found. Changes cannot be saved.");
                saveEntryButton.SetEnabled(false);
                return;
            }
            // User decks sit one index after their list position because No Deck comes first.
            deckDropdown.SetValueWithoutNotify(deckDropdown.choices[deckIndex + 1]);
        }

        // Passing the saved version keeps it selected even when the current profile never played
        // it.
        RefreshArenaDeckVersions(entry.ArenaDeckVersion);
        UpdateNewDeckFieldVisibility();
        SetEditorText("entry-format-field", entry.Format);
        SetEditorText("entry-date-field", entry.Date);
        SetEditorText("entry-early-date-field", entry.EarlyDate);
        SetEditorText("entry-late-date-field", entry.LateDate);
        // Null counts become empty text, which GetEditorInteger turns back into null on save.
        SetEditorText("entry-games-played-field", entry.GamesPlayed?.ToString());
        SetEditorText("entry-game-wins-field", entry.GameWins?.ToString());
        SetEditorText("entry-game-losses-field", entry.GameLosses?.ToString());
        SetEditorText("entry-game-draws-field", entry.GameDraws?.ToString());
        SetEditorText("entry-matches-played-field", entry.MatchGroupsPlayed?.ToString());
        SetEditorText("entry-match-wins-field", entry.MatchGroupWins?.ToString());
        SetEditorText("entry-match-losses-field", entry.MatchGroupLosses?.ToString());
        SetEditorText("entry-match-draws-field", entry.MatchGroupDraws?.ToString());
        SetEditorText("entry-source-note-field", entry.SourceNote);

        saveEntryButton.text = "Save Changes";
        saveEntryButton.tooltip = "";
        saveEntryButton.SetEnabled(true);
    }

    private void SetEditorText(string fieldName, string value)
    {
        // A missing field is ignored, and a null value becomes empty text.
        entryEditorView.Q<TextField>(fieldName)?.SetValueWithoutNotify(value ?? "");
    }

    /// <summary>
    /// Validates the editor and writes the entry through the user database manager, updating when
    /// editingEntryID is set and creating otherwise. Each failure shows a message in the editor and
    /// returns without saving. On success the records list is rebuilt and shown.
    /// </summary>
    private void SaveEntry()
    {
        if (entryEditorView == null || currentRootElement == null)
            return;

        var isEditing = !string.IsNullOrEmpty(editingEntryID);
        var account = ScriptMGR.Instance.accountMGR;
        var userDatabase = ScriptMGR.Instance.userDatabaseMGR;
        if (!account.IsAccountLoaded)
        {
            ShowEntryError("A First Strike account must be signed in to save an entry.");
            return;
        }

        HistoricalDataEntryRecord originalEntry = null;
        if (isEditing)
        {
            // In edit mode the stored entry is read again; it supplies the original source, deck
            // and version used by the checks below.
            if (!userDatabase.TryGetHistoricalEntry(account.FirstStrikeUserID, editingEntryID, out originalEntry))
            {
                ShowEntryError(userDatabase.LastError);
                return;
            }

            if (originalEntry == null)
            {
                ShowEntryError("The historical entry being edited was not found.");
                return;
            }
        }

        var sourceDropdown = entryEditorView.Q<DropdownField>("entry-source-dropdown");
        // Takes the first source with the chosen name that is either active or, when editing, the
        // entry's current source. An archived source can therefore be kept but not newly chosen.
        var selectedSource = sourceOptions.Find(source => source.SourceName == sourceDropdown?.value && (source.Status == "Active" || (isEditing && source.SourceID == originalEntry.SourceID)));
        if (selectedSource == null)
        {
            ShowEntryError("Select an active Historical Data Source, or keep the entry's existing source.");
            return;
        }

        var deckDropdown = entryEditorView.Q<DropdownField>("entry-deck-dropdown");
        var preserveExistingArenaDeck = !string.IsNullOrWhiteSpace(originalEntry?.ArenaDeckID);
        string arenaDeckID = null;
        string requestedUserDeckID = null;
        int? arenaDeckVersion = null;
        string newUserDeckName = null;
        if (deckDropdown == null)
        {
            ShowEntryError("The Deck dropdown was not found.");
            return;
        }

        // Checked first because the sentinel is the only choice, at index 0, which the index
        // checks below would otherwise treat as No Deck.
        if (preserveExistingArenaDeck && deckDropdown.value == ExistingArenaDeckLabel)
        {
            // This sentinel keeps archived or profile-unlinked Arena rows editable.
            arenaDeckID = originalEntry.ArenaDeckID;
            arenaDeckVersion = originalEntry.ArenaDeckVersion;
        }
        else if (deckDropdown.value == CreateNewUserDeckLabel)
        {
            // The name is trimmed. The database call creates the deck from this name and receives
            // an entry without deck IDs.
            newUserDeckName = newUserDeckNameField?.value?.Trim();
            if (string.IsNullOrWhiteSpace(newUserDeckName))
            {
                ShowEntryError("Enter a name for the new User Deck.");
                return;
            }
        }
        else if (deckDropdown.index > 0 && deckDropdown.index <= userDeckOptions.Count)
        {
            requestedUserDeckID = userDeckOptions[deckDropdown.index - 1].UserDeckID;
        }
        else if (deckDropdown.index > userDeckOptions.Count && deckDropdown.index <= userDeckOptions.Count + arenaDeckOptions.Count)
        {
            // Uses the same offset as RefreshArenaDeckVersions; the upper bound excludes the
            // create-new index, which is handled above.
            var arenaIndex = deckDropdown.index - userDeckOptions.Count - 1;
            arenaDeckID = arenaDeckOptions[arenaIndex].DeckId;
            if (!arenaVersionQuerySucceeded)
            {
                ShowEntryError("Saved Arena deck versions could not be loaded. Reopen the editor and try again.");
                return;
            }

            // Version index 1..V selects a loaded version. The preserved label is accepted only
            // for the entry's own original deck, any other non-zero index is rejected, and index 0
            // leaves the version null for All Versions.
            if (entryDeckVersionDropdown.index > 0 && entryDeckVersionDropdown.index <= arenaDeckVersionOptions.Count)
                arenaDeckVersion = arenaDeckVersionOptions[entryDeckVersionDropdown.index - 1];
            else if (preserveExistingArenaDeck && originalEntry.ArenaDeckID == arenaDeckID && entryDeckVersionDropdown.value == preservedArenaVersionLabel && preservedArenaVersionLabel != null)
                arenaDeckVersion = originalEntry.ArenaDeckVersion;
            else if (entryDeckVersionDropdown.index != 0)
            {
                ShowEntryError("Select All Versions or a saved Arena deck version.");
                return;
            }
        }
        else if (deckDropdown.index != 0)
        {
            ShowEntryError("Select No Deck, a User Deck, or an Arena Deck.");
            return;
        }

        HistoricalDataEntryRecord entry;
        try
        {
            // Properties are assigned in order, so parsing stops at the first invalid number and
            // its FormatException message is shown, with nothing saved. New entries carry an empty
            // EntryID, and the ID returned by a create call is discarded.
            entry = new HistoricalDataEntryRecord
            {
                EntryID = isEditing ? originalEntry.EntryID : "",
                SourceID = selectedSource.SourceID,
                ArenaDeckID = arenaDeckID,
                ArenaDeckVersion = arenaDeckVersion,
                UserDeckID = requestedUserDeckID,
                Format = GetEditorText("entry-format-field"),
                Date = GetEditorText("entry-date-field"),
                EarlyDate = GetEditorText("entry-early-date-field"),
                LateDate = GetEditorText("entry-late-date-field"),
                GamesPlayed = GetEditorInteger("entry-games-played-field", "Games played"),
                GameWins = GetEditorInteger("entry-game-wins-field", "Game wins"),
                GameLosses = GetEditorInteger("entry-game-losses-field", "Game losses"),
                GameDraws = GetEditorInteger("entry-game-draws-field", "Game draws"),
                MatchGroupsPlayed = GetEditorInteger("entry-matches-played-field", "Matches played"),
                MatchGroupWins = GetEditorInteger("entry-match-wins-field", "Match wins"),
                MatchGroupLosses = GetEditorInteger("entry-match-losses-field", "Match losses"),
                MatchGroupDraws = GetEditorInteger("entry-match-draws-field", "Match draws"),
                SourceNote = GetEditorText("entry-source-note-field")
            };
        }
        catch (FormatException ex)
        {
            ShowEntryError(ex.Message);
            return;
        }

        // newUserDeckName is null unless the create-new choice was selected.
        var saved = isEditing
            ? userDatabase.TryUpdateHistoricalEntry(account.FirstStrikeUserID, entry, newUserDeckName)
            : userDatabase.TryCreateHistoricalEntry(account.FirstStrikeUserID, entry, newUserDeckName, out _);

        if (!saved)
        {
            ShowEntryError(userDatabase.LastError);
            return;
        }

        // After a create, the filter is reset without an event so the new entry is listed whatever
        // its source. After an edit, the current filter is kept.
        if (!isEditing)
            currentRootElement.Q<DropdownField>("source-filter")?.SetValueWithoutNotify("All Sources");

        RefreshHistoricalRecords(currentRootElement);
        ShowHistoricalRecords();
    }

    /// <summary>
    /// Blank or whitespace-only text comes back as null; any other text is trimmed.
    /// </summary>
    private string GetEditorText(string fieldName)
    {
        var value = entryEditorView.Q<TextField>(fieldName)?.value;
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// An empty field means unknown and gives null. Only digits with an optional leading sign are
    /// accepted, in the invariant culture, so "-2" and "+4" parse, while "1,000", "3.0" and values
    /// beyond the int range throw an exception that names the field by its label.
    /// </summary>
    private int? GetEditorInteger(string fieldName, string label)
    {
        var value = GetEditorText(fieldName);
        if (value == null)
            return null;

        if (!int.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var result))
            throw new FormatException($"{label} must be a whole number (negative values are allowed).");

        return result;
    }

    /// <summary>
    /// Always logs the message. The visible label exists only after a complete OnUIReloaded, and it
    /// is hidden again each time the editor opens.
    /// </summary>
    private void ShowEntryError(string message)
    {
        Debug.LogWarning("DataManagementUI: " + message);
        if (entryErrorLabel == null)
            return;

        entryErrorLabel.text = message;
        entryErrorLabel.style.display = DisplayStyle.Flex;
    }

    /// <summary>
    /// Closes any open source form first, rebuilds the list from the cached sourceOptions without a
    /// new query, and updates create access before switching views.
    /// </summary>
    private void OpenManageSources()
    {
        if (historicalRecordsView == null || entryEditorView == null || historicalSourcesView == null)
            return;

        CloseSourceForm();
        RefreshHistoricalSourcesList();
        RefreshSourceCreationAccess();
        historicalRecordsView.style.display = DisplayStyle.None;
        entryEditorView.style.display = DisplayStyle.None;
        historicalSourcesView.style.display = DisplayStyle.Flex;
    }

    /// <summary>
    /// Creation is allowed only when membership data is loaded and the tier is Gold; the help text
    /// distinguishes the not-Gold case from the not-yet-loaded case.
    /// </summary>
    private void RefreshSourceCreationAccess()
    {
        if (createSourceButton == null || sourceCreateHelpLabel == null)
            return;

        var membership = ScriptMGR.Instance.membershipMGR;
        var canCreate = membership.IsLoaded && membership.CurrentMembershipTier == MembershipTier.Gold;
        createSourceButton.SetEnabled(canCreate);
        sourceCreateHelpLabel.text = canCreate
            ? "Additional sources can be assigned to your current profile or all profiles."
            : membership.IsLoaded
                ? "Gold membership is required to create additional sources. Your default source remains available."
                : "Membership verification is required before creating additional sources.";
    }

    /// <summary>
    /// Repeats the Gold check regardless of the button's enabled state. Create mode shows the
    /// all-profiles controls and disables the create button until the form closes.
    /// </summary>
    private void OpenCreateSource()
    {
        if (createSourceForm == null || createSourceButton == null ||
            !ScriptMGR.Instance.membershipMGR.IsLoaded ||
            ScriptMGR.Instance.membershipMGR.CurrentMembershipTier != MembershipTier.Gold)
        {
            return;
        }

        editingSourceID = null;
        sourceFormTitle.text = "Create Historical Source";
        saveSourceButton.text = "Save Source";
        sourceAllProfilesToggle.style.display = DisplayStyle.Flex;
        sourceAssignmentHelp.style.display = DisplayStyle.Flex;
        sourceNameField.SetValueWithoutNotify("");
        sourceAllProfilesToggle.SetValueWithoutNotify(false);
        sourceErrorLabel.style.display = DisplayStyle.None;
        createSourceForm.style.display = DisplayStyle.Flex;
        createSourceButton.SetEnabled(false);
        sourceNameField.Focus();
    }

    /// <summary>
    /// Rename mode hides the profile assignment controls because saving a rename sends only the
    /// source ID and the new name.
    /// </summary>
    private void OpenRenameSource(string sourceID)
    {
        var source = sourceOptions.Find(item => item.SourceID == sourceID);
        if (source == null || createSourceForm == null)
            return;

        editingSourceID = source.SourceID;
        sourceFormTitle.text = "Rename Historical Source";
        saveSourceButton.text = "Save Changes";
        sourceAllProfilesToggle.style.display = DisplayStyle.None;
        sourceAssignmentHelp.style.display = DisplayStyle.None;
        sourceNameField.SetValueWithoutNotify(source.SourceName);
        sourceErrorLabel.style.display = DisplayStyle.None;
        createSourceForm.style.display = DisplayStyle.Flex;
        createSourceButton.SetEnabled(false);
        sourceNameField.Focus();
    }

    /// <summary>
    /// Restores the form to its hidden create-mode defaults and re-evaluates whether the create
    /// button should be enabled.
    /// </summary>
    private void CloseSourceForm()
    {
        if (createSourceForm == null)
            return;

        editingSourceID = null;
        createSourceForm.style.display = DisplayStyle.None;
        sourceNameField.SetValueWithoutNotify("");
        sourceAllProfilesToggle.SetValueWithoutNotify(false);
        sourceAllProfilesToggle.style.display = DisplayStyle.Flex;
        sourceAssignmentHelp.style.display = DisplayStyle.Flex;
        sourceErrorLabel.style.display = DisplayStyle.None;
        sourceFormTitle.text = "Create Historical Source";
        saveSourceButton.text = "Save Source";
        RefreshSourceCreationAccess();
    }

    /// <summary>
    /// Saves by rename or by create according to editingSourceID. The create call receives the
    /// current profile ID and the all-profiles toggle value; a rename ignores the toggle.
    /// </summary>
    private void SaveHistoricalSource()
    {
        if (sourceNameField == null || sourceAllProfilesToggle == null)
            return;

        var sourceName = sourceNameField.value?.Trim();
        if (string.IsNullOrWhiteSpace(sourceName))
        {
            ShowSourceError("Enter a name for the historical source.");
            return;
        }

        var account = ScriptMGR.Instance.accountMGR;
        var profile = ScriptMGR.Instance.profileMGR.CurrentProfile;
        var userDatabase = ScriptMGR.Instance.userDatabaseMGR;
        if (!account.IsAccountLoaded || profile == null)
        {
            ShowSourceError("A signed-in First Strike account and profile are required.");
            return;
        }

        var renaming = !string.IsNullOrEmpty(editingSourceID);
        var saved = renaming
            ? userDatabase.TryRenameHistoricalSource(account.FirstStrikeUserID, editingSourceID, sourceName)
            : userDatabase.TryCreateHistoricalSource(account.FirstStrikeUserID, sourceName, profile.ProfileID, sourceAllProfilesToggle.value, out _);

        if (!saved)
        {
            ShowSourceError(userDatabase.LastError);
            return;
        }

        // The form closes before the reload, so a reload failure is reported in the help text
        // under the create button rather than in the closed form.
        CloseSourceForm();
        if (!TryReloadHistoricalSources())
        {
            sourceCreateHelpLabel.text = renaming
                ? "The source was renamed, but the list could not be refreshed. Reopen Data Management to update it."
                : "The source was created, but the list could not be refreshed. Reopen Data Management to update it.";
            return;
        }

        // Both lists are rebuilt because source names and archive states also appear in the
        // records rows.
        RefreshHistoricalSourcesList();
        RefreshHistoricalRecords(currentRootElement);
    }

    private void ShowSourceError(string message)
    {
        Debug.LogWarning("DataManagementUI: " + message);
        if (sourceErrorLabel == null)
            return;

        sourceErrorLabel.text = message;
        sourceErrorLabel.style.display = DisplayStyle.Flex;
    }

    private void RefreshHistoricalSourcesList()
    {
        var list = historicalSourcesView?.Q<VisualElement>("historical-sources-list");
        if (list == null)
        {
            Debug.LogError("DataManagementUI: Historical Sources list was not found.");
            return;
        }

        // Clearing the list also removes any earlier action error label.
        list.Clear();
        foreach (var source in sourceOptions)
        {
            var row = new VisualElement();
            row.AddToClassList("dm-record-row");

            var title = new Label(source.SourceName);
            title.AddToClassList("dm-record-row-title");
            row.Add(title);

            var status = source.Status == "Archived" ? "Archived" : "Active";
            var ownership = source.IsDefault ? "Default source" : "Additional source";
            var inclusion = source.IsIncluded ? "Included in current profile" : "Not included in current profile";
            var details = new Label($"{ownership}  |  {status}  |  {inclusion}");
            details.AddToClassList("dm-record-row-details");
            row.Add(details);

            // Copied into a local so each button's closure refers to the source of its own row.
            var sourceID = source.SourceID;
            var renameButton = new Button(() => OpenRenameSource(sourceID)) { text = "Rename" };
            renameButton.AddToClassList("first-strike-advanced-settings-button");
            renameButton.AddToClassList("dm-action-button");

            var actions = new VisualElement();
            actions.style.flexDirection = FlexDirection.Row;
            actions.style.justifyContent = Justify.FlexEnd;
            actions.Add(renameButton);

            // Default sources get only a rename button, never archive or restore.
            if (!source.IsDefault)
            {
                var archived = source.Status == "Archived";
                // The button applies the opposite of the state captured when the row was built;
                // the list is rebuilt after every change, so that captured state stays current.
                var archiveButton = new Button(() => SetHistoricalSourceArchived(sourceID, !archived))
                {
                    text = archived ? "Restore" : "Archive"
                };
                archiveButton.AddToClassList("first-strike-advanced-settings-button");
                archiveButton.AddToClassList("dm-action-button");
                actions.Add(archiveButton);
            }

            row.Add(actions);
            list.Add(row);
        }
    }

    /// <summary>
    /// Writes the new archive state, then reloads the sources and rebuilds both lists. A reload
    /// failure after a successful write is reported separately, so the message says the change was
    /// saved.
    /// </summary>
    private void SetHistoricalSourceArchived(string sourceID, bool archived)
    {
        if (currentRootElement == null)
            return;

        var account = ScriptMGR.Instance.accountMGR;
        var userDatabase = ScriptMGR.Instance.userDatabaseMGR;
        if (!account.IsAccountLoaded)
        {
            ShowSourcesActionError("A First Strike account must be signed in to update a source.");
            return;
        }

        if (!userDatabase.TrySetHistoricalSourceArchived(account.FirstStrikeUserID, sourceID, archived))
        {
            ShowSourcesActionError(userDatabase.LastError);
            return;
        }

        if (!TryReloadHistoricalSources())
        {
            ShowSourcesActionError("The source was updated, but the list could not be refreshed. Reopen Data Management.");
            return;
        }

        RefreshHistoricalSourcesList();
        RefreshHistoricalRecords(currentRootElement);
    }

    /// <summary>
    /// Reuses one named error label at the top of the sources list and creates it on first use; the
    /// label disappears when the list is next rebuilt.
    /// </summary>
    private void ShowSourcesActionError(string message)
    {
        Debug.LogWarning("DataManagementUI: " + message);
        var list = historicalSourcesView?.Q<VisualElement>("historical-sources-list");
        if (list == null)
            return;

        var errorLabel = list.Q<Label>("sources-action-error");
        if (errorLabel == null)
        {
            errorLabel = new Label();
            errorLabel.name = "sources-action-error";
            errorLabel.AddToClassList("dm-record-row-details");
            errorLabel.style.color = new StyleColor(new Color(1f, 0.55f, 0.55f));
            errorLabel.style.paddingLeft = 12;
            errorLabel.style.paddingTop = 8;
            list.Insert(0, errorLabel);
        }

        errorLabel.text = message;
    }

    /// <summary>
    /// Shared return path from the editor and the sources view. It leaves edit mode and resets the
    /// source form before showing the records view, but it does not refresh the records.
    /// </summary>
    private void ShowHistoricalRecords()
    {
        if (historicalRecordsView == null || entryEditorView == null || historicalSourcesView == null)
            return;

        editingEntryID = null;
        CloseSourceForm();
        entryEditorView.style.display = DisplayStyle.None;
        historicalSourcesView.style.display = DisplayStyle.None;
        historicalRecordsView.style.display = DisplayStyle.Flex;
    }

    /// <summary>
    /// Queries the account's entries, with the database call filtering by source and archive
    /// inclusion, then filters by search text in memory and builds one row per match. The list is
    /// cleared before the account check, so a signed-out state leaves it empty.
    /// </summary>
    private void RefreshHistoricalRecords(VisualElement rootElement)
    {
        var recordsList = rootElement.Q<VisualElement>("records-list");
        var emptyState = rootElement.Q<VisualElement>("records-empty-state");
        if (recordsList == null || emptyState == null)
        {
            Debug.LogError("DataManagementUI: Records list elements were not found.");
            return;
        }

        recordsList.Clear();

        var account = ScriptMGR.Instance.accountMGR;
        var userDatabase = ScriptMGR.Instance.userDatabaseMGR;
        if (!account.IsAccountLoaded)
            return;

        var sourceFilter = rootElement.Q<DropdownField>("source-filter");
        string sourceFilterID = null;
        // Relies on the filter choices matching the sourceOptions order; index 0, All Sources,
        // leaves the filter ID null.
        if (sourceFilter != null && sourceFilter.index > 0 && sourceFilter.index <= sourceOptions.Count)
            sourceFilterID = sourceOptions[sourceFilter.index - 1].SourceID;

        var includeArchived = rootElement.Q<Toggle>("show-archived-toggle")?.value ?? false;
        if (!userDatabase.TryQueryHistoricalEntries(account.FirstStrikeUserID, sourceFilterID, includeArchived, out var entries))
        {
            Debug.LogWarning(userDatabase.LastError);
            return;
        }

        var searchText = rootElement.Q<TextField>("entry-search-field")?.value?.Trim();
        var displayedEntries = 0;
        foreach (var entry in entries)
        {
            var source = sourceOptions.Find(item => item.SourceID == entry.SourceID);
            // An entry whose source is not in sourceOptions is still listed, under Unknown Source.
            var sourceName = source?.SourceName ?? "Unknown Source";
            // An exact Date takes priority. Otherwise the early and late bounds are shown as a
            // range, with Unknown for a missing end, and Date Unknown when both are missing.
            var date = entry.Date ?? ((entry.EarlyDate == null && entry.LateDate == null) ? "Date Unknown" : (entry.EarlyDate ?? "Unknown") + " ? " + (entry.LateDate ?? "Unknown"));
            var format = string.IsNullOrWhiteSpace(entry.Format) ? "Unknown Format" : entry.Format;
            // Search is a case-insensitive substring match against the displayed source name,
            // format and date text and against the note; an entry is skipped only when none of
            // them contains it. Searching "mod", for example, keeps an entry whose format is
            // Modern.
            if (!string.IsNullOrEmpty(searchText)
                && sourceName.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) < 0
                && format.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) < 0
                && date.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) < 0
                && (entry.SourceNote?.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) ?? -1) < 0)
            {
                continue;
            }

            displayedEntries++;
            var row = new VisualElement();
            row.AddToClassList("dm-record-row");

            var title = new Label($"{date}  |  {format}");
            title.AddToClassList("dm-record-row-title");

            var details = new Label($"{sourceName}  |  Games: {entry.GamesPlayed?.ToString() ?? "?"}  |  Matches: {entry.MatchGroupsPlayed?.ToString() ?? "?"}");
            details.AddToClassList("dm-record-row-details");

            row.Add(title);
            row.Add(details);

            var entryArchived = entry.Status == "Archived";
            // A row shows as archived through its own status or its source's status, but only the
            // entry's own status decides whether its button archives or restores.
            var sourceArchived = source?.Status == "Archived";
            if (entryArchived || sourceArchived)
            {
                var archiveStatus = entryArchived && sourceArchived
                    ? "Archived entry | Archived source"
                    : entryArchived ? "Archived entry" : "Archived source";
                var statusLabel = new Label(archiveStatus);
                statusLabel.AddToClassList("dm-record-row-details");
                statusLabel.style.color = new StyleColor(new Color(1f, 0.78f, 0.5f));
                row.Add(statusLabel);
            }

            // Copied into a local so each row's Edit and Archive closures target that row's entry.
            var entryID = entry.EntryID;
            var editButton = new Button(() => OpenEditEntry(entryID))
            {
                text = "Edit"
            };
            editButton.AddToClassList("first-strike-advanced-settings-button");
            editButton.AddToClassList("dm-action-button");

            var archiveButton = new Button(() => SetHistoricalEntryArchived(entryID, !entryArchived))
            {
                text = entryArchived ? "Restore" : "Archive"
            };
            archiveButton.AddToClassList("first-strike-advanced-settings-button");
            archiveButton.AddToClassList("dm-action-button");

            var actions = new VisualElement();
            actions.style.flexDirection = FlexDirection.Row;
            actions.style.justifyContent = Justify.FlexEnd;
            actions.Add(editButton);
            actions.Add(archiveButton);
            row.Add(actions);

            recordsList.Add(row);
        }

        // The empty state appears whenever no row passed the search, even if the query returned
        // entries.
        emptyState.style.display = displayedEntries == 0 ? DisplayStyle.Flex : DisplayStyle.None;
    }

    /// <summary>
    /// Changes one entry's archive state and rebuilds the records list; errors appear at the top of
    /// that list.
    /// </summary>
    private void SetHistoricalEntryArchived(string entryID, bool archived)
    {
        if (currentRootElement == null)
            return;

        var account = ScriptMGR.Instance.accountMGR;
        var userDatabase = ScriptMGR.Instance.userDatabaseMGR;
        if (!account.IsAccountLoaded)
        {
            ShowRecordsError("A First Strike account must be signed in to update an entry.");
            return;
        }

        if (!userDatabase.TrySetHistoricalEntryArchived(account.FirstStrikeUserID, entryID, archived))
        {
            ShowRecordsError(userDatabase.LastError);
            return;
        }

        RefreshHistoricalRecords(currentRootElement);
    }

    /// <summary>
    /// Works like ShowSourcesActionError but on the records list. RefreshHistoricalRecords clears
    /// that list, so the message lasts only until the next refresh.
    /// </summary>
    private void ShowRecordsError(string message)
    {
        Debug.LogWarning("DataManagementUI: " + message);
        var list = currentRootElement?.Q<VisualElement>("records-list");
        if (list == null)
            return;

        var errorLabel = list.Q<Label>("records-action-error");
        if (errorLabel == null)
        {
            errorLabel = new Label();
            errorLabel.name = "records-action-error";
            errorLabel.AddToClassList("dm-record-row-details");
            errorLabel.style.color = new StyleColor(new Color(1f, 0.55f, 0.55f));
            errorLabel.style.paddingLeft = 12;
            errorLabel.style.paddingTop = 8;
            list.Insert(0, errorLabel);
        }

        errorLabel.text = message;
    }
}
