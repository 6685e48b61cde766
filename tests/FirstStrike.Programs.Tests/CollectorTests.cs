/*
 * Runs the FirstStrikeCollector program against its own TempHome and checks only the files it
 * leaves behind: CollectorStatus.json, the daily archive and ArchiveState.json under RawLogs, and
 * error logs in the app's Logs folder. The tests never talk to the process. Each check polls file
 * content with Wait.Until, or waits for the process to exit. ReadShared opens files with
 * read-write sharing so they can be read while the collector still holds them.
 */
using System.Text.Json;

public class CollectorTests
{
    private static JsonElement ReadJson(string path)
    {
        return JsonDocument.Parse(File.ReadAllText(path)).RootElement;
    }

    /// <summary>
    /// Returns true only when the file parses and CollectorReady is true. IO or JSON errors, for
    /// example from a half-written file, give false so that Wait.Until tries again. A status that
    /// parsed is still handed back when it is not ready.
    /// </summary>
    private static bool TryReadStatus(TempHome home, out JsonElement status)
    {
        status = default;
        var path = Path.Combine(home.SettingsFolder, "CollectorStatus.json");
        try
        {
            status = ReadJson(path);
            return status.GetProperty("CollectorReady").GetBoolean();
        }
        catch (Exception exception) when (exception is IOException or JsonException)
        {
            return false;
        }
    }

    private static string ArchivePath(TempHome home)
    {
        // The archive is named by the current UTC date in yyyy-MM-dd form followed by _Player.log.
        return Path.Combine(home.DataPath, "RawLogs", $"{DateTime.UtcNow:yyyy-MM-dd}_Player.log");
    }

    private static string ReadShared(string path)
    {
        // FileShare.ReadWrite lets this open succeed while the collector has the file open for
        // writing.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(stream).ReadToEnd();
    }

    [Fact]
    public void StartupHandshakeArchivesTheLogAndLaterAppends()
    {
        using var home = new TempHome();
        home.WriteSettings();
        Directory.CreateDirectory(home.ArenaFolder);
        var log = Path.Combine(home.ArenaFolder, "Player.log");
        // The status below reports the "DETAILED LOGS: ENABLED" header as DetailedLogsEnabled.
        File.WriteAllText(log, "DETAILED LOGS: ENABLED\nfirst line\n");

        using var collector = home.Start("FirstStrikeCollector");

        Wait.Until(() => TryReadStatus(home, out _), "collector ready");
        TryReadStatus(home, out var status);
        Assert.True(status.GetProperty("ArenaAvailable").GetBoolean());
        Assert.True(status.GetProperty("DetailedLogsEnabled").GetBoolean());

        var archive = ArchivePath(home);
        Wait.Until(() => File.Exists(archive) && ReadShared(archive).Contains("first line"), "first capture");
        // The state is saved just after the archive is written, so it is read once it is there.
        var statePath = Path.Combine(home.DataPath, "RawLogs", "ArchiveState.json");
        // The saved LastPosition must equal the log's full length in bytes, meaning the whole file
        // was consumed. The match depends on the exact `"LastPosition": N` spacing.
        Wait.Until(() => File.Exists(statePath) && ReadShared(statePath).Contains($"\"LastPosition\": {new FileInfo(log).Length}"), "offset saved");

        File.AppendAllText(log, "appended later\n");
        Wait.Until(() => ReadShared(archive).Contains("appended later"), "appended capture");
        // The archive holds the log's text once, in order, with nothing repeated after the append.
        Assert.Equal("DETAILED LOGS: ENABLED\nfirst line\nappended later\n", ReadShared(archive));

        // A folder where the archive file should be makes the append fail; the text is read again once it can be written.
        File.Delete(archive);
        // With a directory at the archive's path, the collector cannot write the archive until the
        // directory is removed.
        Directory.CreateDirectory(archive);
        File.AppendAllText(log, "while blocked\n");
        var logs = Path.Combine(home.AppFolder, "Logs");
        // The failure is expected to show up as an error file in Logs whose text contains
        // "Exception".
        Wait.Until(() => Directory.Exists(logs) && Directory.GetFiles(logs).Any(f => ReadShared(f).Contains("Exception")), "failed capture");
        Directory.Delete(archive);

        Wait.Until(() => File.Exists(archive) && ReadShared(archive).Contains("while blocked"), "capture after the failure");
        // Only the blocked text is written to the new archive: the failed append did not advance
        // the offset, and earlier text is not written again.
        Assert.Equal("while blocked\n", ReadShared(archive));
    }

    [Fact]
    public void DisabledDetailedLogsAreReportedAndNothingIsArchived()
    {
        using var home = new TempHome();
        home.WriteSettings();
        Directory.CreateDirectory(home.ArenaFolder);
        File.WriteAllText(Path.Combine(home.ArenaFolder, "Player.log"), "DETAILED LOGS: DISABLED\nline\n");

        using var collector = home.Start("FirstStrikeCollector");

        // With detailed logs off, the process is expected to exit by itself within 90 seconds.
        Assert.True(collector.Process.WaitForExit(90_000), "the collector stops when detailed logs are off");
        Assert.True(TryReadStatus(home, out var status));
        Assert.True(status.GetProperty("ArenaAvailable").GetBoolean());
        Assert.False(status.GetProperty("DetailedLogsEnabled").GetBoolean());
        Assert.False(File.Exists(ArchivePath(home)));
    }

    [Fact]
    public void DisabledCollectorStopsBeforeAnyCheck()
    {
        using var home = new TempHome();
        home.WriteSettings(collectorEnabled: false);
        Directory.CreateDirectory(home.ArenaFolder);
        File.WriteAllText(Path.Combine(home.ArenaFolder, "Player.log"), "DETAILED LOGS: ENABLED\n");

        using var collector = home.Start("FirstStrikeCollector");

        Assert.True(collector.Process.WaitForExit(90_000));
        var status = ReadJson(Path.Combine(home.SettingsFolder, "CollectorStatus.json"));
        Assert.False(status.GetProperty("CollectorReady").GetBoolean());
        // No RawLogs folder shows that archiving never started.
        Assert.False(Directory.Exists(Path.Combine(home.DataPath, "RawLogs")));
    }

    [Fact]
    public void ConfiguredLogPathIsUsedAndRotationRecoversThePreviousTail()
    {
        using var home = new TempHome();
        home.WriteSettings();
        var arena = Path.Combine(home.Root, "game");
        Directory.CreateDirectory(arena);
        var log = Path.Combine(arena, "Player.log");
        var previous = Path.Combine(arena, "Player-prev.log");
        Directory.CreateDirectory(home.SettingsFolder);
        File.WriteAllText(
            Path.Combine(home.SettingsFolder, "CollectorConfig.json"),
            JsonSerializer.Serialize(new { ConfigVersion = 1, ArenaLogPath = log, PreviousArenaLogPath = previous }));
        var original = "DETAILED LOGS: ENABLED\nsession one\n";
        File.WriteAllText(log, original);

        using var collector = home.Start("FirstStrikeCollector");
        var archive = ArchivePath(home);
        Wait.Until(() => File.Exists(archive) && ReadShared(archive).Contains("session one"), "first capture");

        // The game renames the old log to Player-prev.log (with its last lines) and starts anew.
        File.WriteAllText(previous, original + "tail of one\n");
        File.WriteAllText(log, "new\n");

        Wait.Until(() => ReadShared(archive).Contains("new\n"), "capture after rotation");
        // The rotated file's extra "tail of one" line is archived once, before the new log's text.
        Assert.Equal(original + "tail of one\nnew\n", ReadShared(archive));
    }
}
