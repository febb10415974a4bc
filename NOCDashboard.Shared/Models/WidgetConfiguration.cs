namespace NOCDashboard.Shared.Models;

/// <summary>
/// One widget's place on the grid, in cells. Type names the widget: "Clock" or "PrtgSensors".
/// </summary>
public class WidgetConfiguration
{
    public string Id { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public int Column { get; set; }
    public int Row { get; set; }
    public int Width { get; set; } = 1;
    public int Height { get; set; } = 1;
}
