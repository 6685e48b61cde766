/*
 * Builds the "Deck" settings section: a dropdown listing the stored current decks, plus a status
 * label, and writes the chosen deck id back into the shared workspace settings. CreateElement
 * creates both controls and then calls RefreshChoices. RefreshChoices rebuilds the dropdown labels
 * together with deckIds, so that each dropdown index maps to one deck id. OnDeckChanged turns the
 * selected index back into an id, stores it in settings and invokes onChanged. While choices are
 * being replaced, the refreshingChoices flag keeps OnDeckChanged from reacting.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class DeckSelectionSettingsSection : WidgetSettingsSection
{
    private readonly DatabaseMGR databaseMGR;
    private readonly Action onChanged;
    private readonly MultiCardViewerWorkspaceSettings settings;
    /// <summary>
    /// Runs parallel to the dropdown choices: index 0 holds an empty string for the "Select a deck"
    /// placeholder, and each later index holds the id of the choice at the same position.
    /// </summary>
    private readonly List<string> deckIds = new();

    private FirstStrikeDropdownField deckDropdown;
    /// <summary>
    /// True only while RefreshChoices swaps the choices and value, so any change event raised then
    /// is ignored.
    /// </summary>
    private bool refreshingChoices;
    private Label status;

    public override string Title => "Deck";

    public DeckSelectionSettingsSection(
        MultiCardViewerWorkspaceSettings settings,
        DatabaseMGR databaseMGR,
        Action onChanged)
    {
        this.settings = settings ?? throw new ArgumentNullException(nameof(settings));
        this.databaseMGR = databaseMGR ?? throw new ArgumentNullException(nameof(databaseMGR));
        // May be null; it is only invoked through a null-conditional call.
        this.onChanged = onChanged;
    }

    public override VisualElement CreateElement()
    {
        var root = new VisualElement();
        root.AddToClassList("widget-settings-section");

        var title = new Label(Title);
        title.pickingMode = PickingMode.Ignore;
        title.AddToClassList("widget-settings-section-title");
        root.Add(title);

        var content = new VisualElement();
        content.AddToClassList("widget-settings-section-content");
        content.style.flexDirection = FlexDirection.Column;
        content.style.alignItems = Align.Stretch;
        root.Add(content);

        deckDropdown = new FirstStrikeDropdownField(new List<string> { "Select a deck" }, 0);
        deckDropdown.AddToClassList("widget-settings-sort-field");
        deckDropdown.style.flexGrow = 1f;
        deckDropdown.style.minWidth = 0f;
        deckDropdown.style.width = Length.Percent(100f);
        deckDropdown.tooltip = "Choose the current version of a stored deck.";
        deckDropdown.RegisterValueChangedCallback(OnDeckChanged);
        content.Add(deckDropdown);

        status = new Label();
        status.style.color = Color.white;
        status.style.whiteSpace = WhiteSpace.Normal;
        status.style.display = DisplayStyle.None;
        content.Add(status);

        // Runs after both the dropdown and the status label exist, because RefreshChoices writes
        // to both.
        RefreshChoices();
        return root;
    }

    public void RefreshChoices()
    {
        // Returns early when CreateElement has not run yet; the status label is created alongside
        // the dropdown, so this check covers it as well.
        if (deckDropdown == null)
        {
            return;
        }

        bool loaded = databaseMGR.TryGetCurrentDecks(out List<DeckContentRecord> decks);
        var choices = new List<string> { "Select a deck" };
        var usedChoices = new HashSet<string>(choices, StringComparer.OrdinalIgnoreCase);
        deckIds.Clear();
        deckIds.Add(string.Empty);
        foreach (DeckContentRecord deck in decks)
        {
            string baseLabel = string.IsNullOrWhiteSpace(deck.DeckName) ? "Unnamed deck" : deck.DeckName;
            string label = baseLabel;
            // Keeps labels unique without regard to case. For example, decks named "Aggro" and
            // "aggro" become "Aggro" and "aggro (2)", and a deck named "Select a deck" becomes
            // "Select a deck (2)".
            for (int suffix = 2; !usedChoices.Add(label); suffix += 1)
            {
                label = $"{baseLabel} ({suffix})";
            }
            choices.Add(label);
            deckIds.Add(deck.DeckId);
        }

        string savedDeckId = settings.DeckId ?? string.Empty;
        // An empty or null saved id matches index 0, so the placeholder is shown.
        int selectedIndex = deckIds.IndexOf(savedDeckId);
        // If the saved id is not among the current decks, an extra choice is appended for it, so
        // the saved selection stays visible instead of falling back to the placeholder. Its index
        // equals choices.Count before the add.
        if (selectedIndex < 0)
        {
            selectedIndex = choices.Count;
            string savedChoice = "Unavailable deck (" + savedDeckId + ")";
            // Repeats the suffix until the label no longer collides with an existing choice.
            while (!usedChoices.Add(savedChoice))
            {
                savedChoice += " (saved selection)";
            }
            choices.Add(savedChoice);
            deckIds.Add(savedDeckId);
        }

        refreshingChoices = true;
        try
        {
            deckDropdown.choices = choices;
            deckDropdown.SetValueWithoutNotify(choices[selectedIndex]);
        }
        finally
        {
            refreshingChoices = false;
        }

        // A failed load disables the dropdown. The status shows the failure message, an empty-list
        // message, or nothing, in which case the label is hidden.
        deckDropdown.SetEnabled(loaded);
        status.text = !loaded
            ? "The deck list is unavailable. Reopen settings to retry."
            : decks.Count == 0 ? "No current decks are stored yet." : string.Empty;
        status.style.display = string.IsNullOrEmpty(status.text)
            ? DisplayStyle.None
            : DisplayStyle.Flex;
    }

    private void OnDeckChanged(ChangeEvent<string> evt)
    {
        // Uses the index rather than evt.newValue, because labels can carry suffixes, while the
        // index maps directly into deckIds.
        int selectedIndex = deckDropdown.index;
        // Skips the update when the selected id equals the stored one, so reselecting the current
        // deck, or picking the placeholder while no deck is saved, does not invoke onChanged.
        if (refreshingChoices || selectedIndex < 0 || selectedIndex >= deckIds.Count ||
            settings.DeckId == deckIds[selectedIndex])
        {
            return;
        }

        settings.DeckId = deckIds[selectedIndex];
        onChanged?.Invoke();
    }
}
