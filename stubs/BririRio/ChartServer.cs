// Stand-in for the BririRio chart server (it can't be had here). Every answer is computed from a
// data folder: cycles/<id>/ holds a cycle's files as <region>/<ChartType>/<file>, key/<file> and
// vector/<Vendor>/<file>; cycles/<id>.start holds its start date (yyyy-MM-dd); version.json the
// version advice. Activation is a purchase check: the customer and account-code endpoints refuse
// every code, always.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BririRio;

public sealed class ChartServer : IDisposable
{
    public const string RefusalReason = "This activation code isn't valid. Activation codes come with a purchase of a chart subscription.";

    private readonly string _data, _state;
    private readonly HttpListener _listener = new();
    private readonly string _base;

    public ChartServer(string dataDir, string stateDir, string url)
    {
        _data = dataDir;
        _state = stateDir;
        _base = url.TrimEnd('/');
        _listener.Prefixes.Add(_base + "/");
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                _ = Task.Run(() => Handle(ctx));
            }
        });
    }

    public void Dispose() => _listener.Close();

    private void Handle(HttpListenerContext ctx)
    {
        var path = ctx.Request.Url!.AbsolutePath;
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        try
        {
            switch (ctx.Request.HttpMethod, parts)
            {
                case ("GET", ["v1", "cycle-status"]): Json(ctx, 200, CycleStatus()); break;
                case ("POST", ["v1", "customer"]) or ("GET", ["v1", "account-codes"]):
                    Json(ctx, 403, new JsonObject { ["reason"] = RefusalReason }); break;
                case ("GET", ["v1", "cycles", var id, "digests"]) when CycleDir(id) is { } dir: Json(ctx, 200, Digests(dir)); break;
                case ("GET", ["v1", "cycles", var id, "sizes"]) when CycleDir(id) is { } dir: Json(ctx, 200, Sizes(dir)); break;
                case ("GET", ["v1", "version"]): Json(ctx, 200, JsonNode.Parse(File.ReadAllText(Path.Combine(_data, "version.json")))!); break;
                case ("POST", ["v1", "events"]): Event(ctx); break;
                case ("GET", ["files", var id, .. var rest]) when CycleDir(id) is { } dir && rest.Length > 0: ServeFile(ctx, dir, rest); break;
                default: Json(ctx, 404, new JsonObject { ["reason"] = "Not found." }); break;
            }
        }
        catch (Exception ex)
        {
            try { Json(ctx, 500, new JsonObject { ["reason"] = ex.Message }); } catch { }
        }
    }

    private string? CycleDir(string id)
    {
        var dir = Path.Combine(_data, "cycles", id);
        return Directory.Exists(dir) ? dir : null;
    }

    /// <summary>
    /// Current: the latest cycle started by today. Next: the first one after. Served: the newest
    /// available of the two, or none.
    /// </summary>
    private JsonObject CycleStatus()
    {
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        var cycles = Directory.EnumerateFiles(Path.Combine(_data, "cycles"), "*.start")
            .Select(f => (Id: Path.GetFileNameWithoutExtension(f), Start: DateOnly.ParseExact(File.ReadAllText(f).Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture)))
            .Where(c => CycleDir(c.Id) is not null)
            .OrderBy(c => c.Start).ToList();
        var current = cycles.LastOrDefault(c => c.Start <= today);
        var next = cycles.FirstOrDefault(c => c.Start > today);
        var vectors = new JsonObject();
        foreach (var c in cycles)
        {
            var list = new JsonArray();
            var vectorDir = Path.Combine(_data, "cycles", c.Id, "vector");
            if (Directory.Exists(vectorDir))
                foreach (var f in Directory.EnumerateFiles(vectorDir, "*", SearchOption.AllDirectories).Order())
                    list.Add(new JsonObject { ["vendor"] = Path.GetFileName(Path.GetDirectoryName(f)), ["url"] = FileUrl(c.Id, Rel(Path.Combine(_data, "cycles", c.Id), f)) });
            vectors[c.Id] = list;
        }
        return new JsonObject
        {
            ["served_cycle_id"] = new[] { next.Id, current.Id }.FirstOrDefault(id => id is not null && HasFiles(id)),
            ["current"] = Entry(current.Id, current.Start),
            ["next"] = Entry(next.Id, next.Start),
            ["vector_urls"] = vectors,
        };
    }

    /// <summary>A cycle with files is available; one whose folder is still empty is publishing.</summary>
    private JsonObject? Entry(string? id, DateOnly start) => id is null ? null : new JsonObject
    {
        ["cycle"] = id,
        ["start_date"] = start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        ["availability"] = HasFiles(id) ? "Available" : "Publishing",
    };

    private bool HasFiles(string id) => Directory.EnumerateFiles(CycleDir(id)!, "*", SearchOption.AllDirectories).Any();

    public string FileUrl(string cycleId, string relativePath) =>
        $"{_base}/files/{Uri.EscapeDataString(cycleId)}/{string.Join('/', relativePath.Split('/').Select(Uri.EscapeDataString))}";

    private static string Rel(string dir, string file) => Path.GetRelativePath(dir, file).Replace(Path.DirectorySeparatorChar, '/');

    private static JsonObject Digests(string dir)
    {
        var o = new JsonObject();
        foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Order())
        {
            using var s = File.OpenRead(f);
            o[Rel(dir, f)] = new JsonObject { ["sha256"] = Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant(), ["size"] = s.Length };
        }
        return o;
    }

    /// <summary>Bytes per region and chart type, and of the vector maps.</summary>
    private static JsonObject Sizes(string dir)
    {
        var regions = new JsonObject();
        long vector = 0;
        foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
        {
            var parts = Rel(dir, f).Split('/');
            var size = new FileInfo(f).Length;
            if (parts[0] == "vector") { vector += size; continue; }
            if (parts.Length < 3 || parts[0] == "key") continue;
            var region = regions[parts[0]] as JsonObject ?? (JsonObject)(regions[parts[0]] = new JsonObject());
            region[parts[1]] = (region[parts[1]]?.GetValue<long>() ?? 0) + size;
        }
        return new JsonObject { ["regions"] = regions, ["vector_bytes"] = vector };
    }

    /// <summary>Records every event, emails included: none is sent.</summary>
    private void Event(HttpListenerContext ctx)
    {
        using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
        var body = JsonNode.Parse(reader.ReadToEnd())!.AsObject();
        Directory.CreateDirectory(_state);
        lock (_state) File.AppendAllText(Path.Combine(_state, "events.log"), body.ToJsonString() + "\n");
        Json(ctx, 202, new JsonObject { ["recorded"] = body["event"]?.GetValue<string>() });
    }

    /// <summary>A chart file, whole or from a Range start, so a download can resume.</summary>
    private static void ServeFile(HttpListenerContext ctx, string dir, string[] rest)
    {
        var file = Path.Combine(dir, Path.Combine(rest));
        if (!File.Exists(file)) { Json(ctx, 404, new JsonObject { ["reason"] = "Not found." }); return; }
        using var s = File.OpenRead(file);
        long start = 0;
        var range = ctx.Request.Headers["Range"];
        if (range is not null && range.StartsWith("bytes=") && long.TryParse(range[6..].Split('-')[0], out var from))
        {
            if (from >= s.Length)
            {
                ctx.Response.StatusCode = 416;
                ctx.Response.AddHeader("Content-Range", $"bytes */{s.Length}");
                ctx.Response.Close();
                return;
            }
            start = from;
            ctx.Response.StatusCode = 206;
            ctx.Response.AddHeader("Content-Range", $"bytes {start}-{s.Length - 1}/{s.Length}");
        }
        ctx.Response.ContentType = "application/octet-stream";
        ctx.Response.AddHeader("Accept-Ranges", "bytes");
        ctx.Response.ContentLength64 = s.Length - start;
        s.Position = start;
        s.CopyTo(ctx.Response.OutputStream);
        ctx.Response.Close();
    }

    private static void Json(HttpListenerContext ctx, int status, JsonNode body)
    {
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }
}
