/*
 * Wraps the server's cloud-set endpoints: listing sets, fetching one by id or by share code,
 * uploading, and deleting. Every request goes through Build, which adds the base URL and the two
 * key headers and, for a body, camelCase JSON. Responses come back as an envelope with an "ok"
 * flag, plus "error" on failure. Listing, upload and delete throw on failure. The two fetch paths
 * instead return a null set.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using BingoApp.Models;

namespace BingoApp.Services;

/// <summary>
/// Sync-Verbindung zum Cloud-Server.
/// GET/PUT/DELETE /api/cloud/sets.
/// </summary>
public class CloudSyncService
{
    /// <summary>
    /// One static client is shared by all instances. Per-instance keys travel as request headers,
    /// never on the client itself, so instances with different keys can share it.
    /// </summary>
    private static readonly HttpClient _http = new HttpClient();
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };

    private readonly string _baseUrl;
    private readonly string _hostKey;
    private readonly string _licenseKey;

    public CloudSyncService(string baseUrl, string hostKey, string licenseKey)
    {
        _baseUrl = (baseUrl ?? "").TrimEnd('/');
        _hostKey = hostKey ?? "";
        _licenseKey = licenseKey ?? "";
    }

    /// <summary>
    /// A fresh message is built for each send because an HttpRequestMessage can be sent only once.
    /// </summary>
    private HttpRequestMessage Build(HttpMethod m, string path, object? body = null)
    {
        var req = new HttpRequestMessage(m, _baseUrl + path);
        req.Headers.Add("X-Host-Key", _hostKey);
        req.Headers.Add("X-License-Key", _licenseKey);
        // The body is serialized with the camelCase options, so anonymous-object property names
        // reach the server as written.
        if (body != null)
            req.Content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");
        return req;
    }

    public class CloudSetInfo
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string? SeriesName { get; set; }
        public int TicketCount { get; set; }
        public string CodeMode { get; set; } = "";
        public string ShareCode { get; set; } = "";
        public string UpdatedAt { get; set; } = "";
        /// <summary>
        /// Display example: Name "Sommer", 50 tickets, code "K7Q" gives "Sommer  (50 Lose · Code:
        /// K7Q)".
        /// </summary>
        public string Display => $"{Name}  ({TicketCount} Lose · Code: {ShareCode})";
    }

    public async Task<List<CloudSetInfo>> ListSetsAsync()
    {
        var resp = await _http.SendAsync(Build(HttpMethod.Get, "/api/cloud/sets"));
        // A non-success status throws HttpRequestException before the body is read; an "ok" of
        // false throws with the server's "error" text.
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
        if (!doc.RootElement.GetProperty("ok").GetBoolean())
            throw new Exception(doc.RootElement.GetProperty("error").GetString());

        var list = new List<CloudSetInfo>();
        // "id", "name", "ticketCount", "codeMode" and "updatedAt" are required, and a missing one
        // throws KeyNotFoundException. "seriesName" and "shareCode" are optional and fall back to
        // null and "" respectively.
        foreach (var s in doc.RootElement.GetProperty("sets").EnumerateArray())
        {
            list.Add(new CloudSetInfo
            {
                Id = s.GetProperty("id").GetString() ?? "",
                Name = s.GetProperty("name").GetString() ?? "",
                SeriesName = s.TryGetProperty("seriesName", out var sn) ? sn.GetString() : null,
                TicketCount = s.GetProperty("ticketCount").GetInt32(),
                CodeMode = s.GetProperty("codeMode").GetString() ?? "",
                ShareCode = s.TryGetProperty("shareCode", out var share) ? (share.GetString() ?? "") : "",
                UpdatedAt = s.GetProperty("updatedAt").GetString() ?? ""
            });
        }
        return list;
    }

    /// <summary>Holt den vollen Satz (payload) – per interner Id.</summary>
    public async Task<LotSet?> GetSetAsync(string id)
    {
        // Returns null both when the set is missing and when the request fails, because
        // FetchSetWithShare turns non-success replies into a null set.
        return await FetchSetFromUrl("/api/cloud/sets/" + id);
    }

    /// <summary>Holt einen Satz per Freigabecode.</summary>
    public async Task<(LotSet? set, string shareCode)> GetSetByShareCodeAsync(string code)
    {
        // The code is trimmed, upper-cased and URL-escaped, so " k7q " requests ".../share/K7Q".
        return await FetchSetWithShare("/api/cloud/share/" + Uri.EscapeDataString(code.Trim().ToUpperInvariant()));
    }

    private async Task<LotSet?> FetchSetFromUrl(string url)
    {
        var (set, _) = await FetchSetWithShare(url);
        return set;
    }

    /// <summary>
    /// Failures come back as a value here, not as exceptions: a non-success status or "ok" false
    /// gives (null, ""). An empty payload still returns any share code the server sent.
    /// </summary>
    private async Task<(LotSet? set, string shareCode)> FetchSetWithShare(string url)
    {
        var resp = await _http.SendAsync(Build(HttpMethod.Get, url));
        if (!resp.IsSuccessStatusCode) return (null, "");
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
        if (!doc.RootElement.GetProperty("ok").GetBoolean()) return (null, "");
        var s = doc.RootElement.GetProperty("set");
        // The set travels as a JSON string inside the envelope, so it is parsed a second time
        // here.
        var payload = s.GetProperty("payload").GetString();
        var share = s.TryGetProperty("shareCode", out var sc) ? (sc.GetString() ?? "") : "";
        if (string.IsNullOrEmpty(payload)) return (null, share);
        // Case-insensitive matching lets this read payloads written with the default PascalCase
        // names in UpsertSetAsync.
        return (JsonSerializer.Deserialize<LotSet>(payload, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }), share);
    }

    public class UpsertResult
    {
        public string Id { get; set; } = "";
        public string ShareCode { get; set; } = "";
    }

    /// <summary>Satz hochladen. Liefert serverseitige Id + Freigabecode zurück.</summary>
    public async Task<UpsertResult> UpsertSetAsync(LotSet set)
    {
        // The payload uses default options, so it keeps the model's own property names. The outer
        // body is camelCased by Build.
        var payload = JsonSerializer.Serialize(set);
        // The series name comes from the first ticket, or null for a set with no tickets. The code
        // mode is sent as its enum name.
        var body = new
        {
            id = set.Id,
            name = set.Name,
            seriesName = set.Tickets.FirstOrDefault()?.SeriesName,
            ticketCount = set.Tickets.Count,
            codeMode = set.CodeMode.ToString(),
            payload
        };
        var resp = await _http.SendAsync(Build(HttpMethod.Put, "/api/cloud/sets", body));
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
        if (!doc.RootElement.GetProperty("ok").GetBoolean())
            throw new Exception(doc.RootElement.GetProperty("error").GetString());
        // If the server sends a null "id", the local set's id is used. A missing "id" property
        // throws instead.
        return new UpsertResult
        {
            Id = doc.RootElement.GetProperty("id").GetString() ?? set.Id,
            ShareCode = doc.RootElement.TryGetProperty("shareCode", out var sc) ? (sc.GetString() ?? "") : ""
        };
    }

    public async Task DeleteSetAsync(string id)
    {
        var resp = await _http.SendAsync(Build(HttpMethod.Delete, "/api/cloud/sets/" + id));
        // A non-success status throws, so a delete that returns normally was accepted by the
        // server.
        resp.EnsureSuccessStatusCode();
    }
}
