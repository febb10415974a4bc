/*
 * One PRTG sensor's name, device, status and message as text, each empty by default.
 */
namespace NOCDashboard.Shared.Models;

public class PrtgSensorStatus
{
    public string Sensor { get; set; } = string.Empty;
    public string Device { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}
