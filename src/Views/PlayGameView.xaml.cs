using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BingoApp.Models;
using BingoApp.Services;

namespace BingoApp.Views;

/// <summary>
/// Spielbildschirm: Ziehung, Runden, Gewinner (automatisch mit Los-Code, sonst manuell),
/// Verlauf, Sitzungssicherung und – mit Bridge – die Halboffline-Lobby.
/// </summary>
public partial class PlayGameView : UserControl
{
    private readonly GameEngine _engine = new();
    /// <summary>Im Setup nicht ausgegebene Lose; bleiben auch nach „Zurücksetzen“ ausgeschlossen.</summary>
    private readonly HashSet<string> _handedOutExcluded = new();
    private readonly bool _withCode;
    private SemiOfflineBridge? _bridge;
    private BingoTicket? _winTicket;   // gerade angezeigter Gewinner (null = ohne Los-Code)
    private bool _gameOver;
    private bool _paused;

    public PlayGameView(LotSet? set, LotCodeMode mode, GameSession? session,
        HashSet<string>? excluded = null, bool semiOffline = false, SemiOfflineBridge? bridge = null)
    {
        InitializeComponent();
        AppState S = AppState.Current;
        _bridge = bridge;
        // The caller's set is copied in, so Reset can later restore exactly these tickets whatever
        // the caller does with its own set.
        if (excluded != null) _handedOutExcluded.UnionWith(excluded);

        // Ohne Set (Spiel ohne Los-Code, oder Set seit dem Absturz gelöscht) läuft die Engine mit
        // einem leeren Set ohne Id, also ohne Gewinner-Erkennung; die Gewinner zeigt der Spielleiter.
        var lotSet = set ?? new LotSet { Id = "" };
        if (set == null)
        {
            mode = LotCodeMode.WithoutLotCode;
            // The saved session is switched as well, so the session passed to RestoreSession
            // agrees with the forced mode.
            if (session != null) session.CodeMode = LotCodeMode.WithoutLotCode;
        }
        if (session != null) _engine.RestoreSession(session, lotSet);
        else _engine.StartGame(lotSet, mode);
        // Applied after both StartGame and RestoreSession, so either path starts with the tickets
        // that were not handed out.
        _engine.ExcludedTicketNumbers.UnionWith(_handedOutExcluded);
        // Read from the engine, not from the mode argument, because a restored session never
        // receives that argument.
        _withCode = _engine.CodeMode == LotCodeMode.WithLotCode;

        BackBtn.Content = "← " + S.T("Common.Back");
        TitleText.Text = semiOffline ? "🎲🌐 " + S.T("PlayMode.SemiTitle") : "🎲 " + S.T("Play.Title");
        L_Current.Text = S.T("Play.CurrentNumber");
        DrawBtn.Content = "🎲 " + S.T("Play.DrawNumber");
        NextRoundBtn.Content = "▶ " + S.T("Play.NextRound");
        ManualWinBtn.Content = "🏆 " + S.T("Play.ManualWin");
        ResetBtn.Content = "↺ " + S.T("Play.Reset");
        L_ManualLotTitle.Text = S.T("Play.ManualLotTitle");
        L_ManualLotPrompt.Text = S.T("Play.ManualLotPrompt");
        ManualLotBtn.Content = "🔎 " + S.T("Play.ManualLot");
        ExcludeBtn.Content = "✓ " + S.T("Play.ExcludeWinner");
        // Without lot codes the host declares winners by hand; with codes the panel for checking a
        // ticket by number is shown instead.
        ManualWinBtn.Visibility = _withCode ? Visibility.Collapsed : Visibility.Visible;
        ManualLotPanel.Visibility = _withCode ? Visibility.Visible : Visibility.Collapsed;
        // A restored session may already have all 90 numbers drawn, and the status should say so
        // before any draw.
        if (_engine.DrawnOrder.Count >= 90) StatusText.Text = S.T("Play.AllDrawn");
        UpdateSoundBtn();

        if (_bridge != null)
        {
            PlayersText.Visibility = Visibility.Visible;
            PauseBtn.Visibility = Visibility.Visible;
            PlayersText.Text = "👥 " + S.T("SemiOffline.OnlinePlayers") + " 0";
            UpdatePauseBtn();
            // Die Bridge meldet sich evtl. von einem anderen Thread: auf den UI-Thread holen.
            _bridge.OnPlayersChanged += list => Dispatcher.Invoke(() =>
                PlayersText.Text = "👥 " + S.T("SemiOffline.OnlinePlayers") + " " + list.Count(p => !p.IsSpectator));
            _bridge.OnRemoteBingo += (name, _) => Dispatcher.Invoke(() =>
            {
                RemoteBingoText.Text = "🏆 " + name + " " + S.T("SemiOffline.RemoteBingoHint");
                RemoteBingoText.Visibility = Visibility.Visible;
            });
        }

        BuildBoard();
        UpdateUi();

        // Focus lets the view's PreviewKeyDown see Space and Enter without a click first.
        Loaded += (_, _) => Focus();
        // Diese Ansicht besitzt die Lobby: wird sie verlassen, schließt Dispose die Lobby.
        Unloaded += (_, _) => { _bridge?.Dispose(); _bridge = null; };
    }

