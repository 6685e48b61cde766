/// <summary>
/// Builds a UI Toolkit panel for choosing where a multi-card viewer takes its cards from: a deck
/// collection, a single deck, or other workspace widgets. The collection and deck toggles exclude
/// each other and map to the single LocalSource value, while the workspace toggle sets
/// UseWorkspaceSources on its own and can be on alongside either. Each toggle shows or hides a
/// nested group, two of which are built from DeckSelectionSettingsSection and
/// WorkspaceSourceSettingsSection. Every change writes straight into the shared settings object and
/// then raises onChanged. RefreshChoices only has an effect after CreateElement has run.
/// </summary>
public sealed class CardSourceSettingsSection : WidgetSettingsSection
{
    private readonly MultiCardViewerWorkspaceSettings settings;
    private readonly DatabaseMGR databaseMGR;
    private readonly System.Collections.Generic.IReadOnlyList<IWorkspaceSource> sources;
    private readonly System.Action onChanged;
    private readonly System.Action<IWorkspaceSource, bool> onSourceChanged;
    /// <summary>
    /// This is null until CreateElement assigns it. Each later CreateElement call replaces it, so
    /// RefreshChoices reaches only the deck list that was built most recently.
    /// </summary>
    private DeckSelectionSettingsSection deckSelectionSettings;

    public override string Title => "Card Source";

    public CardSourceSettingsSection(
        MultiCardViewerWorkspaceSettings settings,
        DatabaseMGR databaseMGR,
        System.Collections.Generic.IReadOnlyList<IWorkspaceSource> sources,
        System.Action onChanged,
        System.Action<IWorkspaceSource, bool> onSourceChanged)
    {
        this.settings = settings ?? throw new System.ArgumentNullException(nameof(settings));
        this.databaseMGR = databaseMGR ?? throw new System.ArgumentNullException(nameof(databaseMGR));
        this.sources = sources ?? throw new System.ArgumentNullException(nameof(sources));
        // The two callbacks may be null. Every call to them goes through ?.Invoke.
        this.onChanged = onChanged;
        this.onSourceChanged = onSourceChanged;
    }

