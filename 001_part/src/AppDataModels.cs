/// <summary>
/// Plain data holders with settable properties and no behaviour: required text starts as an empty
/// string so it is not null unless something assigns null, and values that may be absent are
/// declared nullable so they stay distinct from zero or empty.
/// </summary>
public class HistoricalDataSourceRecord
{
    public string SourceID { get; set; } = "";
    public string SourceName { get; set; } = "";
    public string Status { get; set; } = "";
    public bool IsDefault { get; set; }
    public bool IsIncluded { get; set; }
}

public class RatingSyncRecord
{
    public string FirstStrikeUserID { get; set; } = "";
    public string RatingType { get; set; } = "";
    public string TargetID { get; set; } = "";
    public int DesiredRating { get; set; }
    public string OperationID { get; set; } = "";
    /// <summary>
    /// The timestamp is held as text, not a DateTime, so no parsing or time-zone conversion happens
    /// in this model.
    /// </summary>
    public string UpdatedAtUtc { get; set; } = "";
}

/// <summary>
/// Counts are nullable, so an unset value such as GameWins stays null rather than reading as 0
/// wins.
/// </summary>
public class HistoricalDataEntryRecord
{
    public string EntryID { get; set; } = "";
    public string SourceID { get; set; } = "";
    public string? ArenaDeckID { get; set; }
    public int? ArenaDeckVersion { get; set; }
    public string? UserDeckID { get; set; }
    public string? Format { get; set; }
    public string? Date { get; set; }
    public string? EarlyDate { get; set; }
    public string? LateDate { get; set; }
    public int? GamesPlayed { get; set; }
    public int? GameWins { get; set; }
    public int? GameLosses { get; set; }
    public int? GameDraws { get; set; }
    public int? MatchGroupsPlayed { get; set; }
    public int? MatchGroupWins { get; set; }
    public int? MatchGroupLosses { get; set; }
    public int? MatchGroupDraws { get; set; }
    public string? SourceNote { get; set; }
    /// <summary>
    /// Starts as "Active" instead of empty, so a new entry has a status before anything assigns
    /// one.
    /// </summary>
    public string Status { get; set; } = "Active";
    public string CreatedAt { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
}

public class UserDeckRecord
{
    public string UserDeckID { get; set; } = "";
    public string DeckName { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
}
