using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using DorroRen.Models;

namespace DorroRen.Services;

/// <summary>A refusal or failure from the chart server; Message carries its reason.</summary>
public sealed class ServerApiException(string message) : Exception(message);

/// <summary>The server's version advice for this app.</summary>
public sealed record VersionInfo(string Latest, string Minimum, string? Url);

/// <summary>Client of the BririRio chart server.</summary>
public sealed class ServerApi
{
    private readonly HttpClient _http;

    public ServerApi(string baseUrl) =>
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30), BaseAddress = new Uri(baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/") };

    /// <summary>Null when the server can't be reached or answers with an error.</summary>
    public async Task<CycleStatus?> GetCycleStatusAsync(string activationCode, CancellationToken ct)
    {
        using var doc = await GetJsonAsync($"v1/cycle-status?code={Uri.EscapeDataString(activationCode)}", ct).ConfigureAwait(false);
        return doc is null ? null : CycleStatus.Parse(doc.RootElement);
    }

    /// <summary>The session of a code for a cycle (the served one when null). Throws ServerApiException.</summary>
    public async Task<CustomerSession> GetCustomerAsync(string activationCode, string? cycleId, CancellationToken ct = default)
    {
        HttpResponseMessage response;
        try
        {
            response = await _http.PostAsJsonAsync("v1/customer", new { activation_code = activationCode, cycle_id = cycleId }, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new ServerApiException("Couldn't reach the chart server: " + ex.Message);
        }
        using (response)
        {
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            JsonDocument? doc = null;
            try { doc = JsonDocument.Parse(body); } catch (JsonException) { }
            using (doc)
            {
                if (!response.IsSuccessStatusCode)
                    throw new ServerApiException(doc is not null && CustomerSession.Str(doc.RootElement, "reason") is { } reason
                        ? reason : $"The chart server answered {(int)response.StatusCode}.");
                return (doc is null ? null : CustomerSession.Parse(doc.RootElement))
                    ?? throw new ServerApiException("The chart server sent a session this app can't read.");
            }
        }
    }

    /// <summary>The other codes on the account; empty on any failure.</summary>
    public async Task<List<AccountCode>> GetAccountCodesAsync(string activationCode)
    {
        using var doc = await GetJsonAsync($"v1/account-codes?code={Uri.EscapeDataString(activationCode)}", default).ConfigureAwait(false);
        if (doc is null || !doc.RootElement.TryGetProperty("codes", out var codes) || codes.ValueKind != JsonValueKind.Array) return new();
        return codes.EnumerateArray().Select(AccountCode.Parse).OfType<AccountCode>().ToList();
    }

    /// <summary>SHA-256 and size of every file of a cycle, by relative path; null on failure.</summary>
    public async Task<Dictionary<string, FileDigest>?> GetDigestsAsync(string cycleId)
    {
        using var doc = await GetJsonAsync($"v1/cycles/{Uri.EscapeDataString(cycleId)}/digests", default).ConfigureAwait(false);
        if (doc is null || doc.RootElement.ValueKind != JsonValueKind.Object) return null;
        var map = new Dictionary<string, FileDigest>();
        foreach (var p in doc.RootElement.EnumerateObject())
            if (CustomerSession.Str(p.Value, "sha256") is { } sha && p.Value.TryGetProperty("size", out var size) && size.TryGetInt64(out var bytes))
                map[p.Name] = new FileDigest(sha, bytes);
        return map;
    }

    /// <summary>The size manifest of a cycle and the bytes of its vector maps; null on failure.</summary>
    public async Task<(FileSizeManifest Manifest, long VectorBytes)?> GetSizesAsync(string cycleId)
    {
        using var doc = await GetJsonAsync($"v1/cycles/{Uri.EscapeDataString(cycleId)}/sizes", default).ConfigureAwait(false);
        if (doc is null) return null;
        var root = doc.RootElement;
        var bytes = new Dictionary<string, Dictionary<ChartType, long>>();
        if (root.TryGetProperty("regions", out var regions) && regions.ValueKind == JsonValueKind.Object)
            foreach (var region in regions.EnumerateObject())
                bytes[region.Name] = region.Value.EnumerateObject()
                    .Where(t => Enum.TryParse<ChartType>(t.Name, true, out _) && t.Value.TryGetInt64(out _))
                    .ToDictionary(t => Enum.Parse<ChartType>(t.Name, true), t => t.Value.GetInt64());
        var vector = root.TryGetProperty("vector_bytes", out var v) && v.TryGetInt64(out var vb) ? vb : 0;
        return (new FileSizeManifest(bytes), vector);
    }

    public async Task<VersionInfo?> GetVersionAsync()
    {
        using var doc = await GetJsonAsync("v1/version", default).ConfigureAwait(false);
        if (doc is null || CustomerSession.Str(doc.RootElement, "latest") is not { } latest) return null;
        return new VersionInfo(latest, CustomerSession.Str(doc.RootElement, "minimum") ?? latest, CustomerSession.Str(doc.RootElement, "url"));
    }

    /// <summary>Reports an event; a failure is only logged, never thrown.</summary>
    public async Task PostEventAsync(string name, JsonObject payload)
    {
        payload["event"] = name;
        payload["app_version"] = Telemetry.AppVersion;
        try
        {
            using var r = await _http.PostAsync("v1/events", new StringContent(payload.ToJsonString(), System.Text.Encoding.UTF8, "application/json")).ConfigureAwait(false);
            if (!r.IsSuccessStatusCode) AppLogger.Shared.Warn($"Telemetry event {name} refused ({(int)r.StatusCode}).");
        }
        catch (Exception ex) { AppLogger.Shared.Warn($"Telemetry event {name} not sent: {ex.Message}"); }
    }

    private async Task<JsonDocument?> GetJsonAsync(string path, CancellationToken ct)
    {
        try
        {
            using var r = await _http.GetAsync(path, ct).ConfigureAwait(false);
            if (!r.IsSuccessStatusCode) return null;
            return JsonDocument.Parse(await r.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return null;
        }
    }
}

/// <summary>Asks the server for the cycle status on a timer and hands each answer on.</summary>
public sealed class CyclePoller
{
    private readonly ServerApi _api;
    private readonly Func<string> _activationCode;
    private readonly Action<CycleStatus?> _onStatus;
    private readonly TimeSpan _interval;
    private readonly object _lock = new();
    private Timer? _timer;

    public CyclePoller(ServerApi api, Func<string> activationCode, Action<CycleStatus?> onStatus, TimeSpan interval)
    {
        _api = api; _activationCode = activationCode; _onStatus = onStatus; _interval = interval;
    }

    /// <summary>Starts polling; a second Start keeps the running timer.</summary>
    public void Start()
    {
        lock (_lock) _timer ??= new Timer(_ => _ = PollNowAsync(), null, _interval, _interval);
    }

    public void Stop()
    {
        lock (_lock) { _timer?.Dispose(); _timer = null; }
    }

    /// <summary>Polls at once; an unreachable server hands on null.</summary>
    public async Task PollNowAsync() =>
        _onStatus(await _api.GetCycleStatusAsync(_activationCode(), CancellationToken.None).ConfigureAwait(false));
}
