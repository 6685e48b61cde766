/// <summary>
/// Totals and database update flags produced by one scan run.
/// </summary>
public sealed class AnalyzerScanResult
{
    public int LogsProcessedCount { get; set; }
    public int MatchRecordsAddedCount { get; set; }
    public DatabaseUpdateType Updates { get; set; }
}
