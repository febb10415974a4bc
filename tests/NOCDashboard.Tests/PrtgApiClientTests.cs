/*
 * Runs the client against a local PrtgServerStub that serves two sensors from a temp file. The
 * tests check how rows map to PrtgSensorStatus and that a rejected login throws. Each test gets a
 * fresh stub and file, both disposed afterwards.
 */
using System.Net;
using System.Net.Sockets;
using NOCDashboard.Services.Networking;
using NOCDashboard.Shared.Models;
using NOCDashboard.Stubs;

namespace NOCDashboard.Tests;

public class PrtgApiClientTests : IDisposable
{
    private readonly string _sensorsFile = Path.GetTempFileName();
    private readonly PrtgServerStub _server;
    private readonly string _serverUrl;

    public PrtgApiClientTests()
    {
        // The second sensor has no message, to show that a missing field comes back empty.
        File.WriteAllText(_sensorsFile, """
            [
              { "objid": 1, "device": "core-sw-01", "sensor": "Ping", "status": "Up", "lastvalue": "2 msec", "message": "OK" },
              { "objid": 2, "device": "web-01", "sensor": "HTTP", "status": "Down" }
            ]
            """);
        // Binding to port 0 makes the system choose a free port, which is read and then released
        // for the stub.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        _server = new PrtgServerStub(port, _sensorsFile, "admin", "secret");
        _server.Start();
        _serverUrl = $"http://127.0.0.1:{port}/";
    }

    public void Dispose()
    {
        _server.Dispose();
        File.Delete(_sensorsFile);
    }

    [Fact]
    public async Task GetSensorsAsyncMapsSensorsAndGivesEmptyForMissingField()
    {
        List<PrtgSensorStatus> sensors = await new PrtgApiClient().GetSensorsAsync(_serverUrl, "admin", "secret");

        Assert.Equal(2, sensors.Count);
        Assert.Equal(("Ping", "core-sw-01", "Up", "OK"), (sensors[0].Sensor, sensors[0].Device, sensors[0].Status, sensors[0].Message));
        Assert.Equal(("HTTP", "web-01", "Down", ""), (sensors[1].Sensor, sensors[1].Device, sensors[1].Status, sensors[1].Message));
    }

    [Fact]
    public async Task GetSensorsAsyncThrowsOnWrongCredentials()
    {
        // The stub answers 401 to a wrong passhash, and the client raises that as
        // HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            new PrtgApiClient().GetSensorsAsync(_serverUrl, "admin", "wrong"));
    }
}
