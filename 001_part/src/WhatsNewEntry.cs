/*
 * A single What's New item. Its private [SerializeField] fields let Unity serialize it, and
 * read-only properties expose them. The constructor sets every field for entries built in code.
 * Version is compared through WhatsNewVersionUtility rather than as plain text, Significance
 * decides visibility and the view level required, and DisplayOrder breaks ties within a version in
 * ascending order.
 */
using System;
using UnityEngine;

[Serializable]
public class WhatsNewEntry
{
    [SerializeField] private string header;
    [SerializeField] private string description;
    [SerializeField] private string version;
    [SerializeField] private Sprite image;
    [SerializeField] private WhatsNewSignificance significance;
    [SerializeField] private int displayOrder;

    public string Header
    {
        get { return header; }
    }

    public string Description
    {
        get { return description; }
    }

    public string Version
    {
        get { return version; }
    }

    public Sprite Image
    {
        get { return image; }
    }

    public WhatsNewSignificance Significance
    {
        get { return significance; }
    }

    public int DisplayOrder
    {
        get { return displayOrder; }
    }

    public WhatsNewEntry(string header, string description, string version, Sprite image, WhatsNewSignificance significance, int displayOrder)
    {
        this.header = header;
        this.description = description;
        this.version = version;
        this.image = image;
        this.significance = significance;
        this.displayOrder = displayOrder;
    }
}
