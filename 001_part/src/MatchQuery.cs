/*
 * Describes a match-table request: whose matches to read, optional event, date-range and opponent
 * limits, column filters, a row cap and sort order. MatchQueryFilter pairs a field and operator
 * with a raw text value.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using SQLite;

public class MatchQuery
{
    public List<string> PlayerIds { get; set; } = new List<string>();

    public List<MatchQueryFilter> Filters { get; set; } = new List<MatchQueryFilter>();

    public List<string> ArenaEvents { get; set; } = new List<string>();
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }

    public string OpponentName { get; set; }
    public int? Limit { get; set; }

    public MatchSortField SortBy { get; set; }
    /// <summary>
    /// Defaults to descending order, unlike DeckQuery, whose SortDescending defaults to false.
    /// </summary>
    public bool SortDescending { get; set; } = true;
}

public class MatchQueryFilter
{
    public MatchField Field { get; set; }
    public TableFilterOperator Operator { get; set; }

    public string Value { get; set; } = "";
}