    public override UnityEngine.UIElements.VisualElement CreateElement()
    {
        UnityEngine.UIElements.VisualElement element = new UnityEngine.UIElements.VisualElement();
        element.AddToClassList("widget-settings-section");

        UnityEngine.UIElements.Label titleLabel = new UnityEngine.UIElements.Label(Title);
        titleLabel.pickingMode = UnityEngine.UIElements.PickingMode.Ignore;
        titleLabel.AddToClassList("widget-settings-section-title");
        element.Add(titleLabel);

        UnityEngine.UIElements.VisualElement content = new UnityEngine.UIElements.VisualElement();
        content.AddToClassList("widget-settings-section-content");
        element.Add(content);

        UnityEngine.UIElements.VisualElement collectionSettings = new UnityEngine.UIElements.VisualElement();
        UnityEngine.UIElements.VisualElement deckSettings = new UnityEngine.UIElements.VisualElement();
        UnityEngine.UIElements.VisualElement workspaceSettings = new UnityEngine.UIElements.VisualElement();
        collectionSettings.AddToClassList("widget-settings-nested-group");
        deckSettings.AddToClassList("widget-settings-nested-group");
        workspaceSettings.AddToClassList("widget-settings-nested-group");

        UnityEngine.UIElements.Toggle collectionToggle = new UnityEngine.UIElements.Toggle("View my collection of decks");
        UnityEngine.UIElements.Toggle deckToggle = new UnityEngine.UIElements.Toggle("View cards from a deck");
        UnityEngine.UIElements.Toggle workspaceToggle = new UnityEngine.UIElements.Toggle("View cards based on other widgets");
        collectionToggle.AddToClassList("widget-settings-toggle");
        deckToggle.AddToClassList("widget-settings-toggle");
        workspaceToggle.AddToClassList("widget-settings-toggle");
        collectionToggle.AddToClassList("first-strike-checkbox");
        deckToggle.AddToClassList("first-strike-checkbox");
        workspaceToggle.AddToClassList("first-strike-checkbox");
        collectionToggle.AddToClassList("card-source-parent-toggle");
        deckToggle.AddToClassList("card-source-parent-toggle");
        workspaceToggle.AddToClassList("card-source-parent-toggle");

        UnityEngine.UIElements.Toggle arenaPreconToggle = new UnityEngine.UIElements.Toggle(
            "Include Arena Precon Decks");
        arenaPreconToggle.AddToClassList("widget-settings-toggle");
        arenaPreconToggle.AddToClassList("first-strike-checkbox");
        // The stored value is loaded without notify so that building the UI neither writes back to
        // settings nor fires onChanged.
        arenaPreconToggle.SetValueWithoutNotify(settings.IncludeArenaPreconDecks);
        arenaPreconToggle.RegisterValueChangedCallback(evt =>
        {
            settings.IncludeArenaPreconDecks = evt.newValue;
            onChanged?.Invoke();
        });
        collectionSettings.Add(arenaPreconToggle);

        deckSelectionSettings = new DeckSelectionSettingsSection(settings, databaseMGR, onChanged);
        UnityEngine.UIElements.VisualElement deckSelection = deckSelectionSettings.CreateElement();
        // This removes the first child of the nested section's root before embedding it. It relies
        // on that root having at least one child.
        deckSelection.RemoveAt(0);
        deckSettings.Add(deckSelection);

        // WorkspaceSources is created here if it is missing, and the new object is stored on
        // settings. This means the nested section edits an object that stays with the settings and
        // never receives null.
        settings.WorkspaceSources ??= new WorkspaceSourceSettings();
        WorkspaceSourceSettingsSection sourceSettings = new WorkspaceSourceSettingsSection(
            settings.WorkspaceSources,
            sources,
            onSourceChanged);
        UnityEngine.UIElements.VisualElement workspaceSourceSettings = sourceSettings.CreateElement();
        workspaceSourceSettings.RemoveAt(0);
        workspaceSettings.Add(workspaceSourceSettings);

        // This local function captures the three groups and toggles. It runs after every toggle
        // change and once before returning, so each group's visibility matches its toggle.
        void UpdateVisibility()
        {
            collectionSettings.style.display = collectionToggle.value
                ? UnityEngine.UIElements.DisplayStyle.Flex
                : UnityEngine.UIElements.DisplayStyle.None;
            deckSettings.style.display = deckToggle.value
                ? UnityEngine.UIElements.DisplayStyle.Flex
                : UnityEngine.UIElements.DisplayStyle.None;
            workspaceSettings.style.display = workspaceToggle.value
                ? UnityEngine.UIElements.DisplayStyle.Flex
                : UnityEngine.UIElements.DisplayStyle.None;
        }

        // A null LocalSource falls back to the enum's default value. Unless that default is
        // DeckCollection or Deck, both local toggles start unchecked.
        MultiCardViewerLocalSource localSource = settings.LocalSource.GetValueOrDefault();
        collectionToggle.SetValueWithoutNotify(localSource == MultiCardViewerLocalSource.DeckCollection);
        deckToggle.SetValueWithoutNotify(localSource == MultiCardViewerLocalSource.Deck);
        workspaceToggle.SetValueWithoutNotify(settings.UseWorkspaceSources);
        collectionToggle.RegisterValueChangedCallback(evt =>
        {
            if (evt.newValue)
            {
                // The other toggle is cleared silently so that its own handler does not run and
                // reset LocalSource to None. For example, if LocalSource is Deck and the user
                // checks the collection toggle, the deck toggle turns off quietly and LocalSource
                // becomes DeckCollection.
                deckToggle.SetValueWithoutNotify(false);
                settings.LocalSource = MultiCardViewerLocalSource.DeckCollection;
            }
            else if (settings.LocalSource.GetValueOrDefault() == MultiCardViewerLocalSource.DeckCollection)
            {
                // LocalSource is cleared only when it still names this toggle's source, so
                // unchecking this toggle never wipes out a source chosen elsewhere.
                settings.LocalSource = MultiCardViewerLocalSource.None;
            }

            UpdateVisibility();
            onChanged?.Invoke();
        });
        deckToggle.RegisterValueChangedCallback(evt =>
        {
            if (evt.newValue)
            {
                collectionToggle.SetValueWithoutNotify(false);
                settings.LocalSource = MultiCardViewerLocalSource.Deck;
            }
            else if (settings.LocalSource.GetValueOrDefault() == MultiCardViewerLocalSource.Deck)
            {
                settings.LocalSource = MultiCardViewerLocalSource.None;
            }

            UpdateVisibility();
            onChanged?.Invoke();
        });
        workspaceToggle.RegisterValueChangedCallback(evt =>
        {
            // Unlike the two local toggles, this one does not affect LocalSource.
            settings.UseWorkspaceSources = evt.newValue;
            UpdateVisibility();
            onChanged?.Invoke();
        });

        // Each toggle is added directly above its nested group, so the group appears underneath
        // the option that controls it.
        content.Add(collectionToggle);
        content.Add(collectionSettings);
        content.Add(deckToggle);
        content.Add(deckSettings);
        content.Add(workspaceToggle);
        content.Add(workspaceSettings);
        UpdateVisibility();
        return element;
    }

    public void RefreshChoices()
    {
        // The refresh is passed on to the embedded deck selection section. The ?. makes the call
        // do nothing if CreateElement has never run.
        deckSelectionSettings?.RefreshChoices();
    }
}