    // ---------- Anzeige ----------

    private void BuildBoard()
    {
        // Cleared first, so a second call never leaves more than 90 cells.
        NumberBoard.Children.Clear();
        for (int n = 1; n <= 90; n++)
        {
            // Tag holds the number as an int, and UpdateUi finds each cell by that pattern, so it
            // must stay an int.
            NumberBoard.Children.Add(new Border
            {
                Width = 56,
                Height = 56,
                Margin = new Thickness(3),
                CornerRadius = new CornerRadius(8),
                Tag = n,
                Child = new TextBlock
                {
                    Text = n.ToString(),
                    FontSize = 20,
                    FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            });
        }
    }

    private void UpdateUi()
    {
        AppState S = AppState.Current;
        int current = _engine.CurrentNumber;
        CurrentNumberText.Text = current > 0 ? current.ToString() : "–";
        DrawnCountText.Text = S.T("Play.DrawnCount", _engine.DrawnOrder.Count);
        RoundText.Text = S.T(_engine.RoundNameKey);
        RowsText.Text = S.T("Play.RowsNeeded", _engine.Round.RequiredRows());

        foreach (var child in NumberBoard.Children)
        {
            if (child is not Border { Tag: int n, Child: TextBlock txt } cell) continue;
            // The current number is checked first, since it is also in Drawn and would otherwise
            // get the drawn colour.
            if (n == current)
            {
                cell.Background = (Brush)FindResource("CurrentBrush");
                txt.Foreground = Brushes.Black;
            }
            else if (_engine.Drawn.Contains(n))
            {
                cell.Background = (Brush)FindResource("DrawnBrush");
                txt.Foreground = Brushes.White;
            }
            else
            {
                cell.Background = (Brush)FindResource("BgPanel2");
                txt.Foreground = (Brush)FindResource("TextMuted");
            }
        }

        // Ist die Trommel leer, kann nur noch ein erkannter Gewinner gemeldet werden.
        DrawBtn.IsEnabled = !_gameOver && !_paused && (_engine.DrawnOrder.Count < 90 || _engine.HasPendingWin);
        // Full house is the last round, so there is no next round to start from it.
        NextRoundBtn.IsEnabled = !_gameOver && _engine.Round != GameRound.FullHouse;
        ManualWinBtn.IsEnabled = !_gameOver;
        ManualLotBtn.IsEnabled = !_gameOver;
    }

    private void UpdateSoundBtn()
    {
        AppState S = AppState.Current;
        SoundBtn.Content = SoundService.Enabled ? "🔊 " + S.T("Play.SoundOn") : "🔇 " + S.T("Play.SoundOff");
    }

    private void UpdatePauseBtn()
    {
        AppState S = AppState.Current;
        PauseBtn.Content = _paused ? "▶ " + S.T("OnlineHost.Resume") : "⏸ " + S.T("OnlineHost.Pause");
    }

    // ---------- Ziehen ----------

    private void View_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Leertaste/Enter = Ziehen; nicht beim Tippen der Los-Nummer. Auch bei offenem
        // Gewinner-Fenster abgefangen, damit kein Knopf darin versehentlich gedrückt wird.
        if (e.Key != Key.Space && e.Key != Key.Enter) return;
        // Keys typed into the ticket-number box stay there; its own Enter is handled in
        // LotBox_KeyDown.
        if (e.OriginalSource is TextBox) return;
        e.Handled = true;
        // A held key repeats, and it must not draw several numbers in a row.
        if (!e.IsRepeat && WinOverlay.Visibility != Visibility.Visible) DoDraw();
    }

    private void Draw_Click(object sender, RoutedEventArgs e) => DoDraw();

