/*
 * Holds the data shapes for scanned sticks, the server's customer session, cycle status and drives
 * that could be prepared. CustomerSession.Parse and CycleStatus.Parse read server JSON through the
 * shared Str helper, which returns null for a missing field or one that is not a string. ToJson
 * writes the same keys that Parse reads, so a stored session can be parsed again. The signed URLs
 * carry an expiry that AreURLsValid compares with the current UTC time.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DorroRen.Models;

/// <summary>One scanned USB stick.</summary>
public sealed class USBStick
{
    /// <summary>The volume serial: stable across drive letters.</summary>
    public required string Id { get; init; }
    public required string VolumeRoot { get; init; }
    public string Label { get; init; } = "";
    public string Format { get; init; } = "";
    public bool IsValidFormat { get; init; }
    public long TotalCapacity { get; init; }
    public long AvailableCapacity { get; set; }
    public long UsedCapacity { get; set; }
    public long ExistingChartBytes { get; set; }
    public bool ExistingBytesScanned { get; set; }
    public VectorVendor? VectorVendor { get; init; }
    public bool SyncComplete { get; set; }
    public string? LoadedCycleId { get; set; }
    /// <summary>
    /// An empty label falls back to the root, e.g. Label "" and VolumeRoot "E:\" give "Stick E:\",
    /// while Label "NAV" gives "NAV (E:\)".
    /// </summary>
    public string LogName => string.IsNullOrEmpty(Label) ? $"Stick {VolumeRoot}" : $"{Label} ({VolumeRoot})";
}

/// <summary>SHA-256 and size of one file of a cycle, keyed by its relative path.</summary>
public sealed record FileDigest(string Sha256, long Size);

/// <summary>
/// Region is empty for vector and key files, which have no region.
/// </summary>
public sealed record SignedChartURL(string Region, ChartType Type, string Url);

/// <summary>The signed download URLs of a session, valid until ExpiresAt.</summary>
public sealed class SignedURLs
{
    public string? Key { get; set; }
    public List<SignedChartURL> Charts { get; set; } = new();
    public DateTimeOffset? ExpiresAt { get; set; }
}

/// <summary>Server session for one activation code and cycle.</summary>
public sealed class CustomerSession
{
    public string CycleId { get; set; } = "";
    public string Sku { get; set; } = "";
    public string? Country { get; set; }
    public List<string> ValidRegions { get; set; } = new();
    public string? CycleStart { get; set; }
    public string? NextCycleId { get; set; }
    public string? NextCycleStart { get; set; }
    public string? SerialNumber { get; set; }
    public string? SkuDisplayName { get; set; }
    public List<string> ActiveAccessories { get; set; } = new();
    public SignedURLs SignedURLs { get; set; } = new();

    /// <summary>
    /// Only the suffix counts, compared without case: "x-VFR" is VFR-only, but "x-vfr-ifr" ends in
    /// "-ifr" and is not.
    /// </summary>
    public bool IsVFROnly => Sku.EndsWith("-vfr", StringComparison.OrdinalIgnoreCase);
    public bool IsVFRIFR => Sku.EndsWith("-vfr-ifr", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A missing or unparseable expiry leaves ExpiresAt null, which counts as invalid, so the URLs
    /// are never treated as usable without a known expiry.
    /// </summary>
    public bool AreURLsValid => SignedURLs.ExpiresAt is { } e && e > DateTimeOffset.UtcNow;

    public static CustomerSession? Parse(JsonElement root)
    {
        // Anything but an object, or a cycle_id that is missing, not a string or empty, rejects
        // the whole session.
        if (root.ValueKind != JsonValueKind.Object || Str(root, "cycle_id") is not { Length: > 0 } cycle) return null;
        var s = new CustomerSession
        {
            CycleId = cycle,
            Sku = Str(root, "sku") ?? "",
            Country = Str(root, "country"),
            ValidRegions = Strings(root, "valid_regions"),
            CycleStart = Str(root, "cycle_start"),
            NextCycleId = Str(root, "next_cycle_id"),
            NextCycleStart = Str(root, "next_cycle_start"),
            SerialNumber = Str(root, "serial_number"),
            SkuDisplayName = Str(root, "sku_display_name"),
            ActiveAccessories = Strings(root, "active_accessories"),
        };
        // Without a "urls" object the session keeps an empty SignedURLs, which has no expiry and
        // so reads as expired.
        if (root.TryGetProperty("urls", out var urls) && urls.ValueKind == JsonValueKind.Object)
        {
            s.SignedURLs.Key = Str(urls, "key");
            // A timestamp with no offset is read as UTC; one with an offset keeps it.
            if (DateTimeOffset.TryParse(Str(urls, "expires_at"), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out var exp))
                s.SignedURLs.ExpiresAt = exp;
            // A chart entry is dropped when it has no string url or its type is not a ChartType
            // name; the name match ignores case, so "sectional" is accepted.
            if (urls.TryGetProperty("charts", out var charts) && charts.ValueKind == JsonValueKind.Array)
                foreach (var c in charts.EnumerateArray())
                    if (Str(c, "url") is { } url && Enum.TryParse<ChartType>(Str(c, "type"), true, out var type))
                        s.SignedURLs.Charts.Add(new SignedChartURL(Str(c, "region") ?? "", type, url));
        }
        return s;
    }

    /// <summary>
    /// Writes enum names for chart types and round-trip ("o") timestamps. Both forms are ones Parse
    /// reads back, so a session survives being saved and loaded.
    /// </summary>
    public string ToJson()
    {
        var charts = new JsonArray();
        foreach (var c in SignedURLs.Charts)
            charts.Add(new JsonObject { ["region"] = c.Region, ["type"] = c.Type.ToString(), ["url"] = c.Url });
        var o = new JsonObject
        {
            ["cycle_id"] = CycleId, ["sku"] = Sku, ["country"] = Country,
            ["valid_regions"] = new JsonArray(ValidRegions.Select(r => (JsonNode?)r).ToArray()),
            ["cycle_start"] = CycleStart, ["next_cycle_id"] = NextCycleId, ["next_cycle_start"] = NextCycleStart,
            ["serial_number"] = SerialNumber, ["sku_display_name"] = SkuDisplayName,
            ["active_accessories"] = new JsonArray(ActiveAccessories.Select(a => (JsonNode?)a).ToArray()),
            ["urls"] = new JsonObject
            {
                ["key"] = SignedURLs.Key,
                ["expires_at"] = SignedURLs.ExpiresAt?.ToString("o"),
                ["charts"] = charts,
            },
        };
        return o.ToJsonString();
    }

    /// <summary>
    /// Guards on the element kind too, so it can be called on array items that are not objects and
    /// still returns null.
    /// </summary>
    internal static string? Str(JsonElement el, string name) =>
        el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Non-string items are skipped, so ["a", 3, "b"] gives ["a", "b"]; a missing or non-array
    /// field gives an empty list.
    /// </summary>
    private static List<string> Strings(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList()
            : new List<string>();
}

public sealed class CycleStatusEntry
{
    public string? Cycle { get; init; }
    public string? StartDate { get; init; }
    public CycleAvailability Availability { get; init; }
}

/// <summary>What the chart server says about the current and next cycles.</summary>
public sealed class CycleStatus
{
    public string? ServedCycleId { get; init; }
    public CycleStatusEntry? Current { get; init; }
    public CycleStatusEntry? Next { get; init; }
    /// <summary>
    /// Keyed by cycle id, with each value listing (vendor, url) pairs for that cycle's vector maps.
    /// </summary>
    public Dictionary<string, List<(VectorVendor, string)>> Vectors { get; init; } = new();

    /// <summary>
    /// An unknown cycle returns a new empty list, not the stored one, so callers never get null.
    /// </summary>
    public List<(VectorVendor, string)> VectorURLs(string cycleId) =>
        Vectors.TryGetValue(cycleId, out var list) ? list : new List<(VectorVendor, string)>();

    public static CycleStatus Parse(JsonElement root)
    {
        var vectors = new Dictionary<string, List<(VectorVendor, string)>>();
        // Each vector entry is kept only when its vendor names a VectorVendor (case ignored) and
        // it has a string url; the vendor is parsed twice, once to filter and once to select.
        if (root.TryGetProperty("vector_urls", out var v) && v.ValueKind == JsonValueKind.Object)
            foreach (var cycle in v.EnumerateObject())
                vectors[cycle.Name] = cycle.Value.EnumerateArray()
                    .Where(e => Enum.TryParse<VectorVendor>(CustomerSession.Str(e, "vendor"), true, out _) && CustomerSession.Str(e, "url") is not null)
                    .Select(e => (Enum.Parse<VectorVendor>(CustomerSession.Str(e, "vendor")!, true), CustomerSession.Str(e, "url")!))
                    .ToList();
        return new CycleStatus
        {
            ServedCycleId = CustomerSession.Str(root, "served_cycle_id"),
            Current = Entry(root, "current"),
            Next = Entry(root, "next"),
            Vectors = vectors,
        };
    }

    /// <summary>
    /// A missing or non-object entry gives null; a missing or unknown availability reads as
    /// Unpublished.
    /// </summary>
    private static CycleStatusEntry? Entry(JsonElement root, string name) =>
        root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Object
            ? new CycleStatusEntry
            {
                Cycle = CustomerSession.Str(e, "cycle"),
                StartDate = CustomerSession.Str(e, "start_date"),
                Availability = Enum.TryParse<CycleAvailability>(CustomerSession.Str(e, "availability"), true, out var a) ? a : CycleAvailability.Unpublished,
            }
            : null;
}

public static class CycleAvailabilityInfo
{
    /// <summary>
    /// Only Available can be downloaded; Publishing, Withdrawn and Unpublished all block it.
    /// </summary>
    public static bool IsDownloadable(CycleAvailability a) => a == CycleAvailability.Available;

    public static string DisplayLabel(this CycleAvailability a) => a switch
    {
        CycleAvailability.Available => "available",
        CycleAvailability.Publishing => "publishing",
        CycleAvailability.Withdrawn => "withdrawn",
        _ => "not published",
    };
}

/// <summary>A removable drive that no display can read yet.</summary>
public sealed class PreparableDrive
{
    public required string Root { get; init; }
    public string? Label { get; init; }
    public long TotalBytes { get; init; }
    public string Format { get; init; } = "";
    /// <summary>
    /// Any non-empty BlockedReason blocks preparing the drive, and that text is the reason given.
    /// </summary>
    public bool CanPrepare => BlockedReason.Length == 0;
    public string BlockedReason { get; init; } = "";
}
