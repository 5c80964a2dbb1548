/*
 * Runs the drawing of numbers 1–90 without repeats across up to three rounds, the "OneRow",
 * "TwoRows" and "FullHouse" values of GameRound. In WithLotCode mode it checks the loaded tickets
 * for a winner after each draw. A winner is found on one Draw call and reported on the next, which
 * draws no new ball. The pool of remaining numbers is refilled only by a full reset or a restore,
 * so rounds share one drum. ExportSession and RestoreSession save and rebuild the drawn sequence.
 */
using BingoApp.Models;

namespace BingoApp.Services;

public class DrawResult
{
    public int Number { get; init; }
    public bool AllDrawn { get; init; }
    public bool RoundWon { get; init; }
    public BingoTicket? WinningTicket { get; init; }
    public bool NoAutoDetect { get; init; }      // "Ohne Los-Code": vom Spielleiter zu prüfen
}

/// <summary>
/// Reine Spiellogik: Ziehung, Runden, Gewinner-Erkennung.
/// Keine UI-Abhängigkeiten – damit testbar und auslagbar.
/// </summary>
public class GameEngine
{
    public List<int> DrawnOrder { get; } = new();
    public HashSet<int> Drawn { get; } = new();
    public int CurrentNumber { get; private set; }
    public GameRound Round { get; private set; } = GameRound.OneRow;
    public LotSet? LotSet { get; private set; }
    public LotCodeMode CodeMode { get; private set; } = LotCodeMode.WithoutLotCode;
    public bool RoundWon { get; private set; }
    public HashSet<string> ExcludedTicketNumbers { get; } = new();

    /// <summary>
    /// Set on the call that draws the winning number; _winnerAnnounced marks that a later call has
    /// reported it.
    /// </summary>
    private BingoTicket? _pendingWinner;
    private bool _winnerAnnounced;

    private readonly Random _rng = new();
    /// <summary>
    /// Numbers not yet drawn. Together with DrawnOrder it holds each number from 1 to 90 exactly
    /// once.
    /// </summary>
    private readonly List<int> _remaining = new();

    public GameEngine()
    {
        ResetPool();
    }

    public void StartGame(LotSet lotSet, LotCodeMode codeMode)
    {
        LotSet = lotSet;
        CodeMode = codeMode;
        Round = GameRound.OneRow;
        FullReset();
    }

    /// <summary>Vollständiger Neustart.</summary>
    public void FullReset()
    {
        DrawnOrder.Clear();
        Drawn.Clear();
        CurrentNumber = 0;
        RoundWon = false;
        Round = GameRound.OneRow;
        _pendingWinner = null;
        _winnerAnnounced = false;
        ResetPool();
    }

    public void NextRound()
    {
        // FullHouse is the last round, so calling this there changes nothing.
        if (Round == GameRound.FullHouse) return;
        // Moves to the next GameRound value by integer, which assumes consecutive enum values.
        // Drawn numbers carry over, so the new round can already be met.
        Round = (GameRound)((int)Round + 1);
        RoundWon = false;
        _pendingWinner = null;
        _winnerAnnounced = false;
        // Ziehpool NICHT zurücksetzen – dieselben Kugeln bleiben in der Trommel.
    }

    private void ResetPool()
    {
        _remaining.Clear();
        for (int i = 1; i <= 90; i++) _remaining.Add(i);
    }

    /// <summary>
    /// Call order: the Draw that completes a ticket returns RoundWon=false, and the next Draw
    /// returns the same number with RoundWon=true and the ticket. A Draw after that clears the
    /// pending state and draws a new ball.
    /// </summary>
    public DrawResult Draw()
    {
        // Falls bei der vorherigen Ziehung ein Gewinner erkannt wurde,
        // wird keine neue Kugel gezogen, sondern nur der Gewinner gemeldet
        if (_pendingWinner != null && !_winnerAnnounced)
        {
            _winnerAnnounced = true;
            RoundWon = true;
            return new DrawResult
            {
                Number = CurrentNumber,
                AllDrawn = _remaining.Count == 0,
                RoundWon = true,
                WinningTicket = _pendingWinner,
                NoAutoDetect = CodeMode == LotCodeMode.WithoutLotCode
            };
        }

        // With an empty drum this only repeats the last number with AllDrawn set, and changes no
        // state.
        if (_remaining.Count == 0)
            return new DrawResult { Number = CurrentNumber, AllDrawn = true };

        // The ball is picked uniformly from the remaining numbers and removed, so it cannot come
        // up again before a pool reset.
        int idx = _rng.Next(_remaining.Count);
        int number = _remaining[idx];
        _remaining.RemoveAt(idx);

        CurrentNumber = number;
        DrawnOrder.Add(number);
        Drawn.Add(number);

        _pendingWinner = null;
        _winnerAnnounced = false;

        // Im "mit Los-Code"-Modus: alle Lose prüfen
        if (CodeMode == LotCodeMode.WithLotCode && LotSet != null)
        {
            // RequiredRows gives the rows this round needs. The first ticket in set order that is
            // not excluded and reaches it wins, so only one winner is reported.
            int required = Round.RequiredRows();
            foreach (var t in LotSet.Tickets)
            {
                if (!ExcludedTicketNumbers.Contains(t.TicketNumber) && t.CompletedRowCount(Drawn) >= required)
                {
                    _pendingWinner = t;
                    break;
                }
            }
        }

        return new DrawResult
        {
            Number = number,
            AllDrawn = _remaining.Count == 0,
            RoundWon = false, // wird erst beim nächsten Klick gemeldet
            WinningTicket = null,
            NoAutoDetect = CodeMode == LotCodeMode.WithoutLotCode
        };
    }

