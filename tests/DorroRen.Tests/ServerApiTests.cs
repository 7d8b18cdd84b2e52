using System.Security.Cryptography;
using DorroRen.Models;
using DorroRen.Services;
using Xunit;

namespace DorroRen.Tests;

public class ServerApiTests : IDisposable
{
    private readonly Stub _stub = new();
    private readonly ServerApi _api;

    public ServerApiTests() => _api = new ServerApi(_stub.Url);

    public void Dispose() => _stub.Dispose();

    [Fact]
    public async Task CycleStatusComesFromTheCyclesAndTheirDates()
    {
        var status = await _api.GetCycleStatusAsync("ANY-CODE", CancellationToken.None);
        Assert.NotNull(status);
        Assert.Equal("2612", status.ServedCycleId);
        Assert.Equal("2612", status.Current!.Cycle);
        Assert.Equal("2701", status.Next!.Cycle);
        Assert.True(CycleAvailabilityInfo.IsDownloadable(status.Next.Availability));
        Assert.Equal(new[] { VectorVendor.Afs, VectorVendor.Dynon }, status.VectorURLs("2701").Select(v => v.Item1));
        Assert.Empty(status.VectorURLs("0000"));
    }

    [Fact]
    public async Task EveryActivationCodeIsRefusedWithTheServersReason()
    {
        var ex = await Assert.ThrowsAsync<ServerApiException>(() => _api.GetCustomerAsync("ABCD-EFGH-IJKL", null));
        Assert.Equal(BririRio.ChartServer.RefusalReason, ex.Message);
        Assert.Empty(await _api.GetAccountCodesAsync("ABCD-EFGH-IJKL"));
    }

    [Fact]
    public async Task DigestsAndSizesMatchTheServedFiles()
    {
        var digests = await _api.GetDigestsAsync("2612");
        var key = digests!["key/charts.key"];
        using var http = new HttpClient();
        var bytes = await http.GetByteArrayAsync(_stub.Server.FileUrl("2612", "key/charts.key"));
        Assert.Equal(Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), key.Sha256);
        Assert.Equal(bytes.Length, key.Size);

        var (manifest, vectorBytes) = (await _api.GetSizesAsync("2612"))!.Value;
        Assert.Equal(digests["pacific/Sectional/pac_sec.tif"].Size, manifest.TotalBytes(new[] { "pacific" }, new[] { ChartType.Sectional }));
        Assert.Equal(digests["vector/Dynon/map.db"].Size + digests["vector/Afs/map.dat"].Size, vectorBytes);
        Assert.Null(await _api.GetDigestsAsync("nope"));
    }

    [Fact]
    public async Task AnUnreachableServerGivesNoStatusAndARefusalToTheCode()
    {
        _stub.Server.Dispose();
        Assert.Null(await _api.GetCycleStatusAsync("ANY-CODE", CancellationToken.None));
        Assert.Empty(await _api.GetAccountCodesAsync("ANY-CODE"));
        await Assert.ThrowsAsync<ServerApiException>(() => _api.GetCustomerAsync("ANY-CODE", null));
    }

    [Fact]
    public async Task ThePollerHandsOnEachStatus()
    {
        var seen = new List<CycleStatus>();
        var poller = new CyclePoller(_api, () => "ANY-CODE", seen.Add, TimeSpan.FromHours(1));
        await poller.PollNowAsync();
        Assert.Equal("2612", Assert.Single(seen).ServedCycleId);
    }

    [Fact]
    public async Task AnEmailEventLandsInTheOutbox()
    {
        new Telemetry(_api).CycleReadyNoStick("ABCD-EFGH-IJKL", "2701", "us-vfr", new() { "pacific" }, false, null);
        var outbox = Path.Combine(_stub.Root, "state", "outbox");
        for (var i = 0; i < 100 && !(Directory.Exists(outbox) && Directory.GetFiles(outbox).Length > 0); i++) await Task.Delay(50);
        Assert.Contains("cycle 2701", File.ReadAllText(Assert.Single(Directory.GetFiles(outbox))));
    }
}