    private void DoDraw()
    {
        // Guards both the button and the keyboard path, and it picks up pause and game over
        // through IsEnabled.
        if (!DrawBtn.IsEnabled || WinOverlay.Visibility == Visibility.Visible) return;
        AppState S = AppState.Current;
        int before = _engine.DrawnOrder.Count;
        var r = _engine.Draw();
        // Ein schon notiertes (ausgeschlossenes) Los, z.B. nach manueller Prüfung, wird nicht
        // ein zweites Mal gemeldet: gleich die nächste Kugel ziehen.
        if (r.RoundWon && r.WinningTicket != null && _engine.ExcludedTicketNumbers.Contains(r.WinningTicket.TicketNumber))
            r = _engine.Draw();
        // Draw does not always add a number, for example when the drum is empty and only a pending
        // win is reported. Sound, save and sync happen only for a real draw.
        bool drew = _engine.DrawnOrder.Count > before;

        if (drew)
        {
            SoundService.PlayDraw();
            // Saved after every draw, so a crash can resume from the last number.
            S.Storage.SaveSession(_engine.ExportSession());
            Sync();
        }
        var status = new List<string>();
        if (drew && r.NoAutoDetect) status.Add(S.T("Play.NoAutoDetect"));
        if (r.AllDrawn) status.Add(S.T("Play.AllDrawn"));
        StatusText.Text = string.Join("\n", status);
        UpdateUi();

        if (r.RoundWon && r.WinningTicket != null) ShowWin(r.WinningTicket);
    }

    private void Sync()
    {
        // The list is copied, so the request never holds the engine's own list, which later draws
        // change.
        if (_bridge != null) _ = _bridge.SyncDrawnAsync(new List<int>(_engine.DrawnOrder), _engine.Round);
    }

    // ---------- Gewinner ----------

    /// <summary>Zeigt den Gewinn der Runde, spielt den Ton, schreibt den Verlauf und meldet ihn der Lobby.</summary>
    private void ShowWin(BingoTicket? ticket)
    {
        AppState S = AppState.Current;
        // Kept for Exclude_Click; it is null for a manual win, and then Exclude only closes the
        // window.
        _winTicket = ticket;
        SoundService.PlayWin();
        // Written for manual wins too, with null ticket fields.
        S.Storage.AddHistoryRecord(new GameRecord
        {
            WonUtc = DateTime.UtcNow,
            Round = (int)_engine.Round,
            NumbersDrawn = _engine.DrawnOrder.Count,
            DrawnNumbers = new List<int>(_engine.DrawnOrder),
            WinningTicketNumber = ticket?.TicketNumber,
            WinningLotCode = ticket?.LotCode,
            LotSetName = _withCode ? _engine.LotSet?.Name : null,
            WithLotCode = _withCode
        });
        if (_bridge != null)
            _ = _bridge.AnnounceAsync(S.T("SemiOffline.TableBingoTitle"), ticket != null
                ? S.T("SemiOffline.TableBingoText", ticket.TicketNumber)
                : S.T("SemiOffline.TableBingoNoCode"));

        WinTitleText.Text = "🎉 " + S.T("Play.Bingo");
        WinRoundText.Text = S.T("Play.WinnerRound", (int)_engine.Round);
        WinTicketText.Text = ticket == null ? "" : S.T("Play.WinningTicket",
            ticket.HasLotCode ? $"{ticket.TicketNumber}  ·  {ticket.LotCode}" : ticket.TicketNumber);
        WinTicketText.Visibility = ticket == null ? Visibility.Collapsed : Visibility.Visible;

        // Vollhaus gewonnen: Spiel beendet, es gibt nichts mehr wiederherzustellen.
        if (_engine.Round == GameRound.FullHouse)
        {
            _gameOver = true;
            // After a full house there is nothing to resume, so no session is kept.
            S.Storage.ClearSession();
            StatusText.Text = S.T("Play.GameOver") + " – " + S.T("Play.Congrats");
        }
        GameOverText.Text = _gameOver ? S.T("Play.GameOver") + "\n" + S.T("Play.Congrats") : "";
        GameOverText.Visibility = _gameOver ? Visibility.Visible : Visibility.Collapsed;
        ExcludeBtn.Visibility = _gameOver ? Visibility.Collapsed : Visibility.Visible;
        WinNextBtn.Content = _gameOver ? S.T("Common.Close")
            : "▶ " + S.T("Play.ContinueRound", (int)_engine.Round + 1);
        WinOverlay.Visibility = Visibility.Visible;
        UpdateUi();
    }

