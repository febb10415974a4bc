/*
 * Round-trips a configuration through Save and Load in a fresh temp folder. It also checks that a
 * missing file, or one holding JSON null, gives the default settings. Every test instance gets its
 * own folder name, so tests share no files.
 */
using NOCDashboard.Services.Configuration;
using NOCDashboard.Shared.Models;

namespace NOCDashboard.Tests;

public class DashboardConfigurationServiceTests
{
    private readonly DashboardConfigurationService _service = new();
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "nocdashboard-" + Guid.NewGuid());

    [Fact]
    public void SaveIntoNewFolderThenLoadGivesSameValues()
    {
        // The Config folder doesn't exist yet, so Save has to create it.
        string path = Path.Combine(_folder, "Config", "dashboard.json");
        var config = new DashboardConfiguration
        {
            PrtgServerUrl = "http://127.0.0.1:8085",
            PrtgUsername = "admin",
            PrtgPasshash = "secret",
            IgnoredSensorIds = [3, 5],
            PreviousProblemSensorIds = [5],
            Widgets = [new WidgetConfiguration { Id = "clock", Type = "Clock", Column = 2, Row = 1, Width = 4, Height = 3 }]
        };

        _service.Save(path, config);
        DashboardConfiguration loaded = _service.Load(path);

        Assert.Equal("http://127.0.0.1:8085", loaded.PrtgServerUrl);
        Assert.Equal("admin", loaded.PrtgUsername);
        Assert.Equal("secret", loaded.PrtgPasshash);
        Assert.Equal([3, 5], loaded.IgnoredSensorIds);
        Assert.Equal([5], loaded.PreviousProblemSensorIds);
        WidgetConfiguration widget = Assert.Single(loaded.Widgets);
        Assert.Equal(("clock", "Clock", 2, 1, 4, 3), (widget.Id, widget.Type, widget.Column, widget.Row, widget.Width, widget.Height));
    }

    [Fact]
    public void MissingFileAndNullFileGiveDefaults()
    {
        string nullFile = Path.Combine(_folder, "null.json");
        Directory.CreateDirectory(_folder);
        // A file holding the literal null deserialises to null, and Load must then return defaults
        // just as for a missing file.
        File.WriteAllText(nullFile, "null");

        foreach (string path in new[] { Path.Combine(_folder, "missing.json"), nullFile })
        {
            DashboardConfiguration config = _service.Load(path);
            Assert.Equal(string.Empty, config.PrtgServerUrl);
            // The defaults are the class's own: empty PRTG fields and the Clock plus PrtgSensors
            // layout.
            Assert.Equal(["Clock", "PrtgSensors"], config.Widgets.Select(x => x.Type));
        }
    }
}
