/*
 * Decides between Pro and Free mode at activation: it first validates the key already saved in
 * settings, then asks each store source in turn for a key and validates that, and otherwise drops
 * to Free. Every outcome writes Mode to settings and saves them, and a store-supplied key is saved
 * together with that source's id so IsStoreLicense can tell where the license came from.
 */
using BingoApp.Models;

namespace BingoApp.Services.Licensing;

public sealed class LicenseManager
{
    private readonly LicenseService _licenseService;
    private readonly List<ILicenseSource> _sources;

    public LicenseManager(LicenseService licenseService)
    {
        _licenseService = licenseService;
        _sources = new List<ILicenseSource>
        {
            new MicrosoftStoreLicenseSource(),
            new SteamLicenseSource(),
            new KeyFileLicenseSource() // fallback always last
        };
    }

    public async Task<LicenseResult> ActivateAsync()
    {
        var settings = AppState.Current.Settings;
        // 1) Gespeicherter Schlüssel hat Vorrang (manuell oder vom Store gecached).
        if (!string.IsNullOrWhiteSpace(settings.LicenseKey))
        {
            var local = await _licenseService.ValidateAsync(settings.LicenseKey, false);
            if (local.Valid)
            {
                settings.Mode = LicenseMode.Pro;
                AppState.Current.SaveSettings();
                return local;
            }
        }

        // 2) Sonst Store-Quellen versuchen (heute alle noch Stubs)
        foreach (var src in _sources)
        {
            // The key-file source only returns the stored key, which step 1 has already validated.
            if (src is KeyFileLicenseSource) continue;
            if (!await src.IsAvailableAsync()) continue;
            var acquire = await src.AcquireAsync();
            if (acquire.Success && !string.IsNullOrWhiteSpace(acquire.Key))
            {
                var remote = await _licenseService.ValidateAsync(acquire.Key!, false);
                if (remote.Valid)
                {
                    settings.LicenseKey = acquire.Key!;
                    settings.LicenseSource = src.SourceId;
                    settings.Mode = LicenseMode.Pro;
                    AppState.Current.SaveSettings();
                    return remote;
                }
            }
        }

        // A stored key that failed validation is left in settings; only Mode changes to Free.
        settings.Mode = LicenseMode.Free;
        AppState.Current.SaveSettings();
        return new LicenseResult { Valid = false, Reason = "no_source_available" };
    }

    /// <summary>Whether the current license came from a store.</summary>
    public static bool IsStoreLicense()
    {
        var src = AppState.Current.Settings.LicenseSource;
        // "keyfile" or an unset source counts as not from a store.
        return src == "microsoft" || src == "steam";
    }
}
