using System.Globalization;

/// <summary>
/// Entry point of FirstStrikeTelemetryManager: sends the telemetry outbox once a day at the
/// installation's transmission time.
/// </summary>
internal static class TelemetryManagerProgram
{
    private const string LogSource = "TelemetryManager";
    private const string LastTransmissionFileName = "LastTransmissionUtc.txt";

    /// <summary>
    /// After a failed cycle the transmission is tried again after this wait.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Long waits are cut into steps, so the schedule is worked out again after a sleep or a clock change.
    /// </summary>
    private static readonly TimeSpan MaximumWait = TimeSpan.FromHours(1);

    private static async Task Main()
    {
        FirstStrikeLogger.WriteLine(LogSource, "First Strike Telemetry Manager started.", writeToConsole: true);

        AppSettings? settings = null;

        // Waits up to 30 attempts, one second apart, for AppSettings.json, as the Collector does.
        for (int attempt = 0; attempt < 30; attempt++)
        {
            if (SettingsStore.TryLoad(out AppSettings loadedSettings))
            {
                settings = loadedSettings;
                break;
            }

            await Task.Delay(1000);
        }

        if (settings is null)
        {
            FirstStrikeLogger.WriteLine(LogSource, "AppSettings.json was not initialized within 30 seconds. Telemetry Manager stopped.", writeToConsole: true);
            return;
        }

        using CancellationTokenSource shutdown = new();
        Console.CancelKeyPress += (_, eventArgs) =>
        {
            eventArgs.Cancel = true;
            shutdown.Cancel();
        };

        using HttpClient httpClient = new();
        TelemetryOutboxReader outboxReader = new(settings.DataPath);
        TelemetryTransmissionService service = new(
            settings.TelemetryEndpointUrl,
            outboxReader,
            new PendingTelemetryBatchStore(settings.DataPath),
            new TelemetryClient(httpClient));
        string lastTransmissionPath = Path.Combine(settings.DataPath, "Telemetry", LastTransmissionFileName);

        try
        {
            while (true)
            {
                TimeSpan wait;
                try
                {
                    wait = await TransmitWhenDueAsync(outboxReader, service, lastTransmissionPath, shutdown.Token);
                }
                catch (Exception ex) when (!shutdown.IsCancellationRequested)
                {
                    FirstStrikeLogger.WriteLine(LogSource, $"Telemetry transmission failed: {ex.Message}", writeToConsole: true);
                    wait = RetryDelay;
                }

                await Task.Delay(wait < MaximumWait ? wait : MaximumWait, shutdown.Token);
            }
        }
        catch (OperationCanceledException)
        {
            FirstStrikeLogger.WriteLine(LogSource, "First Strike Telemetry Manager stopped.", writeToConsole: true);
        }
    }

    /// <summary>
    /// Transmits when the required transmission time has come and returns how long to wait before
    /// looking again.
    /// </summary>
    private static async Task<TimeSpan> TransmitWhenDueAsync(
        TelemetryOutboxReader outboxReader,
        TelemetryTransmissionService service,
        string lastTransmissionPath,
        CancellationToken cancellationToken)
    {
        DateTimeOffset installedUtc = ParseUtc(outboxReader.ReadInstallation().InstalledUtc);
        TimeSpan transmissionTime = TelemetrySchedule.CalculateTransmissionTimeUtc(installedUtc);
        DateTimeOffset? lastCompletedUtc = File.Exists(lastTransmissionPath) ? ParseUtc(File.ReadAllText(lastTransmissionPath)) : null;
        DateTimeOffset nowUtc = DateTimeOffset.UtcNow;
        DateTimeOffset requiredUtc = TelemetrySchedule.GetRequiredTransmissionUtc(nowUtc, installedUtc, transmissionTime, lastCompletedUtc);
        if (requiredUtc > nowUtc)
        {
            return requiredUtc - nowUtc;
        }

        // Rows of the current period are still growing, so only earlier periods are sent.
        if (!await service.TransmitAsync(TelemetrySchedule.GetCurrentPeriodStartUtc(nowUtc), cancellationToken))
        {
            FirstStrikeLogger.WriteLine(LogSource, $"Telemetry transmission did not complete; retrying in {RetryDelay.TotalMinutes} minutes.", writeToConsole: true);
            return RetryDelay;
        }

        File.WriteAllText(lastTransmissionPath, nowUtc.ToString("O", CultureInfo.InvariantCulture));
        FirstStrikeLogger.WriteLine(LogSource, "Telemetry transmission completed.", writeToConsole: true);
        return TimeSpan.Zero;
    }

    private static DateTimeOffset ParseUtc(string value)
    {
        return DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
    }
}
