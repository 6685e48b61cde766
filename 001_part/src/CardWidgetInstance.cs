/*
 * Presents one card in a Card Viewer workspace item. What CardDisplay shows is chosen from three
 * layers: a selected interaction, a hover preview, and a base version set by a coordinator. Every
 * change to these layers goes through RefreshDisplayedCard, which binds the highest non-null layer
 * or clears the display. CardDisplay's DisplayChanged event then updates the header title and
 * width. A selection blocks previews, and clicking the displayed card clears both temporary
 * layers. Clearing a source removes only the temporary layers that source set. Dispose unhooks the
 * events and disposes the header and display, after which the selection methods do nothing.
 */
using System;
using UnityEngine.UIElements;

#region CardWidgetInstance Class

/// <summary>
/// Runtime Card Viewer item. Each instance owns its head and card-display
/// view presentation.
/// </summary>
public class CardWidgetInstance
    : IWorkspaceLayoutItem,
      ICardInteractionReceiver,
      ICardSelectionReceiver,
      IWorkspaceSourceFilterReceiver,
      IDisposable
{
    private readonly WidgetHeader widgetHeader;

    private bool disposed;
    /// <summary>
    /// The two temporary layers. A selection outranks a preview, and both outrank the base
    /// selection.
    /// </summary>
    private CardInteraction previewInteraction;
    private CardInteraction selectedInteraction;
    private string currentTitle;
    /// <summary>
    /// The base layer, kept so that dismissing the temporary layers falls back to it instead of to
    /// an empty display.
    /// </summary>
    private IWorkspaceSource baseSelectionSource;
    private CardVersion baseCardVersion;

    /// <summary>
    /// While a selection exists, PreviewCard is ignored.
    /// </summary>
    public bool IsSelectionLocked => selectedInteraction != null;

    public CardWidgetInstance(WorkspaceItemConfig itemConfig,
                              WorkspaceItem workspaceItem,
                              CardDisplay cardDisplay,
                              VisualElement root, CardWorkspaceSettings settings)
    {
        ItemConfig = itemConfig ?? throw new ArgumentNullException(nameof(itemConfig));
        WorkspaceItem = workspaceItem ?? throw new ArgumentNullException(nameof(workspaceItem));
        CardDisplay = cardDisplay ?? throw new ArgumentNullException(nameof(cardDisplay));
        Settings = settings ?? throw new ArgumentNullException(nameof(settings));

        if (root == null)
            throw new ArgumentNullException(nameof(root));

        // The root may be the card-widget element itself or a container that holds one.
        Root = root.name == "card-widget"
            ? root
            : root.Q<VisualElement>("card-widget");

        if (Root == null)
            throw new ArgumentException("The template must contain a card-widget element.", nameof(root));

        widgetHeader = new WidgetHeader(Root);
        widgetHeader.SetSettingsTooltip("Card Viewer Settings");

        VisualElement body = Root.Q<VisualElement>("card-body");
        if (body == null)
            throw new ArgumentException("CardWidget.uxml is missing card-body.", nameof(root));

        // Images and native labels can otherwise win hit testing over the body.
        // An empty mouse-receiving wall keeps all card interaction owned by this item.
        VisualElement interactionBlocker = new VisualElement
        {
            name = "card-interaction-blocker",
            pickingMode = PickingMode.Position
        };
        // Stretches across the whole body. BringToFront after Add keeps it above the image and
        // labels.
        interactionBlocker.style.position = Position.Absolute;
        interactionBlocker.style.left = 0;
        interactionBlocker.style.right = 0;
        interactionBlocker.style.top = 0;
        interactionBlocker.style.bottom = 0;
        body.Add(interactionBlocker);
        interactionBlocker.BringToFront();

        // The handler is called once by hand so that the title and header width are set before any
        // display change.
        CardDisplay.DisplayChanged += OnDisplayChanged;
        CardDisplay.Clicked += OnCardDisplayClicked;
        OnDisplayChanged(CardDisplay);
        ApplySettings();
    }

    public WorkspaceItemConfig ItemConfig { get; }

    public WorkspaceItem WorkspaceItem { get; }

    public CardDisplay CardDisplay { get; }

    public VisualElement Root { get; }

    public CardWorkspaceSettings Settings { get; }

    public Button SettingsButton => widgetHeader.SettingsButton;

    public Action SettingsButtonClicked { get; set; }

    public string AutomaticTitle => currentTitle;
    public bool IsWorkspaceSourceEnabled(IWorkspaceSource source)
    {
        if (source == null)
            return false;

        // Re-creates the section when deserialized settings hold null.
        Settings.WorkspaceSources ??= new WorkspaceSourceSettings();
        return Settings.WorkspaceSources.IsEnabled(source.SourceId);
    }

    public WorkspaceItemSizeRequest SizeRequest { get; } = new();


    public void Dispose()
    {
        if (disposed)
            return;

        baseSelectionSource = null;
        baseCardVersion = null;
        disposed = true;
        previewInteraction = null;
        selectedInteraction = null;
        CardDisplay.DisplayChanged -= OnDisplayChanged;
        CardDisplay.Clicked -= OnCardDisplayClicked;
        widgetHeader.Dispose();

        // Removes the handler stored in SettingsButtonClicked from the button, then forgets it.
        if (SettingsButtonClicked != null)
        {
            SettingsButton.clicked -= SettingsButtonClicked;
            SettingsButtonClicked = null;
        }

        // This instance disposes the CardDisplay it was given, so the display must not be reused
        // afterward.
        CardDisplay.Dispose();
    }

    public void PreviewCard(CardInteraction interaction)
    {
        if (disposed || interaction == null || IsSelectionLocked)
            return;

        previewInteraction = interaction;
        RefreshDisplayedCard();
    }

    public void EndPreview(CardInteraction interaction)
    {
        // Only the interaction that started the preview can end it. An end arriving late from an
        // earlier hover cannot clear a newer preview.
        if (disposed || interaction == null || !ReferenceEquals(previewInteraction, interaction))
            return;

        previewInteraction = null;
        RefreshDisplayedCard();
    }

    public void SelectCard(CardInteraction interaction)
    {
        if (disposed || interaction == null)
            return;

        // A new selection also drops any preview, so clearing the selection later falls back to
        // the base layer.
        selectedInteraction = interaction;
        previewInteraction = null;
        RefreshDisplayedCard();
    }

    public void ClearSelection()
    {
        if (disposed)
            return;

        selectedInteraction = null;
        previewInteraction = null;
        RefreshDisplayedCard();
    }
    private void DisplayInteraction(CardInteraction interaction)
    {
        // A bound card instance wins over a bare version. With neither, the display is cleared.
        if (interaction.Card != null)
            CardDisplay.BindCard(interaction.Card, interaction.FaceIndex);
        else if (interaction.CardVersion != null)
            CardDisplay.BindVersion(interaction.CardVersion, interaction.FaceIndex);
        else
            CardDisplay.Clear();
    }

    /// <summary>
    /// A workspace widget is not a persistent work-area selection. A click on
    /// its displayed image therefore dismisses the temporary Card Viewer
    /// selection and returns to the receiver state behind it.
    ///
    /// This intentionally differs from an actual workspace receiver, which owns
    /// its selection until another receiver is selected.
    /// </summary>
    private void OnCardDisplayClicked(CardDisplay display)
    {
        ClearSelection();
    }

    public void ApplySettings()
    {
        Settings.Header ??= new WidgetHeaderSettings();
        widgetHeader.ApplySettings(Settings.Header);
    }

    private void OnDisplayChanged(CardDisplay display)
    {
        string selectedTitle = selectedInteraction?.DisplayTitle;
        // The title is taken from the selection, then the preview, then the bound card's name, and
        // falls back to "Card Viewer" when all are blank.
        string displayedTitle = selectedTitle ?? previewInteraction?.DisplayTitle ?? display.CardSource?.CardName;
        string title = string.IsNullOrWhiteSpace(displayedTitle) ? "Card Viewer" : displayedTitle;

        // The header is touched only when the title actually changes.
        if (currentTitle != title)
        {
            currentTitle = title;
            widgetHeader.SetTitle(title);
        }

        float imageWidth = display.DisplayedImageSize.x;
        // The header matches the shown image's width, or full width while no width has been
        // measured (0).
        widgetHeader.Root.style.width = imageWidth > 0
            ? new StyleLength(imageWidth)
            : new StyleLength(Length.Percent(100));
    }

    /// <summary>
    /// Removes temporary selections attributable to the supplied source.
    /// Existing base selections remain untouched.
    /// </summary>
    public void ClearCardInteractionSource(IWorkspaceSource source)
    {
        if (disposed || source == null)
            return;

        // Sources are compared by SourceId, so distinct source objects with the same ID count as
        // the same source.
        bool clearedPreview = previewInteraction != null &&
            string.Equals(
                previewInteraction.Source.SourceId,
                source.SourceId,
                StringComparison.Ordinal);

        bool clearedSelection = selectedInteraction != null &&
            string.Equals(
                selectedInteraction.Source.SourceId,
                source.SourceId,
                StringComparison.Ordinal);

        // Nothing refreshes when neither layer came from this source.
        if (!clearedPreview && !clearedSelection)
            return;

        if (clearedPreview)
            previewInteraction = null;

        if (clearedSelection)
            selectedInteraction = null;

        RefreshDisplayedCard();
    }

    /// <summary>
    /// Remembers the non-temporary selection owned by a coordinator. Click
    /// isolation may still override its visible version, but dismissing that
    /// temporary selection returns to this base rather than losing content.
    /// </summary>
    public void SetCardSelection(IWorkspaceSource source, CardVersion cardVersion)
    {
        if (disposed)
            return;

        if (source == null)
            throw new ArgumentNullException(nameof(source));

        // A null version clears the base only when the same source set it; a clear from any other
        // source is ignored.
        if (cardVersion == null)
        {
            if (baseSelectionSource == null ||
                !string.Equals(
                    baseSelectionSource.SourceId,
                    source.SourceId,
                    StringComparison.Ordinal))
            {
                return;
            }

            baseSelectionSource = null;
            baseCardVersion = null;
            RefreshDisplayedCard();
            return;
        }

        // A new base discards both temporary layers, so the new base is shown at once.
        baseSelectionSource = source;
        baseCardVersion = cardVersion;
        selectedInteraction = null;
        previewInteraction = null;
        RefreshDisplayedCard();
    }

    private void RefreshDisplayedCard()
    {
        if (selectedInteraction != null)
        {
            DisplayInteraction(selectedInteraction);
            return;
        }

        if (previewInteraction != null)
        {
            DisplayInteraction(previewInteraction);
            return;
        }

        if (baseCardVersion != null)
        {
            CardDisplay.BindVersion(baseCardVersion, null);
            return;
        }

        CardDisplay.Clear();
    }

}

#endregion
