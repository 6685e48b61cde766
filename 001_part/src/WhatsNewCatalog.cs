/*
 * An asset holding an editor-serialized list of What's New entries, exposed read-only and created
 * from the First Strike asset menu.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "WhatsNewCatalog", menuName = "First Strike/What's New Catalog")]
public class WhatsNewCatalog : ScriptableObject
{
    [SerializeField] private List<WhatsNewEntry> entries = new List<WhatsNewEntry>();

    public IReadOnlyList<WhatsNewEntry> Entries => entries;
}
