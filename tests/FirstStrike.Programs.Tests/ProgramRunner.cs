using System.Diagnostics;
using System.Text;

/// <summary>
/// A temporary home folder for one test: the programs root their settings at
/// HOME/.local/share/First Strike, so each test gets its own.
/// </summary>
public sealed class TempHome : IDisposable
{
    public TempHome()
    {
        Root = Directory.CreateTempSubdirectory("fs-test-").FullName;
        DataPath = Path.Combine(AppFolder, "Data");
    }

    public string Root { get; }

    public string AppFolder => Path.Combine(Root, ".local", "share", "First Strike");

    public string SettingsFolder => Path.Combine(AppFolder, "Settings");

    public string DataPath { get; }

    public string ArenaFolder => Path.Combine(Root, "AppData", "LocalLow", "Wizards Of The Coast", "MTGA");

    public void WriteSettings(string json)
    {
        Directory.CreateDirectory(SettingsFolder);
        File.WriteAllText(Path.Combine(SettingsFolder, "AppSettings.json"), json);
    }

    public void WriteSettings(bool collectorEnabled = true)
    {
        WriteSettings("{\"DataPath\":\"" + DataPath + "\",\"CollectorEnabled\":" + (collectorEnabled ? "true" : "false") + "}");
    }

    /// <summary>
    /// Starts a built program (its dll beside the tests) with HOME pointed here.
    /// </summary>
    public RunningProgram Start(string assemblyName, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, assemblyName + ".dll"));
        foreach (var arg in args)
        {
            info.ArgumentList.Add(arg);
        }

        info.Environment["HOME"] = Root;
        info.Environment["TZ"] = "UTC";
        info.Environment.Remove("XDG_DATA_HOME");
        info.Environment.Remove("XDG_CONFIG_HOME");
        return new RunningProgram(Process.Start(info)!);
    }

    public void Dispose()
    {
        try
        {
            Directory.Delete(Root, true);
        }
        catch (IOException)
        {
        }
    }
}

public sealed class RunningProgram : IDisposable
{
    private readonly StringBuilder output = new();

    public RunningProgram(Process process)
    {
        Process = process;
        process.OutputDataReceived += (_, e) => { lock (output) { output.AppendLine(e.Data); } };
        process.ErrorDataReceived += (_, e) => { lock (output) { output.AppendLine(e.Data); } };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public Process Process { get; }

    public string Output
    {
        get { lock (output) { return output.ToString(); } }
    }

    public void Dispose()
    {
        if (!Process.HasExited)
        {
            Process.Kill();
            Process.WaitForExit();
        }

        Process.Dispose();
    }
}

public static class Wait
{
    /// <summary>
    /// Polls until the condition holds; fails after a generous limit (the machines are noisy).
    /// </summary>
    public static void Until(Func<bool> condition, string what, int seconds = 90)
    {
        var limit = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > limit)
            {
                throw new TimeoutException("Timed out waiting for: " + what);
            }

            Thread.Sleep(200);
        }
    }
}

/// <summary>
/// Tests that change this process's environment (XDG_DATA_HOME) run one at a time.
/// </summary>
[CollectionDefinition("Environment", DisableParallelization = true)]
public sealed class EnvironmentCollection
{
}

/// <summary>
/// Points this process's LocalApplicationData at a temporary home while in scope (used in the
/// "Environment" collection only).
/// </summary>
public sealed class LocalAppData : IDisposable
{
    private readonly string? previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public LocalAppData(TempHome home)
    {
        // GetFolderPath answers "" for a folder that does not exist yet.
        var folder = Directory.CreateDirectory(Path.Combine(home.Root, ".local", "share")).FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
    }
}
