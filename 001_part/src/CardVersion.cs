using UnityEngine;

#region CardVersion Class

/// <summary>
/// Defines the requirements of a CardVersion item
/// A CardVersion represents a specific iteration of a card's text and appearance
/// </summary>
public class CardVersion
{

    /// <summary>
    /// Created only inside the assembly, so instances come from CardSource and the manager's cache.
    /// </summary>
    internal CardVersion(string catalogID, CardSource cardSource)
    {
        CatalogID = catalogID;
        CardSource = cardSource;
    }

    /// <summary>
    /// Identifies the printed/versioned card
    /// </summary>
    public string CatalogID { get; }

    /// <summary>
    /// The card entity that owns this printing.
    /// </summary>
    public CardSource CardSource { get; }

    /// <summary>
    /// Cache-managed card image.
    /// </summary>
    public Texture2D Image { get; internal set; }
}

#endregion
