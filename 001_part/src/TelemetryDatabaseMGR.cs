/*
 * Keeps a local SQLite telemetry outbox in the data path's Telemetry folder and starts a separate
 * Telemetry Manager process when none is running. Initialize calls PrepareDatabase, which in one
 * transaction creates any missing tables, keeps the single installation row current, logs a
 * startup event and stamps the schema version, and then sets initialized. The Record methods do
 * nothing until that flag is set. Each one opens its own short-lived connection, writes one row or
 * upsert, and logs rather than throws on failure. Timestamps are stored as ISO 8601 round-trip
 * text, and canvas visits are grouped into daily periods that start at 10:00 UTC.
 */
using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Debug = UnityEngine.Debug;

public class TelemetryDatabaseMGR : MonoBehaviour
{
    private const int CurrentSchemaVersion = 3;
    private const string DatabaseFileName = "TelemetryOutbox.db";

    /// <summary>
    /// Daily summary periods run from 10:00 UTC to 10:00 UTC the next day rather than from
    /// midnight.
    /// </summary>
    private static readonly TimeSpan PeriodBoundaryUtc = TimeSpan.FromHours(10);

    /// <summary>
    /// Set only after PrepareDatabase commits. A failed setup therefore leaves every Record method
    /// inert, and the next call retries from scratch.
    /// </summary>
    private bool initialized;
    private string databasePath = "";

    /// <summary>
    /// Returns false without starting the Telemetry Manager when the database cannot be prepared. A
    /// repeat call after success skips the database work but checks for the process again.
    /// </summary>
    public bool Initialize()
    {
        if (!PrepareDatabase())
            return false;

        EnsureTelemetryManagerRunning();
        return true;
    }

    public bool PrepareDatabase()
    {
        if (initialized)
            return true;

        try
        {
            AppSettings settings = ScriptMGR.Instance.settingsMGR.appSettings;
            // A blank DataPath setting falls back to the default location. The folder is created
            // first because SQLite's Create flag makes the file but not its directories.
            string dataPath = string.IsNullOrWhiteSpace(settings.DataPath) ? SettingsStore.DefaultDataPath : settings.DataPath;
            string telemetryDataPath = Path.Combine(dataPath, "Telemetry");

            databasePath = Path.Combine(telemetryDataPath, DatabaseFileName);
            Directory.CreateDirectory(telemetryDataPath);

            using SQLite.SQLiteConnection connection = new(
                databasePath,
                SQLite.SQLiteOpenFlags.ReadWrite | SQLite.SQLiteOpenFlags.Create,
                storeDateTimeAsTicks: false);

            // Runs before the transaction opens, because SQLite cannot switch into WAL inside one.
            // WAL mode persists in the file, so later connections only need to set the timeout.
            ConfigureConnection(connection);
            // Throwing here lands in the catch below, so a file with a newer schema is never
            // modified and the method returns false.
            ValidateSchemaVersion(connection);

            // The schema, installation row, startup event and version stamp commit together. If
            // any step throws, all of them roll back and initialized stays false.
            connection.RunInTransaction(() =>
            {
                CreateSchema(connection);
                EnsureInstallationRecord(connection);
                RecordDashboardStartup(connection);

                connection.Execute($"PRAGMA user_version = {CurrentSchemaVersion};");
            });

            initialized = true;
            FirstStrikeLogger.WriteLine("Dashboard", "Telemetry database initialized and Dashboard startup recorded.");
            return true;
        }
        catch (Exception ex)
        {
            Debug.LogError($"Unable to initialize telemetry database: {ex}");
            FirstStrikeLogger.WriteLine("Dashboard", $"Unable to initialize telemetry database: {ex}");
            return false;
        }
    }

    public void RecordApplicationEvent(string eventType)
    {
        // Blank event types, and calls made before initialization, are dropped silently. The
        // connection is opened without the Create flag, so it only writes into the file
        // PrepareDatabase made.
        if (!initialized || string.IsNullOrWhiteSpace(eventType))
            return;

        try
        {
            using SQLite.SQLiteConnection connection = new(
                databasePath,
                SQLite.SQLiteOpenFlags.ReadWrite,
                storeDateTimeAsTicks: false);

            // busy_timeout belongs to the connection in SQLite, so each new connection sets it
            // again to wait up to two seconds on a locked file.
            connection.ExecuteScalar<int>("PRAGMA busy_timeout = 2000;");
            connection.Execute(
                "INSERT INTO ApplicationEvents (EventUtc, Component, EventType, ComponentVersion) VALUES (?, ?, ?, ?);",
                DateTimeOffset.UtcNow.ToString("O"),
                "Dashboard",
                eventType,
                Application.version);
        }
        catch (Exception ex)
        {
            Debug.LogError($"Unable to record application telemetry event: {ex}");
            FirstStrikeLogger.WriteLine("Dashboard", $"Unable to record application telemetry event: {ex}");
        }
    }

