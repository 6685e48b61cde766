/*
 * Builds and runs a grid workspace of widgets on a UI Toolkit panel. Each UI reload or workspace
 * change tears down the current widgets, finds the named elements again, and creates one widget
 * per workspace item config according to its content type: data table, card, card info, card
 * search or deck viewer. Data tables are queried for the current profile and sized from measured
 * column widths. A layout pass placed on the next scheduler update then turns size requests into
 * absolute grid positions. Opening a widget's settings lifts that widget into a focus layer,
 * leaves a placeholder in the grid, and can show a full-width preview that is animated under an
 * incrementing version counter. Database and workspace events that arrive while the component is
 * inactive only set refreshPending, which Activate later uses to rebuild. Card selections routed
 * between widgets are republished through WorkspaceCardSelectionChanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using UnityEngine;
using UnityEngine.UIElements;

public class HistoricalDataUI : MonoBehaviour
{
    /// <summary>
    /// TryGetAbsoluteColumnWidthBounds hands this value out as the lower bound for every column
    /// width. It is also the floor of the upper bound, so on a very narrow viewport the maximum
    /// never drops below the minimum.
    /// </summary>
    private const float AbsoluteMinimumColumnWidth = 26f;
    /// <summary>
    /// Time in milliseconds, passed to ExecuteLater, before CompleteFullWidthPreviewAnimation runs.
    /// That callback does nothing if a newer animation has started in the meantime, because it
    /// first compares the version counter.
    /// </summary>
    private const long FullWidthPreviewAnimationCompletionDelay = 260L;
    private const float FullWidthPreviewBorderWidth = 2f;
    /// <summary>
    /// Bottom margin of the preview slot while it is expanded. It animates to zero together with
    /// the slot height when the slot collapses.
    /// </summary>
    private const float FullWidthPreviewGap = 30f;
    /// <summary>
    /// This padding and the border width are each counted twice, once per side, when
    /// RefreshFullWidthPreview adds chrome to the preview's expanded height.
    /// </summary>
    private const float FullWidthPreviewVerticalPadding = 12f;
    /// <summary>
    /// Spacing between grid cells on both axes. It is used in the cell-size arithmetic here and is
    /// also passed to the layout engine, so the two always agree.
    /// </summary>
    private const float GridGap = 12f;

    /// <summary>
    /// Each of these three diagnostic switches logs at most once per component lifetime, because
    /// its matching has-logged field is only ever set to true.
    /// </summary>
    [SerializeField] private bool logColumnWidthDiagnostics;
    [SerializeField] private bool logTableRowHeightDiagnostic;
    [SerializeField] private bool logWorkspaceHeightDiagnostic;

    [SerializeField] private Material buttonAttentionMaterial;
    [SerializeField] private PanelRenderer panelRenderer;
    [SerializeField] private Texture2D buttonBackgroundTexture;
    [SerializeField] private Texture2D cardViewerDefaultImage;
    [SerializeField] private Texture2D emptyWorkspaceIcon;
    [SerializeField] private VisualTreeAsset cardDisplayAsset;
    [SerializeField] private VisualTreeAsset cardInfoWidgetAsset;
    [SerializeField] private VisualTreeAsset cardSearchWidgetAsset;
    [SerializeField] private VisualTreeAsset cardWidgetAsset;
    [SerializeField] private VisualTreeAsset deckDisplayAsset;
    [SerializeField] private VisualTreeAsset deckWidgetAsset;
    [SerializeField] private VisualTreeAsset infoPanelAsset;

    [SerializeField] private VisualTreeAsset widgetSettingsPanelAsset;

    /// <summary>
    /// The typed lists let each widget kind be disposed or refreshed on its own. Data table widgets
    /// are only cleared on reload, never disposed.
    /// </summary>
    private readonly List<CardInfoWidgetInstance> cardInfoWidgets = new();
    private readonly List<CardSearchWidgetInstance> cardSearchWidgets = new();
    private readonly List<CardWidgetInstance> cardWidgets = new();
    private readonly List<DataTableWidgetInstance> dataTableWidgets = new();
    private readonly List<MultiCardViewerWidgetInstance> multiCardViewerWidgets = new();
    /// <summary>
    /// Every created widget, in creation order. This list feeds the layout engine and the
    /// interaction router, while the typed lists above hold the same widgets grouped by kind.
    /// </summary>
    private readonly List<IWorkspaceLayoutItem> workspaceWidgets = new();

    /// <summary>
    /// First row of the latest query for each table. The full-width preview shows it as its single
    /// sample row. The entry is removed when a query returns no rows, so the preview then shows
    /// only headers.
    /// </summary>
    private readonly Dictionary<DataTableWidgetInstance, IDataTableRowRecord> representativeRows = new();
    private readonly WorkspaceGridLayoutEngine layoutEngine = new();
    private readonly WorkspaceInteractionRouter workspaceInteractionRouter = new();

    private bool columnWidthDiagnosticsLogged;
    private Button emptyWorkspaceButton;
    private bool hasLoggedTableRowHeightDiagnostic;
    private bool hasLoggedWorkspaceHeightDiagnostic;
    private bool isClosingWidgetSettings;
    private bool isFullWidthPreviewVisible;
    private bool isHistoricalDataActive;
    private bool isInitialized;
    private bool moveFocusedWidgetWithFullWidthPreview;
    /// <summary>
    /// Set when a reload, a database update or a workspace change arrives while the component is
    /// inactive or disabled. Activate uses it to run a full rebuild from the cached root.
    /// </summary>
    private bool refreshPending;
    /// <summary>
    /// Keeps at most one layout pass queued. The scheduled callback clears it before running, so a
    /// pass can queue the next one.
    /// </summary>
    private bool workspaceLayoutScheduled;
    /// <summary>
    /// Held until a card search widget exists and reports the card as selected. Until then, every
    /// Activate and reload tries to apply it again.
    /// </summary>
    private CardVersion pendingCardSearchSelection;
    public event Action<CardVersion> WorkspaceCardSelectionChanged;
    public CardVersion CurrentWorkspaceCardSelection { get; private set; }

    /// <summary>
    /// Set only while a data table's settings are open. activeSettingsItem is set for every widget
    /// kind, so code that needs a table checks this field and code that needs any widget checks the
    /// other.
    /// </summary>
    private DataTableWidgetInstance activeSettingsWidget;
    /// <summary>
    /// Target height of the preview slot. RefreshFullWidthPreview derives it from the table
    /// preview's contents, and ConfigureFullWidthPreviewForActiveWidget derives it from the deck
    /// viewer's four-row grid height.
    /// </summary>
    private float fullWidthPreviewExpandedHeight;
    private ICardSelectionSource activeCardSelectionSource;
    private InfoPanel fullWidthPreviewPanel;
    /// <summary>
    /// Each preview animation step captures this value and does nothing if it has changed before
    /// the step runs. Incrementing it therefore cancels any callbacks that are still scheduled.
    /// </summary>
    private int fullWidthPreviewAnimationVersion;
    private IWorkspaceLayoutItem activeSettingsItem;
    private ScrollView workspaceScroll;
    private VisualElement currentRootElement;
    private VisualElement focusDimmer;
    /// <summary>
    /// The workspace item currently reparented into the focus layer, or null. Many handlers treat
    /// non-null as meaning that settings are open and the widget has finished lifting.
    /// </summary>
    private VisualElement focusedWidget;
    /// <summary>
    /// An element from the UI asset whose world bounds are the destination of the focused widget.
    /// Its geometry events drive both the opening of settings and the following of preview layout
    /// changes.
    /// </summary>
    private VisualElement focusedWidgetTarget;
    private VisualElement fullWidthCardPreview;
    private VisualElement fullWidthCardPreviewSurface;
    private VisualElement fullWidthPreviewConnector;
    private VisualElement fullWidthPreviewFrame;
    private VisualElement fullWidthPreviewSlot;
    private VisualElement fullWidthTablePreview;
    private VisualElement focusLayer;
    /// <summary>
    /// These record where the focused widget came from. The placeholder keeps its grid slot and
    /// sibling position so RestoreFocusedWidget can put the widget back in the same order.
    /// </summary>
    private VisualElement originalWidgetParent;
    private VisualElement settingsSlot;
    private VisualElement widgetPlaceholder;
    private VisualElement workspaceItems;
    private WidgetSettingsPanel widgetSettingsPanel;

    /// <summary>
    /// Idempotent, so Activate can call it on every activation. OnDisable undoes each subscription
    /// and resets isInitialized, which makes a later enable subscribe again rather than skip.
    /// </summary>
    public void Initialize()
    {
        if (isInitialized)
            return;

        isInitialized = true;
        panelRenderer.RegisterUIReloadCallback(OnUIReloaded);
        ScriptMGR.Instance.databaseMGR.DatabaseUpdated += OnDatabaseUpdated;
        ScriptMGR.Instance.workspaceMGR.WorkspaceChanged += OnWorkspaceChanged;
        workspaceInteractionRouter.CardSelectionRouted += OnCardSelectionRouted;
    }

    /// <summary>
    /// Returns in edit mode, so activation and event subscription happen only while the application
    /// is playing.
    /// </summary>
    void OnEnable()
    {
        if (!Application.isPlaying)
            return;

        Activate();
    }

    /// <summary>
    /// The active flag is set before Initialize, so that events fired during subscription are not
    /// deferred as if the component were inactive.
    /// </summary>
    public void Activate()
    {
        isHistoricalDataActive = true;
        Initialize();

        panelRenderer.enabled = true;
        // A rebuild needs a root element. If no reload has delivered one yet, refreshPending stays
        // set and the first OnUIReloaded builds the workspace instead.
        if (refreshPending && currentRootElement != null)
        {
            refreshPending = false;
            OnUIReloaded(panelRenderer, currentRootElement);
        }
        else
        {
            // With nothing to rebuild, a queued card search selection is still retried, because
            // the search widget may have been created while the component was inactive.
            TryApplyPendingCardSearchSelection();
        }
    }

    /// <summary>
    /// Subscriptions stay in place while inactive. Later events only set refreshPending, and the
    /// next Activate replays them as a single full rebuild.
    /// </summary>
    public void Deactivate()
    {
        isHistoricalDataActive = false;
        workspaceInteractionRouter.ClearTransientInteractions();
        panelRenderer.enabled = false;
    }

    void OnDisable()
    {
        isHistoricalDataActive = false;
        // Forces the next Activate to rebuild, since database and workspace events are no longer
        // received once the component is disabled.
        refreshPending = true;
        workspaceInteractionRouter.ClearTransientInteractions();

        if (!isInitialized)
            return;

        isInitialized = false;
        panelRenderer.UnregisterUIReloadCallback(OnUIReloaded);
        ScriptMGR.Instance.databaseMGR.DatabaseUpdated -= OnDatabaseUpdated;
        ScriptMGR.Instance.workspaceMGR.WorkspaceChanged -= OnWorkspaceChanged;
        workspaceInteractionRouter.CardSelectionRouted -= OnCardSelectionRouted;

        // OnUIReloaded registered this viewport callback. Removing it here stops viewport resizes
        // from scheduling layout passes while the component is disabled.
        if (workspaceScroll?.contentViewport != null)
        {
            workspaceScroll.contentViewport.UnregisterCallback<GeometryChangedEvent>(
                OnWorkspaceViewportGeometryChanged);
        }
    }

    /// <summary>
    /// Runs a full teardown and rebuild of the workspace from the given root. It is called by the
    /// panel renderer, by Activate when a refresh is pending, and by OnWorkspaceChanged.
    /// </summary>
    private void OnUIReloaded(PanelRenderer renderer, VisualElement rootElement)
    {
        currentRootElement = rootElement;
        // The root is cached even while inactive, so that Activate and OnWorkspaceChanged can
        // rebuild later without waiting for another reload.
        if (!isHistoricalDataActive)
        {
            refreshPending = true;
            return;
        }

        refreshPending = false;
        // The order of teardown matters. RemoveButtonListeners walks dataTableWidgets, so it must
        // run before that list is cleared. The focused widget must be returned to its parent
        // before the widgets are disposed.
        workspaceInteractionRouter.UnregisterAll();
        RemoveButtonListeners();
        RestoreFocusedWidgetImmediately();
        DisposeCardInfoWidgets();
        DisposeCardSearchWidgets();
        DisposeCardWidgets();
        DisposeDeckWidgets();
        // Data table widgets are only dropped from the list here. Their panels go away when
        // workspaceItems is cleared further down.
        dataTableWidgets.Clear();
        representativeRows.Clear();
        workspaceWidgets.Clear();

        // The callback is removed from the old scroll view before the field is replaced; otherwise
        // the old viewport would keep scheduling layout passes.
        if (workspaceScroll?.contentViewport != null)
        {
            workspaceScroll.contentViewport.UnregisterCallback<GeometryChangedEvent>(
                OnWorkspaceViewportGeometryChanged);
        }

        workspaceScroll = rootElement.Q<ScrollView>("workspace-scroll");
        workspaceItems = rootElement.Q<VisualElement>("workspace-items");
        focusLayer = rootElement.Q<VisualElement>("focus-layer");
        settingsSlot = rootElement.Q<VisualElement>("settings-slot");
        focusedWidgetTarget = rootElement.Q<VisualElement>("focused-widget-target");
        fullWidthPreviewConnector = rootElement.Q<VisualElement>("full-width-preview-connector");
        fullWidthPreviewFrame = rootElement.Q<VisualElement>("full-width-preview-frame");
        fullWidthPreviewSlot = rootElement.Q<VisualElement>("full-width-preview-slot");
        focusDimmer = rootElement.Q<VisualElement>("focus-dimmer");

        // A fresh settings panel is built on every reload, so the previous panel's button
        // handlers, removed above, are not carried over.
        settingsSlot.Clear();
        var widgetSettingsPanelRoot = widgetSettingsPanelAsset.Instantiate();
        widgetSettingsPanelRoot.style.flexGrow = 1f;
        settingsSlot.Add(widgetSettingsPanelRoot);

        var panelElement = widgetSettingsPanelRoot.Q<VisualElement>("widget-settings-panel");
        widgetSettingsPanel = new WidgetSettingsPanel(panelElement);
        widgetSettingsPanel.PreviewButton.clicked += ToggleFullWidthPreview;
        widgetSettingsPanel.DoneButton.clicked += CloseWidgetSettings;
        widgetSettingsPanel.DeleteConfirmed += DeleteActiveSettingsWidget;
        // Must follow the element queries and the creation of the settings panel, because it uses
        // the preview slot, frame and connector fields and updates the panel's preview button.
        InitializeFullWidthPreview();

        // The focus layer stays hidden until a widget's settings are opened.
        focusLayer.style.display = DisplayStyle.None;

        // Without the items container, nothing can be placed. The method stops before any widget
        // is created, and no layout pass is scheduled.
        if (workspaceItems == null)
        {
            Debug.LogError("HistoricalDataUI: Could not find 'workspace-items'.");
            return;
        }

        if (workspaceScroll == null)
        {
            Debug.LogError("HistoricalDataUI: Could not find 'workspace-scroll'.");
            return;
        }

        // Viewport resizes reach OnWorkspaceViewportGeometryChanged, which queues a layout pass
        // only when the width or height actually changed.
        workspaceScroll.contentViewport.RegisterCallback<GeometryChangedEvent>(
            OnWorkspaceViewportGeometryChanged);

        // This removes the previous reload's widget elements, including any empty-workspace
        // button, which is why that field is reset as well.
        workspaceItems.Clear();
        emptyWorkspaceButton = null;
        // A pass scheduled on a tree that was since replaced never runs, so it must not block this one.
        workspaceLayoutScheduled = false;

        // Widgets are dispatched by the ContentType string. Unknown types are skipped without a
        // log, and each Create method can also return early without adding anything.
        var workspace = ScriptMGR.Instance.workspaceMGR.CurrentWorkspace;
        foreach (var itemConfig in workspace.Items)
        {
            if (itemConfig.ContentType == "data-table")
                CreateDataTableWidget(itemConfig, workspaceItems);
            else if (itemConfig.ContentType == "card")
                CreateCardWidget(itemConfig, workspaceItems);
            else if (itemConfig.ContentType == "card-info")
                CreateCardInfoWidget(itemConfig, workspaceItems);
            else if (itemConfig.ContentType == "card-search")
                CreateCardSearchWidget(itemConfig, workspaceItems);
            else if (itemConfig.ContentType == "deck")
                CreateDeckWidget(itemConfig, workspaceItems);
        }

        // Runs after widget creation, because the pending selection goes to the first card search
        // widget, which may only exist now.
        TryApplyPendingCardSearchSelection();
        // The router receives the whole widget list, so it can pair card selection sources with
        // compatible consumers.
        workspaceInteractionRouter.Register(workspaceWidgets);

        // The empty button also appears when configs exist but every widget creation failed,
        // because the check looks at created widgets, not at configs.
        if (workspaceWidgets.Count == 0)
            CreateEmptyWorkspaceButton();

        // Tables are queried and sized now, and the full layout pass is queued for the next
        // scheduler update, when the viewport size has resolved.
        RefreshAllTableWidgets();
        ScheduleWorkspaceSizingAndLayout();
    }

    /// <summary>
    /// Fills in missing deck-viewer settings, applies a one-time sizing change, and saves only when
    /// something changed. It then builds the widget and adds it to the grid and to both tracking
    /// lists.
    /// </summary>
    private void CreateDeckWidget(WorkspaceItemConfig itemConfig, VisualElement workspaceItems)
    {
        if (cardDisplayAsset == null || deckDisplayAsset == null || deckWidgetAsset == null)
        {
            Debug.LogError(
                "HistoricalDataUI: Assign CardDisplay.uxml, DeckDisplay.uxml, and DeckWidget.uxml in the Inspector.");
            return;
        }

        var databaseMGR = ScriptMGR.Instance.databaseMGR;
        var cardSourceMGR = ScriptMGR.Instance.cardSourceMGR;
        if (databaseMGR == null || cardSourceMGR == null)
        {
            Debug.LogError("HistoricalDataUI: Assign DatabaseMGR and CardSourceMGR in ScriptMGR.");
            return;
        }

        var settings = ScriptMGR.Instance.workspaceMGR
            .GetItemSettings(itemConfig, new MultiCardViewerWorkspaceSettings());
        var settingsChanged = false;
        // Picks a default source from the stored settings. A stored DeckId selects Deck, and an
        // empty or blank DeckId selects DeckCollection.
        if (settings.LocalSource == null)
        {
            settings.LocalSource = string.IsNullOrWhiteSpace(settings.DeckId)
                ? MultiCardViewerLocalSource.DeckCollection
                : MultiCardViewerLocalSource.Deck;
            settingsChanged = true;
        }

        if (settings.Header == null)
        {
            settings.Header = new WidgetHeaderSettings();
            settingsChanged = true;
        }

        // A one-time change: automatic grid workspaces switch the deck viewer to auto-size. The
        // version is then set to 1 so this never runs again.
        if (settings.SizingVersion < 1)
        {
            // In manual layout mode AutoSize is left as stored, but the version below still
            // advances.
            if (ScriptMGR.Instance.workspaceMGR.CurrentWorkspace.DisplaySettings.LayoutMode ==
                WorkspaceLayoutMode.Auto)
            {
                itemConfig.Layout.AutoSize = true;
            }

            // Advanced regardless of layout mode. A workspace switched to automatic layout later
            // therefore keeps its stored AutoSize instead of being forced on.
            settings.SizingVersion = 1;
            settingsChanged = true;
        }

        if (settingsChanged)
            ScriptMGR.Instance.workspaceMGR.SaveItemSettings(itemConfig, settings);

        var workspaceItem = new WorkspaceItem(itemConfig.ItemId);
        var widgetRoot = deckWidgetAsset.Instantiate();
        widgetRoot.style.flexGrow = 1f;
        // The widget root fills its workspace item. ApplyWorkspaceLayout gives the item an
        // absolute size, and that size reaches the content through these percentages.
        widgetRoot.style.width = Length.Percent(100f);
        widgetRoot.style.height = Length.Percent(100f);
        workspaceItem.SetContent(widgetRoot);

        var widget = new MultiCardViewerWidgetInstance(
            itemConfig,
            workspaceItem,
            widgetRoot,
            cardDisplayAsset,
            deckDisplayAsset,
            settings,
            databaseMGR,
            cardSourceMGR);
        // Deck viewers report their own size changes, and each report queues a layout pass through
        // the coalescing flag.
        widget.SizeChanged += ScheduleWorkspaceSizingAndLayout;
        // The lambda is stored on the widget as a field so that a later unsubscribe can name the
        // same delegate instance. A newly written lambda would not match and would not be removed.
        widget.SettingsButtonClicked = () => ToggleWidgetSettings(widget);
        widget.SettingsButton.clicked += widget.SettingsButtonClicked;

        workspaceItems.Add(workspaceItem);
        multiCardViewerWidgets.Add(widget);
        workspaceWidgets.Add(widget);
        // Loads the deck after the widget is in both lists and in the tree.
        widget.RefreshDeck();
    }

    private void DisposeDeckWidgets()
    {
        foreach (var widget in multiCardViewerWidgets)
            widget.Dispose();

        multiCardViewerWidgets.Clear();
    }

    /// <summary>
    /// Builds a card widget from two UI assets by placing a card display inside the widget's
    /// card-body element. It first migrates a legacy ShowHeader flag into the header settings.
    /// </summary>
    private void CreateCardWidget(WorkspaceItemConfig itemConfig, VisualElement workspaceItems)
    {
        if (cardDisplayAsset == null || cardWidgetAsset == null)
        {
            Debug.LogError(
                "HistoricalDataUI: Assign CardDisplay.uxml and CardWidget.uxml to their matching asset fields.");
            return;
        }

        var cardSourceMGR = ScriptMGR.Instance.cardSourceMGR;
        if (cardSourceMGR == null)
        {
            Debug.LogError("HistoricalDataUI: CardSourceMGR is not assigned in ScriptMGR.");
            return;
        }

        var settings = ScriptMGR.Instance.workspaceMGR
            .GetItemSettings(itemConfig, new CardWorkspaceSettings());
        // Legacy keys are read straight from the raw settings dictionary, because the typed
        // settings object does not show whether a key was stored.
        var hasLegacyHeader = itemConfig.Settings != null && itemConfig.Settings.ContainsKey("Header");
        JsonElement legacyShowHeader = default;
        var hasLegacyShowHeader = itemConfig.Settings != null &&
                                  itemConfig.Settings.TryGetValue("ShowHeader", out legacyShowHeader);
        var settingsChanged = false;
        if (settings.Header == null)
        {
            settings.Header = new WidgetHeaderSettings();
            settingsChanged = true;
        }

        // With ShowHeader stored as false and no Header object, the header becomes fully
        // transparent. If a Header object is also stored, it wins and ShowHeader is ignored.
        if (!hasLegacyHeader && hasLegacyShowHeader && legacyShowHeader.ValueKind == JsonValueKind.False)
            settings.Header.Opacity = 0f;

        // Whenever the legacy key exists, the settings are saved again, even when ShowHeader was
        // true.
        if (hasLegacyShowHeader)
            settingsChanged = true;

        if (settingsChanged)
            ScriptMGR.Instance.workspaceMGR.SaveItemSettings(itemConfig, settings);

        var workspaceItem = new WorkspaceItem(itemConfig.ItemId);
        var cardWidgetRoot = cardWidgetAsset.Instantiate();
        cardWidgetRoot.style.flexGrow = 1f;
        cardWidgetRoot.style.width = Length.Percent(100f);
        cardWidgetRoot.style.height = Length.Percent(100f);
        var cardBody = cardWidgetRoot.Q<VisualElement>("card-body");
        // Returns before the workspace item is added, so a card widget without a card-body is
        // simply left out of the grid.
        if (cardBody == null)
        {
            Debug.LogError("HistoricalDataUI: CardWidget.uxml must contain a card-body element.");
            return;
        }

        var cardDisplayRoot = cardDisplayAsset.Instantiate();
        cardBody.Add(cardDisplayRoot);
        workspaceItem.SetContent(cardWidgetRoot);

        var cardDisplay = new CardDisplay(
            cardDisplayRoot,
            cardSourceMGR,
            "",
            cardViewerDefaultImage,
            true);
        var widget = new CardWidgetInstance(
            itemConfig,
            workspaceItem,
            cardDisplay,
            cardWidgetRoot,
            settings);
        widget.SettingsButtonClicked = () => ToggleWidgetSettings(widget);
        widget.SettingsButton.clicked += widget.SettingsButtonClicked;

        workspaceItems.Add(workspaceItem);
        cardWidgets.Add(widget);
        workspaceWidgets.Add(widget);
    }

    private void DisposeCardWidgets()
    {
        foreach (var widget in cardWidgets)
            widget.Dispose();

        cardWidgets.Clear();
    }

    /// <summary>
    /// Builds a card info widget. Its settings are saved only when Normalize reports that it
    /// changed something.
    /// </summary>
    private void CreateCardInfoWidget(WorkspaceItemConfig itemConfig, VisualElement workspaceItems)
    {
        if (cardInfoWidgetAsset == null)
        {
            Debug.LogError("HistoricalDataUI: Assign CardInfoWidget.uxml to cardInfoWidgetAsset.");
            return;
        }

        var cardCatalogMGR = ScriptMGR.Instance.cardCatalogMGR;
        var cardSourceMGR = ScriptMGR.Instance.cardSourceMGR;
        if (cardCatalogMGR == null || cardSourceMGR == null)
        {
            Debug.LogError("HistoricalDataUI: CardCatalogMGR and CardSourceMGR must be assigned in ScriptMGR.");
            return;
        }

        var settings = ScriptMGR.Instance.workspaceMGR
            .GetItemSettings(itemConfig, new CardInfoWorkspaceSettings());
        if (settings.Normalize())
            ScriptMGR.Instance.workspaceMGR.SaveItemSettings(itemConfig, settings);

        var workspaceItem = new WorkspaceItem(itemConfig.ItemId);
        var widgetRoot = cardInfoWidgetAsset.Instantiate();
        widgetRoot.style.flexGrow = 1f;
        widgetRoot.style.width = Length.Percent(100f);
        widgetRoot.style.height = Length.Percent(100f);
        workspaceItem.SetContent(widgetRoot);

        var widget = new CardInfoWidgetInstance(
            itemConfig,
            workspaceItem,
            widgetRoot,
            settings,
            cardCatalogMGR,
            cardSourceMGR,
            cardViewerDefaultImage);
        widget.SettingsButtonClicked = () => ToggleWidgetSettings(widget);
        widget.SettingsButton.clicked += widget.SettingsButtonClicked;

        workspaceItems.Add(workspaceItem);
        cardInfoWidgets.Add(widget);
        workspaceWidgets.Add(widget);
    }

    private void DisposeCardInfoWidgets()
    {
        foreach (var widget in cardInfoWidgets)
            widget.Dispose();

        cardInfoWidgets.Clear();
    }

    /// <summary>
    /// Builds a card search widget. Unlike the other kinds, its settings are read but never saved
    /// during creation.
    /// </summary>
    private void CreateCardSearchWidget(WorkspaceItemConfig itemConfig, VisualElement workspaceItems)
    {
        if (cardSearchWidgetAsset == null)
        {
            Debug.LogError("HistoricalDataUI: Assign CardSearchWidget.uxml to cardSearchWidgetAsset.");
            return;
        }

        var cardCatalogMGR = ScriptMGR.Instance.cardCatalogMGR;
        var cardSourceMGR = ScriptMGR.Instance.cardSourceMGR;
        if (cardCatalogMGR == null || cardSourceMGR == null)
        {
            Debug.LogError("HistoricalDataUI: CardCatalogMGR and CardSourceMGR must be assigned in ScriptMGR.");
            return;
        }

        // The returned settings object is kept by the widget, and OnCardSearchSettingsChanged
        // later saves that same object.
        var settings = ScriptMGR.Instance.workspaceMGR
            .GetItemSettings(itemConfig, new CardSearchWorkspaceSettings());

        var workspaceItem = new WorkspaceItem(itemConfig.ItemId);
        var widgetRoot = cardSearchWidgetAsset.Instantiate();
        widgetRoot.style.flexGrow = 1f;
        widgetRoot.style.width = Length.Percent(100f);
        widgetRoot.style.height = Length.Percent(100f);
        workspaceItem.SetContent(widgetRoot);

        var widget = new CardSearchWidgetInstance(
            itemConfig,
            workspaceItem,
            widgetRoot,
            settings,
            cardCatalogMGR,
            cardSourceMGR,
            buttonAttentionMaterial,
            buttonBackgroundTexture);
        widget.SettingsButtonClicked = () => ToggleWidgetSettings(widget);
        widget.SettingsButton.clicked += widget.SettingsButtonClicked;

        workspaceItems.Add(workspaceItem);
        cardSearchWidgets.Add(widget);
        workspaceWidgets.Add(widget);
    }

    private void DisposeCardSearchWidgets()
    {
        foreach (var widget in cardSearchWidgets)
            widget.Dispose();

        cardSearchWidgets.Clear();
    }

    /// <summary>
    /// Resolves a table's settings, with a generated definition as the default, and migrates the
    /// title alignment into the header settings. It rejects unsupported row types and creates the
    /// info panel widget. Rows are not queried here.
    /// </summary>
    private void CreateDataTableWidget(WorkspaceItemConfig itemConfig, VisualElement workspaceItems)
    {
        // The fallback definition is built on every call, even when stored settings exist and it
        // goes unused.
        var fallbackDefinition = ScriptMGR.Instance.dataTableDefinitionMGR.CreateTenMostRecentMatches();
        var settings =
            ScriptMGR.Instance.workspaceMGR.GetItemSettings(itemConfig,
                new DataTableWorkspaceSettings { Definition = fallbackDefinition });
        var hasLegacyHeader = itemConfig.Settings != null && itemConfig.Settings.ContainsKey("Header");

        // migratedSettings starts as Normalize's change flag and is later set by the two
        // migrations below, so any one of the three triggers a save.
        var migratedSettings = settings.Normalize(ScriptMGR.Instance.dataTableDefinitionMGR);
        var layout = settings.Definition.Layout;
        // Without a stored Header key, the header alignment is derived from the table layout. A
        // Left override becomes Left, and any other value, including no override, becomes Center.
        if (!hasLegacyHeader)
        {
            settings.Header.Alignment = layout.TitleAlignmentOverride == TableColumnAlignment.Left
                ? WidgetHeaderAlignment.Left
                : WidgetHeaderAlignment.Center;
            migratedSettings = true;
        }

        // Once its value has been moved into the header settings, the override is cleared so the
        // migration does not run twice.
        if (layout.TitleAlignmentOverride.HasValue)
        {
            layout.TitleAlignmentOverride = null;
            migratedSettings = true;
        }

        // An unsupported row type stops creation before the save, so any migration above is not
        // saved, and no workspace item is added.
        if (!ScriptMGR.Instance.dataTableRowProviderMGR.Supports(settings.Definition.RowType))
        {
            Debug.LogError($"HistoricalDataUI: Unsupported table row type '{settings.Definition.RowType}'.");
            return;
        }

        if (migratedSettings)
            ScriptMGR.Instance.workspaceMGR.SaveItemSettings(itemConfig, settings);

        // Added to the container before its content is set, unlike the other widget kinds. Both
        // orders end with the item in the tree.
        var workspaceItem = new WorkspaceItem(itemConfig.ItemId);
        workspaceItems.Add(workspaceItem);

        var infoPanelRoot = infoPanelAsset.Instantiate();
        infoPanelRoot.style.flexGrow = 1f;
        infoPanelRoot.style.width = Length.Percent(100f);
        infoPanelRoot.style.height = Length.Percent(100f);
        workspaceItem.SetContent(infoPanelRoot);

        var infoPanel = new InfoPanel(infoPanelRoot);
        // The widget owns the same settings object that was saved above. Later edits through the
        // settings panel change that object directly.
        var widget = new DataTableWidgetInstance(itemConfig, workspaceItem, infoPanel, settings);
        widget.ApplySettings();
        // Kept as a field so RemoveButtonListeners can unsubscribe this exact delegate from the
        // info panel's settings button.
        widget.SettingsButtonClicked = () => ToggleWidgetSettings(widget);
        widget.InfoPanel.SettingsButton.clicked += widget.SettingsButtonClicked;
        // Header hover is forwarded for every table. OnWidgetColumnHoverChanged ignores it unless
        // this widget's settings are open.
        widget.InfoPanel.ColumnHoverChanged += fieldId => OnWidgetColumnHoverChanged(widget, fieldId);

        // The table stays empty until RefreshAllTableWidgets or RefreshTableWidget queries rows
        // for it.
        dataTableWidgets.Add(widget);
        workspaceWidgets.Add(widget);
    }

    /// <summary>
    /// A placeholder button for an empty workspace. It adds a data table widget through the
    /// workspace manager, and ApplyWorkspaceLayout later positions it.
    /// </summary>
    private void CreateEmptyWorkspaceButton()
    {
        emptyWorkspaceButton = new Button(ScriptMGR.Instance.workspaceMGR.AddDataTableWidget)
        {
            tooltip = "Add Widget"
        };

        // The label ignores picking, so clicks anywhere on it reach the button underneath.
        var label = new Label("Add First Widget")
        {
            pickingMode = PickingMode.Ignore
        };
        label.AddToClassList("empty-workspace-label");

        emptyWorkspaceButton.style.backgroundImage = new StyleBackground(emptyWorkspaceIcon);
        emptyWorkspaceButton.AddToClassList("empty-workspace-button");
        emptyWorkspaceButton.Add(label);

        workspaceItems.Add(emptyWorkspaceButton);
    }

    /// <summary>
    /// Rebuilds a panel's column headers in the given order, skipping hidden columns. Each header's
    /// visible text and accessibility label come from separate lookups on the definition manager.
    /// </summary>
    private void BuildTableHeaders(InfoPanel panel, TableDefinition definition,
        List<FieldDisplayConfig> configs)
    {
        panel.ClearColumnHeaders();

        var dataTableDefinitions = ScriptMGR.Instance.dataTableDefinitionMGR;
        foreach (var config in configs)
        {
            if (!config.Visible)
                continue;

            var headerLabel = dataTableDefinitions.GetColumnHeaderLabel(definition.RowType, config);
            var accessibilityLabel = dataTableDefinitions.GetFieldLabel(definition.RowType, config.FieldId);
            panel.AddColumnHeader(headerLabel, config, accessibilityLabel);
        }
    }

    /// <summary>
    /// Used wherever columns are walked, so that headers, rows, widths and alignments all follow
    /// the same order.
    /// </summary>
    private List<FieldDisplayConfig> GetOrderedColumns(DataTableWidgetInstance widget)
    {
        return ScriptMGR.Instance.dataTableDefinitionMGR.GetOrderedColumns(widget.Settings.Definition);
    }

    /// <summary>
    /// Measures and applies widths on the widget's own panel. The four-argument overload lets the
    /// full-width preview take measurements from one panel and apply them to another.
    /// </summary>
    private float ApplyDynamicColumnWidths(DataTableWidgetInstance widget)
    {
        var definition = widget.Settings.Definition;
        var configs = GetOrderedColumns(widget);
        return ApplyDynamicColumnWidths(widget.InfoPanel, widget.InfoPanel, definition, configs);
    }

    /// <summary>
    /// Sets each visible column's width from its measured content width, limited by display-type,
    /// field and config overrides. Returns the sum of the widths without any spacing. For example,
    /// widths of 80, 60 and 100 return 240.
    /// </summary>
    private float ApplyDynamicColumnWidths(
        InfoPanel measurementPanel,
        InfoPanel targetPanel,
        TableDefinition definition,
        List<FieldDisplayConfig> configs)
    {
        // If the definition has no layout, a new one is written into it, so later calls find it.
        var layout = definition.Layout ??= new TableLayoutDefinition();
        // The result flag is ignored. When the viewport is unknown, the minimum is still 26 and
        // the maximum passed on is 0.
        TryGetAbsoluteColumnWidthBounds(layout, out var minimumWidth, out var maximumWidth);

        var totalWidth = 0f;
        foreach (var config in configs)
        {
            if (!config.Visible)
                continue;

            var field = ScriptMGR.Instance.dataTableDefinitionMGR.GetField(definition.RowType, config.FieldId);
            var preferredWidth = measurementPanel.MeasureColumnContentWidth(config.FieldId);
            var resolved = ScriptMGR.Instance.infoDisplayDefinitions.Resolve(
                config.DisplayType,
                field?.WidthOverride,
                config.WidthOverride,
                minimumWidth,
                maximumWidth);
            var width = ScriptMGR.Instance.infoDisplayDefinitions.ApplyPreferredWidth(resolved, preferredWidth);
            targetPanel.SetColumnWidth(config.FieldId, width);
            totalWidth += width;
        }

        return totalWidth;
    }

    /// <summary>
    /// Database change handler. It returns early unless a deck change meets at least one deck
    /// viewer, or some table's row provider observes one of the changed kinds. With no tables, All
    /// is true, so only a relevant deck change gets through.
    /// </summary>
    private void OnDatabaseUpdated(DatabaseUpdateType updates)
    {
        var hasDeckUpdate = (updates & (DatabaseUpdateType.Decks | DatabaseUpdateType.DeckCards)) != 0;
        if (!(hasDeckUpdate && multiCardViewerWidgets.Count > 0) && dataTableWidgets.All(widget =>
                !ScriptMGR.Instance.dataTableRowProviderMGR.Observes(
                    widget.Settings.Definition.RowType, updates)))
        {
            return;
        }

        // While inactive, the update is not applied here. It becomes a pending full rebuild on the
        // next Activate.
        if (!isHistoricalDataActive)
        {
            refreshPending = true;
            return;
        }

        // The update flags are passed on, so only tables whose row type observes them are queried
        // again.
        RefreshAllTableWidgets(updates);
        if (!hasDeckUpdate)
            return;

        foreach (var widget in multiCardViewerWidgets)
            widget.RefreshDeck();
    }

    /// <summary>
    /// With null updates every table is refreshed. With a value, tables whose row type does not
    /// observe any of those flags are skipped.
    /// </summary>
    private void RefreshAllTableWidgets(DatabaseUpdateType? updates = null)
    {
        if (dataTableWidgets.Count == 0)
            return;

        var currentProfile = ScriptMGR.Instance.profileMGR.CurrentProfile;
        if (currentProfile == null)
        {
            Debug.LogError("HistoricalDataUI: No current player profile is selected.");
            return;
        }

        foreach (var widget in dataTableWidgets)
        {
            // The pattern match unwraps the nullable, and runs the Observes check only when a
            // specific set of updates was given.
            if (updates is DatabaseUpdateType requestedUpdates &&
                !ScriptMGR.Instance.dataTableRowProviderMGR.Observes(
                    widget.Settings.Definition.RowType,
                    requestedUpdates))
            {
                continue;
            }

            RefreshTableWidget(widget, currentProfile);
        }
    }

    private void RefreshTableWidget(DataTableWidgetInstance widget)
    {
        var currentProfile = ScriptMGR.Instance.profileMGR.CurrentProfile;
        if (currentProfile == null)
        {
            Debug.LogError("HistoricalDataUI: No current player profile is selected.");
            return;
        }

        RefreshTableWidget(widget, currentProfile);
    }

    /// <summary>
    /// Queries rows, rebuilds headers and rows, applies alignments, then sizes the widget twice.
    /// The first sizing runs immediately, and the second runs on the next scheduler update together
    /// with a workspace layout pass.
    /// </summary>
    private void RefreshTableWidget(DataTableWidgetInstance widget, PlayerIdentityScope currentProfile)
    {
        var definition = widget.Settings.Definition;
        // The first returned row becomes the preview's sample row. Which row comes first depends
        // on the query's ordering.
        var rows = ScriptMGR.Instance.dataTableRowProviderMGR.Query(definition, currentProfile);
        if (rows.Count > 0)
            representativeRows[widget] = rows[0];
        else
            representativeRows.Remove(widget);

        var panel = widget.InfoPanel;
        var configs = GetOrderedColumns(widget);
        BuildTableHeaders(panel, definition, configs);
        // Old rows are cleared before new ones are added, so a query that returns nothing leaves
        // only headers.
        panel.Content.Clear();

        foreach (var row in rows)
        {
            var element = ScriptMGR.Instance.dataTableRowProviderMGR.CreateElement(
                definition.RowType, row, currentProfile, configs);
            panel.AddRow(element);
        }

        ApplyColumnAlignments(widget, configs);
        // Only the first table refreshed with diagnostics enabled is measured, and the measurement
        // waits for the next scheduler update.
        if (logColumnWidthDiagnostics && !columnWidthDiagnosticsLogged)
        {
            columnWidthDiagnosticsLogged = true;
            widget.WorkspaceItem.schedule.Execute(() => LogColumnWidthDiagnostics(panel))
                .ExecuteLater(1);
        }

        // This immediate pass uses measurements taken before the new rows have gone through
        // layout. The deferred pass below repeats the sizing and also places the grid.
        ApplyTableWidgetSizing(widget);
        widget.WorkspaceItem.schedule.Execute(() =>
            {
                ApplyTableWidgetSizing(widget);
                ApplyWorkspaceLayout();
            })
            .ExecuteLater(1);
        // The preview is refreshed only for the table whose settings are open, so it stays in step
        // with edits made in the panel.
        if (widget == activeSettingsWidget)
            RefreshFullWidthPreview(widget, currentProfile);

        ScheduleTableRowHeightDiagnostic(widget);
    }

    /// <summary>
    /// Turns a table's contents into a size request. Height covers the header plus one row at
    /// minimum, or all rows at most, both capped at the viewport height. Width comes from the
    /// measured columns plus spacing. Nothing is set while the viewport size is unknown.
    /// </summary>
    private void ApplyTableWidgetSizing(DataTableWidgetInstance widget)
    {
        var panel = widget.InfoPanel;
        var configs = GetOrderedColumns(widget);
        var layout = widget.Settings.Definition.Layout ??= new TableLayoutDefinition();
        // Used only as a viewport check. It returns false only when TryGetWorkspaceViewportSize
        // fails.
        if (!TryGetAbsoluteColumnWidthBounds(layout,
                out _,
                out _))
            return;

        var dataTableDefinitions = ScriptMGR.Instance.dataTableDefinitionMGR;
        var columnSpacing = dataTableDefinitions.ResolveTableSpacing(layout);
        var rowSpacing = dataTableDefinitions.ResolveTableRowSpacing(layout);
        if (TryGetWorkspaceViewportSize(out _, out var viewportHeight))
        {
            // Max with 1 makes an empty table request the same height as a table with one row.
            var tableRowCount = Mathf.Max(1, panel.Content.childCount);
            var minimumHeight = CalculateTableListHeight(
                1, rowSpacing, panel.HeaderHeight);
            var preferredHeight = CalculateTableListHeight(
                tableRowCount, rowSpacing, panel.HeaderHeight);
            // For example, with a 600 px viewport and a table needing 900 px, the preferred height
            // becomes 600, and the table scrolls inside that height.
            widget.SizeRequest.MinimumHeight = Mathf.Min(minimumHeight, viewportHeight);
            widget.SizeRequest.PreferredHeight = Mathf.Min(
                Mathf.Max(minimumHeight, preferredHeight),
                viewportHeight);
        }

        // The column spacing also serves as horizontal padding on each side of the rows and
        // header.
        var rowHorizontalPadding = columnSpacing;
        var headerHorizontalPadding = columnSpacing;
        var dynamicRowWidth = ApplyDynamicColumnWidths(widget);
        panel.SetColumnSpacing(columnSpacing);
        panel.SetRowSpacing(rowSpacing);
        var visibleColumnCount = configs.Count(config => config.Visible);
        // Three visible columns measuring 240 px in total with 8 px spacing give a rowWidth of 240
        // + 2 × 8 = 256 and a headerWidth of 272.
        var rowWidth = dynamicRowWidth + columnSpacing * Mathf.Max(0, visibleColumnCount - 1);
        var headerWidth = rowWidth + headerHorizontalPadding * 2f;
        var minimumWidth = CalculateMinimumTableWidth(
            widget, columnSpacing, rowHorizontalPadding);
        widget.SizeRequest.MinimumWidth = minimumWidth;
        // The preferred width never falls below the minimum, which is at least 240 px.
        widget.SizeRequest.PreferredWidth = Mathf.Max(minimumWidth, headerWidth);
        panel.SetRowWidth(rowWidth, rowHorizontalPadding);
        panel.SetColumnHeaderWidth(rowWidth, headerHorizontalPadding);
        panel.SetHeaderWidth(rowWidth, headerHorizontalPadding);
    }

    /// <summary>
    /// Does nothing until the viewport has a size. While a widget is focused, grid layout is
    /// skipped, and only a focused deck viewer is re-fitted, because its preferred size depends on
    /// the target's size.
    /// </summary>
    private void ApplyWorkspaceSizingAndLayout()
    {
        if (focusedWidget != null)
        {
            if (activeSettingsItem is MultiCardViewerWidgetInstance)
                MoveFocusedWidgetToCurrentTarget();
            return;
        }

        if (!TryGetWorkspaceViewportSize(out _, out _))
            return;

        foreach (var widget in dataTableWidgets)
            ApplyTableWidgetSizing(widget);

        ApplyWorkspaceLayout();
    }

    /// <summary>
    /// Collapses any number of calls within one tick into a single pass on the next scheduler
    /// update. Calls made before the first reload has found workspaceItems are dropped.
    /// </summary>
    private void ScheduleWorkspaceSizingAndLayout()
    {
        if (workspaceLayoutScheduled || workspaceItems == null)
            return;

        workspaceLayoutScheduled = true;
        // The flag is cleared before the pass runs, so a size change reported during the pass can
        // queue another one.
        workspaceItems.schedule.Execute(() =>
        {
            workspaceLayoutScheduled = false;
            ApplyWorkspaceSizingAndLayout();
        }).ExecuteLater(1);
    }

    /// <summary>
    /// Turns size requests into absolute positions. It computes a cell size from the viewport, asks
    /// the engine for placements, centers them vertically in automatic mode, stores them with the
    /// workspace manager, and writes left, top, width and height onto each item.
    /// </summary>
    private void ApplyWorkspaceLayout()
    {
        if (focusedWidget != null || workspaceScroll == null || workspaceItems == null)
            return;

        if (!TryGetWorkspaceViewportSize(out var viewportWidth, out var viewportHeight))
            return;

        // The same total of 11 gaps is subtracted for both the column and the row dimension before
        // dividing by the engine's column and visible row counts.
        const float totalGap = GridGap * 11f;
        var columnWidth = (viewportWidth - totalGap) / WorkspaceGridLayoutEngine.ColumnCount;
        var rowHeight = (viewportHeight - totalGap) / WorkspaceGridLayoutEngine.VisibleRowCount;

        // A viewport too small to leave positive cells stops the pass without moving anything.
        if (columnWidth <= 0f || rowHeight <= 0f)
            return;

        // Deck viewers update their size requests from the viewport before the engine reads those
        // requests.
        foreach (var widget in multiCardViewerWidgets)
            widget.UpdateSizeRequest(viewportWidth, viewportHeight);

        // Manual mode uses the stored positions, and every other mode lets the engine place items.
        // Only the automatic result is then shifted by ApplyVerticalGridCentering.
        var placements = ScriptMGR.Instance.workspaceMGR.CurrentWorkspace.DisplaySettings.LayoutMode ==
                         WorkspaceLayoutMode.Manual
            ? layoutEngine.CalculateManual(workspaceWidgets, viewportWidth, viewportHeight, GridGap)
            : layoutEngine.Calculate(workspaceWidgets, viewportWidth, viewportHeight, GridGap);
        if (ScriptMGR.Instance.workspaceMGR.CurrentWorkspace.DisplaySettings.LayoutMode !=
            WorkspaceLayoutMode.Manual)
        {
            placements = ApplyVerticalGridCentering(placements, viewportHeight, rowHeight);
        }

        // The workspace manager receives the placements after centering, so the positions it
        // stores match what is drawn.
        ScriptMGR.Instance.workspaceMGR.CaptureResolvedLayout(placements);
        // The content height covers the lowest occupied row, but never fewer than the visible row
        // count. With a 100 px row height and 8 rows counted, it is 8 × 100 + 7 × 12 = 884 px.
        var occupiedRowCount = 0;
        foreach (var placement in placements)
            occupiedRowCount = Mathf.Max(occupiedRowCount, placement.Row + placement.RowSpan);

        occupiedRowCount = Mathf.Max(WorkspaceGridLayoutEngine.VisibleRowCount, occupiedRowCount);
        var contentHeight = rowHeight * occupiedRowCount + GridGap * Mathf.Max(0, occupiedRowCount - 1);

        workspaceItems.style.position = Position.Relative;
        workspaceItems.style.width = viewportWidth;
        workspaceItems.style.height = contentHeight;
        workspaceItems.style.flexGrow = 0f;

        // The empty button spans two columns and four rows. Its width is two cells plus the one
        // gap between them, and its row offset comes from the same screen-centering rule as the
        // widgets.
        if (emptyWorkspaceButton != null)
        {
            const float emptyButtonColumnSpan = 2f;
            const int emptyButtonRowSpan = 4;
            // The left column is floored, so with an odd number of remaining columns the button
            // sits half a column left of center.
            var buttonLeftColumn = Mathf.FloorToInt((WorkspaceGridLayoutEngine.ColumnCount - emptyButtonColumnSpan) * 0.5f);
            var buttonHeight = emptyButtonRowSpan * rowHeight + GridGap * (emptyButtonRowSpan - 1);
            var buttonRowOffset = CalculateCenteredRowOffset(emptyButtonRowSpan, viewportHeight, rowHeight);

            emptyWorkspaceButton.style.position = Position.Absolute;
            emptyWorkspaceButton.style.left = buttonLeftColumn * (columnWidth + GridGap);
            emptyWorkspaceButton.style.top = buttonRowOffset * (rowHeight + GridGap);
            emptyWorkspaceButton.style.width = emptyButtonColumnSpan * columnWidth + GridGap;
            emptyWorkspaceButton.style.height = buttonHeight;
        }

        // Each placement becomes pixels. Column 2 with a 100 px cell starts at 2 × 112 = 224. A
        // span of 3 is 3 × 100 + 2 × 12 = 324 wide, because gaps are counted only between spanned
        // cells.
        foreach (var placement in placements)
        {
            var item = placement.Item.WorkspaceItem;
            // ColumnOffset is added to the column before scaling, so it shifts the item by whole
            // or fractional cell strides.
            var left = (placement.Column + placement.ColumnOffset) * (columnWidth + GridGap);
            var top = placement.Row * (rowHeight + GridGap);
            var width = placement.ColumnSpan * columnWidth + GridGap * Mathf.Max(0f, placement.ColumnSpan - 1f);
            var height = placement.RowSpan * rowHeight +
                         GridGap * Mathf.Max(0, placement.RowSpan - 1);
            var request = placement.Item.SizeRequest;
            // Auto-sized items that ask to fit their preferred size shrink inside their cell and
            // stay centered in it. A 324 px cell with a 250 px preferred width ends up 250 px wide
            // and moves right by 37 px. An item never grows past its cell.
            if (placement.Item.ItemConfig.Layout.AutoSize &&
                request.FitToPreferredSize)
            {
                var fittedWidth = Mathf.Max(request.MinimumWidth, request.PreferredWidth);
                var fittedHeight = Mathf.Max(request.MinimumHeight, request.PreferredHeight);
                // When both the minimum and preferred width are zero, the item keeps the full cell
                // width instead of collapsing.
                var appliedWidth = fittedWidth > 0f ? Mathf.Min(width, fittedWidth) : width;
                var appliedHeight = fittedHeight > 0f ? Mathf.Min(height, fittedHeight) : height;
                left += (width - appliedWidth) * 0.5f;
                top += (height - appliedHeight) * 0.5f;
                width = appliedWidth;
                height = appliedHeight;
            }

            item.style.position = Position.Absolute;
            item.style.left = left;
            item.style.top = top;
            item.style.width = width;
            item.style.height = height;
            // Logs once, for the first data table placed after diagnostics are enabled. It
            // captures the requested and applied heights now and reads resolved sizes later.
            if (logWorkspaceHeightDiagnostic &&
                !hasLoggedWorkspaceHeightDiagnostic &&
                placement.Item is DataTableWidgetInstance tableWidget)
            {
                hasLoggedWorkspaceHeightDiagnostic = true;
                var workspaceHeight = height;
                var requestedMinimumHeight = placement.Item.SizeRequest.MinimumHeight;
                var requestedPreferredHeight = placement.Item.SizeRequest.PreferredHeight;
                var configuredRowSpan = placement.Item.ItemConfig.Layout.RowSpan;
                var calculatedRowSpan = placement.RowSpan;
                // Deferred so that resolvedStyle reflects the sizes written just above rather than
                // the previous layout.
                item.schedule.Execute(() =>
                {
                    var tableScroll = item.Q<ScrollView>("content-scroll");
                    var itemHeight = item.resolvedStyle.height;
                    var tableViewportHeight =
                        tableScroll?.contentViewport?.resolvedStyle.height ?? 0f;
                    var tableRange = tableScroll?.verticalScroller == null
                        ? 0f
                        : tableScroll.verticalScroller.highValue -
                          tableScroll.verticalScroller.lowValue;
                    var rootHeight = currentRootElement?.resolvedStyle.height ?? 0f;
                    var workspaceParentHeight =
                        workspaceScroll?.parent?.resolvedStyle.height ?? 0f;
                    var workspaceScrollHeight = workspaceScroll?.resolvedStyle.height ?? 0f;
                    var workspaceViewportTop =
                        workspaceScroll?.contentViewport?.worldBound.yMin ?? 0f;
                    var workspaceViewportBottom =
                        workspaceScroll?.contentViewport?.worldBound.yMax ?? 0f;
                    var horizontalScroller = workspaceScroll?.horizontalScroller;
                    var verticalScroller = workspaceScroll?.verticalScroller;
                    var horizontalScrollerHeight =
                        horizontalScroller?.resolvedStyle.height ?? 0f;
                    var horizontalScrollerTop = horizontalScroller?.worldBound.yMin ?? 0f;
                    var horizontalScrollerBottom = horizontalScroller?.worldBound.yMax ?? 0f;
                    var horizontalRange = horizontalScroller == null
                        ? 0f
                        : horizontalScroller.highValue - horizontalScroller.lowValue;
                    var verticalScrollerWidth = verticalScroller?.resolvedStyle.width ?? 0f;
                    var verticalRange = verticalScroller == null
                        ? 0f
                        : verticalScroller.highValue - verticalScroller.lowValue;
                    Debug.Log(
                        $"WorkspaceHorizontalScrollerHeight={horizontalScrollerHeight:F1}px, " +
                        $"WorkspaceHorizontalScrollerTop={horizontalScrollerTop:F1}px, " +
                        $"WorkspaceHorizontalScrollerBottom={horizontalScrollerBottom:F1}px, " +
                        $"WorkspaceHorizontalRange={horizontalRange:F1}px, " +
                        $"WorkspaceVerticalScrollerWidth={verticalScrollerWidth:F1}px, " +
                        $"WorkspaceVerticalRange={verticalRange:F1}px, " +
                        $"ScreenHeight={Screen.height}px, RootHeight={rootHeight:F1}px, " +
                        $"WorkspaceHeight={workspaceParentHeight:F1}px, " +
                        $"WorkspaceScrollHeight={workspaceScrollHeight:F1}px, " +
                        $"WorkspaceViewportTop={workspaceViewportTop:F1}px, " +
                        $"WorkspaceViewportBottom={workspaceViewportBottom:F1}px, " +
                        $"Workspace height diagnostic — WorkspaceViewport={viewportHeight:F1}px, " +
                        $"GridRowHeight={rowHeight:F1}px, ConfiguredRowSpan={configuredRowSpan}, " +
                        $"RequestedMinimum={requestedMinimumHeight:F1}px, " +
                        $"RequestedPreferred={requestedPreferredHeight:F1}px, " +
                        $"CalculatedRowSpan={calculatedRowSpan}, AppliedHeight={workspaceHeight:F1}px, " +
                        $"ResolvedItemHeight={itemHeight:F1}px, TableViewport={tableViewportHeight:F1}px, " +
                        $"VerticalRange={tableRange:F1}px.");
                }).ExecuteLater(1);
            }
        }
    }

    /// <summary>
    /// Returns the top offset inside the viewport that puts content of the given height at the
    /// vertical center of the root element rather than of the viewport. The result is clamped so
    /// the content stays inside the viewport. It returns 0 for empty content or content taller than
    /// the viewport.
    /// </summary>
    private float CalculateScreenCenteredTop(float contentHeight, float viewportHeight)
    {
        if (contentHeight <= 0f || contentHeight > viewportHeight)
            return 0f;

        // World coordinates are used for both bounds, so any header above the scroll view is taken
        // into account.
        var scrollViewportTop = workspaceScroll?.contentViewport?.worldBound.yMin ?? 0f;
        var rootTop = currentRootElement?.worldBound.yMin ?? 0f;
        var rootHeight = currentRootElement?.resolvedStyle.height ?? 0f;
        // If the root has no usable height yet, it falls back to centering within the viewport.
        // For example, 400 px of content in a 1000 px viewport starts at 300.
        if (rootHeight <= 0f || float.IsNaN(rootHeight) || float.IsInfinity(rootHeight))
            return Mathf.Max(0f, (viewportHeight - contentHeight) * 0.5f);

        // With the root spanning 0 to 1000, the viewport starting at 100 and 400 px of content,
        // the desired top is 500 − 100 − 200 = 200, which is then clamped to the range 0 to 600.
        var rootScreenCenter = rootTop + rootHeight * 0.5f;
        var desiredTop = rootScreenCenter - scrollViewportTop - contentHeight * 0.5f;
        return Mathf.Clamp(desiredTop, 0f, viewportHeight - contentHeight);
    }

    /// <summary>
    /// Moves every placement down by the same whole number of rows so the occupied block sits near
    /// the screen center. The input list is returned unchanged when there is nothing to shift.
    /// </summary>
    private List<WorkspaceGridPlacement> ApplyVerticalGridCentering(
        List<WorkspaceGridPlacement> placements,
        float viewportHeight,
        float rowHeight)
    {
        if (placements.Count == 0)
            return placements;

        var occupiedRows = placements.Max(placement => placement.Row + placement.RowSpan);
        var rowOffset = CalculateCenteredRowOffset(occupiedRows, viewportHeight, rowHeight);
        // With no shift needed, the original list is returned, so callers must not assume they got
        // a copy.
        if (rowOffset == 0)
            return placements;

        // Shifted placements are built anew rather than changed, so the list that came from the
        // layout engine keeps its values.
        var shiftedPlacements = new List<WorkspaceGridPlacement>(placements.Count);
        foreach (var placement in placements)
        {
            shiftedPlacements.Add(new WorkspaceGridPlacement(
                placement.Item,
                placement.Column,
                placement.Row + rowOffset,
                placement.ColumnSpan,
                placement.RowSpan,
                placement.ColumnOffset));
        }

        return shiftedPlacements;
    }

    /// <summary>
    /// Converts the screen-centered pixel top into a row count to move down by. It returns 0 when
    /// the content fills or exceeds the visible rows, or when it does not fit the viewport.
    /// </summary>
    private int CalculateCenteredRowOffset(
        int occupiedRows,
        float viewportHeight,
        float rowHeight)
    {
        // No shift is applied once the occupied rows reach the visible row count, because there is
        // no empty space to center in.
        if (occupiedRows <= 0 || occupiedRows >= WorkspaceGridLayoutEngine.VisibleRowCount)
            return 0;

        var rowStride = rowHeight + GridGap;
        if (rowStride <= 0f)
            return 0;

        // This uses the same height formula as ApplyWorkspaceLayout, with gaps only between rows.
        var contentHeight = rowHeight * occupiedRows + GridGap * Mathf.Max(0, occupiedRows - 1);
        if (contentHeight > viewportHeight)
            return 0;

        var contentTop = CalculateScreenCenteredTop(contentHeight, viewportHeight);

        // For example, a content top of 130 px with a 112 px row stride rounds to 1 row. The clamp
        // keeps the block from being pushed past the last visible row.
        var maximumRowOffset = WorkspaceGridLayoutEngine.VisibleRowCount - occupiedRows;
        return Mathf.Clamp(Mathf.RoundToInt(contentTop / rowStride), 0, maximumRowOffset);
    }

    /// <summary>
    /// Only changes in width or height queue a pass. Moves that keep the size are ignored, so a
    /// layout pass that shifts the viewport does not trigger another one.
    /// </summary>
    private void OnWorkspaceViewportGeometryChanged(GeometryChangedEvent evt)
    {
        if (Mathf.Approximately(evt.oldRect.width, evt.newRect.width) &&
            Mathf.Approximately(evt.oldRect.height, evt.newRect.height))
        {
            return;
        }

        ScheduleWorkspaceSizingAndLayout();
    }

    /// <summary>
    /// Hover on a table's header highlights the matching column in the settings panel, but only for
    /// the table whose settings are open.
    /// </summary>
    private void OnWidgetColumnHoverChanged(DataTableWidgetInstance widget, string fieldId)
    {
        if (widget != activeSettingsWidget)
            return;

        widgetSettingsPanel?.SetHighlightedColumn(fieldId);
    }

    /// <summary>
    /// The same highlight, coming from the preview panel's headers. The preview only shows the
    /// active table, so no widget check is needed.
    /// </summary>
    private void OnFullWidthPreviewColumnHoverChanged(string fieldId)
    {
        if (activeSettingsWidget == null)
            return;

        widgetSettingsPanel?.SetHighlightedColumn(fieldId);
    }

    /// <summary>
    /// Opens settings for a table in stages. It sets the active widget, picks the table preview,
    /// builds the settings definition, and shows the focus layer with the settings hidden. The
    /// widget is moved later, once the focus target has a size, through
    /// OnFocusTargetGeometryChanged and CompleteOpenWidgetSettings.
    /// </summary>
    private void OpenWidgetSettings(DataTableWidgetInstance widget)
    {
        var currentProfile = ScriptMGR.Instance.profileMGR.CurrentProfile;
        activeSettingsItem = widget;
        activeSettingsWidget = widget;
        ConfigureFullWidthPreviewForActiveWidget();
        widgetSettingsPanel.PreviewButton.style.display = DisplayStyle.Flex;
        var availableFields = ScriptMGR.Instance.dataTableDefinitionMGR.GetOrderedFields(
            widget.Settings.Definition);
        var layout = widget.Settings.Definition.Layout ??= new TableLayoutDefinition();
        // Without a viewport size, the bounds fall back to a 1 px minimum and a nominal width of
        // the screen width minus spacing on both sides. For example, 1920 with 8 px spacing gives
        // 1904.
        if (!TryGetAbsoluteColumnWidthBounds(layout,
                out var minimumColumnWidth,
                out var nominalTableWidth))
        {
            minimumColumnWidth = 1f;
            var dataTableDefinitions = ScriptMGR.Instance.dataTableDefinitionMGR;
            var columnSpacing = dataTableDefinitions.ResolveTableSpacing(layout);
            nominalTableWidth = Mathf.Max(minimumColumnWidth, Screen.width - columnSpacing * 2f);
        }

        // Filter value options are looked up lazily for the current profile. Every change runs
        // OnTableSettingsChanged, which saves, queries again and lays out again.
        var settingsProvider = new DataTableSettingsProvider(
            widget.Settings.Definition,
            availableFields,
            minimumColumnWidth,
            nominalTableWidth,
            field => ScriptMGR.Instance.dataTableRowProviderMGR.GetFilterValueOptions(
                widget.Settings.Definition.RowType, field, currentProfile),
            () => OnTableSettingsChanged(widget));
        var definition = settingsProvider.GetSettingsDefinition();
        // The generic title section is swapped for a header section placed first, which shows the
        // table's automatic title.
        definition.Sections.RemoveAll(section => section is WidgetTitleSettingsSection);
        definition.Sections.Insert(0, new WidgetHeaderSettingsSection(
            widget.Settings.Header,
            widget.AutomaticTitle,
            () => OnTableSettingsChanged(widget)));

        widgetSettingsPanel.SetDefinition(definition);
        // If the preview was left switched on in an earlier settings session, its contents are
        // rebuilt for this table before it is shown.
        if (isFullWidthPreviewVisible)
            RefreshFullWidthPreview(widget, currentProfile);
        // Lays the preview out at full height but transparent when it is switched on.
        // CompleteOpenWidgetSettings later makes it opaque.
        PrepareFullWidthPreviewForSettingsOpen();
        focusDimmer.style.opacity = 0f;
        settingsSlot.style.opacity = 0f;
        // The settings are completed only after this callback sees the target with a non-zero
        // size.
        focusedWidgetTarget.RegisterCallback<GeometryChangedEvent>(OnFocusTargetGeometryChanged);
        focusLayer.style.display = DisplayStyle.Flex;
    }

    /// <summary>
    /// Starts animating the focused widget back to its placeholder's rectangle. The restore
    /// finishes in OnWidgetRestoreTransitionEnded. The guard ignores repeated calls, and calls made
    /// while the widget has not finished lifting.
    /// </summary>
    public void CloseWidgetSettings()
    {
        if (isClosingWidgetSettings || focusedWidget == null || widgetPlaceholder == null)
            return;

        isClosingWidgetSettings = true;
        focusedWidgetTarget?.UnregisterCallback<GeometryChangedEvent>(OnFocusTargetGeometryChanged);
        focusDimmer.style.opacity = 0f;
        settingsSlot.style.opacity = 0f;
        widgetSettingsPanel?.SetHighlightedColumn(null);
        // Collapses the preview without letting the widget follow it, since the widget is heading
        // back to the grid.
        AnimateFullWidthPreview(false, false);

        // The placeholder's world rectangle is converted into focus-layer space, because the
        // widget is positioned absolutely inside the focus layer.
        var placeholderRectangle = widgetPlaceholder.worldBound;
        var placeholderPosition = focusLayer.WorldToLocal(placeholderRectangle.position);

        // The handler is registered before the styles change, so the transition that these changes
        // start is caught.
        focusedWidget.RegisterCallback<TransitionEndEvent>(OnWidgetRestoreTransitionEnded);
        focusedWidget.style.left = placeholderPosition.x;
        focusedWidget.style.top = placeholderPosition.y;
        focusedWidget.style.width = placeholderRectangle.width;
        focusedWidget.style.height = placeholderRectangle.height;
    }

    /// <summary>
    /// Lifts a widget into the focus layer at its current on-screen rectangle, so it appears not to
    /// move. A placeholder with the same size keeps its grid slot. The move to the target is
    /// deferred to the next scheduler update.
    /// </summary>
    private void FocusWidget(VisualElement widget)
    {
        // Only one widget can be focused at a time. A second call is ignored.
        if (focusedWidget != null)
            return;

        focusedWidget = widget;
        originalWidgetParent = widget.parent;

        var worldRectangle = widget.worldBound;
        // The world position is converted into focus-layer space so the widget starts exactly
        // where it was drawn in the grid.
        var focusPosition = focusLayer.WorldToLocal(worldRectangle.position);

        // The placeholder uses the widget's layout position inside the original parent, while the
        // widget itself uses focus-layer coordinates.
        widgetPlaceholder = new VisualElement();
        widgetPlaceholder.style.position = Position.Absolute;
        widgetPlaceholder.style.left = widget.layout.x;
        widgetPlaceholder.style.top = widget.layout.y;
        widgetPlaceholder.style.width = worldRectangle.width;
        widgetPlaceholder.style.height = worldRectangle.height;
        widgetPlaceholder.style.flexShrink = 0f;

        originalWidgetParent.Add(widgetPlaceholder);
        // Keeps the placeholder at the widget's place in the sibling order. RestoreFocusedWidget
        // puts the widget back relative to it.
        widgetPlaceholder.PlaceBehind(widget);

        // The start rectangle is set in this tick and the target rectangle in the next, so the
        // styles change from a resolved starting point.
        widget.style.position = Position.Absolute;
        widget.style.left = focusPosition.x;
        widget.style.top = focusPosition.y;
        widget.style.width = worldRectangle.width;
        widget.style.height = worldRectangle.height;
        widget.AddToClassList("focused-widget-animating");
        focusLayer.Add(widget);
        widget.schedule.Execute(() =>
        {
            // Skips the move if the focus was cleared or replaced, or the target was lost, before
            // the callback ran.
            if (focusedWidget != widget || focusedWidgetTarget == null)
                return;

            MoveFocusedWidgetToCurrentTarget();
        }).ExecuteLater(1);
    }

    /// <summary>
    /// Returns the focused widget to its original parent at the placeholder's position and clears
    /// its inline position and size. ApplyWorkspaceLayout sets them again afterwards. All focus and
    /// active-settings state is then reset.
    /// </summary>
    private void RestoreFocusedWidget()
    {
        isClosingWidgetSettings = false;

        if (focusedWidget == null)
            return;

        // Add appends at the end, and PlaceBehind then moves the widget in front of the
        // placeholder, so its sibling order is back before the placeholder is removed.
        originalWidgetParent.Add(focusedWidget);
        focusedWidget.PlaceBehind(widgetPlaceholder);
        // StyleKeyword.Null removes the inline values set during focus, so nothing from the focus
        // animation stays on the grid item.
        focusedWidget.style.position = StyleKeyword.Null;
        focusedWidget.style.left = StyleKeyword.Null;
        focusedWidget.style.top = StyleKeyword.Null;
        focusedWidget.style.width = StyleKeyword.Null;
        focusedWidget.style.height = StyleKeyword.Null;

        widgetPlaceholder.RemoveFromHierarchy();
        // Undoes the hiding done by CompleteOpenWidgetSettings.
        workspaceItems.style.visibility = Visibility.Visible;
        SetWorkspaceScrollbarVisibility(Visibility.Visible);

        focusedWidget = null;
        originalWidgetParent = null;
        widgetPlaceholder = null;
        activeSettingsItem = null;
        activeSettingsWidget = null;
    }

    /// <summary>
    /// Reacts to the focus target's size. The first usable size completes the opening of settings.
    /// Later sizes matter only for a deck viewer, whose fit depends on the target. Zero sizes are
    /// ignored because they come before the target's layout.
    /// </summary>
    private void OnFocusTargetGeometryChanged(GeometryChangedEvent evt)
    {
        if (evt.newRect.width <= 0f || evt.newRect.height <= 0f)
            return;

        // Once a widget is focused, only deck viewers react, by queuing a layout pass that re-fits
        // them to the new target.
        if (focusedWidget != null)
        {
            if (activeSettingsItem is MultiCardViewerWidgetInstance)
                ScheduleWorkspaceSizingAndLayout();
            return;
        }

        // Other widget kinds stop listening after the first usable size. Deck viewers stay
        // registered so they keep following the target.
        if (!(activeSettingsItem is MultiCardViewerWidgetInstance))
            focusedWidgetTarget.UnregisterCallback<GeometryChangedEvent>(OnFocusTargetGeometryChanged);

        // The target can still be at its old size within the same layout pass,
        // so wait one pass before moving the widget into it.
        focusedWidgetTarget.schedule.Execute(CompleteOpenWidgetSettings).ExecuteLater(1);
    }

    /// <summary>
    /// Runs after one scheduler tick. The guard drops the call if settings were closed in the
    /// meantime or the widget is already focused.
    /// </summary>
    private void CompleteOpenWidgetSettings()
    {
        if (activeSettingsItem == null || focusedWidget != null)
            return;

        FocusWidget(activeSettingsItem.WorkspaceItem);
        // The grid and its scrollbars are hidden while a widget sits in the focus layer. The
        // placeholder keeps the grid's size.
        workspaceItems.style.visibility = Visibility.Hidden;
        SetWorkspaceScrollbarVisibility(Visibility.Hidden);
        settingsSlot.style.opacity = 1f;
        // Only tables and deck viewers have a preview. If it was switched on, its fade-in starts
        // now and the connector is drawn.
        if (activeSettingsWidget != null || activeSettingsItem is MultiCardViewerWidgetInstance)
        {
            if (isFullWidthPreviewVisible && fullWidthPreviewSlot != null)
            {
                fullWidthPreviewSlot.RemoveFromClassList("preview-layout-immediate");
                fullWidthPreviewSlot.style.opacity = 1f;
                SetFullWidthPreviewConnectorState(true, true);
                UpdateFullWidthPreviewConnectorGeometry();
                SetFullWidthPreviewLayoutTracking(true, false);
            }
        }
    }

    /// <summary>
    /// While tracking, the connector follows each target layout change. The focused widget follows
    /// too, if the tracking mode includes it.
    /// </summary>
    private void OnFullWidthPreviewTargetGeometryChanged(GeometryChangedEvent evt)
    {
        if (evt.newRect.width <= 0f || evt.newRect.height <= 0f)
            return;

        UpdateFullWidthPreviewConnectorGeometry();
        if (moveFocusedWidgetWithFullWidthPreview)
            MoveFocusedWidgetToCurrentTarget();
    }

    /// <summary>
    /// Unregistered on the first end event, so the restore runs once even if several properties
    /// finish their transitions. The version increment cancels any pending preview callbacks.
    /// </summary>
    private void OnWidgetRestoreTransitionEnded(TransitionEndEvent evt)
    {
        if (focusedWidget != null)
            focusedWidget.UnregisterCallback<TransitionEndEvent>(OnWidgetRestoreTransitionEnded);
        // Bumping the version before stopping tracking makes any scheduled preview step return
        // without acting.
        fullWidthPreviewAnimationVersion++;
        SetFullWidthPreviewLayoutTracking(false, false);
        SetFullWidthPreviewVisualState(false, false);
        RestoreFocusedWidget();
        focusLayer.style.display = DisplayStyle.None;
        ApplyWorkspaceLayout();
    }

    /// <summary>
    /// Opens settings for a deck viewer. It uses the card preview, refreshes the deck first, and
    /// builds the definition through the widget, with handlers that save and resync routing.
    /// </summary>
    private void OpenWidgetSettings(MultiCardViewerWidgetInstance widget)
    {
        activeSettingsItem = widget;
        activeSettingsWidget = null;
        ConfigureFullWidthPreviewForActiveWidget();
        widget.RefreshDeck();
        if (widget.Settings.WorkspaceSources == null)
            widget.Settings.WorkspaceSources = new WorkspaceSourceSettings();

        var compatibleSources = workspaceInteractionRouter.GetCompatibleSources(widget);
        // The item width starts at no less than 140, or at the largest width the viewport allows
        // once its size is known.
        var initialWidth = Mathf.Max(140f, widget.Settings.ItemWidth);
        if (TryGetWorkspaceViewportSize(out var viewportWidth, out var viewportHeight))
            initialWidth = widget.CalculateMaximumItemWidth(viewportWidth, viewportHeight);
        var definition = widget.CreateSettingsDefinition(
            compatibleSources,
            () => OnMultiCardViewerSettingsChanged(widget),
            (source, enabled) => OnMultiCardViewerWorkspaceSourceChanged(widget, source, enabled),
            initialWidth,
            () => OnMultiCardViewerItemSizeChanged(widget));
        // The preview button is shown because deck viewers support the full-width card preview.
        widgetSettingsPanel.SetDefinition(definition);
        widgetSettingsPanel.PreviewButton.style.display = DisplayStyle.Flex;
        PrepareFullWidthPreviewForSettingsOpen();
        focusDimmer.style.opacity = 0f;
        settingsSlot.style.opacity = 0f;
        focusedWidgetTarget.RegisterCallback<GeometryChangedEvent>(OnFocusTargetGeometryChanged);
        focusLayer.style.display = DisplayStyle.Flex;
    }

    /// <summary>
    /// Opens settings for a card info widget. It has a header, workspace source and item sections,
    /// and no preview, so the preview button is hidden.
    /// </summary>
    private void OpenWidgetSettings(CardInfoWidgetInstance widget)
    {
        activeSettingsItem = widget;
        activeSettingsWidget = null;
        if (widget.Settings.WorkspaceSources == null)
            widget.Settings.WorkspaceSources = new WorkspaceSourceSettings();

        var compatibleSources = workspaceInteractionRouter.GetCompatibleSources(widget);
        var definition = new WidgetSettingsDefinition
        {
            Title = "Widget Settings",
            Sections =
            {
                new WidgetHeaderSettingsSection(
                    widget.Settings.Header,
                    widget.AutomaticTitle,
                    () => OnCardInfoSettingsChanged(widget)),
                new WorkspaceSourceSettingsSection(
                    widget.Settings.WorkspaceSources,
                    compatibleSources,
                    (source, enabled) => OnCardInfoWorkspaceSourceChanged(widget, source, enabled)),
                new CardInfoItemSettingsSection(
                    widget.Settings,
                    () => OnCardInfoSettingsChanged(widget))
            }
        };
        widgetSettingsPanel.SetDefinition(definition);
        widgetSettingsPanel.PreviewButton.style.display = DisplayStyle.None;
        PrepareFullWidthPreviewForSettingsOpen();
        focusDimmer.style.opacity = 0f;
        settingsSlot.style.opacity = 0f;
        focusedWidgetTarget.RegisterCallback<GeometryChangedEvent>(OnFocusTargetGeometryChanged);
        focusLayer.style.display = DisplayStyle.Flex;
    }

    /// <summary>
    /// The settings are saved before the router changes its wiring, so the stored source flags
    /// match what the router applies.
    /// </summary>
    private void OnCardInfoWorkspaceSourceChanged(
        CardInfoWidgetInstance widget,
        IWorkspaceSource source,
        bool enabled)
    {
        ScriptMGR.Instance.workspaceMGR.SaveItemSettings(widget.ItemConfig, widget.Settings);
        workspaceInteractionRouter.ApplySourceEnabledState(widget, source, enabled);
    }

    /// <summary>
    /// The changes are applied to the widget before saving, so what is shown and what is stored
    /// stay the same.
    /// </summary>
    private void OnCardInfoSettingsChanged(CardInfoWidgetInstance widget)
    {
        widget.ApplySettings();
        ScriptMGR.Instance.workspaceMGR.SaveItemSettings(widget.ItemConfig, widget.Settings);
    }

    /// <summary>
    /// Every settings button toggles: if any widget is focused, the click closes those settings
    /// instead of opening this widget's settings.
    /// </summary>
    private void ToggleWidgetSettings(CardInfoWidgetInstance widget)
    {
        if (focusedWidget != null)
        {
            CloseWidgetSettings();
            return;
        }

        OpenWidgetSettings(widget);
    }

    /// <summary>
    /// Opens settings for a card search widget. It has a header section with a fixed title and a
    /// result-count section.
    /// </summary>
    private void OpenWidgetSettings(CardSearchWidgetInstance widget)
    {
        activeSettingsItem = widget;
        activeSettingsWidget = null;
        // The result count is limited to the range from 1 to the maximum returned by the
        // membership manager.
        var maximumResults = ScriptMGR.Instance.membershipMGR.ResolveMaximumQueryResults();
        var definition = new WidgetSettingsDefinition
        {
            Title = "Widget Settings",
            Sections =
            {
                new WidgetHeaderSettingsSection(
                    widget.Settings.Header,
                    "Card Search",
                    () => OnCardSearchSettingsChanged(widget)),
                new CardSearchResultSettingsSection(
                    widget.Settings,
                    1,
                    maximumResults,
                    () => OnCardSearchSettingsChanged(widget))
            }
        };
        widgetSettingsPanel.SetDefinition(definition);
        widgetSettingsPanel.PreviewButton.style.display = DisplayStyle.None;
        PrepareFullWidthPreviewForSettingsOpen();
        focusDimmer.style.opacity = 0f;
        settingsSlot.style.opacity = 0f;
        focusedWidgetTarget.RegisterCallback<GeometryChangedEvent>(OnFocusTargetGeometryChanged);
        focusLayer.style.display = DisplayStyle.Flex;
    }

    private void OnCardSearchSettingsChanged(CardSearchWidgetInstance widget)
    {
        widget.ApplySettings();
        ScriptMGR.Instance.workspaceMGR.SaveItemSettings(widget.ItemConfig, widget.Settings);
    }

    private void ToggleWidgetSettings(CardSearchWidgetInstance widget)
    {
        if (focusedWidget != null)
        {
            CloseWidgetSettings();
            return;
        }

        OpenWidgetSettings(widget);
    }

    /// <summary>
    /// Same order as for card info widgets: save first, then update the router's wiring.
    /// </summary>
    private void OnMultiCardViewerWorkspaceSourceChanged(
        MultiCardViewerWidgetInstance widget,
        IWorkspaceSource source,
        bool enabled)
    {
        ScriptMGR.Instance.workspaceMGR.SaveItemSettings(widget.ItemConfig, widget.Settings);
        workspaceInteractionRouter.ApplySourceEnabledState(widget, source, enabled);
    }

    /// <summary>
    /// Applies the new card width, saves it, and redraws the card preview if it is showing this
    /// widget.
    /// </summary>
    private void OnMultiCardViewerItemSizeChanged(MultiCardViewerWidgetInstance widget)
    {
        widget.SetCardDisplayWidth(widget.Settings.ItemWidth);
        ScriptMGR.Instance.workspaceMGR.SaveItemSettings(widget.ItemConfig, widget.Settings);
        if (isFullWidthPreviewVisible && activeSettingsItem == widget)
            RefreshFullWidthCardPreview(widget);
    }

    /// <summary>
    /// Any settings change may change which sources are enabled, so the router is updated for every
    /// compatible source rather than only for one.
    /// </summary>
    private void OnMultiCardViewerSettingsChanged(MultiCardViewerWidgetInstance widget)
    {
        widget.ApplySettings();
        ScriptMGR.Instance.workspaceMGR.SaveItemSettings(widget.ItemConfig, widget.Settings);
        widget.RefreshDeck();
        if (isFullWidthPreviewVisible && activeSettingsItem == widget)
            RefreshFullWidthCardPreview(widget);

        // The enabled state is read back from the widget, not from the panel, so the router
        // matches the saved settings.
        foreach (var source in workspaceInteractionRouter.GetCompatibleSources(widget))
        {
            var enabled = widget.IsWorkspaceSourceEnabled(source);
            workspaceInteractionRouter.ApplySourceEnabledState(widget, source, enabled);
        }
    }

    /// <summary>
    /// Same toggle rule as the other widget kinds: an open settings session is closed first.
    /// </summary>
    private void ToggleWidgetSettings(MultiCardViewerWidgetInstance widget)
    {
        if (focusedWidget != null)
        {
            CloseWidgetSettings();
            return;
        }

        OpenWidgetSettings(widget);
    }

    /// <summary>
    /// Opens settings for a card widget, with header and workspace source sections only and no
    /// preview.
    /// </summary>
    private void OpenWidgetSettings(CardWidgetInstance widget)
    {
        activeSettingsItem = widget;
        activeSettingsWidget = null;
        if (widget.Settings.WorkspaceSources == null)
            widget.Settings.WorkspaceSources = new WorkspaceSourceSettings();

        var compatibleSources = workspaceInteractionRouter.GetCompatibleSources(widget);
        var definition = new WidgetSettingsDefinition
        {
            Title = "Widget Settings",
            Sections =
            {
                new WidgetHeaderSettingsSection(
                    widget.Settings.Header,
                    widget.AutomaticTitle,
                    () => OnCardSettingsChanged(widget)),
                new WorkspaceSourceSettingsSection(
                    widget.Settings.WorkspaceSources,
                    compatibleSources,
                    (source, enabled) => OnCardWorkspaceSourceChanged(widget, source, enabled))
            }
        };
        widgetSettingsPanel.SetDefinition(definition);
        widgetSettingsPanel.PreviewButton.style.display = DisplayStyle.None;
        PrepareFullWidthPreviewForSettingsOpen();
        focusDimmer.style.opacity = 0f;
        settingsSlot.style.opacity = 0f;
        focusedWidgetTarget.RegisterCallback<GeometryChangedEvent>(OnFocusTargetGeometryChanged);
        focusLayer.style.display = DisplayStyle.Flex;
    }

    /// <summary>
    /// Same save-then-route order as the other source handlers.
    /// </summary>
    private void OnCardWorkspaceSourceChanged(
        CardWidgetInstance widget,
        IWorkspaceSource source,
        bool enabled)
    {
        ScriptMGR.Instance.workspaceMGR.SaveItemSettings(widget.ItemConfig, widget.Settings);
        workspaceInteractionRouter.ApplySourceEnabledState(widget, source, enabled);
    }

    /// <summary>
    /// Applies and saves, without a layout pass, because card widget settings here only change the
    /// header.
    /// </summary>
    private void OnCardSettingsChanged(CardWidgetInstance widget)
    {
        widget.ApplySettings();
        ScriptMGR.Instance.workspaceMGR.SaveItemSettings(widget.ItemConfig, widget.Settings);
    }

    /// <summary>
    /// Same toggle rule as the other widget kinds.
    /// </summary>
    private void ToggleWidgetSettings(CardWidgetInstance widget)
    {
        if (focusedWidget != null)
        {
            CloseWidgetSettings();
            return;
        }

        OpenWidgetSettings(widget);
    }

    /// <summary>
    /// Unsubscribes the stored settings button delegates of data tables and the settings panel's
    /// handlers. Other widget kinds are released through their Dispose calls.
    /// </summary>
    private void RemoveButtonListeners()
    {
        foreach (var widget in dataTableWidgets)
        {
            if (widget.InfoPanel?.SettingsButton != null && widget.SettingsButtonClicked != null)
                widget.InfoPanel.SettingsButton.clicked -= widget.SettingsButtonClicked;
        }

        // Skipped before the first reload, when no settings panel exists yet.
        if (widgetSettingsPanel != null)
        {
            widgetSettingsPanel.PreviewButton.clicked -= ToggleFullWidthPreview;
            widgetSettingsPanel.DoneButton.clicked -= CloseWidgetSettings;
            widgetSettingsPanel.DeleteConfirmed -= DeleteActiveSettingsWidget;
        }
    }

    /// <summary>
    /// Final cleanup. Event manager subscriptions are removed in OnDisable, which runs before
    /// destruction of an enabled component.
    /// </summary>
    private void OnDestroy()
    {
        workspaceInteractionRouter.Dispose();
        RemoveButtonListeners();
        DisposeCardInfoWidgets();
        DisposeCardSearchWidgets();
        DisposeCardWidgets();
        DisposeDeckWidgets();
    }

    /// <summary>
    /// Same toggle rule as the other widget kinds.
    /// </summary>
    private void ToggleWidgetSettings(DataTableWidgetInstance widget)
    {
        if (focusedWidget != null)
        {
            CloseWidgetSettings();
            return;
        }

        OpenWidgetSettings(widget);
    }

    /// <summary>
    /// Switches the preview for tables and deck viewers only. The flag is never reset when settings
    /// close, so the preview reopens automatically the next time settings are opened.
    /// </summary>
    private void ToggleFullWidthPreview()
    {
        if (activeSettingsWidget == null && !(activeSettingsItem is MultiCardViewerWidgetInstance))
            return;

        // The button state is updated at once, while the slot animates over the completion delay.
        isFullWidthPreviewVisible = !isFullWidthPreviewVisible;
        UpdateFullWidthPreviewButtonState();

        // Hiding lets the widget follow the collapsing slot, so the widget slides up as the
        // preview closes.
        if (!isFullWidthPreviewVisible)
        {
            AnimateFullWidthPreview(false, true);
            return;
        }

        // Contents are rebuilt before the animation starts, so the expanded height is already
        // known when the slot opens.
        var profile = ScriptMGR.Instance.profileMGR.CurrentProfile;
        if (activeSettingsWidget != null && profile != null)
            RefreshFullWidthPreview(activeSettingsWidget, profile);
        if (activeSettingsItem is MultiCardViewerWidgetInstance cardPreviewWidget)
            RefreshFullWidthCardPreview(cardPreviewWidget);
        AnimateFullWidthPreview(true, true);
    }

    /// <summary>
    /// The panel's column list is copied into the definition before applying, saving, querying
    /// again and laying out again, so the stored definition matches the edits.
    /// </summary>
    private void OnTableSettingsChanged(DataTableWidgetInstance widget)
    {
        // This assigns a reference rather than copying, so later edits to DisplayConfig also reach
        // the definition.
        widget.Settings.Definition.Columns = widget.DisplayConfig;
        widget.ApplySettings();
        ScriptMGR.Instance.workspaceMGR.SaveItemSettings(widget.ItemConfig, widget.Settings);
        RefreshTableWidget(widget);
        ApplyWorkspaceLayout();
    }

    /// <summary>
    /// The focused widget is restored at once, without animation, before deletion, so no focus
    /// state points at the deleted item.
    /// </summary>
    private void DeleteWidget(IWorkspaceLayoutItem widget)
    {
        RestoreFocusedWidgetImmediately();
        ScriptMGR.Instance.workspaceMGR.DeleteWidget(widget.ItemConfig.ItemId);
    }

    /// <summary>
    /// Deletion from the settings panel targets whichever widget's settings are open.
    /// </summary>
    private void DeleteActiveSettingsWidget()
    {
        if (activeSettingsItem == null)
            return;

        DeleteWidget(activeSettingsItem);
    }

    /// <summary>
    /// A workspace change rebuilds everything from the cached root, or waits as a pending refresh
    /// while inactive.
    /// </summary>
    private void OnWorkspaceChanged(WorkspaceConfig workspace)
    {
        if (!isHistoricalDataActive || currentRootElement == null)
        {
            refreshPending = true;
            return;
        }

        OnUIReloaded(panelRenderer, currentRootElement);
    }

    /// <summary>
    /// Restores focus without animation. It cancels preview callbacks, removes every target and
    /// transition handler, puts the widget back, and shows the grid again. Used before reloads and
    /// deletions.
    /// </summary>
    private void RestoreFocusedWidgetImmediately()
    {
        // Bumping the version stops any pending expand or collapse step from running against state
        // that is being torn down.
        fullWidthPreviewAnimationVersion++;
        moveFocusedWidgetWithFullWidthPreview = false;
        widgetSettingsPanel?.SetHighlightedColumn(null);
        if (focusedWidgetTarget != null)
        {
            focusedWidgetTarget.UnregisterCallback<GeometryChangedEvent>(OnFocusTargetGeometryChanged);
            focusedWidgetTarget.UnregisterCallback<GeometryChangedEvent>(
                OnFullWidthPreviewTargetGeometryChanged);
        }
        // The restore handler is removed first, so a late transition end cannot run
        // RestoreFocusedWidget a second time.
        if (focusedWidget != null)
            focusedWidget.UnregisterCallback<TransitionEndEvent>(OnWidgetRestoreTransitionEnded);

        // RestoreFocusedWidget returns immediately when nothing is focused, so the lines after it
        // also run when settings were never open.
        RestoreFocusedWidget();
        activeSettingsItem = null;
        activeSettingsWidget = null;

        if (focusLayer != null)
            focusLayer.style.display = DisplayStyle.None;
        if (workspaceItems != null)
            workspaceItems.style.visibility = Visibility.Visible;
        SetWorkspaceScrollbarVisibility(Visibility.Visible);
    }

    /// <summary>
    /// Builds both preview surfaces inside the frame: an info panel for tables and a card container
    /// for deck viewers. A missing slot or frame leaves the panel null, and RefreshFullWidthPreview
    /// then does nothing.
    /// </summary>
    private void InitializeFullWidthPreview()
    {
        // Reset first so the early returns below leave no panel from a previous tree.
        fullWidthPreviewPanel = null;

        if (fullWidthPreviewSlot == null)
        {
            Debug.LogError("HistoricalDataUI: Could not find 'full-width-preview-slot'.");
            return;
        }
        if (fullWidthPreviewConnector == null)
        {
            Debug.LogError("HistoricalDataUI: Could not find 'full-width-preview-connector'.");
        }
        else
        {
            fullWidthPreviewConnector.pickingMode = PickingMode.Ignore;
        }

        if (fullWidthPreviewFrame == null)
        {
            Debug.LogError("HistoricalDataUI: Could not find 'full-width-preview-frame'.");
            return;
        }

        // The frame is cleared so a reload does not stack a second pair of preview surfaces.
        fullWidthPreviewFrame.Clear();

        var panelRoot = infoPanelAsset.Instantiate();
        panelRoot.style.flexGrow = 1f;
        panelRoot.style.width = Length.Percent(100f);
        panelRoot.style.height = Length.Percent(100f);
        fullWidthPreviewFrame.Add(panelRoot);
        fullWidthTablePreview = panelRoot;

        // Hidden until ConfigureFullWidthPreviewForActiveWidget shows it for a deck viewer.
        fullWidthCardPreview = new VisualElement
        {
            name = "full-width-card-preview"
        };
        fullWidthCardPreview.style.display = DisplayStyle.None;
        fullWidthCardPreview.style.width = Length.Percent(100f);
        fullWidthCardPreview.style.height = Length.Percent(100f);
        fullWidthCardPreview.style.flexGrow = 1f;
        fullWidthCardPreview.style.alignItems = Align.Center;
        fullWidthCardPreview.style.overflow = Overflow.Hidden;
        fullWidthPreviewFrame.Add(fullWidthCardPreview);

        // Built from the same asset as the table widgets, so it can be measured and styled the
        // same way.
        fullWidthPreviewPanel = new InfoPanel(panelRoot);
        fullWidthPreviewPanel.ColumnHoverChanged += OnFullWidthPreviewColumnHoverChanged;
        // The preview's own settings button ignores clicks, since the preview is for display only.
        fullWidthPreviewPanel.SettingsButton.pickingMode = PickingMode.Ignore;

        // The vertical scrollbar is hidden because the preview shows at most one row. The
        // horizontal one appears only when the columns overflow.
        var previewScroll = panelRoot.Q<ScrollView>("content-scroll");
        if (previewScroll != null)
        {
            previewScroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            previewScroll.horizontalScrollerVisibility = ScrollerVisibility.Auto;
        }

        SetFullWidthPreviewVisualState(false, false);
        UpdateFullWidthPreviewButtonState();
    }

    /// <summary>
    /// Shows the preview surface that matches the active widget and hides the other one. For a deck
    /// viewer, it also sets the expanded height to the height of a four-row grid item.
    /// </summary>
    private void ConfigureFullWidthPreviewForActiveWidget()
    {
        var tablePreviewIsVisible = activeSettingsItem is DataTableWidgetInstance;
        var cardPreviewIsVisible = activeSettingsItem is MultiCardViewerWidgetInstance;
        if (fullWidthTablePreview != null)
            fullWidthTablePreview.style.display = tablePreviewIsVisible
                ? DisplayStyle.Flex : DisplayStyle.None;
        if (fullWidthCardPreview != null)
            fullWidthCardPreview.style.display = cardPreviewIsVisible
                ? DisplayStyle.Flex : DisplayStyle.None;

        // Tables get their height later, from RefreshFullWidthPreview, because it depends on their
        // header and row.
        if (cardPreviewIsVisible &&
            TryGetWorkspaceViewportSize(out _, out var viewportHeight))
        {
            // Example: with a 700 px viewport and 8 visible rows, each row would be (700 − 132) /
            // 8 = 71 px, and the four-row height 71 × 4 + 36 = 320 px.
            var cardRowHeight = (viewportHeight - GridGap * 11f) / WorkspaceGridLayoutEngine.VisibleRowCount;
            var cardWidgetHeight = cardRowHeight * 4f + GridGap * 3f;
            fullWidthPreviewExpandedHeight = Mathf.Max(0f, cardWidgetHeight);
        }
    }

    /// <summary>
    /// Sets the starting state of the preview when settings open. If it is switched on, it is laid
    /// out at full height but transparent. Otherwise it is hidden. Any running animation is
    /// cancelled.
    /// </summary>
    private void PrepareFullWidthPreviewForSettingsOpen()
    {
        if (fullWidthPreviewSlot == null)
            return;

        // Cancels any expand or collapse from the previous session before tracking is reset.
        fullWidthPreviewAnimationVersion++;
        SetFullWidthPreviewLayoutTracking(false, false);

        // Card info, card and card search widgets always start with the preview hidden, whatever
        // the flag says.
        var showImmediately = (activeSettingsWidget != null ||
                               activeSettingsItem is MultiCardViewerWidgetInstance) &&
                              isFullWidthPreviewVisible;
        fullWidthPreviewSlot.EnableInClassList("preview-layout-immediate", showImmediately);

        if (showImmediately)
            SetFullWidthPreviewVisualState(true, false);
        else
            SetFullWidthPreviewVisualState(false, false);
    }

    /// <summary>
    /// Animates the slot open or closed. The height and opacity changes are set now, or after one
    /// tick if the slot was hidden. A completion step runs after the delay. Both steps check the
    /// captured version, so a quick close after an open makes the open's steps do nothing.
    /// </summary>
    private void AnimateFullWidthPreview(bool visible, bool trackFocusedWidget)
    {
        if (fullWidthPreviewSlot == null)
            return;

        fullWidthPreviewSlot.RemoveFromClassList("preview-layout-immediate");
        // The captured value ties the scheduled steps below to this call. Any later call
        // increments the counter and makes them stale.
        var animationVersion = ++fullWidthPreviewAnimationVersion;
        SetFullWidthPreviewLayoutTracking(true, trackFocusedWidget);

        if (visible)
        {
            // A hidden slot is first shown at zero height and transparent, so the next tick has a
            // laid-out starting point to grow from.
            var wasHidden = fullWidthPreviewSlot.resolvedStyle.display == DisplayStyle.None;
            fullWidthPreviewSlot.style.display = DisplayStyle.Flex;
            if (wasHidden)
            {
                fullWidthPreviewSlot.style.height = 0f;
                fullWidthPreviewSlot.style.marginBottom = 0f;
                fullWidthPreviewSlot.style.opacity = 0f;
                SetFullWidthPreviewConnectorState(true, false);
                // The target values are set on the next scheduler update; in the same tick the
                // zero starting values would simply be overwritten.
                fullWidthPreviewSlot.schedule.Execute(() =>
                        SetFullWidthPreviewAnimationTarget(animationVersion, true))
                    .ExecuteLater(1);
            }
            else
            {
                SetFullWidthPreviewAnimationTarget(animationVersion, true);
            }
        }
        else
        {
            SetFullWidthPreviewAnimationTarget(animationVersion, false);
        }

        // The completion runs after the delay even for an open, and then keeps layout tracking on
        // while the preview stays visible.
        fullWidthPreviewSlot.schedule.Execute(() =>
            CompleteFullWidthPreviewAnimation(animationVersion, visible))
            .ExecuteLater(FullWidthPreviewAnimationCompletionDelay);
    }

    /// <summary>
    /// Applies the end values of an open or close animation, unless a newer animation has started
    /// or the slot is gone.
    /// </summary>
    private void SetFullWidthPreviewAnimationTarget(int animationVersion, bool visible)
    {
        if (animationVersion != fullWidthPreviewAnimationVersion || fullWidthPreviewSlot == null)
            return;

        fullWidthPreviewSlot.style.height = visible ? fullWidthPreviewExpandedHeight : 0f;
        fullWidthPreviewSlot.style.marginBottom = visible ? FullWidthPreviewGap : 0f;
        fullWidthPreviewSlot.style.opacity = visible ? 1f : 0f;
        SetFullWidthPreviewConnectorState(true, visible);
        UpdateFullWidthPreviewConnectorGeometry();
    }

    /// <summary>
    /// Finishes an animation if it is still current. A collapsed slot is removed from layout, and
    /// tracking stops unless the preview remains visible.
    /// </summary>
    private void CompleteFullWidthPreviewAnimation(int animationVersion, bool visible)
    {
        if (animationVersion != fullWidthPreviewAnimationVersion)
            return;

        // Tracking continues after an open, so the connector keeps following later layout changes.
        // The focused widget stops following.
        SetFullWidthPreviewLayoutTracking(visible, false);
        if (!visible && fullWidthPreviewSlot != null)
        {
            fullWidthPreviewSlot.style.display = DisplayStyle.None;
            SetFullWidthPreviewConnectorState(false, false);
        }
    }

    /// <summary>
    /// Turns the target's geometry tracking on or off, and whether the focused widget follows it.
    /// While following, the widget's animating class is removed. When following ends, the widget
    /// snaps to the final target and the class is added back.
    /// </summary>
    private void SetFullWidthPreviewLayoutTracking(bool trackLayout, bool trackFocusedWidget)
    {
        // The previous state is kept so the final snap happens only when following is actually
        // turned off.
        var previousTracking = moveFocusedWidgetWithFullWidthPreview;
        moveFocusedWidgetWithFullWidthPreview = trackLayout && trackFocusedWidget;

        if (focusedWidgetTarget != null)
        {
            // Unregistering first makes sure the callback is registered at most once, however
            // often tracking is turned on.
            focusedWidgetTarget.UnregisterCallback<GeometryChangedEvent>(
                OnFullWidthPreviewTargetGeometryChanged);
            if (trackLayout)
            {
                focusedWidgetTarget.RegisterCallback<GeometryChangedEvent>(
                    OnFullWidthPreviewTargetGeometryChanged);
            }
        }

        if (focusedWidget == null)
            return;

        // While following, the widget moves with every target geometry change without the
        // animating class.
        if (moveFocusedWidgetWithFullWidthPreview)
        {
            focusedWidget.RemoveFromClassList("focused-widget-animating");
            return;
        }

        // When following ends, the widget is moved to the target's final rectangle before the
        // animating class returns.
        if (previousTracking)
            MoveFocusedWidgetToCurrentTarget();
        focusedWidget.AddToClassList("focused-widget-animating");
    }

    /// <summary>
    /// Sets the slot's end state without animation. Visible but not opaque means laid out at full
    /// height with zero opacity, which lets a fade-in start from the correct size.
    /// </summary>
    private void SetFullWidthPreviewVisualState(bool visible, bool opaque)
    {
        if (fullWidthPreviewSlot == null)
            return;

        fullWidthPreviewSlot.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        fullWidthPreviewSlot.style.height = visible ? fullWidthPreviewExpandedHeight : 0f;
        fullWidthPreviewSlot.style.marginBottom = visible ? FullWidthPreviewGap : 0f;
        // Opacity needs both flags, so a visible but non-opaque slot takes up space while staying
        // invisible.
        fullWidthPreviewSlot.style.opacity = visible && opaque ? 1f : 0f;
        SetFullWidthPreviewConnectorState(visible, opaque);
        if (visible)
            UpdateFullWidthPreviewConnectorGeometry();
    }

    /// <summary>
    /// The connector mirrors the slot: it is displayed when visible and opaque only when both flags
    /// are true.
    /// </summary>
    private void SetFullWidthPreviewConnectorState(bool visible, bool opaque)
    {
        if (fullWidthPreviewConnector == null)
            return;

        fullWidthPreviewConnector.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        fullWidthPreviewConnector.style.opacity = visible && opaque ? 1f : 0f;
    }

    /// <summary>
    /// The tooltip and the preview-open class follow the flag, so the button reflects whether the
    /// preview is showing.
    /// </summary>
    private void UpdateFullWidthPreviewButtonState()
    {
        if (widgetSettingsPanel?.PreviewButton == null)
            return;

        widgetSettingsPanel.PreviewButton.tooltip = isFullWidthPreviewVisible
            ? "Hide Full-Width Preview"
            : "Show Full-Width Preview";
        widgetSettingsPanel.PreviewButton.EnableInClassList(
            "preview-open", isFullWidthPreviewVisible);
    }

    /// <summary>
    /// Fills the card preview with as many card-back images as fit in one row at the widget's card
    /// width. A vertical layout shows a single card. Existing images are reused, and extra ones are
    /// added or removed.
    /// </summary>
    private void RefreshFullWidthCardPreview(MultiCardViewerWidgetInstance widget)
    {
        if (widget == null || fullWidthCardPreview == null)
            return;

        // While settings are open the widget sits in the focus layer, so the placeholder's width
        // is the grid width to match.
        var previewWidth = widgetPlaceholder != null
            ? widgetPlaceholder.resolvedStyle.width
            : widget.WorkspaceItem.resolvedStyle.width;
        var cardWidth = widget.Settings.ItemWidth;
        // Nothing is drawn until both widths have resolved to positive values.
        if (previewWidth <= 0f || cardWidth <= 0f)
            return;

        var metrics = new DeckWidgetLayoutMetrics { CardWidth = cardWidth };
        // The surface is created again if it is missing or has been detached from the preview, for
        // example by a Clear.
        if (fullWidthCardPreviewSurface == null ||
            fullWidthCardPreviewSurface.parent != fullWidthCardPreview)
        {
            fullWidthCardPreview.Clear();
            fullWidthCardPreviewSurface = new VisualElement
            {
                name = "full-width-card-preview-surface"
            };
            fullWidthCardPreviewSurface.style.flexGrow = 0f;
            fullWidthCardPreviewSurface.style.flexShrink = 0f;
            fullWidthCardPreviewSurface.style.height = Length.Percent(100f);
            fullWidthCardPreviewSurface.style.backgroundColor = new StyleColor(new Color(1f, 1f, 1f, 0.06f));
            fullWidthCardPreviewSurface.style.alignItems = Align.FlexStart;
            fullWidthCardPreviewSurface.style.justifyContent = Justify.FlexStart;
            fullWidthCardPreviewSurface.style.overflow = Overflow.Hidden;
            fullWidthCardPreview.Add(fullWidthCardPreviewSurface);
        }

        VisualElement row;
        // The first child of the surface is always the single row of images.
        if (fullWidthCardPreviewSurface.childCount == 0)
        {
            row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.flexWrap = Wrap.NoWrap;
            row.style.alignItems = Align.FlexStart;
            row.style.flexShrink = 0f;
            fullWidthCardPreviewSurface.Add(row);
        }
        else
        {
            row = fullWidthCardPreviewSurface[0];
        }

        // The deck's vertical scrollbar width is subtracted, so the preview row matches the width
        // the deck's cards actually get.
        var scroll = widget.Root.Q<ScrollView>("deck-scroll");
        var verticalScrollerWidth = 0f;
        if (scroll?.verticalScroller != null &&
            scroll.verticalScroller.resolvedStyle.display != DisplayStyle.None)
        {
            verticalScrollerWidth = scroll.verticalScroller.resolvedStyle.width;
        }

        // For example, a 620 px preview with a 20 px scrollbar leaves 600 px, and with a 130 px
        // card stride that fits 4 cards.
        var availableWidth = Mathf.Max(0f, previewWidth - verticalScrollerWidth);
        fullWidthCardPreviewSurface.style.width = previewWidth;
        row.style.width = availableWidth;
        row.style.justifyContent = widget.Settings.Layout == MultiCardViewerLayout.Vertical
            ? Justify.Center
            : Justify.FlexStart;
        // At least one card is shown even when the width is smaller than a single card stride.
        var maximumItems = widget.Settings.Layout == MultiCardViewerLayout.Vertical
            ? 1
            : Mathf.Max(1, Mathf.FloorToInt(availableWidth / metrics.CardColumnStride));

        // The row is trimmed from the end and then padded, so it ends with exactly maximumItems
        // images.
        while (row.childCount > maximumItems)
            row.RemoveAt(row.childCount - 1);
        while (row.childCount < maximumItems)
        {
            var image = new Image
            {
                image = ScriptMGR.Instance.resourceMGR.cardBack,
                scaleMode = ScaleMode.ScaleToFit,
                pickingMode = PickingMode.Ignore
            };
            image.style.flexGrow = 0f;
            image.style.flexShrink = 0f;
            row.Add(image);
        }

        // Each card's minimum, maximum and actual width are all pinned to the card width, so flex
        // layout cannot stretch or squeeze the cards.
        foreach (var child in row.Children())
        {
            child.style.width = metrics.CardWidth;
            child.style.minWidth = metrics.CardWidth;
            child.style.maxWidth = metrics.CardWidth;
            child.style.height = metrics.CardHeight;
            child.style.marginLeft = metrics.CardHorizontalMargin;
            child.style.marginRight = metrics.CardHorizontalMargin;
        }
    }

    /// <summary>
    /// Shows the table in the preview with one sample row. Column widths are measured on the real
    /// table's panel but applied to the preview, so its columns match the full table. The expanded
    /// height is then set from the header, the row and the preview chrome.
    /// </summary>
    private void RefreshFullWidthPreview(DataTableWidgetInstance widget,
        PlayerIdentityScope currentProfile)
    {
        if (fullWidthPreviewPanel == null || widget == null || currentProfile == null)
            return;

        var definition = widget.Settings.Definition;
        var configs = GetOrderedColumns(widget);
        fullWidthPreviewPanel.SetTitle(widget.AutomaticTitle);
        fullWidthPreviewPanel.ApplyHeaderSettings(widget.Settings.Header);
        BuildTableHeaders(fullWidthPreviewPanel, definition, configs);
        fullWidthPreviewPanel.Content.Clear();

        // Without a cached row, for example after an empty query, the preview shows only headers.
        var hasRow = representativeRows.TryGetValue(widget, out var row);
        if (hasRow)
        {
            var element = ScriptMGR.Instance.dataTableRowProviderMGR.CreateElement(
                definition.RowType, row, currentProfile, configs);
            fullWidthPreviewPanel.AddRow(element);
        }

        // The same alignment rules as the real table are applied to the preview.
        ApplyColumnAlignments(fullWidthPreviewPanel, definition, configs);
        var layout = definition.Layout ??= new TableLayoutDefinition();
        var dataTableDefinitions = ScriptMGR.Instance.dataTableDefinitionMGR;
        var columnSpacing = dataTableDefinitions.ResolveTableSpacing(layout);
        var rowSpacing = dataTableDefinitions.ResolveTableRowSpacing(layout);
        // Measuring from widget.InfoPanel means the widths reflect every row of the real table,
        // not only the sample row.
        var dynamicRowWidth = ApplyDynamicColumnWidths(
            widget.InfoPanel,
            fullWidthPreviewPanel,
            definition,
            configs);
        var visibleColumnCount = configs.Count(config => config.Visible);
        var rowWidth = dynamicRowWidth + columnSpacing * Mathf.Max(0, visibleColumnCount - 1);

        fullWidthPreviewPanel.SetColumnSpacing(columnSpacing);
        fullWidthPreviewPanel.SetRowSpacing(rowSpacing);
        fullWidthPreviewPanel.SetRowWidth(rowWidth, columnSpacing);
        fullWidthPreviewPanel.SetColumnHeaderWidth(rowWidth, columnSpacing);
        fullWidthPreviewPanel.SetHeaderWidth(rowWidth, columnSpacing);

        // One row or none, to match what was added above. The height therefore fits the preview's
        // contents, not the real table's.
        var rowCount = hasRow ? 1 : 0;
        var tableListHeight = CalculateTableListHeight(
            rowCount, rowSpacing, fullWidthPreviewPanel.HeaderHeight);
        // Padding and border are counted on both sides: 12 × 2 + 2 × 2 = 28 px.
        var previewChromeHeight = FullWidthPreviewVerticalPadding * 2f + FullWidthPreviewBorderWidth * 2f;
        fullWidthPreviewExpandedHeight = tableListHeight + previewChromeHeight;

        // If the slot is already showing, it is resized in place. Otherwise the stored height is
        // picked up the next time the slot opens.
        if (isFullWidthPreviewVisible &&
            fullWidthPreviewSlot.resolvedStyle.display != DisplayStyle.None)
            fullWidthPreviewSlot.style.height = fullWidthPreviewExpandedHeight;
    }

    /// <summary>
    /// Moves the focused widget to the target's current rectangle. A deck viewer is shrunk to its
    /// preferred size and centered in that rectangle.
    /// </summary>
    private void MoveFocusedWidgetToCurrentTarget()
    {
        // Does nothing while closing, so it does not pull the widget away from its return
        // animation.
        if (isClosingWidgetSettings || focusedWidget == null || focusedWidgetTarget == null)
            return;

        var targetRectangle = focusedWidgetTarget.worldBound;
        var focusPosition = focusLayer.WorldToLocal(targetRectangle.position);
        var targetSize = targetRectangle.size;
        // For example, a 1000 × 400 target with a 600 × 300 preferred size places the widget 200
        // px in and 50 px down, at 600 × 300.
        if (activeSettingsItem is MultiCardViewerWidgetInstance cardWidget)
        {
            var preferredSize = cardWidget.MeasurePreferredSize(targetSize.x, targetSize.y);
            if (preferredSize.x > 0f && preferredSize.y > 0f)
            {
                focusPosition += (targetSize - preferredSize) * 0.5f;
                targetSize = preferredSize;
            }
        }

        focusedWidget.style.left = focusPosition.x;
        focusedWidget.style.top = focusPosition.y;
        focusedWidget.style.width = targetSize.x;
        focusedWidget.style.height = targetSize.y;
    }

    /// <summary>
    /// Draws the connector as a vertical bar from the bottom of the preview slot down to the top of
    /// the preview button, at the button's horizontal center, in focus-layer coordinates.
    /// </summary>
    private void UpdateFullWidthPreviewConnectorGeometry()
    {
        if (fullWidthPreviewConnector == null ||
            fullWidthPreviewSlot == null ||
            focusLayer == null ||
            widgetSettingsPanel?.PreviewButton == null)
        {
            return;
        }

        var slotRectangle = fullWidthPreviewSlot.worldBound;
        var buttonRectangle = widgetSettingsPanel.PreviewButton.worldBound;
        // If the button is not below the slot, the connector gets zero height instead of being
        // hidden.
        var connectorHeight = buttonRectangle.yMin - slotRectangle.yMax;
        if (connectorHeight <= 0f)
        {
            fullWidthPreviewConnector.style.height = 0f;
            return;
        }

        // The x value comes from the button's center and the y value from the slot's bottom edge,
        // so the bar drops straight down to the button.
        var worldTop = new Vector2(buttonRectangle.center.x, slotRectangle.yMax);
        var localTop = focusLayer.WorldToLocal(worldTop);
        // Shifted left by half the border width so that the bar is centered on the button.
        fullWidthPreviewConnector.style.left = localTop.x - FullWidthPreviewBorderWidth * 0.5f;
        fullWidthPreviewConnector.style.top = localTop.y;
        fullWidthPreviewConnector.style.height = connectorHeight;
    }

    /// <summary>
    /// Adds up each visible column's resolved minimum width, the gaps between columns and the
    /// padding on both sides, and never returns less than 240. For example, minimums of 30, 40 and
    /// 50 with 8 px spacing and padding give 120 + 16 + 16 = 152, which is raised to 240.
    /// </summary>
    private float CalculateMinimumTableWidth(DataTableWidgetInstance widget,
        float columnSpacing, float horizontalPadding)
    {
        var definition = widget.Settings.Definition;
        var layout = definition.Layout ??= new TableLayoutDefinition();
        // The result flag is ignored here too. With the viewport unknown, the bounds passed on are
        // 26 and 0.
        TryGetAbsoluteColumnWidthBounds(layout,
            out var minimumColumnWidth,
            out var maximumColumnWidth);

        var minimumColumnsWidth = 0f;
        var visibleColumnCount = 0;
        foreach (var config in GetOrderedColumns(widget))
        {
            if (!config.Visible)
                continue;

            var field = ScriptMGR.Instance.dataTableDefinitionMGR.GetField(
                definition.RowType,
                config.FieldId);
            var resolved = ScriptMGR.Instance.infoDisplayDefinitions.Resolve(
                config.DisplayType,
                field?.WidthOverride,
                config.WidthOverride,
                minimumColumnWidth,
                maximumColumnWidth);
            minimumColumnsWidth += resolved.MinWidth;
            visibleColumnCount++;
        }

        // Gaps are counted only between visible columns, so a single column adds no gap.
        var totalColumnGap = columnSpacing * Mathf.Max(0, visibleColumnCount - 1);
        var minimumRowWidth = minimumColumnsWidth + totalColumnGap + horizontalPadding * 2f;
        return Mathf.Max(240f, minimumRowWidth);
    }

    /// <summary>
    /// Shows or hides both scrollbars of the workspace scroll view, skipping any that is missing.
    /// </summary>
    private void SetWorkspaceScrollbarVisibility(Visibility visibility)
    {
        if (workspaceScroll?.verticalScroller != null)
            workspaceScroll.verticalScroller.style.visibility = visibility;
        if (workspaceScroll?.horizontalScroller != null)
            workspaceScroll.horizontalScroller.style.visibility = visibility;
    }

    /// <summary>
    /// The usable viewport is the scroll view's size minus the scrollbar thickness. It returns
    /// false before layout has resolved, when a missing scroll view gives zero or a pending layout
    /// gives NaN.
    /// </summary>
    private bool TryGetWorkspaceViewportSize(out float width, out float height)
    {
        var scrollWidth = workspaceScroll?.resolvedStyle.width ?? 0f;
        var scrollHeight = workspaceScroll?.resolvedStyle.height ?? 0f;
        var verticalScrollerWidth = workspaceScroll?.verticalScroller?.resolvedStyle.width ?? 0f;
        var horizontalScrollerHeight = workspaceScroll?.horizontalScroller?.resolvedStyle.height ?? 0f;
        width = scrollWidth - verticalScrollerWidth;
        height = scrollHeight - horizontalScrollerHeight;
        // Every layout computation relies on this check, so a false result makes them skip their
        // work rather than use a bad size.
        return width > 0f &&
               height > 0f &&
               !float.IsNaN(width) &&
               !float.IsNaN(height) &&
               !float.IsInfinity(width) &&
               !float.IsInfinity(height);
    }

    /// <summary>
    /// The minimum is always 26. The maximum is the viewport width minus table spacing on both
    /// sides, but never below the minimum. For example, 1200 px with 10 px spacing gives 1180.
    /// </summary>
    private bool TryGetAbsoluteColumnWidthBounds(
        TableLayoutDefinition layout,
        out float minimumWidth,
        out float maximumWidth)
    {
        minimumWidth = AbsoluteMinimumColumnWidth;
        maximumWidth = 0f;

        // The maximum stays at 0 when this returns false, and callers that ignore the flag pass
        // that 0 on.
        if (!TryGetWorkspaceViewportSize(out var availableWidth, out _))
            return false;

        var columnSpacing =
            ScriptMGR.Instance.dataTableDefinitionMGR.ResolveTableSpacing(layout);
        // Spacing is removed on both sides because the table rows are padded by the spacing on the
        // left and on the right.
        maximumWidth = Mathf.Max(
            minimumWidth,
            availableWidth - columnSpacing * 2f);
        return true;
    }

    /// <summary>
    /// Aligns a table widget's own panel. The three-argument overload also serves the preview.
    /// </summary>
    private void ApplyColumnAlignments(DataTableWidgetInstance widget,
        List<FieldDisplayConfig> configs)
    {
        ApplyColumnAlignments(widget.InfoPanel, widget.Settings.Definition, configs);
    }

    /// <summary>
    /// Header alignment is set once for the whole table. Data alignment is set per visible column,
    /// from the display type, then the field's override, then the column config's override.
    /// </summary>
    private void ApplyColumnAlignments(
        InfoPanel panel,
        TableDefinition definition,
        List<FieldDisplayConfig> configs)
    {
        var dataTableDefinitions = ScriptMGR.Instance.dataTableDefinitionMGR;
        var headerAlignment = dataTableDefinitions.ResolveTableColumnHeaderAlignment(
            definition.Layout);
        panel.SetColumnHeaderAlignment(headerAlignment);

        foreach (var config in configs)
        {
            if (!config.Visible)
                continue;

            var field = dataTableDefinitions.GetField(definition.RowType, config.FieldId);
            var dataAlignment = ScriptMGR.Instance.infoDisplayDefinitions.ResolveAlignment(
                config.DisplayType,
                field?.AlignmentOverride,
                config.AlignmentOverride);
            panel.SetColumnDataAlignment(config.FieldId, dataAlignment);
        }
    }

    /// <summary>
    /// Logs the rendered widths of sample strings, each raw and with the 12 px padding added, then
    /// logs the date and time widths.
    /// </summary>
    private void LogColumnWidthDiagnostics(InfoPanel panel)
    {
        var absoluteMinimum = panel.MeasureValueTextWidth("W");
        // The padding is added only in the log, to show a buffered width. It changes no layout.
        const float normalCellPadding = 12f;
        var shortNumberMinimum = panel.MeasureValueTextWidth("8");
        var shortNumberPreferred = panel.MeasureValueTextWidth("88");
        var gameHeader = panel.MeasureHeaderTextWidth("Game");
        var resultMinimum = panel.MeasureValueTextWidth("Loss");
        Debug.Log(
            "Table width diagnostics — " +
            $"Absolute minimum 'W': {absoluteMinimum:F1}px raw, " +
            $"{absoluteMinimum + normalCellPadding:F1}px buffered; " +
            $"ShortNumber minimum '8': {shortNumberMinimum:F1}px raw, " +
            $"{shortNumberMinimum + normalCellPadding:F1}px buffered; " +
            $"ShortNumber preferred '88': {shortNumberPreferred:F1}px raw, " +
            $"{shortNumberPreferred + normalCellPadding:F1}px buffered; " +
            $"Game preferred 'Game': {gameHeader:F1}px raw, " +
            $"{gameHeader + normalCellPadding:F1}px buffered; " +
            $"Result minimum 'Loss': {resultMinimum:F1}px raw, " +
            $"{resultMinimum + normalCellPadding:F1}px buffered.");

        LogDateTimeWidthDiagnostics(panel);
    }

    /// <summary>
    /// Finds the widest short date and the widest short time in the current culture. It formats
    /// every day of each month of a fixed year and every minute of a day, measuring each string.
    /// Only a strictly wider result replaces the current widest.
    /// </summary>
    private void LogDateTimeWidthDiagnostics(InfoPanel panel)
    {
        var widestDate = "";
        var widestDateWidth = 0f;
        for (var month = 1; month <= 12; month++)
        {
            var daysInMonth = DateTime.DaysInMonth(8888, month);
            for (var day = 1; day <= daysInMonth; day++)
            {
                var formatted = new DateTime(8888, month, day).ToString("d");
                var width = panel.MeasureValueTextWidth(formatted);
                if (width <= widestDateWidth)
                    continue;

                widestDate = formatted;
                widestDateWidth = width;
            }
        }

        // The time scan covers all 1440 minutes, so both 12-hour and 24-hour formats reach their
        // widest form.
        var widestTime = "";
        var widestTimeWidth = 0f;
        for (var hour = 0; hour < 24; hour++)
        {
            for (var minute = 0; minute < 60; minute++)
            {
                var formatted = new DateTime(8888, 1, 1, hour, minute, 0).ToString("t");
                var width = panel.MeasureValueTextWidth(formatted);
                if (width <= widestTimeWidth)
                    continue;

                widestTime = formatted;
                widestTimeWidth = width;
            }
        }

        // The same padding as in LogColumnWidthDiagnostics, added only in the logged values.
        const float normalCellPadding = 12f;
        var dateHeader = panel.MeasureHeaderTextWidth("Date");
        var startTimeHeader = panel.MeasureHeaderTextWidth("Start Time");
        var endTimeHeader = panel.MeasureHeaderTextWidth("End Time");
        Debug.Log(
            "Date/time width diagnostics — " +
            $"Culture: {CultureInfo.CurrentCulture.Name}; " +
            $"Widest date: {widestDateWidth:F1}px ('{widestDate}'), " +
            $"buffered: {widestDateWidth + normalCellPadding:F1}px; " +
            $"Widest time: {widestTimeWidth:F1}px ('{widestTime}'), " +
            $"buffered: {widestTimeWidth + normalCellPadding:F1}px; " +
            $"Date header: {dateHeader:F1}px raw, " +
            $"{dateHeader + normalCellPadding:F1}px buffered; " +
            $"Start Time header: {startTimeHeader:F1}px raw, " +
            $"{startTimeHeader + normalCellPadding:F1}px buffered; " +
            $"End Time header: {endTimeHeader:F1}px raw, " +
            $"{endTimeHeader + normalCellPadding:F1}px buffered.");
    }

    /// <summary>
    /// Logs the height of the first rendered row once, on the next scheduler update. The has-logged
    /// flag is set only after a usable height is read, so an empty or unresolved table leaves the
    /// diagnostic for a later refresh.
    /// </summary>
    private void ScheduleTableRowHeightDiagnostic(DataTableWidgetInstance widget)
    {
        if (!logTableRowHeightDiagnostic || hasLoggedTableRowHeightDiagnostic)
            return;

        widget.InfoPanel.Root.schedule.Execute(() =>
        {
            var content = widget.InfoPanel.Content;
            // An empty table returns without setting the flag, so the next refresh tries again.
            if (content == null || content.childCount == 0)
                return;

            var firstRow = content[0];
            var rowHeight = firstRow.resolvedStyle.height;
            var rowMarginBottom = firstRow.resolvedStyle.marginBottom;
            if (rowHeight <= 0f || float.IsNaN(rowHeight) || float.IsInfinity(rowHeight))
                return;

            // The flag is set only after the checks pass, so a failed read does not use up the
            // single log.
            hasLoggedTableRowHeightDiagnostic = true;
            Debug.Log(
                $"Table row height diagnostic — RowHeight={rowHeight:F1}px, " +
                $"RowMarginBottom={rowMarginBottom:F1}px, " +
                $"RecordLimit={widget.Settings.Definition.RecordLimit}, " +
                $"RenderedRows={content.childCount}.");
        }).ExecuteLater(1);
    }

    /// <summary>
    /// Only stores the card. Activate and each reload apply it once a card search widget exists.
    /// </summary>
    public void QueueCardSearchSelection(CardVersion cardVersion)
    {
        pendingCardSearchSelection = cardVersion;
    }

    /// <summary>
    /// Sends the pending card to the first card search widget. The pending value is cleared on the
    /// next scheduler update only if it is unchanged, the same widget is still first, and the
    /// widget reports the card as selected. Otherwise it stays pending for the next attempt.
    /// </summary>
    private void TryApplyPendingCardSearchSelection()
    {
        if (pendingCardSearchSelection == null || cardSearchWidgets.Count == 0)
            return;

        var cardVersion = pendingCardSearchSelection;
        // Only the first card search widget receives the selection, even when the workspace has
        // several.
        var widget = cardSearchWidgets[0];
        widget.SelectCard(cardVersion);

        // The check waits one tick so the widget's own selection handling has run before it is
        // read back.
        widget.Root.schedule.Execute(() =>
        {
            if (pendingCardSearchSelection != cardVersion)
                return;
            if (cardSearchWidgets.Count == 0 || cardSearchWidgets[0] != widget)
                return;
            if (widget.SelectedCardVersion != cardVersion)
                return;

            pendingCardSearchSelection = null;
        }).ExecuteLater(1);
    }

    /// <summary>
    /// Republishes routed card selections. A non-null card from any source takes over as the
    /// current selection. A null card clears it only when it comes from the current owner. A repeat
    /// from the owner is dropped. Ignored while inactive.
    /// </summary>
    private void OnCardSelectionRouted(ICardSelectionSource source, CardVersion cardVersion)
    {
        if (!isHistoricalDataActive)
            return;
        // Example: if source A selected a card and source B sends null, nothing happens. If A
        // sends null, the selection is cleared and the owner reset.
        if (cardVersion == null && source != activeCardSelectionSource)
            return;
        // Repeats are dropped only when both the source and the card match, so a different source
        // sending the same card still takes over.
        if (source == activeCardSelectionSource &&
            cardVersion == CurrentWorkspaceCardSelection)
        {
            return;
        }

        // Ownership is dropped when the selection is cleared, so any later null, from any source,
        // is ignored.
        activeCardSelectionSource = cardVersion != null ? source : null;
        CurrentWorkspaceCardSelection = cardVersion;
        WorkspaceCardSelectionChanged?.Invoke(cardVersion);
    }

    private void ClearWorkspaceCardSelection()
    {
        if (activeCardSelectionSource == null &&
            CurrentWorkspaceCardSelection == null)
        {
            return;
        }

        activeCardSelectionSource = null;
        CurrentWorkspaceCardSelection = null;
        WorkspaceCardSelectionChanged?.Invoke(null);
    }

    /// <summary>
    /// Height of a table list: header plus 32 px of scroll padding plus, for each row, the default
    /// row height and the row spacing. For example, 3 rows with 4 px spacing and a 30 px header
    /// give 30 + 32 + 3 × DefaultTableRowHeight + 12.
    /// </summary>
    private float CalculateTableListHeight(int rowCount, float rowSpacing, float headerHeight)
    {
        // A negative count is treated as zero rows, which leaves the header and padding.
        rowCount = Mathf.Max(0, rowCount);

        // A header height that is unusable, as before layout has measured it, falls back to the
        // default header height.
        if (headerHeight <= 0f || float.IsNaN(headerHeight) || float.IsInfinity(headerHeight))
            headerHeight = DataTableDefinitionMGR.DefaultTableHeaderHeight;

        const float scrollContentPadding = 32f;
        const float rowHeight = DataTableDefinitionMGR.DefaultTableRowHeight;
        // Rows are counted at the fixed default height rather than measured, so rows taller than
        // that make the list scroll.
        var rowHeights = rowCount > 0 ? rowCount * rowHeight : 0f;
        var spacingHeights = rowCount > 0 ? rowCount * rowSpacing : 0f;

        // Spacing is added after every row, the last one included.
        return headerHeight + scrollContentPadding + rowHeights + spacingHeights;
    }
}
