using System.Net;
using System.Net.Sockets;
using BririRio;

namespace DorroRen.Tests;

/// <summary>The chart server stand-in on a free loopback port, over a data folder made for the test.</summary>
public sealed class Stub : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("dorroren-test").FullName;
    public string Data => Path.Combine(Root, "data");
    public string Url { get; }
    public ChartServer Server { get; }

    public Stub()
    {
        var dir = Path.Combine(Data, "cycles", "2612");
        foreach (var (rel, text) in new[]
        {
            ("pacific/Sectional/pac_sec.tif", new string('s', 3000)), ("pacific/IfrLow/pac_lo.tif", "low"),
            ("eastern/Sectional/east_sec.tif", "east"), ("key/charts.key", "key"),
            ("vector/Dynon/map.db", "dynon map"), ("vector/Afs/map.dat", "afs map"),
        })
        {
            var path = Path.Combine(dir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
        }
        File.WriteAllText(dir + ".start", DateTime.UtcNow.AddDays(-10).ToString("yyyy-MM-dd"));
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"http://127.0.0.1:{port}";
        Server = new ChartServer(Data, Path.Combine(Root, "state"), Url);
        Server.Start();
    }

    public void Dispose()
    {
        Server.Dispose();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
