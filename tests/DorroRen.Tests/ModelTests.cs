using System.Text.Json;
using DorroRen.Models;
using DorroRen.Services;
using Xunit;

namespace DorroRen.Tests;

public class ModelTests
{
    private static CustomerSession Session(DateTimeOffset expires) => new()
    {
        CycleId = "2612", Sku = "us-vfr-ifr", Country = "USA", ValidRegions = { "pacific", "eastern" },
        CycleStart = "2026-11-26", NextCycleId = "2701", NextCycleStart = "2027-01-21", SerialNumber = "SN-1",
        SkuDisplayName = "USA VFR + IFR", ActiveAccessories = { "Dynon" },
        SignedURLs = new SignedURLs
        {
            Key = "http://h/files/2612/key/charts.key", ExpiresAt = expires,
            Charts = { new SignedChartURL("pacific", ChartType.Sectional, "http://h/files/2612/pacific/Sectional/a.tif?sig=1") },
        },
    };

    [Fact]
    public void SessionSurvivesTheCacheRoundTrip()
    {
        var original = Session(DateTimeOffset.UtcNow.AddHours(1));
        using var doc = JsonDocument.Parse(original.ToJson());
        var back = CustomerSession.Parse(doc.RootElement)!;
        Assert.Equal(original.ToJson(), back.ToJson());
    }

    [Fact]
    public void ASessionWithoutCycleIsNoSession()
    {
        using var doc = JsonDocument.Parse("""{"sku":"us-vfr"}""");
        Assert.Null(CustomerSession.Parse(doc.RootElement));
    }
}
