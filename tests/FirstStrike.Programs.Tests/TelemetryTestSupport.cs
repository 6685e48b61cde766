/*
 * Supplies two fixtures for the telemetry tests: a SQLite outbox file laid out like the one the
 * programs share, and the backend program hosted inside the test process. TelemetryOutbox creates
 * the schema and the installation row in its constructor, AddPeriod seeds rows, and Periods and
 * EventCount read back what a send left behind; each call opens and closes its own connection.
 * TelemetryBackend is built and started through StartAsync, exposes the URL to post to and the
 * batches it stored, and deletes its storage folder when disposed.
 */
using System.Net;
using System.Net.Sockets;
using FirstStrike.Backend;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;

/// <summary>
/// A telemetry outbox made with the schema the Dashboard creates (TelemetryDatabaseMGR), with rows
/// written as the Dashboard, Collector and Analyzer write them.
/// </summary>
public sealed class TelemetryOutbox
{
    private readonly string connectionString;

    public TelemetryOutbox(string dataPath, DateTimeOffset installedUtc)
    {
        string folder = Directory.CreateDirectory(Path.Combine(dataPath, "Telemetry")).FullName;
        // Pooling is off so each closed connection releases the database file before another
        // process or the folder cleanup needs it.
        connectionString = new SqliteConnectionStringBuilder { DataSource = Path.Combine(folder, "TelemetryOutbox.db"), Pooling = false }.ToString();
        // The tables are created without IF NOT EXISTS, so a second outbox on the same data path
        // fails here. The CHECK on InstallationKey allows only one installation row, and
        // user_version marks the schema as version 3.
        Execute("""
            PRAGMA journal_mode = WAL;
            CREATE TABLE Installation (InstallationKey INTEGER NOT NULL PRIMARY KEY CHECK (InstallationKey = 1), InstallationId TEXT NOT NULL UNIQUE, InstalledUtc TEXT NOT NULL, ApplicationVersion TEXT NOT NULL);
            CREATE TABLE ApplicationEvents (EventId INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, EventUtc TEXT NOT NULL, Component TEXT NOT NULL, EventType TEXT NOT NULL, ComponentVersion TEXT NOT NULL);
            CREATE TABLE CollectorDailySummary (PeriodStartUtc TEXT NOT NULL PRIMARY KEY, CollectorVersion TEXT NOT NULL, FirstScanUtc TEXT, LastScanUtc TEXT, ScanCount INTEGER NOT NULL DEFAULT 0, LogWriteCount INTEGER NOT NULL DEFAULT 0, CopyFailureCount INTEGER NOT NULL DEFAULT 0, CollectorStartCount INTEGER NOT NULL DEFAULT 0, ArenaLogDetected INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE AnalyzerDailySummary (PeriodStartUtc TEXT NOT NULL PRIMARY KEY, AnalyzerVersion TEXT NOT NULL, FirstRunUtc TEXT, LastRunUtc TEXT, AnalyzerStartCount INTEGER NOT NULL DEFAULT 0, AnalysisRunCount INTEGER NOT NULL DEFAULT 0, LogsProcessedCount INTEGER NOT NULL DEFAULT 0, MatchRecordsAddedCount INTEGER NOT NULL DEFAULT 0, ScanFailureCount INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE DashboardCanvasDailySummary (PeriodStartUtc TEXT NOT NULL, CanvasName TEXT NOT NULL, DashboardVersion TEXT NOT NULL, FirstVisitUtc TEXT NOT NULL, LastVisitUtc TEXT NOT NULL, VisitCount INTEGER NOT NULL DEFAULT 0, PRIMARY KEY (PeriodStartUtc, CanvasName));
            INSERT INTO Installation (InstallationKey, InstallationId, InstalledUtc, ApplicationVersion) VALUES (1, $id, $installed, '1.0.0');
            PRAGMA user_version = 3;
            """, ("$id", Guid.NewGuid().ToString("D")), ("$installed", installedUtc.ToString("O")));
    }

