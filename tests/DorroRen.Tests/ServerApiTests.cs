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
    public async Task EveryActivationCodeIsRefusedWithTheServersReason()
    {
        var ex = await Assert.ThrowsAsync<ServerApiException>(() => _api.GetCustomerAsync("ABCD-EFGH-IJKL", null));
        Assert.Equal(BririRio.ChartServer.RefusalReason, ex.Message);
        Assert.Empty(await _api.GetAccountCodesAsync("ABCD-EFGH-IJKL"));
    }

    [Fact]
    public async Task AnUnreachableServerGivesNoStatusAndARefusalToTheCode()
    {
        _stub.Server.Dispose();
        Assert.Null(await _api.GetCycleStatusAsync("ANY-CODE", CancellationToken.None));
        Assert.Empty(await _api.GetAccountCodesAsync("ANY-CODE"));
        await Assert.ThrowsAsync<ServerApiException>(() => _api.GetCustomerAsync("ANY-CODE", null));
    }
}
