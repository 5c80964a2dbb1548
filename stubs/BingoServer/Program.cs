// Stand-in for the game's lobby and cloud server, NOT the real one. It answers what the app's
// OnlineHostClient, SemiOfflineBridge, OnlineBingoView and CloudSyncService call, in the JSON
// shapes they read, and keeps everything in memory. Players are browsers on the real server; here
// POST /api/lobby/{code}/join and /claim let a test act as one.
// Alone: dotnet run --project stubs/BingoServer -- --urls http://127.0.0.1:5080
// In-process: var app = await StandInServer.StartAsync(); var baseUrl = app.Urls.First();
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using QRCoder;

namespace BingoServer;

public static class StandInServer
{
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    private const string CodeChars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private const int TotalNumbers = 90;

    public static Task Main(string[] args) => Build(args).RunAsync();

    /// <summary>Starts the stand-in on 127.0.0.1 with a free port; the base URL is <c>app.Urls.First()</c>.</summary>
    public static async Task<WebApplication> StartAsync()
    {
        var app = Build(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        return app;
    }

    private static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        app.UseWebSockets();
        var lobbies = new ConcurrentDictionary<string, Lobby>();
        MapLobby(app, lobbies);
        MapSocket(app, lobbies);
        MapCloud(app);
        return app;
    }

    // ---------------------------------------------------------------- lobbies (HTTP)

