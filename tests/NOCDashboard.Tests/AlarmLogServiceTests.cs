/*
 * Tests the static alarm log against real files: writing, and reading back newest first with
 * messages sanitised and malformed lines skipped. It also checks clearing, and the deletion of old
 * logs on start-up. The constructor clears every log first, because the service is static and
 * keeps its state on disk between tests.
 */
using NOCDashboard.App.Services;

namespace NOCDashboard.Tests;

public class AlarmLogServiceTests
{
    public AlarmLogServiceTests()
    {
        AlarmLogService.ClearAll();
    }

    [Fact]
    public void ReadAllGivesWrittenEntriesNewestFirstSanitisedAndSkipsMalformedLines()
    {
        AlarmLogService.Write(AlarmLogLevel.Alarm, "PRTG", "PRTG Sensors", "2 sensors down");
        // Keeps the two entries over a second apart, so their timestamps differ even if the log
        // stores them only to the second.
        Thread.Sleep(1100);
        AlarmLogService.Write(AlarmLogLevel.Recovery, "PRTG", "PRTG Sensors", "back | up\r\nagain");
        // A line that doesn't parse must be skipped rather than fail ReadAll.
        File.AppendAllText(AlarmLogService.TodayLogPath, "not a log line" + Environment.NewLine);

        IReadOnlyList<AlarmLogEntry> entries = AlarmLogService.ReadAll();

        Assert.Equal(2, entries.Count);
        // The pipe becomes a slash, and CR and LF each become a space, so a message stays on one
        // line and can't add a field.
        Assert.Equal((AlarmLogLevel.Recovery, "PRTG", "PRTG Sensors", "back / up  again"),
            (entries[0].Level, entries[0].Source, entries[0].Widget, entries[0].Message));
        Assert.Equal((AlarmLogLevel.Alarm, "2 sensors down"), (entries[1].Level, entries[1].Message));
        Assert.True(entries[0].Timestamp > entries[1].Timestamp);

        AlarmLogService.ClearAll();
        Assert.Empty(AlarmLogService.ReadAll());
    }

    [Fact]
    public void InitializeDeletesLogsOlderThanRetentionAndKeepsRecentOnes()
    {
        Directory.CreateDirectory(AlarmLogService.LogsFolder);
        string oldLog = Path.Combine(AlarmLogService.LogsFolder, "alarms-2000-01-01.log");
        string recentLog = Path.Combine(AlarmLogService.LogsFolder, "alarms-2000-01-02.log");
        File.WriteAllText(oldLog, "");
        File.WriteAllText(recentLog, "");
        // Age is judged by last write time, not by the date in the name. Both names are in 2000,
        // yet with a retention of 30 only the 40-day-old file goes.
        File.SetLastWriteTime(oldLog, DateTime.Now.AddDays(-40));
        File.SetLastWriteTime(recentLog, DateTime.Now.AddDays(-2));

        AlarmLogService.Initialize(30);

        Assert.False(File.Exists(oldLog));
        Assert.True(File.Exists(recentLog));
    }
}
