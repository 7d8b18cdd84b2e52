using DorroRen.Models;
using DorroRen.Services;
using Xunit;

namespace DorroRen.Tests;

public class EngineTests : IDisposable
{
    private readonly Stub _stub = new();
    private readonly string _cache, _ledgers, _stickRoot;
    private readonly List<EngineUpdate> _updates = new();
    private readonly ChartSyncEngine _engine;

    public EngineTests()
    {
        _cache = Path.Combine(_stub.Root, "cache");
        _ledgers = Path.Combine(_stub.Root, "ledgers");
        _stickRoot = Path.Combine(_stub.Root, "stick");
        Directory.CreateDirectory(Path.Combine(_stickRoot, UsbDetector.DynonBaseDir));
        _engine = new ChartSyncEngine(cacheDirFor: c => Directory.CreateDirectory(Path.Combine(_cache, c)).FullName,
            ledgerFor: id => Path.Combine(_ledgers, id + ".json"));
    }

    public void Dispose() => _stub.Dispose();

    private USBStick Stick() => UsbDetector.Describe(_stickRoot, "STICK1", "EFIS", "FAT32", 1L << 30, 1L << 29);

    /// <summary>A session as the server would hand it, built here: activation itself stays refused.</summary>
    private async Task<List<ChartFile>> FilesAsync()
    {
        const string cycle = "2612";
        var session = new CustomerSession
        {
            CycleId = cycle, Sku = "us-vfr-ifr",
            SignedURLs = new SignedURLs
            {
                Key = _stub.Server.FileUrl(cycle, "key/charts.key"),
                ExpiresAt = DateTimeOffset.UtcNow.AddHours(1),
                Charts =
                {
                    new SignedChartURL("pacific", ChartType.Sectional, _stub.Server.FileUrl(cycle, "pacific/Sectional/pac_sec.tif")),
                    new SignedChartURL("pacific", ChartType.IfrLow, _stub.Server.FileUrl(cycle, "pacific/IfrLow/pac_lo.tif")),
                },
            },
        };
        var api = new ServerApi(_stub.Url);
        var status = await api.GetCycleStatusAsync("", CancellationToken.None);
        return URLPathParser.ParseAllChartFiles(session, status!.VectorURLs(cycle), await api.GetDigestsAsync(cycle)).ToList();
    }

    private Task RunAsync(List<ChartFile> files, List<USBStick> sticks, DiskPlan? plan = null) =>
        _engine.SyncAsync(files, "2612", sticks, "", 0, u => { lock (_updates) _updates.Add(u); },
            plan ?? DiskPlan.Normal, null, null);

    [Fact]
    public async Task ACycleIsDownloadedCheckedWrittenAndReadBack()
    {
        var files = await FilesAsync();
        await RunAsync(files, new() { Stick() });

        Assert.IsType<EngineUpdate.PhaseChanged>(_updates[0]);
        var complete = Assert.IsType<EngineUpdate.Complete>(_updates[^1]);
        // Vector maps download only for the vendors of the sticks in the pass.
        Assert.Equal(4, complete.Summary.FilesDownloaded);
        Assert.Empty(complete.Summary.FailedFiles);
        Assert.True(Assert.Single(complete.Summary.UsbResults).Validated);
        // Only the Dynon vector map goes to a Dynon stick.
        Assert.Equal(4, _updates.OfType<EngineUpdate.WriteComplete>().Single().FilesCopied);
        Assert.False(File.Exists(Path.Combine(_stickRoot, UsbDetector.DynonBaseDir, "vector", "Afs", "map.dat")));
        foreach (var f in files.Where(f => f.VectorVendor != VectorVendor.Afs))
            Assert.Equal(File.ReadAllBytes(Path.Combine(_stub.Data, "cycles", "2612", f.RelativePath)),
                File.ReadAllBytes(Path.Combine(_stickRoot, UsbDetector.DynonBaseDir, f.RelativePath)));
        // Each file is written only after its download completed.
        var firstWrite = _updates.FindIndex(u => u is EngineUpdate.WriteOverallProgress);
        Assert.True(_updates.FindIndex(u => u is EngineUpdate.DownloadComplete) < firstWrite);
        var ledger = StickLedger.Read(Path.Combine(_ledgers, "STICK1.json"))!;
        Assert.Equal("2612", ledger.CycleId);
        Assert.True(ledger.MatchesFolder(UsbDetector.ChartRoot(Stick())!));
    }