    private static void MapLobby(WebApplication app, ConcurrentDictionary<string, Lobby> lobbies)
    {
        app.MapPost("/api/lobby", async (HttpRequest req) =>
        {
            var cfg = await ReadObj(req);
            // OnlineBingoView sends licenseKey, SemiOfflineBridge apiKey; X-Host-Key is not checked.
            var key = Str(cfg, "licenseKey") ?? Str(cfg, "apiKey");
            if (string.IsNullOrWhiteSpace(key)) return Fail(401, "license_required");
            cfg.Remove("licenseKey");
            cfg.Remove("apiKey");
            Lobby lobby;
            do lobby = new Lobby(NewCode(), Guid.NewGuid().ToString("N"), cfg);
            while (!lobbies.TryAdd(lobby.Code, lobby));
            lobby.JoinUrl = $"{req.Scheme}://{req.Host}/join/{lobby.Code}";
            return Results.Json(new { ok = true, code = lobby.Code, hostToken = lobby.HostToken, joinUrl = lobby.JoinUrl });
        });

        app.MapGet("/api/lobby/{code}/qr", (string code) =>
        {
            if (!lobbies.TryGetValue(code.ToUpperInvariant(), out var l)) return Fail(404, "lobby_not_found");
            using var gen = new QRCodeGenerator();
            using var data = gen.CreateQrCode(l.JoinUrl, QRCodeGenerator.ECCLevel.M);
            return Results.File(new PngByteQRCode(data).GetGraphic(10), "image/png");
        });

        // Each command runs under the lobby's lock and may hand back one message for the sockets.
        void Cmd(string method, string path, Func<Lobby, JsonObject, (IResult, object?)> run, bool host = true, bool evenFinished = false) =>
            app.MapMethods("/api/lobby/{code}/" + path, [method], async (string code, HttpRequest req) =>
            {
                if (!lobbies.TryGetValue(code.ToUpperInvariant(), out var l)) return Fail(404, "lobby_not_found");
                if (host && req.Headers["X-Host-Token"] != l.HostToken) return Fail(403, "invalid_host_token");
                var body = await ReadObj(req);
                (IResult res, object? msg) r;
                lock (l) r = !evenFinished && l.Status == "finished" ? (Fail(410, "lobby_finished"), null) : run(l, body);
                if (r.msg != null) await l.Broadcast(r.msg);
                return r.res;
            });

        Cmd("POST", "start", (l, _) =>
        {
            if (l.Status == "waiting") l.Status = "running";
            return (Ok(new { status = l.Status }), null);
        });

        Cmd("POST", "heartbeat", (l, _) =>
        {
            l.LastHeartbeat = DateTime.UtcNow;
            return (Ok(new { status = l.Status }), null);
        }, evenFinished: true);

        Cmd("POST", "pause", (l, b) =>
        {
            if (Bool(b, "paused") is not bool p) return (Fail(400, "paused_required"), null);
            l.Paused = p;
            return (Ok(new { paused = p }), new { type = "pause_changed", paused = p });
        });

        Cmd("POST", "announce", (l, b) =>
        {
            var title = Str(b, "title") ?? "";
            var text = Str(b, "text") ?? "";
            if (title == "" && text == "") return (Fail(400, "text_required"), null);
            return (Ok(new { }), new { type = "announce", title, text });
        });

        // SemiOfflineBridge: the game runs in the app, the server keeps its drawn numbers and round.
        Cmd("POST", "sync-drawn", (l, b) =>
        {
            int[]? drawn;
            try { drawn = b["drawn"]?.Deserialize<int[]>(); } catch { drawn = null; }
            var round = Int(b, "round") ?? l.Round;
            if (drawn == null || drawn.Any(n => n < 1 || n > TotalNumbers) || drawn.Distinct().Count() != drawn.Length || round < 1 || round > 3)
                return (Fail(400, "invalid_drawn"), null);
            l.Drawn = [.. drawn];
            l.Round = round;
            return (Ok(new { round, count = drawn.Length }), null);
        });

        Cmd("POST", "draw", (l, _) =>
        {
            if (l.Paused) return (Fail(409, "paused"), null);
            var left = Enumerable.Range(1, TotalNumbers).Except(l.Drawn).ToArray();
            if (left.Length == 0) return (Fail(409, "all_drawn"), null);
            var number = left[Random.Shared.Next(left.Length)];
            l.Drawn.Add(number);
            var drawn = l.Drawn.ToArray();
            return (Ok(new { number, round = l.Round, drawn }), new { type = "number_drawn", number, round = l.Round, drawn });
        });

        // Rounds: 1 = one row, 2 = two rows, 3 = full house (GameRound). The numbers stay drawn
        // across rounds, as in GameEngine; after the full house the game is finished.
        Cmd("POST", "next-round", (l, _) =>
        {
            var finished = l.Round >= 3;
            if (finished) l.Status = "finished"; else l.Round++;
            return (Ok(new { round = l.Round, finished }), new { type = "round_changed", round = l.Round, finished });
        });

        Cmd("POST", "mute", (l, b) =>
        {
            var p = l.Players.Find(x => x.Id == Str(b, "playerId"));
            if (p == null) return (Fail(404, "player_not_found"), null);
            p.Muted = Bool(b, "mutePermanent") ?? !p.Muted;
            return (Ok(new { playerId = p.Id, muted = p.Muted }), null);
        });

        // OnlineBingoView also sends muteChatPermanent; a kicked player is gone, so it changes nothing here.
        Cmd("POST", "kick", (l, b) =>
        {
            var p = l.Players.Find(x => x.Id == Str(b, "playerId"));
            if (p == null) return (Fail(404, "player_not_found"), null);
            l.Players.Remove(p);
            return (Ok(new { playerId = p.Id }), new { type = "player_left", playerId = p.Id, players = l.PlayersJson() });
        });

        Cmd("POST", "close", (l, _) =>
        {
            l.Status = "finished";
            return (Ok(new { status = l.Status }), new { type = "lobby_closed" });
        }, evenFinished: true);

        Cmd("GET", "players", (l, _) => (Ok(new
        {
            status = l.Status,
            round = l.Round,
            paused = l.Paused,
            drawn = l.Drawn.ToArray(),
            totalNumbers = TotalNumbers,
            players = l.PlayersJson(),
            winners = l.WinnersJson(),
            recentFakes = l.Fakes.ToArray()
        }), null), evenFinished: true);

        // ---- the players' side, just enough for a test to act as a browser player

        Cmd("POST", "join", (l, b) =>
        {
            var name = Str(b, "name")?.Trim();
            if (string.IsNullOrEmpty(name)) return (Fail(400, "name_required"), null);
            var running = l.Status == "running";
            if (running && Bool(l.Config, "lateJoinEnabled") == false) return (Fail(409, "late_join_disabled"), null);
            var spectator = (Bool(b, "spectator") == true && Bool(l.Config, "spectatorsAllowed") == true)
                            || (running && Str(l.Config, "lateJoinMode") == "spectator");
            if (!spectator && l.Players.Count(x => !x.IsSpectator) >= (Int(l.Config, "maxPlayers") ?? 50))
                return (Fail(409, "lobby_full"), null);
            var p = new Player { Id = Guid.NewGuid().ToString("N")[..12], Name = name, Mode = Str(b, "mode") ?? "auto", IsSpectator = spectator };
            l.Players.Add(p);
            return (Ok(new { playerId = p.Id, isSpectator = spectator }),
                    new { type = "player_joined", player = Player.Json(p), players = l.PlayersJson() });
        }, host: false);

        // A claim is right when at least as many rows as the round asks for are fully drawn.
        Cmd("POST", "claim", (l, b) =>
        {
            var p = l.Players.Find(x => x.Id == Str(b, "playerId"));
            if (p == null) return (Fail(404, "player_not_found"), null);
            if (p.IsSpectator) return (Fail(403, "spectator"), null);
            var index = Int(b, "ticketIndex") ?? 0;
            int[][]? grid;
            try { grid = b["ticket"]?.Deserialize<int[][]>(); } catch { grid = null; }
            if (grid is not { Length: 3 } || grid.Any(r => r is not { Length: 9 })) return (Fail(400, "ticket_required"), null);
            var player = new { playerId = p.Id, name = p.Name };
            var rows = grid.Count(r => r.Any(n => n != 0) && r.Where(n => n != 0).All(l.Drawn.Contains));
            if (rows < l.Round)
            {
                l.Fakes.Add(new { id = Guid.NewGuid().ToString("N"), name = p.Name });
                if (l.Fakes.Count > 20) l.Fakes.RemoveAt(0);
                return (Ok(new { valid = false, round = l.Round }), new { type = "fake_bingo", player, reason = "not_enough_rows" });
            }
            if (!l.Winners.TryGetValue(l.Round, out var list)) l.Winners[l.Round] = list = [];
            if (list.Any(w => w.PlayerId == p.Id && w.TicketIndex == index)) return (Fail(409, "already_claimed"), null);
            list.Add(new Winner(p.Id, p.Name, index, grid));
            return (Ok(new { valid = true, round = l.Round }),
                    new { type = "bingo_announced", round = l.Round, player, ticketIndex = index, ticket = grid });
        }, host: false);
    }

