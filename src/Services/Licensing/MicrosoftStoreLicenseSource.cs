/*
 * License source that reports itself unavailable and fails any acquisition with
 * store_microsoft_not_enabled, so LicenseManager passes over it.
 */
using BingoApp.Models;

namespace BingoApp.Services.Licensing;

/// <summary>
/// Microsoft-Store-Variante. Derzeit nicht aktiviert.
/// </summary>
public sealed class MicrosoftStoreLicenseSource : ILicenseSource
{
    public string SourceName => "Microsoft Store";
    public string SourceId => "microsoft";

    public async Task<bool> IsAvailableAsync()
    {
        // Awaiting an already completed task keeps the async signature without yielding.
        await Task.CompletedTask;
        return false;
    }

    public async Task<AcquireResult> AcquireAsync()
    {
        await Task.CompletedTask;
        return AcquireResult.Fail("store_microsoft_not_enabled");
    }
}
