/*
 * Checks CloudSyncService against the server that StandInServerFixture starts once for the whole
 * class: a set is uploaded, listed, fetched by id and by share code, uploaded again and deleted.
 * Every test builds its service with a fresh licence key, so sets from other tests never show up
 * in its listings; that is what lets the Single and Empty assertions hold.
 */
using BingoApp.Models;
using BingoApp.Services;
using Xunit;

namespace BingoApp.Tests;

public class CloudSyncServiceTests : IClassFixture<StandInServerFixture>
{
    private readonly string _base;

    public CloudSyncServiceTests(StandInServerFixture server) => _base = server.BaseUrl;

    /// <summary>Each test gets its own licence key, so its sets are its own.</summary>
    private CloudSyncService NewService() => new(_base, "YOUR_HOST_KEY", "LIC-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Fails at once on a null set, then compares id, name and code mode, each ticket's number, lot
    /// code and series, and finally the grids, all in ticket order.
    /// </summary>
    private static void AssertSameTickets(LotSet expected, LotSet? actual)
    {
        Assert.NotNull(actual);
        Assert.Equal((expected.Id, expected.Name, expected.CodeMode), (actual.Id, actual.Name, actual.CodeMode));
        Assert.Equal(expected.Tickets.Select(t => (t.TicketNumber, t.LotCode, t.SeriesName)), actual.Tickets.Select(t => (t.TicketNumber, t.LotCode, t.SeriesName)));
        Assert.Equal(expected.Tickets.Select(t => t.Grid), actual.Tickets.Select(t => t.Grid));
    }

    [Fact]
    public async Task Upsert_List_GetById_AndByShareCode_GiveBackTheSameTickets()
    {
        var cloud = NewService();
        // Seed 7 makes the grids repeatable; the three tickets give the listing's ticket count of
        // 3.
        var set = new TicketGenerator(7).GenerateSet("Sommerfest", 3, LotCodeMode.SerialCodesOnTicket, seriesName: "TR1104_FEST");

        var up = await cloud.UpsertSetAsync(set);
        Assert.Equal(set.Id, up.Id);
        Assert.Equal(6, up.ShareCode.Length);

        var info = Assert.Single(await cloud.ListSetsAsync());
        Assert.Equal((set.Id, "Sommerfest", "TR1104_FEST", 3, "SerialCodesOnTicket", up.ShareCode),
                     (info.Id, info.Name, info.SeriesName, info.TicketCount, info.CodeMode, info.ShareCode));

        AssertSameTickets(set, await cloud.GetSetAsync(set.Id));
        // A second service with another key still finds the set, and the leading space and lower
        // case still match; the code given back equals the one from the upload.
        var (shared, code) = await NewService().GetSetByShareCodeAsync(" " + up.ShareCode.ToLowerInvariant());
        AssertSameTickets(set, shared);
        Assert.Equal(up.ShareCode, code);

        // A second upload of the same set updates it and keeps its share code.
        set.Name = "Sommerfest 2";
        Assert.Equal(up.ShareCode, (await cloud.UpsertSetAsync(set)).ShareCode);
        Assert.Equal("Sommerfest 2", Assert.Single(await cloud.ListSetsAsync()).Name);
    }

    [Fact]
    public async Task DeleteSetAsync_RemovesTheSet()
    {
        var cloud = NewService();
        var set = new TicketGenerator(8).GenerateSet("Weg", 2, LotCodeMode.WithoutLotCode);
        var up = await cloud.UpsertSetAsync(set);

        await cloud.DeleteSetAsync(set.Id);

        Assert.Empty(await cloud.ListSetsAsync());
        Assert.Null(await cloud.GetSetAsync(set.Id));
        // After deletion the share code no longer resolves either.
        Assert.Null((await cloud.GetSetByShareCodeAsync(up.ShareCode)).set);
    }

    [Fact]
    public async Task GetSetByShareCodeAsync_ForAnUnknownCode_GivesNoSet()
    {
        // An unknown code gives a null set and an empty string rather than an exception.
        var (set, code) = await NewService().GetSetByShareCodeAsync("UNKNOWN");

        Assert.Null(set);
        Assert.Equal("", code);
    }
}
