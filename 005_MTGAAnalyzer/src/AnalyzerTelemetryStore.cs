/*
 * Accumulates run statistics for the current period in memory and upserts them into the
 * AnalyzerDailySummary table of Telemetry/TelemetryOutbox.db. A period starts at 10:00 UTC each
 * day. When a run falls in a new period, the old totals are written before the new period's row is
 * loaded or created. RecordRun writes at once only for the first run of a period; otherwise data
 * reaches the database through Persist, Dispose or a period roll. The store never creates the
 * database, retries opening it on each RecordRun, and serializes all public methods on one lock.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

public sealed class AnalyzerTelemetryStore : IDisposable
{
    /// <summary>
    /// Example: 09:59 UTC still belongs to the period that began at 10:00 UTC the previous day.
    /// </summary>
    private static readonly TimeSpan PeriodBoundaryUtc = TimeSpan.FromHours(10);

    private readonly string analyzerVersion;
    private readonly string connectionString;
    private readonly string databasePath;
    private readonly object syncRoot = new();

    /// <summary>
    /// Replaced on first successful initialization and on each roll; until then it holds the
    /// constructor's placeholder.
    /// </summary>
    private AnalyzerDailySummary currentSummary;
    private bool disposed;
    /// <summary>
    /// Suppresses repeated initialization-failure messages until initialization succeeds.
    /// </summary>
    private bool initializationFailureLogged;
    private bool initialized;

    public AnalyzerTelemetryStore(string dataPath)
    {
        string telemetryPath = Path.Combine(dataPath, "Telemetry");

        databasePath = Path.Combine(telemetryPath, "TelemetryOutbox.db");
        analyzerVersion = typeof(AnalyzerTelemetryStore).Assembly.GetName().Version?.ToString() ?? "Unknown";
        // ReadWrite mode makes opening fail instead of creating a missing file; DefaultTimeout
        // sets a 2-second command timeout.
        connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWrite,
            DefaultTimeout = 2
        }.ToString();

        // Keeps the field non-null; PersistInternal skips writing until TryInitialize has replaced
        // this with the stored row.
        currentSummary = CreateSummary(GetPeriodStartUtc(DateTimeOffset.UtcNow));
        TryInitialize();
    }

    public void RecordRun(int logsProcessedCount, int matchRecordsAddedCount, bool scanFailed)
    {
        lock (syncRoot)
        {
            // Runs are dropped while the database is unavailable; each call retries
            // initialization, so counting starts once the file appears.
            if (disposed || !TryInitialize())
                return;

            try
            {
                DateTimeOffset now = DateTimeOffset.UtcNow;
                // Rolling first makes the first-run check apply to the period this run falls in.
                RollPeriodIfNeeded(now);

                bool firstRunInPeriod = currentSummary.FirstRunUtc == null;

                currentSummary.FirstRunUtc ??= now;
                currentSummary.LastRunUtc = now;
                currentSummary.AnalysisRunCount++;
                currentSummary.LogsProcessedCount += logsProcessedCount;
                currentSummary.MatchRecordsAddedCount += matchRecordsAddedCount;

                if (scanFailed)
                    currentSummary.ScanFailureCount++;

                // The first run of each period is written immediately so the row exists early;
                // later runs wait for Persist, Dispose or a roll.
                if (firstRunInPeriod)
                    PersistInternal();
            }
            catch (Exception ex)
            {
                // If loading the new period's row throws during a roll, the old summary stays in
                // place, this run is not counted, and the roll is retried next call.
                FirstStrikeLogger.WriteLine(
                    "Analyzer",
                    "Unable to record Analyzer telemetry: " + ex.Message,
                    writeToConsole: true);
            }
        }
    }

    /// <summary>
    /// Does nothing useful before initialization, because PersistInternal returns early then.
    /// </summary>
    public void Persist()
    {
        lock (syncRoot)
        {
            if (disposed)
                return;

            PersistInternal();
        }
    }

    /// <summary>
    /// Makes a final write and then marks the store disposed, so later RecordRun, Persist and
    /// Dispose calls do nothing.
    /// </summary>
    public void Dispose()
    {
        lock (syncRoot)
        {
            if (disposed)
                return;

            PersistInternal();
            disposed = true;
        }
    }

    private static AnalyzerDailySummary CreateSummary(DateTimeOffset periodStartUtc)
    {
        return new AnalyzerDailySummary { PeriodStartUtc = periodStartUtc };
    }

    /// <summary>
    /// Example: at 08:30 UTC today's 10:00 boundary is still ahead, so the period began at 10:00
    /// the previous day; at 14:00 UTC it began at 10:00 today.
    /// </summary>
    private static DateTimeOffset GetPeriodStartUtc(DateTimeOffset value)
    {
        DateTimeOffset utcValue = value.ToUniversalTime();

        DateTimeOffset todaysBoundary =
            new DateTimeOffset(utcValue.Year, utcValue.Month, utcValue.Day, 0, 0, 0, TimeSpan.Zero)
            + PeriodBoundaryUtc;

        return utcValue < todaysBoundary
            ? todaysBoundary.AddDays(-1)
            : todaysBoundary;
    }

    /// <summary>
    /// Loading the stored row lets a restart within a period continue its totals; the upsert writes
    /// absolute values, so starting from zero would overwrite them.
    /// </summary>
    private AnalyzerDailySummary LoadOrCreateSummary(DateTimeOffset periodStartUtc)
    {
        using SqliteConnection connection = new SqliteConnection(connectionString);
        connection.Open();

        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = @"
            SELECT AnalyzerVersion, FirstRunUtc, LastRunUtc, AnalyzerStartCount, AnalysisRunCount,
                   LogsProcessedCount, MatchRecordsAddedCount, ScanFailureCount
            FROM AnalyzerDailySummary
            WHERE PeriodStartUtc = $periodStartUtc;";
        // The key is the round-trip string, so it only matches rows written with the same
        // FormatDateTime output.
        command.Parameters.AddWithValue("$periodStartUtc", FormatDateTime(periodStartUtc));

        using SqliteDataReader reader = command.ExecuteReader();

        // No row yet gives a zeroed summary; callers then set the version.
        if (!reader.Read())
            return CreateSummary(periodStartUtc);

        return new AnalyzerDailySummary
        {
            PeriodStartUtc = periodStartUtc,
            AnalyzerVersion = reader.GetString(0),
            FirstRunUtc = ReadNullableDateTime(reader, 1),
            LastRunUtc = ReadNullableDateTime(reader, 2),
            AnalyzerStartCount = reader.GetInt32(3),
            AnalysisRunCount = reader.GetInt32(4),
            LogsProcessedCount = reader.GetInt32(5),
            MatchRecordsAddedCount = reader.GetInt32(6),
            ScanFailureCount = reader.GetInt32(7)
        };
    }

    private void PersistInternal()
    {
        // Guarantees the constructor placeholder never overwrites a stored row.
        if (!initialized)
            return;

        try
        {
            using SqliteConnection connection = new SqliteConnection(connectionString);
            connection.Open();

            using SqliteCommand command = connection.CreateCommand();
            // Upsert keyed on PeriodStartUtc replaces every column with the in-memory totals;
            // SQLite requires a unique index on that column for the ON CONFLICT target.
            command.CommandText = @"
                INSERT INTO AnalyzerDailySummary
                (
                    PeriodStartUtc, AnalyzerVersion, FirstRunUtc, LastRunUtc, AnalyzerStartCount,
                    AnalysisRunCount, LogsProcessedCount, MatchRecordsAddedCount, ScanFailureCount
                )
                VALUES
                (
                    $periodStartUtc, $analyzerVersion, $firstRunUtc, $lastRunUtc, $analyzerStartCount,
                    $analysisRunCount, $logsProcessedCount, $matchRecordsAddedCount, $scanFailureCount
                )
                ON CONFLICT(PeriodStartUtc) DO UPDATE SET
                    AnalyzerVersion = excluded.AnalyzerVersion,
                    FirstRunUtc = excluded.FirstRunUtc,
                    LastRunUtc = excluded.LastRunUtc,
                    AnalyzerStartCount = excluded.AnalyzerStartCount,
                    AnalysisRunCount = excluded.AnalysisRunCount,
                    LogsProcessedCount = excluded.LogsProcessedCount,
                    MatchRecordsAddedCount = excluded.MatchRecordsAddedCount,
                    ScanFailureCount = excluded.ScanFailureCount;";

            command.Parameters.AddWithValue("$periodStartUtc", FormatDateTime(currentSummary.PeriodStartUtc));
            command.Parameters.AddWithValue("$analyzerVersion", currentSummary.AnalyzerVersion);
            command.Parameters.AddWithValue("$firstRunUtc", FormatNullableDateTime(currentSummary.FirstRunUtc));
            command.Parameters.AddWithValue("$lastRunUtc", FormatNullableDateTime(currentSummary.LastRunUtc));
            command.Parameters.AddWithValue("$analyzerStartCount", currentSummary.AnalyzerStartCount);
            command.Parameters.AddWithValue("$analysisRunCount", currentSummary.AnalysisRunCount);
            command.Parameters.AddWithValue("$logsProcessedCount", currentSummary.LogsProcessedCount);
            command.Parameters.AddWithValue("$matchRecordsAddedCount", currentSummary.MatchRecordsAddedCount);
            command.Parameters.AddWithValue("$scanFailureCount", currentSummary.ScanFailureCount);

            command.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed; the totals stay in memory and are written again
            // by the next successful persist.
            FirstStrikeLogger.WriteLine(
                "Analyzer",
                "Unable to persist Analyzer telemetry: " + ex.Message,
                writeToConsole: true);
        }
    }

    /// <summary>
    /// Saving before the switch keeps the old period's last counts; AnalyzerStartCount is not
    /// raised here, so a new period counts no start for this process.
    /// </summary>
    private void RollPeriodIfNeeded(DateTimeOffset nowUtc)
    {
        DateTimeOffset periodStartUtc = GetPeriodStartUtc(nowUtc);

        if (periodStartUtc == currentSummary.PeriodStartUtc)
            return;

        PersistInternal();
        currentSummary = LoadOrCreateSummary(periodStartUtc);
        currentSummary.AnalyzerVersion = analyzerVersion;
    }

    /// <summary>
    /// The start count is raised once per store, for the period current when initialization first
    /// succeeds, because initialized then stays true.
    /// </summary>
    private bool TryInitialize()
    {
        if (initialized)
            return true;

        // A missing file is logged once and reported as failure; the check repeats on every call.
        if (!File.Exists(databasePath))
        {
            LogInitializationFailure(
                "TelemetryOutbox.db does not exist. The Dashboard must initialize telemetry before the Analyzer can record it.");
            return false;
        }

        try
        {
            DateTimeOffset periodStartUtc = GetPeriodStartUtc(DateTimeOffset.UtcNow);
            currentSummary = LoadOrCreateSummary(periodStartUtc);
            currentSummary.AnalyzerVersion = analyzerVersion;
            currentSummary.AnalyzerStartCount++;
            initialized = true;

            // The recovery message appears only if a failure was logged earlier, and re-arms
            // failure logging.
            if (initializationFailureLogged)
            {
                FirstStrikeLogger.WriteLine(
                    "Analyzer",
                    "Analyzer telemetry database is now available.",
                    writeToConsole: true);
                initializationFailureLogged = false;
            }

            return true;
        }
        catch (Exception ex)
        {
            LogInitializationFailure("Unable to open the existing Analyzer telemetry database: " + ex.Message);
            return false;
        }
    }

    private void LogInitializationFailure(string message)
    {
        if (initializationFailureLogged)
            return;

        FirstStrikeLogger.WriteLine("Analyzer", message, writeToConsole: true);
        initializationFailureLogged = true;
    }

    private static string FormatDateTime(DateTimeOffset value)
    {
        // The round-trip format in UTC yields text such as a time ending in
        // T10:00:00.0000000+00:00, which is also the row key.
        return value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
    }

    private static object FormatNullableDateTime(DateTimeOffset? value)
    {
        // Null becomes DBNull so the column stores SQL NULL rather than failing to bind.
        return value == null ? DBNull.Value : FormatDateTime(value.Value);
    }

    private static DateTimeOffset? ReadNullableDateTime(SqliteDataReader reader, int ordinal)
    {
        // RoundtripKind parses the strings from FormatDateTime back with their offset preserved.
        return reader.IsDBNull(ordinal)
            ? null
            : DateTimeOffset.Parse(
                reader.GetString(ordinal),
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind);
    }

    /// <summary>
    /// In-memory copy of one table row; counters are totals for the whole period, not per run.
    /// </summary>
    private sealed class AnalyzerDailySummary
    {
        public string AnalyzerVersion { get; set; } = "Unknown";
        public int AnalysisRunCount { get; set; }
        public int AnalyzerStartCount { get; set; }
        public DateTimeOffset? FirstRunUtc { get; set; }
        public DateTimeOffset? LastRunUtc { get; set; }
        public int LogsProcessedCount { get; set; }
        public int MatchRecordsAddedCount { get; set; }
        public DateTimeOffset PeriodStartUtc { get; set; }
        public int ScanFailureCount { get; set; }
    }
}