    // ---------------------------------------------------------------- lobbies (WebSocket)

    private static void MapSocket(WebApplication app, ConcurrentDictionary<string, Lobby> lobbies)
    {
        app.Map("/ws", async (HttpContext ctx, IHostApplicationLifetime life) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, life.ApplicationStopping);
            var conn = new Conn(ws);
            Lobby? lobby = null;
            try
            {
                while (ws.State == WebSocketState.Open && await Receive(ws, cts.Token) is string text)
                {
                    JsonObject m;
                    try { m = JsonNode.Parse(text) as JsonObject ?? []; } catch { continue; }
                    switch (Str(m, "type"))
                    {
                        case "ping":
                            await conn.Send(new { type = "pong" });
                            break;
                        case "hello":
                            if (!lobbies.TryGetValue((Str(m, "lobbyCode") ?? "").ToUpperInvariant(), out var l))
                            { await conn.Send(Error("lobby_not_found", "Unknown lobby")); break; }
                            if (Str(m, "role") != "host" || Str(m, "hostToken") != l.HostToken)
                            { await conn.Send(Error("unauthorized", "Wrong host token")); break; }
                            object state;
                            lock (l) { l.Sockets.Add(conn); state = l.StateMessage(); }
                            lobby = l;
                            await conn.Send(state);
                            break;
                        case "chat":
                            var message = Str(m, "message")?.Trim();
                            if (lobby == null) { await conn.Send(Error("not_joined", "Send hello first")); break; }
                            if (Bool(lobby.Config, "chatEnabled") != true) { await conn.Send(Error("chat_disabled", "Chat is off in this lobby")); break; }
                            if (string.IsNullOrEmpty(message)) break;
                            var line = new { type = "chat", senderType = "host", senderName = "Host", message };
                            lock (lobby) lobby.Chat.Add(line);
                            await lobby.Broadcast(line);
                            break;
                    }
                }
                if (ws.State == WebSocketState.CloseReceived)
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            }
            catch (Exception) { /* client gone or server stopping */ }
            finally
            {
                if (lobby != null) lock (lobby) lobby.Sockets.Remove(conn);
            }
        });
    }

    private static async Task<string?> Receive(WebSocket ws, CancellationToken ct)
    {
        var buf = new byte[8192];
        using var ms = new MemoryStream();
        while (true)
        {
            var r = await ws.ReceiveAsync(buf, ct);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buf, 0, r.Count);
            if (r.EndOfMessage) return Encoding.UTF8.GetString(ms.ToArray());
        }
    }

    private static object Error(string code, string message) => new { type = "error", code, message };

    // ---------------------------------------------------------------- cloud lot sets

    private static void MapCloud(WebApplication app)
    {
        // Sets are kept per licence key (X-License-Key); share codes work across licences.
        var byLicense = new Dictionary<string, Dictionary<string, CloudSet>>();
        IEnumerable<CloudSet> All() => byLicense.Values.SelectMany(d => d.Values);

        Dictionary<string, CloudSet>? Sets(HttpRequest req)
        {
            var key = req.Headers["X-License-Key"].ToString();
            if (key == "") return null;
            if (!byLicense.TryGetValue(key, out var sets)) byLicense[key] = sets = [];
            return sets;
        }

        IResult WithPayload(CloudSet s) => Ok(new { set = new { s.Id, s.Name, s.SeriesName, s.TicketCount, s.CodeMode, s.ShareCode, s.UpdatedAt, s.Payload } });

        app.MapGet("/api/cloud/sets", (HttpRequest req) =>
        {
            lock (byLicense)
            {
                if (Sets(req) is not { } sets) return Fail(401, "license_required");
                return Ok(new { sets = sets.Values.OrderByDescending(s => s.UpdatedAt).Select(s => new { s.Id, s.Name, s.SeriesName, s.TicketCount, s.CodeMode, s.ShareCode, s.UpdatedAt }).ToArray() });
            }
        });

        app.MapPut("/api/cloud/sets", async (HttpRequest req) =>
        {
            var b = await ReadObj(req);
            var name = Str(b, "name");
            var payload = Str(b, "payload");
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrEmpty(payload)) return Fail(400, "name_and_payload_required");
            lock (byLicense)
            {
                if (Sets(req) is not { } sets) return Fail(401, "license_required");
                var id = Str(b, "id") is { Length: > 0 } given ? given : Guid.NewGuid().ToString("N");
                if (!sets.TryGetValue(id, out var set))
                {
                    string share;
                    do share = NewCode(); while (All().Any(s => s.ShareCode == share));
                    sets[id] = set = new CloudSet { Id = id, ShareCode = share };
                }
                set.Name = name;
                set.SeriesName = Str(b, "seriesName");
                set.TicketCount = Int(b, "ticketCount") ?? 0;
                set.CodeMode = Str(b, "codeMode") ?? "";
                set.Payload = payload;
                set.UpdatedAt = DateTime.UtcNow.ToString("o");
                return Ok(new { id, shareCode = set.ShareCode });
            }
        });

        app.MapGet("/api/cloud/sets/{id}", (string id, HttpRequest req) =>
        {
            lock (byLicense)
            {
                if (Sets(req) is not { } sets) return Fail(401, "license_required");
                return sets.TryGetValue(id, out var s) ? WithPayload(s) : Fail(404, "set_not_found");
            }
        });

        app.MapDelete("/api/cloud/sets/{id}", (string id, HttpRequest req) =>
        {
            lock (byLicense)
            {
                if (Sets(req) is not { } sets) return Fail(401, "license_required");
                return sets.Remove(id) ? Ok(new { id }) : Fail(404, "set_not_found");
            }
        });

        app.MapGet("/api/cloud/share/{code}", (string code, HttpRequest req) =>
        {
            lock (byLicense)
            {
                if (Sets(req) is null) return Fail(401, "license_required");
                var s = All().FirstOrDefault(x => x.ShareCode == code.Trim().ToUpperInvariant());
                return s != null ? WithPayload(s) : Fail(404, "share_code_not_found");
            }
        });
    }

    // ---------------------------------------------------------------- helpers and state

    /// <summary>Merges ok:true into the object's fields.</summary>
    private static IResult Ok(object fields)
    {
        var o = JsonSerializer.SerializeToNode(fields, Web) as JsonObject ?? [];
        o.Insert(0, "ok", true);
        return Results.Json(o);
    }

    private static IResult Fail(int status, string error) => Results.Json(new { ok = false, error }, statusCode: status);

    private static async Task<JsonObject> ReadObj(HttpRequest req)
    {
        try { return await JsonNode.ParseAsync(req.Body) as JsonObject ?? []; }
        catch { return []; } // no body or not JSON
    }

    private static string? Str(JsonObject o, string k) => o[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    private static bool? Bool(JsonObject o, string k) => o[k] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;
    private static int? Int(JsonObject o, string k) => o[k] is JsonValue v && v.TryGetValue<int>(out var i) ? i : null;

    private static string NewCode() => string.Concat(Enumerable.Range(0, 6).Select(_ => CodeChars[Random.Shared.Next(CodeChars.Length)]));

    private sealed class Player
    {
        public string Id = "", Name = "", Mode = "auto";
        public bool IsSpectator, Muted;
        public static object Json(Player p) => new { playerId = p.Id, name = p.Name, mode = p.Mode, isSpectator = p.IsSpectator, muted = p.Muted };
    }

    private sealed record Winner(string PlayerId, string Name, int TicketIndex, int[][] Ticket);

    private sealed class Lobby(string code, string hostToken, JsonObject config)
    {
        public readonly string Code = code, HostToken = hostToken;
        public readonly JsonObject Config = config;
        public string JoinUrl = "", Status = "waiting"; // waiting → running → finished
        public int Round = 1;
        public bool Paused;
        public DateTime LastHeartbeat = DateTime.UtcNow;
        public List<int> Drawn = [];
        public readonly List<Player> Players = [];
        public readonly SortedDictionary<int, List<Winner>> Winners = [];
        public readonly List<object> Chat = [], Fakes = [];
        public readonly List<Conn> Sockets = [];

        public object[] PlayersJson() => Players.Select(Player.Json).ToArray();

        public Dictionary<string, object[]> WinnersJson() => Winners.ToDictionary(kv => kv.Key.ToString(),
            kv => kv.Value.Select(w => (object)new { playerId = w.PlayerId, name = w.Name, ticketIndex = w.TicketIndex, ticket = w.Ticket }).ToArray());

        public object StateMessage() => new
        {
            type = "state",
            lobby = new
            {
                code = Code,
                status = Status,
                config = Config.DeepClone(),
                state = new { round = Round, paused = Paused, drawn = Drawn.ToArray(), winners = WinnersJson(), status = Status }
            },
            players = PlayersJson(),
            chat = Chat.ToArray()
        };

        public async Task Broadcast(object msg)
        {
            Conn[] to;
            lock (this) to = [.. Sockets];
            foreach (var c in to) await c.Send(msg);
        }
    }

    private sealed class Conn(WebSocket ws)
    {
        private readonly SemaphoreSlim _gate = new(1, 1);

        public async Task Send(object msg)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(msg, Web);
            await _gate.WaitAsync();
            try { if (ws.State == WebSocketState.Open) await ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
            catch (Exception) { /* socket dropped; its loop cleans up */ }
            finally { _gate.Release(); }
        }
    }

    private sealed class CloudSet
    {
        public string Id = "", Name = "", CodeMode = "", ShareCode = "", Payload = "", UpdatedAt = "";
        public string? SeriesName;
        public int TicketCount;
    }
}
