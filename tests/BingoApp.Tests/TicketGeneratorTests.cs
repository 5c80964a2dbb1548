/*
 * Checks TicketGenerator's output. Every generated ticket obeys the 3×9 layout rules, and a set
 * with serial codes numbers its tickets from the given start and gives every ticket a lot code
 * sharing one batch part.
 */
using System.Text.RegularExpressions;
using BingoApp.Models;
using BingoApp.Services;
using Xunit;

namespace BingoApp.Tests;

public class TicketGeneratorTests
{
    [Fact]
    public void EveryTicketFollowsTheRules()
    {
        // Seed 42 and 300 tickets give a repeatable spread of layouts.
        var gen = new TicketGenerator(42);
        for (int n = 0; n < 300; n++)
        {
            var t = gen.GenerateTicket();
            var all = t.AllNumbers().ToList();
            Assert.Equal(15, all.Count);
            Assert.Equal(15, all.Distinct().Count());
            for (int r = 0; r < 3; r++) Assert.Equal(5, t.NumbersInRow(r).Count());
            for (int c = 0; c < 9; c++)
            {
                // Zero marks an empty cell; each column holds one to three numbers, sorted from
                // top to bottom.
                var col = Enumerable.Range(0, 3).Select(r => t.Grid[r][c]).Where(v => v != 0).ToList();
                Assert.InRange(col.Count, 1, 3);
                Assert.Equal(col.OrderBy(v => v), col);
                // Column 0 takes 1–9, column 8 takes 80–90, and any column in between takes c·10
                // to c·10+9; column 3, for example, takes 30–39.
                int from = c == 0 ? 1 : c * 10, to = c == 8 ? 90 : c * 10 + 9;
                Assert.All(col, v => Assert.InRange(v, from, to));
            }
        }
    }

    [Fact]
    public void SerialCodeSet_NumbersFromTheStart_AndSharesOneBatchCode()
    {
        var set = new TicketGenerator(5).GenerateSet("Tombola", 3, LotCodeMode.SerialCodesOnTicket,
            startNumber: 9, seriesName: "TR1104_PUERICULTURE");

        Assert.Equal(new[] { "0009", "0010", "0011" }, set.Tickets.Select(t => t.TicketNumber));
        Assert.All(set.Tickets, t => Assert.Equal("TR1104_PUERICULTURE", t.SeriesName));
        var codes = set.Tickets.Select(t => t.LotCode!).ToList();
        for (int i = 0; i < 3; i++)
            Assert.Matches(new Regex($"^TR11-[A-Z2-9]{{6}}-[A-Z2-9]{{4}}{set.Tickets[i].TicketNumber}$"), codes[i]);
        // The six-character middle part is the same for every ticket in the set.
        Assert.Single(codes.Select(c => c.Split('-')[1]).Distinct());

        var plain = new TicketGenerator(5).GenerateSet("x-y", 1, LotCodeMode.WithoutLotCode);
        // Without lot codes, LotCode stays null.
        Assert.Null(plain.Tickets[0].LotCode);
    }
}
