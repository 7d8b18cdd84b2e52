using DorroRen.Models;

namespace DorroRen.Services;

/// <summary>The chart regions, by the slug the server and settings use.</summary>
public sealed class RegionInfo
{
    public required string Slug { get; init; }
    public required string DisplayName { get; init; }

    public static IReadOnlyList<RegionInfo> All { get; } = new[]
    {
        new RegionInfo { Slug = "pacific", DisplayName = "Pacific" },
        new RegionInfo { Slug = "mountain", DisplayName = "Mountain" },
        new RegionInfo { Slug = "central", DisplayName = "Central" },
        new RegionInfo { Slug = "eastern", DisplayName = "Eastern" },
        new RegionInfo { Slug = "alaska", DisplayName = "Alaska" },
        new RegionInfo { Slug = "hawaii", DisplayName = "Hawaii & Guam" },
        new RegionInfo { Slug = "caribbean", DisplayName = "Caribbean" },
    };

    /// <summary>An unknown slug is shown as it is.</summary>
    public static string DisplayFor(string slug) =>
        All.FirstOrDefault(r => r.Slug.Equals(slug, StringComparison.OrdinalIgnoreCase))?.DisplayName ?? slug;
}

public static class RegionFilter
{
    /// <summary>Per-region size guesses used until the cycle's size manifest is in.</summary>
    public const long BytesPerRegion = 1_800_000_000, VfrOnlyBytesPerRegion = 600_000_000;

    public static long FallbackEstimatedBytes(int selectedRegionCount, bool isForeignFlightPlan) =>
        Math.Max(0, selectedRegionCount) * (isForeignFlightPlan ? VfrOnlyBytesPerRegion : BytesPerRegion);
}

/// <summary>Bytes per region and chart type for one cycle, as the server measured them.</summary>
public sealed class FileSizeManifest
{
    private readonly Dictionary<string, Dictionary<ChartType, long>> _bytes;

    public FileSizeManifest(Dictionary<string, Dictionary<ChartType, long>> bytes) =>
        _bytes = new(bytes, StringComparer.OrdinalIgnoreCase);

    public bool IsEmpty => _bytes.Values.All(m => m.Count == 0);

    public long TotalBytes(IEnumerable<string> regions, IEnumerable<ChartType> categories)
    {
        var cats = categories.ToHashSet();
        long total = 0;
        foreach (var region in regions.Distinct(StringComparer.OrdinalIgnoreCase))
            if (_bytes.TryGetValue(region, out var byType))
                total += byType.Where(kv => cats.Contains(kv.Key)).Sum(kv => kv.Value);
        return total;
    }

    /// <summary>The chart types a SKU carries: VFR SKUs the VFR charts, the rest every chart type.</summary>
    public static IEnumerable<ChartType> CategoriesForSKU(string sku) =>
        sku.EndsWith("-vfr", StringComparison.OrdinalIgnoreCase)
            ? ProductGroupInfo.ChartTypes(ProductGroup.VfrCharts)
            : ProductGroupInfo.All.SelectMany(ProductGroupInfo.ChartTypes);
}

/// <summary>Turns the signed URLs of a session into the chart files of a cycle.</summary>
public static class URLPathParser
{
    /// <summary>
    /// A chart URL's path is /files/{cycle}/{relative path}; the relative path is where the
    /// file lives in the cache and on a stick. Null for a URL without one.
    /// </summary>
    public static ChartFile? ParseChartFile(string url, string region, ChartType type, Dictionary<string, FileDigest>? digests = null)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        if (segments.Length < 3) return null;
        var relative = string.Join('/', segments.Skip(2));
        var digest = digests is not null && digests.TryGetValue(relative, out var d) ? d : null;
        return new ChartFile
        {
            Url = url,
            ChartType = type,
            RelativePath = relative,
            Region = region,
            Filename = segments[^1],
            Sha256 = digest?.Sha256,
            SizeBytes = digest?.Size ?? 0,
        };
    }

    public static IEnumerable<ChartFile> ParseAllChartFiles(CustomerSession session, List<(VectorVendor, string)> vectors, Dictionary<string, FileDigest>? digests)
    {
        foreach (var c in session.SignedURLs.Charts)
            if (ParseChartFile(c.Url, c.Region, c.Type, digests) is { } f) yield return f;
        foreach (var (vendor, url) in vectors)
            if (ParseChartFile(url, "", ChartType.VectorData, digests) is { } f)
            {
                f.VectorVendor = vendor;
                yield return f;
            }
        if (!string.IsNullOrEmpty(session.SignedURLs.Key) && ParseChartFile(session.SignedURLs.Key, "", ChartType.KeyFile, digests) is { } key)
            yield return key;
    }
}
