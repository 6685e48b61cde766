/*
 * Shows a group of cards as fixed-size tiles in a sectioned grid inside a scroll view, and can
 * also act as a source that publishes a chosen deck. Content comes from a group pushed in by
 * another source through SetCardGroupReference, from one deck loaded by RefreshDeck, or from the
 * deck collection, where each deck becomes a clickable tile and clicking one publishes that deck
 * as CurrentCardGroupReference. Every rebuild starts with ClearCards, which resets the tile lists
 * and sectionCardCounts that sizing, spacing and content width read afterwards. Geometry callbacks
 * and SizeChanged keep the host re-measuring through MeasurePreferredSize, and the nested
 * DeckNameScroll slides a long deck name across its slot on hover.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

public class MultiCardViewerWidgetInstance : IWorkspaceLayoutItem, ICardInteractionSource, IWorkspaceSource, ICardGroupReferenceSource, ICardGroupReferenceReceiver, IWorkspaceSourceFilterReceiver, IDisposable
{
    private readonly VisualTreeAsset cardDisplayAsset;
    private readonly VisualTreeAsset deckDisplayAsset;
    private readonly CardSourceMGR cardSourceMGR;
    private readonly DatabaseMGR databaseMGR;
    private readonly VisualElement content;
    private readonly ScrollView scrollView;
    private readonly VisualElement sections;
    private readonly Label status;
    private readonly WidgetHeader widgetHeader;
    private readonly List<CardDisplay> cardDisplays = new List<CardDisplay>();
    /// <summary>
    /// Every tile container built by AddCardDisplay or DisplayDeckCollection, so that
    /// SetCardDisplayWidth can resize all of them; ClearCards empties it along with the tiles.
    /// </summary>
    private readonly List<VisualElement> cardItems = new List<VisualElement>();
    private readonly List<DeckNameScroll> deckNameScrolls = new List<DeckNameScroll>();
    /// <summary>
    /// Tile count per section, in the same order as the children of sections. ApplySectionSpacing
    /// uses it for horizontal section widths and the size calculator measures from it; an empty
    /// list means nothing is displayed.
    /// </summary>
    private readonly List<int> sectionCardCounts = new List<int>();
    private readonly DeckWidgetLayoutMetrics layoutMetrics = new DeckWidgetLayoutMetrics();
    private readonly DeckWidgetSizeCalculator sizeCalculator = new DeckWidgetSizeCalculator();
    /// <summary>
    /// Null until ApplyLayout first records a layout; later calls skip the class and scroll setup
    /// when Settings.Layout still matches it.
    /// </summary>
    private MultiCardViewerLayout? appliedLayout;
    /// <summary>
    /// The card records and id of the last deck loaded by RefreshDeck, compared on the next refresh
    /// to decide whether selectedDeckGroup must be rebuilt.
    /// </summary>
    private List<DeckContentCardRecord> currentCards = new List<DeckContentCardRecord>();
    private string currentDeckId;
    private bool disposed;
    private CardSourceSettingsSection sourceSettings;
    private string currentTitle = "Multi-Card Viewer";
    /// <summary>
    /// Trimmed DeckId seen by the previous RefreshDeck; when it changes to a non-blank id, any
    /// external group is dropped so the newly chosen deck is shown.
    /// </summary>
    private string lastDeckSelectionId = string.Empty;
    /// <summary>
    /// Collection tile under the pointer and its interaction, kept so that entering another tile or
    /// clearing the grid can raise the matching hover exit.
    /// </summary>
    private VisualElement hoveredCollectionItem;
    private CardInteraction hoveredCollectionInteraction;
    /// <summary>
    /// The other source whose group is currently displayed. While set, RefreshDeck still updates
    /// local deck state but leaves the displayed cards alone.
    /// </summary>
    private IWorkspaceSource activeExternalSource;
    /// <summary>
    /// Group built from the configured deck; it is kept while an external group is shown so it can
    /// be redisplayed without reloading.
    /// </summary>
    private CardGroupReference selectedDeckGroup;
    /// <summary>
    /// Id of what the sections currently show: a "deck:" id, an external group's id, or
    /// "local:deck-collection". ClearCards sets it to null.
    /// </summary>
    private string displayedGroupId;

    public WorkspaceItemConfig ItemConfig { get; }
    public VisualElement Root { get; }
    public MultiCardViewerWorkspaceSettings Settings { get; }
    public Button SettingsButton => widgetHeader.SettingsButton;
    public WorkspaceItemSizeRequest SizeRequest { get; } = new WorkspaceItemSizeRequest();
    public string AutomaticTitle => currentTitle;
    public Action SettingsButtonClicked { get; set; }
    public WorkspaceItem WorkspaceItem { get; }
    public event Action SizeChanged;
    public string SourceId => ItemConfig.ItemId;
    public string SourceName => "Multi-Card Viewer";
    public event Action<CardInteraction> CardHoverEntered;
    public event Action<CardInteraction> CardHoverExited;
    public event Action<CardInteraction> CardClicked;
    public CardGroupReference CurrentCardGroupReference { get; private set; }
    public event Action<CardGroupReference> CardGroupReferenceChanged;

    public MultiCardViewerWidgetInstance(WorkspaceItemConfig itemConfig, WorkspaceItem workspaceItem,
        VisualElement root, VisualTreeAsset cardDisplayAsset, VisualTreeAsset deckDisplayAsset,
        MultiCardViewerWorkspaceSettings settings, DatabaseMGR databaseMGR, CardSourceMGR cardSourceMGR)
    {
        // Every dependency is required. The root may be the "deck-widget" element itself or any
        // element containing it, and the named scroll, content, sections and status elements must
        // all exist under it.
        ItemConfig = itemConfig ?? throw new ArgumentNullException(nameof(itemConfig));
        WorkspaceItem = workspaceItem ?? throw new ArgumentNullException(nameof(workspaceItem));
        Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        this.cardDisplayAsset = cardDisplayAsset ?? throw new ArgumentNullException(nameof(cardDisplayAsset));
        this.deckDisplayAsset = deckDisplayAsset ?? throw new ArgumentNullException(nameof(deckDisplayAsset));
        this.databaseMGR = databaseMGR ?? throw new ArgumentNullException(nameof(databaseMGR));
        this.cardSourceMGR = cardSourceMGR ?? throw new ArgumentNullException(nameof(cardSourceMGR));
        if (root == null) throw new ArgumentNullException(nameof(root));
        Root = root.name == "deck-widget" ? root : root.Q<VisualElement>("deck-widget");
        if (Root == null) throw new ArgumentException("DeckWidget.uxml must contain a deck-widget element.", nameof(root));
        widgetHeader = new WidgetHeader(Root);
        widgetHeader.SetTitle(currentTitle);
        widgetHeader.SetSettingsTooltip("Multi-Card Viewer Settings");
        scrollView = Root.Q<ScrollView>("deck-scroll");
        content = Root.Q<VisualElement>("deck-content");
        sections = Root.Q<VisualElement>("deck-sections");
        status = Root.Q<Label>("deck-status");
        if (scrollView == null || content == null || sections == null || status == null)
            throw new ArgumentException("DeckWidget.uxml is missing a required named element.", nameof(root));
        // Only top padding comes from the metrics; the other sides stay at zero so the card
        // margins alone set the horizontal spacing.
        content.style.paddingLeft = 0;
        content.style.paddingRight = 0;
        content.style.paddingTop = layoutMetrics.ContentPadding;
        content.style.paddingBottom = 0;
        status.style.minHeight = layoutMetrics.EmptyContentHeight;
        scrollView.contentViewport.style.height = Length.Percent(100);
        // Layout runs before the optional width so that section spacing and content width already
        // follow Settings.Layout when the card width is applied.
        ApplyLayout();
        ApplySettings();
        // SetCardDisplayWidth throws on zero, negative, NaN or infinite widths, so an unset or
        // invalid stored width leaves the metrics' default card width in place.
        if (Settings.ItemWidth > 0 && !float.IsNaN(Settings.ItemWidth) && !float.IsInfinity(Settings.ItemWidth))
            SetCardDisplayWidth(Settings.ItemWidth);
        // Header height, viewport size and content height changes trigger re-measuring, content
        // width and vertical centering; Dispose unregisters all three callbacks.
        widgetHeader.Root.RegisterCallback<GeometryChangedEvent>(OnHeaderGeometryChanged);
        scrollView.contentViewport.RegisterCallback<GeometryChangedEvent>(OnViewportGeometryChanged);
        content.RegisterCallback<GeometryChangedEvent>(OnContentGeometryChanged);
    }

    /// <summary>
    /// False for a null source or when workspace sources are turned off. Missing source settings
    /// are created first so that IsEnabled always has an object to query.
    /// </summary>
    public bool IsWorkspaceSourceEnabled(IWorkspaceSource source)
    {
        if (source == null || !Settings.UseWorkspaceSources) return false;
        if (Settings.WorkspaceSources == null) Settings.WorkspaceSources = new WorkspaceSourceSettings();
        return Settings.WorkspaceSources.IsEnabled(source.SourceId);
    }

    public void ApplySettings()
    {
        // Missing header settings are replaced with defaults before they are applied, and
        // CreateSettingsDefinition later reads the same object.
        if (Settings.Header == null) Settings.Header = new WidgetHeaderSettings();
        widgetHeader.ApplySettings(Settings.Header);
    }

    /// <summary>
    /// The source section is kept in sourceSettings so that RefreshDeck can refresh its choices;
    /// each call replaces the section from the previous call. Sections appear in the order header,
    /// source, layout, item size.
    /// </summary>
    public WidgetSettingsDefinition CreateSettingsDefinition(IReadOnlyList<IWorkspaceSource> sources, Action onChanged,
        Action<IWorkspaceSource, bool> onSourceChanged, float maximumItemWidth, Action onItemSizeChanged)
    {
        sourceSettings = new CardSourceSettingsSection(Settings, databaseMGR,
            sources, onChanged, onSourceChanged);
        return new WidgetSettingsDefinition {
            Title = "Widget Settings",
            Sections = {
                new WidgetHeaderSettingsSection(Settings.Header, AutomaticTitle, onChanged),
                sourceSettings,
                new DeckLayoutSettingsSection(Settings, onChanged),
                new MultiCardItemSizeSettingsSection(Settings, maximumItemWidth, onItemSizeChanged)
            }
        };
    }

    public void SetCardGroupReference(IWorkspaceSource source, CardGroupReference reference)
    {
        if (disposed) return;
        if (source == null) throw new ArgumentNullException(nameof(source));
        // Groups from this widget's own SourceId are ignored, so a deck it publishes from the
        // collection is not fed back into its own display.
        if (string.Equals(source.SourceId, SourceId, StringComparison.Ordinal)) return;
        // A null reference clears only when it comes from the source currently shown. Clears from
        // any other source are ignored, and RefreshDeck then restores the local content.
        if (reference == null)
        {
            if (activeExternalSource == null || !string.Equals(activeExternalSource.SourceId, source.SourceId, StringComparison.Ordinal))
                return;
            activeExternalSource = null;
            RefreshDeck();
            return;
        }
        activeExternalSource = source;
        DisplayGroup(reference);
    }

    /// <summary>
    /// Rebuilds the grid from scratch. A null group leaves an empty, untitled widget. Otherwise
    /// each section gets its own grid, with a heading only when its name is not blank.
    /// </summary>
    public void DisplayGroup(CardGroupReference group)
    {
        if (disposed) return;
        ClearCards();
        if (group == null)
        {
            SetTitle("Multi-Card Viewer");
            SetStatus(string.Empty);
            return;
        }
        SetTitle(string.IsNullOrWhiteSpace(group.DisplayName) ? "Multi-Card Viewer" : group.DisplayName);
        foreach (CardGroupSection section in group.Sections)
        {
            VisualElement sectionRoot = new VisualElement();
            sectionRoot.AddToClassList("deck-widget__section");
            if (!string.IsNullOrWhiteSpace(section.DisplayName))
            {
                // Summed as long so large quantities cannot overflow int. For example, entries
                // with quantities 4 and 2 give a heading such as "Main Deck (6)".
                long quantity = section.Entries.Sum(entry => (long)entry.Quantity);
                Label title = new Label(string.Format("{0} ({1})", section.DisplayName, quantity));
                title.pickingMode = PickingMode.Ignore;
                title.AddToClassList("deck-widget__section-title");
                title.style.height = layoutMetrics.SectionHeadingHeight;
                sectionRoot.Add(title);
            }
            VisualElement grid = new VisualElement();
            grid.AddToClassList("deck-widget__grid");
            sectionRoot.Add(grid);
            sections.Add(sectionRoot);
            // One tile per copy: an entry with quantity 3 gets three tiles, and a quantity of zero
            // or less gets none.
            foreach (CardGroupEntry entry in section.Entries)
                for (int copy = 0; copy < entry.Quantity; copy++)
                    AddCardDisplay(grid, entry);
            // Read after the grid is filled, so the count equals this section's tile total. The
            // list index matches the section's child index because exactly one section root is
            // added per loop.
            sectionCardCounts.Add(grid.childCount);
        }
        displayedGroupId = group.GroupId;
        ApplySectionSpacing();
        SetStatus(string.Empty);
    }

    /// <summary>
    /// Brings the display in line with the settings. Layout is applied first, the published
    /// collection selection is checked next, and then the view for the local source is built unless
    /// an external group is being shown.
    /// </summary>
    public void RefreshDeck()
    {
        if (disposed) return;
        ApplyLayout();
        sourceSettings?.RefreshChoices();
        // The published selection is withdrawn when the local source is not the deck collection,
        // or when the selected deck has dropped out of the filtered collection, for example after
        // net decks are excluded. Ids are matched in the "deck:" form that BuildDeckGroup
        // produces. If loading the collection fails, the published selection is kept.
        if (Settings.LocalSource.GetValueOrDefault() != MultiCardViewerLocalSource.DeckCollection) ClearPublishedDeck();
        else if (CurrentCardGroupReference != null && TryGetDeckCollection(out List<DeckContentRecord> collectedDecks) && !collectedDecks.Any(deck => string.Equals($"deck:{deck.DeckId}", CurrentCardGroupReference.GroupId, StringComparison.Ordinal)))
            ClearPublishedDeck();
        // In every non-deck mode the cached deck state is dropped. The collection grid is rebuilt
        // on each refresh, but only when no external group is shown.
        if (Settings.LocalSource.GetValueOrDefault() != MultiCardViewerLocalSource.Deck)
        {
            ClearDeckSourceState();
            if (activeExternalSource == null)
            {
                ClearCards();
                SetTitle("Multi-Card Viewer");
                if (Settings.LocalSource.GetValueOrDefault() == MultiCardViewerLocalSource.DeckCollection)
                {
                    if (TryGetDeckCollection(out List<DeckContentRecord> collectedDecks)) DisplayDeckCollection(collectedDecks);
                    else SetStatus("Unable to load the deck collection.");
                }
                else SetStatus("Select a card source in widget settings.");
            }
            return;
        }
        string deckId = Settings.DeckId?.Trim() ?? string.Empty;
        bool selectionChanged = !string.Equals(lastDeckSelectionId, deckId, StringComparison.Ordinal);
        lastDeckSelectionId = deckId;
        // For example, switching DeckId from one id to another drops the external group, while
        // clearing DeckId to blank does not.
        if (selectionChanged && !string.IsNullOrWhiteSpace(deckId)) activeExternalSource = null;
        if (string.IsNullOrWhiteSpace(deckId))
        {
            ClearDeckSourceState();
            if (activeExternalSource == null)
            {
                ClearCards();
                SetTitle("Multi-Card Viewer");
                SetStatus("Select a deck in widget settings.");
            }
            return;
        }
        // A failed load and a successful load that returns no deck get different messages. Both
        // keep any external group on screen.
        if (!databaseMGR.TryGetCurrentDeck(deckId, out DeckContentRecord deck,
            out List<DeckContentCardRecord> cards))
        {
            ClearDeckSourceState();
            if (activeExternalSource == null)
            {
                ClearCards();
                SetTitle("Multi-Card Viewer");
                SetStatus("Unable to load this deck. Reopen settings to retry.");
            }
            return;
        }
        if (deck == null)
        {
            ClearDeckSourceState();
            if (activeExternalSource == null)
            {
                ClearCards();
                SetTitle("Multi-Card Viewer");
                SetStatus("The selected deck is no longer available.");
            }
            return;
        }
        string deckName = string.IsNullOrWhiteSpace(deck.DeckName) ? "Unnamed deck" : deck.DeckName;
        // The cached group is rebuilt when nothing is cached, the deck id differs, the card
        // records differ in count, order or values, or the deck name changed.
        bool groupChanged = selectedDeckGroup == null || currentDeckId != deck.DeckId
            || !HasSameCards(cards) || !string.Equals(selectedDeckGroup.DisplayName, deckName, StringComparison.Ordinal);
        if (groupChanged)
        {
            selectedDeckGroup = BuildDeckGroup(deck, cards);
            currentDeckId = deck.DeckId;
            currentCards = cards;
        }
        // The cache is updated even while an external group is shown, so the deck appears as soon
        // as that source clears its group.
        if (activeExternalSource != null) return;
        // A full rebuild happens when the group changed or something else is displayed, such as
        // the collection or an external group; otherwise only the title is refreshed. The status
        // is set on every successful path, which also raises SizeChanged.
        if (groupChanged || !string.Equals(displayedGroupId, selectedDeckGroup.GroupId, StringComparison.Ordinal)) DisplayGroup(selectedDeckGroup);
        else SetTitle(deckName);
        SetStatus(cards.Count == 0 ? "This deck has no current cards." : string.Empty);
    }

    /// <summary>
    /// The out list is empty when loading fails. Net decks are kept only when
    /// IncludeArenaPreconDecks is set.
    /// </summary>
    private bool TryGetDeckCollection(out List<DeckContentRecord> decks)
    {
        decks = new List<DeckContentRecord>();
        if (!databaseMGR.TryGetCurrentDecks(out List<DeckContentRecord> collectedDecks)) return false;
        decks = collectedDecks.Where(deck => Settings.IncludeArenaPreconDecks || !deck.IsNetDeck).ToList();
        return true;
    }

    /// <summary>
    /// Lays out every deck as one tile in a single untitled section. A click publishes the deck
    /// through SelectCollectionDeck. The deck's tile art comes from DeckTileID when it resolves to
    /// a card version, and from the card back image otherwise.
    /// </summary>
    private void DisplayDeckCollection(IReadOnlyList<DeckContentRecord> decks)
    {
        ClearCards();
        SetTitle("Deck Collection");
        VisualElement section = new VisualElement();
        section.AddToClassList("deck-widget__section");
        VisualElement grid = new VisualElement();
        grid.AddToClassList("deck-widget__grid");
        section.Add(grid);
        sections.Add(section);
        foreach (DeckContentRecord deck in decks)
        {
            string deckName = string.IsNullOrWhiteSpace(deck.DeckName) ? "Unnamed deck" : deck.DeckName;
            VisualElement item = new VisualElement();
            item.AddToClassList("deck-widget__card");
            ApplyCardDimensions(item);
            cardItems.Add(item);
            grid.Add(item);
            item.tooltip = deckName;
            item.RegisterCallback<ClickEvent>(_ => SelectCollectionDeck(deck));
            TemplateContainer tile = deckDisplayAsset.Instantiate();
            tile.style.width = Length.Percent(100);
            tile.style.height = Length.Percent(100);
            item.Add(tile);
            VisualElement deckDisplay = tile.Q<VisualElement>("deck-display");
            VisualElement cardContainer = tile.Q<VisualElement>("deck-card-container");
            Label name = tile.Q<Label>("deck-name");
            deckDisplay.style.width = Length.Percent(100);
            deckDisplay.style.height = Length.Percent(100);
            name.text = deckName;
            VisualElement nameSlot = tile.Q<VisualElement>("deck-name-slot");
            // The name scroller attaches its own hover and geometry callbacks to this tile;
            // ClearCards disposes it before the tile is removed.
            deckNameScrolls.Add(new DeckNameScroll(item, nameSlot, name));
            CardVersion arenaVersion = null;
            if (deck.DeckTileID.HasValue && cardSourceMGR.TryGetArenaVersion(deck.DeckTileID.Value, out CardVersion version))
                arenaVersion = version;
            Card card = arenaVersion == null ? null : new Card(arenaVersion);
            // Built without a card when there is no tile art, so hover listeners may receive an
            // interaction with null card data but with the deck name.
            CardInteraction interaction = new CardInteraction(this, arenaVersion, card, null, deckName);
            // Only events targeted at the tile itself count, and a repeated enter on the current
            // tile is ignored. Entering a new tile first raises an exit for the previous one, so
            // listeners see balanced enter and exit pairs.
            item.RegisterCallback<PointerEnterEvent>(evt =>
            {
                if (evt.target != item || hoveredCollectionItem == item) return;
                if (hoveredCollectionItem != null) CardHoverExited?.Invoke(hoveredCollectionInteraction);
                hoveredCollectionItem = item;
                hoveredCollectionInteraction = interaction;
                CardHoverEntered?.Invoke(interaction);
            });
            item.RegisterCallback<PointerLeaveEvent>(evt =>
            {
                if (evt.target != item || hoveredCollectionItem != item) return;
                hoveredCollectionItem = null;
                hoveredCollectionInteraction = null;
                CardHoverExited?.Invoke(interaction);
            });
            if (arenaVersion == null)
            {
                Image back = new Image();
                back.image = ScriptMGR.Instance.resourceMGR.cardBack;
                back.scaleMode = ScaleMode.ScaleToFit;
                back.style.width = Length.Percent(100);
                back.style.height = Length.Percent(100);
                // Ignoring picking lets pointer and click events land on the tile, where the
                // handlers are registered.
                back.pickingMode = PickingMode.Ignore;
                cardContainer.Add(back);
                continue;
            }
            TemplateContainer display = cardDisplayAsset.Instantiate();
            display.style.width = Length.Percent(100);
            display.style.height = Length.Percent(100);
            cardContainer.Add(display);
            // The display is kept in cardDisplays so ClearCards disposes it. Its own hover and
            // click events are not subscribed here, because the tile callbacks above handle hover
            // and click. The tooltip is repeated on the card root so it also appears over the
            // card.
            CardDisplay cardDisplay = new CardDisplay(display, cardSourceMGR, string.Empty);
            cardDisplays.Add(cardDisplay);
            cardDisplay.BindCard(card);
            cardDisplay.Root.tooltip = deckName;
        }
        sectionCardCounts.Add(grid.childCount);
        // This id never equals a "deck:" id, so a later RefreshDeck in deck mode always rebuilds
        // instead of only retitling.
        displayedGroupId = "local:deck-collection";
        ApplySectionSpacing();
        SetStatus(decks.Count == 0 ? "No decks match the current collection settings." : string.Empty);
    }

    private void ClearPublishedDeck()
    {
        // Raises the event only when something was published, so repeated clears do not send
        // repeated nulls.
        if (CurrentCardGroupReference == null) return;
        CurrentCardGroupReference = null;
        CardGroupReferenceChanged?.Invoke(null);
    }

    /// <summary>
    /// Reloads the deck by id instead of using the tile's record, so the published group reflects
    /// the deck's current cards. This widget's own display does not change; receivers get the group
    /// through CardGroupReferenceChanged.
    /// </summary>
    private void SelectCollectionDeck(DeckContentRecord deck)
    {
        if (disposed || deck == null) return;
        if (!databaseMGR.TryGetCurrentDeck(deck.DeckId, out DeckContentRecord currentDeck,
            out List<DeckContentCardRecord> cards) || currentDeck == null)
        {
            Debug.LogWarning($"MultiCardViewer: Unable to select collection deck '{deck.DeckId}'.");
            return;
        }
        CurrentCardGroupReference = BuildDeckGroup(currentDeck, cards);
        CardGroupReferenceChanged?.Invoke(CurrentCardGroupReference);
    }

    /// <summary>
    /// Cards are grouped by section, with a null section treated as "", and groups keep the order
    /// of their first card as GroupBy does. Card ids that do not resolve become unavailable entries
    /// whose text names the id, so they still take up tiles.
    /// </summary>
    private CardGroupReference BuildDeckGroup(DeckContentRecord deck, IReadOnlyList<DeckContentCardRecord> cards)
    {
        List<CardGroupSection> sectionGroups = new List<CardGroupSection>();
        foreach (var group in cards.GroupBy(card => card.Section ?? string.Empty))
        {
            List<CardGroupEntry> entries = new List<CardGroupEntry>();
            foreach (DeckContentCardRecord card in group)
                if (cardSourceMGR.TryGetArenaVersion(card.ArenaID, out CardVersion cardVersion))
                    entries.Add(new CardGroupEntry(cardVersion, card.Quantity));
                else
                    entries.Add(new CardGroupEntry(null, card.Quantity, string.Format("Arena card {0}\nCard not found", card.ArenaID)));
            sectionGroups.Add(new CardGroupSection(group.Key, GetDeckSectionTitle(group.Key), entries));
        }
        string deckName = string.IsNullOrWhiteSpace(deck.DeckName) ? "Unnamed deck" : deck.DeckName;
        return new CardGroupReference($"deck:{deck.DeckId}", deckName, sectionGroups);
    }

    /// <summary>
    /// Each copy gets its own Card and interaction, and hover and click on the display are
    /// forwarded with that interaction. An unavailable entry gets only a text label and raises no
    /// interaction events.
    /// </summary>
    private void AddCardDisplay(VisualElement grid, CardGroupEntry entry)
    {
        VisualElement item = new VisualElement();
        item.AddToClassList("deck-widget__card");
        ApplyCardDimensions(item);
        cardItems.Add(item);
        grid.Add(item);
        if (!entry.IsAvailable)
        {
            Label missing = new Label(entry.UnavailableText);
            missing.AddToClassList("deck-widget__missing-card");
            item.Add(missing);
            return;
        }
        CardVersion cardVersion = entry.CardVersion;
        TemplateContainer display = cardDisplayAsset.Instantiate();
        display.style.width = Length.Percent(100);
        display.style.height = Length.Percent(100);
        item.Add(display);
        Card card = new Card(cardVersion);
        item.userData = card;
        CardInteraction interaction = new CardInteraction(this, cardVersion, card);
        CardDisplay cardDisplay = new CardDisplay(display, cardSourceMGR, string.Empty);
        cardDisplay.HoverEntered += _ => CardHoverEntered?.Invoke(interaction);
        cardDisplay.HoverExited += _ => CardHoverExited?.Invoke(interaction);
        cardDisplay.Clicked += _ => CardClicked?.Invoke(interaction);
        cardDisplays.Add(cardDisplay);
        cardDisplay.BindCard(card);
    }

    public void SetCardDisplayWidth(float width)
    {
        // Invalid widths throw even after disposal; a width within Approximately of the current
        // one is a no-op. Resizing every tile comes before the spacing update because section
        // widths depend on the card stride.
        if (float.IsNaN(width) || float.IsInfinity(width) || width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        if (disposed || Mathf.Approximately(layoutMetrics.CardWidth, width)) return;
        layoutMetrics.CardWidth = width;
        foreach (VisualElement item in cardItems) ApplyCardDimensions(item);
        ApplySectionSpacing();
        UpdateContentWidth(scrollView.contentViewport.contentRect.width);
        SizeChanged?.Invoke();
    }

    /// <summary>
    /// Before the first layout pass resolved sizes can be NaN or zero, so fallbacks of 48 for the
    /// header and 16 for each scroller stand in for them.
    /// </summary>
    public Vector2 MeasurePreferredSize(float availableWidth, float availableHeight)
    {
        if (disposed) return Vector2.zero;
        float headerHeight = ResolvePositiveSize(widgetHeader.Root.resolvedStyle.height, 48f);
        float verticalScrollerWidth = ResolvePositiveSize(scrollView.verticalScroller.resolvedStyle.width, 16f);
        float horizontalScrollerHeight = ResolvePositiveSize(scrollView.horizontalScroller.resolvedStyle.height, 16f);
        return sizeCalculator.Calculate(Settings.Layout, sectionCardCounts, layoutMetrics,
            availableWidth, availableHeight, headerHeight, verticalScrollerWidth, horizontalScrollerHeight);
    }

    /// <summary>
    /// Largest card width that fits one row of cards inside the workspace. Illustration: a 800 by
    /// 600 workspace with a 48 header, a 16 scroller, margin 4, padding 8, heading 24 and row
    /// spacing 8 gives widthLimit 792 and heightLimit 496; 496 / 1.4 ≈ 354.3, so the result is
    /// floor 354. It is never below 48.
    /// </summary>
    public float CalculateMaximumItemWidth(float workspaceWidth, float workspaceHeight)
    {
        // A hidden header takes no height here, unlike in MeasurePreferredSize and
        // UpdateSizeRequest, which fall back to 48.
        float headerHeight = widgetHeader.Root.resolvedStyle.display == DisplayStyle.None ? 0f
            : ResolvePositiveSize(widgetHeader.Root.resolvedStyle.height, 48f);
        float horizontalScrollerHeight = ResolvePositiveSize(scrollView.horizontalScroller.resolvedStyle.height, 16f);
        float widthLimit = workspaceWidth - layoutMetrics.CardHorizontalMargin * 2f;
        float heightLimit = workspaceHeight - headerHeight - layoutMetrics.ContentPadding
            - layoutMetrics.SectionHeadingHeight - layoutMetrics.CardRowSpacing - horizontalScrollerHeight;
        return Mathf.Max(48f, Mathf.Floor(Mathf.Min(widthLimit, heightLimit / 1.4f)));
    }

    public void UpdateSizeRequest(float workspaceWidth, float workspaceHeight)
    {
        if (disposed) return;
        float headerHeight = ResolvePositiveSize(widgetHeader.Root.resolvedStyle.height, 48f);
        Vector2 preferredSize = MeasurePreferredSize(workspaceWidth, workspaceHeight);
        SizeRequest.FitToPreferredSize = true;
        // Minimums are capped by the workspace size: at most 72 wide, and at most the header plus
        // top and bottom padding tall.
        SizeRequest.MinimumWidth = Mathf.Min(workspaceWidth, 72f);
        SizeRequest.MinimumHeight = Mathf.Min(workspaceHeight, headerHeight + layoutMetrics.ContentPadding * 2f);
        SizeRequest.PreferredWidth = preferredSize.x;
        SizeRequest.PreferredHeight = preferredSize.y;
    }

    private float ResolvePositiveSize(float value, float fallback)
        => value > 0f && !float.IsNaN(value) && !float.IsInfinity(value) ? value : fallback;

    /// <summary>
    /// Equal width, minimum and maximum width keep the flex layout from stretching or shrinking
    /// tiles.
    /// </summary>
    private void ApplyCardDimensions(VisualElement item)
    {
        item.style.width = layoutMetrics.CardWidth;
        item.style.minWidth = layoutMetrics.CardWidth;
        item.style.maxWidth = layoutMetrics.CardWidth;
        item.style.height = layoutMetrics.CardHeight;
        item.style.marginLeft = layoutMetrics.CardHorizontalMargin;
        item.style.marginRight = layoutMetrics.CardHorizontalMargin;
        item.style.marginBottom = layoutMetrics.CardRowSpacing;
    }

    /// <summary>
    /// In horizontal layout, each section except the last gets a right margin, and each section is
    /// as wide as its tile count times the column stride, for example 6 tiles times the stride.
    /// Vertical layout resets both to none and auto.
    /// </summary>
    private void ApplySectionSpacing()
    {
        bool horizontal = Settings.Layout == MultiCardViewerLayout.Horizontal;
        for (int i = 0; i < sections.childCount; i++)
        {
            sections[i].style.marginRight = horizontal && i < sections.childCount - 1 ? layoutMetrics.SectionSpacing : 0f;
            if (horizontal && i < sectionCardCounts.Count)
                sections[i].style.width = sectionCardCounts[i] * layoutMetrics.CardColumnStride;
            else sections[i].style.width = StyleKeyword.Auto;
        }
    }

    /// <summary>
    /// Order-sensitive comparison of id, quantity and section, so the same cards in a different
    /// order count as changed and cause a rebuild.
    /// </summary>
    private bool HasSameCards(IReadOnlyList<DeckContentCardRecord> cards)
    {
        if (cards.Count != currentCards.Count) return false;
        for (int i = 0; i < cards.Count; i++)
        {
            DeckContentCardRecord current = currentCards[i];
            DeckContentCardRecord loaded = cards[i];
            if (current.ArenaID != loaded.ArenaID || current.Quantity != loaded.Quantity || current.Section != loaded.Section) return false;
        }
        return true;
    }

    private void ClearDeckSourceState()
    {
        selectedDeckGroup = null;
        currentCards.Clear();
        currentDeckId = null;
    }

    /// <summary>
    /// Scrollers are disposed before their elements are removed, so no scheduled scroll keeps
    /// running on a removed label. A pending collection hover is closed with an exit event before
    /// the tiles go away, and the scroll position returns to the top left.
    /// </summary>
    private void ClearCards()
    {
        foreach (DeckNameScroll scroller in deckNameScrolls) scroller.Dispose();
        deckNameScrolls.Clear();
        if (hoveredCollectionItem != null)
        {
            CardInteraction hoveredInteraction = hoveredCollectionInteraction;
            hoveredCollectionItem = null;
            hoveredCollectionInteraction = null;
            CardHoverExited?.Invoke(hoveredInteraction);
        }
        foreach (CardDisplay cardDisplay in cardDisplays) cardDisplay.Dispose();
        cardDisplays.Clear();
        cardItems.Clear();
        sectionCardCounts.Clear();
        sections.Clear();
        displayedGroupId = null;
        scrollView.scrollOffset = Vector2.zero;
    }

    private string GetDeckSectionTitle(string section)
    {
        // Known section keys get readable titles, an empty key becomes "Cards", and any other key
        // is shown unchanged.
        switch (section) { case "MainDeck": return "Main Deck"; case "CommandZone": return "Command Zone"; case "Companions": return "Companions"; case "Sideboard": return "Sideboard"; case "": return "Cards"; default: return section; }
    }

    private void SetStatus(string message)
    {
        status.text = message;
        // An empty message hides the label. Showing or hiding it changes the content size, so the
        // content width is updated and SizeChanged is raised on every call.
        status.style.display = string.IsNullOrEmpty(message) ? DisplayStyle.None : DisplayStyle.Flex;
        UpdateContentWidth(scrollView.contentViewport.contentRect.width);
        SizeChanged?.Invoke();
    }

    private void SetTitle(string value)
    {
        // A blank value falls back to the default title, which AutomaticTitle also reports.
        currentTitle = string.IsNullOrWhiteSpace(value) ? "Multi-Card Viewer" : value;
        widgetHeader.SetTitle(currentTitle);
    }

    private void OnHeaderGeometryChanged(GeometryChangedEvent evt)
    {
        // Only height changes matter, because MeasurePreferredSize reads the header height.
        if (!Mathf.Approximately(evt.oldRect.height, evt.newRect.height)) SizeChanged?.Invoke();
    }

    /// <summary>
    /// Both scroll directions are enabled in either layout; the CSS classes carry the visual
    /// difference. The scroll position is reset because offsets from the old layout no longer fit.
    /// </summary>
    private void ApplyLayout()
    {
        if (appliedLayout == Settings.Layout) return;
        appliedLayout = Settings.Layout;
        bool horizontal = Settings.Layout == MultiCardViewerLayout.Horizontal;
        Root.EnableInClassList("deck-widget--horizontal", horizontal);
        Root.EnableInClassList("deck-widget--vertical", Settings.Layout == MultiCardViewerLayout.Vertical);
        scrollView.mode = ScrollViewMode.VerticalAndHorizontal;
        scrollView.horizontalScrollerVisibility = ScrollerVisibility.Auto;
        scrollView.verticalScrollerVisibility = ScrollerVisibility.Auto;
        ApplySectionSpacing();
        UpdateContentWidth(scrollView.contentViewport.contentRect.width);
        scrollView.scrollOffset = Vector2.zero;
        UpdateHorizontalVerticalCentering();
        SizeChanged?.Invoke();
    }

    private void UpdateContentWidth(float width)
    {
        // Horizontal layout with sections lets the content grow to the sum of the section widths
        // and scroll sideways. Otherwise the content matches the viewport width, but is at least
        // one card wide once something is shown. A width of zero or less, before layout, leaves
        // the style unchanged.
        if (Settings.Layout == MultiCardViewerLayout.Horizontal && sectionCardCounts.Count > 0)
        { content.style.width = StyleKeyword.Auto; return; }
        if (width > 0f)
        {
            float minimumWidth = sectionCardCounts.Count > 0 ? layoutMetrics.CardWidth : 0f;
            content.style.width = Mathf.Max(width, minimumWidth);
        }
    }

    private void OnViewportGeometryChanged(GeometryChangedEvent evt)
    {
        UpdateContentWidth(evt.newRect.width);
        UpdateHorizontalVerticalCentering();
    }

    private void OnContentGeometryChanged(GeometryChangedEvent evt)
    {
        if (!Mathf.Approximately(evt.oldRect.height, evt.newRect.height)) UpdateHorizontalVerticalCentering();
    }

    /// <summary>
    /// In horizontal layout, content shorter than the viewport is centered vertically with a top
    /// margin of half the spare height; for example, a 500 viewport and 300 content give 100.
    /// Vertical layout, or sizes not yet resolved, use 0. The style is written only when it differs
    /// from the resolved margin.
    /// </summary>
    private void UpdateHorizontalVerticalCentering()
    {
        float verticalMargin = 0f;
        if (Settings.Layout == MultiCardViewerLayout.Horizontal)
        {
            float viewportHeight = scrollView.contentViewport.contentRect.height;
            float contentHeight = content.resolvedStyle.height;
            if (viewportHeight > 0f && contentHeight > 0f) verticalMargin = Mathf.Max(0f, (viewportHeight - contentHeight) * 0.5f);
        }
        if (!Mathf.Approximately(content.resolvedStyle.marginTop, verticalMargin)) content.style.marginTop = verticalMargin;
    }

    /// <summary>
    /// Repeated calls do nothing. ClearCards runs before the hover events are nulled, so a pending
    /// collection hover still delivers its exit to listeners.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        widgetHeader.Root.UnregisterCallback<GeometryChangedEvent>(OnHeaderGeometryChanged);
        widgetHeader.Dispose();
        scrollView.contentViewport.UnregisterCallback<GeometryChangedEvent>(OnViewportGeometryChanged);
        content.UnregisterCallback<GeometryChangedEvent>(OnContentGeometryChanged);
        if (SettingsButtonClicked != null)
        {
            SettingsButton.clicked -= SettingsButtonClicked;
            SettingsButtonClicked = null;
        }
        CurrentCardGroupReference = null;
        CardGroupReferenceChanged = null;
        sourceSettings = null;
        SizeChanged = null;
        activeExternalSource = null;
        selectedDeckGroup = null;
        displayedGroupId = null;
        lastDeckSelectionId = string.Empty;
        currentCards.Clear();
        currentDeckId = null;
        ClearCards();
        CardHoverEntered = null;
        CardHoverExited = null;
        CardClicked = null;
    }

    /// <summary>
    /// Scrolls a deck name that is wider than its slot, starting after a hover delay, and snaps it
    /// back when the pointer leaves.
    /// </summary>
    private sealed class DeckNameScroll : IDisposable
    {
        /// <summary>
        /// Pixels per second of unscaled time; the name stops once it has moved the full overflow.
        /// </summary>
        private const float ScrollSpeed = 30f;
        /// <summary>
        /// Overflow of half a pixel or less counts as none, which also keeps small re-measurements
        /// from restarting the scroll.
        /// </summary>
        private const float OverflowTolerance = 0.5f;
        private const long HoverDelayMs = 400L;

        private readonly VisualElement item;
        private readonly VisualElement slot;
        private readonly Label label;
        private IVisualElementScheduledItem initialMeasure;
        private IVisualElementScheduledItem pendingStart;
        private IVisualElementScheduledItem scrollTick;
        private float overflow;
        private float offset;
        private float lastUpdate;
        private bool hovered;
        private bool disposed;

        /// <summary>
        /// Layout has not been resolved yet at construction, so the first measurement is scheduled
        /// for at least 1 ms later. Geometry changes of the slot or the label measure again.
        /// </summary>
        public DeckNameScroll(VisualElement item, VisualElement slot, Label label)
        {
            this.item = item;
            this.slot = slot;
            this.label = label;
            item.RegisterCallback<PointerEnterEvent>(OnPointerEnter);
            item.RegisterCallback<PointerLeaveEvent>(OnPointerLeave);
            slot.RegisterCallback<GeometryChangedEvent>(OnGeometryChanged);
            label.RegisterCallback<GeometryChangedEvent>(OnGeometryChanged);
            initialMeasure = slot.schedule.Execute(Measure);
            initialMeasure.ExecuteLater(1);
        }

        private void OnGeometryChanged(GeometryChangedEvent evt) => Measure();

        /// <summary>
        /// The label is sized to its unconstrained text width, rounded up plus one. For example, a
        /// text width of 143.2 gives 145; in a 120 slot the overflow is 25, which scrolls in about
        /// 0.83 s. An overflowing name is left-aligned so its start shows, and a name that fits is
        /// centered. A changed overflow during hover restarts the delay from offset zero.
        /// </summary>
        private void Measure()
        {
            if (disposed || slot.contentRect.width <= 0f) return;
            float textWidth = label.MeasureTextSize(label.text, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x;
            if (textWidth <= 0f) return;

            float designatedWidth = Mathf.Ceil(textWidth) + 1f;
            if (Mathf.Abs(label.resolvedStyle.width - designatedWidth) > OverflowTolerance)
                label.style.width = designatedWidth;

            float measuredOverflow = Mathf.Max(0f, designatedWidth - slot.contentRect.width);
            if (Mathf.Abs(measuredOverflow - overflow) <= OverflowTolerance) return;
            overflow = measuredOverflow;
            slot.style.justifyContent = overflow > OverflowTolerance ? Justify.FlexStart : Justify.Center;

            if (hovered)
            {
                Stop();
                BeginDelay();
            }
        }

        private void OnPointerEnter(PointerEnterEvent evt)
        {
            if (disposed || evt.target != item || hovered) return;
            hovered = true;
            BeginDelay();
        }

        private void OnPointerLeave(PointerLeaveEvent evt)
        {
            if (evt.target != item) return;
            hovered = false;
            Stop();
        }

        /// <summary>
        /// Replaces any pending start, so at most one delayed start is waiting. Names that fit
        /// never schedule one.
        /// </summary>
        private void BeginDelay()
        {
            if (disposed || !hovered || overflow <= OverflowTolerance) return;
            pendingStart?.Pause();
            pendingStart = item.schedule.Execute(StartScroll);
            pendingStart.ExecuteLater(HoverDelayMs);
        }

        /// <summary>
        /// The conditions are checked again because the hover or overflow may have changed during
        /// the delay. Ticks are scheduled every 16 ms.
        /// </summary>
        private void StartScroll()
        {
            pendingStart = null;
            if (disposed || !hovered || overflow <= OverflowTolerance) return;
            lastUpdate = Time.unscaledTime;
            scrollTick = item.schedule.Execute(Advance).Every(16L);
        }

        /// <summary>
        /// The offset grows by elapsed unscaled time times ScrollSpeed, capped at the overflow; a
        /// 16 ms tick moves about 0.48 pixels. At the end the tick stops and the name stays shifted
        /// until the pointer leaves.
        /// </summary>
        private void Advance()
        {
            if (disposed || !hovered)
            {
                scrollTick?.Pause();
                scrollTick = null;
                return;
            }
            float now = Time.unscaledTime;
            offset = Mathf.Min(overflow, offset + Mathf.Max(0f, now - lastUpdate) * ScrollSpeed);
            lastUpdate = now;
            label.style.translate = new Translate(new Length(-offset), new Length(0f), 0f);
            if (offset >= overflow)
            {
                scrollTick?.Pause();
                scrollTick = null;
            }
        }

        /// <summary>
        /// Cancels both schedules and clears the translate, so the next scroll starts from the
        /// beginning of the name.
        /// </summary>
        private void Stop()
        {
            pendingStart?.Pause();
            pendingStart = null;
            scrollTick?.Pause();
            scrollTick = null;
            offset = 0f;
            label.style.translate = StyleKeyword.Null;
        }

        /// <summary>
        /// Stops the scroll, cancels the initial measurement and unregisters every callback that
        /// the constructor added.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            hovered = false;
            Stop();
            initialMeasure?.Pause();
            item.UnregisterCallback<PointerEnterEvent>(OnPointerEnter);
            item.UnregisterCallback<PointerLeaveEvent>(OnPointerLeave);
            slot.UnregisterCallback<GeometryChangedEvent>(OnGeometryChanged);
            label.UnregisterCallback<GeometryChangedEvent>(OnGeometryChanged);
        }
    }
}
