/*
 * Supplies table rows of one TableRowType. It queries records for a table definition and identity
 * scope, builds a display element per record from field configs, and lists filter value options
 * per field. ObservedUpdates declares which DatabaseUpdateType flags it watches.
 */
using System.Collections.Generic;

public interface IDataTableRowProvider
{
    TableRowType RowType { get; }

    DatabaseUpdateType ObservedUpdates { get; }

    IReadOnlyList<IDataTableRowRecord> Query(TableDefinition definition, PlayerIdentityScope identityScope);

    InfoPanelElement CreateElement(IDataTableRowRecord record, PlayerIdentityScope identityScope, List<FieldDisplayConfig> configs);
    
    IReadOnlyList<TableFilterValueOption> GetFilterValueOptions(TableFieldDefinition field, PlayerIdentityScope identityScope);
}
