using System;
using System.Collections.Generic;
using UnityEngine;
using SQLite;

/// <summary>
/// Options for DeckTableDatabaseQuery.Query; an empty PlayerIds yields no rows, and a null Limit
/// means unlimited.
/// </summary>
public class DeckQuery
{
    public List<string> PlayerIds { get; set; } = new List<string>();

    public List<DeckQueryFilter> Filters { get; set; } = new List<DeckQueryFilter>();

    public int? Limit { get; set; }

    public DeckSortField SortBy { get; set; }
    public bool SortDescending { get; set; }
}

/// <summary>
/// One filter condition; filters in a DeckQuery are combined with AND.
/// </summary>
public class DeckQueryFilter
{
    public DeckField Field { get; set; }
    public TableFilterOperator Operator { get; set; }

    // String filters pass text directly. Numeric and date filters parse to SQLite-native values.
    public string Value { get; set; } = "";
}