    /// <summary>
    /// True between the winning draw and the Draw call that reports it, so callers can tell the
    /// next click will report a win and draw nothing.
    /// </summary>
    public bool HasPendingWin => _pendingWinner != null && !_winnerAnnounced;

    /// <summary>
    /// Prüft manuell, ob auf einem Los die aktuelle Runde bereits erfüllt ist
    /// (genügend Reihen mit den bisher gezogenen Zahlen gefüllt).
    /// </summary>
    public BingoTicket? FindWinnerForCurrentRound()
    {
        // Same test as in Draw, but with no state change. It returns null in WithoutLotCode mode
        // or without a loaded set.
        if (CodeMode != LotCodeMode.WithLotCode || LotSet == null) return null;
        int required = Round.RequiredRows();
        foreach (var t in LotSet.Tickets)
        {
            if (!ExcludedTicketNumbers.Contains(t.TicketNumber) && t.CompletedRowCount(Drawn) >= required) return t;
        }
        return null;
    }

    /// <summary>
    /// Only digits count, so "Los 12" becomes "12". That matches a ticket numbered "12", "0012" via
    /// four-digit padding, or "012" via stripping leading zeros. An all-zero input such as "000"
    /// skips the zero-stripping test and matches only exactly or padded.
    /// </summary>
    public BingoTicket? FindTicketByNumber(string input)
    {
        if (LotSet == null || string.IsNullOrWhiteSpace(input)) return null;
        // Nur die Ziffern extrahieren
        var digits = new string(input.Where(char.IsDigit).ToArray());
        if (digits.Length == 0) return null;

        foreach (var t in LotSet.Tickets)
        {
            if (t.TicketNumber == digits) return t;
            if (t.TicketNumber == digits.PadLeft(4, '0')) return t;
            if (t.TicketNumber.TrimStart('0') == digits.TrimStart('0') && digits.TrimStart('0').Length > 0)
                return t;
        }
        return null;
    }

    /// <summary>
    /// Returns localization keys, not display text. An unknown round value falls back to the first
    /// round's name.
    /// </summary>
    public string RoundNameKey => Round switch
    {
        GameRound.OneRow => "Play.Round1Name",
        GameRound.TwoRows => "Play.Round2Name",
        GameRound.FullHouse => "Play.Round3Name",
        _ => "Play.Round1Name"
    };

    // ===== Spiel-Sitzung sichern / wiederherstellen (Absturzschutz) =====

    public GameSession ExportSession()
    {
        // DrawnOrder is copied, so later draws do not change the saved session.
        return new GameSession
        {
            DrawnOrder = new List<int>(DrawnOrder),
            CurrentNumber = CurrentNumber,
            Round = (int)Round,
            CodeMode = CodeMode,
            LotSetId = LotSet?.Id,
            LotSetName = LotSet?.Name,
            SavedUtc = DateTime.UtcNow
        };
    }

    /// <summary>Aktive Runde neu laden (Programm abgestürzt – selbes Lot-Satz).</summary>
    public void RestoreSession(GameSession session, LotSet lotSet)
    {
        LotSet = lotSet;
        CodeMode = session.CodeMode;
        // The stored round is clamped to 1–3 before the cast, so a corrupt value still gives a
        // defined round.
        Round = (GameRound)Math.Clamp(session.Round, 1, 3);
        RoundWon = false;
        DrawnOrder.Clear();
        Drawn.Clear();
        ResetPool();
        foreach (var n in session.DrawnOrder)
        {
            // Numbers outside 1–90 are skipped. Each kept number is taken out of the refilled
            // pool, so further draws continue without repeats.
            if (n >= 1 && n <= 90)
            {
                DrawnOrder.Add(n);
                Drawn.Add(n);
                _remaining.Remove(n);
            }
        }
        // No pending winner is restored, so the first Draw after a restore draws a new ball.
        CurrentNumber = session.CurrentNumber;
    }
}
