/*
 * Supplies match rows to the generic data table. Query turns a table definition into a match query
 * and loads the matching summaries, CreateElement builds a panel for each record, and
 * GetFilterValueOptions lists a field's distinct stored values as filter choices. ObservedUpdates
 * names deck and match changes as the updates this table depends on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class MatchTableRowProvider : IDataTableRowProvider
{
    public TableRowType RowType => TableRowType.Match;

    public DatabaseUpdateType ObservedUpdates =>
        DatabaseUpdateType.Decks | DatabaseUpdateType.Matches;

    public IReadOnlyList<IDataTableRowRecord> Query(
        TableDefinition definition,
        PlayerIdentityScope identityScope)
    {
        MatchQuery query = ScriptMGR.Instance.matchTableQueryFactory
            .Create(
                definition,
                identityScope
            );

        return ScriptMGR.Instance.databaseMGR
            .GetMatches(query)
            .Cast<IDataTableRowRecord>()
            .ToList();
    }

    public InfoPanelElement CreateElement(
        IDataTableRowRecord record,
        PlayerIdentityScope identityScope,
        List<FieldDisplayConfig> configs)
    {
        if (record is MatchSummary match)
        {
            return ScriptMGR.Instance.matchInfoPanelAdapter.Create(
                match,
                identityScope,
                configs
            );
        }

        Debug.LogError(
            "MatchTableRowProvider: Expected a MatchSummary record."
        );

        // A record of the wrong type still gets a panel built from the configs, just with no
        // values set.
        return new InfoPanelElement(configs);
    }

    public IReadOnlyList<TableFilterValueOption>
        GetFilterValueOptions(TableFieldDefinition field,
        PlayerIdentityScope identityScope)
    {
        // Only fields that take their choices from distinct values get options. Any other field,
        // or a missing field or scope, gives an empty list.
        if (
            field == null ||
            field.FilterValueSource != TableFilterValueSource.DistinctValues ||
            identityScope == null
        )
        {
            return new List<TableFilterValueOption>();
        }

        // FieldId must match a MatchField name exactly, because this parse is case-sensitive.
        if (!Enum.TryParse(
            field.FieldId,
            out MatchField supportedField
            ))
        {
            Debug.LogWarning(
                "MatchTableRowProvider: Cannot load distinct values for unsupported Match field '"
                + field.FieldId
                + "'."
            );

            return new List<TableFilterValueOption>();
        }

        List<string> values = ScriptMGR.Instance.databaseMGR
            .GetDistinctMatchFieldValues(
                supportedField,
                new List<string>(identityScope.ArenaPlayerIds)
            );

        // Result Reason uses composite values ("Reason|Result").
        // Split them here so each option represents exactly one fact and can
        // be displayed in its own context.
        if (supportedField == MatchField.ResultReason)
        {
            List<TableFilterValueOption> resultReasonOptions =
                new List<TableFilterValueOption>();

            foreach (string value in values)
            {
                // For example, "Concede|Loss" gives reason "Concede" and result "Loss". A value
                // with no bar, or with more than one, is skipped.
                string[] parts = value.Split('|');

                if (parts.Length != 2)
                {
                    continue;
                }

                string reason = parts[0];
                string result = parts[1];

                // Only Win and Loss results produce an option. The option keeps the whole
                // composite string as its value and displays the formatted reason.
                if ((result != "Win") && (result != "Loss"))
                {
                    continue;
                }

                string displayText =
                    ScriptMGR.Instance.tableValueFormatMGR
                        .FormatResultReason(reason, result);

                resultReasonOptions.Add(
                    new TableFilterValueOption(
                        value,
                        displayText
                    )
                );
            }

            return resultReasonOptions;
        }

        // For other fields, the option's value is the raw stored value, and its display text is
        // that value run through the match formatter for this field.
        return values
            .Select(
                value => new TableFilterValueOption(
                    value,
                    ScriptMGR.Instance.tableValueFormatMGR.Format(
                        TableRowType.Match,
                        field.FieldId,
                        value
                    )
                )
            )
            .ToList();
    }
}
