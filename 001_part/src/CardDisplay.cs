/*
 * Binds a card or card version to a UI Toolkit template and shows its image, falling back to an
 * empty image or a text placeholder with the card name. A binding revision counter is bumped on
 * every rebind, attach, detach and dispose. Asynchronous image callbacks capture the revision and
 * drop their result if it has changed, so a late download never overwrites a newer card. Images
 * are requested only while the root is attached to a panel.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

public class CardDisplay: IDisposable {
  private readonly bool highPriorityImageRequest;
  private readonly CardSourceMGR cardSourceMGR;
  private readonly Image cardImage;
  private readonly Label placeholder;
  private readonly string emptyText;
  private readonly Texture2D emptyImage;
  private int bindingRevision;
  private bool disposed;
  private bool isAttached;
  private bool isHovered;

  public VisualElement Root { get; }
  public Card Card { get; private set; }
  public CardVersion CardVersion { get; private set; }
  public int? RequestedFaceIndex { get; private set; }
  public int? DisplayedFaceIndex { get; private set; }
  public CardSource CardSource => CardVersion?.CardSource;

  /// <summary>
  /// Gives the size the image actually occupies under ScaleToFit by using the smaller of the width
  /// and height ratios. Example: a 488×680 texture in a 244×500 box gives scale min(0.5, 0.735) =
  /// 0.5, so the result is 244×340. The result is zero when the display is disposed, has no image,
  /// or has not been laid out yet.
  /// </summary>
  public Vector2 DisplayedImageSize {
    get {
      Texture image = cardImage.image;
      Rect contentRect = cardImage.contentRect;

      if (disposed || image == null || image.width <= 0 || image.height <= 0
        || contentRect.width <= 0f || contentRect.height <= 0f)
        return Vector2.zero;

      float scale = Mathf.Min(
        contentRect.width / image.width,
        contentRect.height / image.height);
      return new Vector2(image.width * scale, image.height * scale);
    }
  }

  public event Action<CardDisplay> DisplayChanged;
  public event Action<CardDisplay> HoverEntered;
  public event Action<CardDisplay> HoverExited;
  public event Action<CardDisplay> Clicked;

  public CardDisplay(
    VisualElement root,
    CardSourceMGR cardSourceMGR,
    string emptyText = "",
    Texture2D emptyImage = null,
    bool highPriorityImageRequest = false) {
    if (root == null) throw new ArgumentNullException(nameof(root));
    if (cardSourceMGR == null) throw new ArgumentNullException(nameof(cardSourceMGR));

    // The root may be the card-display element itself or a container that holds one. Root receives
    // the panel and pointer callbacks, while the style changes below apply to the passed root.
    Root = root.name == "card-display"
      ? root
      : root.Q<VisualElement>("card-display");
    if (Root == null) throw new ArgumentException(
      "The template must contain a card-display element.", nameof(root));

    cardImage = Root.Q<Image>("card-image");
    placeholder = Root.Q<Label>("card-placeholder");
    if (cardImage == null || placeholder == null) throw new ArgumentException(
      "The template must contain card-image and card-placeholder elements.", nameof(root));

    this.highPriorityImageRequest = highPriorityImageRequest;
    this.cardSourceMGR = cardSourceMGR;
    this.emptyImage = emptyImage;
    this.emptyText = emptyText ?? string.Empty;

    root.style.flexGrow = 1f;
    root.style.minWidth = 0f;
    root.style.minHeight = 0f;
    cardImage.scaleMode = ScaleMode.ScaleToFit;
    // The image and placeholder ignore picking so that pointer and click events target Root, which
    // the handlers require through their evt.target == Root checks.
    cardImage.pickingMode = PickingMode.Ignore;
    placeholder.pickingMode = PickingMode.Ignore;
    // A root that is already in a panel gets no AttachToPanelEvent, so the current attachment
    // state is read here.
    isAttached = Root.panel != null;

    cardImage.RegisterCallback<GeometryChangedEvent>(OnImageGeometryChanged);
    Root.RegisterCallback<AttachToPanelEvent>(OnAttached);
    Root.RegisterCallback<DetachFromPanelEvent>(OnDetached);
    Root.RegisterCallback<PointerEnterEvent>(OnPointerEnter);
    Root.RegisterCallback<PointerLeaveEvent>(OnPointerLeave);
    Root.RegisterCallback<ClickEvent>(OnClick);

    ShowImage(null, false);
  }

  public void BindCard(Card card, int? requestedFaceIndex = null) {
    SetBinding(card, card?.CardVersion, requestedFaceIndex);
  }

  public void BindVersion(CardVersion cardVersion, int? requestedFaceIndex = null) {
    SetBinding(null, cardVersion, requestedFaceIndex);
  }

  public void Clear() {
    SetBinding(null, null, null);
  }

  private void SetBinding(Card card, CardVersion cardVersion, int? requestedFaceIndex) {
    if (disposed) throw new ObjectDisposedException(nameof(CardDisplay));

    // The revision is captured before EndHover because HoverExited handlers run synchronously and
    // may rebind or dispose. If they do, this older call stops and leaves the newer binding in
    // place.
    int revision = ++bindingRevision;
    bool wasHovered = isHovered;
    EndHover();

    if (disposed || revision != bindingRevision) return;

    Card = card;
    CardVersion = cardVersion;
    RequestedFaceIndex = cardVersion == null ? null : requestedFaceIndex;
    DisplayedFaceIndex = ResolveDisplayedFaceIndex();
    Root.tooltip = cardVersion?.CardSource.CardName ?? string.Empty;
    // When a face is requested, the version's whole Image is not used as an interim picture. The
    // empty image or placeholder shows until RequestCurrentImage delivers the face.
    ShowImage(DisplayedFaceIndex.HasValue ? null : cardVersion?.Image, false);
    RequestCurrentImage();

    // Hover is restored only if the display was hovered before, this call is still the latest
    // binding, and there is a card to hover.
    if (wasHovered && !disposed && revision == bindingRevision
      && isAttached && CardVersion != null)
      BeginHover();
  }

  private int? ResolveDisplayedFaceIndex() {
    return RequestedFaceIndex;
  }

  private void RequestCurrentImage() {
    if (disposed || !isAttached || CardVersion == null) return;

    int revision = bindingRevision;
    CardVersion requestedVersion = CardVersion;
    int? requestedFaceIndex = DisplayedFaceIndex;

    if (!requestedFaceIndex.HasValue && requestedVersion.Image != null) {
      ShowImage(requestedVersion.Image, false);
      return;
    }

    if (cardSourceMGR == null) {
      ShowImage(null, true);
      return;
    }

    // Completion may arrive after a rebind, detach or dispose, so the captured revision, version
    // and face must all still match or the texture is dropped. A null texture is shown as a
    // failure.
    void OnImageCompleted(Texture2D texture) {
      if (disposed || !isAttached || revision != bindingRevision
        || CardVersion != requestedVersion || DisplayedFaceIndex != requestedFaceIndex)
        return;

      ShowImage(texture, texture == null);
    }

    if (requestedFaceIndex.HasValue) {
      cardSourceMGR.RequestFaceImage(
        requestedVersion,
        requestedFaceIndex.Value,
        OnImageCompleted,
        highPriorityImageRequest);
    } else {
      cardSourceMGR.RequestImage(
        requestedVersion, OnImageCompleted, highPriorityImageRequest);
    }
  }

  private void ShowImage(Texture2D texture, bool failed) {
    // After disposal the empty image is not substituted, so Dispose leaves the image cleared.
    if (!disposed && texture == null) texture = emptyImage;

    cardImage.image = texture;
    cardImage.style.display = texture != null ? DisplayStyle.Flex : DisplayStyle.None;

    placeholder.text = CardVersion?.CardSource.CardName ?? emptyText;
    if (failed && CardVersion != null) placeholder.text += "\nImage unavailable";
    // The placeholder shows only when no texture is shown, not even the empty image, and there is
    // text to show.
    placeholder.style.display = !disposed
      && texture == null && !string.IsNullOrEmpty(placeholder.text)
      ? DisplayStyle.Flex : DisplayStyle.None;

    DisplayChanged?.Invoke(this);
  }

  private void OnImageGeometryChanged(GeometryChangedEvent evt) {
    if (!disposed) DisplayChanged?.Invoke(this);
  }

  private void OnAttached(AttachToPanelEvent evt) {
    if (evt.target != Root) return;

    isAttached = true;
    // Bumping the revision on attach and detach invalidates callbacks from requests made during an
    // earlier attachment.
    ++bindingRevision;
    RequestCurrentImage();
  }

  private void OnDetached(DetachFromPanelEvent evt) {
    if (evt.target != Root) return;

    isAttached = false;
    ++bindingRevision;
    EndHover();
  }

  private void OnPointerEnter(PointerEnterEvent evt) {
    if (evt.target == Root && !disposed && isAttached && CardVersion != null) BeginHover();
  }

  private void OnPointerLeave(PointerLeaveEvent evt) {
    if (evt.target == Root) EndHover();
  }

  private void BeginHover() {
    if (isHovered) return;
    isHovered = true;
    HoverEntered?.Invoke(this);
  }

  private void EndHover() {
    if (!isHovered) return;
    isHovered = false;
    HoverExited?.Invoke(this);
  }

  private void OnClick(ClickEvent evt) {
    if (!disposed && isAttached && CardVersion != null && evt.button == 0)
      Clicked?.Invoke(this);
  }

  public void Dispose() {
    if (disposed) return;
    disposed = true;
    isAttached = false;
    ++bindingRevision;
    // The finally block makes sure callbacks are unregistered and state is cleared even if a
    // HoverExited handler throws.
    try { EndHover(); } finally {
      cardImage.UnregisterCallback<GeometryChangedEvent>(OnImageGeometryChanged);
      Root.UnregisterCallback<AttachToPanelEvent>(OnAttached);
      Root.UnregisterCallback<DetachFromPanelEvent>(OnDetached);
      Root.UnregisterCallback<PointerEnterEvent>(OnPointerEnter);
      Root.UnregisterCallback<PointerLeaveEvent>(OnPointerLeave);
      Root.UnregisterCallback<ClickEvent>(OnClick);
      DisplayChanged = null;
      HoverEntered = null;
      HoverExited = null;
      Clicked = null;
      Card = null;
      CardVersion = null;
      Root.tooltip = string.Empty;
      ShowImage(null, false);
    }
  }
}
