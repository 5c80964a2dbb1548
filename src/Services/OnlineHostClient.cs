/*
 * Connects a lobby host to a server over two channels: a WebSocket that sends hello, ping and chat
 * frames and receives broadcasts, and HTTP POST requests for commands such as drawing or pausing.
 * ConnectInternalAsync opens the socket, sends the hello and starts a receive loop and a ping loop
 * that share one cancellation token; any failure goes to ScheduleReconnect, which retries with a
 * growing delay until a retry limit is reached. The receive loop joins frames into whole text
 * messages, and ProcessMessage sends each one by its "type" to a handler that parses it into the
 * nested model classes and raises an event. Draw and next-round commands also raise events from
 * their HTTP response bodies. Dispose sets a flag that stops all further reconnects before it
 * tears the connection down.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace BingoApp.Services;

/// <summary>
/// Host-Client für Online-Lobbies. Verbindet sich per WebSocket zum Server,
/// sendet HTTP-Befehle (Draw, Pause, etc.) und bearbeitet eingehende Broadcasts.
/// </summary>
public class OnlineHostClient : IDisposable
{
    /// <summary>
    /// Replaced with a new instance on every connect attempt; the loops read this field each time
    /// they check State instead of holding a copy.
    /// </summary>
    private ClientWebSocket? _ws;
    /// <summary>
    /// Shared by the receive and ping loops of one connection; cancelled and replaced on each
    /// reconnect, so the loops of the old socket stop.
    /// </summary>
    private CancellationTokenSource? _cts;
    private readonly string _wsUrl;
    private readonly string _httpBase;
    private readonly string _lobbyCode;
    private readonly string _hostToken;
    private readonly HttpClient _http;
    private Task? _receiveLoop;
    private Task? _pingLoop;
    private bool _disposed;
    /// <summary>
    /// Counts failed attempts in a row; it is reset to zero after a successful connect, so the
    /// limit applies to consecutive failures, not to the client's lifetime.
    /// </summary>
    private int _retryCount;
    /// <summary>
    /// With 5, retries wait 500, 1000, 1500, 2000 and 2500 ms; the sixth consecutive failure gives
    /// up and reports Disconnected.
    /// </summary>
    private const int MaxWsRetries = 5;

    /// <summary>
    /// Letzte Verbindungs-Fehlermeldung, um im UI Diagnosetexte anzuzeigen.
    /// </summary>
    public string? LastConnectError { get; private set; }

    public OnlineHostClient(string baseUrl, string lobbyCode, string hostToken)
    {
        // An https base becomes wss and an http base becomes ws; the trailing slash is trimmed so
        // the socket path is base plus "/ws" without a double slash.
        var wsBaseUrl = baseUrl.Replace("https://", "wss://").Replace("http://", "ws://");
        _wsUrl = wsBaseUrl.TrimEnd('/') + "/ws";
        _httpBase = baseUrl.TrimEnd('/');
        _lobbyCode = lobbyCode;
        _hostToken = hostToken;
        // The 10 second timeout applies to each command request; a timeout throws inside
        // HttpPostWithBodyAsync and is turned into a false result there.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        // These headers go with every command request; the host token is also sent in the
        // WebSocket hello.
        _http.DefaultRequestHeaders.Add("X-Host-Key", "YOUR_HOST_KEY");
        _http.DefaultRequestHeaders.Add("X-Host-Token", _hostToken);
    }

    #region Events
    /// <summary>
    /// Events raised from the receive loop run on a thread-pool thread, because that loop is
    /// started with Task.Run.
    /// </summary>
    public event Action<LobbyState>? OnStateReceived;
    /// <summary>
    /// Arguments are the drawn number, the drawn array and the round; the round comes last.
    /// </summary>
    public event Action<int, int[], int>? OnNumberDrawn;
    public event Action<int, bool>? OnRoundChanged;
    public event Action<bool>? OnPauseChanged;
    public event Action<PlayerInfo, List<PlayerInfo>>? OnPlayerJoined;
    public event Action<string, List<PlayerInfo>>? OnPlayerLeft;
    /// <summary>
    /// Arguments are round, player name, ticket index and the ticket grid, which is null when the
    /// message has none or it cannot be parsed.
    /// </summary>
    public event Action<int, string, int, int[][]?>? OnBingoAnnounced;
    public event Action<string, string>? OnFakeBingo;
    public event Action<string, string, string>? OnChat;
    public event Action<ConnectionStatus>? OnConnectionStatus;
    public event Action<string, string>? OnError;
    #endregion

    #region Connection
    /// <summary>
    /// Returns after the first attempt even when it fails; failure shows only through
    /// LastConnectError and status events, never as an exception.
    /// </summary>
    public async Task ConnectAsync()
    {
        OnConnectionStatus?.Invoke(ConnectionStatus.Connecting);
        await ConnectInternalAsync();
    }

    private async Task ConnectInternalAsync()
    {
        // Tears down the previous connection so that its loops, bound to the old token, end before
        // new ones start.
        _ws?.Dispose();
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        _ws = new ClientWebSocket();
        // Protocol-level keep-alive every 20 s; this is separate from the application ping that
        // PingLoopAsync sends every 25 s.
        _ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        try
        {
            await _ws.ConnectAsync(new Uri(_wsUrl), _cts.Token);
            // Send Hello
            await SendJsonAsync(new { type = "hello", role = "host", lobbyCode = _lobbyCode, hostToken = _hostToken });
            // SendJsonAsync swallows its own errors, so reaching this line means the socket
            // connected, not that the hello was delivered.
            _retryCount = 0;
            LastConnectError = null;
            OnConnectionStatus?.Invoke(ConnectionStatus.Connected);
            // Each loop captures this connection's token; Task.Run lets ConnectInternalAsync
            // return without waiting for them.
            _receiveLoop = Task.Run(() => ReceiveLoopAsync(_cts.Token));
            _pingLoop = Task.Run(() => PingLoopAsync(_cts.Token));
        }
        catch (Exception ex)
        {
            // Stored as exception type name plus message, e.g. "WebSocketException: ...", for
            // diagnostic text in the UI.
            LastConnectError = ex.GetType().Name + ": " + ex.Message;
            ScheduleReconnect();
        }
    }

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        // Messages longer than 8 KB arrive over several ReceiveAsync calls and are joined in sb.
        var buffer = new byte[8192];
        var sb = new StringBuilder();
        // One decoder for the whole stream keeps a multi-byte character that is split between two
        // chunks whole.
        var decoder = Encoding.UTF8.GetDecoder();
        // Sized for the worst case so GetChars cannot overflow: 8192 bytes give a GetMaxCharCount
        // of 8193 chars.
        var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
        try
        {
            while (!ct.IsCancellationRequested && _ws?.State == WebSocketState.Open)
            {
                // The builder is cleared per message, but the decoder is kept across messages.
                sb.Clear();
                WebSocketReceiveResult result;
                do
                {
                    result = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // Server hat die Verbindung geschlossen: mit Backoff neu verbinden.
                        OnConnectionStatus?.Invoke(ConnectionStatus.Disconnected);
                        ScheduleReconnect();
                        return;
                    }
                    // Passing EndOfMessage as the flush flag makes the decoder emit any bytes it
                    // still holds once a message ends.
                    sb.Append(chars, 0, decoder.GetChars(buffer, 0, result.Count, chars, 0, result.EndOfMessage));
                } while (!result.EndOfMessage);
                // Messages are processed inline, so a slow event subscriber delays reading the
                // next message.
                ProcessMessage(sb.ToString());
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            // Cancellation from Dispose or a reconnect ends the loop quietly in the catch above;
            // any other error, such as an aborted socket, starts a reconnect unless the client is
            // disposed.
            if (!_disposed) ScheduleReconnect();
        }
    }

    private async Task PingLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested && _ws?.State == WebSocketState.Open)
            {
                // Cancelling the token makes the delay throw, which the empty catch below turns
                // into a quiet exit.
                await Task.Delay(25000, ct); // Keep-alive ping every 25s
                if (_ws?.State == WebSocketState.Open)
                    await SendJsonAsync(new { type = "ping" });
            }
        }
        catch { }
    }

    /// <summary>
    /// Each call counts one failure; a successful connect resets the count. Example: the third
    /// failure in a row waits min(5000, 1500) = 1500 ms before trying again.
    /// </summary>
    private void ScheduleReconnect()
    {
        if (_disposed) return;
        _retryCount++;
        if (_retryCount > MaxWsRetries)
        {
            OnConnectionStatus?.Invoke(ConnectionStatus.Disconnected);
            return;
        }
        OnConnectionStatus?.Invoke(ConnectionStatus.Reconnecting);
        var delayMs = Math.Min(5000, 500 * _retryCount);
        // Runs without being awaited so the caller is not blocked; if the new attempt fails,
        // ConnectInternalAsync calls back here, which forms the retry chain.
        _ = Task.Run(async () =>
        {
            await Task.Delay(delayMs);
            // Checking _disposed again after the delay stops a reconnect on a client that was
            // disposed while it waited.
            if (!_disposed) await ConnectInternalAsync();
        });
    }

    /// <summary>Aktueller WebSocket-State als Text (Debug/Diagnose).</summary>
    public string WsStateName => _ws?.State.ToString() ?? "null";
    #endregion

    #region HTTP Commands
    /// <summary>
    /// Returns true once the server replies ok, even if the body then fails to parse; OnNumberDrawn
    /// is raised only when parsing succeeds.
    /// </summary>
    public async Task<bool> DrawNextAsync()
    {
        var (ok, result) = await HttpPostWithBodyAsync("/draw");
        // Disposes the document on every path, including the empty document returned on failure.
        using var _ = result;
        if (!ok) return false;
        try
        {
            var root = result.RootElement;
            var number = root.GetProperty("number").GetInt32();
            // A missing round falls back to 1, but number and drawn are required; if either is
            // missing the exception is swallowed and no event is raised.
            var round = root.TryGetProperty("round", out var r) ? r.GetInt32() : 1;
            var drawnEl = root.GetProperty("drawn");
            var drawn = new int[drawnEl.GetArrayLength()];
            int i = 0;
            foreach (var el in drawnEl.EnumerateArray()) drawn[i++] = el.GetInt32();
            OnNumberDrawn?.Invoke(number, drawn, round);
        }
        catch (Exception) { }
        return true;
    }

    public async Task<bool> NextRoundAsync()
    {
        var (ok, result) = await HttpPostWithBodyAsync("/next-round");
        using var _ = result;
        if (!ok) return false;
        try
        {
            var root = result.RootElement;
            var round = root.GetProperty("round").GetInt32();
            // finished counts as false when the property is absent.
            var finished = root.TryGetProperty("finished", out var f) && f.GetBoolean();
            OnRoundChanged?.Invoke(round, finished);
        }
        catch (Exception) { }
        return true;
    }

    /// <summary>
    /// Only the ok flag is used; any pause event comes from the socket's pause_changed message.
    /// </summary>
    public async Task<bool> TogglePauseAsync(bool paused)
    {
        return await HttpPostAsync("/pause", new { paused });
    }

    public async Task<bool> KickPlayerAsync(string playerId)
    {
        return await HttpPostAsync("/kick", new { playerId });
    }

    public Task<bool> CloseLobbyAsync() => HttpPostAsync("/close");

    /// <summary>
    /// Chat goes over the WebSocket, not HTTP, so it is silently dropped when the socket is not
    /// open.
    /// </summary>
    public Task SendChatAsync(string message)
    {
        return SendJsonAsync(new { type = "chat", message });
    }
    #endregion

    #region Internal
    /// <summary>
    /// Never throws and always returns a document that the caller must dispose. ok is true only for
    /// a success status with a JSON body whose "ok" is true: 200 with {"ok":false} gives false with
    /// that body, and a non-success status gives false with an empty object.
    /// </summary>
    private async Task<(bool ok, JsonDocument result)> HttpPostWithBodyAsync(string path, object? payload = null)
    {
        try
        {
            // Example: lobby code "ABCD" with path "/draw" posts to the base URL plus
            // /api/lobby/ABCD/draw.
            var url = $"{_httpBase}/api/lobby/{_lobbyCode}{path}";
            // With no payload the body is "{}"; anonymous payloads use default serializer options,
            // so names such as paused and playerId stay as written.
            var json = payload != null ? JsonSerializer.Serialize(payload) : "{}";
            using var res = await _http.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json"));
            var body = await res.Content.ReadAsStringAsync();
            if (!res.IsSuccessStatusCode)
                return (false, JsonDocument.Parse("{}"));
            var doc = JsonDocument.Parse(body);
            var ok = doc.RootElement.TryGetProperty("ok", out var o) && o.GetBoolean();
            return (ok, doc);
        }
        catch (Exception)
        {
            return (false, JsonDocument.Parse("{}"));
        }
    }

    private async Task<bool> HttpPostAsync(string path, object? payload = null)
    {
        var (ok, result) = await HttpPostWithBodyAsync(path, payload);
        result.Dispose();
        return ok;
    }

    /// <summary>
    /// A closed socket or a send error is swallowed; callers get no sign that nothing was sent.
    /// </summary>
    private async Task SendJsonAsync(object obj)
    {
        if (_ws?.State != WebSocketState.Open) return;
        try
        {
            var json = JsonSerializer.Serialize(obj);
            var bytes = Encoding.UTF8.GetBytes(json);
            // Each object is sent as a single text frame with endOfMessage set.
            await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, _cts?.Token ?? CancellationToken.None);
        }
        catch { }
    }

    /// <summary>
    /// Unknown types and malformed JSON are ignored; exceptions from handlers, including event
    /// subscribers, are swallowed so the receive loop keeps running.
    /// </summary>
    private void ProcessMessage(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var type = root.GetProperty("type").GetString();
            switch (type)
            {
                case "state": HandleState(root); break;
                case "number_drawn": HandleNumberDrawn(root); break;
                case "round_changed": HandleRoundChanged(root); break;
                case "pause_changed": HandlePauseChanged(root); break;
                case "player_joined": HandlePlayerJoined(root); break;
                case "player_left": HandlePlayerLeft(root); break;
                case "bingo_announced": HandleBingoAnnounced(root); break;
                case "fake_bingo": HandleFakeBingo(root); break;
                case "chat": HandleChat(root); break;
                case "error": HandleError(root); break;
                // Replies to the ping loop need no action.
                case "pong": break;
            }
        }
        catch { }
    }

    /// <summary>
    /// lobby, lobby.state and lobby.config are required; if any is missing, the whole snapshot is
    /// dropped without an event.
    /// </summary>
    private void HandleState(JsonElement root)
    {
        var lobby = root.GetProperty("lobby");
        var state = lobby.GetProperty("state");
        var s = new LobbyState
        {
            Round = state.TryGetProperty("round", out var r) ? r.GetInt32() : 1,
            Paused = state.TryGetProperty("paused", out var p) && p.GetBoolean(),
            ChatEnabled = lobby.GetProperty("config").TryGetProperty("chatEnabled", out var ce) && ce.GetBoolean()
        };
        if (state.TryGetProperty("drawn", out var drawn) && drawn.ValueKind == JsonValueKind.Array)
            foreach (var d in drawn.EnumerateArray()) s.Drawn.Add(d.GetInt32());
        // Winners are keyed by round number written as property names, e.g. {"2":[...]} fills
        // Winners[2]; names that are not numbers are skipped.
        if (state.TryGetProperty("winners", out var winners) && winners.ValueKind == JsonValueKind.Object)
            foreach (var kv in winners.EnumerateObject())
                if (int.TryParse(kv.Name, out var rn))
                {
                    var list = new List<WinnerInfo>();
                    foreach (var w in kv.Value.EnumerateArray())
                        list.Add(new WinnerInfo { PlayerId = w.GetProperty("playerId").GetString() ?? "", Name = w.GetProperty("name").GetString() ?? "", TicketIndex = w.GetProperty("ticketIndex").GetInt32() });
                    s.Winners[rn] = list;
                }
        // Players and chat history are read from the message root, not from inside lobby.
        if (root.TryGetProperty("players", out var pl) && pl.ValueKind == JsonValueKind.Array)
            foreach (var pj in pl.EnumerateArray())
                s.Players.Add(new PlayerInfo {
                    PlayerId = pj.GetProperty("playerId").GetString() ?? "",
                    Name = pj.GetProperty("name").GetString() ?? "",
                    Mode = pj.TryGetProperty("mode", out var md) ? md.GetString() ?? "auto" : "auto",
                    IsSpectator = pj.TryGetProperty("isSpectator", out var sp) && sp.GetBoolean(),
                    Muted = pj.TryGetProperty("muted", out var mu) && mu.GetBoolean()
                });
        if (root.TryGetProperty("chat", out var chat) && chat.ValueKind == JsonValueKind.Array)
            foreach (var c in chat.EnumerateArray())
                s.ChatHistory.Add(new ChatMessage { SenderType = c.TryGetProperty("senderType", out var st) ? st.GetString() ?? "" : "", SenderName = c.TryGetProperty("senderName", out var sn) ? sn.GetString() ?? "" : "", Message = c.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "" });
        OnStateReceived?.Invoke(s);
    }

    /// <summary>
    /// Unlike DrawNextAsync, round is required here, and a missing drawn array gives an empty
    /// array.
    /// </summary>
    private void HandleNumberDrawn(JsonElement root)
    {
        var number = root.GetProperty("number").GetInt32();
        var round = root.GetProperty("round").GetInt32();
        var drawn = new List<int>();
        if (root.TryGetProperty("drawn", out var drawnEl))
            foreach (var d in drawnEl.EnumerateArray()) drawn.Add(d.GetInt32());
        OnNumberDrawn?.Invoke(number, drawn.ToArray(), round);
    }

    private void HandleRoundChanged(JsonElement root)
    {
        var round = root.GetProperty("round").GetInt32();
        var finished = root.TryGetProperty("finished", out var f) && f.GetBoolean();
        OnRoundChanged?.Invoke(round, finished);
    }

    private void HandlePauseChanged(JsonElement root)
    {
        var paused = root.GetProperty("paused").GetBoolean();
        OnPauseChanged?.Invoke(paused);
    }

    private void HandlePlayerJoined(JsonElement root)
    {
        var playerEl = root.GetProperty("player");
        var p = new PlayerInfo
        {
            PlayerId = playerEl.GetProperty("playerId").GetString() ?? "",
            Name = playerEl.GetProperty("name").GetString() ?? "",
            Mode = playerEl.TryGetProperty("mode", out var m) ? m.GetString() ?? "auto" : "auto",
            IsSpectator = playerEl.TryGetProperty("isSpectator", out var s) && s.GetBoolean()
        };
        // The second argument is the full player list from the same message.
        var players = ParsePlayersArray(root, "players");
        OnPlayerJoined?.Invoke(p, players);
    }

    private void HandlePlayerLeft(JsonElement root)
    {
        var playerId = root.GetProperty("playerId").GetString() ?? "";
        var players = ParsePlayersArray(root, "players");
        OnPlayerLeft?.Invoke(playerId, players);
    }

    /// <summary>
    /// Returns an empty list when the property is absent or not an array; a player without playerId
    /// or name throws and drops the whole message.
    /// </summary>
    private List<PlayerInfo> ParsePlayersArray(JsonElement root, string propName)
    {
        var list = new List<PlayerInfo>();
        if (root.TryGetProperty(propName, out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var p in arr.EnumerateArray())
                list.Add(new PlayerInfo
                {
                    PlayerId = p.GetProperty("playerId").GetString() ?? "",
                    Name = p.GetProperty("name").GetString() ?? "",
                    Mode = p.TryGetProperty("mode", out var m) ? m.GetString() ?? "auto" : "auto",
                    IsSpectator = p.TryGetProperty("isSpectator", out var s) && s.GetBoolean(),
                    Muted = p.TryGetProperty("muted", out var mu) && mu.GetBoolean()
                });
        return list;
    }

    private void HandleBingoAnnounced(JsonElement root)
    {
        var player = root.GetProperty("player");
        int[][]? ticket = null;
        // The ticket is optional; a malformed grid becomes null and the announcement is still
        // raised.
        if (root.TryGetProperty("ticket", out var ticketEl) && ticketEl.ValueKind == JsonValueKind.Array)
        {
            try
            {
                var list = new List<int[]>();
                foreach (var row in ticketEl.EnumerateArray())
                {
                    var cols = new List<int>();
                    foreach (var c in row.EnumerateArray())
                        cols.Add(c.GetInt32());
                    list.Add(cols.ToArray());
                }
                ticket = list.ToArray();
            }
            catch { ticket = null; }
        }
        // round, ticketIndex and player.name are required; if one is missing, no event is raised.
        OnBingoAnnounced?.Invoke(root.GetProperty("round").GetInt32(), player.GetProperty("name").GetString() ?? "", root.GetProperty("ticketIndex").GetInt32(), ticket);
    }

    private void HandleFakeBingo(JsonElement root)
    {
        var player = root.GetProperty("player");
        var name = player.GetProperty("name").GetString() ?? "";
        var reason = root.TryGetProperty("reason", out var r) ? r.GetString() ?? "" : "";
        OnFakeBingo?.Invoke(name, reason);
    }

    private void HandleChat(JsonElement root)
    {
        OnChat?.Invoke(
            root.GetProperty("senderType").GetString() ?? "",
            root.GetProperty("senderName").GetString() ?? "",
            root.GetProperty("message").GetString() ?? "");
    }

    private void HandleError(JsonElement root)
    {
        // Copying the delegate before the null check means parsing is skipped when nobody
        // subscribes.
        var handler = OnError;
        if (handler == null) return;
        var code = root.TryGetProperty("code", out var c) ? c.GetString() ?? "" : "";
        var message = root.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "";
        handler.Invoke(code, message);
    }
    #endregion

    /// <summary>
    /// The flag is set first so that any reconnect that is pending or scheduled by a loop's catch
    /// is skipped; cancelling then stops both loops before the socket is closed and disposed.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _cts?.Cancel();
        try
        {
            // The close handshake blocks for at most one second; after a timeout, disposal goes
            // on.
            if (_ws?.State == WebSocketState.Open)
                _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).Wait(1000);
        }
        catch { }
        _ws?.Dispose();
        _cts?.Dispose();
        _http.Dispose();
    }

    /// <summary>
    /// Connecting is raised once per ConnectAsync, Reconnecting before each retry, and Disconnected
    /// on a server close or after the retries run out.
    /// </summary>
    public enum ConnectionStatus { Connecting, Connected, Reconnecting, Disconnected }

    public class LobbyState
    {
        public List<int> Drawn { get; set; } = new();
        public bool Paused { get; set; }
        public int Round { get; set; } = 1;
        public List<PlayerInfo> Players { get; set; } = new();
        /// <summary>
        /// Key is the round number; each list holds that round's winners.
        /// </summary>
        public Dictionary<int, List<WinnerInfo>> Winners { get; set; } = new();
        public bool ChatEnabled { get; set; }
        public List<ChatMessage> ChatHistory { get; set; } = new();
    }

    public class ChatMessage
    {
        public string SenderType { get; set; } = "";
        public string SenderName { get; set; } = "";
        public string Message { get; set; } = "";
    }

    public class PlayerInfo
    {
        public string PlayerId { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>
        /// Default "auto" matches the fallback the parsers use when mode is absent.
        /// </summary>
        public string Mode { get; set; } = "auto";
        public bool IsSpectator { get; set; }
        public bool Muted { get; set; }
    }

    public class WinnerInfo
    {
        public string PlayerId { get; set; } = "";
        public string Name { get; set; } = "";
        public int TicketIndex { get; set; }
    }
}
