namespace NOCDashboard.Shared.Models;

/// <summary>
/// A widget's place on the dashboard canvas, in pixels.
/// </summary>
public record WidgetPixelBounds(double X, double Y, double Width, double Height);
