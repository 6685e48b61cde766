/*
 * Wraps a UI Toolkit header element: it finds the header root, its title label and its settings
 * button in a supplied tree, then renders the title in a small-caps style using rich-text size
 * tags. The text shown is the applied settings' TitleOverride when it is not blank. Otherwise it
 * is the last value passed to SetTitle. SetTitle and ApplySettings both re-render through
 * RefreshTitle, so they can be called in either order. ApplySettings also sets the background tint
 * opacity, a contrasting title color and the title alignment.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

public sealed class WidgetHeader:IDisposable
{
    readonly Label title;
    public VisualElement Root { get; }
    public Button SettingsButton { get; }
    bool disposed;
    WidgetHeaderSettings settings;

    string automaticTitle = "";

    public WidgetHeader(VisualElement ownerRoot)
    {
        if(ownerRoot == null)
        {
            throw new ArgumentNullException(nameof(ownerRoot));
        }
        // The supplied element may be the header itself or any ancestor that contains an element
        // named "widget-header".
        Root = ownerRoot.name=="widget-header" ? ownerRoot : ownerRoot.Q<VisualElement>("widget-header");
        title = Root?.Q<Label>("widget-header-title");
        SettingsButton = Root?.Q<Button>("widget-header-settings-button");
        // Failing here lets every later method use Root, title and SettingsButton without null
        // checks.
        if(Root == null || title == null || SettingsButton == null)
        {
            throw new ArgumentException("Widget header template is missing widget-header, widget-header-title, or widget-header-settings-button.", nameof(ownerRoot));
        }

        // Without rich text, the size tags from FormatSmallCaps would show as literal text.
        title.enableRichText = true;
    }

    public void SetTitle(string value)
    {
        automaticTitle = value ?? "";
        RefreshTitle();
    }

    void RefreshTitle()
    {
        // An override that is empty or only whitespace counts as absent, so the automatic title
        // shows.
        string value = settings != null && !string.IsNullOrWhiteSpace(settings.TitleOverride)
            ? settings.TitleOverride
            : automaticTitle;
        title.text = FormatSmallCaps(value);
        // The tooltip gets the plain value, without the size tags.
        Root.tooltip = value;
    }

    public void SetSettingsTooltip(string value)
    {
        SettingsButton.tooltip = value ?? string.Empty;
    }

    /// <summary>
    /// Each run of lowercase letters becomes uppercase inside a 70% size tag, and any non-lowercase
    /// character closes the run. For example, "Ab c" gives "A&lt;size=70%&gt;B&lt;/size&gt;
    /// &lt;size=70%&gt;C&lt;/size&gt;".
    /// </summary>
    static string FormatSmallCaps(string value)
    {
        var formatted = new System.Text.StringBuilder();
        var inSmallRun = false;
        foreach(var character in value)
        {
            var isLower = char.IsLower(character);
            if(isLower && !inSmallRun)
            {
                formatted.Append("<size=70%>");
                inSmallRun = true;
            }
            else if(!isLower && inSmallRun)
            {
                formatted.Append("</size>");
                inSmallRun = false;
            }
            formatted.Append(isLower ? char.ToUpperInvariant(character) : character);
        }
        // This closes a run that reaches the end of the string, so the tags stay balanced.
        if(inSmallRun)
        {
            formatted.Append("</size>");
        }
        return formatted.ToString();
    }

    public void Dispose()
    {
        if(!disposed)
        {
            disposed = true;
        }
    }

    public void ApplySettings(WidgetHeaderSettings settings)
    {
        // Null leaves the previous settings and styling in place.
        if(settings == null)
        {
            return;
        }

        this.settings = settings;
        var opacity = Mathf.Clamp01(settings.Opacity);
        Root.style.unityBackgroundImageTintColor = new Color(1f, 1f, 1f, opacity);
        // After clamping, opacity below 0.5 gives white text and 0.5 or above gives black. For
        // example, Opacity 1.4 clamps to 1 and gives black.
        title.style.color = opacity < 0.5f ? Color.white : Color.black;
        // Any alignment other than Left centers the title.
        title.style.unityTextAlign = settings.Alignment == WidgetHeaderAlignment.Left
            ? TextAnchor.MiddleLeft
            : TextAnchor.MiddleCenter;
        RefreshTitle();
    }
}
