using System.Text.Json;
using DorroRen.Models;
using DorroRen.Services;
using Xunit;

namespace DorroRen.Tests;

public class RulesTests
{
    [Fact]
    public void ChartURLsBecomeCachePathsWithTheirDigests()
    {
        var digests = new Dictionary<string, FileDigest> { ["pacific/Sectional/a b.tif"] = new("abc", 42) };
        var f = URLPathParser.ParseChartFile("http://h/files/2612/pacific/Sectional/a%20b.tif?sig=x", "pacific", ChartType.Sectional, digests: digests)!;
        Assert.Equal("pacific/Sectional/a b.tif", f.RelativePath);
        Assert.Equal("a b.tif", f.Filename);
        Assert.Equal(("abc", 42L), (f.Sha256, f.SizeBytes));
        Assert.Null(URLPathParser.ParseChartFile("http://h/files/2612", "", ChartType.KeyFile));
        Assert.Null(URLPathParser.ParseChartFile("http://h/files/2612/../x", "", ChartType.KeyFile));
        Assert.Null(URLPathParser.ParseChartFile("not a url", "", ChartType.KeyFile));
    }

    [Fact]
    public void ProductsFollowTheSkuAndSizesFollowTheSelection()
    {
        Assert.Equal(new[] { ProductGroup.VfrCharts }, ProductGroupInfo.AvailableFor("us-vfr"));
        Assert.Equal(3, ProductGroupInfo.AvailableFor("us-vfr-ifr").Count);
        foreach (var g in ProductGroupInfo.All) Assert.Equal(g, ProductGroupInfo.FromRaw(ProductGroupInfo.Raw(g)));
        Assert.Null(ProductGroupInfo.FromRaw("nope"));
        Assert.Equal(new[] { ChartType.IfrLow, ChartType.IfrHigh }, ProductGroupInfo.SelectedChartTypes(new() { "ifr_enroute", "bogus" }));
        Assert.DoesNotContain(ChartType.IfrLow, FileSizeManifest.CategoriesForSKU("can-vfr"));

        var manifest = new FileSizeManifest(new()
        {
            ["pacific"] = new() { [ChartType.Sectional] = 100, [ChartType.IfrLow] = 10 },
            ["eastern"] = new() { [ChartType.Sectional] = 7 },
        });
        Assert.False(manifest.IsEmpty);
        Assert.Equal(107, manifest.TotalBytes(new List<string> { "pacific", "eastern", "PACIFIC", "alaska" }, new[] { ChartType.Sectional }));
        Assert.True(new FileSizeManifest(new() { ["pacific"] = new() }).IsEmpty);
    }

    [Fact]
    public void AccountCodesParseFromEitherShapeAndDescribeTheirPlan()
    {
        using var doc = JsonDocument.Parse("""[" ab12–cd34 ", {"activation_code":"x1","sku":"us-vfr-ifr","country":"us","status":"trialing"}, {"code":""}, 5]""");
        var codes = doc.RootElement.EnumerateArray().Select(AccountCode.Parse).ToList();
        Assert.Equal("AB12-CD34", codes[0]!.Code);
        Assert.Equal("Plan unknown", codes[0]!.PlanDescription);
        Assert.Equal("USA · VFR + IFR · Trial", codes[1]!.PlanDescription);
        Assert.False(codes[1]!.IsActive);
        Assert.Null(codes[2]);
        Assert.Null(codes[3]);
    }

    [Fact]
    public void TailsAndCodesNormalizeAndFailuresTravelOnTheWire()
    {
        Assert.Equal("N123-AB", Aircraft.NormalizeTail(" n123—ab! "));
        foreach (var f in Enum.GetValues<StickLoadFailure>()) Assert.Equal(f, StickLoadFailureInfo.FromWire(f.WireCode()));
        Assert.Equal(StickLoadFailure.WriteError, StickLoadFailureInfo.FromWire("???"));
        Assert.True(StickLoadFailure.Disconnected.IsGlobal());
    }

    [Fact]
    public void FormatterTexts()
    {
        var key = new ChartFile { Url = "u", RelativePath = "k", ChartType = ChartType.KeyFile, Region = "pacific" };
        var chart = new ChartFile { Url = "u", RelativePath = "c", ChartType = ChartType.Sectional, Region = "pacific" };
        Assert.Equal("Auth Key", FileNameFormatter.DisplayName(key));
        Assert.Equal("Sectional · Pacific", FileNameFormatter.DisplayName(chart));
        Assert.Equal("1.6 GB", FileNameFormatter.FormatBytes(1_600_000_000));
        Assert.Equal("8 hr 27 min", FileNameFormatter.FormatMinutesRemaining(30_390));
        Assert.Equal("less than a minute", FileNameFormatter.FormatMinutesRemaining(59.9));
        Assert.Equal("—", FileNameFormatter.FormatMegabits(0));
        Assert.Equal(41, FileNameFormatter.MiddleTruncate(new string('x', 60)).Length);
    }

    [Fact]
    public async Task TheGateHandsOutCompletionsInOrderAndEndsOnFinish()
    {
        var gate = new FileGate();
        var second = gate.CompletionAtAsync(1, CancellationToken.None);
        gate.Report("a", GateOutcome.Downloaded);
        Assert.False(second.IsCompleted);
        gate.Report("b", GateOutcome.Failed);
        Assert.Equal(("b", GateOutcome.Failed), await second);
        gate.Finish();
        gate.Report("c", GateOutcome.Skipped);
        Assert.Null(await gate.CompletionAtAsync(2, CancellationToken.None));
        using var cts = new CancellationTokenSource();
        var waiting = new FileGate().CompletionAtAsync(0, cts.Token);
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiting);
    }

    [Fact]
    public async Task TheValidatedCacheProvesOnlyMatchingUnchangedFiles()
    {
        var dir = Directory.CreateTempSubdirectory("dorroren-vc").FullName;
        var file = Path.Combine(dir, "a.bin");
        File.WriteAllText(file, "hello");
        var sha = (await FileHash.ComputeAsync(file))!;
        var cache = ValidatedCache.Load(dir);
        Assert.True(await cache.ProveAsync("a.bin", file, sha, CancellationToken.None));
        cache.Save();
        Assert.True(ValidatedCache.Load(dir).IsProven("A.BIN", file, sha));
        Assert.False(await cache.ProveAsync("a.bin", file, "0" + sha[1..], CancellationToken.None));
        Assert.False(cache.IsProven("a.bin", file, sha));
        // A file that can't be read is simply not proven.
        Assert.False(await cache.ProveAsync("gone.bin", Path.Combine(dir, "gone.bin"), sha, CancellationToken.None));
        Directory.Delete(dir, true);
    }
}
