/*
 * Sends table queries, row element creation and filter value lookups to the provider registered
 * for each row type. Match and deck providers are registered in Awake, so lookups before Awake
 * find nothing. An unknown row type logs an error and gets an empty result, or an InfoPanelElement
 * built only from the configs.
 */
using System.Collections.Generic;
using UnityEngine;

public class DataTableRowProviderMGR : MonoBehaviour
{
    /// <summary>
    /// Holds one provider per row type, keyed by the type each provider reports.
    /// </summary>
    private readonly Dictionary<TableRowType, IDataTableRowProvider> providers = new Dictionary<TableRowType, IDataTableRowProvider>();

    private void Awake()
    {
        Register(new MatchTableRowProvider());
        Register(new DeckTableRowProvider());
    }

    /// <summary>
    /// Checks registration without logging, unlike the other public methods.
    /// </summary>
    public bool Supports(TableRowType rowType)
    {
        return providers.ContainsKey(rowType);
    }

    /// <summary>
    /// Tests the flags bitwise and is true when any observed update flag overlaps the given ones.
    /// An unknown row type returns false after logging.
    /// </summary>
    public bool Observes(TableRowType rowType, DatabaseUpdateType updates)
    {
        return TryGetProvider(rowType, out IDataTableRowProvider provider)
            && (provider.ObservedUpdates & updates) != 0;
    }

    public IReadOnlyList<IDataTableRowRecord> Query(TableDefinition definition, PlayerIdentityScope identityScope)
    {
        // A null definition returns an empty list without logging.
        if (definition == null || !TryGetProvider(definition.RowType, out IDataTableRowProvider provider))
        {
            return new List<IDataTableRowRecord>();
        }

        return provider.Query(definition, identityScope);
    }

    public InfoPanelElement CreateElement(
        TableRowType rowType,
        IDataTableRowRecord record,
        PlayerIdentityScope identityScope,
        List<FieldDisplayConfig> configs)
    {
        if (!TryGetProvider(rowType, out IDataTableRowProvider provider))
        {
            // Without a provider the record is ignored and only the column configs shape the
            // element.
            return new InfoPanelElement(configs);
        }

        return provider.CreateElement(record, identityScope, configs);
    }

    public IReadOnlyList<TableFilterValueOption> GetFilterValueOptions(
        TableRowType rowType,
        TableFieldDefinition field,
        PlayerIdentityScope identityScope)
    {
        if (!TryGetProvider(rowType, out IDataTableRowProvider provider))
        {
            return new List<TableFilterValueOption>();
        }

        return provider.GetFilterValueOptions(field, identityScope);
    }

    /// <summary>
    /// Registering a second provider for the same row type replaces the first.
    /// </summary>
    private void Register(IDataTableRowProvider provider)
    {
        if (provider == null) return;

        providers[provider.RowType] = provider;
    }

    /// <summary>
    /// Logs on every miss, so repeated calls for an unsupported row type log repeatedly.
    /// </summary>
    private bool TryGetProvider(TableRowType rowType, out IDataTableRowProvider provider)
    {
        if (providers.TryGetValue(rowType, out provider)) return true;

        Debug.LogError($"DataTableRowProviderMGR: Unsupported table row type '{rowType}'.");
        return false;
    }
}
