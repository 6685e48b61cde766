/// <summary>
/// One transmission: the installation and the outbox rows read for it. The time fields stay the
/// outbox's ISO "O" text, because acknowledged rows are deleted by exact match.
/// </summary>
public sealed class TelemetryBatch
{
    /// <summary>
    /// PendingTelemetryBatchStore calls JsonSerializer with default options, so these property
    /// names become the JSON keys exactly as spelled, both in the sent body and in the pending
    /// file. TelemetryClient compares the acknowledgement's "BatchId" with this value by exact
    /// string match.
    /// </summary>
    public string BatchId { get; set; } = "";
    public string CreatedUtc { get; set; } = "";
    /// <summary>
    /// Every collection starts out non-null, so a newly built batch serializes empty arrays.
    /// RecordCount can also add the four Count values without null checks.
    /// </summary>
    public TelemetryInstallation Installation { get; set; } = new();
    public List<TelemetryApplicationEvent> ApplicationEvents { get; set; } = new();
    public List<TelemetryCollectorDaily> CollectorDaily { get; set; } = new();
    public List<TelemetryAnalyzerDaily> AnalyzerDaily { get; set; } = new();
    public List<TelemetryDashboardCanvasDaily> DashboardCanvasDaily { get; set; } = new();

    /// <summary>
    /// Counts the outbox rows; the installation is not one, so a heartbeat batch counts 0.
    /// </summary>
    public int RecordCount => ApplicationEvents.Count + CollectorDaily.Count + AnalyzerDaily.Count + DashboardCanvasDaily.Count;
}

public sealed class TelemetryInstallation
{
    public string InstallationId { get; set; } = "";
    public string InstalledUtc { get; set; } = "";
    public string ApplicationVersion { get; set; } = "";
}

public sealed class TelemetryApplicationEvent
{
    /// <summary>
    /// This is a long, so ids beyond the int range still fit. It is serialized as a JSON number,
    /// not as text like the time fields.
    /// </summary>
    public long EventId { get; set; }
    public string EventUtc { get; set; } = "";
    public string Component { get; set; } = "";
    public string EventType { get; set; } = "";
    public string ComponentVersion { get; set; } = "";
}

public sealed class TelemetryCollectorDaily
{
    public string PeriodStartUtc { get; set; } = "";
    public string CollectorVersion { get; set; } = "";
    /// <summary>
    /// Unlike PeriodStartUtc and CollectorVersion, these two are nullable, so an unset value
    /// serializes as JSON null rather than an empty string.
    /// </summary>
    public string? FirstScanUtc { get; set; }
    public string? LastScanUtc { get; set; }
    public long ScanCount { get; set; }
    public long LogWriteCount { get; set; }
    public long CopyFailureCount { get; set; }
    public long CollectorStartCount { get; set; }
    public bool ArenaLogDetected { get; set; }
}

public sealed class TelemetryAnalyzerDaily
{
    public string PeriodStartUtc { get; set; } = "";
    public string AnalyzerVersion { get; set; } = "";
    /// <summary>
    /// These are nullable like the collector's scan times. The dashboard rows below instead keep
    /// non-null visit times that default to empty text.
    /// </summary>
    public string? FirstRunUtc { get; set; }
    public string? LastRunUtc { get; set; }
    public long AnalyzerStartCount { get; set; }
    public long AnalysisRunCount { get; set; }
    public long LogsProcessedCount { get; set; }
    public long MatchRecordsAddedCount { get; set; }
    public long ScanFailureCount { get; set; }
}

public sealed class TelemetryDashboardCanvasDaily
{
    public string PeriodStartUtc { get; set; } = "";
    public string CanvasName { get; set; } = "";
    public string DashboardVersion { get; set; } = "";
    public string FirstVisitUtc { get; set; } = "";
    public string LastVisitUtc { get; set; } = "";
    public long VisitCount { get; set; }
}
