/*
 * Builds the dashboard window from the settings file. Each configured entry whose Type is Clock or
 * PrtgSensors gets a widget, a WidgetHost on the canvas and a registration with the refresh
 * service; other types are skipped. The _hosts map ties each host to its WidgetConfiguration.
 * PlaceHost turns that configuration into pixels, and Host_LayoutChanged turns a dragged host back
 * into cells and saves. PRTG widgets feed the alarm log and persist their ignore lists. Refreshing
 * starts on Loaded and stops on Closed.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NOCDashboard.App.Controls;
using NOCDashboard.App.Services;
using NOCDashboard.App.Windows;
using NOCDashboard.Core.Dashboard;
using NOCDashboard.Core.Refresh;
using NOCDashboard.Core.Widgets;
using NOCDashboard.Services.Configuration;
using NOCDashboard.Shared.Interfaces;
using NOCDashboard.Shared.Models;
using NOCDashboard.Widgets.Clock;
using NOCDashboard.Widgets.PRTG;

namespace NOCDashboard.App;

/// <summary>
/// Loads Config/dashboard.json, builds one WidgetHost per configured widget on the canvas, keeps
/// the layout on the grid and writes PRTG alarm changes to the alarm log.
/// </summary>
public partial class MainWindow : Window
{
    private static readonly string ConfigPath =
        Path.Combine(AppContext.BaseDirectory, "Config", "dashboard.json");

    private readonly DashboardConfigurationService _configurationService = new();
    private readonly DashboardService _dashboardService = new();
    private readonly DashboardGridCalculator _gridCalculator = new();
    private readonly RefreshService _refreshService = new();
    private readonly Dictionary<WidgetHost, WidgetConfiguration> _hosts = new();
    /// <summary>
    /// Both Save calls write this one object, so layout edits and PRTG ignore lists go to disk
    /// together.
    /// </summary>
    private readonly DashboardConfiguration _configuration;
    /// <summary>
    /// Null until something is logged, so the first non-Loading state is always logged. It is
    /// shared by every PRTG widget this window creates.
    /// </summary>
    private PrtgAlarmState? _lastLoggedPrtgState;

    public MainWindow()
    {
        InitializeComponent();
        AlarmLogService.Initialize();
        _configuration = _configurationService.Load(ConfigPath);

        // Entries pass through WidgetManager, and hosts are built from its list rather than
        // straight from the file.
        foreach (WidgetConfiguration config in _configuration.Widgets)
        {
            _dashboardService.WidgetManager.Add(config);
        }

        foreach (WidgetConfiguration config in _dashboardService.WidgetManager.Widgets)
        {
            (WidgetBase? widget, UIElement? view) = CreateWidget(config);
            // An unknown Type gives (null, null) and gets no host, no refresh and no place on the
            // canvas. Its entry still stays in the configuration and is saved back as it was.
            if (widget == null) continue;

            // CreateWidget returns both values or neither, so view is non-null whenever widget is.
            var host = new WidgetHost { WidgetId = config.Id, Title = widget.Title, WidgetContent = view! };
            host.Selected += Host_Selected;
            host.LayoutChanged += Host_LayoutChanged;
            _hosts.Add(host, config);
            DashboardCanvas.Children.Add(host);

            // Not awaited, so the constructor doesn't block, and a refresh can start before
            // initialisation has finished.
            _ = widget.InitializeAsync();
            _refreshService.Register(new DispatcherRefreshable(Dispatcher, widget));
        }

        // Until Loaded no refresh runs.
        Loaded += (_, _) => _refreshService.Start();
        Closed += (_, _) => _refreshService.Stop();
    }

    private (WidgetBase?, UIElement?) CreateWidget(WidgetConfiguration config)
    {
        if (config.Type == "Clock")
        {
            var clock = new ClockWidget();
            return (clock, clock.View);
        }

        if (config.Type == "PrtgSensors")
        {
            var prtg = new PrtgSensorWidget(
                _configuration.PrtgServerUrl,
                _configuration.PrtgUsername,
                _configuration.PrtgPasshash,
                _configuration.IgnoredSensorIds,
                _configuration.PreviousProblemSensorIds);
            prtg.AlarmStateChanged += Prtg_AlarmStateChanged;
            prtg.IgnoreSettingsChanged += Prtg_IgnoreSettingsChanged;
            return (prtg, prtg.View);
        }

        return (null, null);
    }

    private void Prtg_AlarmStateChanged(object? sender, PrtgAlarmStateChangedEventArgs e)
    {
        // Loading is never logged, and a repeat of the last logged state is dropped. Only
        // transitions reach the log: Problem, Problem, Recovery writes two entries.
        if (e.State == PrtgAlarmState.Loading || e.State == _lastLoggedPrtgState) return;
        _lastLoggedPrtgState = e.State;

        // Any state other than Problem, Recovery and Error is written as Info; Loading has already
        // been filtered out above.
        AlarmLogLevel level = e.State switch
        {
            PrtgAlarmState.Problem => AlarmLogLevel.Alarm,
            PrtgAlarmState.Recovery => AlarmLogLevel.Recovery,
            PrtgAlarmState.Error => AlarmLogLevel.Error,
            _ => AlarmLogLevel.Info
        };

        // The sender is cast, so this handler may only be attached to PrtgSensorWidget events, as
        // CreateWidget does.
        AlarmLogService.Write(level, "PRTG", ((PrtgSensorWidget)sender!).Title, e.Message);
    }

    private void Prtg_IgnoreSettingsChanged(object? sender, PrtgSensorIgnoreSettingsChangedEventArgs e)
    {
        // ToList stores new lists, so the configuration doesn't hold the event's own collections.
        _configuration.IgnoredSensorIds = e.IgnoredSensorIds.ToList();
        _configuration.PreviousProblemSensorIds = e.RecoveryPendingSensorIds.ToList();
        // Rewrites the whole file, including any layout changes since the last save.
        _configurationService.Save(ConfigPath, _configuration);
    }

    private void PlaceHost(WidgetHost host)
    {
        // Bounds depend on the canvas's current width. Hosts are sized and placed only here, on
        // width changes and after a drag.
        WidgetPixelBounds bounds = _gridCalculator.Calculate(_hosts[host], DashboardCanvas.ActualWidth);
        Canvas.SetLeft(host, bounds.X);
        Canvas.SetTop(host, bounds.Y);
        host.Width = bounds.Width;
        host.Height = bounds.Height;
    }

    private void DashboardCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Only the width matters: columns scale with the canvas width, while rows have a fixed
        // height.
        if (!e.WidthChanged) return;
        foreach (WidgetHost host in _hosts.Keys)
            PlaceHost(host);
    }

    private void Host_Selected(object? sender, EventArgs e)
    {
        // Afterwards exactly one host is selected: the sender.
        foreach (WidgetHost host in _hosts.Keys)
            host.IsSelected = host == sender;
    }

    private void Host_LayoutChanged(object? sender, EventArgs e)
    {
        var host = (WidgetHost)sender!;
        WidgetConfiguration config = _hosts[host];

        // The inverse of DashboardGridCalculator: one column step is a column plus a gap.
        double columnStep = (DashboardCanvas.ActualWidth + _gridCalculator.Gap) / _gridCalculator.Columns;
        double rowStep = _gridCalculator.RowHeight + _gridCalculator.Gap;

        // Rounding snaps a drop to the nearest cell. With a column step of 50.5, a left of 70
        // gives 1.39, so the host lands in Column 1.
        config.Column = (int)Math.Round(Canvas.GetLeft(host) / columnStep);
        config.Row = (int)Math.Round(Canvas.GetTop(host) / rowStep);
        // A span of n cells is n steps minus one gap, so the gap is added back before dividing. If
        // Gap is 12 and the step is 50.5, a width of 89 gives 101 / 50.5 = 2 columns. Max keeps
        // every widget at least one cell in each direction.
        config.Width = Math.Max(1, (int)Math.Round((host.Width + _gridCalculator.Gap) / columnStep));
        config.Height = Math.Max(1, (int)Math.Round((host.Height + _gridCalculator.Gap) / rowStep));

        // Moves the host from where it was dropped onto its exact cell bounds before the new cells
        // are saved.
        PlaceHost(host);
        _configurationService.Save(ConfigPath, _configuration);
    }

    private void EditMode_Changed(object sender, RoutedEventArgs e)
    {
        foreach (WidgetHost host in _hosts.Keys)
            host.IsEditMode = EditModeToggle.IsChecked == true;
    }

    private void AlarmLogs_Click(object sender, RoutedEventArgs e)
    {
        // Modeless and owned by this window, so it stays above it and closes with it.
        new AlarmLogViewerWindow { Owner = this }.Show();
    }

    /// <summary>
    /// RefreshService's timer fires on a pool thread; the widgets touch WPF controls, so each
    /// refresh is handed to the window's Dispatcher.
    /// </summary>
    private sealed class DispatcherRefreshable(Dispatcher dispatcher, IRefreshable widget) : IRefreshable
    {
        /// <summary>
        /// InvokeAsync wraps the Task returned by RefreshAsync in the dispatcher's own Task. Unwrap
        /// gives a task that completes or faults only when the widget's refresh does, so
        /// RefreshService sees its failures.
        /// </summary>
        public Task RefreshAsync() =>
            dispatcher.InvokeAsync(widget.RefreshAsync).Task.Unwrap();
    }
}
