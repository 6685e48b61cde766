/// <summary>
/// Runs the analyzer as a long-lived polling loop. It waits up to 30 seconds for settings to load,
/// can switch DataPath to an isolated test folder, then repeatedly scans and records each run in
/// the telemetry store. The pause between scans grows with the time since new log data was seen: 2,
/// 15 or 120 seconds. Telemetry is persisted on process exit, on entering the dormant mode and in
/// the finally block. The loop ends only through an exception, which the outer catch logs.
/// </summary>
internal class AnalyzerProgram
{
    /// <summary>
    /// Tiers chosen from idle time since the last activity; each maps to one of the sleep constants
    /// below.
    /// </summary>
    private enum PollMode
    {
        Active,
        Passive,
        Dormant
    }

    private const int ActivePollSeconds = 2;
    private const int PassivePollSeconds = 15;
    private const int DormantPollSeconds = 120;

    private static void Main(string[] args)
    {
        try
        {
            FirstStrikeLogger.WriteLine("Analyzer", "MTGA Analyzer started.", writeToConsole: true);

            AppSettings? settings = null;

            // Retries once per second for 30 attempts, so settings that become loadable shortly
            // after startup are still picked up.
            for (int i = 0; i < 30; i++)
            {
                if (SettingsStore.TryLoad(out AppSettings loaded))
                {
                    settings = loaded;
                    break;
                }

                Thread.Sleep(1000);
            }

            if (settings == null)
            {
                FirstStrikeLogger.WriteLine(
                    "Analyzer",
                    "AppSettings.json was not initialized within 30 seconds. Analyzer stopped.",
                    writeToConsole: true);

                return;
            }

            // The test path is the argument after the flag; a flag given last throws, the outer
            // catch logs it and the analyzer exits.
            int testPathIndex = Array.IndexOf(args, "--test-data-path");

            if (testPathIndex >= 0)
            {
                if (testPathIndex + 1 >= args.Length)
                    throw new ArgumentException("Missing test DataPath.");

                string testPath = Path.GetFullPath(args[testPathIndex + 1]);

                // Full paths are compared case-insensitively, so a relative or differently cased
                // path to the production folder is still rejected.
                if (string.Equals(testPath, Path.GetFullPath(settings.DataPath), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Test DataPath cannot match the production DataPath.");

                if (!File.Exists(Path.Combine(testPath, "Database", "FirstStrike.db")) ||
                    !Directory.Exists(Path.Combine(testPath, "RawLogs")))
                {
                    throw new DirectoryNotFoundException("Test data is incomplete: " + testPath);
                }

                // DataPath is replaced before the telemetry store and scanner are built, so both
                // work only inside the test folder.
                settings.DataPath = testPath;
                FirstStrikeLogger.WriteLine("Analyzer", "Using isolated test data: " + testPath, writeToConsole: true);
            }

            using var telemetryStore = new AnalyzerTelemetryStore(settings.DataPath);
            // The loop below only ends by an exception, so this handler saves telemetry when the
            // process exits while the loop is still running.
            EventHandler onProcessExit = (_, _) => telemetryStore.Persist();
            AppDomain.CurrentDomain.ProcessExit += onProcessExit;

            try
            {
                LogScanner analyzer = new LogScanner(settings);
                // With Dormant and MinValue as the start, a first scan without new data stays
                // Dormant and does not trigger the Dormant-entry persist.
                PollMode pollMode = PollMode.Dormant;
                DateTime lastActiveDataUtc = DateTime.MinValue;

                while (true)
                {
                    AnalyzerScanResult scanResult;

                    try
                    {
                        scanResult = analyzer.Scan();

                        telemetryStore.RecordRun(
                            scanResult.LogsProcessedCount,
                            scanResult.MatchRecordsAddedCount,
                            false);
                    }
                    catch
                    {
                        // A failed scan is still counted as a run, with zero totals and the
                        // failure flag, before the rethrow ends the loop.
                        telemetryStore.RecordRun(0, 0, true);
                        throw;
                    }

                    // Either processed logs or new content flagged by the scanner resets the idle
                    // clock.
                    if (scanResult.LogsProcessedCount > 0 || analyzer.NewLogContentDetected)
                        lastActiveDataUtc = DateTime.UtcNow;

                    TimeSpan idleDuration = DateTime.UtcNow - lastActiveDataUtc;

                    // Example: last data 5 minutes ago gives 5 < 22, so Passive with a 15 s sleep;
                    // 30 minutes ago gives Dormant with 120 s.
                    PollMode newMode =
                        idleDuration < TimeSpan.FromMinutes(2) ? PollMode.Active :
                        idleDuration < TimeSpan.FromMinutes(22) ? PollMode.Passive :
                        PollMode.Dormant;

                    // Writes only on the transition into Dormant, so totals reach the database
                    // before the long sleeps without a write every dormant cycle.
                    if (pollMode != PollMode.Dormant && newMode == PollMode.Dormant)
                        telemetryStore.Persist();

                    pollMode = newMode;

                    // The default arm covers any value outside the three named modes with the
                    // longest delay.
                    int sleepSeconds = pollMode switch
                    {
                        PollMode.Active => ActivePollSeconds,
                        PollMode.Passive => PassivePollSeconds,
                        PollMode.Dormant => DormantPollSeconds,
                        _ => DormantPollSeconds
                    };

                    Thread.Sleep(sleepSeconds * 1000);
                }
            }
            finally
            {
                // The handler is removed after the final persist, so ProcessExit cannot call
                // Persist on the store the using declaration then disposes.
                telemetryStore.Persist();
                AppDomain.CurrentDomain.ProcessExit -= onProcessExit;
            }
        }
        catch (Exception ex)
        {
            // Logs the full exception text; Main then returns normally.
            FirstStrikeLogger.WriteLine(
                "Analyzer",
                $"Unhandled error: {ex}",
                writeToConsole: true);
        }
    }
}