    [Fact]
    public async Task AFileWhoseDigestDiffersIsReportedAndNotWritten()
    {
        var files = await FilesAsync();
        var bad = files.First(f => f.ChartType == ChartType.Sectional);
        bad.Sha256 = new string('0', 64);
        await RunAsync(files, new() { Stick() });

        Assert.Equal(bad.Filename, _updates.OfType<EngineUpdate.VerificationFailed>().Single().Filename);
        Assert.False(File.Exists(Path.Combine(_stickRoot, UsbDetector.DynonBaseDir, bad.RelativePath)));
        Assert.False(File.Exists(Path.Combine(_cache, "2612", bad.RelativePath)));
        Assert.Equal(StickLoadFailure.WriteError, _updates.OfType<EngineUpdate.WriteFailed>().Single().Reason);
        Assert.Single(((EngineUpdate.Complete)_updates[^1]).Summary.FailedFiles);
    }

    [Fact]
    public async Task ASecondRunDownloadsNothingAlreadyProven()
    {
        var files = await FilesAsync();
        await RunAsync(files, new());
        _updates.Clear();
        await RunAsync(files, new());
        Assert.Empty(_updates.OfType<EngineUpdate.DownloadStarted>());
        Assert.Equal(files.Count, _updates.OfType<EngineUpdate.DownloadSkipped>().Count());
    }

    [Fact]
    public async Task APartialDownloadResumesWhereItStopped()
    {
        var files = await FilesAsync();
        var big = files.First(f => f.ChartType == ChartType.Sectional);
        var part = Path.Combine(_cache, "2612", big.RelativePath) + ".part";
        Directory.CreateDirectory(Path.GetDirectoryName(part)!);
        File.WriteAllText(part, new string('s', 1000));
        await RunAsync(new() { big }, new());
        Assert.Equal(1000, _updates.OfType<EngineUpdate.DownloadStarted>().Single().ResumeOffset);
        Assert.Empty(((EngineUpdate.Complete)_updates[^1]).Summary.FailedFiles);
    }

    [Fact]
    public async Task ACancelledRunStopsAndFailsItsSticksAsCancelled()
    {
        var files = await FilesAsync();
        var run = _engine.SyncAsync(files, "2612", new() { Stick() }, "", 0, u =>
        {
            lock (_updates) _updates.Add(u);
            if (u is EngineUpdate.DownloadComplete) _engine.Cancel();
        }, DiskPlan.Normal, null, null);
        await run.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(DownloadPhase.Cancelled, Assert.IsType<EngineUpdate.PhaseChanged>(_updates[^1]).Phase);
        Assert.Equal(StickLoadFailure.Cancelled, _updates.OfType<EngineUpdate.WriteFailed>().Single().Reason);
        Assert.Empty(_updates.OfType<EngineUpdate.Complete>());
    }

    [Fact]
    public async Task AStickJoinsOnlyARunningPassForItsCycle()
    {
        Assert.False(_engine.AttachStick(Stick(), "2612", out var reason));
        Assert.Equal("no load is running", reason);
        var files = await FilesAsync();
        string? other = null, same = null;
        await _engine.SyncAsync(files, "2612", new(), "", 0, u =>
        {
            if (u is not EngineUpdate.PhaseChanged || other is not null) return;
            _engine.AttachStick(Stick(), "2701", out other);
            Assert.True(_engine.AttachStick(Stick(), "2612", out _));
            _engine.AttachStick(Stick(), "2612", out same);
        }, DiskPlan.Normal, null, null);
        Assert.Equal("the running load is for cycle 2612", other);
        Assert.Equal("the stick is already part of this load", same);
        Assert.True(File.Exists(Path.Combine(_stickRoot, UsbDetector.DynonBaseDir, "key", "charts.key")));
    }

    [Fact]
    public async Task ALowSpacePassKeepsOnlyItsWindowAndAFleetStickOnlyItsKey()
    {
        var files = await FilesAsync();
        var plan = new DiskPlan(DiskMode.Window, 4000, new HashSet<string>());
        var stick = Stick();
        await _engine.SyncAsync(files, "2612", new() { stick }, "", 0, u => _updates.Add(u), plan,
            new() { [stick.Id] = new HashSet<string>() }, null);
        Assert.Empty(Directory.GetFiles(Path.Combine(_cache, "2612"), "*.tif", SearchOption.AllDirectories));
        Assert.True(File.Exists(Path.Combine(_stickRoot, UsbDetector.DynonBaseDir, "pacific", "Sectional", "pac_sec.tif")));
        Assert.False(File.Exists(Path.Combine(_stickRoot, UsbDetector.DynonBaseDir, "key", "charts.key")));
    }
}
