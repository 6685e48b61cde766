/*
 * Counts Collector scans per daily period and keeps one summary row per period in an SQLite
 * database that must already exist. Running totals live in an in-memory summary that RecordScan
 * updates. PersistInternal upserts the whole row on a summary's first scan, on period rollover, on
 * Persist and on Dispose. TryInitialize loads the current period's row and is retried on each scan
 * until the database opens, so a database created later is still picked up. All public methods
 * lock syncRoot and do nothing after Dispose.
 */
using System;
using System.Data.Common;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;

public sealed class CollectorTelemetryStore : IDisposable
{
    /// <summary>
    /// Periods start at 10:00 UTC instead of midnight, and GetPeriodStartUtc maps each instant to
    /// the latest such boundary.
    /// </summary>
    private static readonly TimeSpan PeriodBoundaryUtc = TimeSpan.FromHours(10);

    private readonly string collectorVersion;
    private readonly string connectionString;
    private readonly string databasePath;
    private CollectorDailySummary currentSummary;
    private bool disposed;
    private bool initializationFailureLogged;
    private bool initialized;
    private readonly object syncRoot = new();

    public CollectorTelemetryStore(string dataPath)
    {
        var telemetryFolder = Path.Combine(dataPath, "Telemetry");
        databasePath = Path.Combine(telemetryFolder, "TelemetryOutbox.db");
        // Written into every summary row, with "Unknown" when the assembly has no version.
        collectorVersion = typeof(CollectorTelemetryStore).Assembly.GetName().Version?.ToString() ?? "Unknown";

        // ReadWrite mode opens an existing file but does not create one, so Open fails on a
        // missing database; TryInitialize checks for the file first to log a specific message.
        // DefaultTimeout is in seconds.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWrite,
            DefaultTimeout = 2
        };
        connectionString = builder.ToString();

