/*
 * Reads and writes a dashboard configuration as indented JSON, matching property names without
 * regard to case when reading. A missing file yields a default configuration, and saving creates
 * the target folder first.
 */
using System.IO;
using System.Text.Json;
using NOCDashboard.Shared.Models;

namespace NOCDashboard.Services.Configuration;

public class DashboardConfigurationService
{
    private readonly JsonSerializerOptions _options = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    public DashboardConfiguration Load(string path)
    {
        if (!File.Exists(path))
        {
            return new DashboardConfiguration();
        }

        // Deserialize returns null when the file holds only the JSON literal null, so that case
        // also falls back to defaults.
        return JsonSerializer.Deserialize<DashboardConfiguration>(File.ReadAllText(path), _options)
               ?? new DashboardConfiguration();
    }

    public void Save(string path, DashboardConfiguration config)
    {
        var directory = Path.GetDirectoryName(path);
        // A bare file name has no directory part, so there is nothing to create.
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var json = JsonSerializer.Serialize(config, _options);
        File.WriteAllText(path, json);
    }
}
