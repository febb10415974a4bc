// Starts the PRTG server stand-in: PrtgServerStub <port> <sensors.json> <username> <passhash>
using NOCDashboard.Stubs;

if (args.Length != 4 || !int.TryParse(args[0], out int port))
{
    Console.Error.WriteLine("usage: PrtgServerStub <port> <sensors.json> <username> <passhash>");
    return 1;
}

using var stub = new PrtgServerStub(port, args[1], args[2], args[3]);
stub.Start();
Console.WriteLine($"PRTG stand-in listening on http://127.0.0.1:{port}/ (Ctrl+C stops it)");
await Task.Delay(Timeout.Infinite);
return 0;
