/*
 * Appends timestamped lines to a per-day log file and uses a named mutex to serialize writers
 * across processes in the same session. A writer that cannot get the mutex within two seconds
 * drops the line from the file. Any I/O error is swallowed, so logging never throws to the caller.
 */
using System;
using System.IO;
using System.Threading;

namespace FirstStrike.Shared
{
    public static class FirstStrikeLogger
    {
        private const string LogMutexName = "Local\\VelneVio.FirstStrike.Log";

        private static readonly Mutex LogMutex = new Mutex(
            false,
            LogMutexName);

        public static void WriteLine(string source, string message, bool writeToConsole = false)
        {
            // Lines take the form "[yyyy-MM-dd HH:mm:ss] [source] message". The console copy is
            // written even if the file write is later skipped.
            string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{source}] {message}";

            if (writeToConsole)
                Console.WriteLine(line);

            bool lockAcquired = false;

            try
            {
                try
                {
                    lockAcquired = LogMutex.WaitOne(TimeSpan.FromSeconds(2));
                }
                catch (AbandonedMutexException)
                {
                    // Another process exited while holding the mutex.
                    // The mutex is now owned by this process, so we can continue.
                    lockAcquired = true;
                }

                if (!lockAcquired)
                    return;

                string logFolder = Path.Combine(
                    SettingsStore.ApplicationFolder,
                    "Logs");

                string logPath = Path.Combine(
                    logFolder,
                    $"FirstStrike_{DateTime.Now:yyyy-MM-dd}.log");

                Directory.CreateDirectory(logFolder);

                File.AppendAllText(logPath, line + Environment.NewLine);
            }
            catch
            {
                // Do not allow logging to break the app.
            }
            finally
            {
                // Release only when owned, because ReleaseMutex on a mutex this thread does not
                // hold throws.
                if (lockAcquired)
                    LogMutex.ReleaseMutex();
            }
        }
    }
}
