/*
 * Lets the user browse the alarm log files parsed by `AlarmLogService`. The window loads every
 * entry into `_allEntries` once, then filters that list by level and search text into
 * `_visibleEntries`, which the grid is bound to. Refresh and Clear read the files again, while
 * filter changes only filter the list already held in memory. The copy actions produce text in the
 * same layout as the log files, and export writes the visible entries as CSV.
 */
using Microsoft.Win32;
using NOCDashboard.App.Services;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;

namespace NOCDashboard.App.Windows;

public partial class AlarmLogViewerWindow : Window
{
    private readonly ObservableCollection<AlarmLogEntry> _visibleEntries = [];
    /// <summary>
    /// This is the full unfiltered list from the last read; `ApplyFilter` works from it without
    /// touching the disk.
    /// </summary>
    private IReadOnlyList<AlarmLogEntry> _allEntries = Array.Empty<AlarmLogEntry>();

    public AlarmLogViewerWindow()
    {
        InitializeComponent();
        LogsGrid.ItemsSource = _visibleEntries;
        // The first read waits until the window has loaded, so the filter controls exist when
        // `ApplyFilter` reads them.
        Loaded += (_, _) => Reload();
    }

    private void Reload()
    {
        _allEntries = AlarmLogService.ReadAll();
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        string search = SearchBox.Text.Trim();
        // The level filter matches the combo item's text against the enum name, ignoring case; no
        // selection, or "All", shows every level.
        string level = (LevelFilter.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "All";

        // An entry must match the level, and the search text must appear in its source, widget or
        // message; blank search text matches everything.
        var filtered = _allEntries.Where(entry =>
            (level.Equals("All", StringComparison.OrdinalIgnoreCase) ||
             entry.Level.ToString().Equals(level, StringComparison.OrdinalIgnoreCase)) &&
            (string.IsNullOrWhiteSpace(search) ||
             entry.Source.Contains(search, StringComparison.OrdinalIgnoreCase) ||
             entry.Widget.Contains(search, StringComparison.OrdinalIgnoreCase) ||
             entry.Message.Contains(search, StringComparison.OrdinalIgnoreCase)));

        _visibleEntries.Clear();
        foreach (AlarmLogEntry entry in filtered)
            _visibleEntries.Add(entry);

        SummaryText.Text = $"Showing {_visibleEntries.Count:N0} of {_allEntries.Count:N0} log entries  |  Folder: {AlarmLogService.LogsFolder}";
    }

    private void Filter_Changed(object sender, RoutedEventArgs e)
    {
        // Filter events raised before the window has loaded are ignored; the `Reload` call in the
        // Loaded handler applies the filter once the window is ready.
        if (IsLoaded)
            ApplyFilter();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        Reload();
    }

    private void CopySelected_Click(object sender, RoutedEventArgs e)
    {
        List<AlarmLogEntry> selected = [.. LogsGrid.SelectedItems.Cast<AlarmLogEntry>()];
        if (selected.Count == 0)
        {
            MessageBox.Show("ابتدا یک یا چند ردیف را انتخاب کن.", "Alarm Logs", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        Clipboard.SetText(ToText(selected));
    }

    private void CopyAll_Click(object sender, RoutedEventArgs e)
    {
        // Only the visible rows are copied, so the current filter decides what "all" means.
        if (_visibleEntries.Count == 0) return;
        Clipboard.SetText(ToText(_visibleEntries));
    }

    private void ExportCsv_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Export Alarm Logs",
            Filter = "CSV File (*.csv)|*.csv|Text File (*.txt)|*.txt",
            FileName = $"nocdashboard-logs-{DateTime.Now:yyyyMMdd-HHmmss}.csv"
        };

        if (dialog.ShowDialog(this) != true) return;

        // Only the filtered rows are exported, and the file is written with a UTF-8 byte order
        // mark, unlike the log files.
        var lines = new List<string> { "Timestamp,Level,Source,Widget,Message" };
        lines.AddRange(_visibleEntries.Select(x =>
            string.Join(",",
                Csv(x.Timestamp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)),
                Csv(x.Level.ToString()),
                Csv(x.Source),
                Csv(x.Widget),
                Csv(x.Message))));

        try
        {
            File.WriteAllLines(dialog.FileName, lines, new UTF8Encoding(true));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(ex.Message, "Export Alarm Logs", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        AlarmLogService.OpenLogsFolder();
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        MessageBoxResult result = MessageBox.Show(
            "تمام فایل‌های لاگ Alarm حذف شوند؟",
            "Confirm Clear Logs",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes) return;

        // The list is read again afterwards, so the grid shows only the files that could not be
        // deleted.
        AlarmLogService.ClearAll();
        Reload();
    }

    private static string ToText(IEnumerable<AlarmLogEntry> entries)
    {
        // Rebuilds the log file's line layout, including the eight-character level column.
        return string.Join(Environment.NewLine, entries.Select(x =>
            $"{x.Timestamp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)} | {x.Level.ToString().ToUpperInvariant(),-8} | {x.Source} | {x.Widget} | {x.Message}"));
    }

    private static string Csv(string value)
    {
        // Every field is quoted and inner quotes are doubled, so commas and quotes in messages
        // stay inside their field.
        return "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\"";
    }
}
