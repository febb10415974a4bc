/*
 * Shows the local time as HH:mm:ss in a 32-point text block, refreshed by a dispatcher timer that
 * ticks every second.
 */
using System;
using System.Windows.Controls;
using System.Windows.Threading;
using NOCDashboard.Core.Widgets;

namespace NOCDashboard.Widgets.Clock;

public class ClockWidget : WidgetBase
{
    private readonly TextBlock _text;
    public override string Title => "Clock";

    public TextBlock View => _text;

    public ClockWidget()
    {
        _text = new TextBlock { FontSize = 32 };
        var timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        timer.Tick += (_, _) => _text.Text = DateTime.Now.ToString("HH:mm:ss");
        // Filled in right away so the text is not blank until the first tick.
        _text.Text = DateTime.Now.ToString("HH:mm:ss");
        timer.Start();
    }
}
