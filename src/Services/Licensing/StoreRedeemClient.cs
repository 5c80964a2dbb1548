/*
 * Exchanges a store user's credentials for a license key by posting them, with a hardware id and
 * the client version, to a license server, and keeps the last key received in a small JSON file
 * under the user's application data folder. RedeemAsync checks that cache first, so a store and
 * user pair that has redeemed once gets its key back without a network call. Failures come back as
 * AcquireResult error codes, not exceptions.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BingoApp.Models;

namespace BingoApp.Services.Licensing;

/// <summary>
/// Tauscht die Store-Zugangsdaten beim Lizenzserver gegen einen Lizenzschlüssel
/// und speichert diesen lokal zwischen. Nutzt HardwareId.Get() als HWID.
/// </summary>
public sealed class StoreRedeemClient
{
    private const string RedeemUrl = "https://license.example/api/store-redeem.php";
    private const string ProductSlug = "BNGO";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Reading this property also creates the folder if missing, so the cache methods can write
    /// without further checks.
    /// </summary>
    private static string CachePath
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyroMex");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "store-key.cache.json");
        }
    }

    /// <summary>
    /// Returns the key only when both store and storeUserId equal the saved ones; a missing file,
    /// unreadable JSON or any exception yields null.
    /// </summary>
    public static string? LoadCachedKey(string store, string storeUserId)
    {
        try
        {
            if (!File.Exists(CachePath)) return null;
            var root = JsonDocument.Parse(File.ReadAllText(CachePath)).RootElement;
            if (!root.TryGetProperty("store", out var s) || s.GetString() != store) return null;
            if (!root.TryGetProperty("storeUserId", out var u) || u.GetString() != storeUserId) return null;
            if (!root.TryGetProperty("key", out var k)) return null;
            return k.GetString();
        }
        catch { return null; }
    }

    /// <summary>
    /// The file holds one entry, so saving for another user replaces the previous user's key.
    /// </summary>
    private static void SaveCache(string store, string storeUserId, string key)
    {
        try
        {
            var payload = new { store, storeUserId, key, cachedAt = DateTime.UtcNow };
            File.WriteAllText(CachePath, JsonSerializer.Serialize(payload));
        }
        catch { /* cache optional */ }
    }

    public async Task<AcquireResult> RedeemAsync(string store, string storeUserId, string storeToken)
    {
        if (string.IsNullOrWhiteSpace(storeUserId) || string.IsNullOrWhiteSpace(storeToken))
            return AcquireResult.Fail("missing_store_credentials");

        // The token is not part of the cache match, so a cached key is returned whatever token is
        // passed.
        var cached = LoadCachedKey(store, storeUserId);
        if (!string.IsNullOrWhiteSpace(cached))
            return AcquireResult.Ok(cached);

        var body = new
        {
            store,
            storeUserId,
            storeToken,
            productSlug = ProductSlug,
            hwid = HardwareId.Get(),
            clientVersion = VersionInfo.Current
        };

        try
        {
            var json = JsonSerializer.Serialize(body);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var resp = await Http.PostAsync(RedeemUrl, content);
            var text = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            // A missing or false "ok" fails with the server's error text or server_error; an "ok"
            // that is not a JSON boolean makes GetBoolean throw and ends as network_error.
            if (!(root.TryGetProperty("ok", out var okEl) && okEl.GetBoolean()))
            {
                var err = root.TryGetProperty("error", out var e) ? e.GetString() : "server_error";
                return AcquireResult.Fail(err ?? "server_error");
            }
            var key = root.TryGetProperty("key", out var kEl) ? kEl.GetString() : null;
            if (string.IsNullOrWhiteSpace(key)) return AcquireResult.Fail("no_key_in_response");
            SaveCache(store, storeUserId, key);
            return AcquireResult.Ok(key);
        }
        catch (Exception)
        {
            // Any exception, including a timeout after 15 seconds or a non-JSON body, is reported
            // as network_error.
            return AcquireResult.Fail("network_error");
        }
    }
}
