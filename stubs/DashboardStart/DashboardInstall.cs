// Stand-in for the Dashboard's installer (the install folder Unity's build and the setup program would leave).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace FirstStrike.DashboardStart
{
    /// <summary>
    /// Lays out an install folder: the three helpers where the Dashboard starts them, the bundled
    /// card catalog, and the Dashboard's data folder (Application.dataPath).
    /// </summary>
    public static class DashboardInstall
    {
        /// <summary>Install subfolder, source project folder and program name of each helper.</summary>
        public static readonly (string Folder, string Project, string Program)[] Helpers =
        {
            ("Collector", "002_part", "FirstStrikeCollector"),
            ("Analyzer", "005_MTGAAnalyzer", "MTGAAnalyzer"),
            ("Telemetry Manager", "004_part", "FirstStrikeTelemetryManager")
        };

        /// <summary>Name of the Dashboard's data folder inside the install folder.</summary>
        public const string DataFolderName = "FirstStrikeDashboard_Data";

        /// <summary>Builds (or refreshes) the install folder and returns its Application.dataPath.</summary>
        public static string Build(string installRoot)
        {
            installRoot = Path.GetFullPath(installRoot);
            string repo = FindRepository();
            string configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent?.Name ?? "Debug";
            foreach ((string folder, string project, string program) in Helpers)
            {
                string source = Path.Combine(repo, project, "bin", configuration, "net10.0");
                if (!File.Exists(Path.Combine(source, program + ".dll")))
                {
                    throw new FileNotFoundException($"{program} is not built: {source}");
                }
                string target = Path.Combine(installRoot, folder);
                CopyFolder(source, target);
                WriteExeLauncher(target, program);
            }
            string data = Directory.CreateDirectory(Path.Combine(installRoot, "Data")).FullName;
            CopyFile(Path.Combine(AppContext.BaseDirectory, "Data", "FirstStrikeCardCatalog.db"), Path.Combine(data, "FirstStrikeCardCatalog.db"));
            return Directory.CreateDirectory(Path.Combine(installRoot, DataFolderName)).FullName;
        }

        /// <summary>The helper processes that run from this install folder (their program file lies inside it).</summary>
        public static List<Process> RunningHelpers(string installRoot)
        {
            string root = Path.GetFullPath(installRoot) + Path.DirectorySeparatorChar;
            var found = new List<Process>();
            foreach ((_, _, string program) in Helpers)
            {
                foreach (Process p in Process.GetProcessesByName(program))
                {
                    string file = null;
                    try
                    {
                        file = p.MainModule?.FileName;
                    }
                    catch (Exception)
                    {
                    }
                    if (file != null && file.StartsWith(root, StringComparison.Ordinal))
                    {
                        found.Add(p);
                    }
                    else
                    {
                        p.Dispose();
                    }
                }
            }
            return found;
        }

        /// <summary>Ends, by id, the helper processes that run from this install folder.</summary>
        public static void StopHelpers(string installRoot)
        {
            foreach (Process p in RunningHelpers(installRoot))
            {
                using (p)
                {
                    try
                    {
                        Console.WriteLine($"[start] ending {p.ProcessName} (pid {p.Id})");
                        p.Kill();
                        p.WaitForExit(10000);
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            }
        }

        /// <summary>The repository root: the first folder above this program that holds FirstStrike.slnx.</summary>
        public static string FindRepository()
        {
            for (DirectoryInfo d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            {
                if (File.Exists(Path.Combine(d.FullName, "FirstStrike.slnx")))
                {
                    return d.FullName;
                }
            }
            throw new DirectoryNotFoundException("FirstStrike.slnx not found above " + AppContext.BaseDirectory);
        }

        /// <summary>
        /// The Dashboard starts "&lt;Program&gt;.exe" and finds it by the name "&lt;Program&gt;". On Linux the
        /// apphost has no extension, so "&lt;Program&gt;.exe" is a script that execs the apphost: the process
        /// keeps the id Process.Start returned and takes the apphost's name.
        /// </summary>
        private static void WriteExeLauncher(string folder, string program)
        {
            string script = Path.Combine(folder, program + ".exe");
            if (OperatingSystem.IsWindows())
            {
                return;
            }
            File.WriteAllText(script, $"#!/bin/sh\n# Stand-in for the Windows program file: runs the apphost beside it.\nexec \"$(dirname \"$0\")/{program}\" \"$@\"\n");
            File.SetUnixFileMode(script, (UnixFileMode)0b111_101_101);
        }

        private static void CopyFolder(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                CopyFile(file, Path.Combine(target, Path.GetRelativePath(source, file)));
            }
        }

        /// <summary>Copies a file unless the same one is there already (a running helper's files are busy).</summary>
        private static void CopyFile(string source, string target)
        {
            var from = new FileInfo(source);
            var to = new FileInfo(target);
            if (to.Exists && to.Length == from.Length && to.LastWriteTimeUtc == from.LastWriteTimeUtc)
            {
                return;
            }
            Directory.CreateDirectory(to.DirectoryName);
            try
            {
                File.Copy(source, target, true);
                File.SetLastWriteTimeUtc(target, from.LastWriteTimeUtc);
            }
            catch (IOException e)
            {
                Console.WriteLine($"[start] kept {target}: {e.Message}");
            }
        }
    }
}
