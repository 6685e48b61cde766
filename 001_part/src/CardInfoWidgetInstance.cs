/*
 * Runs one card-info widget in a workspace. It finds its template elements, tracks which card to
 * show, and redraws the panel through CardInfoContentRenderer. The shown card is picked by
 * priority: a locked selection first, then a hover preview, then a base card set by another
 * workspace source. RefreshDisplayedCard recomputes this after every change. BindVersion loads
 * card data from the catalog manager and resets the face to 0. FlipFace and tag clicks make a new
 * selection and raise CardClicked. A revision counter drops stale thumbnail callbacks, and once
 * the widget is disposed every public entry point returns early.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

public class CardInfoWidgetInstance : IWorkspaceLayoutItem, ICardInteractionSource, IWorkspaceSource,
    ICardInteractionReceiver, ICardSelectionReceiver, IWorkspaceSourceFilterReceiver, IDisposable
{
    private readonly CardCatalogMGR cardCatalogMGR;
    private readonly CardSourceMGR cardSourceMGR;
    private readonly WidgetHeader widgetHeader;
    private readonly VisualElement faceControls;
    private readonly VisualElement items;
    private readonly Label emptyLabel;
    private readonly Label faceName;
    private readonly Label facePosition;
    private readonly Button flipButton;
    private readonly Image nextFaceThumbnail;
    private readonly Texture2D thumbnailFallbackImage;
    /// <summary>
    /// Bumped each time the next-face thumbnail is reset or requested again. A pending image
    /// callback that captured an older value is ignored.
    /// </summary>
    private int thumbnailRevision;
    private readonly ScrollView scroll;
    private bool disposed;
    private string currentTitle;
    private readonly CardInfoContentRenderer renderer = new CardInfoContentRenderer();
    private CardInfoData currentInfo;
    private int faceIndex;
    /// <summary>
    /// The base card and its source are set through SetCardSelection. They are the lowest-priority
    /// choice and are shown only when there is no selection or preview.
    /// </summary>
    private IWorkspaceSource baseSelectionSource;
    private CardVersion baseCardVersion;
    /// <summary>
    /// previewInteraction follows hover. selectedInteraction comes from clicks, flips and tag
    /// picks, and while it is set, PreviewCard is ignored.
    /// </summary>
    private CardInteraction previewInteraction;
    private CardInteraction selectedInteraction;

    public WorkspaceItemSizeRequest SizeRequest { get; } = new WorkspaceItemSizeRequest();
    public bool IsSelectionLocked => selectedInteraction != null;

    public string AutomaticTitle => currentTitle;

    public WorkspaceItemConfig ItemConfig { get; }
    public WorkspaceItem WorkspaceItem { get; }
    public VisualElement Root { get; }
    public CardInfoWorkspaceSettings Settings { get; }
    public CardVersion CurrentCardVersion { get; private set; }
    public int CurrentFaceIndex => faceIndex;
    public Button SettingsButton => widgetHeader.SettingsButton;
    public Action SettingsButtonClicked { get; set; }

    public string SourceId => ItemConfig.ItemId;
    public string SourceName => "Card Info";
    public event Action<CardInteraction> CardHoverEntered;
    public event Action<CardInteraction> CardHoverExited;
    public event Action<CardInteraction> CardClicked;

    public bool IsWorkspaceSourceEnabled(IWorkspaceSource source)
    {
        if (source == null)
        {
            return false;
        }

        // A null sources block is replaced before the lookup so IsEnabled always has an object to
        // query.
        Settings.WorkspaceSources ??= new WorkspaceSourceSettings();
        return Settings.WorkspaceSources.IsEnabled(source.SourceId);
    }

    public CardInfoWidgetInstance(
        WorkspaceItemConfig itemConfig,
        WorkspaceItem workspaceItem,
        VisualElement root,
        CardInfoWorkspaceSettings settings,
        CardCatalogMGR cardCatalogMGR,
        CardSourceMGR cardSourceMGR,
        Texture2D thumbnailFallbackImage)
    {
        ItemConfig = itemConfig ?? throw new ArgumentNullException(nameof(itemConfig));
        WorkspaceItem = workspaceItem ?? throw new ArgumentNullException(nameof(workspaceItem));
        Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        this.cardCatalogMGR = cardCatalogMGR ?? throw new ArgumentNullException(nameof(cardCatalogMGR));
        this.cardSourceMGR = cardSourceMGR ?? throw new ArgumentNullException(nameof(cardSourceMGR));
        this.thumbnailFallbackImage = thumbnailFallbackImage;
        if (root == null)
        {
            throw new ArgumentNullException(nameof(root));
        }

        // Accepts either the widget element itself or an ancestor that contains an element named
        // "card-info-widget".
        Root = root.name == "card-info-widget" ? root : root.Q<VisualElement>("card-info-widget");
        if (Root == null)
        {
            throw new ArgumentException("The template must contain a card-info-widget element.", nameof(root));
        }

        faceControls = Root.Q<VisualElement>("card-info-face-controls");
        faceName = Root.Q<Label>("card-info-face-name");
        facePosition = Root.Q<Label>("card-info-face-position");
        flipButton = Root.Q<Button>("card-info-flip-button");
        scroll = Root.Q<ScrollView>("card-info-scroll");
        emptyLabel = Root.Q<Label>("card-info-empty");
        items = Root.Q<VisualElement>("card-info-items");
        nextFaceThumbnail = Root.Q<Image>("card-info-next-face-thumbnail");
        // All eight named elements are required, and missing any one of them throws.
        if (faceControls == null
            || faceName == null
            || facePosition == null
            || flipButton == null
            || scroll == null
            || emptyLabel == null
            || items == null
            || nextFaceThumbnail == null)
        {
            throw new ArgumentException("CardInfoWidget.uxml is missing one or more required elements.", nameof(root));
        }
        nextFaceThumbnail.scaleMode = ScaleMode.ScaleAndCrop;
        // The fallback image shows until a face image is requested and returned.
        nextFaceThumbnail.image = thumbnailFallbackImage;

        widgetHeader = new WidgetHeader(Root);
        widgetHeader.SetSettingsTooltip("Card Info Settings");

        flipButton.clicked += FlipFace;
        // Settings are normalised before the first ApplySettings. That call also does the first
        // render, which shows the empty state because no card is bound yet.
        Settings.Normalize();
        ApplySettings();
    }

    public void PreviewCard(CardInteraction interaction)
    {
        if (disposed || interaction == null || IsSelectionLocked)
        {
            return;
        }

        previewInteraction = interaction;
        RefreshDisplayedCard();
    }

    /// <summary>
    /// Only the same interaction instance that started the preview can end it. A late hover exit
    /// from an earlier card cannot clear a newer preview.
    /// </summary>
    public void EndPreview(CardInteraction interaction)
    {
        if (disposed || interaction == null || previewInteraction != interaction)
        {
            return;
        }

        previewInteraction = null;
        RefreshDisplayedCard();
    }

    public void SelectCard(CardInteraction interaction)
    {
        if (disposed || interaction == null)
        {
            return;
        }

        // A selection replaces any preview and locks out further previews until ClearSelection or
        // a matching ClearCardInteractionSource.
        selectedInteraction = interaction;
        previewInteraction = null;
        RefreshDisplayedCard();
    }

    public void ClearSelection()
    {
        if (disposed)
        {
            return;
        }

        selectedInteraction = null;
        previewInteraction = null;
        RefreshDisplayedCard();
    }

    public void ClearCardInteractionSource(IWorkspaceSource source)
    {
        if (disposed || source == null)
        {
            return;
        }

        // Preview and selection are matched to the source by ordinal SourceId, and each is cleared
        // on its own.
        bool clearPreview = previewInteraction != null
            && string.Equals(previewInteraction.Source.SourceId, source.SourceId, StringComparison.Ordinal);
        bool clearSelection = selectedInteraction != null
            && string.Equals(selectedInteraction.Source.SourceId, source.SourceId, StringComparison.Ordinal);
        // When neither interaction came from this source, the method returns without a redraw.
        if (!clearPreview && !clearSelection)
        {
            return;
        }

        if (clearPreview)
        {
            previewInteraction = null;
        }
        if (clearSelection)
        {
            selectedInteraction = null;
        }

        RefreshDisplayedCard();
    }

    public void SetCardSelection(IWorkspaceSource source, CardVersion cardVersion)
    {
        if (disposed)
        {
            return;
        }

        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        // A null version clears the base card only when the caller is the source that set it. A
        // clear from any other source is ignored.
        if (cardVersion == null)
        {
            if (baseSelectionSource == null
                || !string.Equals(baseSelectionSource.SourceId, source.SourceId, StringComparison.Ordinal))
            {
                return;
            }

            baseSelectionSource = null;
            baseCardVersion = null;
            RefreshDisplayedCard();
            return;
        }

        // A new base card drops the selection and preview so it is shown at once.
        baseSelectionSource = source;
        baseCardVersion = cardVersion;
        selectedInteraction = null;
        previewInteraction = null;
        RefreshDisplayedCard();
    }

    private void RefreshDisplayedCard()
    {
        // The priority order is selection, then preview, then base card.
        CardVersion displayedCard = selectedInteraction?.CardVersion
            ?? previewInteraction?.CardVersion
            ?? baseCardVersion;
        if (displayedCard == null)
        {
            if (CurrentCardVersion != null)
            {
                Clear();
            }
            return;
        }

        // This is a reference comparison. Skipping a rebind of the same version keeps the current
        // face index and scroll position.
        if (CurrentCardVersion == displayedCard)
        {
            return;
        }

        BindVersion(displayedCard);
    }

    /// <summary>
    /// Returns false when disposed or when the catalog lookup fails, and the panel is cleared on a
    /// failed lookup. Returns true when a card is bound or when null clears the panel.
    /// </summary>
    public bool BindVersion(CardVersion cardVersion)
    {
        if (disposed)
        {
            return false;
        }

        if (cardVersion == null)
        {
            Clear();
            return true;
        }

        if (!cardCatalogMGR.TryReadCardInfo(cardVersion.CatalogID, out CardInfoData info))
        {
            Debug.LogWarning($"CardInfoWidgetInstance: Unable to retrieve information for CatalogID '{cardVersion.CatalogID}'.");
            Clear();
            return false;
        }

        CurrentCardVersion = cardVersion;
        currentInfo = info;
        // Each bind starts on face 0 at the top of the scroll view.
        faceIndex = 0;
        scroll.scrollOffset = Vector2.zero;
        RefreshDisplay();
        return true;
    }

    public void Clear()
    {
        if (disposed)
        {
            return;
        }

        CurrentCardVersion = null;
        currentInfo = null;
        faceIndex = 0;
        scroll.scrollOffset = Vector2.zero;
        RefreshDisplay();
    }

    public void ApplySettings()
    {
        if (disposed)
        {
            return;
        }

        Settings.Header ??= new WidgetHeaderSettings();
        widgetHeader.ApplySettings(Settings.Header);
        RefreshDisplay();
    }

    private void FlipFace()
    {
        if (disposed || CurrentCardVersion == null || currentInfo?.Faces == null || currentInfo.Faces.Count < 2)
        {
            return;
        }

        // The face index wraps around. With two faces, index 1 goes to 0.
        faceIndex = (faceIndex + 1) % currentInfo.Faces.Count;
        scroll.scrollOffset = Vector2.zero;
        RefreshDisplay();
        // The flip is turned into a selection that carries the new face index. This locks out
        // previews and is announced through CardClicked.
        CardInteraction interaction = new CardInteraction(
            this,
            CurrentCardVersion,
            faceIndex: faceIndex);
        selectedInteraction = interaction;
        previewInteraction = null;
        CardClicked?.Invoke(interaction);
    }

    private void OnTagCardSelected(string catalogID)
    {
        if (disposed || string.IsNullOrWhiteSpace(catalogID))
        {
            return;
        }

        if (!cardSourceMGR.TryGetVersion(catalogID, out CardVersion relatedCard))
        {
            Debug.LogWarning($"CardInfoWidgetInstance: Unable to resolve CatalogID '{catalogID}'.");
            return;
        }

        // A card that is already shown is not rebound, so its face and scroll stay. If binding
        // fails, the method returns before setting any selection or raising the event.
        if (CurrentCardVersion != relatedCard && !BindVersion(relatedCard))
        {
            return;
        }

        selectedInteraction = new CardInteraction(this, relatedCard);
        previewInteraction = null;
        CardClicked?.Invoke(selectedInteraction);
    }

    /// <summary>
    /// Switches between the empty label and the item list, then either resets to the empty state or
    /// renders the current face.
    /// </summary>
    private void RefreshDisplay()
    {
        bool hasInfo = currentInfo != null;
        emptyLabel.style.display = hasInfo ? DisplayStyle.None : DisplayStyle.Flex;
        items.style.display = hasInfo ? DisplayStyle.Flex : DisplayStyle.None;

        if (!hasInfo)
        {
            // The revision is bumped so that any thumbnail callback still pending cannot set an
            // image after the card is cleared.
            thumbnailRevision++;
            nextFaceThumbnail.image = null;
            items.Clear();
            faceControls.style.display = DisplayStyle.None;
            SetTitle("Card Info");
            return;
        }

        UpdateFaceControls();
        renderer.Render(items, currentInfo, Settings, faceIndex, OnTagCardSelected);
        // The title uses the card-level name, not the name of the face being shown.
        string title = currentInfo.CardName;
        if (string.IsNullOrWhiteSpace(title))
        {
            title = "Card Info";
        }
        SetTitle(title);
    }

    private void RefreshNextFaceThumbnail(int nextFaceIndex)
    {
        // The revision and card captured here let the callback tell whether it is still the latest
        // request for the same card.
        int revision = ++thumbnailRevision;
        CardVersion cardVersion = CurrentCardVersion;
        nextFaceThumbnail.image = thumbnailFallbackImage;
        if (cardVersion == null)
        {
            return;
        }

        cardSourceMGR.RequestFaceImage(cardVersion, nextFaceIndex, image =>
        {
            // A result is ignored after Dispose, after a newer request, or after the card has
            // changed. A null image falls back to the default texture.
            if (disposed || revision != thumbnailRevision || CurrentCardVersion != cardVersion)
            {
                return;
            }

            nextFaceThumbnail.image = image ?? thumbnailFallbackImage;
        }, true);
    }

    private void UpdateFaceControls()
    {
        int faceCount = currentInfo.Faces?.Count ?? 0;
        bool hasMultipleFaces = faceCount >= 2;
        faceControls.style.display = hasMultipleFaces ? DisplayStyle.Flex : DisplayStyle.None;
        if (!hasMultipleFaces)
        {
            thumbnailRevision++;
            nextFaceThumbnail.image = null;
            return;
        }

        // The controls preview the next face and wrap at the end. With three faces on index 2, the
        // next index is 0 and the label reads "Next Face: 1 of 3".
        int nextFaceIndex = (faceIndex + 1) % faceCount;
        CardInfoFaceData nextFace = currentInfo.Faces[nextFaceIndex];
        facePosition.text = $"Next Face: {nextFaceIndex + 1} of {faceCount}";
        faceName.text = string.IsNullOrWhiteSpace(nextFace.CardName) ? $"Face {nextFaceIndex + 1}" : nextFace.CardName;
        RefreshNextFaceThumbnail(nextFaceIndex);
        flipButton.tooltip = "Show the next card face";
    }

    private void SetTitle(string title)
    {
        // The header is updated only when the title actually changes.
        if (currentTitle == title)
        {
            return;
        }

        currentTitle = title;
        widgetHeader.SetTitle(title);
    }

    /// <summary>
    /// Calling this twice does nothing. It clears events, state and the flip handler, and removes
    /// the stored SettingsButtonClicked handler from the header button before disposing the header.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        thumbnailRevision++;
        nextFaceThumbnail.image = null;
        baseSelectionSource = null;
        baseCardVersion = null;
        CardHoverEntered = null;
        CardHoverExited = null;
        CardClicked = null;
        previewInteraction = null;
        selectedInteraction = null;
        flipButton.clicked -= FlipFace;
        if (SettingsButtonClicked != null)
        {
            SettingsButton.clicked -= SettingsButtonClicked;
            SettingsButtonClicked = null;
        }
        CurrentCardVersion = null;
        currentInfo = null;
        widgetHeader.Dispose();
    }
}