    /// <summary>
    /// One row in each table for the period starting at periodStartUtc.
    /// </summary>
    public void AddPeriod(DateTimeOffset periodStartUtc)
    {
        // Round-trip ("O") strings keep the offset, so a period seeded here matches the test's own
        // currentPeriod.ToString("O") text exactly.
        string period = periodStartUtc.ToString("O");
        // An hour after the start falls inside the period; it is used for the event and visit
        // times.
        string during = periodStartUtc.AddHours(1).ToString("O");
        // PeriodStartUtc is part of the key in every summary table, so adding the same period
        // twice fails.
        Execute("""
            INSERT INTO ApplicationEvents (EventUtc, Component, EventType, ComponentVersion) VALUES ($during, 'Dashboard', 'DashboardStartup', '1.0.0');
            INSERT INTO CollectorDailySummary (PeriodStartUtc, CollectorVersion, FirstScanUtc, LastScanUtc, ScanCount, LogWriteCount, CopyFailureCount, CollectorStartCount, ArenaLogDetected)
                VALUES ($period, '1.0.0.0', NULL, NULL, 0, 0, 0, 1, 0);
            INSERT INTO AnalyzerDailySummary (PeriodStartUtc, AnalyzerVersion, FirstRunUtc, LastRunUtc, AnalyzerStartCount, AnalysisRunCount, LogsProcessedCount, MatchRecordsAddedCount, ScanFailureCount)
                VALUES ($period, '1.0.0.0', $during, $during, 1, 4, 1, 3, 0);
            INSERT INTO DashboardCanvasDailySummary (PeriodStartUtc, CanvasName, DashboardVersion, FirstVisitUtc, LastVisitUtc, VisitCount)
                VALUES ($period, 'loginCanvas', '1.0.0', $during, $during, 2);
            """, ("$period", period), ("$during", during));
    }

    /// <summary>
    /// The PeriodStartUtc values left in a daily summary table.
    /// </summary>
    public List<string> Periods(string table)
    {
        using SqliteConnection connection = new(connectionString);
        connection.Open();
        using SqliteCommand command = connection.CreateCommand();
        // The table name is interpolated because an identifier cannot be a bound parameter.
        // Sorting the "O" strings gives time order when they share one offset.
        command.CommandText = $"SELECT PeriodStartUtc FROM {table} ORDER BY PeriodStartUtc;";
        using SqliteDataReader reader = command.ExecuteReader();
        List<string> periods = new();
        while (reader.Read())
        {
            periods.Add(reader.GetString(0));
        }
        return periods;
    }

    public long EventCount()
    {
        using SqliteConnection connection = new(connectionString);
        connection.Open();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM ApplicationEvents;";
        // SQLite returns COUNT(*) as a 64-bit integer, hence the cast to long.
        return (long)command.ExecuteScalar()!;
    }

    private void Execute(string sql, params (string Name, string Value)[] parameters)
    {
        using SqliteConnection connection = new(connectionString);
        connection.Open();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        // Every value is bound as text, matching the TEXT columns it fills.
        foreach ((string name, string value) in parameters)
        {
            command.Parameters.AddWithValue(name, value);
        }
        // One call runs the whole multi-statement script.
        command.ExecuteNonQuery();
    }
}

/// <summary>
/// The backend stand-in run in this process on a free 127.0.0.1 port.
/// </summary>
public sealed class TelemetryBackend : IAsyncDisposable
{
    private readonly WebApplication app;
    /// <summary>
    /// A fresh folder per instance for the batches the backend saves; DisposeAsync removes it.
    /// </summary>
    private readonly string storage = Directory.CreateTempSubdirectory("fs-backend-").FullName;

    private TelemetryBackend()
    {
        // Port 0 asks the system for a free port; warning-level logging keeps test output quiet.
        app = BackendProgram.Build(["--urls", "http://127.0.0.1:0", "--storage", storage, "--Logging:LogLevel:Default", "Warning"]);
    }

    /// <summary>
    /// After StartAsync the first URL carries the port actually bound, which is why instances come
    /// only from StartAsync.
    /// </summary>
    public string SubmitUrl => app.Urls.First() + "/api/submitTelemetry.php";

    public static async Task<TelemetryBackend> StartAsync()
    {
        TelemetryBackend backend = new();
        await backend.app.StartAsync();
        return backend;
    }

    /// <summary>
    /// The stored batches as the stand-in lists them, each with its body as received.
    /// </summary>
    public async Task<List<string>> StoredBatchesAsync()
    {
        using HttpClient client = new();
        // The backend lists its stored batches as a JSON array; each element's raw text is
        // returned so tests can compare it with a file's contents.
        string list = await client.GetStringAsync(app.Urls.First() + "/stub/telemetry");
        using System.Text.Json.JsonDocument document = System.Text.Json.JsonDocument.Parse(list);
        return document.RootElement.EnumerateArray().Select(batch => batch.GetRawText()).ToList();
    }

    /// <summary>
    /// An address where nothing listens, for a send that fails.
    /// </summary>
    public static string ClosedUrl()
    {
        // Binding port 0 and then stopping yields a port number with no listener behind it.
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}/api/submitTelemetry.php";
    }

    public async ValueTask DisposeAsync()
    {
        // The server is stopped before its storage folder is deleted.
        await app.DisposeAsync();
        Directory.Delete(storage, true);
    }
}