    public void RecordCanvasVisit(string canvasName)
    {
        if (!initialized || string.IsNullOrWhiteSpace(canvasName))
            return;

        try
        {
            // The same instant feeds both the period key and the visit times, so a visit is never
            // filed under a period that does not contain it.
            DateTimeOffset now = DateTimeOffset.UtcNow;
            DateTimeOffset periodStart = GetPeriodStartUtc(now);

            using SQLite.SQLiteConnection connection = new(
                databasePath,
                SQLite.SQLiteOpenFlags.ReadWrite,
                storeDateTimeAsTicks: false);

            connection.ExecuteScalar<int>("PRAGMA busy_timeout = 2000;");
            // The first visit to a canvas in a period inserts a row with VisitCount 1 and equal
            // first and last times. Each later visit in that period keeps FirstVisitUtc, adds one
            // to the count, and overwrites LastVisitUtc and DashboardVersion; three visits give a
            // count of 3.
            connection.Execute(
                @"
                INSERT INTO DashboardCanvasDailySummary
                (
                    PeriodStartUtc, CanvasName, DashboardVersion, FirstVisitUtc, LastVisitUtc, VisitCount
                )
                VALUES (?, ?, ?, ?, ?, 1)
                ON CONFLICT(PeriodStartUtc, CanvasName) DO UPDATE SET
                    DashboardVersion = excluded.DashboardVersion,
                    LastVisitUtc = excluded.LastVisitUtc,
                    VisitCount = VisitCount + 1;",
                periodStart.ToString("O"),
                canvasName,
                Application.version,
                now.ToString("O"),
                now.ToString("O"));
        }
        catch (Exception ex)
        {
            Debug.LogError($"Unable to record canvas telemetry: {ex}");
            FirstStrikeLogger.WriteLine("Dashboard", $"Unable to record canvas telemetry: {ex}");
        }
    }

    private static void ConfigureConnection(SQLite.SQLiteConnection connection)
    {
        connection.ExecuteScalar<string>("PRAGMA journal_mode = WAL;");
        connection.ExecuteScalar<int>("PRAGMA busy_timeout = 2000;");
    }