        // Seeds a blank summary so the field is never null, even while the database cannot be
        // opened.
        currentSummary = CreateSummary(GetPeriodStartUtc(DateTimeOffset.UtcNow));
        // A failure here is logged, not thrown, and RecordScan retries later.
        TryInitialize();
    }

    public void Dispose()
    {
        lock (this.syncRoot)
        {
            if (this.disposed)
            {
                return;
            }

            // Writes the latest totals before marking disposed, so no counted scans are lost on
            // shutdown.
            this.PersistInternal();
            this.disposed = true;
        }
    }

    public void Persist()
    {
        lock (this.syncRoot)
        {
            if (this.disposed)
            {
                return;
            }

            this.PersistInternal();
        }
    }

    public void RecordScan(bool arenaLogDetected, bool logWritten, bool copyFailed)
    {
        lock (this.syncRoot)
        {
            if (this.disposed)
            {
                return;
            }

            // Until the database opens, scans are dropped and not counted.
            if (!this.TryInitialize())
            {
                return;
            }

            try
            {
                var nowUtc = DateTimeOffset.UtcNow;
                // Rolling first puts this scan in the period it belongs to, not the previous one.
                this.RollPeriodIfNeeded(nowUtc);

                var firstScan = this.currentSummary.FirstScanUtc is null;
                this.currentSummary.FirstScanUtc ??= nowUtc;
                this.currentSummary.LastScanUtc = nowUtc;
                this.currentSummary.ScanCount++;
                // Sticky flag: once any scan in the period sees the log, it stays true.
                this.currentSummary.ArenaLogDetected |= arenaLogDetected;

                if (logWritten)
                {
                    this.currentSummary.LogWriteCount++;
                }

                if (copyFailed)
                {
                    this.currentSummary.CopyFailureCount++;
                }

                // Only a summary's first scan is written at once, so the row shows up early; later
                // scans stay in memory until Persist, Dispose or a rollover.
                if (firstScan)
                {
                    this.PersistInternal();
                }
            }
            catch (Exception exception)
            {
                CollectorLogger.WriteLine("Unable to record Collector telemetry: " + exception.Message);
            }
        }
    }

    private static CollectorDailySummary CreateSummary(DateTimeOffset periodStartUtc)
    {
        return new CollectorDailySummary
        {
            PeriodStartUtc = periodStartUtc
        };
    }

    /// <summary>
    /// Example: 09:30 UTC is before that day's 10:00 boundary, so its period began at 10:00 the
    /// previous day, while 14:00 UTC maps to 10:00 the same day. Input is converted to UTC, so the
    /// result is always at offset zero.
    /// </summary>
    private static DateTimeOffset GetPeriodStartUtc(DateTimeOffset value)
    {
        var universal = value.ToUniversalTime();
        var boundary = new DateTimeOffset(
            universal.Year,
            universal.Month,
            universal.Day,
            0,
            0,
            0,
            TimeSpan.Zero).Add(PeriodBoundaryUtc);

        return universal >= boundary
            ? boundary
            : boundary.AddDays(-1);
    }

    /// <summary>
    /// Exceptions from opening or reading reach the caller, which catches them. Without a matching
    /// row a blank summary is returned; with one, counts continue from the stored totals, for
    /// example after a restart within the period.
    /// </summary>
    private CollectorDailySummary LoadOrCreateSummary(DateTimeOffset periodStartUtc)
    {
        using var connection = new SqliteConnection(connectionString);
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText = @"
            SELECT CollectorVersion, FirstScanUtc, LastScanUtc, ScanCount, LogWriteCount,
                   CopyFailureCount, CollectorStartCount, ArenaLogDetected
            FROM CollectorDailySummary
            WHERE PeriodStartUtc = $periodStartUtc;";

        // The lookup compares text, so the key must match what PersistInternal writes; both go
        // through FormatDateTime.
        command.Parameters.AddWithValue("$periodStartUtc", FormatDateTime(periodStartUtc));
        using var reader = command.ExecuteReader();

        if (!reader.Read())
        {
            return CreateSummary(periodStartUtc);
        }

        return new CollectorDailySummary
        {
            PeriodStartUtc = periodStartUtc,
            CollectorVersion = reader.GetString(0),
            FirstScanUtc = ReadNullableDateTime(reader, 1),
            LastScanUtc = ReadNullableDateTime(reader, 2),
            ScanCount = reader.GetInt32(3),
            LogWriteCount = reader.GetInt32(4),
            CopyFailureCount = reader.GetInt32(5),
            CollectorStartCount = reader.GetInt32(6),
            ArenaLogDetected = reader.GetInt32(7) != 0
        };
    }

    /// <summary>
    /// Skipped before initialization, because currentSummary is then the constructor's blank seed
    /// and upserting it could replace a stored row with zeros. Errors are logged and swallowed.
    /// </summary>
    private void PersistInternal()
    {
        if (!this.initialized)
        {
            return;
        }

        try
        {
            using var connection = new SqliteConnection(this.connectionString);
            connection.Open();

            using var command = connection.CreateCommand();
            // The upsert on PeriodStartUtc needs a unique constraint on that column. Every column
            // is overwritten with the in-memory values, so the summary must already include any
            // stored totals.
            command.CommandText = @"
                INSERT INTO CollectorDailySummary
                (
                    PeriodStartUtc, CollectorVersion, FirstScanUtc, LastScanUtc, ScanCount,
                    LogWriteCount, CopyFailureCount, CollectorStartCount, ArenaLogDetected
                )
                VALUES
                (
                    $periodStartUtc, $collectorVersion, $firstScanUtc, $lastScanUtc, $scanCount,
                    $logWriteCount, $copyFailureCount, $collectorStartCount, $arenaLogDetected
                )
                ON CONFLICT(PeriodStartUtc) DO UPDATE SET
                    CollectorVersion = excluded.CollectorVersion,
                    FirstScanUtc = excluded.FirstScanUtc,
                    LastScanUtc = excluded.LastScanUtc,
                    ScanCount = excluded.ScanCount,
                    LogWriteCount = excluded.LogWriteCount,
                    CopyFailureCount = excluded.CopyFailureCount,
                    CollectorStartCount = excluded.CollectorStartCount,
                    ArenaLogDetected = excluded.ArenaLogDetected;";

            command.Parameters.AddWithValue("$periodStartUtc", FormatDateTime(this.currentSummary.PeriodStartUtc));
            command.Parameters.AddWithValue("$collectorVersion", this.currentSummary.CollectorVersion);
            command.Parameters.AddWithValue("$firstScanUtc", FormatNullableDateTime(this.currentSummary.FirstScanUtc));
            command.Parameters.AddWithValue("$lastScanUtc", FormatNullableDateTime(this.currentSummary.LastScanUtc));
            command.Parameters.AddWithValue("$scanCount", this.currentSummary.ScanCount);
            command.Parameters.AddWithValue("$logWriteCount", this.currentSummary.LogWriteCount);
            command.Parameters.AddWithValue("$copyFailureCount", this.currentSummary.CopyFailureCount);
            command.Parameters.AddWithValue("$collectorStartCount", this.currentSummary.CollectorStartCount);
            command.Parameters.AddWithValue("$arenaLogDetected", this.currentSummary.ArenaLogDetected ? 1 : 0);

            command.ExecuteNonQuery();
        }
        catch (Exception exception)
        {
            CollectorLogger.WriteLine("Unable to persist Collector telemetry: " + exception.Message);
        }
    }

    private void RollPeriodIfNeeded(DateTimeOffset nowUtc)
    {
        var periodStartUtc = GetPeriodStartUtc(nowUtc);
        if (periodStartUtc == this.currentSummary.PeriodStartUtc)
        {
            return;
        }

        // Saves the ending period before currentSummary is replaced; otherwise the counts since
        // the last write would be lost.
        this.PersistInternal();
        // Rollover does not increment CollectorStartCount; only TryInitialize does.
        this.currentSummary = this.LoadOrCreateSummary(periodStartUtc);
        this.currentSummary.CollectorVersion = this.collectorVersion;
    }

    private bool TryInitialize()
    {
        // After the first success this returns at once, so loading and the start count happen once
        // per instance.
        if (this.initialized)
        {
            return true;
        }

        if (!File.Exists(this.databasePath))
        {
            LogInitializationFailure("TelemetryOutbox.db does not exist. The Dashboard must initialize telemetry before the Collector can record it.");
            return false;
        }

        try
        {
            var nowUtc = DateTimeOffset.UtcNow;
            this.currentSummary = this.LoadOrCreateSummary(GetPeriodStartUtc(nowUtc));
            this.currentSummary.CollectorVersion = this.collectorVersion;
            // Counts this start in whichever period is current when initialization finally
            // succeeds.
            this.currentSummary.CollectorStartCount++;
            this.initialized = true;

            if (this.initializationFailureLogged)
            {
                CollectorLogger.WriteLine("Collector telemetry database is now available.");
                this.initializationFailureLogged = false;
            }

            return true;
        }
        catch (Exception exception)
        {
            LogInitializationFailure("Unable to open the existing Collector telemetry database: " + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Logs only the first failure, so retrying on every scan does not repeat the message.
    /// </summary>
    private void LogInitializationFailure(string message)
    {
        if (this.initializationFailureLogged)
        {
            return;
        }

        CollectorLogger.WriteLine(message);
        this.initializationFailureLogged = true;
    }

    /// <summary>
    /// Converted to UTC and formatted as round-trip "O" in invariant culture, so equal instants
    /// give identical strings, e.g. a 10:00 boundary ends in "T10:00:00.0000000+00:00".
    /// </summary>
    private static string FormatDateTime(DateTimeOffset value)
    {
        return value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
    }

    private static object FormatNullableDateTime(DateTimeOffset? value)
    {
        // SQL NULL is passed as DBNull.Value.
        return value is null ? DBNull.Value : FormatDateTime(value.Value);
    }

    private static DateTimeOffset? ReadNullableDateTime(SqliteDataReader reader, int ordinal)
    {
        if (reader.IsDBNull(ordinal))
        {
            return null;
        }

        return DateTimeOffset.Parse(
            reader.GetString(ordinal),
            CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind);
    }

    private sealed class CollectorDailySummary
    {
        public bool ArenaLogDetected { get; set; }

        public int CollectorStartCount { get; set; }

        public string CollectorVersion { get; set; } = "Unknown";

        public int CopyFailureCount { get; set; }

        public DateTimeOffset? FirstScanUtc { get; set; }

        public DateTimeOffset? LastScanUtc { get; set; }

        public int LogWriteCount { get; set; }

        public DateTimeOffset PeriodStartUtc { get; set; }

        public int ScanCount { get; set; }
    }
}
