/*
 * Drives the setup screen before a bingo game starts. The user picks whether to play with lot
 * codes, picks a saved set, and unticks any tickets that stay in reserve. In the semi-offline
 * variant the user can also open a hosted lobby through a bridge object. The screen shows the
 * lobby code, join URL, QR image and a live player list. `_bridge` is the shared state: it is
 * non-null only while a lobby is open, and it is disposed when the lobby is closed or the view
 * unloads. Starting a hosted game hands it to the game view instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BingoApp.Models;

namespace BingoApp.Views
{
    public partial class PlaySetupView : UserControl
    {
        /// <summary>
        /// Fixed at construction; it selects hosted-lobby mode, in which Start stays disabled until
        /// a lobby is open.
        /// </summary>
        private readonly bool _enableSemiOffline;
        /// <summary>
        /// Ticket numbers whose checkboxes are unticked, kept in step by each box's
        /// Checked/Unchecked handlers; a set, so repeated unticking adds nothing twice.
        /// </summary>
        private readonly HashSet<string> _excluded = new();
        /// <summary>
        /// Same boxes as TicketList.Items, kept separately so All on/All off and the tab logic can
        /// reach them as typed CheckBoxes.
        /// </summary>
        private readonly List<CheckBox> _ticketBoxes = new();
        /// <summary>
        /// Owned by this view from CreateLobbyAsync until the lobby is closed, the view unloads, or
        /// Start_Click hands it to PlayGameView; code after each await checks it for null because
        /// Unloaded can clear it meanwhile.
        /// </summary>
        private BingoApp.Services.SemiOfflineBridge? _bridge;

        /// <summary>
        /// Parameterless form gives the plain, non-hosted screen.
        /// </summary>
        public PlaySetupView() : this(false) { }

        public PlaySetupView(bool enableSemiOffline)
        {
            _enableSemiOffline = enableSemiOffline;
            InitializeComponent();
            var t = AppState.Current;
            BackBtn.Content = "← " + t.T("Common.Back");
            TitleText.Text = _enableSemiOffline ? "🎲🌐 " + t.T("PlayMode.SemiTitle") : t.T("Play.Title");
            L_Question.Text = t.T("Play.StartQuestion");
            WithCodeRadio.Content = t.T("Play.WithCode");
            WithoutCodeRadio.Content = t.T("Play.WithoutCode");
            L_SelectSet.Text = t.T("Play.SelectSet");
            NoSetText.Text = t.T("Print.NoSet");
            L_HandedOut.Text = t.T("Play.HandedOut");
            HandedOutHint.Text = t.T("Play.HandedOutHint");
            AllOnBtn.Content = t.T("Play.AllOn");
            AllOffBtn.Content = t.T("Play.AllOff");
            if (_enableSemiOffline)
            {
                OpenLobbyBtn.Visibility = Visibility.Visible;
                OpenLobbyBtn.Content = "🌐 " + t.T("Play.OpenLobby");
                StartBtn.Content = "🎲 " + t.T("Play.StartGame");
                StartBtn.IsEnabled = false; // hostad: krävs öppen lobby innan vi kan starta
                PublicChk.Visibility = Visibility.Visible;
                PublicChk.Content = "🌍 " + t.T("Online.PublicLobby");
            }
            else
            {
                StartBtn.Content = t.T("Play.Title");
            }
            L_PreLobby.Text = t.T("Play.LobbyOpen");
            L_PreLobbyHint.Text = t.T("Play.LobbyHint");
            L_LobbyCode.Text = t.T("Online.LobbyCode");
            L_JoinUrl.Text = t.T("Online.JoinUrl");
            L_WaitingPlayers.Text = t.T("Play.WaitingPlayers");
            CopyUrlBtn.Content = "📋 " + t.T("Common.CopyUrl");
            CopyLinkWithCodeBtn.Content = "🔗 " + t.T("Common.CopyLinkWithCode");
            OpenUrlBtn.Content = "↗ " + t.T("Common.OpenUrl");
            TabTicketsBtn.Content = "🎟 " + t.T("Play.HandedOut");
            TabLobbyBtn.Content = "🌐 " + t.T("Play.LobbyOpen");
            // LoadSets selects the first set, which raises Set_Changed and builds the ticket list;
            // UpdateSetPanel then applies the radio state and builds it again with the final
            // visibility.
            LoadSets();
            UpdateSetPanel();

            // Container-cleanup (OpenLobby/Back/Start byter ut innehållet, så ev öppen
            // pre-lobby måste stängas o. hostens WS tas bort när setup-vyn lämnas).
            Unloaded += (_, _) => { _bridge?.Dispose(); _bridge = null; };
        }

        private void LoadSets()
        {
            var sets = AppState.Current.Storage.LoadAllLotSets();
            SetCombo.ItemsSource = sets.Select(x => new SetItem { Set = x }).ToList();
            // Selecting index 0 raises SelectionChanged, so BuildTicketList runs here when at
            // least one set exists.
            if (SetCombo.Items.Count > 0) SetCombo.SelectedIndex = 0;
            NoSetText.Visibility = sets.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Mode_Changed(object sender, RoutedEventArgs e) => UpdateSetPanel();

        private void Set_Changed(object sender, SelectionChangedEventArgs e) => BuildTicketList();

        /// <summary>
        /// Shows the set picker only in with-code mode and rebuilds the tickets, since leaving code
        /// mode must hide them.
        /// </summary>
        private void UpdateSetPanel()
        {
            // Radio Checked events can fire while InitializeComponent is still building the tree,
            // before later named elements such as SetPanel are assigned.
            if (SetPanel == null) return;
            bool withCode = WithCodeRadio.IsChecked == true;
            SetPanel.Visibility = withCode ? Visibility.Visible : Visibility.Collapsed;
            BuildTicketList();
        }

        /// <summary>Bygger listan med tilldelade brickor (bara i kod-läge). Markerade = ut på plan,
        /// avmarkerade = i reserv/kasse (de spelar inte med — matchas av bankatorns nummer i Play).</summary>
        private void BuildTicketList()
        {
            // Same early-call guard as in UpdateSetPanel.
            if (TicketList == null) return;
            // Rebuilding restarts with every ticket ticked, so earlier exclusions are dropped
            // whenever the mode or set changes.
            _excluded.Clear();
            _ticketBoxes.Clear();
            TicketList.Items.Clear();

            bool withCode = WithCodeRadio.IsChecked == true;
            var set = withCode ? (SetCombo.SelectedItem as SetItem)?.Set : null;
            // Only sets stored in with-code mode have per-ticket management; without one, the
            // ticket panel hides.
            if (set == null || set.CodeMode != LotCodeMode.WithLotCode)
            {
                TicketMgmtPanel.Visibility = Visibility.Collapsed;
                // The right-hand container also hosts the open lobby, so it stays visible while a
                // bridge exists.
                if (_bridge == null) RightContainer.Visibility = Visibility.Collapsed;
                UpdateTabsVisibility();
                return;
            }

            RightContainer.Visibility = Visibility.Visible;

            foreach (var t in set.Tickets)
            {
                // A ticket numbered 12 with lot code AB3 shows as "12  ·  AB3"; without a code
                // only "12".
                var label = t.HasLotCode ? $"{t.TicketNumber}  ·  {t.LotCode}" : t.TicketNumber;
                var cb = new CheckBox
                {
                    Content = label,
                    IsChecked = true,
                    Margin = new Thickness(0, 3, 0, 3),
                    Foreground = (Brush)FindResource("TextBrush"),
                    Tag = t.TicketNumber,
                };
                cb.Checked += (_, _) => _excluded.Remove(t.TicketNumber);
                cb.Unchecked += (_, _) => _excluded.Add(t.TicketNumber);
                _ticketBoxes.Add(cb);
                TicketList.Items.Add(cb);
            }

            // With an open lobby the lobby panel keeps the view; the tickets are reached through
            // the tab header instead.
            if (_bridge == null)
            {
                TicketMgmtPanel.Visibility = Visibility.Visible;
                PreLobbyPanel.Visibility = Visibility.Collapsed;
            }
            UpdateTabsVisibility();
        }

        /// <summary>
        /// Tabs are needed only when both panels have content: a ticket list and an open lobby.
        /// </summary>
        private void UpdateTabsVisibility()
        {
            bool hasTickets = _ticketBoxes.Count > 0;
            bool hasBridge = _bridge != null;
            TabHeader.Visibility = (hasTickets && hasBridge) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void TabTickets_Click(object sender, RoutedEventArgs e)
        {
            TicketMgmtPanel.Visibility = Visibility.Visible;
            PreLobbyPanel.Visibility = Visibility.Collapsed;
            StyleActiveTab(TabTicketsBtn, true);
            StyleActiveTab(TabLobbyBtn, false);
        }

        private void TabLobby_Click(object sender, RoutedEventArgs e)
        {
            TicketMgmtPanel.Visibility = Visibility.Collapsed;
            PreLobbyPanel.Visibility = Visibility.Visible;
            StyleActiveTab(TabTicketsBtn, false);
            StyleActiveTab(TabLobbyBtn, true);
        }

        /// <summary>
        /// The inactive style sets a gold border of width 1; the active style drops the border
        /// width to 0 and fills the button with gold.
        /// </summary>
        private void StyleActiveTab(Button btn, bool active)
        {
            if (active)
            {
                btn.Background = (Brush)FindResource("Gold");
                btn.Foreground = (Brush)FindResource("BgDeep");
                btn.BorderThickness = new Thickness(0);
            }
            else
            {
                btn.Background = (Brush)FindResource("BgPanel2");
                btn.Foreground = (Brush)FindResource("TextBrush");
                btn.BorderBrush = (Brush)FindResource("Gold");
                btn.BorderThickness = new Thickness(1);
            }
        }

        private void AllOn_Click(object sender, RoutedEventArgs e)
        {
            // Setting IsChecked raises Checked or Unchecked per box, so _excluded is updated
            // through the same handlers as manual clicks.
            foreach (var cb in _ticketBoxes) cb.IsChecked = true;
        }

        private void AllOff_Click(object sender, RoutedEventArgs e)
        {
            foreach (var cb in _ticketBoxes) cb.IsChecked = false;
        }

        // ---------- Öppna/stäng lobby ----------
        private async void OpenLobby_Click(object sender, RoutedEventArgs e)
        {
            var t = AppState.Current;
            // The button toggles: with a lobby open it closes the lobby after confirmation.
            if (_bridge != null)
            {
                if (MessageBox.Show(t.T("Play.CloseLobbyConfirm"), t.T("Play.CloseLobby"),
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                // A failed close request is ignored so the local bridge is still disposed and the
                // screen reset.
                try { await _bridge.CloseLobbyAsync(); } catch { }
                _bridge.Dispose(); _bridge = null;
                PreLobbyPanel.Visibility = Visibility.Collapsed;
                TabHeader.Visibility = Visibility.Collapsed;
                LobbyPlayersList.Items.Clear();
                PlayerCountText.Text = "0";
                if (_ticketBoxes.Count > 0) TicketMgmtPanel.Visibility = Visibility.Visible;
                else RightContainer.Visibility = Visibility.Collapsed;
                OpenLobbyBtn.Content = "🌐 " + t.T("Play.OpenLobby");
                StartBtn.IsEnabled = false;
                // Public or private is chosen when a lobby is created, so the checkbox is locked
                // only while one is open.
                PublicChk.IsEnabled = true;
                return;
            }

            // Disabled during the await so a second click cannot create a second bridge.
            OpenLobbyBtn.IsEnabled = false;
            OpenLobbyBtn.Content = "⏳ " + t.T("Common.Loading");
            try
            {
                // Assigned before the await so Unloaded can dispose it if the user leaves while
                // the lobby is being created.
                _bridge = new BingoApp.Services.SemiOfflineBridge();
                bool makePublic = PublicChk.IsChecked == true;
                await _bridge.CreateLobbyAsync(makePublic);
                // Leaving the screen during the await has disposed the bridge; nothing is left to show.
                if (_bridge == null) return;
                PublicChk.IsEnabled = false;

                RightContainer.Visibility = Visibility.Visible;
                PreLobbyPanel.Visibility = Visibility.Visible;
                // With tickets, both panels exist, so the tab header appears and the lobby tab is
                // styled as active.
                if (_ticketBoxes.Count > 0)
                {
                    TicketMgmtPanel.Visibility = Visibility.Collapsed;
                    TabHeader.Visibility = Visibility.Visible;
                    StyleActiveTab(TabTicketsBtn, false);
                    StyleActiveTab(TabLobbyBtn, true);
                }
                else
                {
                    TicketMgmtPanel.Visibility = Visibility.Collapsed;
                    TabHeader.Visibility = Visibility.Collapsed;
                }
                LobbyCodeText.Text = _bridge.LobbyCode;
                JoinUrlBox.Text = _bridge.JoinUrl;

                try
                {
                    var png = await _bridge.FetchQrAsync();
                    if (png != null)
                    {
                        var bmp = new BitmapImage();
                        bmp.BeginInit();
                        bmp.StreamSource = new MemoryStream(png);
                        // OnLoad reads the whole stream during EndInit, and Freeze makes the image
                        // immutable; together they let the image outlive the MemoryStream.
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.EndInit();
                        bmp.Freeze();
                        QrImage.Source = bmp;
                    }
                }
                catch { }
                // The QR await is a second point where leaving the screen can have disposed the
                // bridge.
                if (_bridge == null) return;

                BingoApp.Services.StreamerBlurService.Apply(PreLobbySensitiveArea, PreLobbySensitiveContent);

                // Subscribed only after setup succeeds; Start_Click unsubscribes when the bridge
                // moves to the game.
                _bridge.OnPlayersChanged += Bridge_PlayersChanged;

            OpenLobbyBtn.Content = "✕ " + AppState.Current.T("Play.CloseLobby");
            OpenLobbyBtn.IsEnabled = true;
            StartBtn.IsEnabled = true;
            }
            catch (Exception ex)
            {
                // On any failure the half-made bridge is disposed and the button returns to its
                // open-lobby state.
                MessageBox.Show(t.T("SemiOffline.ConnectFailed") + "\n\n" + ex.Message,
                    "CyroMex", MessageBoxButton.OK, MessageBoxImage.Warning);
                _bridge?.Dispose(); _bridge = null;
                OpenLobbyBtn.Content = "🌐 " + t.T("Play.OpenLobby");
                OpenLobbyBtn.IsEnabled = true;
                StartBtn.IsEnabled = false;
            }
        }

        // Dispatcher.Invoke rebuilds the player list on the UI thread, whichever thread raises the
        // event. Start_Click removes this handler when the bridge goes to the game.
        private void Bridge_PlayersChanged(List<BingoApp.Services.SemiOfflineBridge.PlayerInfo> list) =>
            Dispatcher.Invoke(() => RenderLobbyPlayers(list));

        private void RenderLobbyPlayers(List<BingoApp.Services.SemiOfflineBridge.PlayerInfo> list)
        {
            // The count is shown even for an empty list, together with a placeholder row.
            PlayerCountText.Text = list.Count.ToString();
            LobbyPlayersList.Items.Clear();
            if (list.Count == 0)
            {
                var t = AppState.Current;
                LobbyPlayersList.Items.Add(new TextBlock
                {
                    Text = "👤  " + t.T("Play.NoPlayersYet"),
                    Foreground = (Brush)FindResource("TextMuted"),
                    FontStyle = FontStyles.Italic,
                    FontSize = 12,
                    Margin = new Thickness(2, 4, 2, 4),
                });
                return;
            }
            foreach (var p in list)
            {
                // One row per player: an eye icon for spectators, a controller icon for players,
                // then the name.
                var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
                sp.Children.Add(new TextBlock
                {
                    Text = p.IsSpectator ? "👁" : "🎮",
                    FontSize = 14,
                    Margin = new Thickness(0, 0, 8, 0),
                });
                sp.Children.Add(new TextBlock
                {
                    Text = p.Name,
                    Foreground = (Brush)FindResource("TextBrush"),
                    FontSize = 13,
                    VerticalAlignment = VerticalAlignment.Center,
                });
                LobbyPlayersList.Items.Add(sp);
            }
        }

        private void CopyUrl_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clipboard calls can throw when another process holds the clipboard; errors are
                // swallowed, and the button then shows no confirmation.
                Clipboard.SetText(JoinUrlBox.Text);
                FlashCopyFeedback(CopyUrlBtn, "📋");
            }
            catch { }
        }

        private void CopyLinkWithCode_Click(object sender, RoutedEventArgs e)
        {
            if (_bridge == null) return;
            // Uses the bridge values rather than the text box, so it needs an open lobby.
            var linkWithCode = BingoApp.Services.StreamerBlurService.BuildJoinLinkWithCode(_bridge.JoinUrl, _bridge.LobbyCode);
            try
            {
                Clipboard.SetText(linkWithCode);
                FlashCopyFeedback(CopyLinkWithCodeBtn, "🔗");
            }
            catch { }
        }

        /// <summary>Visar tillfälligt "✓ Kopierat!" på knappen, återställer efter 1.5s.</summary>
        private void FlashCopyFeedback(Button btn, string originalIcon)
        {
            // The content from before the first flash is kept in Tag, so a second click during the
            // flash still restores the button text and not the "Copied" text.
            var originalContent = btn.Tag ??= btn.Content;
            // Each call starts its own one-shot timer, which stops itself at its first tick.
            btn.Content = "✓ " + AppState.Current.T("Common.Copied");
            var timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1.5)
            };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                btn.Content = originalContent;
            };
            timer.Start();
        }

        private void OpenUrl_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute is required on .NET Core for a URL to open in the default
                // browser; a failure is ignored.
                Process.Start(new ProcessStartInfo { FileName = JoinUrlBox.Text, UseShellExecute = true });
            }
            catch { }
        }

        private async void Start_Click(object sender, RoutedEventArgs e)
        {
            // The radio buttons alone set the mode passed to the game; the stored mode of the
            // chosen set is not used here.
            LotCodeMode mode = WithCodeRadio.IsChecked == true
                ? LotCodeMode.WithLotCode : LotCodeMode.WithoutLotCode;

            LotSet? set = null;
            if (mode == LotCodeMode.WithLotCode)
            {
                // With-code mode needs a set; without one the no-set hint is shown and nothing
                // starts.
                if (SetCombo.SelectedItem is SetItem si) set = si.Set;
                else { NoSetText.Visibility = Visibility.Visible; return; }
            }

            // Hostad läge: BridgeServer ägs av en live lobby som pre-lobby skapade. Flytta
            // HELA ägandet till PlayGameView (som stänger den vid destruction) → ingen dubbel-dispose.
            if (_bridge != null)
            {
                // Disabled before the await so the start cannot be requested twice.
                StartBtn.IsEnabled = false;
                await _bridge.StartGameAsync();
                // Leaving the screen during the await has disposed the lobby: no game starts.
                if (_bridge == null) return;
                var live = _bridge;
                // Cleared before navigation so this view's Unloaded handler does not dispose the
                // lobby now owned by the game.
                _bridge = null;
                live.OnPlayersChanged -= Bridge_PlayersChanged;
                // A new set is built from _excluded, so later changes in this view do not reach
                // the game.
                MainWindow.Go(new PlayGameView(set, mode, null, new HashSet<string>(_excluded), true, live));
                return;
            }
            MainWindow.Go(new PlayGameView(set, mode, null, new HashSet<string>(_excluded), _enableSemiOffline));
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            // Replacing the content unloads this view, and its Unloaded handler disposes any open
            // lobby.
            MainWindow.Go(new MainMenuView());
        }

        // combobox item for loaded sets
        private class SetItem
        {
            public LotSet Set { get; init; } = null!;
            /// <summary>
            /// A set named Spring with 40 tickets shows as "Spring  (40)".
            /// </summary>
            public string Display => $"{Set.Name}  ({Set.Count})";
            /// <summary>
            /// The ToString override means a combo without an item template shows the Display text.
            /// </summary>
            public override string ToString() => Display;
        }
    }
}