    /// <summary>„Gewinn notiert – weiter“: das Los gewinnt nicht noch einmal, die Runde läuft weiter.</summary>
    private void Exclude_Click(object sender, RoutedEventArgs e)
    {
        if (_winTicket != null) _engine.ExcludedTicketNumbers.Add(_winTicket.TicketNumber);
        CloseWin();
    }

    private void WinNext_Click(object sender, RoutedEventArgs e)
    {
        // When the game is over the button only closes; otherwise it starts the next round.
        if (_gameOver) CloseWin();
        else NextRound();
    }

    private void CloseWin()
    {
        _winTicket = null;
        WinOverlay.Visibility = Visibility.Collapsed;
        UpdateUi();
        // Focus returns to the view so Space and Enter draw again.
        Focus();
    }

    private void ManualWin_Click(object sender, RoutedEventArgs e)
    {
        if (!_gameOver) ShowWin(null);
    }

    private void LotBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Handled here, so the Enter key checks the ticket and does not also draw.
        if (e.Key == Key.Enter) { e.Handled = true; ManualLot_Click(sender, e); }
    }

    private void ManualLot_Click(object sender, RoutedEventArgs e)
    {
        AppState S = AppState.Current;
        var input = LotBox.Text.Trim();
        // Surrounding spaces are ignored, and an empty box does nothing.
        if (_gameOver || input.Length == 0) return;
        string title = S.T("Play.ManualLotTitle");
        var ticket = _engine.FindTicketByNumber(input);
        if (ticket == null)
        {
            MessageBox.Show(S.T("Play.ManualLotNotFound", input), title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        int need = _engine.Round.RequiredRows();
        int have = ticket.CompletedRowCount(_engine.Drawn);
        // A ticket with fewer completed rows than the round needs is only declared a winner after
        // the host answers Yes. For example, with 2 rows needed and 1 completed, the host is
        // asked.
        if (have < need && MessageBox.Show(S.T("Play.ManualLotNoWinYet", ticket.TicketNumber, have, need), title,
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // Cleared only when a win is shown, so a ticket that was not found stays in the box to be
        // corrected.
        LotBox.Text = "";
        ShowWin(ticket);
    }

    // ---------- Runden ----------

    private void NextRound_Click(object sender, RoutedEventArgs e) => NextRound();

    private void NextRound()
    {
        // WinNext_Click also comes here, so the last-round check is repeated.
        if (_gameOver || _engine.Round == GameRound.FullHouse) return;
        _engine.NextRound();
        SoundService.PlayRoundChange();
        AppState.Current.Storage.SaveSession(_engine.ExportSession());
        Sync();
        StatusText.Text = "";
        // CloseWin also clears the shown winner and refreshes the buttons.
        CloseWin();
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        _engine.FullReset();
        // Als Gewinn notierte Lose spielen wieder mit, nicht ausgegebene bleiben draußen.
        _engine.ExcludedTicketNumbers.Clear();
        _engine.ExcludedTicketNumbers.UnionWith(_handedOutExcluded);
        _gameOver = false;
        // The old session is dropped; the next real draw saves a new one.
        AppState.Current.Storage.ClearSession();
        Sync();
        StatusText.Text = "";
        RemoteBingoText.Visibility = Visibility.Collapsed;
        CloseWin();
    }

    // ---------- Kopfzeile ----------

    private void Sound_Click(object sender, RoutedEventArgs e)
    {
        AppState S = AppState.Current;
        // The current state comes from SoundService, and the setting is then set to match it and
        // saved.
        S.Settings.SoundEnabled = !SoundService.Enabled;
        SoundService.Enabled = S.Settings.SoundEnabled;
        S.SaveSettings();
        UpdateSoundBtn();
    }

    private async void Pause_Click(object sender, RoutedEventArgs e)
    {
        if (_bridge == null) return;
        // Switched before the server call, so the draw button is disabled or enabled at once.
        _paused = !_paused;
        UpdatePauseBtn();
        UpdateUi();
        await _bridge.PauseAsync(_paused);
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // Normales Verlassen: keine Sitzung zurücklassen (nur ein Absturz hinterlässt eine).
        AppState.Current.Storage.ClearSession();
        // Set to null, so the Unloaded handler finds nothing left to dispose.
        _bridge?.Dispose();
        _bridge = null;
        MainWindow.Go(new MainMenuView());
    }
}
