/*
 * Runs an external collector executable from a Collector folder beside the app's data folder, then
 * polls a status file until the collector reports ready for this run. Each branch ends by calling
 * programMGR.CollectorCompleted, either directly or from a coroutine. If integration is disabled,
 * it completes at once. If the collector is already running, it polls without a start time. If the
 * executable is missing or fails to start, it completes after one second. After a successful
 * start, it polls against the launch time. Polling waits 1 s, then checks every 0.25 s for up to
 * 60 s of counted steps, and completes anyway on timeout.
 */
using UnityEngine;
using System.Diagnostics;
using System.IO;
using System.Collections;
using Debug = UnityEngine.Debug;
using System;

public class CollectorMGR : MonoBehaviour
{
    #region Public Methods
        public void StartCollector()
        {
            // Exit point: Scripts unaware of arena integration might call collector methods. 
            if (!ScriptMGR.Instance.settingsMGR.appSettings.ArenaIntegrationEnabled)
            {
                UnityEngine.Debug.Log("Arena integration is disabled. Skipping MTGA Collector.");
                // Completes synchronously, so CollectorCompleted runs before StartCollector
                // returns on this path.
                ScriptMGR.Instance.programMGR.CollectorCompleted();
                return;
            }

            // GetProcessesByName takes the name without the .exe extension; any matching process
            // counts, whoever started it.
            if (IsCollectorRunning())
            {
                UnityEngine.Debug.Log("MTGA Collector is already running.");
                ScriptMGR.Instance.updateCanvas.ChangeMessage("Collector Operation Confirmed");
                // No start time is passed, so any ready status counts, even one written before
                // this call.
                StartCoroutine(EndCollector());
                return;
            }
            
            // The parent of Application.dataPath, so the Collector folder sits next to the data
            // folder rather than inside it.
            string unityRoot = Path.GetDirectoryName(Application.dataPath);
            string collectorExe = Path.Combine(
                unityRoot,
                "Collector",
                "FirstStrikeCollector.exe");

 
            if (!File.Exists(collectorExe))
            {
                Debug.Log("Collector executable not found: " + collectorExe);
                FirstStrikeLogger.WriteLine("Dashboard", "Collector executable not found: " + collectorExe, false);
                ScriptMGR.Instance.updateCanvas.ChangeMessage("Collector Not Found");
                // Fail safe to continue program operation anyway.
                StartCoroutine(CompleteCollectorOperation());
                return;
            }

            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = collectorExe,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            try
            {
                // Captured before Process.Start so that a status the new process writes
                // immediately still counts as this run's.
                DateTime collectorStartedAtUtc = DateTime.UtcNow;
                Process? process = Process.Start(psi);
                // Process.Start can return null when no new process is started; throwing sends
                // that case into the same failure path as a launch exception.
                if (process == null)
                    throw new InvalidOperationException("Process.Start returned null.");

                Debug.Log("MTGA Collector started.");
                FirstStrikeLogger.WriteLine("Dashboard", "MTGA Collector started.", false);
                ScriptMGR.Instance.updateCanvas.ChangeMessage("Collector Operation Started");
                StartCoroutine(EndCollector(collectorStartedAtUtc));
            }
            catch (System.Exception ex)
            {
                Debug.Log($"Unable to start MTGA Collector: {ex}");
                FirstStrikeLogger.WriteLine("Dashboard", $"Unable to start MTGA Collector: {ex}", false);
                ScriptMGR.Instance.updateCanvas.ChangeMessage("Collector Operation Failed");
                // Fail safe to continue program operation anyway.
                StartCoroutine(CompleteCollectorOperation());
                return;
            }
        }
    #endregion

    #region Private Methods
        private bool IsCollectorRunning()
        {
            return Process.GetProcessesByName("FirstStrikeCollector").Length > 0;
        }
    #endregion

    #region Coroutines
        IEnumerator EndCollector(DateTime? collectorStartedAtUtc = null)
        {
            // The first status read happens only after this one-second delay.
            yield return new WaitForSeconds(1f);

            float elapsedSeconds = 0f;
            // The timeout counts scheduled steps, 240 waits of 0.25 s, rather than measuring the
            // clock, so real elapsed time can run past 60 s when frames are slow.
            while (elapsedSeconds < 60f)
            {
                CollectorStatus status;
                try
                {
                    // Only IO, access and JSON errors are treated as a mid-write read and retried
                    // on the next step; an empty CollectorStatus stands in for that step.
                    status = CollectorStatusManager.Load();
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is System.Text.Json.JsonException)
                {
                    // Read while the Collector writes it; the next step reads it again.
                    status = new CollectorStatus();
                }
                // For example, a status stamped two seconds before the launch time fails this
                // test, so an earlier run's ready flag is ignored until the collector writes
                // again.
                bool completedThisRun = !collectorStartedAtUtc.HasValue ||
                    status.LastUpdated.ToUniversalTime() >= collectorStartedAtUtc.Value;
                if (status.CollectorReady && completedThisRun)
                {
                    ScriptMGR.Instance.programMGR.CollectorCompleted();
                    yield break;
                }
                yield return new WaitForSeconds(0.25f);
                elapsedSeconds += 0.25f;
            }

            // A timeout is logged but still completes, so the program moves on without collector
            // data.
            Debug.Log("Timed out waiting for the MTGA Collector.");
            FirstStrikeLogger.WriteLine("Dashboard", "Timed out waiting for the MTGA Collector.", false);
            ScriptMGR.Instance.programMGR.CollectorCompleted();
        }

        private IEnumerator CompleteCollectorOperation()
        {
            // Failure paths complete one second later from a coroutine instead of inside
            // StartCollector, unlike the disabled path.
            yield return new WaitForSeconds(1f);
            ScriptMGR.Instance.programMGR.CollectorCompleted();
        }
    #endregion
}
