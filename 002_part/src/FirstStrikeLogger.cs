/*
 * Appends timestamped lines to a per-day log file and uses a named mutex so that processes in the
 * same session take turns writing.
 */
using System;
using System.IO;
using System.Threading;

public static class FirstStrikeLogger
{
    private const string LogMutexName = "Local\\VelneVio.FirstStrike.Log";

    private static readonly Mutex LogMutex = new(false, LogMutexName);

    public static void WriteLine(string source, string message, bool writeToConsole = false)
    {
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{source}] {message}";

        if (writeToConsole)
        {
            Console.WriteLine(line);
        }

        var lockTaken = false;

        try
        {
            try
            {
                // Waits at most two seconds; on timeout the line is left out of the file, though
                // it has already gone to the console if requested.
                lockTaken = LogMutex.WaitOne(TimeSpan.FromSeconds(2));
            }
            catch (AbandonedMutexException)
            {
                // A thread that gets an abandoned mutex owns it, so it counts as taken and is
                // released in finally.
                lockTaken = true;
            }

            if (!lockTaken)
            {
                return;
            }

            var logFolder = Path.Combine(SettingsStore.ApplicationFolder, "Logs");
            var logPath = Path.Combine(logFolder, $"FirstStrike_{DateTime.Now:yyyy-MM-dd}.log");

            Directory.CreateDirectory(logFolder);
            File.AppendAllText(logPath, line + Environment.NewLine);
        }
        catch
        {
            // Logging must never crash the application.
        }
        finally
        {
            if (lockTaken)
            {
                LogMutex.ReleaseMutex();
            }
        }
    }
}
