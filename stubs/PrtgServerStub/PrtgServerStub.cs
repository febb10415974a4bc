/*
 * A stand-in for the PRTG server, which is outside this program. It listens on 127.0.0.1 and
 * answers GET /api/table.json?content=sensors from a JSON file of sensors (objid, device, sensor,
 * status, lastvalue, message), read again on every request. Each row keeps only the columns named
 * in `columns`, at most `count` rows come back, and other credentials than its own get 401.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace NOCDashboard.Stubs;

public sealed class PrtgServerStub : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _sensorsFile;
    private readonly string _username;
    private readonly string _passhash;

    public PrtgServerStub(int port, string sensorsFile, string username, string passhash)
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _sensorsFile = sensorsFile;
        _username = username;
        _passhash = passhash;
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public void Dispose()
    {
        _listener.Close();
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            using HttpListenerResponse response = context.Response;
            var query = context.Request.QueryString;

            if (context.Request.HttpMethod != "GET" ||
                context.Request.Url?.AbsolutePath != "/api/table.json" ||
                query["content"] != "sensors")
            {
                response.StatusCode = 404;
                continue;
            }

            if (query["username"] != _username || query["passhash"] != _passhash)
            {
                response.StatusCode = 401;
                continue;
            }

            byte[] body = Encoding.UTF8.GetBytes(BuildTable(query["columns"], query["count"]));
            response.ContentType = "application/json";
            await response.OutputStream.WriteAsync(body);
        }
    }

    private string BuildTable(string? columns, string? count)
    {
        string[] wanted = (columns ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var sensors = JsonNode.Parse(File.ReadAllText(_sensorsFile))!.AsArray();
        int limit = int.TryParse(count, out int parsed) ? parsed : sensors.Count;

        var rows = new JsonArray();
        foreach (JsonNode? sensor in sensors.Take(limit))
        {
            var row = new JsonObject();
            foreach (string column in wanted)
            {
                if (sensor is JsonObject fields && fields.TryGetPropertyValue(column, out JsonNode? value))
                    row[column] = value?.DeepClone();
            }
            rows.Add(row);
        }

        return new JsonObject { ["sensors"] = rows }.ToJsonString();
    }
}
