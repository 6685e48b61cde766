/*
 * Owns one list element and fills it with a row for each match summary. CreateList must be called
 * before DisplayMatches; otherwise DisplayMatches logs an error and does nothing.
 */
using UnityEngine;
using System.Collections.Generic;

public class MatchListController : MonoBehaviour
{
    private InfoListElement infoList;

    public InfoListElement CreateList()
    {
        infoList = new InfoListElement();

        return infoList;
    }

    public void DisplayMatches(
        List<MatchSummary> matches,
        PlayerIdentityScope identityScope,
        List<FieldDisplayConfig> configs
    )
    {
        if (infoList == null)
        {
            Debug.LogError(
                "MatchListController has not created an InfoListElement."
            );

            return;
        }

        // The rows are rebuilt from scratch on each call, so the list shows exactly the matches
        // given.
        infoList.ClearRows();

        foreach (MatchSummary match in matches)
        {
            InfoPanelElement row = ScriptMGR.Instance
                .matchInfoPanelAdapter
                .Create(match, identityScope, configs);

            infoList.AddRow(row);
        }
    }

    public void Clear()
    {
        infoList?.ClearRows();
    }
}
