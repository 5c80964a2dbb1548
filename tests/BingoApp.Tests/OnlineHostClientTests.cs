/*
 * Exercises OnlineHostClient, the host's side of an online game, against a server that
 * StandInServerFixture starts once per class on a loopback port. Each test creates its own lobby
 * over HTTP, then connects a client with the lobby code and the host token. It then waits on
 * TaskCompletionSources that the client's events complete, and each wait is capped at ten seconds,
 * so a missing event fails the test instead of hanging it. Player actions such as joining and
 * claiming bingo are posted straight to the lobby's HTTP endpoints, as a browser player would, and
 * the tests check that the matching events reach the host.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json;
using BingoApp.Services;
using BingoServer;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace BingoApp.Tests;

/// <summary>The stand-in lobby/cloud server (stubs/BingoServer) on a free loopback port.</summary>
public sealed class StandInServerFixture : IAsyncLifetime
{
    /// <summary>
    /// Null until InitializeAsync has run; DisposeAsync checks it so a failed start does not throw
    /// a second time on teardown.
    /// </summary>
    private WebApplication? _app;
    public string BaseUrl { get; private set; } = "";

    public async Task InitializeAsync()
    {
        _app = await StandInServer.StartAsync();
        // The first address the server listens on becomes the base URL for every request and
        // client in the class.
        BaseUrl = _app.Urls.First();
    }

    public async Task DisposeAsync()
    {
        if (_app == null) return;
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}

public class OnlineHostClientTests : IClassFixture<StandInServerFixture>, IDisposable
{
    /// <summary>
    /// Used both as the HttpClient timeout and as the limit on every event wait.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
    private readonly HttpClient _http = new() { Timeout = Timeout };
    private readonly string _base;

    public OnlineHostClientTests(StandInServerFixture server) => _base = server.BaseUrl;

    public void Dispose() => _http.Dispose();

    /// <summary>Creates a lobby the way OnlineBingoView does.</summary>
    private async Task<(string code, string token)> CreateLobbyAsync()
    {
        // The reply carries the lobby code and the host token that later commands must present;
        // chatEnabled comes back in the host's state message.
        var res = await _http.PostAsJsonAsync(_base + "/api/lobby", new { licenseKey = "TEST-KEY", tickets = 2, maxPlayers = 10, chatEnabled = true });
        using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
        return (doc.RootElement.GetProperty("code").GetString()!, doc.RootElement.GetProperty("hostToken").GetString()!);
    }

    /// <summary>Connects a host client and waits for the server's state message.</summary>
    private async Task<(OnlineHostClient client, OnlineHostClient.LobbyState state)> ConnectAsync(string code, string token)
    {
        var client = new OnlineHostClient(_base, code, token);
        // RunContinuationsAsynchronously keeps the awaiting test code from running inline inside
        // the event handler that completes the task.
        var state = new TaskCompletionSource<OnlineHostClient.LobbyState>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Subscribes before ConnectAsync, so a state message sent right on connect is not missed.
        client.OnStateReceived += s => state.TrySetResult(s);
        await client.ConnectAsync();
        return (client, await state.Task.WaitAsync(Timeout));
    }

    /// <summary>Acts as a browser player joining the lobby.</summary>
    private async Task<string> JoinAsync(string code, string name)
    {
        var res = await _http.PostAsJsonAsync($"{_base}/api/lobby/{code}/join", new { name });
        using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
        return doc.RootElement.GetProperty("playerId").GetString()!;
    }

    /// <summary>
    /// Gives every other event wait the same asynchronous continuation option.
    /// </summary>
    private static TaskCompletionSource<T> NewTcs<T>() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    [Fact]
    public async Task Connect_ReceivesTheLobbyState()
    {
        var (code, token) = await CreateLobbyAsync();
        // Ann joins before the host connects, so the first state message already lists her.
        await JoinAsync(code, "Ann");

        var (client, state) = await ConnectAsync(code, token);
        using var _ = client;

        // A fresh lobby starts in round 1, not paused, with nothing drawn.
        Assert.Equal(1, state.Round);
        Assert.False(state.Paused);
        Assert.True(state.ChatEnabled);
        Assert.Empty(state.Drawn);
        Assert.Equal("Ann", Assert.Single(state.Players).Name);
    }

    [Fact]
    public async Task DrawNextAsync_RaisesOnNumberDrawn_WithAllDrawnNumbers()
    {
        var (code, token) = await CreateLobbyAsync();
        var (client, _) = await ConnectAsync(code, token);
        using var __ = client;
        var second = NewTcs<(int number, int[] drawn, int round)>();
        // Only the event whose drawn list has two entries completes the wait, so the first draw's
        // event is ignored.
        client.OnNumberDrawn += (n, drawn, round) => { if (drawn.Length == 2) second.TrySetResult((n, drawn, round)); };

        Assert.True(await client.DrawNextAsync());
        Assert.True(await client.DrawNextAsync());
        var (number, all, r) = await second.Task.WaitAsync(Timeout);

        Assert.Equal(1, r);
        // The number just drawn is the last entry in the list and differs from the first.
        Assert.Equal(number, all[1]);
        Assert.NotEqual(all[0], all[1]);
        Assert.All(all, n => Assert.InRange(n, 1, 90));
    }

    [Fact]
    public async Task TogglePauseAsync_And_NextRoundAsync_RaiseTheirEvents_UntilTheFullHouseFinishes()
    {
        var (code, token) = await CreateLobbyAsync();
        var (client, _) = await ConnectAsync(code, token);
        using var __ = client;
        var paused = NewTcs<bool>();
        var resumed = NewTcs<bool>();
        // One handler completes whichever wait matches the new paused flag.
        client.OnPauseChanged += p => (p ? paused : resumed).TrySetResult(p);
        var rounds = new ConcurrentQueue<(int, bool)>();
        var finished = NewTcs<bool>();
        // Round events go into a thread-safe queue because the handler may run on a thread other
        // than the test's; the second value marks the finished game.
        client.OnRoundChanged += (r, f) => { rounds.Enqueue((r, f)); if (f) finished.TrySetResult(true); };

        Assert.True(await client.TogglePauseAsync(true));
        Assert.True(await paused.Task.WaitAsync(Timeout));
        Assert.False(await client.DrawNextAsync()); // no draw while paused
        Assert.True(await client.TogglePauseAsync(false));
        Assert.False(await resumed.Task.WaitAsync(Timeout));

        // Three NextRound calls move from round 1 to 2 and then to 3, and then end the game, which
        // arrives as round 3 with the finished flag set.
        for (int i = 0; i < 3; i++) Assert.True(await client.NextRoundAsync());
        await finished.Task.WaitAsync(Timeout);

        Assert.Contains((2, false), rounds);
        Assert.Contains((3, false), rounds);
        Assert.Contains((3, true), rounds);
        Assert.False(await client.DrawNextAsync()); // the game is over
    }

    [Fact]
    public async Task PlayerJoin_BingoClaims_AndKick_ReachTheHost()
    {
        var (code, token) = await CreateLobbyAsync();
        var (client, _) = await ConnectAsync(code, token);
        using var __ = client;
        var joined = NewTcs<(OnlineHostClient.PlayerInfo, List<OnlineHostClient.PlayerInfo>)>();
        var fake = NewTcs<string>();
        var bingo = NewTcs<(int round, string name, int index, int[][]? ticket)>();
        var left = NewTcs<(string, List<OnlineHostClient.PlayerInfo>)>();
        client.OnPlayerJoined += (p, all) => joined.TrySetResult((p, all));
        client.OnFakeBingo += (name, _) => fake.TrySetResult(name);
        client.OnBingoAnnounced += (r, name, idx, t) => bingo.TrySetResult((r, name, idx, t));
        client.OnPlayerLeft += (id, all) => left.TrySetResult((id, all));

        var playerId = await JoinAsync(code, "Ann");
        // The joined event carries the new player and the full player list, which holds only Ann.
        var (player, players) = await joined.Task.WaitAsync(Timeout);
        Assert.Equal(("Ann", playerId), (player.Name, player.PlayerId));
        Assert.Equal(playerId, Assert.Single(players).PlayerId);

        // Row 0 holds five numbers; the claim is only right once they are drawn.
        var drawn = new List<int>();
        // The lock guards the list against handlers on other threads, and the Contains check keeps
        // a number reported twice from being added twice.
        client.OnNumberDrawn += (n, _, _) => { lock (drawn) if (!drawn.Contains(n)) drawn.Add(n); };
        // A 3×9 grid of zeros, where zero is an empty cell.
        var grid = new int[3][] { new int[9], new int[9], new int[9] };
        // The anonymous claim holds a reference to grid, so the edits below change what each later
        // post sends.
        var claim = new { playerId, ticketIndex = 1, ticket = grid };
        for (int i = 0; i < 5; i++) Assert.True(await client.DrawNextAsync());
        // Row 0 gets the five drawn numbers in columns 0, 2, 4, 6 and 8.
        for (int i = 0; i < 5; i++) grid[0][i * 2] = drawn[i];
        // Rows 1 and 2 each hold only an undrawn number in column 0, so only row 0 can ever be
        // complete.
        grid[1][0] = grid[2][0] = Enumerable.Range(1, 90).Except(drawn).First();

        grid[0][8] = Enumerable.Range(1, 90).Except(drawn).Last(); // one undrawn number: a false claim
        await _http.PostAsJsonAsync($"{_base}/api/lobby/{code}/claim", claim);
        Assert.Equal("Ann", await fake.Task.WaitAsync(Timeout));

        // Putting drawn[4] back in column 8 makes all five numbers of row 0 drawn, so the same
        // claim now counts as a bingo in round 1 for ticket index 1.
        grid[0][8] = drawn[4];
        await _http.PostAsJsonAsync($"{_base}/api/lobby/{code}/claim", claim);
        var (round, name, index, ticket) = await bingo.Task.WaitAsync(Timeout);
        Assert.Equal((1, "Ann", 1), (round, name, index));
        // The announcement carries the claimed grid back unchanged.
        Assert.Equal(grid, ticket);

        // After the kick, OnPlayerLeft names the player, and the remaining list is empty.
        Assert.True(await client.KickPlayerAsync(playerId));
        var (leftId, remaining) = await left.Task.WaitAsync(Timeout);
        Assert.Equal(playerId, leftId);
        Assert.Empty(remaining);
    }

    [Fact]
    public async Task SendChatAsync_GoesOutAndComesBack()
    {
        var (code, token) = await CreateLobbyAsync();
        var (client, _) = await ConnectAsync(code, token);
        using var __ = client;
        var chat = NewTcs<(string, string, string)>();
        client.OnChat += (type, sender, message) => chat.TrySetResult((type, sender, message));

        await client.SendChatAsync("Viel Glück!");

        var (senderType, _, text) = await chat.Task.WaitAsync(Timeout);
        // The host's own message comes back through OnChat with sender type host.
        Assert.Equal(("host", "Viel Glück!"), (senderType, text));
    }

    [Fact]
    public async Task CloseLobbyAsync_ClosesTheLobby_SoLaterDrawsFail()
    {
        var (code, token) = await CreateLobbyAsync();
        // Commands succeed here without calling ConnectAsync first.
        using var client = new OnlineHostClient(_base, code, token);

        Assert.True(await client.DrawNextAsync());
        Assert.True(await client.CloseLobbyAsync());
        // Once the lobby is closed, the same token can no longer draw.
        Assert.False(await client.DrawNextAsync());
    }

    [Fact]
    public async Task Commands_ForAnUnknownLobby_OrWithAWrongHostToken_ReturnFalse()
    {
        var (code, _) = await CreateLobbyAsync();
        using var unknown = new OnlineHostClient(_base, "NOLOBBY", "whatever");
        using var wrongToken = new OnlineHostClient(_base, code, "not-the-token");

        // An unknown code and a wrong token both make a command return false rather than throw.
        Assert.False(await unknown.DrawNextAsync());
        Assert.False(await unknown.NextRoundAsync());
        Assert.False(await unknown.TogglePauseAsync(true));
        Assert.False(await wrongToken.DrawNextAsync());
        Assert.False(await wrongToken.CloseLobbyAsync());
    }
}
