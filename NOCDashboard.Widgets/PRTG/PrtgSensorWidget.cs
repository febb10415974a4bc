/*
 * Polls a PRTG server's sensor table, keeps the sensors whose status text marks a problem, and
 * draws them as cards in a WPF panel: critical sensors first, then warnings, then an ignored group
 * and a recovery group. RefreshAsync drives each cycle. It fetches and classifies the sensors,
 * updates the shared id sets for ignored, previously failing and recovery-pending sensors, and
 * hands four lists to ShowResults. ShowResults picks the alarm state, raises AlarmStateChanged and
 * rebuilds the panel. Card buttons and the manager dialog change the ignored set, raise
 * IgnoreSettingsChanged and start another refresh. Every handler touches WPF controls directly, so
 * calls belong on the thread that owns them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NOCDashboard.Core.Widgets;

namespace NOCDashboard.Widgets.PRTG
{
    /// <summary>
    /// Host code reads View to place the panel, calls RefreshAsync to poll, and subscribes to the
    /// two events to follow alarm state and changes to the ignore settings.
    /// </summary>
    public sealed class PrtgSensorWidget : WidgetBase
    {
        private readonly string _serverUrl;
        private readonly string _username;
        private readonly string _passhash;
        /// <summary>
        /// Positive ids of sensors the operator chose to ignore. Their problems move to the Ignored
        /// group and do not count as active. Only ToggleSensorIgnore and the dialog's Save change
        /// this set.
        /// </summary>
        private readonly HashSet<int> _ignoredSensorIds;
        /// <summary>
        /// Ids of every problem sensor, ignored or not, from the last refresh that returned
        /// sensors. Each such refresh replaces the set rather than editing it. Loading and Error
        /// events pass it on, so the last known problem list is still reported while no fresh data
        /// exists.
        /// </summary>
        private HashSet<int> _previousProblemSensorIds;
        /// <summary>
        /// Ignored ids that have been seen in a problem state. A sensor must be in this set, and
        /// still ignored, for a later healthy status to count as a recovery. Each time the ignored
        /// set is applied, this set is trimmed to it.
        /// </summary>
        private readonly HashSet<int> _pendingIgnoredRecoverySensorIds;

        private readonly Grid _root = new Grid();
        private readonly StackPanel _headerPanel = new StackPanel();
        private readonly Border _view = new Border();
        private readonly ScrollViewer _scrollViewer = new ScrollViewer();
        private readonly StackPanel _panel = new StackPanel();
        private readonly Button _ignoredSensorsButton = new Button();
        private readonly TextBlock _ignoredSensorsText = new TextBlock();
        /// <summary>
        /// Full list from the last fetch that returned at least one sensor. A failed or empty fetch
        /// leaves it as it was. The dialog and ToggleSensorIgnore read it to know which sensors
        /// exist and which are failing.
        /// </summary>
        private List<PrtgSensorInfo> _lastSensors = new List<PrtgSensorInfo>();
        /// <summary>
        /// Guards against re-entry. A RefreshAsync call made while another is still awaiting the
        /// HTTP response returns at once. The refresh started by an ignore change is therefore
        /// dropped if one is already running.
        /// </summary>
        private bool _isRefreshing;

        public override string Title => "PRTG Sensors";
        /// <summary>
        /// The outer Border built by BuildView. Its background and border colours are swapped to
        /// signal the loading, healthy, problem and error states.
        /// </summary>
        public UIElement View => _view;
        /// <summary>
        /// Raised for the loading, error and result states, with counts, a message and the problem
        /// and recovered ids.
        /// </summary>
        public event EventHandler<PrtgAlarmStateChangedEventArgs>? AlarmStateChanged;
        /// <summary>
        /// Raised after each ignore change, from a card button or the dialog's Save.
        /// </summary>
        public event EventHandler<PrtgSensorIgnoreSettingsChangedEventArgs>? IgnoreSettingsChanged;

        public PrtgSensorWidget(string serverUrl, string username, string passhash)
            : this(serverUrl, username, passhash, null, null)
        {
        }

        /// <summary>
        /// Drops non-positive ids from both inputs. The pending set starts as the overlap of
        /// previous problems and ignored ids. For example, ignored {5, 9} and previous problems {9,
        /// 12} give pending {9}, so sensor 9 can report a recovery on the first refresh if it comes
        /// back healthy.
        /// </summary>
        public PrtgSensorWidget(string serverUrl, string username, string passhash, IEnumerable<int>? ignoredSensorIds, IEnumerable<int>? previousProblemSensorIds = null)
        {
            _serverUrl = NormalizeServerUrl(serverUrl);
            _username = username;
            _passhash = passhash;
            _ignoredSensorIds = new HashSet<int>((ignoredSensorIds ?? Array.Empty<int>()).Where(x => x > 0));
            _previousProblemSensorIds = new HashSet<int>((previousProblemSensorIds ?? Array.Empty<int>()).Where(x => x > 0));
            _pendingIgnoredRecoverySensorIds = _previousProblemSensorIds.Where(_ignoredSensorIds.Contains).ToHashSet();
            // BuildView must run before the refresh, because RefreshAsync writes into _panel and
            // _view.
            BuildView();
            // The refresh is not awaited. Its synchronous part, the loading display and the
            // setting checks, runs before the constructor returns, when no handler can be attached
            // to AlarmStateChanged yet. RefreshAsync catches its own exceptions.
            _ = RefreshAsync();
        }

        // If this constructor is still used somewhere with sensorId,
        // it will now behave the same as normal because we monitor all sensors.
        public PrtgSensorWidget(string serverUrl, string username, string passhash, int sensorId)
            : this(serverUrl, username, passhash, null, null)
        {
        }

        /// <summary>
        /// One full cycle: check the settings, fetch all sensors, classify them, update the id
        /// sets, then render. Every failure path ends in ShowError, and early returns still reset
        /// _isRefreshing through the finally block.
        /// </summary>
        public override async Task RefreshAsync()
        {
            if (_isRefreshing)
                return;

            _isRefreshing = true;

            try
            {
                // The loading message and Loading event come before validation, so even a widget
                // with missing settings shows this state briefly.
                ShowLoading();

                // An empty URL comes from NormalizeServerUrl turning a null or blank value into an
                // empty string. Each missing setting gets its own error, and the server is never
                // contacted.
                if (string.IsNullOrWhiteSpace(_serverUrl))
                {
                    ShowError("PRTG Server URL خالی است.");
                    return;
                }

                if (string.IsNullOrWhiteSpace(_username))
                {
                    ShowError("Username خالی است.");
                    return;
                }

                if (string.IsNullOrWhiteSpace(_passhash))
                {
                    ShowError("Passhash خالی است.");
                    return;
                }

                // Important:
                // objid must be included so Ignore works correctly.
                var url =
                    _serverUrl +
                    "/api/table.json?content=sensors" +
                    "&columns=objid,device,sensor,status,lastvalue,message" +
                    "&count=5000" +
                    "&username=" + Uri.EscapeDataString(_username) +
                    "&passhash=" + Uri.EscapeDataString(_passhash);

                // A new client is created per refresh and disposed when the using scope ends. With
                // the 20-second timeout, a server that hangs ends in a TaskCanceledException,
                // which the catch below reports.
                using var http = new HttpClient();
                http.Timeout = TimeSpan.FromSeconds(20);

                // GetStringAsync throws HttpRequestException on a non-success status code, so HTTP
                // errors also land in the catch.
                var response = await http.GetStringAsync(url);

                // Case-insensitive matching works alongside the JsonPropertyName attributes on the
                // response classes.
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };

                // Deserialize returns null for a JSON null body. Both that case and a missing
                // "sensors" member become an empty list, which is reported as an error just below.
                var data = JsonSerializer.Deserialize<PrtgSensorTableResponse>(response, options);
                var allSensors = data?.Sensors ?? new List<PrtgSensorInfo>();

                // An empty result shows an error and returns before _lastSensors or any id set is
                // touched.
                if (allSensors.Count == 0)
                {
                    ShowError("هیچ سنسوری از PRTG دریافت نشد.");
                    return;
                }

                _lastSensors = allSensors;

                // Problem sensors are sorted by GetProblemPriority (critical 0, warning 1), then
                // by device and sensor name with the default string comparer, which puts null
                // names first. Every list derived from this one keeps that order.
                var problemSensors = allSensors
                    .Where(IsProblemSensor)
                    .OrderBy(GetProblemPriority)
                    .ThenBy(x => x.Device)
                    .ThenBy(x => x.Sensor)
                    .ToList();

                // Sensors without a positive id still get cards, but they are left out of all id
                // tracking.
                var currentProblemSensorIds = problemSensors
                    .Select(x => x.ObjId)
                    .Where(x => x > 0)
                    .ToHashSet();

                // A recovery needs all five conditions: a positive id, still ignored, pending, no
                // longer a problem, and a healthy status. Example: sensor 42 was ignored while
                // "Down", so it is pending. This refresh reports "Up", so IsProblemSensor is false
                // and IsHealthySensor is true, and 42 is recovered. A "Paused" status fails
                // IsHealthySensor, so it is neither a problem nor a recovery.
                var recoveredSensorIds = allSensors
                    .Where(x =>
                        x.ObjId > 0 &&
                        _ignoredSensorIds.Contains(x.ObjId) &&
                        _pendingIgnoredRecoverySensorIds.Contains(x.ObjId) &&
                        !IsProblemSensor(x) &&
                        IsHealthySensor(x))
                    .Select(x => x.ObjId)
                    .ToHashSet();

                // Ignored sensors that are failing right now; they become recovery candidates
                // below.
                var pendingForProblemSensors = currentProblemSensorIds
                    .Where(_ignoredSensorIds.Contains)
                    .ToHashSet();

                // The intersection first drops ids that are no longer ignored, then the union adds
                // ignored sensors failing now. Recoveries were computed before this update, so a
                // sensor first seen failing in this cycle cannot also recover in it.
                _pendingIgnoredRecoverySensorIds.IntersectWith(_ignoredSensorIds);
                _pendingIgnoredRecoverySensorIds.UnionWith(pendingForProblemSensors);

                var recoveredSensors = allSensors
                    .Where(x => recoveredSensorIds.Contains(x.ObjId))
                    .OrderBy(x => x.Device)
                    .ThenBy(x => x.Sensor)
                    .ToList();

                // Replaced only after recovery detection, and it includes ignored problem sensors.
                _previousProblemSensorIds = currentProblemSensorIds;

                // Active and ignored problems split the sorted problem list, so each problem
                // sensor lands in exactly one group and keeps the sort order.
                var activeProblemSensors = problemSensors
                    .Where(x => !_ignoredSensorIds.Contains(x.ObjId))
                    .ToList();

                var ignoredProblemSensors = problemSensors
                    .Where(x => _ignoredSensorIds.Contains(x.ObjId))
                    .ToList();

                ShowResults(allSensors, activeProblemSensors, ignoredProblemSensors, recoveredSensors);
            }
            catch (Exception ex)
            {
                // Network, timeout and JSON parsing failures all end here. The exception's message
                // is appended to the shown text.
                ShowError("خطا در دریافت اطلاعات از PRTG: " + ex.Message);
            }
            finally
            {
                // Reset in finally so an exception or early return can never block later
                // refreshes.
                _isRefreshing = false;
            }
        }

        /// <summary>
        /// Builds the control tree once. Row 0 holds the auto-height header, and row 1 holds a
        /// scroll viewer whose panel every Show method clears and refills.
        /// </summary>
        private void BuildView()
        {
            _view.CornerRadius = new CornerRadius(12);
            _view.Padding = new Thickness(14);

            _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            BuildHeader();

            _scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            // Disabling horizontal scrolling makes wrapped text in the cards follow the panel
            // width instead of growing sideways.
            _scrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;

            _panel.Orientation = Orientation.Vertical;
            _scrollViewer.Content = _panel;

            Grid.SetRow(_scrollViewer, 1);
            _root.Children.Add(_scrollViewer);

            _view.Child = _root;

            SetLoadingStyle();
            // Draws the initial loading content. The Loading event this raises during construction
            // has no handlers yet.
            ShowLoading();
        }

        /// <summary>
        /// The header row holds the button that opens the ignored-sensors dialog and the counter
        /// text beside it.
        /// </summary>
        private void BuildHeader()
        {
            _headerPanel.Orientation = Orientation.Horizontal;
            _headerPanel.Margin = new Thickness(0, 0, 0, 10);

            _ignoredSensorsButton.Content = "Ignored Sensors";
            _ignoredSensorsButton.Width = 128;
            _ignoredSensorsButton.Height = 30;
            _ignoredSensorsButton.FontSize = 12;
            _ignoredSensorsButton.FontWeight = FontWeights.Bold;
            _ignoredSensorsButton.Background = new SolidColorBrush(Color.FromRgb(30, 41, 59));
            _ignoredSensorsButton.Foreground = Brushes.White;
            _ignoredSensorsButton.BorderBrush = new SolidColorBrush(Color.FromRgb(71, 85, 105));
            _ignoredSensorsButton.ToolTip = "مدیریت سنسورهایی که فقط تا زمان Recovery نادیده گرفته می‌شوند";
            // The dialog is modal, so this click handler does not return until the dialog closes.
            _ignoredSensorsButton.Click += (_, _) => ShowIgnoredSensorsManager();

            _ignoredSensorsText.Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184));
            _ignoredSensorsText.FontSize = 12;
            _ignoredSensorsText.VerticalAlignment = VerticalAlignment.Center;
            _ignoredSensorsText.Margin = new Thickness(10, 0, 0, 0);

            _headerPanel.Children.Add(_ignoredSensorsButton);
            _headerPanel.Children.Add(_ignoredSensorsText);

            Grid.SetRow(_headerPanel, 0);
            _root.Children.Add(_headerPanel);

            UpdateIgnoredSensorsText();
        }

        /// <summary>
        /// Shows the ignored-set size and, when a count is passed, how many ignored sensors are
        /// failing now. Example: ignored {5, 9, 12} with 9 failing gives "Ignored: 3", then the
        /// label and 1. Calls without a count (header build, errors, ignore changes) drop that part
        /// rather than show a stale number.
        /// </summary>
        private void UpdateIgnoredSensorsText(int? ignoredProblemCount = null)
        {
            int ignoredSensorCount = _ignoredSensorIds.Count;
            string problemCountText = ignoredProblemCount.HasValue
                ? $" | مشکل نادیده‌گرفته‌شده: {ignoredProblemCount.Value}"
                : string.Empty;
            _ignoredSensorsText.Text = $"Ignored: {ignoredSensorCount}{problemCountText}";
        }

        /// <summary>
        /// The four Set*Style methods only swap the outer border's colours and thickness. Loading
        /// uses a 1-pixel border and the other states use 2.
        /// </summary>
        private void SetLoadingStyle()
        {
            _view.Background = new SolidColorBrush(Color.FromRgb(15, 23, 42));
            _view.BorderBrush = new SolidColorBrush(Color.FromRgb(51, 65, 85));
            _view.BorderThickness = new Thickness(1);
        }

        private void SetHealthyStyle()
        {
            _view.Background = new SolidColorBrush(Color.FromRgb(5, 46, 22));
            _view.BorderBrush = new SolidColorBrush(Color.FromRgb(34, 197, 94));
            _view.BorderThickness = new Thickness(2);
        }

        private void SetProblemStyle()
        {
            _view.Background = new SolidColorBrush(Color.FromRgb(69, 10, 10));
            _view.BorderBrush = new SolidColorBrush(Color.FromRgb(239, 68, 68));
            _view.BorderThickness = new Thickness(2);
        }

        private void SetErrorStyle()
        {
            _view.Background = new SolidColorBrush(Color.FromRgb(30, 0, 0));
            _view.BorderBrush = new SolidColorBrush(Color.FromRgb(185, 28, 28));
            _view.BorderThickness = new Thickness(2);
        }

        /// <summary>
        /// Raises Loading with zero counts but with the previous problem ids, then replaces the
        /// panel content with a title and a waiting message.
        /// </summary>
        private void ShowLoading()
        {
            SetLoadingStyle();
            RaiseAlarmStateChanged(PrtgAlarmState.Loading, 0, 0, "در حال بررسی وضعیت تمام سنسورها...", _previousProblemSensorIds);

            _panel.Children.Clear();

            _panel.Children.Add(new TextBlock
            {
                Text = "PRTG Sensors",
                Foreground = Brushes.White,
                FontSize = 18,
                FontWeight = FontWeights.Bold
            });

            _panel.Children.Add(new TextBlock
            {
                Text = "در حال بررسی وضعیت تمام سنسورها...",
                Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                FontSize = 13,
                Margin = new Thickness(0, 10, 0, 0)
            });
        }

        /// <summary>
        /// Turns the classified lists into an alarm state, an event and the cards. Both id arrays
        /// keep only positive ids, and the problem ids include ignored problems; Distinct removes
        /// any repeated id.
        /// </summary>
        private void ShowResults(
            List<PrtgSensorInfo> allSensors,
            List<PrtgSensorInfo> activeProblemSensors,
            List<PrtgSensorInfo> ignoredProblemSensors,
            List<PrtgSensorInfo> recoveredSensors)
        {
            int[] recoveredSensorIds = recoveredSensors
                .Select(x => x.ObjId)
                .Where(x => x > 0)
                .ToArray();
            int[] problemSensorIds = activeProblemSensors
                .Concat(ignoredProblemSensors)
                .Select(x => x.ObjId)
                .Where(x => x > 0)
                .Distinct()
                .ToArray();

            // This default message only survives in the Healthy branch, because the other two
            // branches overwrite it.
            string alarmMessage = "تمام سنسورهای تحت نظارت سالم هستند.";
            PrtgAlarmState alarmState;

            // State precedence: any active problem gives Problem, even when recoveries exist;
            // otherwise any recovery gives Recovery; otherwise Healthy. Example: 2 active, 1
            // ignored failing and 1 recovered give Problem, a message naming 2 and 1, an event
            // problem count of 2, and three problem ids.
            if (activeProblemSensors.Count > 0)
            {
                alarmState = PrtgAlarmState.Problem;
                alarmMessage = activeProblemSensors.Count + " سنسور مشکل دارد.";

                if (recoveredSensors.Count > 0)
                {
                    alarmMessage += " اتصال " + recoveredSensors.Count + " سنسور Ignore شده برقرار شد.";
                }

                SetProblemStyle();
            }
            else if (recoveredSensors.Count > 0)
            {
                alarmState = PrtgAlarmState.Recovery;
                alarmMessage = "اتصال " + recoveredSensors.Count + " سنسور Ignore شده برقرار شد.";
                SetHealthyStyle();
            }
            else
            {
                alarmState = PrtgAlarmState.Healthy;
                SetHealthyStyle();
            }

            // The event's problem count leaves out ignored sensors, while its id list includes
            // them.
            RaiseAlarmStateChanged(alarmState, allSensors.Count, activeProblemSensors.Count, alarmMessage, problemSensorIds, recoveredSensorIds);
            UpdateIgnoredSensorsText(ignoredProblemSensors.Count);

            _panel.Children.Clear();

            // The header text follows the same precedence as the alarm state above.
            string headerText = activeProblemSensors.Count > 0
                ? $"🚨 {activeProblemSensors.Count} سنسور مشکل دارد"
                : recoveredSensors.Count > 0
                    ? $"🔔 اتصال {recoveredSensors.Count} سنسور برقرار شد"
                    : "✅ همه چیز سالم است";

            _panel.Children.Add(new TextBlock
            {
                Text = headerText,
                Foreground = activeProblemSensors.Count > 0
                    ? new SolidColorBrush(Color.FromRgb(254, 202, 202))
                    : new SolidColorBrush(Color.FromRgb(187, 247, 208)),
                FontSize = 21,
                FontWeight = FontWeights.Bold
            });

            // Summary colours are binary: red when active problems exist, green otherwise,
            // including the recovery-only case.
            var summaryBorderBrush = activeProblemSensors.Count > 0
                ? new SolidColorBrush(Color.FromRgb(127, 29, 29))
                : new SolidColorBrush(Color.FromRgb(22, 101, 52));

            var summaryForeground = activeProblemSensors.Count > 0
                ? new SolidColorBrush(Color.FromRgb(254, 226, 226))
                : new SolidColorBrush(Color.FromRgb(220, 252, 231));

            _panel.Children.Add(new Border
            {
                Background = summaryBorderBrush,
                BorderBrush = activeProblemSensors.Count > 0
                    ? new SolidColorBrush(Color.FromRgb(248, 113, 113))
                    : new SolidColorBrush(Color.FromRgb(74, 222, 128)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 7, 10, 7),
                Margin = new Thickness(0, 10, 0, 12),
                Child = new TextBlock
                {
                    Text = $"Total: {allSensors.Count}   |   Active: {activeProblemSensors.Count}   |   Ignored: {ignoredProblemSensors.Count}   |   Recovery: {recoveredSensors.Count}",
                    Foreground = summaryForeground,
                    FontSize = 12,
                    FontWeight = FontWeights.Bold,
                    TextWrapping = TextWrapping.Wrap
                }
            });

            // Both groups are filtered from the sorted active list, so each keeps device and
            // sensor order. Every status IsProblemSensor accepts matches at least one of these two
            // filters.
            var criticalProblemSensors = activeProblemSensors
                .Where(IsCriticalProblem)
                .ToList();

            var warningProblemSensors = activeProblemSensors
                .Where(IsWarningProblem)
                .ToList();

            // Display Critical group first:
            // Critical = Down / Disconnected / PartialDown / Acknowledged / Error / Unknown
            // Warning  = Warning / Unusual
            if (criticalProblemSensors.Count > 0)
            {
                AddSectionTitle(
                    "Critical / Down / Error",
                    criticalProblemSensors.Count,
                    new SolidColorBrush(Color.FromRgb(254, 202, 202)));

                foreach (var sensor in criticalProblemSensors)
                    _panel.Children.Add(CreateSensorCard(sensor, isIgnored: false));
            }

            if (warningProblemSensors.Count > 0)
            {
                AddSectionTitle(
                    "Warning / Unusual",
                    warningProblemSensors.Count,
                    new SolidColorBrush(Color.FromRgb(253, 224, 71)));

                foreach (var sensor in warningProblemSensors)
                    _panel.Children.Add(CreateSensorCard(sensor, isIgnored: false));
            }

            // Ignored cards are built with isIgnored set, so their button offers Unignore.
            if (ignoredProblemSensors.Count > 0)
            {
                AddSectionTitle(
                    "Ignored / Suppressed",
                    ignoredProblemSensors.Count,
                    new SolidColorBrush(Color.FromRgb(148, 163, 184)));

                foreach (var sensor in ignoredProblemSensors)
                    _panel.Children.Add(CreateSensorCard(sensor, isIgnored: true));
            }

            // Recovery cards also pass isIgnored as true, so their button reads Unignore. Clicking
            // it removes the sensor from both the ignored set and the pending set.
            if (recoveredSensors.Count > 0)
            {
                AddSectionTitle(
                    "Recovery",
                    recoveredSensors.Count,
                    new SolidColorBrush(Color.FromRgb(134, 239, 172)));

                foreach (var sensor in recoveredSensors)
                    _panel.Children.Add(CreateSensorCard(sensor, isIgnored: true, isRecovery: true));
            }

            // This is the local time of this render, not a timestamp from the server.
            _panel.Children.Add(new TextBlock
            {
                Text = "Last Check: " + DateTime.Now.ToString("HH:mm:ss"),
                Foreground = activeProblemSensors.Count > 0
                    ? new SolidColorBrush(Color.FromRgb(254, 202, 202))
                    : new SolidColorBrush(Color.FromRgb(187, 247, 208)),
                FontSize = 11,
                Margin = new Thickness(0, 14, 0, 0)
            });
        }

        /// <summary>
        /// Titles and cards are appended to _panel, so the order of calls is the order on screen.
        /// </summary>
        private void AddSectionTitle(string title, int count, Brush foreground)
        {
            _panel.Children.Add(new TextBlock
            {
                Text = $"{title} ({count})",
                Foreground = foreground,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 6, 0, 8)
            });
        }

        /// <summary>
        /// Background precedence: recovery green, then ignored grey, then status, with critical
        /// dark red and anything else dark amber. The border follows the same precedence, and
        /// active cards take GetStatusBorderBrush.
        /// </summary>
        private Border CreateSensorCard(PrtgSensorInfo sensor, bool isIgnored, bool isRecovery = false)
        {
            var isCriticalProblem = IsCriticalProblem(sensor);

            var card = new Border
            {
                Background = isRecovery
                    ? new SolidColorBrush(Color.FromRgb(22, 101, 52))
                    : isIgnored
                        ? new SolidColorBrush(Color.FromRgb(31, 41, 55))
                    : isCriticalProblem
                        ? new SolidColorBrush(Color.FromRgb(127, 29, 29))
                        : new SolidColorBrush(Color.FromRgb(92, 52, 6)),
                BorderBrush = isRecovery
                    ? new SolidColorBrush(Color.FromRgb(74, 222, 128))
                    : isIgnored
                        ? new SolidColorBrush(Color.FromRgb(100, 116, 139))
                    : GetStatusBorderBrush(sensor.Status),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10),
                Margin = new Thickness(0, 0, 0, 10)
            };

            var cardPanel = new StackPanel
            {
                Orientation = Orientation.Vertical
            };

            // Name, status and id lines are always shown, with fallbacks for null. Device, value
            // and message lines appear only when non-blank.
            cardPanel.Children.Add(new TextBlock
            {
                Text = sensor.Sensor ?? "Unknown Sensor",
                Foreground = Brushes.White,
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                TextWrapping = TextWrapping.Wrap
            });

            if (!string.IsNullOrWhiteSpace(sensor.Device))
            {
                cardPanel.Children.Add(new TextBlock
                {
                    Text = "Device: " + sensor.Device,
                    Foreground = new SolidColorBrush(Color.FromRgb(254, 226, 226)),
                    FontSize = 12,
                    Margin = new Thickness(0, 4, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                });
            }

            cardPanel.Children.Add(new TextBlock
            {
                Text = "Status: " + (sensor.Status ?? "Unknown"),
                Foreground = isRecovery
                    ? new SolidColorBrush(Color.FromRgb(187, 247, 208))
                    : isIgnored
                        ? new SolidColorBrush(Color.FromRgb(148, 163, 184))
                    : GetStatusTextBrush(sensor.Status),
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 8, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });

            if (!string.IsNullOrWhiteSpace(sensor.LastValue))
            {
                cardPanel.Children.Add(new TextBlock
                {
                    Text = "Value: " + sensor.LastValue,
                    Foreground = new SolidColorBrush(Color.FromRgb(186, 230, 253)),
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 5, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                });
            }

            if (!string.IsNullOrWhiteSpace(sensor.Message))
            {
                cardPanel.Children.Add(new TextBlock
                {
                    Text = sensor.Message,
                    Foreground = new SolidColorBrush(Color.FromRgb(255, 241, 242)),
                    FontSize = 12,
                    Margin = new Thickness(0, 7, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                });
            }

            cardPanel.Children.Add(new TextBlock
            {
                Text = $"ID: {sensor.ObjId}",
                Foreground = isRecovery
                    ? new SolidColorBrush(Color.FromRgb(187, 247, 208))
                    : isIgnored
                        ? new SolidColorBrush(Color.FromRgb(148, 163, 184))
                        : new SolidColorBrush(Color.FromRgb(254, 202, 202)),
                FontSize = 11,
                Margin = new Thickness(0, 7, 0, 0)
            });

            var ignoreButton = new Button
            {
                Content = isIgnored ? "Unignore" : "Ignore",
                Width = 92,
                Height = 27,
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Padding = new Thickness(6, 2, 6, 2),
                Margin = new Thickness(0, 9, 0, 0),
                Background = isIgnored
                    ? new SolidColorBrush(Color.FromRgb(21, 128, 61))
                    : new SolidColorBrush(Color.FromRgb(146, 64, 14)),
                Foreground = Brushes.White,
                BorderBrush = isIgnored
                    ? new SolidColorBrush(Color.FromRgb(34, 197, 94))
                    : new SolidColorBrush(Color.FromRgb(245, 158, 11)),
                HorizontalAlignment = HorizontalAlignment.Left,
                ToolTip = isIgnored
                    ? "فعال‌کردن دوباره آلارم این سنسور"
                    : "نادیده‌گرفتن آلارم این سنسور"
            };

            // The handler captures the sensor id. The toggle starts a refresh that rebuilds every
            // card, this one included.
            ignoreButton.Click += (_, _) => ToggleSensorIgnore(sensor.ObjId);

            cardPanel.Children.Add(ignoreButton);

            card.Child = cardPanel;

            return card;
        }

        /// <summary>
        /// Raises Error with zero counts and the previous problem ids. The counter is redrawn
        /// without a failing count, since no fresh classification exists.
        /// </summary>
        private void ShowError(string message)
        {
            SetErrorStyle();
            RaiseAlarmStateChanged(PrtgAlarmState.Error, 0, 0, message, _previousProblemSensorIds);
            UpdateIgnoredSensorsText();

            _panel.Children.Clear();

            _panel.Children.Add(new TextBlock
            {
                Text = "PRTG Sensors Error",
                Foreground = new SolidColorBrush(Color.FromRgb(248, 113, 113)),
                FontSize = 18,
                FontWeight = FontWeights.Bold
            });

            _panel.Children.Add(new TextBlock
            {
                Text = message,
                Foreground = new SolidColorBrush(Color.FromRgb(254, 202, 202)),
                FontSize = 13,
                Margin = new Thickness(0, 12, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });

            _panel.Children.Add(new TextBlock
            {
                Text = "Last Check: " + DateTime.Now.ToString("HH:mm:ss"),
                Foreground = new SolidColorBrush(Color.FromRgb(248, 113, 113)),
                FontSize = 11,
                Margin = new Thickness(0, 14, 0, 0)
            });
        }

        /// <summary>
        /// Flips one sensor between ignored and not ignored. Non-positive ids return early because
        /// they are never tracked. HashSet.Add returns false when the id is already present, and
        /// that selects the unignore branch.
        /// </summary>
        private void ToggleSensorIgnore(int sensorId)
        {
            if (sensorId <= 0)
                return;

            if (_ignoredSensorIds.Add(sensorId))
            {
                // Checks both the previous problem ids and the last fetched list. A sensor ignored
                // while healthy is not pending, so it cannot produce a recovery until a refresh
                // has seen it failing while ignored.
                var currentlyKnownWithProblem = _previousProblemSensorIds.Contains(sensorId) ||
                    _lastSensors.Any(x => x.ObjId == sensorId && IsProblemSensor(x));

                if (currentlyKnownWithProblem)
                {
                    _pendingIgnoredRecoverySensorIds.Add(sensorId);
                }
            }
            else
            {
                // Removing the id from the pending set too means re-ignoring the sensor later
                // starts without an old recovery candidacy.
                _ignoredSensorIds.Remove(sensorId);
                _pendingIgnoredRecoverySensorIds.Remove(sensorId);
            }

            // The event fires before the refresh, so handlers get the new sets even when the
            // _isRefreshing guard skips that refresh.
            RaiseIgnoreSettingsChanged();
            UpdateIgnoredSensorsText();
            _ = RefreshAsync();
        }

        /// <summary>
        /// Hands handlers the ignored set and the pending set together. These match the two id
        /// lists the main constructor accepts: the ignored ids and the previous problem ids.
        /// </summary>
        private void RaiseIgnoreSettingsChanged()
        {
            IgnoreSettingsChanged?.Invoke(this, new PrtgSensorIgnoreSettingsChangedEventArgs(
                _ignoredSensorIds,
                _pendingIgnoredRecoverySensorIds));
        }

        /// <summary>
        /// A modal editor for the ignored set, listing every sensor from the last fetch. Checkboxes
        /// change nothing until Save. Cancel or closing the window discards the edits.
        /// </summary>
        private void ShowIgnoredSensorsManager()
        {
            // Without a fetched list there would be no sensors to list, so the dialog is refused
            // with a message.
            if (_lastSensors.Count == 0)
            {
                MessageBox.Show(
                    "ابتدا یک بار اطلاعات سنسورها از PRTG دریافت شود.",
                    "Ignored Sensors",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Owner is the window hosting the panel, found through Window.GetWindow, which lets
            // CenterOwner place the dialog over it.
            var managerWindow = new Window
            {
                Title = "Manage Ignored PRTG Sensors",
                Width = 900,
                Height = 620,
                MinWidth = 700,
                MinHeight = 420,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
                Foreground = Brushes.White,
                ResizeMode = ResizeMode.CanResize,
                Owner = Window.GetWindow(_view)
            };

            var outerPanel = new DockPanel
            {
                Margin = new Thickness(14)
            };

            var titleText = new TextBlock
            {
                Text = "Ignored PRTG Sensors",
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                Margin = new Thickness(0, 0, 0, 6)
            };

            DockPanel.SetDock(titleText, Dock.Top);
            outerPanel.Children.Add(titleText);

            var descriptionText = new TextBlock
            {
                Text = "سنسور Ignore شده در آلارم قطعی نمایش داده نمی‌شود، اما وقتی دوباره Up شود یک Recovery Alarm ایجاد می‌کند. برای ذخیره، تیک سنسورها را تنظیم و Save بزن.",
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            };

            DockPanel.SetDock(descriptionText, Dock.Top);
            outerPanel.Children.Add(descriptionText);

            // The order in which buttons are added sets their left-to-right order.
            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 0, 0)
            };

            var saveButton = CreateManagerButton("Save", Color.FromRgb(22, 163, 74), 90);
            var ignoreAllButton = CreateManagerButton("Ignore All", Color.FromRgb(146, 64, 14), 100);
            var unignoreAllButton = CreateManagerButton("Unignore All", Color.FromRgb(51, 65, 85), 112);
            var cancelButton = CreateManagerButton("Cancel", Color.FromRgb(51, 65, 85), 90);

            buttonPanel.Children.Add(unignoreAllButton);
            buttonPanel.Children.Add(ignoreAllButton);
            buttonPanel.Children.Add(cancelButton);
            buttonPanel.Children.Add(saveButton);

            DockPanel.SetDock(buttonPanel, Dock.Bottom);
            outerPanel.Children.Add(buttonPanel);

            var listPanel = new StackPanel
            {
                Orientation = Orientation.Vertical
            };

            // The checkboxes are kept in a list so the bulk buttons and Save can reach them.
            // Sensors are ordered with true sorting before false in the descending key, so ignored
            // sensors come first.
            var checkBoxes = new List<CheckBox>();
            // Ignored sensors first, then by device, sensor name and id.
            var orderedSensors = _lastSensors
                .OrderByDescending(x => _ignoredSensorIds.Contains(x.ObjId))
                .ThenBy(x => x.Device)
                .ThenBy(x => x.Sensor)
                .ThenBy(x => x.ObjId)
                .ToList();

            foreach (var sensor in orderedSensors)
            {
                var textBlock = new TextBlock
                {
                    Text = "#" + sensor.ObjId + "  |  " +
                            (sensor.Device ?? "Unknown Device") + "  |  " +
                            (sensor.Sensor ?? "Unknown Sensor") + "  |  " +
                            (sensor.Status ?? "Unknown"),
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Brushes.White,
                    FontSize = 12.5,
                    Margin = new Thickness(6, 0, 0, 0)
                };

                // Tag holds the sensor id as a boxed int, which Save reads back with a pattern
                // match.
                var checkBox = new CheckBox
                {
                    IsChecked = _ignoredSensorIds.Contains(sensor.ObjId),
                    Tag = sensor.ObjId,
                    Content = textBlock,
                    Foreground = Brushes.White,
                    Margin = new Thickness(0, 0, 0, 8),
                    VerticalContentAlignment = VerticalAlignment.Center
                };

                var itemBorder = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(71, 85, 105)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(10),
                    Margin = new Thickness(0, 0, 0, 8),
                    Child = checkBox
                };

                checkBoxes.Add(checkBox);
                listPanel.Children.Add(itemBorder);
            }

            var scrollViewer = new ScrollViewer
            {
                Content = listPanel,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };

            // The scroll viewer is added last and has no dock set, so it fills the space left
            // between the top and bottom docked parts.
            outerPanel.Children.Add(scrollViewer);

            // Ignore All and Unignore All only change the checkboxes; nothing is applied until
            // Save.
            ignoreAllButton.Click += (_, _) =>
            {
                foreach (var checkBox in checkBoxes)
                    checkBox.IsChecked = true;
            };

            unignoreAllButton.Click += (_, _) =>
            {
                foreach (var checkBox in checkBoxes)
                    checkBox.IsChecked = false;
            };

            cancelButton.Click += (_, _) => managerWindow.Close();

            saveButton.Click += (_, _) =>
            {
                var sensorIdsDisplayed = orderedSensors
                    .Select(x => x.ObjId)
                    .Where(x => x > 0)
                    .ToHashSet();

                // Only ids shown in the dialog are removed before the checked ones are added back,
                // so ignored ids missing from the last fetch survive. Example: ignored {5, 77},
                // with sensors 5 and 9 shown, 9 checked and 5 unchecked, gives {77, 9}.
                _ignoredSensorIds.RemoveWhere(sensorIdsDisplayed.Contains);

                foreach (var checkBox in checkBoxes)
                {
                    if (checkBox.IsChecked == true && checkBox.Tag is int sensorId && sensorId > 0)
                    {
                        _ignoredSensorIds.Add(sensorId);
                    }
                }

                // Applies the same pending rules as a refresh: trim to the ignored set, then add
                // ignored sensors known to be failing from the previous ids or the last list.
                _pendingIgnoredRecoverySensorIds.IntersectWith(_ignoredSensorIds);
                var currentlyKnownWithProblem = _previousProblemSensorIds
                    .Concat(_lastSensors.Where(IsProblemSensor).Select(x => x.ObjId))
                    .Where(x => x > 0)
                    .ToHashSet();
                _pendingIgnoredRecoverySensorIds.UnionWith(currentlyKnownWithProblem.Where(_ignoredSensorIds.Contains));

                RaiseIgnoreSettingsChanged();
                // The window closes before the refresh starts, so the panel refresh runs after the
                // dialog is gone.
                managerWindow.Close();
                UpdateIgnoredSensorsText();
                _ = RefreshAsync();
            };

            managerWindow.Content = outerPanel;
            // ShowDialog blocks until the window closes, and all the button handlers above run
            // inside it.
            managerWindow.ShowDialog();
        }

        /// <summary>
        /// Shared look for the dialog buttons. The left margin of 6 spaces them apart in the
        /// horizontal panel.
        /// </summary>
        private static Button CreateManagerButton(string text, Color background, double width)
        {
            return new Button
            {
                Content = text,
                Width = width,
                Height = 30,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(6, 0, 0, 0),
                Background = new SolidColorBrush(background),
                Foreground = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                BorderThickness = new Thickness(1)
            };
        }

        /// <summary>
        /// Omitted id lists are passed on to the event args as null.
        /// </summary>
        private void RaiseAlarmStateChanged(
            PrtgAlarmState state,
            int totalSensors,
            int problemSensors,
            string message,
            IEnumerable<int>? problemSensorIds = null,
            IEnumerable<int>? recoveredSensorIds = null)
        {
            AlarmStateChanged?.Invoke(this, new PrtgAlarmStateChangedEventArgs(
                state,
                totalSensors,
                problemSensors,
                message,
                problemSensorIds,
                recoveredSensorIds));
        }

        /// <summary>
        /// Order matters. "paused" is excluded first, then any status containing "up" counts as not
        /// a problem, and only then are the problem keywords tested. Examples: "Down" is true,
        /// "Warning" is true, "Up" is false, "Paused" is false, and null or blank is false. A
        /// status matching no keyword, such as "None", is also false.
        /// </summary>
        private static bool IsProblemSensor(PrtgSensorInfo sensor)
        {
            if (string.IsNullOrWhiteSpace(sensor.Status))
                return false;

            var status = sensor.Status.ToLowerInvariant();

            if (status.Contains("paused"))
                return false;

            if (status.Contains("up"))
                return false;

            return
                status.Contains("down") ||
                status.Contains("partialdown") ||
                status.Contains("disconnected") ||
                status.Contains("acknowledged") ||
                status.Contains("warning") ||
                status.Contains("error") ||
                status.Contains("unusual") ||
                status.Contains("unknown");
        }

        /// <summary>
        /// "disconnected" must be excluded before the keyword test, because it contains
        /// "connected". "none" counts only as an exact match, ignoring case, while the other
        /// keywords match anywhere in the text.
        /// </summary>
        private static bool IsHealthySensor(PrtgSensorInfo sensor)
        {
            if (string.IsNullOrWhiteSpace(sensor.Status))
                return false;

            var status = sensor.Status.ToLowerInvariant();

            if (status.Contains("paused"))
                return false;

            if (status.Contains("disconnected"))
                return false;

            return
                status.Contains("up") ||
                status.Contains("ok") ||
                status.Contains("running") ||
                status.Contains("available") ||
                status.Contains("connected") ||
                status.Contains("collecting") ||
                status.Equals("none", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any status containing "down" is critical, and that covers "partialdown" as well.
        /// </summary>
        private static bool IsCriticalProblem(PrtgSensorInfo sensor)
        {
            if (string.IsNullOrWhiteSpace(sensor.Status))
                return false;

            var status = sensor.Status.ToLowerInvariant();

            return
                status.Contains("disconnected") ||
                status.Contains("partialdown") ||
                status.Contains("acknowledged") ||
                status.Contains("down") ||
                status.Contains("error") ||
                status.Contains("unknown");
        }

        private static bool IsWarningProblem(PrtgSensorInfo sensor)
        {
            if (string.IsNullOrWhiteSpace(sensor.Status))
                return false;

            var status = sensor.Status.ToLowerInvariant();

            return
                status.Contains("warning") ||
                status.Contains("unusual");
        }

        /// <summary>
        /// Sort key for problem ordering. Statuses matching neither group get 2 and sort last.
        /// </summary>
        private static int GetProblemPriority(PrtgSensorInfo sensor)
        {
            if (IsCriticalProblem(sensor))
                return 0;

            if (IsWarningProblem(sensor))
                return 1;

            return 2;
        }

        /// <summary>
        /// Warning words are tested first, so a status containing both a warning word and a
        /// critical word gets yellow. Every other case, blank included, gets the same red.
        /// </summary>
        private static Brush GetStatusBorderBrush(string? status)
        {
            if (string.IsNullOrWhiteSpace(status))
                return new SolidColorBrush(Color.FromRgb(248, 113, 113));

            var text = status.ToLowerInvariant();

            if (text.Contains("warning") || text.Contains("unusual"))
                return new SolidColorBrush(Color.FromRgb(253, 224, 71));

            if (text.Contains("down") || text.Contains("error") || text.Contains("unknown"))
                return new SolidColorBrush(Color.FromRgb(248, 113, 113));

            return new SolidColorBrush(Color.FromRgb(248, 113, 113));
        }

        /// <summary>
        /// Same rule as GetStatusBorderBrush, with lighter shades for the status text.
        /// </summary>
        private static Brush GetStatusTextBrush(string? status)
        {
            if (string.IsNullOrWhiteSpace(status))
                return new SolidColorBrush(Color.FromRgb(254, 202, 202));

            var text = status.ToLowerInvariant();

            if (text.Contains("warning") || text.Contains("unusual"))
                return new SolidColorBrush(Color.FromRgb(253, 224, 71));

            if (text.Contains("down") || text.Contains("error") || text.Contains("unknown"))
                return new SolidColorBrush(Color.FromRgb(254, 202, 202));

            return new SolidColorBrush(Color.FromRgb(254, 202, 202));
        }

        /// <summary>
        /// Null or blank becomes an empty string, which RefreshAsync reports as missing. Otherwise
        /// the URL is trimmed and every trailing slash removed, so "  host/prtg//  " becomes
        /// "host/prtg" and the API path can be appended with a single slash.
        /// </summary>
        private static string NormalizeServerUrl(string? serverUrl)
        {
            if (string.IsNullOrWhiteSpace(serverUrl))
                return string.Empty;

            return serverUrl.Trim().TrimEnd('/');
        }

        /// <summary>
        /// Maps the "sensors" array of the table response; it is null when the member is absent.
        /// </summary>
        private sealed class PrtgSensorTableResponse
        {
            [JsonPropertyName("sensors")]
            public List<PrtgSensorInfo>? Sensors { get; set; }
        }

        /// <summary>
        /// One sensor row, holding the columns requested in the URL. A missing "objid" leaves ObjId
        /// at 0, which every id filter treats as untracked.
        /// </summary>
        private sealed class PrtgSensorInfo
        {
            [JsonPropertyName("objid")]
            public int ObjId { get; set; }

            [JsonPropertyName("device")]
            public string? Device { get; set; }

            [JsonPropertyName("sensor")]
            public string? Sensor { get; set; }

            [JsonPropertyName("status")]
            public string? Status { get; set; }

            [JsonPropertyName("lastvalue")]
            public string? LastValue { get; set; }

            [JsonPropertyName("message")]
            public string? Message { get; set; }
        }
    }
}
