/*
 * Exercises telemetry sending in three ways. The built manager program runs against an in-process
 * backend, the transmission service is called directly with a failing and then a working endpoint,
 * and the schedule arithmetic for when a send is due is checked case by case. The two sending
 * tests seed their outbox with TelemetryOutbox, then inspect what the backend stored and which
 * rows remain.
 */
using System.Text.Json;

public class TelemetryManagerTests
{
    /// <summary>
    /// A fixed installation time shared by every test, so the transmission slot derived from it is
    /// the same on each run.
    /// </summary>
    private static readonly DateTimeOffset InstalledLongAgo = new(2024, 5, 1, 14, 23, 45, TimeSpan.Zero);

    private static string TelemetryFile(TempHome home, string name)
    {
        return Path.Combine(home.DataPath, "Telemetry", name);
    }

    [Fact]
    public async Task ManagerSendsEarlierPeriodsAndKeepsTheCurrentOne()
    {
        using var home = new TempHome();
        await using var backend = await TelemetryBackend.StartAsync();
        // Only DataPath and the endpoint are written; the started manager finds this file under
        // the temporary home.
        home.WriteSettings(JsonSerializer.Serialize(new { home.DataPath, TelemetryEndpointUrl = backend.SubmitUrl }));
        var outbox = new TelemetryOutbox(home.DataPath, InstalledLongAgo);
        DateTimeOffset currentPeriod = TelemetrySchedule.GetCurrentPeriodStartUtc(DateTimeOffset.UtcNow);
        // Three periods: two days back, one day back and the current one. Each AddPeriod also adds
        // one application event.
        outbox.AddPeriod(currentPeriod.AddDays(-2));
        outbox.AddPeriod(currentPeriod.AddDays(-1));
        outbox.AddPeriod(currentPeriod);

        using var manager = home.Start("FirstStrikeTelemetryManager");
        // The timestamp file is taken as the sign that the manager finished a send, so the test
        // polls for it.
        Wait.Until(() => File.Exists(TelemetryFile(home, "LastTransmissionUtc.txt")), "a completed transmission");

        string batch = Assert.Single(await backend.StoredBatchesAsync());
        using JsonDocument document = JsonDocument.Parse(batch);
        // Two entries per section match the two earlier periods; the current period is not sent.
        Assert.Equal(2, document.RootElement.GetProperty("ApplicationEvents").GetArrayLength());
        Assert.Equal(2, document.RootElement.GetProperty("CollectorDaily").GetArrayLength());
        Assert.Equal(2, document.RootElement.GetProperty("AnalyzerDaily").GetArrayLength());
        Assert.Equal(2, document.RootElement.GetProperty("DashboardCanvasDaily").GetArrayLength());
        string[] kept = [currentPeriod.ToString("O")];
        Assert.Equal(kept, outbox.Periods("CollectorDailySummary"));
        Assert.Equal(kept, outbox.Periods("AnalyzerDailySummary"));
        Assert.Equal(kept, outbox.Periods("DashboardCanvasDailySummary"));
        // The one event left is the one AddPeriod wrote for the current period.
        Assert.Equal(1, outbox.EventCount());
        Assert.False(File.Exists(TelemetryFile(home, "PendingTelemetryBatch.json")));
    }

    [Fact]
    public async Task FailedSendKeepsRowsAndPendingBatchAndTheNextRunResendsIt()
    {
        using var home = new TempHome();
        var outbox = new TelemetryOutbox(home.DataPath, InstalledLongAgo);
        DateTimeOffset currentPeriod = TelemetrySchedule.GetCurrentPeriodStartUtc(DateTimeOffset.UtcNow);
        outbox.AddPeriod(currentPeriod.AddDays(-1));
        var reader = new TelemetryOutboxReader(home.DataPath);
        var pending = new PendingTelemetryBatchStore(home.DataPath);
        using var httpClient = new HttpClient();
        // Points at a port with no listener, so the send fails.
        var failing = new TelemetryTransmissionService(TelemetryBackend.ClosedUrl(), reader, pending, new TelemetryClient(httpClient));

        Assert.False(await failing.TransmitAsync(currentPeriod, CancellationToken.None));
        Assert.Equal(1, outbox.EventCount());
        Assert.Single(outbox.Periods("CollectorDailySummary"));
        // A failed send leaves the batch it built on disk; its text is kept to compare with what
        // the next run sends.
        string pendingBody = File.ReadAllText(TelemetryFile(home, "PendingTelemetryBatch.json"));

        await using var backend = await TelemetryBackend.StartAsync();
        var service = new TelemetryTransmissionService(backend.SubmitUrl, reader, pending, new TelemetryClient(httpClient));
        Assert.True(await service.TransmitAsync(currentPeriod, CancellationToken.None));

        // The stored body equals the saved file, so the retry sends the pending batch as it was
        // rather than building a new one.
        Assert.Equal(pendingBody, Assert.Single(await backend.StoredBatchesAsync()));
        Assert.Equal(0, outbox.EventCount());
        Assert.Empty(outbox.Periods("CollectorDailySummary"));
        Assert.False(File.Exists(TelemetryFile(home, "PendingTelemetryBatch.json")));
    }

    /// <summary>
    /// Installed 2024-05-01 14:23:45 UTC, so the installation's transmission time is 11:50:01 UTC.
    /// </summary>
    [Theory]
    [InlineData("2024-05-01T20:00:00Z", null, "2024-05-02T11:50:01Z")]
    [InlineData("2024-05-03T09:00:00Z", null, "2024-05-02T11:50:01Z")]
    [InlineData("2024-05-02T15:00:00Z", "2024-05-02T11:50:05Z", "2024-05-03T11:50:01Z")]
    [InlineData("2024-05-04T12:00:00Z", "2024-05-02T11:50:05Z", "2024-05-04T11:50:01Z")]
    public void RequiredTransmissionTime(string now, string? lastCompleted, string required)
    {
        TimeSpan slot = TelemetrySchedule.CalculateTransmissionTimeUtc(InstalledLongAgo);
        DateTimeOffset? completed = lastCompleted is null ? null : DateTimeOffset.Parse(lastCompleted);

        // With no completed send, the required time is the first slot after installation, whether
        // now is before it or already past it. After a completed send, it is the slot on the
        // following day, or, when now is later still, the latest slot at or before now.
        DateTimeOffset result = TelemetrySchedule.GetRequiredTransmissionUtc(DateTimeOffset.Parse(now), InstalledLongAgo, slot, completed);

        Assert.Equal(DateTimeOffset.Parse(required), result);
    }
}
