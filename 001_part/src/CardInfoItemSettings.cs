/*
 * Per-item display switches for the card info widget, keyed by ItemId. Every flag starts true, so
 * a new entry shows all of its parts.
 */
using System;

[Serializable]
public class CardInfoItemSettings
{
    public string ItemId { get; set; } = string.Empty;
    public bool Visible { get; set; } = true;
    public bool ShowLabel { get; set; } = true;
    public bool ShowSetName { get; set; } = true;
    public bool ShowSetCode { get; set; } = true;
    public bool ShowColors { get; set; } = true;
    public bool ShowConnection { get; set; } = true;
    public bool ShowPower { get; set; } = true;
    public bool ShowToughness { get; set; } = true;
}
