/*
 * License source backed by the key saved in the app settings, reported as always available.
 */
using BingoApp.Models;

namespace BingoApp.Services.Licensing;

/// <summary>
/// Standardquelle: der in den Einstellungen gespeicherte Lizenzschlüssel.
/// </summary>
public sealed class KeyFileLicenseSource : ILicenseSource
{
    public string SourceName => "Direct key";
    public string SourceId => "keyfile";

    public Task<bool> IsAvailableAsync() => Task.FromResult(true);

    public Task<AcquireResult> AcquireAsync()
    {
        var key = AppState.Current.Settings.LicenseKey;
        // A null, empty or whitespace key fails with no_stored_key; any other key is returned as
        // is, unvalidated.
        return string.IsNullOrWhiteSpace(key)
            ? Task.FromResult(AcquireResult.Fail("no_stored_key"))
            : Task.FromResult(AcquireResult.Ok(key));
    }
}
