/*
 * Hosts one dashboard widget in a frame on a parent Canvas. While IsEditMode is true, the user can
 * move it by its header, resize it by a handle and pick a background color. A press on the header
 * or handle records the starting pointer and geometry and captures the mouse; later moves set
 * Canvas.Left/Top or Width/Height from the offset, and release raises LayoutChanged so the owner
 * can store the new layout. The chosen color is kept per WidgetId in a JSON file under the
 * application's Config folder. That file is read when the control loads and rewritten when a color
 * is picked or reset. The control is its own DataContext and raises PropertyChanged for its
 * computed brushes and texts whenever their inputs change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace NOCDashboard.App.Controls
{
    public partial class WidgetHost : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Header text for the widget; falls back to "Widget" when no value is set.
        /// </summary>
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(
                nameof(Title),
                typeof(string),
                typeof(WidgetHost),
                new PropertyMetadata("Widget"));

        /// <summary>
        /// Arbitrary content placed inside the frame; null by default.
        /// </summary>
        public static readonly DependencyProperty WidgetContentProperty =
            DependencyProperty.Register(
                nameof(WidgetContent),
                typeof(object),
                typeof(WidgetHost),
                new PropertyMetadata(null));

        /// <summary>
        /// Set by a header press and cleared on button release; while true, mouse moves reposition
        /// the control.
        /// </summary>
        private bool _isDragging;
        /// <summary>
        /// Set by a resize-handle press and cleared on release; while true, mouse moves change
        /// Width and Height.
        /// </summary>
        private bool _isResizing;
        private bool _isEditMode;
        private bool _isSelected;

        /// <summary>
        /// Pointer position relative to the parent Canvas at the press that began the current drag
        /// or resize; each move measures its offset from this fixed point, not from the previous
        /// move.
        /// </summary>
        private Point _startMousePosition;

        /// <summary>
        /// Canvas.Left and Canvas.Top at the start of a drag, to which the pointer offset is added.
        /// </summary>
        private double _startLeft;
        private double _startTop;
        /// <summary>
        /// Width and Height at the start of a resize, to which the pointer offset is added.
        /// </summary>
        private double _startWidth;
        private double _startHeight;

        /// <summary>
        /// Used when no saved color exists or a color string can't be parsed, and restored by the
        /// Default menu item.
        /// </summary>
        private static readonly Color DefaultWidgetBackground =
            Color.FromRgb(45, 45, 48);

        private static readonly Color DefaultHeaderBackground =
            Color.FromRgb(37, 37, 38);

        /// <summary>
        /// Current widget color; the header color and the unselected border color are derived from
        /// it.
        /// </summary>
        private Color _widgetBackgroundColor = DefaultWidgetBackground;
        private Color _headerBackgroundColor = DefaultHeaderBackground;

        /// <summary>
        /// Key under which this widget's color is saved; while empty, colors still apply on screen
        /// but are never loaded or written. It needs to be set before the Loaded event, since that
        /// is when the saved color is read.
        /// </summary>
        public string WidgetId { get; set; } = string.Empty;

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public object WidgetContent
        {
            get => GetValue(WidgetContentProperty);
            set => SetValue(WidgetContentProperty, value);
        }

        /// <summary>
        /// LayoutChanged fires after a drag or resize ends; Selected fires when the widget, its
        /// header, its handle or its color button is pressed in edit mode.
        /// </summary>
        public event EventHandler? LayoutChanged;
        public event EventHandler? Selected;
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// The setter also raises ResizeHandleVisibility and ModeText, because those computed
        /// properties have no setters of their own to announce changes; it raises them even when
        /// the value is unchanged.
        /// </summary>
        public bool IsEditMode
        {
            get => _isEditMode;
            set
            {
                _isEditMode = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ResizeHandleVisibility));
                OnPropertyChanged(nameof(ModeText));
            }
        }

        /// <summary>
        /// Changing selection also re-raises BorderBrushValue, which depends on it.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(BorderBrushValue));
            }
        }

        /// <summary>
        /// Each read builds a new brush from the stored color, so bindings pick up a change only
        /// after ApplyColor raises PropertyChanged.
        /// </summary>
        public Brush WidgetBackgroundBrush =>
            new SolidColorBrush(_widgetBackgroundColor);

        public Brush HeaderBackgroundBrush =>
            new SolidColorBrush(_headerBackgroundColor);

        /// <summary>
        /// A selected widget gets a fixed highlight; otherwise the border is the widget color
        /// scaled to 65 percent, so a channel of 200 becomes 130.
        /// </summary>
        public Brush BorderBrushValue
        {
            get
            {
                if (IsSelected)
                {
                    return Brushes.DeepSkyBlue;
                }

                return new SolidColorBrush(
                    MakeDarker(
                        _widgetBackgroundColor,
                        0.65));
            }
        }

        /// <summary>
        /// Hidden rather than Collapsed, so the handle keeps its layout space when locked.
        /// </summary>
        public Visibility ResizeHandleVisibility =>
            IsEditMode
                ? Visibility.Visible
                : Visibility.Hidden;

        public string ModeText =>
            IsEditMode
                ? "EDIT"
                : "LOCK";

        public WidgetHost()
        {
            InitializeComponent();

            // Being its own DataContext lets the XAML bind directly to the brush, mode and
            // visibility properties declared here.
            DataContext = this;

            // Applying the saved color on Loaded, not in the constructor, lets a WidgetId assigned
            // after construction be in place first.
            Loaded += (_, _) =>
            {
                ApplySavedWidgetColor();
            };

            // In edit mode any left press on the widget raises Selected, and Handled stays false
            // so the press keeps routing. Header and handle presses are marked handled by their
            // own handlers, so this one doesn't run for them; they raise Selected themselves.
            MouseLeftButtonDown += (_, e) =>
            {
                if (IsEditMode)
                {
                    Selected?.Invoke(this, EventArgs.Empty);
                    e.Handled = false;
                }
            };

            // WidgetHost events

            this.HeaderArea.MouseLeftButtonDown +=
                Header_MouseLeftButtonDown;

            this.ResizeHandle.MouseLeftButtonDown +=
                ResizeHandle_MouseLeftButtonDown;

            // Move and release are handled on the control itself; they keep arriving during a
            // gesture because the press handlers capture the mouse.
            this.MouseMove +=
                WidgetHost_MouseMove;

            this.MouseLeftButtonUp +=
                WidgetHost_MouseLeftButtonUp;
        }

        private void Header_MouseLeftButtonDown(
            object sender,
            MouseButtonEventArgs e)
        {
            // Dragging works only in edit mode and only when the direct parent is a Canvas, since
            // position is stored in Canvas attached properties.
            if (!IsEditMode)
            {
                return;
            }

            if (Parent is not Canvas parentCanvas)
            {
                return;
            }

            // Selected is raised before the drag state is set, so the owner can update selection
            // during the same press.
            Selected?.Invoke(this, EventArgs.Empty);

            _isDragging = true;

            _startMousePosition =
                e.GetPosition(parentCanvas);

            _startLeft =
                Canvas.GetLeft(this);

            _startTop =
                Canvas.GetTop(this);

            // Capture keeps moves and the release coming to this control even when the pointer
            // leaves it, so the gesture always ends in WidgetHost_MouseLeftButtonUp.
            CaptureMouse();

            // Marks the press handled so the control-level press handler does not raise Selected a
            // second time.
            e.Handled = true;
        }

        private void ResizeHandle_MouseLeftButtonDown(
            object sender,
            MouseButtonEventArgs e)
        {
            if (!IsEditMode)
            {
                return;
            }

            if (Parent is not Canvas parentCanvas)
            {
                return;
            }

            Selected?.Invoke(this, EventArgs.Empty);

            _isResizing = true;

            _startMousePosition =
                e.GetPosition(parentCanvas);

            // The start size comes from the explicit Width and Height, not the rendered size.
            _startWidth = Width;
            _startHeight = Height;

            CaptureMouse();

            e.Handled = true;
        }

        private void WidgetHost_MouseMove(
            object sender,
            MouseEventArgs e)
        {
            // Runs on every mouse move but changes nothing unless a drag or resize flag is set.
            if (Parent is not Canvas parentCanvas)
            {
                return;
            }

            Point current =
                e.GetPosition(parentCanvas);

            // Offsets are measured from the press point: a press at (50, 50) with the pointer now
            // at (30, 70) gives deltaX -20 and deltaY 20.
            double deltaX =
                current.X - _startMousePosition.X;

            double deltaY =
                current.Y - _startMousePosition.Y;

            if (_isDragging)
            {
                double newLeft =
                    _startLeft + deltaX;

                double newTop =
                    _startTop + deltaY;

                // Position is kept at or above zero on the left and top only; nothing limits the
                // right or bottom edge. With _startLeft 10 and deltaX -20, newLeft -10 becomes 0.
                if (newLeft < 0)
                {
                    newLeft = 0;
                }

                if (newTop < 0)
                {
                    newTop = 0;
                }

                Canvas.SetLeft(this, newLeft);
                Canvas.SetTop(this, newTop);
            }

            if (_isResizing)
            {
                double newWidth =
                    _startWidth + deltaX;

                double newHeight =
                    _startHeight + deltaY;

                // Size never goes below MinWidth and MinHeight: a start width of 200 with deltaX
                // -250 gives -50, which becomes MinWidth.
                if (newWidth < MinWidth)
                {
                    newWidth = MinWidth;
                }

                if (newHeight < MinHeight)
                {
                    newHeight = MinHeight;
                }

                Width = newWidth;
                Height = newHeight;
            }
        }

        private void WidgetHost_MouseLeftButtonUp(
            object sender,
            MouseButtonEventArgs e)
        {
            // Checked before the flags are cleared, so LayoutChanged fires once per completed
            // gesture and a plain click raises nothing.
            if (_isDragging || _isResizing)
            {
                LayoutChanged?.Invoke(
                    this,
                    EventArgs.Empty);
            }

            _isDragging = false;
            _isResizing = false;

            // Releases the capture taken at the press; this runs on every left-button release.
            ReleaseMouseCapture();
        }

        private void ColorButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (!IsEditMode)
            {
                return;
            }

            // Raising Selected first lets the owner mark this widget selected before the menu
            // opens.
            Selected?.Invoke(this, EventArgs.Empty);

            // A new menu is built on every click and opened at the color button; its items act on
            // this widget through their click handlers.
            ContextMenu menu =
                new ContextMenu
                {
                    PlacementTarget = ColorButton,
                    Background =
                        new SolidColorBrush(
                            Color.FromRgb(17, 24, 39)),

                    BorderBrush =
                        new SolidColorBrush(
                            Color.FromRgb(71, 85, 105)),

                    Foreground =
                        new SolidColorBrush(
                            Color.FromRgb(229, 231, 235))
                };

            // AddColorMenuItem recognises the Default entry by its title, and that entry resets
            // the color instead of saving one.
            AddColorMenuItem(
                menu,
                "Default",
                "#2D2D30");

            menu.Items.Add(new Separator());

            // Each of the twelve palette entries below saves its hex string as this widget's
            // color.
            AddColorMenuItem(
                menu,
                "Slate",
                "#1E293B");

            AddColorMenuItem(
                menu,
                "Blue",
                "#1D4ED8");

            AddColorMenuItem(
                menu,
                "Sky",
                "#0369A1");

            AddColorMenuItem(
                menu,
                "Cyan",
                "#0E7490");

            AddColorMenuItem(
                menu,
                "Green",
                "#15803D");

            AddColorMenuItem(
                menu,
                "Emerald",
                "#047857");

            AddColorMenuItem(
                menu,
                "Amber",
                "#B45309");

            AddColorMenuItem(
                menu,
                "Orange",
                "#C2410C");

            AddColorMenuItem(
                menu,
                "Red",
                "#B91C1C");

            AddColorMenuItem(
                menu,
                "Rose",
                "#BE123C");

            AddColorMenuItem(
                menu,
                "Purple",
                "#7E22CE");

            AddColorMenuItem(
                menu,
                "Pink",
                "#BE185D");

            menu.IsOpen = true;

            e.Handled = true;
        }

        private void AddColorMenuItem(
            ContextMenu menu,
            string title,
            string hexColor)
        {
            // The swatch is parsed from the same string the click will apply, and an unparsable
            // string shows the default color.
            Color previewColor =
                ParseColor(
                    hexColor,
                    DefaultWidgetBackground);

            MenuItem item =
                new MenuItem
                {
                    Header =
                        CreateColorMenuHeader(
                            title,
                            previewColor),

                    Padding =
                        new Thickness(
                            10,
                            6,
                            14,
                            6),

                    Background =
                        new SolidColorBrush(
                            Color.FromRgb(17, 24, 39)),

                    Foreground =
                        new SolidColorBrush(
                            Color.FromRgb(229, 231, 235)),

                    Tag = hexColor
                };

            // Default removes the saved entry so the widget falls back to the built-in color; any
            // other title applies and saves its hex value.
            item.Click += (_, _) =>
            {
                if (title.Equals(
                    "Default",
                    StringComparison.OrdinalIgnoreCase))
                {
                    ResetWidgetColor();
                    return;
                }

                SetWidgetColor(
                    hexColor,
                    save: true);
            };

            menu.Items.Add(item);
        }

        private static StackPanel CreateColorMenuHeader(
            string title,
            Color color)
        {
            // The header is a horizontal row: a small rounded swatch followed by the title text.
            StackPanel panel =
                new StackPanel
                {
                    Orientation =
                        Orientation.Horizontal
                };

            Border colorSwatch =
                new Border
                {
                    Width = 18,
                    Height = 18,

                    CornerRadius =
                        new CornerRadius(4),

                    Background =
                        new SolidColorBrush(color),

                    BorderBrush =
                        new SolidColorBrush(
                            Color.FromRgb(203, 213, 225)),

                    BorderThickness =
                        new Thickness(1),

                    Margin =
                        new Thickness(
                            0,
                            0,
                            8,
                            0)
                };

            panel.Children.Add(colorSwatch);

            panel.Children.Add(
                new TextBlock
                {
                    Text = title,

                    Foreground =
                        new SolidColorBrush(
                            Color.FromRgb(
                                229,
                                231,
                                235)),

                    VerticalAlignment =
                        VerticalAlignment.Center,

                    FontSize = 13
                });

            return panel;
        }

        private void ApplySavedWidgetColor()
        {
            // Without a WidgetId there is no key to look up, so the color set at construction
            // stays.
            if (string.IsNullOrWhiteSpace(WidgetId))
            {
                return;
            }

            // An unreadable file gives null here and is treated as having no entries, so the
            // widget shows the default color.
            Dictionary<string, string> colors =
                LoadWidgetColors()
                ?? new Dictionary<
                    string,
                    string>();

            if (!colors.TryGetValue(
                WidgetId,
                out string? savedColor))
            {
                ApplyColor(
                    DefaultWidgetBackground,
                    saveNotify: false);

                return;
            }

            // A stored string that doesn't parse also falls back to the default color.
            Color color =
                ParseColor(
                    savedColor,
                    DefaultWidgetBackground);

            ApplyColor(
                color,
                saveNotify: false);
        }

        private void SetWidgetColor(
            string hexColor,
            bool save)
        {
            // The color is applied on screen first, so it shows even when saving is skipped or
            // fails.
            Color color =
                ParseColor(
                    hexColor,
                    DefaultWidgetBackground);

            ApplyColor(
                color,
                saveNotify: true);

            // Saving needs both the save flag and a WidgetId.
            if (!save ||
                string.IsNullOrWhiteSpace(WidgetId))
            {
                return;
            }

            // Read-modify-write of the whole file; two writers at once can lose each other's
            // entries, since the last write wins. An unreadable file is left as it is.
            Dictionary<string, string>? colors =
                LoadWidgetColors();

            if (colors == null)
            {
                return;
            }

            // Stored through ToHex as #RRGGBB, so alpha and named-color spellings are not kept.
            colors[WidgetId] =
                ToHex(color);

            SaveWidgetColors(
                colors);
        }

        private void ResetWidgetColor()
        {
            ApplyColor(
                DefaultWidgetBackground,
                saveNotify: true);

            // Without an id there is no saved entry to remove.
            if (string.IsNullOrWhiteSpace(WidgetId))
            {
                return;
            }

            Dictionary<string, string>? colors =
                LoadWidgetColors();

            // Writes the file only when it could be read and an entry actually existed.
            if (colors != null &&
                colors.Remove(WidgetId))
            {
                SaveWidgetColors(
                    colors);
            }
        }

        private void ApplyColor(
            Color widgetColor,
            bool saveNotify)
        {
            _widgetBackgroundColor =
                widgetColor;

            // The header color is each channel at 72 percent, truncated: channels (45, 45, 48)
            // become (32, 32, 34).
            _headerBackgroundColor =
                MakeDarker(
                    widgetColor,
                    0.72);

            // The brush properties are computed, so these notifications are what make bindings
            // read them again.
            OnPropertyChanged(
                nameof(WidgetBackgroundBrush));

            OnPropertyChanged(
                nameof(HeaderBackgroundBrush));

            OnPropertyChanged(
                nameof(BorderBrushValue));
        }

        /// <summary>
        /// Null when the file exists but can't be read or parsed, so callers don't overwrite it.
        /// </summary>
        private static Dictionary<string, string>?
            LoadWidgetColors()
        {
            // A missing file means no colors saved yet and gives an empty dictionary; a JSON null
            // also gives an empty one.
            try
            {
                string filePath =
                    GetWidgetColorsPath();

                if (!File.Exists(filePath))
                {
                    return new Dictionary<string, string>();
                }

                string json =
                    File.ReadAllText(
                        filePath);

                return JsonSerializer.Deserialize<
                    Dictionary<
                        string,
                        string>>(json)
                    ?? new Dictionary<
                        string,
                        string>();
            }
            catch
            {
                // Any failure, including one while creating the Config folder, returns null.
                return null;
            }
        }

        private static void SaveWidgetColors(
            Dictionary<string, string>
                colors)
        {
            // Errors are swallowed, so the chosen color stays on screen but isn't stored.
            try
            {
                string folder =
                    GetConfigFolder();

                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(
                        folder);
                }

                string json =
                    JsonSerializer.Serialize(
                        colors,
                        new JsonSerializerOptions
                        {
                            WriteIndented = true
                        });

                // Overwrites the whole file with the dictionary passed in.
                File.WriteAllText(
                    GetWidgetColorsPath(),
                    json);
            }
            catch
            {
            }
        }

        private static string
            GetConfigFolder()
        {
            // Config sits beside the application binaries, and every call creates the folder if
            // needed, reads included.
            string folder =
                Path.Combine(
                    AppContext.BaseDirectory,
                    "Config");

            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(
                    folder);
            }

            return folder;
        }

        private static string
            GetWidgetColorsPath()
        {
            return Path.Combine(
                GetConfigFolder(),
                "widget-colors.json");
        }

        private static Color ParseColor(
            string value,
            Color fallback)
        {
            // Any exception or non-Color result from ColorConverter returns the fallback; the
            // converter accepts named colors and #-prefixed hex strings.
            try
            {
                object? converted =
                    ColorConverter
                        .ConvertFromString(
                            value);

                if (converted is Color color)
                {
                    return color;
                }
            }
            catch
            {
            }

            return fallback;
        }

        private static Color MakeDarker(
            Color color,
            double factor)
        {
            // Clamping to 0..1 means the result is never lighter than the input.
            factor =
                Math.Clamp(
                    factor,
                    0,
                    1);

            // Multiplying and then casting truncates fractions: 45 × 0.72 = 32.4 gives 32.
            byte r =
                (byte)Math.Clamp(
                    color.R * factor,
                    0,
                    255);

            byte g =
                (byte)Math.Clamp(
                    color.G * factor,
                    0,
                    255);

            byte b =
                (byte)Math.Clamp(
                    color.B * factor,
                    0,
                    255);

            // FromRgb makes the result fully opaque whatever the input alpha.
            return Color.FromRgb(
                r,
                g,
                b);
        }

        private static string ToHex(
            Color color)
        {
            // Writes two uppercase hex digits per channel and omits alpha: (255, 16, 0) gives
            // "#FF1000".
            return
                $"#{color.R:X2}" +
                $"{color.G:X2}" +
                $"{color.B:X2}";
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters can call this without
        /// an argument.
        /// </summary>
        private void OnPropertyChanged(
            [CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(
                this,
                new PropertyChangedEventArgs(
                    propertyName));
        }
    }
}
