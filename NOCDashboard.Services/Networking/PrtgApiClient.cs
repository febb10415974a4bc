/*
 * Fetches up to 500 sensors from a PRTG server's table.json API, passing the username and passhash
 * in the query string. Each row's sensor, device, status and message become one PrtgSensorStatus.
 */
using System.Net.Http;
using System.Text.Json;
using NOCDashboard.Shared.Models;

namespace NOCDashboard.Services.Networking;

public class PrtgApiClient
{
    private readonly HttpClient _httpClient = new();

    public async Task<List<PrtgSensorStatus>> GetSensorsAsync(
        string serverUrl,
        string username,
        string passhash)
    {
        // Trimming trailing slashes avoids a doubled slash before api, and escaping stops
        // credentials containing characters such as & or = from breaking the query.
        var url =
            $"{serverUrl.TrimEnd('/')}/api/table.json" +
            $"?content=sensors" +
            $"&columns=sensor,device,status,message" +
            $"&count=500" +
            $"&username={Uri.EscapeDataString(username)}&passhash={Uri.EscapeDataString(passhash)}";

        using var response = JsonDocument.Parse(await _httpClient.GetStringAsync(url));
        var sensors = new List<PrtgSensorStatus>();

        // A reply without a sensors array gives an empty list instead of an error.
        if (!response.RootElement.TryGetProperty("sensors", out var rows))
        {
            return sensors;
        }

        foreach (var row in rows.EnumerateArray())
        {
            sensors.Add(new PrtgSensorStatus
            {
                Sensor = GetString(row, "sensor"),
                Device = GetString(row, "device"),
                Status = GetString(row, "status"),
                Message = GetString(row, "message")
            });
        }

        return sensors;
    }

    private static string GetString(JsonElement element, string name)
    {
        // A missing property or a JSON null becomes an empty string, but a number or other
        // non-string value makes GetString throw.
        return element.TryGetProperty(name, out var value) ? value.GetString() ?? string.Empty : string.Empty;
    }
}
