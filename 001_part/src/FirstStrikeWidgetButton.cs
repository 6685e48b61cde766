/*
 * Drives a UI Toolkit button made of a root element, two labels and an effect image. Text is
 * rewritten into small-caps rich text, and each label's font size is searched to fit its box, with
 * the maximum scaled down for roots shorter than the reference height. Fitting runs after SetText
 * and on any geometry change of the root or either label. An optional attention effect copies a
 * material and blits a source texture through it into a render texture shown on the effect image
 * about every 16 ms while enabled. Dispose unhooks the callbacks, frees the GPU objects it owns
 * and turns later public calls into no-ops.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Native VisualElement widget button with auto-fitted small-caps text and an optional attention effect.
/// </summary>
public sealed class FirstStrikeWidgetButton : IDisposable {
    /// <summary>
    /// Root height at and above which fonts use their full maximum; shorter roots scale both maxima
    /// down linearly.
    /// </summary>
    private const float ReferenceHeight = 130f;
    private const float PrimaryMaxFontSize = 72f;
    private const float SecondaryMaxFontSize = 24f;

    private readonly VisualElement               root;
    private readonly Label                       primary;
    private readonly Label                       secondary;
    private readonly VisualElement               attentionImage;

    /// <summary>
    /// Private copy made in ConfigureAttentionEffect, owned and destroyed here, unlike the caller's
    /// material.
    /// </summary>
    private Material                             attentionMaterial;
    /// <summary>
    /// Caller's texture, only read by Blit and never destroyed here.
    /// </summary>
    private Texture2D                            attentionSource;
    /// <summary>
    /// Created lazily on first enable at the source's size, and released on reconfigure or dispose.
    /// </summary>
    private RenderTexture                        attentionTexture;
    /// <summary>
    /// Created once on first enable, then paused and resumed rather than recreated.
    /// </summary>
    private IVisualElementScheduledItem          attentionSchedule;
    private bool                                 disposed;

    /// <summary>
    /// Throws when root or any of the three named children is missing; the effect image starts
    /// hidden and ignores picking so it never takes the button's clicks.
    /// </summary>
    public FirstStrikeWidgetButton(VisualElement root) {
        this.root    = root ?? throw new ArgumentNullException(nameof(root));
        primary      = root.Q<Label>("button-primary");
        secondary    = root.Q<Label>("button-secondary");
        attentionImage = root.Q<VisualElement>("button-effect");
        if (attentionImage is null) {
            throw new ArgumentException("FirstStrikeWidgetButton is missing its button-effect image.", nameof(root));
        }
        attentionImage.pickingMode = PickingMode.Ignore;
        attentionImage.style.display = DisplayStyle.None;
        attentionImage.style.opacity = 0.45f;
        attentionImage.style.unitySliceLeft = 46;
        attentionImage.style.unitySliceRight = 46;
        attentionImage.style.unitySliceTop = 45;
        attentionImage.style.unitySliceBottom = 45;
        if (primary is null || secondary is null) {
            throw new ArgumentException("FirstStrikeWidgetButton is missing required labels.", nameof(root));
        }

        // Rich text must be on for the size tags from FormatSmallCaps, and no-wrap keeps each
        // label on one line so only font size decides whether it fits.
        primary.enableRichText = true;
        secondary.enableRichText = true;
        primary.style.whiteSpace = WhiteSpace.NoWrap;
        secondary.style.whiteSpace = WhiteSpace.NoWrap;
        root.RegisterCallback<GeometryChangedEvent>(OnGeometryChanged);
        primary.RegisterCallback<GeometryChangedEvent>(OnGeometryChanged);
        secondary.RegisterCallback<GeometryChangedEvent>(OnGeometryChanged);
    }

    public void SetText(string primaryText, string secondaryText = null) {
        if (disposed) return;
        primary.text      = FormatSmallCaps(primaryText);
        secondary.text    = FormatSmallCaps(secondaryText);
        // Hidden for null, empty or whitespace text; UpdateFontSizes skips fitting a hidden
        // secondary label.
        secondary.style.display = string.IsNullOrWhiteSpace(secondaryText) ? DisplayStyle.None : DisplayStyle.Flex;
        // Fitting is queued on the root's scheduler rather than run inline, so it runs after this
        // call returns.
        root.schedule.Execute(UpdateFontSizes).ExecuteLater(0);
    }

    private void OnGeometryChanged(GeometryChangedEvent evt) {
        UpdateFontSizes();
    }

    private void UpdateFontSizes() {
        // Nothing to fit against until the root has a laid-out height.
        if (disposed || root.resolvedStyle.height <= 0f) return;

        // Example: a 65-pixel root gives scale 0.5, capping primary at 36 and secondary at 12; a
        // 200-pixel root clamps to 1, leaving 72 and 24.
        float scale = Mathf.Min(1f, root.resolvedStyle.height / ReferenceHeight);
        FitText(primary, PrimaryMaxFontSize * scale);
        if (secondary.resolvedStyle.display != DisplayStyle.None) {
            FitText(secondary, SecondaryMaxFontSize * scale);
        }
    }
    /// <summary>
    /// Binary search for the largest whole font size from 1 up to the floored maximum whose
    /// unconstrained text measurement fits the label's current width and height. With maximum 36 it
    /// tries 18, then 27 if 18 fits, and so on until low passes high. If not even size 1 fits, best
    /// stays 1; a label with no resolved size is left untouched.
    /// </summary>
    private static void FitText(Label label, float maximumFontSize) {
        float width  = label.resolvedStyle.width;
        float height = label.resolvedStyle.height;
        if (width <= 0f || height <= 0f) return;

        int low = 1;
        int high = Mathf.Max(1, Mathf.FloorToInt(maximumFontSize));
        int best = 1;
        while (low <= high) {
            int candidate = (low + high) / 2;
            label.style.fontSize = candidate;
            Vector2 size = label.MeasureTextSize(label.text, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined);
            if (size.x <= width && size.y <= height) {
                best = candidate;
                low = candidate + 1;
            } else {
                high = candidate - 1;
            }
        }
        label.style.fontSize = best;
    }

    /// <summary>
    /// Uppercases every character and wraps each run of originally lowercase characters in a 70%
    /// size tag, closing a run still open at the end. Example: "Ab 2c" becomes
    /// "A&lt;size=70%&gt;B&lt;/size&gt; 2&lt;size=70%&gt;C&lt;/size&gt;"; null or empty input
    /// returns an empty string.
    /// </summary>
    private static string FormatSmallCaps(string value) {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        var formatted = new StringBuilder();
        bool lower = false;
        foreach (var character in value) {
            bool characterIsLower = char.IsLower(character);
            if (characterIsLower != lower) {
                formatted.Append(characterIsLower ? "<size=70%>" : "</size>");
                lower = characterIsLower;
            }
            formatted.Append(char.ToUpperInvariant(character));
        }
        if (lower) formatted.Append("</size>");
        return formatted.ToString();
    }

    /// <summary>
    /// Turns the effect off and drops any existing render texture so the next enable rebuilds it at
    /// the new source's size; null arguments or a disposed instance leave the current setup
    /// unchanged.
    /// </summary>
    public void ConfigureAttentionEffect(Material material, Texture2D texture) {
        if (disposed || material == null || texture == null) return;
        SetAttentionEffect(false);
        if (attentionTexture != null) {
            attentionImage.style.backgroundImage = StyleKeyword.None;
            attentionTexture.Release();
            UnityEngine.Object.Destroy(attentionTexture);
            attentionTexture = null;
        }
        if (attentionMaterial != null) UnityEngine.Object.Destroy(attentionMaterial);
        attentionMaterial = new Material(material);
        attentionSource = texture;
    }

    /// <summary>
    /// Disabling pauses the render loop and hides the image; enabling does nothing until
    /// ConfigureAttentionEffect has supplied a material and source.
    /// </summary>
    public void SetAttentionEffect(bool enabled) {
        if (disposed) return;
        if (!enabled) {
            attentionSchedule?.Pause();
            attentionImage.style.display = DisplayStyle.None;
            return;
        }
        if (attentionMaterial == null || attentionSource == null) return;
        if (attentionTexture == null) {
            // ARGB32 target with no depth buffer, sized to the source's pixels.
            attentionTexture = new RenderTexture(attentionSource.width, attentionSource.height, 0, RenderTextureFormat.ARGB32);
            attentionTexture.Create();
            attentionImage.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(attentionTexture));
        }
        attentionImage.style.display = DisplayStyle.Flex;
        if (attentionSchedule == null) {
            attentionSchedule = root.schedule.Execute(RenderAttentionFrame).Every(16);
        } else {
            attentionSchedule.Resume();
        }
        // Renders one frame now so the first image appears without waiting for the first scheduled
        // tick.
        RenderAttentionFrame();
    }

    private void RenderAttentionFrame() {
        if (disposed || attentionMaterial == null || attentionSource == null || attentionTexture == null) return;
        // Draws the whole source texture through the material copy into the render texture shown
        // by the effect image.
        Graphics.Blit(attentionSource, attentionTexture, attentionMaterial);
    }

    /// <summary>
    /// Idempotent. The schedule is paused rather than removed, and RenderAttentionFrame also checks
    /// disposed; the background is cleared before its texture is destroyed, and the source texture
    /// stays with the caller.
    /// </summary>
    public void Dispose() {
        if (disposed) return;
        disposed = true;
        root.UnregisterCallback<GeometryChangedEvent>(OnGeometryChanged);
        primary.UnregisterCallback<GeometryChangedEvent>(OnGeometryChanged);
        secondary.UnregisterCallback<GeometryChangedEvent>(OnGeometryChanged);
        attentionSchedule?.Pause();
        attentionImage.style.backgroundImage = StyleKeyword.None;
        if (attentionTexture != null) {
            attentionTexture.Release();
            UnityEngine.Object.Destroy(attentionTexture);
            attentionTexture = null;
        }
        if (attentionMaterial != null) {
            UnityEngine.Object.Destroy(attentionMaterial);
            attentionMaterial = null;
        }
    }
}
