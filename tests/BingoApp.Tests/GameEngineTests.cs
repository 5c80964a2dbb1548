/*
 * Drives GameEngine through whole games: three rounds on one drum, a draw of all 90 numbers,
 * saving and restoring a session, and looking tickets up by typed number. The tests rely on a
 * fixed draw protocol. A winner found on a drawn number is only reported by the next Draw call,
 * and that call adds no number. NextRound keeps every number already drawn. Sets come from seeded
 * TicketGenerators, so every run plays with the same tickets.
 */
using BingoApp.Models;
using BingoApp.Services;
using Xunit;

namespace BingoApp.Tests;

public class GameEngineTests
{
    [Fact]
    public void GameWithLotCode_ReportsWinnerOnTheNextDraw_SkipsExcludedLots_AndKeepsTheDrumAcrossRounds()
    {
        var set = new TicketGenerator(7).GenerateSet("Abend", 4, LotCodeMode.WithLotCode);
        var engine = new GameEngine();
        engine.StartGame(set, LotCodeMode.WithLotCode);
        var excluded = set.Tickets[0].TicketNumber;
        // Adding to ExcludedTicketNumbers after StartGame still counts; this ticket must never be
        // named the winner.
        engine.ExcludedTicketNumbers.Add(excluded);

        var wins = new List<GameRound>();
        // Collects three wins, one per round.
        while (wins.Count < 3)
        {
            int before = engine.DrawnOrder.Count;
            var r = engine.Draw();
            if (!r.RoundWon)
            {
                Assert.Equal(before + 1, engine.DrawnOrder.Count);
                // A winner found on this number is held back for the next click.
                Assert.Equal(engine.FindWinnerForCurrentRound() != null, engine.HasPendingWin);
                continue;
            }
            // The win is reported without drawing another number.
            Assert.Equal(before, engine.DrawnOrder.Count);
            Assert.NotEqual(excluded, r.WinningTicket!.TicketNumber);
            // The winner needs at least the round's required rows complete among the drawn
            // numbers, not exactly that many.
            Assert.True(r.WinningTicket.CompletedRowCount(engine.Drawn) >= engine.Round.RequiredRows());
            wins.Add(engine.Round);
            // NextRound moves to the next round without touching the drawn numbers, so the next
            // round goes on with the same drum.
            engine.NextRound();
            Assert.Equal(before, engine.DrawnOrder.Count);
        }
        // The rounds come in the order one row, two rows, full house, and after the full house the
        // engine reports the third round's name key.
        Assert.Equal(new[] { GameRound.OneRow, GameRound.TwoRows, GameRound.FullHouse }, wins);
        Assert.Equal("Play.Round3Name", engine.RoundNameKey);
    }

    [Fact]
    public void DrawsEveryNumberOnce_ThenReportsAllDrawn()
    {
        var engine = new GameEngine();
        // An empty LotSet has no tickets to check, so every draw reports NoAutoDetect.
        engine.StartGame(new LotSet(), LotCodeMode.WithoutLotCode);
        DrawResult last = new();
        for (int i = 0; i < 90; i++)
        {
            last = engine.Draw();
            Assert.True(last.NoAutoDetect);
        }
        // The 90th draw itself reports AllDrawn, and the sorted draw order is exactly 1 to 90, so
        // no number was repeated.
        Assert.True(last.AllDrawn);
        Assert.Equal(Enumerable.Range(1, 90), engine.DrawnOrder.OrderBy(n => n));
        // A further Draw adds nothing and repeats the last number.
        var after = engine.Draw();
        Assert.True(after.AllDrawn);
        Assert.Equal(last.Number, after.Number);
        Assert.Equal(90, engine.DrawnOrder.Count);
    }

    [Fact]
    public void ExportedSession_RestoresTheGame_AndDrawingGoesOnWithoutRepeats()
    {
        var set = new TicketGenerator(3).GenerateSet("Abend", 2, LotCodeMode.WithLotCode);
        var engine = new GameEngine();
        engine.StartGame(set, LotCodeMode.WithLotCode);
        for (int i = 0; i < 10; i++) engine.Draw();
        engine.NextRound();
        // After ten draws and one NextRound, the session has progress, the set's id and round 2.
        var session = engine.ExportSession();
        Assert.True(session.HasProgress);
        Assert.Equal(set.Id, session.LotSetId);

        var restored = new GameEngine();
        // The same set is passed back in with the session; the new engine must match the draw
        // order, the current number, the round and the code mode.
        restored.RestoreSession(session, set);
        Assert.Equal(engine.DrawnOrder, restored.DrawnOrder);
        Assert.Equal(engine.CurrentNumber, restored.CurrentNumber);
        Assert.Equal(GameRound.TwoRows, restored.Round);
        Assert.Equal(LotCodeMode.WithLotCode, restored.CodeMode);
        // Drawing on to the end may only pick the 80 numbers not drawn yet, giving 90 distinct
        // numbers in all.
        while (!restored.Draw().AllDrawn) { }
        Assert.Equal(90, restored.DrawnOrder.Distinct().Count());
        Assert.Equal(90, restored.DrawnOrder.Count);
    }

    [Fact]
    public void FindTicketByNumber_MatchesTheDigitsOfTheInput()
    {
        var set = new TicketGenerator(1).GenerateSet("Abend", 12, LotCodeMode.WithLotCode);
        var engine = new GameEngine();
        engine.StartGame(set, LotCodeMode.WithLotCode);

        // Only the digits of the input count, so "Nr. 7" finds ticket 0007. With twelve tickets,
        // 13 finds nothing, and neither do 0 or an input with no digits.
        Assert.Equal("0007", engine.FindTicketByNumber("Nr. 7")?.TicketNumber);
        Assert.Equal("0012", engine.FindTicketByNumber("0012")?.TicketNumber);
        Assert.Null(engine.FindTicketByNumber("13"));
        Assert.Null(engine.FindTicketByNumber("0"));
        Assert.Null(engine.FindTicketByNumber("abc"));
    }
}
