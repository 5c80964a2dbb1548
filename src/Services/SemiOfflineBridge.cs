/*
 * Lets a locally run bingo game host players who join through a web server. CreateLobbyAsync
 * registers the lobby and stores the code, host token and join URL that every later request uses.
 * It then starts a 2-second poll and a 30-second heartbeat on dispatcher timers. Each poll raises
 * OnPlayersChanged with the full player list and OnRemoteBingo once for each newly seen winner.
 * The other host calls send their request and ignore any failure, and Dispose closes the lobby
 * before it releases the HTTP client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Threading;
using BingoApp.Models;

namespace BingoApp.Services;

// Halboffline-Bridge: das Spiel läuft lokal, Spieler verbinden sich über den Server.
// Holt Spielerliste und Gewinner vom Server.
public sealed class SemiOfflineBridge : IDisposable
{
    /// <summary>
    /// The 15-second timeout covers every request this class makes, including polls and heartbeats,
    /// so a stalled server delays a call by at most that long.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private string _serverUrl = "https://bingo.example";
    private string _code = "";
    private string _hostToken = "";
    private string _joinUrl = "";
    private DispatcherTimer? _pollTimer;
    private DispatcherTimer? _heartbeatTimer;
    private bool _disposed;
    /// <summary>
    /// Holds winner keys of the form round:name:ticketIndex, so each remote bingo is reported once
    /// across all polls.
    /// </summary>
    private readonly HashSet<string> _seenWinIds = new();
    /// <summary>
    /// Stays false until one poll has parsed completely, and that poll takes a baseline of the
    /// winners already present.
    /// </summary>
    private bool _firstPollDone;

    public string LobbyCode => _code;
    public string JoinUrl => _joinUrl;

    public record PlayerInfo(string PlayerId, string Name, bool IsSpectator);

    public event Action<List<PlayerInfo>>? OnPlayersChanged; // Spielerliste-Update
    /// <summary>
    /// The grid argument is null when the winner entry has no ticket array or the ticket could not
    /// be parsed.
    /// </summary>
    public event Action<string, int[][]?>? OnRemoteBingo; // Name + Ticket

    /// <summary>
    /// Throws when no license key is set, when the server returns a non-success status, or when the
    /// response has ok set to false. Until this succeeds _code stays empty, so the other public
    /// methods return without sending anything.
    /// </summary>
    public async Task CreateLobbyAsync(bool isPublic = false)
    {
        var app = AppState.Current;
        var apiKey = app.Settings.LicenseKey;
        if (string.IsNullOrWhiteSpace(apiKey))
            throw new InvalidOperationException(app.T("Online.NoLicense"));

        // Only isPublic and the theme vary, and the theme falls back to "navy_gold" when the
        // settings have none; the other lobby options are fixed.
        var body = new
        {
            apiKey,
            maxTickets = 2,
            maxPlayers = 50,
            chatEnabled = true,
            scannerEnabled = true,
            isPublic,
            rejoinEnabled = true,
            preferredLanguage = "player",
            countdownEnabled = true,
            theme = app.Settings.ThemeId ?? "navy_gold",
            gameMode = "semi_offline",
        };

        var req = new HttpRequestMessage(HttpMethod.Post, $"{_serverUrl}/api/lobby");
        req.Content = new StringContent(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json");
        req.Headers.Add("X-Host-Key", "YOUR_HOST_KEY");
        var res = await _http.SendAsync(req);
        var responseJson = await res.Content.ReadAsStringAsync();
        // The message carries the numeric status and the raw body, for example "Server 403:
        // {...}".
        if (!res.IsSuccessStatusCode)
            throw new Exception($"Server {(int)res.StatusCode}: {responseJson}");
        using var doc = JsonDocument.Parse(responseJson);
        // GetProperty throws when "ok" is absent, or when "error" is absent after ok is false.
        if (!doc.RootElement.GetProperty("ok").GetBoolean())
            throw new Exception(doc.RootElement.GetProperty("error").GetString());
        // All three fields are required, and the host token is sent with every later host request.
        _code = doc.RootElement.GetProperty("code").GetString()!;
        _hostToken = doc.RootElement.GetProperty("hostToken").GetString()!;
        _joinUrl = doc.RootElement.GetProperty("joinUrl").GetString()!;
        // The timers start only after the code and token are stored, because every poll and
        // heartbeat builds its URL and headers from them.
        StartPolling();
        StartHeartbeat();
    }

    // Spielstart an den Server melden.
    public async Task StartGameAsync()
    {
        // Nothing is sent after disposal or before a lobby exists. Network errors are dropped, so
        // the caller cannot tell whether the server saw the start.
        if (_disposed || string.IsNullOrEmpty(_code)) return;
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Post, $"{_serverUrl}/api/lobby/{_code}/start");
            req.Headers.Add("X-Host-Key", "YOUR_HOST_KEY");
            req.Headers.Add("X-Host-Token", _hostToken);
            await _http.SendAsync(req);
        }
        catch (Exception) { }
    }

    // Gezogene Zahlen dem Server melden.
    public async Task SyncDrawnAsync(List<int> drawn, GameRound round)
    {
        if (_disposed || string.IsNullOrEmpty(_code)) return;
        try
        {
            // The round enum goes over the wire as its integer value next to the full list of
            // drawn numbers.
            var body = new { drawn, round = (int)round };
            var req = new HttpRequestMessage(HttpMethod.Post, $"{_serverUrl}/api/lobby/{_code}/sync-drawn");
            req.Content = new StringContent(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json");
            req.Headers.Add("X-Host-Key", "YOUR_HOST_KEY");
            req.Headers.Add("X-Host-Token", _hostToken);
            await _http.SendAsync(req);
        }
        catch (Exception) { }
    }

    private void StartPolling()
    {
        // Stopping the old timer keeps a second CreateLobbyAsync call from leaving two pollers
        // running.
        _pollTimer?.Stop();
        _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _pollTimer.Tick += async (_, _) => await PollOnceAsync();
        _pollTimer.Start();
        // The first poll runs at once instead of after the first 2-second interval.
        _ = PollOnceAsync();
    }

    private void StartHeartbeat()
    {
        _heartbeatTimer?.Stop();
        _heartbeatTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _heartbeatTimer.Tick += async (_, _) => await HeartbeatAsync();
        _heartbeatTimer.Start();
    }

    /// <summary>
    /// Sends a POST with the host headers every 30 seconds for as long as the object is not
    /// disposed.
    /// </summary>
    private async Task HeartbeatAsync()
    {
        if (_disposed) return;
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Post, $"{_serverUrl}/api/lobby/{_code}/heartbeat");
            req.Headers.Add("X-Host-Key", "YOUR_HOST_KEY");
            req.Headers.Add("X-Host-Token", _hostToken);
            await _http.SendAsync(req);
        }
        catch { }
    }

    /// <summary>
    /// Reads the player list and the winners map from one GET. Any exception, including a missing
    /// field of the wrong type, ends the poll quietly.
    /// </summary>
    private async Task PollOnceAsync()
    {
        if (_disposed) return;
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Get, $"{_serverUrl}/api/lobby/{_code}/players");
            req.Headers.Add("X-Host-Key", "YOUR_HOST_KEY");
            req.Headers.Add("X-Host-Token", _hostToken);
            var res = await _http.SendAsync(req);
            // An error status returns before _firstPollDone is set, so the winner baseline waits
            // for the first successful response.
            if (!res.IsSuccessStatusCode) return;
            var txt = await res.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(txt);
            var root = doc.RootElement;
            if (root.TryGetProperty("players", out var pl) && pl.ValueKind == JsonValueKind.Array)
            {
                var list = new List<PlayerInfo>();
                foreach (var p in pl.EnumerateArray())
                {
                    // Missing fields default to an empty string or to not spectating, so every
                    // array entry still yields a PlayerInfo.
                    var pid = p.TryGetProperty("playerId", out var pi) ? pi.GetString() ?? "" : "";
                    var nm = p.TryGetProperty("name", out var nn) ? nn.GetString() ?? "" : "";
                    var spec = p.TryGetProperty("isSpectator", out var sp) && sp.GetBoolean();
                    list.Add(new PlayerInfo(pid, nm, spec));
                }
                // Fires on every successful poll with a newly built list, even when nothing has
                // changed.
                OnPlayersChanged?.Invoke(list);
            }
            // Winners arrive as an object keyed by round name, each key holding an array of winner
            // entries.
            if (root.TryGetProperty("winners", out var wins) && wins.ValueKind == JsonValueKind.Object)
            {
                foreach (var round in wins.EnumerateObject())
                {
                    if (round.Value.ValueKind != JsonValueKind.Array) continue;
                    foreach (var w in round.Value.EnumerateArray())
                    {
                        var nm = w.TryGetProperty("name", out var nn) ? nn.GetString() ?? "" : "";
                        var tIdx = w.TryGetProperty("ticketIndex", out var ti) ? ti.GetInt32() : 0;
                        // Round "2", name "P1" and ticket index 1 give the key "2:P1:1". A missing
                        // ticketIndex counts as 0.
                        var id = round.Name + ":" + nm + ":" + tIdx;
                        // Beim allerersten Poll: alle vorhandenen Gewinner als gesehen markieren,
                        // damit nicht die komplette Historie auf einmal gestreamt wird.
                        if (!_firstPollDone)
                        {
                            _seenWinIds.Add(id);
                            continue;
                        }
                        // Only keys not seen before produce an event, so a winner reported on
                        // every poll is raised once.
                        if (!_seenWinIds.Contains(id))
                        {
                            int[][]? grid = null;
                            if (w.TryGetProperty("ticket", out var tk) && tk.ValueKind == JsonValueKind.Array)
                            {
                                try
                                {
                                    // Holds at most three rows. A ticket with fewer rows leaves
                                    // the remaining entries null, and a non-integer cell discards
                                    // the whole grid.
                                    grid = new int[3][];
                                    int rIdx = 0;
                                    foreach (var row in tk.EnumerateArray())
                                    {
                                        var cells = new List<int>();
                                        foreach (var c in row.EnumerateArray()) cells.Add(c.GetInt32());
                                        grid[rIdx++] = cells.ToArray();
                                        // Rows past the third are ignored, which keeps the index
                                        // inside the three-element array.
                                        if (rIdx >= 3) break;
                                    }
                                }
                                catch { grid = null; }
                            }
                            // The key is recorded even when the grid is null, so a malformed
                            // ticket is not reported again on the next poll.
                            _seenWinIds.Add(id);
                            OnRemoteBingo?.Invoke(nm, grid);
                        }
                    }
                }
            }
            // This is reached only when the whole response parsed, so a failed first poll takes
            // the baseline again on the next one.
            _firstPollDone = true;
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Returns the raw image bytes, or null when there is no lobby or the request fails. No host
    /// headers are sent.
    /// </summary>
    public async Task<byte[]?> FetchQrAsync()
    {
        if (string.IsNullOrEmpty(_code)) return null;
        try { return await _http.GetByteArrayAsync($"{_serverUrl}/api/lobby/{_code}/qr"); }
        catch { return null; }
    }

    /// <summary>
    /// The flag travels as {"paused": true|false}, and failures are ignored.
    /// </summary>
    public async Task PauseAsync(bool paused)
    {
        if (_disposed || string.IsNullOrEmpty(_code)) return;
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Post, $"{_serverUrl}/api/lobby/{_code}/pause");
            req.Content = new StringContent(JsonSerializer.Serialize(new { paused }), System.Text.Encoding.UTF8, "application/json");
            req.Headers.Add("X-Host-Key", "YOUR_HOST_KEY");
            req.Headers.Add("X-Host-Token", _hostToken);
            await _http.SendAsync(req);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Sends the title and text as a JSON object to the lobby's announce endpoint.
    /// </summary>
    public async Task AnnounceAsync(string title, string text)
    {
        if (_disposed || string.IsNullOrEmpty(_code)) return;
        var body = new { title, text };
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Post, $"{_serverUrl}/api/lobby/{_code}/announce");
            req.Content = new StringContent(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json");
            req.Headers.Add("X-Host-Key", "YOUR_HOST_KEY");
            req.Headers.Add("X-Host-Token", _hostToken);
            await _http.SendAsync(req);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Also called from Dispose, which relies on it running before _disposed is set.
    /// </summary>
    public async Task CloseLobbyAsync()
    {
        if (_disposed || string.IsNullOrEmpty(_code)) return;
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Post, $"{_serverUrl}/api/lobby/{_code}/close");
            req.Headers.Add("X-Host-Key", "YOUR_HOST_KEY");
            req.Headers.Add("X-Host-Token", _hostToken);
            await _http.SendAsync(req);
        }
        catch { }
    }

    /// <summary>
    /// A second call returns at once. Otherwise both timers stop before the close request starts,
    /// so no further poll or heartbeat is queued.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _pollTimer?.Stop();
        _heartbeatTimer?.Stop();
        // The close request starts before _disposed is set, because CloseLobbyAsync returns
        // without sending once that flag is true.
        var closing = CloseLobbyAsync();
        _disposed = true;
        // The client is disposed only after the close request has finished or failed, so that
        // request is not cut off.
        _ = closing.ContinueWith(_ => _http.Dispose());
    }
}