    private static void CreateSchema(SQLite.SQLiteConnection connection)
    {
        // The CHECK on InstallationKey allows only key 1, so the table holds at most one row.
        connection.Execute(@"
            CREATE TABLE IF NOT EXISTS Installation
            (
                InstallationKey INTEGER NOT NULL PRIMARY KEY CHECK (InstallationKey = 1),
                InstallationId TEXT NOT NULL UNIQUE,
                InstalledUtc TEXT NOT NULL,
                ApplicationVersion TEXT NOT NULL
            );");

        connection.Execute(@"
            CREATE TABLE IF NOT EXISTS ApplicationEvents
            (
                EventId INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                EventUtc TEXT NOT NULL,
                Component TEXT NOT NULL,
                EventType TEXT NOT NULL,
                ComponentVersion TEXT NOT NULL
            );");

        // Keyed by period alone, giving one row per daily period. Neither this table nor the
        // analyzer table below is written by this class.
        connection.Execute(@"
            CREATE TABLE IF NOT EXISTS CollectorDailySummary
            (
                PeriodStartUtc TEXT NOT NULL PRIMARY KEY,
                CollectorVersion TEXT NOT NULL,
                FirstScanUtc TEXT,
                LastScanUtc TEXT,
                ScanCount INTEGER NOT NULL DEFAULT 0,
                LogWriteCount INTEGER NOT NULL DEFAULT 0,
                CopyFailureCount INTEGER NOT NULL DEFAULT 0,
                CollectorStartCount INTEGER NOT NULL DEFAULT 0,
                ArenaLogDetected INTEGER NOT NULL DEFAULT 0
            );");

        connection.Execute(@"
            CREATE TABLE IF NOT EXISTS AnalyzerDailySummary
            (
                PeriodStartUtc TEXT NOT NULL PRIMARY KEY,
                AnalyzerVersion TEXT NOT NULL,
                FirstRunUtc TEXT,
                LastRunUtc TEXT,
                AnalyzerStartCount INTEGER NOT NULL DEFAULT 0,
                AnalysisRunCount INTEGER NOT NULL DEFAULT 0,
                LogsProcessedCount INTEGER NOT NULL DEFAULT 0,
                MatchRecordsAddedCount INTEGER NOT NULL DEFAULT 0,
                ScanFailureCount INTEGER NOT NULL DEFAULT 0
            );");

        // The composite key gives one row per canvas per period. It is also the conflict target
        // the upsert in RecordCanvasVisit relies on.
        connection.Execute(@"
            CREATE TABLE IF NOT EXISTS DashboardCanvasDailySummary
            (
                PeriodStartUtc TEXT NOT NULL,
                CanvasName TEXT NOT NULL,
                DashboardVersion TEXT NOT NULL,
                FirstVisitUtc TEXT NOT NULL,
                LastVisitUtc TEXT NOT NULL,
                VisitCount INTEGER NOT NULL DEFAULT 0,

                PRIMARY KEY (PeriodStartUtc, CanvasName)
            );");
    }

    /// <summary>
    /// The first run inserts row 1 with a new GUID and install time. Every later run keeps both
    /// values and only refreshes ApplicationVersion.
    /// </summary>
    private static void EnsureInstallationRecord(SQLite.SQLiteConnection connection)
    {
        int existingCount = connection.ExecuteScalar<int>("SELECT COUNT(*) FROM Installation;");

        if (existingCount > 0)
        {
            connection.Execute("UPDATE Installation SET ApplicationVersion = ? WHERE InstallationKey = 1;", Application.version);
            return;
        }

        connection.Execute(
            "INSERT INTO Installation (InstallationKey, InstallationId, InstalledUtc, ApplicationVersion) VALUES (1, ?, ?, ?);",
            Guid.NewGuid().ToString("D"),
            DateTimeOffset.UtcNow.ToString("O"),
            Application.version);
    }

    /// <summary>
    /// This method is static, so it reaches RecordApplicationEvent through ScriptMGR. That event is
    /// only written because PrepareDatabase has already set initialized.
    /// </summary>
    private static void EnsureTelemetryManagerRunning()
    {
        try
        {
            if (IsTelemetryManagerRunning())
                return;

            // The executable is looked for in a Telemetry Manager folder inside the parent of
            // Application.dataPath.
            string dashboardDirectory = Path.GetDirectoryName(Application.dataPath)!;
            string executablePath = Path.Combine(dashboardDirectory, "Telemetry Manager", "FirstStrikeTelemetryManager.exe");

            if (!File.Exists(executablePath))
            {
                ScriptMGR.Instance.telemetryDatabaseMGR.RecordApplicationEvent("TelemetryManagerStartFailed");
                Debug.Log($"Telemetry Manager executable not found: {executablePath}");
                FirstStrikeLogger.WriteLine("Dashboard", $"Telemetry Manager executable not found: {executablePath}");
                return;
            }

            var startInfo = new ProcessStartInfo
            {
                FileName = executablePath,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using Process _ = Process.Start(startInfo) ?? throw new InvalidOperationException("Process.Start returned null.");
            // The using declaration only releases the Process handle when this block ends; the
            // started process keeps running.
            Debug.Log("First Strike Telemetry Manager started.");
            FirstStrikeLogger.WriteLine("Dashboard", "First Strike Telemetry Manager started.");
        }
        catch (Exception ex)
        {
            ScriptMGR.Instance.telemetryDatabaseMGR.RecordApplicationEvent("TelemetryManagerStartFailed");
            Debug.LogError($"Unable to start First Strike Telemetry Manager: {ex}");
            FirstStrikeLogger.WriteLine("Dashboard", $"Unable to start First Strike Telemetry Manager: {ex}");
        }
    }

    /// <summary>
    /// Matches by process name without the extension. Every returned Process is disposed in the
    /// finally block, even though only the count is needed.
    /// </summary>
    private static bool IsTelemetryManagerRunning()
    {
        Process[] processes = Process.GetProcessesByName("FirstStrikeTelemetryManager");

        try
        {
            return processes.Length > 0;
        }
        finally
        {
            foreach (Process process in processes)
                process.Dispose();
        }
    }

    private static void RecordDashboardStartup(SQLite.SQLiteConnection connection)
    {
        connection.Execute(
            "INSERT INTO ApplicationEvents (EventUtc, Component, EventType, ComponentVersion) VALUES (?, ?, ?, ?);",
            DateTimeOffset.UtcNow.ToString("O"),
            "Dashboard",
            "DashboardStartup",
            Application.version);
    }

    /// <summary>
    /// Example: 09:30 UTC is before today's 10:00 boundary, so the period starts at 10:00 UTC the
    /// day before. A time of 10:00 or later uses today's boundary. The result always carries a zero
    /// offset.
    /// </summary>
    private static DateTimeOffset GetPeriodStartUtc(DateTimeOffset value)
    {
        DateTimeOffset utc = value.ToUniversalTime();
        DateTimeOffset todayBoundary = new DateTimeOffset(utc.Year, utc.Month, utc.Day, 0, 0, 0, TimeSpan.Zero).Add(PeriodBoundaryUtc);

        return utc < todayBoundary ? todayBoundary.AddDays(-1) : todayBoundary;
    }

    /// <summary>
    /// Version zero and older versions pass, so a new file or an older schema goes on to
    /// CreateSchema and is stamped with the current version.
    /// </summary>
    private static void ValidateSchemaVersion(SQLite.SQLiteConnection connection)
    {
        int existingVersion = connection.ExecuteScalar<int>("PRAGMA user_version;");

        if (existingVersion > CurrentSchemaVersion)
            throw new InvalidOperationException(
                $"Telemetry database schema version {existingVersion} is newer than supported version {CurrentSchemaVersion}.");
    }
}
