namespace NOCDashboard.Shared.Models;

/// <summary>
/// The dashboard's settings file. The PRTG fields start empty; the default layout places one clock
/// and one PRTG sensors widget.
/// </summary>
public class DashboardConfiguration
{
    public string PrtgServerUrl { get; set; } = string.Empty;
    public string PrtgUsername { get; set; } = string.Empty;
    public string PrtgPasshash { get; set; } = string.Empty;
    public List<int> IgnoredSensorIds { get; set; } = new();
    public List<int> PreviousProblemSensorIds { get; set; } = new();

    public List<WidgetConfiguration> Widgets { get; set; } = new()
    {
        new WidgetConfiguration { Id = "clock", Type = "Clock", Column = 0, Row = 0, Width = 6, Height = 2 },
        new WidgetConfiguration { Id = "prtg", Type = "PrtgSensors", Column = 6, Row = 0, Width = 12, Height = 7 }
    };
}
