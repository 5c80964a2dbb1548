/*
 * Checks LicenseService's two offline answers: a blank key is refused with reason no_key, and an
 * unreachable server leaves a key invalid when the fresh profile holds no cached licence.
 */
using BingoApp.Services;
using Xunit;

namespace BingoApp.Tests;

public class LicenseServiceTests
{
    [Fact]
    public async Task EmptyKey_IsRefusedWithoutAsking()
    {
        var r = await new LicenseService().ValidateAsync("  ");
        Assert.False(r.Valid);
        Assert.Equal("no_key", r.Reason);
    }

    [Fact]
    public async Task UnreachableServer_WithoutACachedLicence_StaysInvalid()
    {
        TestSetup.UseFreshProfile();
        // forceOnline makes it ask the server, which TestSetup's proxy settings point at a closed
        // local port.
        var r = await new LicenseService().ValidateAsync("BNGO-1234-5678", forceOnline: true);
        Assert.False(r.Valid);
        Assert.True(r.ServerUnreachable);
        Assert.Equal("server_unreachable", r.Reason);
    }
}
