/*
 * Keeps a plain-text alarm log as one UTF-8 file per local day in a Logs folder beside the
 * application, and reads those files back as structured entries. Each entry is written as one line
 * of five fields joined by " | ", and `Parse` splits on that same separator to read it back.
 * `Sanitize` keeps each line parseable by stripping line breaks and separators from the text
 * fields. Every file operation takes one shared lock, so a write cannot interleave with a read,
 * clear or retention sweep. `Initialize` creates the folder and deletes old files. Write and read
 * failures are swallowed, so callers never see them.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace NOCDashboard.App.Services;

public enum AlarmLogLevel
{
    Info,
    Warning,
    Alarm,
    Recovery,
    Error
}

public sealed class AlarmLogEntry
{
    public DateTime Timestamp { get; init; }
    public AlarmLogLevel Level { get; init; }
    public string Source { get; init; } = string.Empty;
    public string Widget { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
}

/// <summary>
/// Methods that touch the folder re-create it first, so they still work if it was deleted while the
/// app was running.
/// </summary>
public static class AlarmLogService
{
    private static readonly object SyncRoot = new();
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

    public static string LogsFolder =>
        Path.Combine(AppContext.BaseDirectory, "Logs");

    /// <summary>
    /// The date comes from local time when each line is written, so lines written after midnight go
    /// into a new file.
    /// </summary>
    public static string TodayLogPath =>
        Path.Combine(LogsFolder, $"alarms-{DateTime.Now:yyyy-MM-dd}.log");

    public static void Initialize(int retentionDays = 30)
    {
        lock (SyncRoot)
        {
            Directory.CreateDirectory(LogsFolder);
            // Runs under the same lock as `Write`, so a file is not deleted while an append is in
            // progress.
            DeleteExpiredLogs(retentionDays);
        }
    }

    public static void Write(AlarmLogLevel level, string source, string widget, string message)
    {
        try
        {
            lock (SyncRoot)
            {
                Directory.CreateDirectory(LogsFolder);

                string line = string.Join(" | ",
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    level.ToString().ToUpperInvariant().PadRight(8),
                    Sanitize(source),
                    Sanitize(widget),
                    Sanitize(message));

                File.AppendAllText(TodayLogPath, line + Environment.NewLine, Utf8NoBom);
            }
        }
        catch
        {
            // Logging must never break monitoring/UI behavior.
        }
    }

    public static IReadOnlyList<AlarmLogEntry> ReadAll()
    {
        var entries = new List<AlarmLogEntry>();

        try
        {
            lock (SyncRoot)
            {
                Directory.CreateDirectory(LogsFolder);

                // Files are read newest name first, but the final sort by timestamp decides the
                // returned order anyway.
                foreach (string file in Directory.GetFiles(LogsFolder, "alarms-*.log")
                                                 .OrderByDescending(x => x, StringComparer.OrdinalIgnoreCase)
                                                 .ToArray())
                {
                    foreach (string line in File.ReadLines(file, Utf8NoBom))
                    {
                        AlarmLogEntry? parsed = Parse(line);
                        if (parsed != null)
                            entries.Add(parsed);
                    }
                }
            }
        }
        catch
        {
        }

        return entries.OrderByDescending(x => x.Timestamp).ToList();
    }

    public static void ClearAll()
    {
        lock (SyncRoot)
        {
            Directory.CreateDirectory(LogsFolder);
            foreach (string file in Directory.GetFiles(LogsFolder, "alarms-*.log"))
            {
                try { File.Delete(file); }
                catch { }
            }
        }
    }

    public static void OpenLogsFolder()
    {
        Directory.CreateDirectory(LogsFolder);
        Process.Start(new ProcessStartInfo
        {
            FileName = LogsFolder,
            UseShellExecute = true
        });
    }

    private static AlarmLogEntry? Parse(string line)
    {
        // The count of 5 puts everything after the fourth separator into the message field, so any
        // " | " left inside the message does not break the line.
        string[] parts = line.Split(" | ", 5, StringSplitOptions.None);
        if (parts.Length != 5) return null;

        if (!DateTime.TryParseExact(
                parts[0].Trim(),
                "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out DateTime timestamp))
            return null;

        // A level name that does not match the enum still gives an entry, marked as Info.
        if (!Enum.TryParse(parts[1].Trim(), true, out AlarmLogLevel level))
            level = AlarmLogLevel.Info;

        return new AlarmLogEntry
        {
            Timestamp = timestamp,
            Level = level,
            Source = parts[2].Trim(),
            Widget = parts[3].Trim(),
            Message = parts[4].Trim()
        };
    }

    private static string Sanitize(string value)
    {
        // A null value becomes an empty field, and separators and line breaks are replaced so the
        // text stays in its own field on one line.
        return (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Replace(" | ", " / ").Trim();
    }

    private static void DeleteExpiredLogs(int retentionDays)
    {
        // A value of zero or less turns off retention, and every file is kept.
        if (retentionDays <= 0) return;

        // With 30 days, the cutoff is midnight 30 days back; a file last written 31 days ago is
        // deleted. The age check uses the last write time, not the date in the file name.
        DateTime cutoff = DateTime.Now.Date.AddDays(-retentionDays);
        foreach (string file in Directory.GetFiles(LogsFolder, "alarms-*.log"))
        {
            try
            {
                if (File.GetLastWriteTime(file) < cutoff)
                    File.Delete(file);
            }
            catch
            {
            }
        }
    }
}
