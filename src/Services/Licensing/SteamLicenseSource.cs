/*
 * License source that reports itself unavailable, so LicenseManager never calls its AcquireAsync,
 * which fails with store_steam_not_enabled anyway.
 */
using BingoApp.Models;

namespace BingoApp.Services.Licensing;

/// <summary>
/// Stub for Steam / Steam Keys.
/// </summary>
public sealed class SteamLicenseSource : ILicenseSource
{
    private const uint SteamAppId = 0;

    public string SourceName => "Steam";
    public string SourceId => "steam";

    public Task<bool> IsAvailableAsync() => Task.FromResult(false);

    public async Task<AcquireResult> AcquireAsync()
    {
        await Task.CompletedTask;
        return AcquireResult.Fail("store_steam_not_enabled");
    }
}
