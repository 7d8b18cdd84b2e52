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
        var today = DateTime.UtcNow.Date;
        AddCycle("2612", today.AddDays(-10));
        AddCycle("2701", today.AddDays(46));
        File.WriteAllText(Path.Combine(Data, "version.json"), """{"latest":"2.0.0","minimum":"1.0.0","url":"http://127.0.0.1/download"}""");
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"http://127.0.0.1:{port}";
        Server = new ChartServer(Data, Path.Combine(Root, "state"), Url);
        Server.Start();
    }

    public void AddCycle(string id, DateTime start)
    {
        var dir = Path.Combine(Data, "cycles", id);
        foreach (var (rel, text) in new[]
        {
            ("pacific/Sectional/pac_sec.tif", new string('s', 3000)), ("pacific/IfrLow/pac_lo.tif", "low"),
            ("eastern/Sectional/east_sec.tif", "east"), ("key/charts.key", "key " + id),
            ("vector/Dynon/map.db", "dynon map"), ("vector/Afs/map.dat", "afs map"),
        })
        {
            var path = Path.Combine(dir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text + " " + id);
        }
        File.WriteAllText(Path.Combine(Data, "cycles", id + ".start"), start.ToString("yyyy-MM-dd"));
    }

    public void Dispose()
    {
        Server.Dispose();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
