using System.Threading;

/// <summary>
/// Appends to one log file per day under the application folder. A named local mutex keeps
/// processes in the same session from interleaving lines.
/// </summary>
public static class FirstStrikeLogger
{
    private const string LogMutexName =
        @"Local\VelneVio.FirstStrike.Log";
    private static readonly Mutex LogMutex = new(false, LogMutexName);

    public static void WriteLine(
        string source,
        string message,
        bool writeToConsole = false)
    {
        string line =
         $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] " +
         $"[{source}] {message}";

        if (writeToConsole)
        {
            Console.WriteLine(line);
        }
        bool lockedLogMutex = false;

        try
        {
            try
            {
                // Waits at most two seconds. A line that cannot get the lock is dropped rather
                // than blocking the caller.
                lockedLogMutex = LogMutex.WaitOne(TimeSpan.FromSeconds(2));
            }
            catch (AbandonedMutexException)
            {
                // The previous process exited without releasing the local
                // mutex. Ownership passes to this call, which still logs.
                lockedLogMutex = true;
            }

            // Logging must never make the app unusable. If the log cannot be
            // written (permissions, folder conflict, etc.), keep going.
            if (!lockedLogMutex)
                return;

            string logDirectory =
                Path.Combine(
                    SettingsStore.ApplicationFolder,
                    "Logs"
                );

            string logPath =
                Path.Combine(
                    logDirectory,
                    $"FirstStrike_{DateTime.Now:yyyy-MM-dd}.log"
                );

            Directory.CreateDirectory(logDirectory);

            File.AppendAllText(
                logPath,
                line + Environment.NewLine);
        }
        catch
        {
        }
        finally
        {
            // The mutex is released only when this call holds it, since releasing one it does not
            // own throws.
            if (lockedLogMutex)
            {
                LogMutex.ReleaseMutex();
            }
        }
    }
}
