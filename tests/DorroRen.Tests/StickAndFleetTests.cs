using DorroRen.Models;
using DorroRen.Services;
using Xunit;

namespace DorroRen.Tests;

public class StickAndFleetTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("dorroren-stick").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private string Volume(string name)
    {
        var path = Path.Combine(_root, name);
        Directory.CreateDirectory(path);
        return path;
    }

    [Fact]
    public void AStickCountsOnlyItsChartFolderAsChartBytes()
    {
        var dynon = Volume("d");
        UsbDetector.Prepare(dynon, VectorVendor.Dynon, out _);
        File.WriteAllBytes(Path.Combine(dynon, UsbDetector.DynonBaseDir, "a.bin"), new byte[300]);
        Directory.CreateDirectory(Path.Combine(dynon, UsbDetector.DynonBaseDir, "sub"));
        File.WriteAllBytes(Path.Combine(dynon, UsbDetector.DynonBaseDir, "sub", "b.bin"), new byte[200]);
        File.WriteAllBytes(Path.Combine(dynon, "photo.jpg"), new byte[1000]);

        var stick = UsbDetector.Describe(dynon, "1", "EFIS", "FAT32", 10_000, 4_000);
        Assert.Equal(500, stick.ExistingChartBytes);
        Assert.Equal(1500, UsbDetector.DirectorySize(dynon));
        Assert.Equal(0, UsbDetector.DirectorySize(Path.Combine(_root, "missing")));

        var afs = UsbDetector.Describe(Volume("a"), "2", "afs_data", "NTFS", 10_000, 10_000);
        Assert.Null(UsbDetector.VendorOf(Volume("blank"), "USB DISK"));
        Assert.Equal(afs.VolumeRoot, UsbDetector.ChartRoot(afs));
    }

    private FleetState Fleet(List<USBStick> sticks)
    {
        var settings = AppSettings.Load(Path.Combine(_root, "settings.json"));
        return new FleetState(settings, new ServerApi("http://127.0.0.1:9/"), () => sticks, code => Path.Combine(_root, code + ".json"));
    }

    [Fact]
    public void TheRosterGrowsShrinksAndNormalizesItsTails()
    {
        var fleet = Fleet(new());
        fleet.AircraftCount = 3;
        var rows = fleet.Roster.ToList();
        rows[0].TailNumber = " n12ab ";
        rows[2].ActivationCodes.Add("code-2");
        fleet.NotifyRosterChanged();
        Assert.Equal("N12AB", rows[0].TailNumber);
        Assert.Equal(new[] { rows[2] }, fleet.RowsLostByShrinking(2));
        Assert.Equal(new[] { rows[0], rows[2] }, fleet.RowsLostByShrinking(0));
        fleet.AircraftCount = 1;
        Assert.Equal(new[] { rows[0].Id }, fleet.Roster.Select(a => a.Id));
        // The roster is kept across runs.
        Assert.Equal("N12AB", AppSettings.Load(Path.Combine(_root, "settings.json")).Roster.Single().TailNumber);
    }

    [Fact]
    public void AnAircraftLoadsItsVerifiedCodesOnePairEach()
    {
        var fleet = Fleet(new());
        fleet.AircraftCount = 1;
        var plane = fleet.Roster.Single();
        plane.TailNumber = "N1";
        plane.ActivationCodes.AddRange(new[] { "abcd-1111", "ABCD–1111", "efgh-2222" });
        Assert.False(fleet.CanLoad(plane));
        fleet.Sessions["ABCD-1111"] = new CustomerSession { CycleId = "2612", Country = "USA" };
        Assert.Equal(new (string?, string)[] { ("USA", "ABCD-1111"), (null, "EFGH-2222") }, fleet.CountryCodes(plane));
        plane.VerifiedCodes.AddRange(new[] { "ABCD-1111", "EFGH-2222" });
        Assert.Equal(AircraftVerification.NotVerified, fleet.VerificationFor(plane));
        fleet.Sessions["EFGH-2222"] = new CustomerSession { CycleId = "2612", Country = "CAN" };
        Assert.Equal(AircraftVerification.Verified, fleet.VerificationFor(plane));
        Assert.True(fleet.CanLoad(plane));
        plane.TailNumber = "";
        Assert.False(fleet.CanLoad(plane));
    }

    [Fact]
    public void AnAircraftLoadsTheRegionsAndProductsItsCachedSessionsEntitle()
    {
        var settings = AppSettings.Load(Path.Combine(_root, "settings.json"));
        var (vfr, all) = (new Aircraft { TailNumber = "N1" }, new Aircraft { TailNumber = "N2" });
        vfr.ActivationCodes.Add("AAAA-1111");
        all.ActivationCodes.Add("BBBB-2222");
        vfr.VerifiedCodes.Add("AAAA-1111");
        settings.Roster = new() { vfr, all };
        // The sessions as the server would have handed them, cached by an earlier run.
        File.WriteAllText(Path.Combine(_root, "AAAA-1111.json"), new CustomerSession { CycleId = "2612", Sku = "us-vfr", Country = "USA", ValidRegions = { "pacific" } }.ToJson());
        File.WriteAllText(Path.Combine(_root, "BBBB-2222.json"), new CustomerSession { CycleId = "2612", Sku = "us-vfr-ifr", Country = "USA" }.ToJson());

        var fleet = Fleet(new());
        var (plane, other) = (fleet.Roster.First(), fleet.Roster.Last());
        Assert.True(fleet.CanLoad(plane));
        Assert.Equal(new[] { "pacific" }, plane.Regions);
        Assert.Equal(new[] { "vfr_charts" }, plane.Products);
        // A session that lists no regions entitles every region.
        Assert.Equal(RegionInfo.All.Select(r => r.Slug), other.Regions);
        Assert.Equal(ProductGroupInfo.All.Select(ProductGroupInfo.Raw), other.Products);
        Assert.Equal(new[] { "pacific" }, AppSettings.Load(Path.Combine(_root, "settings.json")).Roster.First().Regions);
    }

    [Fact]
    public async Task VerifyingAFleetWhoseCodesTheServerRefusesFailsIt()
    {
        using var stub = new Stub();
        var settings = AppSettings.Load(Path.Combine(_root, "settings.json"));
        var fleet = new FleetState(settings, new ServerApi(stub.Url), () => new List<USBStick>(), code => Path.Combine(_root, code + ".json"));
        fleet.AircraftCount = 1;
        var plane = fleet.Roster.Single();
        plane.TailNumber = "N1";
        plane.ActivationCodes.Add("ABCD-EFGH-IJKL");
        await fleet.VerifyAllAsync();
        Assert.Equal(AircraftVerification.Failed, fleet.VerificationFor(plane));
        Assert.Empty(fleet.Sessions);
    }

    [Fact]
    public void AStickIsAssignedByItsMarkerFileAndFreedWhenItsAircraftGoes()
    {
        var volume = Volume("stick");
        var stick = UsbDetector.Describe(volume, "S1", "EFIS", "FAT32", 1000, 1000);
        var fleet = Fleet(new() { stick });
        fleet.AircraftCount = 2;
        var (a, b) = (fleet.Roster.First(), fleet.Roster.Last());
        a.TailNumber = "N1";
        b.TailNumber = "N2";
        FleetState.AssignMarker(volume, a, fleet.Roster);
        Assert.Same(a, FleetState.AssignedAircraft(volume, fleet.Roster));
        FleetState.AssignMarker(volume, b, fleet.Roster);
        Assert.Same(b, FleetState.AssignedAircraft(volume, fleet.Roster));
        Assert.False(File.Exists(Path.Combine(volume, a.MarkerFileName)));

        fleet.RemoveAircraft(b.Id);
        Assert.Null(FleetState.AssignedAircraft(volume, fleet.Roster));
        Assert.False(File.Exists(Path.Combine(volume, "N2.txt")));
        Assert.Equal(new[] { a }, fleet.Roster);
    }
}
