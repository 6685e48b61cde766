/*
 * Turns rows of a SQLite telemetry outbox into transmission batches, and deletes those rows once a
 * batch has been acknowledged. CreateBatch reads the installation row and the oldest rows older
 * than a cutoff from four tables, all inside one transaction. RemoveAcknowledged later deletes
 * exactly those rows in a single write transaction. Each public call opens its own short-lived
 * connection through OpenConnection, so the only state kept between calls is the connection
 * string. Deletes match every column of a row as it was read, so a row that changed after being
 * read stays in the table for a later batch.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;

/// <summary>
/// Creates and removes transmission batches
/// </summary>
public sealed class TelemetryOutboxReader
{
    /// <summary>
    /// Resolved under the Telemetry subfolder of the data path given to the constructor.
    /// </summary>
    private const string DatabaseFileName = "TelemetryOutbox.db";

    // TelemetryTransmissionService repeats bounded batches until a batch is empty or the per-cycle limit is reached.
    private const int ApplicationEventLimit = 1000;
    /// <summary>
    /// Each query takes at most its cap of oldest rows, so a backlog larger than a cap drains over
    /// several consecutive batches.
    /// </summary>
    private const int CollectorDailyLimit = 366;
    private const int AnalyzerDailyLimit = 366;
    private const int CanvasDailyLimit = 2000;
    /// <summary>
    /// Base settings; OpenConnection parses this string again and replaces only the open mode on
    /// each call.
    /// </summary>
    private readonly string connectionString;

    public TelemetryOutboxReader(string dataPath)
    {
        string databasePath = Path.Combine(dataPath, "Telemetry", DatabaseFileName);
        // ReadWrite mode makes opening fail when the database file does not exist, instead of
        // creating an empty one. DefaultTimeout is the command timeout in seconds.
        connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWrite,
            DefaultTimeout = 2
        }.ToString();
    }

    /// <summary>
    /// Reads only records from before completedBeforeUtc. Later records stay in the database until the next
    /// transmission window.
    /// </summary>
    public TelemetryBatch CreateBatch(DateTimeOffset completedBeforeUtc)
    {
        using SqliteConnection connection = OpenConnection(SqliteOpenMode.ReadOnly);
        using SqliteTransaction transaction = connection.BeginTransaction();
        // Every read shares one transaction, so the installation row and all four tables come from
        // the same database state even if other connections insert rows during the reads. BatchId
        // is new on each call, so two batches built from the same rows still carry different ids.
        TelemetryBatch batch = new()
        {
            BatchId = Guid.NewGuid().ToString("D"),
            CreatedUtc = FormatDateTime(DateTimeOffset.UtcNow),
            Installation = ReadInstallation(connection, transaction),
            ApplicationEvents = ReadApplicationEvents(connection, transaction, completedBeforeUtc),
            CollectorDaily = ReadCollectorDaily(connection, transaction, completedBeforeUtc),
            AnalyzerDaily = ReadAnalyzerDaily(connection, transaction, completedBeforeUtc),
            DashboardCanvasDaily = ReadCanvasDaily(connection, transaction, completedBeforeUtc)
        };
        // Commit only ends the read transaction; nothing was written.
        transaction.Commit();
        return batch;
    }

    /// <summary>
    /// Reads the Installation row, which the schedule needs for the installation's transmission time.
    /// </summary>
    public TelemetryInstallation ReadInstallation()
    {
        using SqliteConnection connection = OpenConnection(SqliteOpenMode.ReadOnly);
        using SqliteTransaction transaction = connection.BeginTransaction();
        return ReadInstallation(connection, transaction);
    }

    /// <summary>
    /// Expects a batch previously returned by CreateBatch. All four table deletes commit together,
    /// and if any command throws, the transaction is disposed uncommitted and no rows are removed.
    /// A row that is already gone matches nothing, so repeating this for the same batch has no
    /// further effect.
    /// </summary>
    public void RemoveAcknowledged(TelemetryBatch batch)
    {
        using SqliteConnection connection = OpenConnection(SqliteOpenMode.ReadWrite);
        using SqliteTransaction transaction = connection.BeginTransaction();
        RemoveApplicationEvents(connection, transaction, batch.ApplicationEvents);
        RemoveCollectorDaily(connection, transaction, batch.CollectorDaily);
        RemoveAnalyzerDaily(connection, transaction, batch.AnalyzerDaily);
        RemoveCanvasDaily(connection, transaction, batch.DashboardCanvasDaily);
        transaction.Commit();
    }

    private SqliteConnection OpenConnection(SqliteOpenMode mode)
    {
        // The open mode is chosen per call: ReadOnly for batch reads and ReadWrite for deletes.
        SqliteConnection connection = new(new SqliteConnectionStringBuilder(connectionString) { Mode = mode }.ToString());
        connection.Open();
        using SqliteCommand command = connection.CreateCommand();
        // For up to 2000 ms SQLite keeps retrying while another connection holds a lock, instead
        // of failing at once with a busy error.
        command.CommandText = "PRAGMA busy_timeout = 2000;";
        command.ExecuteNonQuery();
        return connection;
    }

    private static TelemetryInstallation ReadInstallation(SqliteConnection connection, SqliteTransaction transaction)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // Only the row with key 1 is read, so the table is treated as holding a single
        // installation.
        command.CommandText = "SELECT InstallationId, InstalledUtc, ApplicationVersion FROM Installation WHERE InstallationKey = 1;";
        using SqliteDataReader reader = command.ExecuteReader();
        if (!reader.Read())
        {
            // CreateBatch also calls this, so no batch can be built while the row is missing.
            throw new InvalidOperationException("The telemetry Installation record is missing.");
        }
        return new TelemetryInstallation
        {
            InstallationId = reader.GetString(0),
            InstalledUtc = reader.GetString(1),
            ApplicationVersion = reader.GetString(2)
        };
    }

    private static List<TelemetryApplicationEvent> ReadApplicationEvents(
        SqliteConnection connection,
        SqliteTransaction transaction,
        DateTimeOffset completedBeforeUtc)
    {
        List<TelemetryApplicationEvent> result = new();
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // EventUtc is compared as text, so the cutoff orders correctly only when stored values use
        // the same format that FormatDateTime produces. ORDER BY EventId with LIMIT makes each
        // batch take the lowest ids first, and a repeated call returns the same prefix.
        command.CommandText = """
            SELECT EventId, EventUtc, Component, EventType, ComponentVersion
            FROM ApplicationEvents
            WHERE EventUtc < $completedBeforeUtc
            ORDER BY EventId
            LIMIT $limit;
            """;
        command.Parameters.AddWithValue("$completedBeforeUtc", FormatDateTime(completedBeforeUtc));
        command.Parameters.AddWithValue("$limit", ApplicationEventLimit);
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            result.Add(new TelemetryApplicationEvent
            {
                EventId = reader.GetInt64(0),
                EventUtc = reader.GetString(1),
                Component = reader.GetString(2),
                EventType = reader.GetString(3),
                ComponentVersion = reader.GetString(4)
            });
        }
        return result;
    }

    private static List<TelemetryCollectorDaily> ReadCollectorDaily(
        SqliteConnection connection,
        SqliteTransaction transaction,
        DateTimeOffset completedBeforeUtc)
    {
        List<TelemetryCollectorDaily> result = new();
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT PeriodStartUtc, CollectorVersion, FirstScanUtc, LastScanUtc, ScanCount,
                   LogWriteCount, CopyFailureCount, CollectorStartCount, ArenaLogDetected
            FROM CollectorDailySummary
            WHERE PeriodStartUtc < $completedBeforeUtc
            ORDER BY PeriodStartUtc
            LIMIT $limit;
            """;
        command.Parameters.AddWithValue("$completedBeforeUtc", FormatDateTime(completedBeforeUtc));
        command.Parameters.AddWithValue("$limit", CollectorDailyLimit);
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Any nonzero integer in ArenaLogDetected reads as true. The two scan times may be
            // NULL and become null strings.
            result.Add(new TelemetryCollectorDaily
            {
                PeriodStartUtc = reader.GetString(0),
                CollectorVersion = reader.GetString(1),
                FirstScanUtc = ReadNullableString(reader, 2),
                LastScanUtc = ReadNullableString(reader, 3),
                ScanCount = reader.GetInt64(4),
                LogWriteCount = reader.GetInt64(5),
                CopyFailureCount = reader.GetInt64(6),
                CollectorStartCount = reader.GetInt64(7),
                ArenaLogDetected = reader.GetInt64(8) != 0
            });
        }
        return result;
    }

    private static List<TelemetryAnalyzerDaily> ReadAnalyzerDaily(
        SqliteConnection connection,
        SqliteTransaction transaction,
        DateTimeOffset completedBeforeUtc)
    {
        List<TelemetryAnalyzerDaily> result = new();
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT PeriodStartUtc, AnalyzerVersion, FirstRunUtc, LastRunUtc, AnalyzerStartCount,
                   AnalysisRunCount, LogsProcessedCount, MatchRecordsAddedCount, ScanFailureCount
            FROM AnalyzerDailySummary
            WHERE PeriodStartUtc < $completedBeforeUtc
            ORDER BY PeriodStartUtc
            LIMIT $limit;
            """;
        command.Parameters.AddWithValue("$completedBeforeUtc", FormatDateTime(completedBeforeUtc));
        command.Parameters.AddWithValue("$limit", AnalyzerDailyLimit);
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            result.Add(new TelemetryAnalyzerDaily
            {
                PeriodStartUtc = reader.GetString(0),
                AnalyzerVersion = reader.GetString(1),
                FirstRunUtc = ReadNullableString(reader, 2),
                LastRunUtc = ReadNullableString(reader, 3),
                AnalyzerStartCount = reader.GetInt64(4),
                AnalysisRunCount = reader.GetInt64(5),
                LogsProcessedCount = reader.GetInt64(6),
                MatchRecordsAddedCount = reader.GetInt64(7),
                ScanFailureCount = reader.GetInt64(8)
            });
        }
        return result;
    }

    private static List<TelemetryDashboardCanvasDaily> ReadCanvasDaily(
        SqliteConnection connection,
        SqliteTransaction transaction,
        DateTimeOffset completedBeforeUtc)
    {
        List<TelemetryDashboardCanvasDaily> result = new();
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // Sorting by period and then by canvas name gives a stable order, so the cap always cuts
        // the same prefix of rows.
        command.CommandText = """
            SELECT PeriodStartUtc, CanvasName, DashboardVersion, FirstVisitUtc, LastVisitUtc, VisitCount
            FROM DashboardCanvasDailySummary
            WHERE PeriodStartUtc < $completedBeforeUtc
            ORDER BY PeriodStartUtc, CanvasName
            LIMIT $limit;
            """;
        command.Parameters.AddWithValue("$completedBeforeUtc", FormatDateTime(completedBeforeUtc));
        command.Parameters.AddWithValue("$limit", CanvasDailyLimit);
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            result.Add(new TelemetryDashboardCanvasDaily
            {
                PeriodStartUtc = reader.GetString(0),
                CanvasName = reader.GetString(1),
                DashboardVersion = reader.GetString(2),
                FirstVisitUtc = reader.GetString(3),
                LastVisitUtc = reader.GetString(4),
                VisitCount = reader.GetInt64(5)
            });
        }
        return result;
    }

    private static void RemoveApplicationEvents(SqliteConnection connection, SqliteTransaction transaction, List<TelemetryApplicationEvent> rows)
    {
        foreach (TelemetryApplicationEvent row in rows)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            // The row must match all five values, not just EventId, before it is deleted.
            command.CommandText = """
                DELETE FROM ApplicationEvents
                WHERE EventId = $eventId
                  AND EventUtc = $eventUtc
                  AND Component = $component
                  AND EventType = $eventType
                  AND ComponentVersion = $componentVersion;
                """;
            command.Parameters.AddWithValue("$eventId", row.EventId);
            command.Parameters.AddWithValue("$eventUtc", row.EventUtc);
            command.Parameters.AddWithValue("$component", row.Component);
            command.Parameters.AddWithValue("$eventType", row.EventType);
            command.Parameters.AddWithValue("$componentVersion", row.ComponentVersion);
            command.ExecuteNonQuery();
        }
    }

    private static void RemoveCollectorDaily(SqliteConnection connection, SqliteTransaction transaction, List<TelemetryCollectorDaily> rows)
    {
        foreach (TelemetryCollectorDaily row in rows)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            // IS is used for the nullable scan times because "=" never matches NULL, and a row
            // read with a NULL time would otherwise never be deleted.
            command.CommandText = """
                DELETE FROM CollectorDailySummary
                WHERE PeriodStartUtc = $periodStartUtc
                  AND CollectorVersion = $collectorVersion
                  AND FirstScanUtc IS $firstScanUtc
                  AND LastScanUtc IS $lastScanUtc
                  AND ScanCount = $scanCount
                  AND LogWriteCount = $logWriteCount
                  AND CopyFailureCount = $copyFailureCount
                  AND CollectorStartCount = $collectorStartCount
                  AND ArenaLogDetected = $arenaLogDetected;
                """;
            command.Parameters.AddWithValue("$periodStartUtc", row.PeriodStartUtc);
            command.Parameters.AddWithValue("$collectorVersion", row.CollectorVersion);
            // A null string is sent as DBNull so that the IS comparison sees SQL NULL.
            command.Parameters.AddWithValue("$firstScanUtc", row.FirstScanUtc ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$lastScanUtc", row.LastScanUtc ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$scanCount", row.ScanCount);
            command.Parameters.AddWithValue("$logWriteCount", row.LogWriteCount);
            command.Parameters.AddWithValue("$copyFailureCount", row.CopyFailureCount);
            command.Parameters.AddWithValue("$collectorStartCount", row.CollectorStartCount);
            // The boolean is turned back into the 1 or 0 stored in the table so the equality can
            // match.
            command.Parameters.AddWithValue("$arenaLogDetected", row.ArenaLogDetected ? 1 : 0);
            command.ExecuteNonQuery();
        }
    }

    private static void RemoveAnalyzerDaily(SqliteConnection connection, SqliteTransaction transaction, List<TelemetryAnalyzerDaily> rows)
    {
        foreach (TelemetryAnalyzerDaily row in rows)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            // As in the collector delete, IS lets a NULL first or last run time match a null value
            // that was read.
            command.CommandText = """
                DELETE FROM AnalyzerDailySummary
                WHERE PeriodStartUtc = $periodStartUtc
                  AND AnalyzerVersion = $analyzerVersion
                  AND FirstRunUtc IS $firstRunUtc
                  AND LastRunUtc IS $lastRunUtc
                  AND AnalyzerStartCount = $analyzerStartCount
                  AND AnalysisRunCount = $analysisRunCount
                  AND LogsProcessedCount = $logsProcessedCount
                  AND MatchRecordsAddedCount = $matchRecordsAddedCount
                  AND ScanFailureCount = $scanFailureCount;
                """;
            command.Parameters.AddWithValue("$periodStartUtc", row.PeriodStartUtc);
            command.Parameters.AddWithValue("$analyzerVersion", row.AnalyzerVersion);
            command.Parameters.AddWithValue("$firstRunUtc", row.FirstRunUtc ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$lastRunUtc", row.LastRunUtc ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$analyzerStartCount", row.AnalyzerStartCount);
            command.Parameters.AddWithValue("$analysisRunCount", row.AnalysisRunCount);
            command.Parameters.AddWithValue("$logsProcessedCount", row.LogsProcessedCount);
            command.Parameters.AddWithValue("$matchRecordsAddedCount", row.MatchRecordsAddedCount);
            command.Parameters.AddWithValue("$scanFailureCount", row.ScanFailureCount);
            command.ExecuteNonQuery();
        }
    }

    private static void RemoveCanvasDaily(SqliteConnection connection, SqliteTransaction transaction, List<TelemetryDashboardCanvasDaily> rows)
    {
        foreach (TelemetryDashboardCanvasDaily row in rows)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            // Plain "=" is used here because ReadCanvasDaily reads every one of these columns as a
            // non-null string.
            command.CommandText = """
                DELETE FROM DashboardCanvasDailySummary
                WHERE PeriodStartUtc = $periodStartUtc
                  AND CanvasName = $canvasName
                  AND DashboardVersion = $dashboardVersion
                  AND FirstVisitUtc = $firstVisitUtc
                  AND LastVisitUtc = $lastVisitUtc
                  AND VisitCount = $visitCount;
                """;
            command.Parameters.AddWithValue("$periodStartUtc", row.PeriodStartUtc);
            command.Parameters.AddWithValue("$canvasName", row.CanvasName);
            command.Parameters.AddWithValue("$dashboardVersion", row.DashboardVersion);
            command.Parameters.AddWithValue("$firstVisitUtc", row.FirstVisitUtc);
            command.Parameters.AddWithValue("$lastVisitUtc", row.LastVisitUtc);
            command.Parameters.AddWithValue("$visitCount", row.VisitCount);
            command.ExecuteNonQuery();
        }
    }

    private static string FormatDateTime(DateTimeOffset value)
    {
        // Converts to UTC and then formats with "O" in the invariant culture, giving a fixed-width
        // yyyy-MM-ddTHH:mm:ss.fffffff+00:00 text whose string order follows time order.
        return value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
    }

    private static string? ReadNullableString(SqliteDataReader reader, int ordinal)
    {
        // Maps SQL NULL to null; any other value is read as a string.
        return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
    }
}
