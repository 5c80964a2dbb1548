/*
 * Checks a license key against a licensing server and caches the answer in a JSON file under the
 * user's application-data folder. ValidateAsync tries a fresh cache first, then the server, then
 * an older cache when the server cannot be reached. CallServerAsync sends the key, a
 * domain-binding constant and the hardware ID, and rejects answers for another product. LoadCache,
 * SaveCache and ClearCache never throw.
 */
using System.IO;
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using BingoApp.Models;

namespace BingoApp.Services;

/// <summary>
/// Prüft die Lizenz gegen den Lizenzserver.
/// Bindet an die Domain-Bindung und die Hardware-ID.
/// </summary>
public class LicenseService
{
    // API-Endpunkt
    private const string ApiUrl = "https://keyserver.example/api.php";
    public const string PurchaseUrl = "https://keyserver.example";
    private const string ProductSlug = "BNGO";
    private const string DomainBinding = "cyromex";

    // ===== Cache =====
    // Bei Server-Fehlern soll die App nicht blockieren –
    // wir nutzen gecachtes Ergebnis bis zu 7 Tage offline
    private const int CacheHours = 12;
    /// <summary>
    /// CacheHours is how long a cached answer is used without asking the server. OfflineGraceDays
    /// is how old a valid answer may be when the server fails.
    /// </summary>
    private const int OfflineGraceDays = 7;

    /// <summary>
    /// The 8-second timeout makes a hung server throw, which leads into the offline fallback in
    /// ValidateAsync.
    /// </summary>
    private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
    private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
    private readonly string _cachePath;

    public LicenseService()
    {
        var dir = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "CyroMex");
        // CreateDirectory does nothing if the folder exists, so each construction can call it.
        System.IO.Directory.CreateDirectory(dir);
        _cachePath = System.IO.Path.Combine(dir, "license.cache.json");
    }

    public bool IsPro(LicenseMode mode) => mode == LicenseMode.Pro;

    /// <summary>
    /// Hauptvalidierung:
    ///   1. Leeren Schlüssel abweisen
    ///   2. Cache (12 h)
    ///   3. Online gegen Server prüfen
    ///   4. Fallback: offline Cache (7 Tage)
    /// </summary>
    public async Task<LicenseResult> ValidateAsync(string key, bool forceOnline = false)
    {
        // Empty or whitespace keys are rejected before any cache or network access.
        if (string.IsNullOrWhiteSpace(key))
            return new LicenseResult { Valid = false, Reason = "no_key" };

        key = key.Trim();

        // 1) Versuche Cache-Hit
        if (!forceOnline)
        {
            // A cache entry younger than 12 hours is returned as stored, valid or not, unless
            // forceOnline is set.
            var cached = LoadCache();
            if (cached != null && cached.CachedUtc != null)
            {
                var age = DateTime.UtcNow - cached.CachedUtc.Value;
                if (age < TimeSpan.FromHours(CacheHours))
                {
                    cached.FromCache = true;
                    return cached;
                }
            }
        }

        // 2) Server fragen
        try
        {
            // Every parsed server answer is stamped and cached, including invalid ones. The next
            // call within 12 hours then returns that answer without a request.
            var result = await CallServerAsync(key);
            result.CachedUtc = DateTime.UtcNow;
            SaveCache(result);
            return result;
        }
        // 3) Offline-Fallback
        catch
        {
            // Reached on any exception: timeout, network error or unparsable JSON. Only a valid
            // cached answer younger than 7 days is used, flagged as cached and server-unreachable.
            // A 3-day-old valid answer passes; an 8-day-old one gives "server_unreachable".
            var cached = LoadCache();
            if (cached != null && cached.Valid)
            {
                // Wir nutzen den Cache nur, wenn der Server nicht erreichbar war
                if (cached.CachedUtc != null)
                {
                    var age = DateTime.UtcNow - cached.CachedUtc.Value;
                    if (age < TimeSpan.FromDays(OfflineGraceDays))
                    {
                        cached.FromCache = true;
                        cached.ServerUnreachable = true;
                        return cached;
                    }
                }
            }

            return new LicenseResult
            {
                Valid = false,
                Reason = "server_unreachable",
                ServerUnreachable = true
            };
        }
    }

    private async Task<LicenseResult> CallServerAsync(string key)
    {
        var body = JsonSerializer.Serialize(new
        {
            key = key,
            domain_binding = DomainBinding,
            hardware_id = HardwareId.Get()
        });

        using var content = new StringContent(body, Encoding.UTF8, "application/json");
        // The status code is not checked, so an error reply is still parsed as a result if its
        // body is JSON.
        using var resp = await _http.PostAsync(ApiUrl, content);

        var json = await resp.Content.ReadAsStringAsync();
        var result = JsonSerializer.Deserialize<LicenseResult>(json, JsonOpts);

        // A body of JSON null deserializes to null and becomes "bad_response".
        if (result == null)
            result = new LicenseResult { Valid = false, Reason = "bad_response" };

        // Produkt-Check (falls jemand den API-Call spooft)
        if (result.Valid && result.Product?.Slug?.Length > 0
            && !string.Equals(result.Product.Slug, ProductSlug, StringComparison.OrdinalIgnoreCase))
        {
            // An answer naming a different product slug, compared case-insensitively, is marked
            // invalid. An answer with no slug keeps its Valid value.
            result.Valid = false;
            result.Reason = "wrong_product";
        }

        return result;
    }

    private LicenseResult? LoadCache()
    {
        try
        {
            if (File.Exists(_cachePath))
            {
                var json = File.ReadAllText(_cachePath);
                // A missing file or any read or parse error gives null, which callers treat as no
                // cache.
                return JsonSerializer.Deserialize<LicenseResult>(json, JsonOpts);
            }
        }
        catch { }
        return null;
    }

    private void SaveCache(LicenseResult result)
    {
        try
        {
            var json = JsonSerializer.Serialize(result, JsonOpts);
            // Write errors are swallowed, so a failed save never turns a server answer into a
            // failure.
            File.WriteAllText(_cachePath, json);
        }
        catch { }
    }

    /// <summary>Löscht den Cache, damit bei Kauf sofort Pro freigeschaltet wird.</summary>
    public void ClearCache()
    {
        // With the file gone, the next ValidateAsync has no cache hit and goes to the server.
        try { if (File.Exists(_cachePath)) File.Delete(_cachePath); }
        catch { }
    }
}
