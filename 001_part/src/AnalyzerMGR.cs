/*
 * Launches a bundled analyzer executable as a hidden background process, unless one is already
 * running, the collector status reports the game unavailable, or the collector setting is off.
 * Each path that returns normally calls AnalyzerCompleted on the program manager, including a
 * missing file or a failed start, so a caller waiting on that signal is not left hanging.
 */
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Debug = UnityEngine.Debug;

public class AnalyzerMGR: MonoBehaviour {
  public void StartAnalyzer() {
    // Any process with this name counts as already running, so the launch is skipped but
    // completion is still reported.
    if (Process.GetProcessesByName("MTGAAnalyzer").Length > 0) {
      Debug.Log("First Strike Analyzer is already running.");
      ScriptMGR.Instance.programMGR.AnalyzerCompleted();
      return;
    }

    // Application.dataPath is the game's data folder, and its parent is the install root, so the
    // executable is expected in an Analyzer folder beside that data folder.
    string installRoot = Path.GetDirectoryName(Application.dataPath);
    string analyzerPath = Path.Combine(installRoot, "Analyzer", "MTGAAnalyzer.exe");
    // LoadSettings runs first so appSettings holds freshly loaded values when CollectorEnabled is
    // checked.
    ScriptMGR.Instance.settingsMGR.LoadSettings();
    AppSettings settings = ScriptMGR.Instance.settingsMGR.appSettings;
    var collectorStatus = CollectorStatusManager.Load();

    if (!collectorStatus.ArenaAvailable) {
      ScriptMGR.Instance.programMGR.AnalyzerCompleted();
      return;
    }

    if (!settings.CollectorEnabled) {
      ScriptMGR.Instance.programMGR.AnalyzerCompleted();
      return;
    }

    // A missing executable and a failed start also report completion, as the collector does, so
    // startup is never left waiting.
    if (!File.Exists(analyzerPath)) {
      Debug.Log($"Analyzer executable not found: {analyzerPath}");
      ScriptMGR.Instance.programMGR.AnalyzerCompleted();
      return;
    }

    // With UseShellExecute off and CreateNoWindow on, the executable is started directly and no
    // console window appears.
    ProcessStartInfo startInfo = new ProcessStartInfo {
      FileName = analyzerPath,
      UseShellExecute = false,
      CreateNoWindow = true
    };

    try {
      if (Process.Start(startInfo) != null) {
        Debug.Log("First Strike Analyzer started.");
        ScriptMGR.Instance.programMGR.AnalyzerCompleted();
      } else {
        Debug.Log("Unable to start First Strike Analyzer.");
        ScriptMGR.Instance.programMGR.AnalyzerCompleted();
      }
    } catch (System.Exception ex) {
      Debug.Log($"Unable to start Analyzer: {ex}");
      ScriptMGR.Instance.programMGR.AnalyzerCompleted();
    }
  }
}
