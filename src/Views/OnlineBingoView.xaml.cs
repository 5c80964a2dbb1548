/*
 * Lets a host create an online bingo lobby through a REST call, shows a waiting room with the
 * lobby code, join link and QR image, and then runs the game screen. Create_Click stores the lobby
 * code, host token, join URL and server URL first. It then shows the waiting room, connects the
 * WebSocket client and starts polling, and every later HTTP call depends on those stored values.
 * Two channels keep the shared _state current: WebSocket events, each marshalled to the UI thread
 * through Dispatcher.Invoke, and a 2 s HTTP poll that repairs anything a lost push left stale,
 * with a 30 s heartbeat alongside. Wins from either channel are deduplicated by round, name and
 * ticket index before a win banner with confetti is shown. Fake-bingo and all-numbers-drawn
 * banners share one overlay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BingoApp.Services;

namespace BingoApp.Views
{
    public partial class OnlineBingoView : UserControl
    {
        /// <summary>
        /// Base address for the lobby REST API. Create_Click trims a trailing slash and copies it
        /// into _serverUrl, and every later request builds its URL from that copy.
        /// </summary>
        internal const string ServerUrl = "https://bingo.example";
        /// <summary>
        /// Sent as the X-Host-Key header on every REST request in this class, next to X-Host-Token
        /// once a lobby exists.
        /// </summary>
        internal const string HostKey = "YOUR_HOST_KEY";

        /// <summary>
        /// A single static HttpClient shared by all instances of the view and reused for every
        /// request, including the QR download.
        /// </summary>
        private static readonly HttpClient _http = new();

        /// <summary>
        /// Lobby code returned by the server. It is placed into every lobby endpoint path, for
        /// example /api/lobby/{code}/start.
        /// </summary>
        private string _lobbyCode = "";
        /// <summary>
        /// Per-lobby token from the create response, sent as X-Host-Token on host-only requests.
        /// The heartbeat does nothing while it is empty.
        /// </summary>
        private string _hostToken = "";
        /// <summary>
        /// Link players use to join. It is shown in the waiting room, copied to the clipboard and
        /// opened in the browser.
        /// </summary>
        private string _joinUrl = "";
        /// <summary>
        /// Stays empty until a lobby is created. PollOnceAsync and SendHeartbeatAsync return early
        /// while it is empty, so a timer tick before creation sends nothing.
        /// </summary>
        private string _serverUrl = "";
        /// <summary>
        /// Created in ConnectWebSocketAsync. Draw, pause, next round and chat check it for null and
        /// do nothing before a connection exists.
        /// </summary>
        private OnlineHostClient? _hostClient;
        /// <summary>
        /// Local mirror of the lobby. ApplyState replaces the whole object, while WebSocket events
        /// and polls change single fields of it in place.
        /// </summary>
        private OnlineHostClient.LobbyState _state = new();
        /// <summary>
        /// True once the host starts the game and reset if the start request fails.
        /// UpdatePlayerLists uses it to drop the kick and mute buttons from waiting-room rows.
        /// </summary>
        private bool _gameStarted;
        /// <summary>
        /// Set by closing the lobby or by a poll that reports status "finished". Once set, both the
        /// poll and the heartbeat return at once.
        /// </summary>
        private bool _lobbyClosed;
        /// <summary>
        /// Ticks every 2 s on the UI thread and calls PollOnceAsync. It is replaced whenever
        /// StartPolling runs.
        /// </summary>
        private DispatcherTimer? _pollTimer;

        // Track the last displayed round bingo for replay
        private string? _lastBingoName;
        /// <summary>
        /// Round and ticket index of the newest win, kept so ReplayBingo_Click can show the banner
        /// again.
        /// </summary>
        private int _lastBingoRound;
        private int _lastBingoTicketIdx;
        /// <summary>
        /// May be null when the win arrived without a card. PollOnceAsync fills it in later if the
        /// banner is still open.
        /// </summary>
        private int[][]? _lastBingoTicket;

        // Fake-Bingo announcements already shown — keyed by id from server, dedup across polls
        private readonly HashSet<string> _seenFakes = new();
        /// <summary>
        /// False until the first poll has passed the fake-bingo section. During that poll every
        /// fake id is only recorded, so announcements that already existed when polling began are
        /// not shown.
        /// </summary>
        private bool _firstPollDone;
        /// <summary>
        /// Latch that makes the all-drawn banner appear once each time the drawn count reaches the
        /// total. PollOnceAsync clears it when the count falls below the total, for example after a
        /// new round.
        /// </summary>
        private bool _allDrawnShown = false;

        // Heartbeat — periodic ping to the backend while the lobby is open.
        private DispatcherTimer? _heartbeatTimer;

        /// <summary>
        /// Source of the random sizes, colours, positions, rotations and durations of the confetti
        /// pieces.
        /// </summary>
        private readonly Random _winConfettiRng = new();
        /// <summary>
        /// Timer that spawns confetti waves. LaunchWinConfetti stops it and creates a new one on
        /// each win.
        /// </summary>
        private DispatcherTimer? _winConfettiTimer;

        /// <summary>
        /// Fills every label with localized text, offers 1 to 6 tickets with the int count in each
        /// item's Tag for Create_Click to read, and builds the 90-cell number board once so that
        /// UpdateGameUi only has to recolour cells.
        /// </summary>
        public OnlineBingoView()
        {
            InitializeComponent();
            var app = AppState.Current;
            BackBtn.Content = "← " + app.T("Common.Back");
            TitleText.Text = "🌐 " + app.T("Online.Title");
            L_Intro.Text = app.T("Online.Intro");
            L_Tickets.Text = app.T("Online.TicketsPerPlayer");
            L_MaxPlayers.Text = app.T("Online.MaxPlayers");
            ChatChk.Content = app.T("Online.ChatEnabled");
            SpectatorsChk.Content = app.T("Online.SpectatorsAllowed");
            PublicChk.Content = "🌍 " + app.T("Online.PublicLobby");
            FakeBingoChk.Content = "❌ " + app.T("Online.ShowFakeBingo");
            LateJoinChk.Content = "🚪 " + app.T("Online.AllowLateJoin");
            LateJoinPlayerRadio.Content = app.T("Online.LateJoinAsPlayer");
            LateJoinSpecRadio.Content = app.T("Online.LateJoinAsSpectator");
            CreateBtn.Content = "🚀 " + app.T("Online.CreateLobby");
            L_LobbyCode.Text = app.T("Online.LobbyCode");
            L_JoinUrl.Text = app.T("Online.JoinUrl");
            CopyUrlBtn.Content = "📋 " + app.T("Online.CopyUrl");
            CopyLinkWithCodeBtn.Content = "🔗 " + app.T("Common.CopyLinkWithCode");
            OpenUrlBtn.Content = "🌐 " + app.T("Online.OpenUrl");
            L_WaitingPlayers.Text = "👥 " + app.T("OnlineHost.WaitingPlayers");
            WaitEmptyText.Text = app.T("OnlineHost.NoPlayersYet");
            StartGameBtn.Content = "▶ " + app.T("OnlineHost.StartGame");
            WaitCloseBtn.Content = "✕ " + app.T("OnlineHost.CloseLobby");
            L_CurrentNumber.Text = app.T("OnlineHost.CurrentNumber");
            L_Board.Text = app.T("OnlineHost.BoardTitle");
            L_Players.Text = "👥 " + app.T("OnlineHost.PlayersTitle");
            L_Winners.Text = "🏆 " + app.T("OnlineHost.WinnersTitle");
            DrawBtn.Content = "🎲 " + app.T("OnlineHost.Draw");
            NextRoundBtn.Content = "▶ " + app.T("OnlineHost.NextRound");
            PauseBtn.Content = "⏸ " + app.T("OnlineHost.Pause");
            MuteBtn.Content = SoundService.Enabled ? "🔊" : "🔇";
            GameCloseBtn.Content = "✕ " + app.T("OnlineHost.CloseLobby");
            WinnersEmpty.Text = app.T("OnlineHost.NoWinners");
            GamePlayersEmpty.Text = app.T("OnlineHost.NoPlayersYet");
            L_Chat.Text = "💬 " + app.T("OnlineHost.ChatTitle");
            ChatSendBtn.Content = app.T("OnlineHost.ChatSend");
            ReplayBingoBtn.Content = "🎉 " + app.T("OnlineHost.ReplayLastBingo");
            ReplayBingoBtn.ToolTip = app.T("OnlineHost.ReplayLastBingo");

            CurrentNumberText.Text = "–";

            // Tickets combo
            for (int i = 1; i <= 6; i++)
            {
                TicketsCombo.Items.Add(new ComboBoxItem { Content = i.ToString(), Tag = i });
            }
            // Index 1 is the item whose Tag is 2.
            TicketsCombo.SelectedIndex = 1; // default 2

            // The board has to exist before any state update calls UpdateGameUi, which finds cells
            // through their Tag.
            BuildNumberBoard();
        }

        /// <summary>
        /// Stops both timers and disposes the WebSocket client before navigating away, so no poll
        /// or heartbeat tick runs for a view that is no longer shown. No close request is sent
        /// here, unlike CloseLobby_Click.
        /// </summary>
        private void Back_Click(object sender, RoutedEventArgs e)
        {
            _pollTimer?.Stop();
            _heartbeatTimer?.Stop();
            _hostClient?.Dispose();
            MainWindow.Go(new MainMenuView());
        }

        /// <summary>
        /// The null check covers the case where the event fires before the late-join panel has been
        /// created.
        /// </summary>
        private void LateJoinChk_Changed(object sender, RoutedEventArgs e)
        {
            if (LateJoinModePanel != null)
                LateJoinModePanel.IsEnabled = LateJoinChk.IsChecked == true;
        }

        /// <summary>
        /// Reads the setup controls, posts the lobby settings, and on success stores the lobby
        /// identifiers, switches to the waiting room, connects and starts polling. The button stays
        /// disabled during the request so a second click cannot create a second lobby. Any
        /// exception puts its message into ErrorText and enables the button again.
        /// </summary>
        private async void Create_Click(object sender, RoutedEventArgs e)
        {
            var app = AppState.Current;
            ErrorText.Visibility = Visibility.Collapsed;
            CreateBtn.IsEnabled = false;

            int tickets = 2;
            // Keeps the default of 2 when nothing is selected or the Tag is not an int.
            if (TicketsCombo.SelectedItem is ComboBoxItem cbi && cbi.Tag is int val) tickets = val;
            int maxPlayers = 50;
            // TryParse leaves 0 on failure, so both failure and values below 2 fall back to 50.
            // For example "abc" gives 50, "1" gives 50 and "8" gives 8. No upper limit is applied
            // here.
            if (!int.TryParse(MaxPlayersBox.Text, out maxPlayers) || maxPlayers < 2) maxPlayers = 50;
            bool chat = ChatChk.IsChecked == true;
            bool specs = SpectatorsChk.IsChecked == true;
            bool isPublic = PublicChk.IsChecked == true;
            bool fakeBingo = FakeBingoChk.IsChecked == true;
            bool lateJoin = LateJoinChk.IsChecked == true;
            // Only a checked spectator radio sends "spectator". Anything else, including neither
            // radio being checked, sends "player".
            string lateJoinMode = LateJoinSpecRadio.IsChecked == true ? "spectator" : "player";

            string themeId = app.Settings.ThemeId;

            try
            {
                // Create lobby via REST using the user's license key from settings
                var serverUrl = ServerUrl.TrimEnd('/');
                var licenseKey = app.Settings.LicenseKey;

                // A missing or whitespace-only license key stops the process before any network
                // call. The localized message reaches ErrorText through the catch below.
                if (string.IsNullOrWhiteSpace(licenseKey))
                    throw new InvalidOperationException(app.T("Online.NoLicense"));

                // System.Text.Json writes the member names of this anonymous object as the JSON
                // keys, for example chatEnabled, lateJoinMode and theme.
                var req = new {
                    licenseKey,
                    tickets,
                    maxPlayers,
                    chatEnabled = chat,
                    spectatorsAllowed = specs,
                    isPublic,
                    lateJoinEnabled = lateJoin,
                    lateJoinMode,
                    fakeBingoEnabled = fakeBingo,
                    theme = themeId
                };
                // The request is built by hand so the X-Host-Key header can be attached to this
                // single request instead of to the shared client.
                var httpReq = new HttpRequestMessage(HttpMethod.Post, $"{serverUrl}/api/lobby") {
                    Content = new StringContent(JsonSerializer.Serialize(req), Encoding.UTF8, "application/json")
                };
                httpReq.Headers.Add("X-Host-Key", HostKey);
                var res = await _http.SendAsync(httpReq);
                var body = await res.Content.ReadAsStringAsync();
                // On an error status the message is built from the body's "error" and optional
                // "reason" fields. For example error "limit" with reason "full" gives "limit
                // (full)". If the body is not JSON, the parse exception is swallowed and the raw
                // body stays as the message. The final text reads like "Server 403: limit (full)".
                if (!res.IsSuccessStatusCode)
                {
                    string? err = body;
                    try { using var doc = JsonDocument.Parse(body); var error = doc.RootElement.TryGetProperty("error", out var errorEl) ? errorEl.GetString() : null; var reason = doc.RootElement.TryGetProperty("reason", out var reasonEl) ? reasonEl.GetString() : null; err = error + (reason != null ? " (" + reason + ")" : ""); } catch { }
                    throw new Exception($"Server {(int)res.StatusCode}: {err}");
                }
                // A successful body must contain "ok" set to true plus "code", "hostToken" and
                // "joinUrl". GetProperty throws when one is missing, and that exception lands in
                // the catch and is shown like any other error.
                using var doc2 = JsonDocument.Parse(body);
                if (!doc2.RootElement.GetProperty("ok").GetBoolean())
                    throw new Exception(doc2.RootElement.GetProperty("error").GetString());

                _lobbyCode = doc2.RootElement.GetProperty("code").GetString()!;
                _hostToken = doc2.RootElement.GetProperty("hostToken").GetString()!;
                _joinUrl = doc2.RootElement.GetProperty("joinUrl").GetString()!;
                // Assigned only after all three response values were read, so the heartbeat and
                // the poll stay inert until the lobby really exists.
                _serverUrl = serverUrl;

                // Show waiting room
                ShowWaitingRoom(serverUrl);

                // Connect WebSocket
                await ConnectWebSocketAsync(serverUrl);
                // Runs only after ConnectAsync has completed. If ConnectAsync throws, the catch
                // shows the error and polling and the heartbeat are not started, while the waiting
                // room stays visible.
                StartPolling();
            }
            catch (Exception ex)
            {
                ErrorText.Text = ex.Message;
                ErrorText.Visibility = Visibility.Visible;
                CreateBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// Called without await from Create_Click, so the QR download runs while the WebSocket
        /// connects. Switches from the setup panel to the waiting room, fills in code and link,
        /// resets the player count, and finally applies the streamer blur to the sensitive area.
        /// </summary>
        private async void ShowWaitingRoom(string serverUrl)
        {
            SetupScroll.Visibility = Visibility.Collapsed;
            WaitScroll.Visibility = Visibility.Visible;

            LobbyCodeText.Text = _lobbyCode;
            JoinUrlBox.Text = _joinUrl;
            WaitPlayerCount.Text = "0";
            WaitEmptyText.Visibility = Visibility.Visible;

            // Load QR PNG
            try
            {
                // The server returns the lobby's QR code as image bytes. Any download or decode
                // failure is swallowed, and the QR area then stays empty.
                var bytes = await _http.GetByteArrayAsync(serverUrl + "/api/lobby/" + _lobbyCode + "/qr");
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.StreamSource = new System.IO.MemoryStream(bytes);
                // OnLoad decodes the image completely during EndInit, so the bitmap does not need
                // the memory stream afterwards. Freeze then makes the bitmap read-only.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();
                QrImage.Source = bmp;
            }
            catch { }

            // Streamer-Blur: hide sensitive content
            StreamerBlurService.Apply(OnlineSensitiveArea, OnlineSensitiveContent);
        }

        /// <summary>
        /// Registers one handler per client event before ConnectAsync, so events that come early in
        /// the connection are not missed. Every handler runs its work through Dispatcher.Invoke, so
        /// _state and the controls are only touched on the UI thread.
        /// </summary>
        private async Task ConnectWebSocketAsync(string serverUrl)
        {
            _hostClient = new OnlineHostClient(serverUrl, _lobbyCode, _hostToken);
            // A full state push replaces _state and redraws everything through ApplyState.
            // DiagText shows the player count for diagnosis.
            _hostClient.OnStateReceived += state =>
            {
                Dispatcher.Invoke(() =>
                {
                    DiagText.Text = $"state· players: {state.Players.Count}";
                    ApplyState(state);
                });
            };
            // The drawn list is copied into a new List, so the client's collection is not shared
            // with _state.
            _hostClient.OnNumberDrawn += (n, drawn, round) =>
            {
                Dispatcher.Invoke(() =>
                {
                    _state.Drawn = new List<int>(drawn);
                    _state.Round = round;
                    UpdateGameUi();
                });
            };
            _hostClient.OnRoundChanged += (round, finished) =>
            {
                Dispatcher.Invoke(() =>
                {
                    _state.Round = round;
                    UpdateGameUi();
                });
            };
            // While paused the draw button is disabled. Draw_Click's finally block enables it
            // again after a later draw.
            _hostClient.OnPauseChanged += paused =>
            {
                Dispatcher.Invoke(() =>
                {
                    _state.Paused = paused;
                    UpdatePauseButton();
                    DrawBtn.IsEnabled = !paused;
                });
            };
            // The server's full list is preferred when it is present and non-empty. Otherwise the
            // single player is added only if no entry has the same PlayerId, so a repeated join
            // event adds no duplicate row.
            _hostClient.OnPlayerJoined += (p, allPlayers) =>
            {
                Dispatcher.Invoke(() =>
                {
                    DiagText.Text = $"joined: {p.Name} · total: {allPlayers?.Count ?? 0}";
                    if (allPlayers != null && allPlayers.Count > 0)
                        _state.Players = allPlayers;
                    else if (!_state.Players.Any(x => x.PlayerId == p.PlayerId))
                        _state.Players.Add(p);
                    UpdatePlayerLists();
                });
            };
            // Same preference as on join. An empty or missing full list falls back to removing by
            // id, so the last player leaving still ends with an empty list.
            _hostClient.OnPlayerLeft += (pid, allPlayers) =>
            {
                Dispatcher.Invoke(() =>
                {
                    if (allPlayers != null && allPlayers.Count > 0)
                        _state.Players = allPlayers;
                    else
                        _state.Players.RemoveAll(p => p.PlayerId == pid);
                    UpdatePlayerLists();
                });
            };
            // Uses the same dedupe key as PollOnceAsync: round, name and ticket index. Whichever
            // channel reports a win first creates the entry and shows the banner, and the other
            // channel then skips it. Entries created here carry no PlayerId.
            _hostClient.OnBingoAnnounced += (round, name, ticketIdx, ticket) =>
            {
                Dispatcher.Invoke(() =>
                {
                    // Skip if we already have this exact announcement (e.g. WS + poll race).
                    if (_state.Winners.TryGetValue(round, out var wl) &&
                        wl.Exists(w => w.Name == name && w.TicketIndex == ticketIdx))
                        return;
                    if (!_state.Winners.ContainsKey(round))
                        _state.Winners[round] = new List<OnlineHostClient.WinnerInfo>();
                    _state.Winners[round].Add(new OnlineHostClient.WinnerInfo { Name = name, TicketIndex = ticketIdx });
                    _lastBingoName = name;
                    _lastBingoRound = round;
                    _lastBingoTicketIdx = ticketIdx;
                    _lastBingoTicket = ticket;
                    ReplayBingoBtn.Visibility = Visibility.Visible;
                    UpdateWinners();
                    ShowWinBanner(name, round, ticket);
                });
            };
            _hostClient.OnChat += (senderType, senderName, message) =>
            {
                Dispatcher.Invoke(() => AppendChat(senderType, senderName, message));
            };
            _hostClient.OnFakeBingo += (name, reason) =>
            {
                Dispatcher.Invoke(() =>
                {
                    // Fake-bingo banners are shown only by the polling backup.
                });
            };
            // Errors only reach the diagnostic line. No dialog is shown.
            _hostClient.OnError += (code, msg) =>
            {
                Dispatcher.Invoke(() => DiagText.Text = $"err: {code} {msg}");
            };
            // Every status value, including the default arm, writes an empty string, so any status
            // change clears the diagnostic line.
            _hostClient.OnConnectionStatus += st =>
            {
                Dispatcher.Invoke(() => DiagText.Text = st switch { OnlineHostClient.ConnectionStatus.Connected => "", OnlineHostClient.ConnectionStatus.Connecting => "", OnlineHostClient.ConnectionStatus.Reconnecting => "", OnlineHostClient.ConnectionStatus.Disconnected => "", _ => "" });
            };
            await _hostClient.ConnectAsync();
        }

        /// <summary>
        /// Replaces the _state reference, so the patches made by later events and polls go into the
        /// server's object. When chat is enabled the chat list is rebuilt from ChatHistory, which
        /// replaces any lines appended before. When chat is disabled the list is only hidden, not
        /// cleared.
        /// </summary>
        private void ApplyState(OnlineHostClient.LobbyState state)
        {
            _state = state;
            UpdatePlayerLists();
            UpdateGameUi();
            UpdateWinners();
            UpdatePauseButton();
            ChatPanel.Visibility = state.ChatEnabled ? Visibility.Visible : Visibility.Collapsed;
            if (state.ChatEnabled)
            {
                ChatList.Items.Clear();
                foreach (var m in state.ChatHistory) AppendChat(m.SenderType, m.SenderName, m.Message);
            }
        }

        private async void ChatSend_Click(object sender, RoutedEventArgs e)
        {
            await SendChatLineAsync();
        }

        /// <summary>
        /// Enter sends the line. The key is marked handled so no other handler processes it.
        /// </summary>
        private async void ChatInput_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                e.Handled = true;
                await SendChatLineAsync();
            }
        }

        /// <summary>
        /// The text is trimmed, and empty or whitespace-only input, or a missing client, sends
        /// nothing. The input box is cleared only after SendChatAsync has finished.
        /// </summary>
        private async Task SendChatLineAsync()
        {
            var msg = ChatInput.Text?.Trim();
            if (string.IsNullOrEmpty(msg) || _hostClient == null) return;
            await _hostClient.SendChatAsync(msg);
            ChatInput.Clear();
        }

        /// <summary>
        /// Builds one chat row as a two-column grid: the sender name in an auto-sized column and
        /// the message wrapping in the remaining width. Sender type "host" gets gold, "system" gets
        /// a muted italic name, and any other type uses the normal text brush. The list is scrolled
        /// to the end after each line.
        /// </summary>
        private void AppendChat(string senderType, string senderName, string message)
        {
            var isHost = senderType == "host";
            var isSystem = senderType == "system";
            var nameBrush = isSystem ? (Brush)FindResource("TextMuted")
                : isHost ? (Brush)FindResource("Gold")
                : (Brush)FindResource("TextBrush");

            var panel = new Grid();
            panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var nameBlock = new TextBlock
            {
                Text = senderName + ":",
                Foreground = nameBrush,
                FontWeight = FontWeights.Bold,
                FontSize = 12,
                Margin = new Thickness(0, 0, 6, 0),
                FontStyle = isSystem ? FontStyles.Italic : FontStyles.Normal
            };
            Grid.SetColumn(nameBlock, 0);
            panel.Children.Add(nameBlock);

            var msgBlock = new TextBlock
            {
                Text = message,
                Foreground = (Brush)FindResource("TextBrush"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetColumn(msgBlock, 1);
            panel.Children.Add(msgBlock);

            ChatList.Items.Add(new Border { Child = panel, Padding = new Thickness(0, 2, 0, 2) });
            ChatScroll.ScrollToEnd();
        }

        private async void StartGame_Click(object sender, RoutedEventArgs e)
        {
            // The view switches to the game before the start request is sent. A failed request or
            // an error status brings the waiting room back with a warning, so the host can start again.
            _gameStarted = true;
            WaitScroll.Visibility = Visibility.Collapsed;
            GameViewbox.Visibility = Visibility.Visible;
            // The {code} placeholder in the localized header is replaced by the lobby code.
            GameLobbyText.Text = "🎲 " + AppState.Current.T("game.hdr.lobbyPrefix").Replace("{code}", _lobbyCode);

            // Apply stream-safety blur to the lobby/Code text
            StreamerBlurService.Apply(GameLobbyTextArea, GameLobbyText);

            // The game screen is filled from the current state before the request goes out, so it
            // is populated while the start request is still running.
            UpdateGameUi();
            UpdatePlayerLists();
            UpdateWinners();

            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, _serverUrl + "/api/lobby/" + _lobbyCode + "/start");
                req.Headers.Add("X-Host-Key", HostKey);
                req.Headers.Add("X-Host-Token", _hostToken);
                using var res = await _http.SendAsync(req);
                // EnsureSuccessStatusCode throws on a non-success status, so an error status takes
                // the same rollback path as a network failure.
                res.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                _gameStarted = false;
                GameViewbox.Visibility = Visibility.Collapsed;
                WaitScroll.Visibility = Visibility.Visible;
                // Rebuilt with _gameStarted false again, so the waiting-room rows get their kick
                // and mute buttons back.
                UpdatePlayerLists();
                MessageBox.Show(AppState.Current.T("Online.TestFail") + " " + ex.Message, "CyroMex",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // State polling backup: if a WebSocket push is lost, the 2s poll restores
        // the live state from the backend.
        private void StartPolling()
        {
            // An existing timer is stopped before it is replaced, so calling StartPolling twice
            // does not leave two timers ticking.
            _pollTimer?.Stop();
            _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            // DispatcherTimer ticks on the UI thread, so PollOnceAsync can update controls
            // directly. A tick does not wait for the previous poll, so a slow request can overlap
            // the next one.
            _pollTimer.Tick += async (_, _) => await PollOnceAsync();
            _pollTimer.Start();

            // First poll immediately
            _ = PollOnceAsync();

            // Heartbeat every 30s
            _heartbeatTimer?.Stop();
            _heartbeatTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            _heartbeatTimer.Tick += async (_, _) => await SendHeartbeatAsync();
            _heartbeatTimer.Start();
            // The first heartbeat is sent at once instead of 30 s later, just as the first poll
            // above.
            _ = SendHeartbeatAsync();
        }

        /// <summary>
        /// Keeps the lobby marked as alive on the server. It does nothing after the lobby is closed
        /// or before one exists. The response is not read and failures are swallowed, so the next
        /// 30 s tick simply tries again.
        /// </summary>
        private async Task SendHeartbeatAsync()
        {
            if (_lobbyClosed) return;
            if (string.IsNullOrEmpty(_serverUrl) || string.IsNullOrEmpty(_hostToken)) return;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, _serverUrl + "/api/lobby/" + _lobbyCode + "/heartbeat");
                req.Headers.Add("X-Host-Key", HostKey);
                req.Headers.Add("X-Host-Token", _hostToken);
                await _http.SendAsync(req);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Fetches the /players snapshot with players, drawn numbers, round, winners, recent fakes,
        /// total number count and status, compares each section with _state, and redraws only what
        /// changed. Any exception, such as a network error, invalid JSON or a missing required
        /// property, ends this poll silently, and the sections after the failing point wait for the
        /// next tick.
        /// </summary>
        private async Task PollOnceAsync()
        {
            if (_lobbyClosed || string.IsNullOrEmpty(_serverUrl)) return;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, _serverUrl + "/api/lobby/" + _lobbyCode + "/players");
                req.Headers.Add("X-Host-Key", HostKey);
                req.Headers.Add("X-Host-Token", _hostToken);
                var res = await _http.SendAsync(req);
                // A non-success status skips this tick without changing anything.
                if (!res.IsSuccessStatusCode) return;
                var bodyText = await res.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(bodyText);
                var root = doc.RootElement;
                if (!root.GetProperty("ok").GetBoolean()) return;

                // Players
                var newPlayers = new List<OnlineHostClient.PlayerInfo>();
                // playerId and name are required, and a missing one throws and ends the poll. Mode
                // falls back to "auto", and isSpectator and muted fall back to false when absent.
                if (root.TryGetProperty("players", out var pls))
                {
                    foreach (var pe in pls.EnumerateArray())
                    {
                        newPlayers.Add(new OnlineHostClient.PlayerInfo
                        {
                            PlayerId = pe.GetProperty("playerId").GetString() ?? "",
                            Name = pe.GetProperty("name").GetString() ?? "",
                            Mode = pe.TryGetProperty("mode", out var mv) ? (mv.GetString() ?? "auto") : "auto",
                            IsSpectator = pe.TryGetProperty("isSpectator", out var sv) && sv.GetBoolean(),
                            Muted = pe.TryGetProperty("muted", out var mu)  && mu.GetBoolean()
                        });
                    }
                }
                // The list is replaced only when PlayerListsDiffer reports a change, so the rows
                // are not rebuilt every 2 s. Mode is not compared, so a change in mode alone does
                // not refresh the rows.
                if (PlayerListsDiffer(_state.Players, newPlayers))
                {
                    _state.Players = newPlayers;
                    UpdatePlayerLists();
                }

                // Drawn
                if (root.TryGetProperty("drawn", out var drawnEl) && drawnEl.ValueKind == JsonValueKind.Array)
                {
                    var d = new List<int>();
                    foreach (var n in drawnEl.EnumerateArray()) d.Add(n.GetInt32());
                    // Only the counts are compared. For example, 12 local numbers against 12 on
                    // the server count as unchanged, while a new round that shrinks the list
                    // counts as a change.
                    if (d.Count != _state.Drawn.Count)
                    {
                        _state.Drawn = d;
                        UpdateGameUi();
                    }
                }

                // Round
                if (root.TryGetProperty("round", out var rnd))
                {
                    var r = rnd.GetInt32();
                    if (r != _state.Round)
                    {
                        _state.Round = r;
                        UpdateGameUi();
                    }
                }

                // Winners — bei neuen Wins (inkl. WS-Backup falls Push verloren ging):
                // Karte nachladen + Win-Banner mit Karte zeigen
                if (root.TryGetProperty("winners", out var wRoot) && wRoot.ValueKind == JsonValueKind.Object)
                {
                    // Winners come as an object keyed by round number as text, such as "1".
                    // int.Parse throws on a non-numeric key, which ends the poll.
                    foreach (var prop in wRoot.EnumerateObject())
                    {
                        var rNum = int.Parse(prop.Name);
                        if (!_state.Winners.ContainsKey(rNum)) _state.Winners[rNum] = new List<OnlineHostClient.WinnerInfo>();
                        foreach (var we in prop.Value.EnumerateArray())
                        {
                            var name = we.GetProperty("name").GetString() ?? "";
                            var ticketIdx = we.GetProperty("ticketIndex").GetInt32();
                            var playerId = we.TryGetProperty("playerId", out var pidEl) ? (pidEl.GetString() ?? "") : "";
                            // Karte (ticket) — vom Server geliefert
                            int[][]? ticket = null;
                            // At most three rows are read and later rows are ignored. With fewer
                            // rows the remaining slots stay null. For example, two rows leave
                            // ticket[2] null, and BuildOnlineWinnerCard then skips that row.
                            if (we.TryGetProperty("ticket", out var tEl) && tEl.ValueKind == JsonValueKind.Array)
                            {
                                ticket = new int[3][];
                                int rowIdx = 0;
                                foreach (var rowEl in tEl.EnumerateArray())
                                {
                                    var row = new List<int>();
                                    foreach (var cellEl in rowEl.EnumerateArray())
                                        row.Add(cellEl.GetInt32());
                                    ticket[rowIdx++] = row.ToArray();
                                    if (rowIdx >= 3) break;
                                }
                            }
                            // Same key as the WebSocket handler. A win that push already announced
                            // is not shown twice, and it can only add its missing card to the open
                            // banner.
                            bool alreadyHave = _state.Winners[rNum].Exists(x => x.Name == name && x.TicketIndex == ticketIdx);
                            if (alreadyHave)
                            {
                                // Fill in the ticket if the open win banner was shown without one
                                if (ticket != null && _lastBingoName == name && _lastBingoRound == rNum && _lastBingoTicket == null
                                    && WinOverlay.Visibility == Visibility.Visible)
                                {
                                    _lastBingoTicket = ticket;
                                    WinCardHost.Content = BuildOnlineWinnerCard(ticket);
                                    WinCardBox.Visibility = Visibility.Visible;
                                }
                                continue;
                            }
                            // A new win stores the PlayerId from the poll, updates the replay
                            // fields and shows the banner. If one poll brings several new wins,
                            // each one calls ShowWinBanner, so the last one stays on screen.
                            _state.Winners[rNum].Add(new OnlineHostClient.WinnerInfo
                            {
                                PlayerId = playerId,
                                Name = name,
                                TicketIndex = ticketIdx
                            });
                            _lastBingoName = name;
                            _lastBingoRound = rNum;
                            _lastBingoTicketIdx = ticketIdx;
                            _lastBingoTicket = ticket;
                            ReplayBingoBtn.Visibility = Visibility.Visible;
                            UpdateWinners();
                            ShowWinBanner(name, rNum, ticket);
                        }
                    }
                }

                // Recent state-driven banners (FakeBingo-Backup)
                if (root.TryGetProperty("recentFakes", out var rf) && rf.ValueKind == JsonValueKind.Array)
                {
                    // Entries without an id are ignored. Ids already in _seenFakes are skipped, so
                    // each fake bingo triggers a banner once even though the server repeats it on
                    // later polls.
                    foreach (var e in rf.EnumerateArray())
                    {
                        var id  = e.TryGetProperty("id",   out var idEl) ? (idEl.GetString() ?? "") : "";
                        var nm  = e.TryGetProperty("name", out var nameEl) ? (nameEl.GetString() ?? "") : "";
                        if (string.IsNullOrEmpty(id)) continue;
                        if (!_firstPollDone) { _seenFakes.Add(id); continue; }
                        if (_seenFakes.Contains(id)) continue;
                        _seenFakes.Add(id);
                        DiagText.Text = "fake: " + nm;
                        ShowFakeBingoBanner(nm);
                    }
                }
                // Set only after the fake section, so a poll that failed earlier leaves it false
                // and the next poll only records ids again.
                _firstPollDone = true;

                // ALLE GEZOGEN Banner fuer Online-Host (state-driven, idempotent)
                int totalNumbers = root.TryGetProperty("totalNumbers", out var tnEl) ? tnEl.GetInt32() : 90;
                // The banner needs both a reached total and status "running". For example, with a
                // total of 90 and 90 numbers drawn it shows once and stays latched until the drawn
                // count falls below 90.
                if (_state.Drawn.Count >= totalNumbers && !_allDrawnShown && root.TryGetProperty("status", out var stEl2) && stEl2.GetString() == "running")
                {
                    _allDrawnShown = true;
                    ShowAllDrawnBanner();
                }
                else if (_state.Drawn.Count < totalNumbers)
                {
                    _allDrawnShown = false;
                }

                // Lobby finished → stop polling and heartbeat
                if (root.TryGetProperty("status", out var stEl) && stEl.GetString() == "finished")
                {
                    _lobbyClosed = true;
                    _pollTimer?.Stop();
                    _heartbeatTimer?.Stop();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Compares positionally by id, name, muted and spectator flag. A different order of the
        /// same players therefore counts as a change.
        /// </summary>
        private bool PlayerListsDiffer(List<OnlineHostClient.PlayerInfo> a, List<OnlineHostClient.PlayerInfo> b)
        {
            if (a.Count != b.Count) return true;
            for (int i = 0; i < a.Count; i++)
            {
                if (a[i].PlayerId != b[i].PlayerId || a[i].Name != b[i].Name
                    || a[i].Muted != b[i].Muted || a[i].IsSpectator != b[i].IsSpectator)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The button is disabled while the draw request runs, so quick double clicks cannot draw
        /// twice. The finally block enables it again whether the draw succeeds, returns false or
        /// throws.
        /// </summary>
        private async void Draw_Click(object sender, RoutedEventArgs e)
        {
            if (_hostClient == null) return;
            try
            {
                DrawBtn.IsEnabled = false;
                var drawn = await _hostClient.DrawNextAsync();
                // This warning stays until the next UpdateGameUi rewrites DrawStatsText.
                if (!drawn) DrawStatsText.Text = "⚠ Zahl konnte nicht gezogen werden";
            }
            catch (Exception) { /* draw error — button is re-enabled for retry */ }
            finally { DrawBtn.IsEnabled = true; }
        }

        /// <summary>
        /// Switches the app-wide sound setting and shows the matching speaker icon.
        /// </summary>
        private void Mute_Click(object sender, RoutedEventArgs e)
        {
            SoundService.Enabled = !SoundService.Enabled;
            MuteBtn.Content = SoundService.Enabled ? "🔊" : "🔇";
        }

        /// <summary>
        /// Asks for confirmation and shows _state.Players.Count, which includes spectators, unlike
        /// the counts in the player lists. After confirmation the timers stop before the close
        /// request. A failed request is ignored, and the client is disposed and the main menu shown
        /// either way.
        /// </summary>
        private async void CloseLobby_Click(object sender, RoutedEventArgs e)
        {
            var app = AppState.Current;
            int playerCount = _state.Players.Count;
            bool confirmed = ConfirmModal.Show(
                Window.GetWindow(this),
                "🚪", app.T("OnlineHost.CloseLobby"),
                app.T("OnlineHost.CloseLobbyMessage"),
                ConfirmModal.Kind.Danger,
                new[] {
                    ("👥", string.Format(app.T("OnlineHost.CloseLobbyInfo1"), playerCount)),
                    ("📊", app.T("OnlineHost.CloseLobbyInfo2")),
                    ("🔒", app.T("OnlineHost.CloseLobbyInfo3")),
                },
                "✕ " + app.T("OnlineHost.CloseLobbyConfirmBtn"),
                app.T("Common.Cancel"));
            if (!confirmed) return;
            _lobbyClosed = true;
            _pollTimer?.Stop();
            _heartbeatTimer?.Stop();
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, _serverUrl + "/api/lobby/" + _lobbyCode + "/close");
                req.Headers.Add("X-Host-Key", HostKey);
                req.Headers.Add("X-Host-Token", _hostToken);
                await _http.SendAsync(req);
            }
            catch { }
            _hostClient?.Dispose();
            MainWindow.Go(new MainMenuView());
        }

        /// <summary>
        /// The clicked button's Tag holds the player id. KickModal returns null on cancel, and
        /// otherwise a bool that is sent as muteChatPermanent. The response is not checked, and an
        /// immediate poll refreshes the list instead of waiting for the next tick.
        /// </summary>
        private async void KickPlayer_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: string playerId }) return;
            // Falls back to showing the id when the player is no longer in the local list.
            var playerName = _state.Players.FirstOrDefault(p => p.PlayerId == playerId)?.Name ?? playerId;
            bool? res = KickModal.Show(Window.GetWindow(this), playerName);
            if (res == null) return;
            bool mutePermanent = res.Value;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, _serverUrl + "/api/lobby/" + _lobbyCode + "/kick");
                req.Headers.Add("X-Host-Key", HostKey);
                req.Headers.Add("X-Host-Token", _hostToken);
                req.Content = new StringContent(JsonSerializer.Serialize(new { playerId, muteChatPermanent = mutePermanent }), Encoding.UTF8, "application/json");
                await _http.SendAsync(req);
                await PollOnceAsync();
            }
            catch { }
        }

        /// <summary>
        /// Requests the opposite of the locally stored mute flag. The local flag is changed after
        /// the request returns, whatever its status code, and the rows are rebuilt. The next poll
        /// overwrites the flag if the server disagrees, because PlayerListsDiffer compares Muted.
        /// </summary>
        private async void MutePlayer_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: string playerId }) return;
            var player = _state.Players.FirstOrDefault(p => p.PlayerId == playerId);
            if (player == null) return;
            bool newMuted = !player.Muted;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, _serverUrl + "/api/lobby/" + _lobbyCode + "/mute");
                req.Headers.Add("X-Host-Key", HostKey);
                req.Headers.Add("X-Host-Token", _hostToken);
                req.Content = new StringContent(JsonSerializer.Serialize(new { playerId, mutePermanent = newMuted }), Encoding.UTF8, "application/json");
                await _http.SendAsync(req);
                player.Muted = newMuted;
                UpdatePlayerLists();
            }
            catch { }
        }

        /// <summary>
        /// Asks for the opposite of the local pause flag. _state.Paused itself changes only through
        /// OnPauseChanged or a full state in ApplyState, since the poll does not read it.
        /// </summary>
        private async void Pause_Click(object sender, RoutedEventArgs e)
        {
            if (_hostClient != null)
                await _hostClient.TogglePauseAsync(!_state.Paused);
        }

        /// <summary>
        /// Confirms first. The round change then arrives through OnRoundChanged or the poll.
        /// </summary>
        private async void NextRound_Click(object sender, RoutedEventArgs e)
        {
            var app = AppState.Current;
            bool confirmed = ConfirmModal.Show(
                Window.GetWindow(this),
                "▶", app.T("OnlineHost.NextRound"),
                app.T("OnlineHost.NextRoundMessage"),
                ConfirmModal.Kind.Info,
                null,
                app.T("OnlineHost.NextRound"),
                app.T("Common.Cancel"));
            if (!confirmed) return;
            if (_hostClient != null)
                await _hostClient.NextRoundAsync();
        }

        /// <summary>
        /// Clipboard errors are swallowed. In that case the button does not flash.
        /// </summary>
        private void CopyUrl_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText(_joinUrl);
                FlashCopyBtn(CopyUrlBtn);
            }
            catch { }
        }

        /// <summary>
        /// The combined text comes from StreamerBlurService.BuildJoinLinkWithCode. A clipboard
        /// failure is handled as in CopyUrl_Click.
        /// </summary>
        private void CopyLinkWithCode_Click(object sender, RoutedEventArgs e)
        {
            var combined = StreamerBlurService.BuildJoinLinkWithCode(_joinUrl, _lobbyCode);
            try
            {
                Clipboard.SetText(combined);
                FlashCopyBtn(CopyLinkWithCodeBtn);
            }
            catch { }
        }

        private void FlashCopyBtn(Button btn)
        {
            // The content from before the first flash is kept in Tag, so a second click during the
            // flash still restores the button text and not the "Copied" text.
            var original = btn.Tag ??= btn.Content;
            btn.Content = "✓ " + AppState.Current.T("Common.Copied");
            // Restores that content after 1.5 s.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            // Each flash uses its own timer, which stops itself on its first tick.
            timer.Tick += (_, _) => { timer.Stop(); btn.Content = original; };
            timer.Start();
        }

        /// <summary>
        /// UseShellExecute hands the link to the system's default handler. Failures are ignored.
        /// </summary>
        private void OpenUrl_Click(object sender, RoutedEventArgs e)
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_joinUrl) { UseShellExecute = true }); }
            catch { }
        }

        /// <summary>
        /// Creates one cell for each number from 1 to 90, with the number stored in Tag, and
        /// UpdateGameUi finds cells through that Tag. The board is fixed at 90 cells, whatever
        /// totalNumbers the server reports.
        /// </summary>
        private void BuildNumberBoard()
        {
            NumberBoard.Children.Clear();
            for (int n = 1; n <= 90; n++)
            {
                var border = new Border
                {
                    Margin = new Thickness(2),
                    CornerRadius = new CornerRadius(6),
                    Background = (Brush)FindResource("BgPanel2"),
                    MinWidth = 32,
                    MinHeight = 32,
                    Tag = n
                };
                var txt = new TextBlock
                {
                    Text = n.ToString(),
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = (Brush)FindResource("TextMuted"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                border.Child = txt;
                NumberBoard.Children.Add(border);
            }
        }

        /// <summary>
        /// Shows the last drawn number as current, the count in the stats, and the round label,
        /// with names for rounds 1 to 3 and an empty name otherwise. It then recolours every cell.
        /// For example, drawn [5, 17, 42] shows 42, cells 5, 17 and 42 turn gold, and only 42 gets
        /// the glow.
        /// </summary>
        private void UpdateGameUi()
        {
            if (_state.Drawn.Count > 0)
                CurrentNumberText.Text = _state.Drawn[^1].ToString();
            else
                CurrentNumberText.Text = "–";

            var app = AppState.Current;
            DrawStatsText.Text = app.T("OnlineHost.DrawStats").Replace("{drawn}", _state.Drawn.Count.ToString());
            string roundName = _state.Round switch { 1 => app.T("game.round.1"), 2 => app.T("game.round.2"), 3 => app.T("game.round.3"), _ => "" };
            GameRoundText.Text = "Runde " + _state.Round + " · " + roundName;

            // Update board highlighting
            var drawnSet = new HashSet<int>(_state.Drawn);
            // -1 when nothing is drawn, so no cell gets the glow.
            int lastDrawn = _state.Drawn.Count > 0 ? _state.Drawn[^1] : -1;
            foreach (var child in NumberBoard.Children)
            {
                if (child is not Border border) continue;
                if (border.Tag is not int n) continue;
                if (border.Child is not TextBlock txt) continue;

                if (drawnSet.Contains(n))
                {
                    border.Background = (Brush)FindResource("Gold");
                    txt.Foreground = (Brush)FindResource("BgDeep");
                    if (n == lastDrawn)
                        border.Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 0, Color = Color.FromRgb(76, 195, 138), Opacity = 0.8 };
                    else
                        border.Effect = null;
                }
                else
                {
                    border.Background = (Brush)FindResource("BgPanel2");
                    txt.Foreground = (Brush)FindResource("TextMuted");
                    border.Effect = null;
                }
            }
        }

        private void UpdatePauseButton()
        {
            var app = AppState.Current;
            PauseBtn.Content = _state.Paused ? "▶ " + app.T("OnlineHost.Resume") : "⏸ " + app.T("OnlineHost.Pause");
        }

        /// <summary>
        /// Rebuilds both lists from scratch on every call. The count excludes spectators, but the
        /// empty hint depends on the full list, so two spectators alone show a count of 0 without
        /// the hint. Game rows always get buttons, while waiting rows lose them once the game has
        /// started.
        /// </summary>
        private void UpdatePlayerLists()
        {
            var app = AppState.Current;
            int playerCount = _state.Players.Count(p => !p.IsSpectator);
            WaitPlayerCount.Text = playerCount.ToString();
            GamePlayerCount.Text = playerCount.ToString();

            WaitEmptyText.Visibility = _state.Players.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            GamePlayersEmpty.Visibility = _state.Players.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            WaitPlayersList.Items.Clear();
            GamePlayersList.Items.Clear();

            foreach (var player in _state.Players)
            {
                WaitPlayersList.Items.Add(MakePlayerRow(player, kickable: !_gameStarted));
                GamePlayersList.Items.Add(MakePlayerRow(player, kickable: true));
            }
        }

        /// <summary>
        /// Builds a three-column row: name stack, mute button and kick button. The mute icon and
        /// the mute button appear only for non-spectators. Both buttons carry the player id in Tag
        /// for their click handlers, and when kickable is false the row only shows the name.
        /// </summary>
        private UIElement MakePlayerRow(OnlineHostClient.PlayerInfo p, bool kickable)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var nameStack = new StackPanel { Orientation = Orientation.Horizontal };
            if (p.Muted && !p.IsSpectator)
            {
                nameStack.Children.Add(new TextBlock { Text = "🔇 ", FontSize = 13,
                    Foreground = (Brush)FindResource("DangerBrush"),
                    VerticalAlignment = VerticalAlignment.Center });
            }
            nameStack.Children.Add(new TextBlock
            {
                Text = p.Name,
                Foreground = (Brush)FindResource("TextBrush"),
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            });
            // Spectators get an eye symbol. Mode "manual" shows "manual", and any other value
            // shows "auto".
            string modeText = p.IsSpectator ? " · 👁" : (p.Mode == "manual" ? " · manual" : " · auto");
            nameStack.Children.Add(new TextBlock
            {
                Text = modeText,
                Foreground = (Brush)FindResource("TextMuted"),
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0)
            });
            Grid.SetColumn(nameStack, 0);
            grid.Children.Add(nameStack);

            if (kickable)
            {
                if (!p.IsSpectator)
                {
                    // The button shows the action it performs: a speaker to unmute a muted player
                    // and a crossed speaker to mute. The gold background marks a muted player.
                    var muteBtn = new Button
                    {
                        Content = p.Muted ? "🔊" : "🔇",
                        Tag = p.PlayerId,
                        Padding = new Thickness(8, 2, 8, 2),
                        FontSize = 12,
                        Background = p.Muted ? (Brush)FindResource("Gold") : (Brush)FindResource("BgPanel2"),
                        Foreground = p.Muted ? (Brush)FindResource("BgDeep") : (Brush)FindResource("TextBrush"),
                        BorderThickness = new Thickness(0),
                        Margin = new Thickness(0, 0, 4, 0),
                        Cursor = System.Windows.Input.Cursors.Hand,
                        ToolTip = p.Muted ? "Unmute Chat" : "Mute Chat"
                    };
                    muteBtn.Click += MutePlayer_Click;
                    Grid.SetColumn(muteBtn, 1);
                    grid.Children.Add(muteBtn);
                }

                var kickBtn = new Button
                {
                    Content = "✕",
                    Tag = p.PlayerId,
                    Padding = new Thickness(10, 2, 10, 2),
                    FontSize = 12,
                    Background = (Brush)FindResource("DangerBrush"),
                    Foreground = Brushes.White,
                    BorderThickness = new Thickness(0),
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                kickBtn.Click += KickPlayer_Click;
                Grid.SetColumn(kickBtn, 2);
                grid.Children.Add(kickBtn);
            }

            var border = new Border
            {
                Background = (Brush)FindResource("BgDeep"),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 0, 0, 4)
            };
            border.Child = grid;
            return border;
        }

        /// <summary>
        /// Lists winners for rounds 1, 2 and 3 in that order. Wins stored under any other round
        /// number are not shown. The ticket index is displayed 1-based, so index 0 reads "Karte 1".
        /// </summary>
        private void UpdateWinners()
        {
            WinnersList.Items.Clear();
            int total = 0;
            foreach (int r in new[] { 1, 2, 3 })
            {
                if (!_state.Winners.TryGetValue(r, out var list)) continue;
                foreach (var w in list)
                {
                    var border = new Border
                    {
                        Background = (Brush)FindResource("BgDeep"),
                        BorderBrush = (Brush)FindResource("SuccessBrush"),
                        BorderThickness = new Thickness(3, 0, 0, 0),
                        CornerRadius = new CornerRadius(6),
                        Padding = new Thickness(10, 6, 10, 6),
                        Margin = new Thickness(0, 0, 0, 4)
                    };
                    border.Child = new TextBlock
                    {
                        Text = $"🏆 {w.Name} · Runde {r} · Karte {w.TicketIndex + 1}",
                        Foreground = (Brush)FindResource("TextBrush"),
                        FontSize = 13,
                        TextWrapping = TextWrapping.Wrap
                    };
                    WinnersList.Items.Add(border);
                    total++;
                }
            }
            WinnersEmpty.Visibility = total == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // ════════════════════════════════════════════════════════════════════
        //  WIN BANNER + KONFETTI + EFFEKTE
        // ════════════════════════════════════════════════════════════════════

        private void ShowWinBanner(string playerName, int round, int[][]? ticket = null)
        {
            // Fills the overlay texts, renders the card only when the ticket has exactly three
            // rows, then fades in, pops the panel, pulses the title, plays the win sound and
            // starts confetti. Each BeginAnimation replaces the running animation on the same
            // property, so calling it again restarts the effects. The title gets a new
            // ScaleTransform each time, with a pulse that repeats forever.
            var app = AppState.Current;
            // The "capybara" theme changes the title text here and the confetti colours in
            // LaunchWinConfetti.
            bool isCapy = app.Settings.ThemeId == "capybara";

            string roundName = round switch { 1 => app.T("game.round.1"), 2 => app.T("game.round.2"), 3 => app.T("game.round.3"), _ => "" };
            WinBingoText.Text = isCapy ? "🐹 BINGO! 🐹" : "🏆 BINGO!";
            WinNameText.Text = playerName;
            // The localized label receives the round number as {0} and the round name as {1}.
            WinRoundText.Text = string.Format(app.T("OnlineHost.WinnerLabel"), round, roundName);
            WinCloseBtn.Content = app.T("Common.Close");

            // Karte rendern (immer neu, alt verwerfen)
            if (ticket != null && ticket.Length == 3)
            {
                WinCardHost.Content = BuildOnlineWinnerCard(ticket);
                WinCardBox.Visibility = Visibility.Visible;
            }
            else
            {
                WinCardBox.Visibility = Visibility.Collapsed;
            }

            // Fade-in
            WinOverlay.Visibility = Visibility.Visible;
            WinOverlay.Opacity = 0;
            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250));
            WinOverlay.BeginAnimation(OpacityProperty, fadeIn);

            // Pop scale
            var popAnim = new DoubleAnimation(0.6, 1.0, TimeSpan.FromMilliseconds(500))
            {
                EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.6 }
            };
            WinScale.BeginAnimation(ScaleTransform.ScaleXProperty, popAnim);
            WinScale.BeginAnimation(ScaleTransform.ScaleYProperty, popAnim);

            // Pulse title
            var pulse = new DoubleAnimation(1.0, 1.08, TimeSpan.FromMilliseconds(600))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase()
            };
            var titleScale = new ScaleTransform(1, 1);
            WinBingoText.RenderTransform = titleScale;
            WinBingoText.RenderTransformOrigin = new Point(0.5, 0.5);
            titleScale.BeginAnimation(ScaleTransform.ScaleXProperty, pulse);
            titleScale.BeginAnimation(ScaleTransform.ScaleYProperty, pulse);

            // A failing sound call is ignored, so confetti still starts.
            try { SoundService.PlayWin(); } catch { }
            LaunchWinConfetti();
        }

        /// <summary>
        /// Hides the overlay at once and clears all confetti. ReplayBingo_Click can show it again.
        /// </summary>
        private void WinClose_Click(object sender, RoutedEventArgs e)
        {
            WinOverlay.Visibility = Visibility.Collapsed;
            StopWinConfetti();
        }

        // Online-Host Winner-Card: 3x9 Karte mit Gold-Markern fuer getroffene Zahlen
        private FrameworkElement BuildOnlineWinnerCard(int[][] ticket)
        {
            // Marks hits against the current _state.Drawn, not against the numbers drawn when the
            // win happened. A replay after later draws, or after a new round has reset the list,
            // can therefore show different gold cells.
            var drawn = new HashSet<int>(_state.Drawn);
            var gold = (Brush)FindResource("Gold");
            var bgDeep = (Brush)FindResource("BgDeep");
            // Translucent fill laid under a completely drawn row.
            var winRowFill = new SolidColorBrush(Color.FromArgb(70, 0xF0, 0xA8, 0x4B));
            var cellFill = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255));
            var textMain = (Brush)FindResource("TextBrush");
            var border = new SolidColorBrush(Color.FromArgb(60, 255, 255, 255));

            bool[] hits = new bool[3];
            // A row counts as complete when each non-zero number in it has been drawn, while 0
            // marks an empty cell. For example, a row holding 3 and 25 with the rest zeros is
            // complete once 3 and 25 are drawn.
            for (int r = 0; r < 3 && r < ticket.Length; r++)
            {
                if (ticket[r] == null) { hits[r] = false; continue; }
                bool all = true;
                for (int c = 0; c < 9 && c < ticket[r].Length; c++)
                {
                    int v = ticket[r][c];
                    if (v == 0) continue;
                    if (!drawn.Contains(v)) { all = false; break; }
                }
                hits[r] = all;
            }

            var grid = new Grid();
            // Always a 3 by 9 grid of 36 px cells. Short rows leave their trailing cells empty.
            for (int c = 0; c < 9; c++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
            for (int r = 0; r < 3; r++) grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(36) });

            for (int r = 0; r < 3 && r < ticket.Length; r++)
            {
                if (ticket[r] == null) continue;
                // The highlight is added before the row's cells, and later children draw on top,
                // so the cells stay visible over it.
                if (hits[r])
                {
                    var winRow = new Border
                    {
                        Background = winRowFill,
                        CornerRadius = new CornerRadius(8),
                        Margin = new Thickness(0, 1, 0, 1)
                    };
                    Grid.SetRow(winRow, r);
                    Grid.SetColumn(winRow, 0);
                    Grid.SetColumnSpan(winRow, 9);
                    grid.Children.Add(winRow);
                }
                for (int c = 0; c < 9 && c < ticket[r].Length; c++)
                {
                    int n = ticket[r][c];
                    bool hit = n != 0 && drawn.Contains(n);
                    var cell = new Border
                    {
                        Margin = new Thickness(2),
                        CornerRadius = new CornerRadius(7),
                        BorderBrush = border,
                        BorderThickness = new Thickness(n == 0 ? 0 : 1),
                        Background = n == 0 ? Brushes.Transparent : (hit ? gold : cellFill),
                    };
                    if (n != 0)
                    {
                        cell.Child = new TextBlock
                        {
                            Text = n.ToString(),
                            FontWeight = FontWeights.Bold,
                            FontSize = 16,
                            Foreground = hit ? bgDeep : textMain,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                        };
                    }
                    Grid.SetRow(cell, r);
                    Grid.SetColumn(cell, c);
                    grid.Children.Add(cell);
                }
            }
            return grid;
        }

        /// <summary>
        /// Starts up to 8 waves, one every 260 ms, with 35 pieces each, which makes 280 pieces.
        /// Each piece falls, sways and spins, and is removed from the canvas when its fall ends.
        /// Before layout the canvas size is taken as 800 by 600.
        /// </summary>
        private void LaunchWinConfetti()
        {
            WinConfettiCanvas.Children.Clear();
            var app = AppState.Current;
            bool isCapy = app.Settings.ThemeId == "capybara";

            var goldBrush = TryFindResource("Gold") as SolidColorBrush;
            var goldSoftBrush = TryFindResource("GoldSoft") as SolidColorBrush;
            // Falls back to fixed colours when the resources are missing or are not solid colour
            // brushes.
            var goldColor = goldBrush?.Color ?? Color.FromRgb(0xE0, 0xB1, 0x00);
            var goldSoftColor = goldSoftBrush?.Color ?? Color.FromRgb(0xF4, 0xD0, 0x4A);

            var colors = isCapy
                ? new[] {
                    Color.FromRgb(0xC8, 0x89, 0x4B), // amber
                    Color.FromRgb(0xE8, 0xB2, 0x7A), // light orange
                    Color.FromRgb(0xF0, 0xA8, 0x4B)  // orange
                }
                : new[] {
                    goldColor,
                    goldSoftColor,
                    Color.FromRgb(0x27, 0xC2, 0x8B),
                    Color.FromRgb(0x4A, 0x90, 0xE2)
                };

            _winConfettiTimer?.Stop();
            int waves = 0;
            _winConfettiTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(260) };
            _winConfettiTimer.Tick += (_, _) =>
            {
                waves++;
                // The counter rises before the check, so ticks 1 to 8 spawn waves and tick 9 stops
                // the timer.
                if (waves > 8) { _winConfettiTimer.Stop(); return; }
                double w = WinConfettiCanvas.ActualWidth > 0 ? WinConfettiCanvas.ActualWidth : 800;
                double h = WinConfettiCanvas.ActualHeight > 0 ? WinConfettiCanvas.ActualHeight : 600;
                for (int i = 0; i < 35; i++)
                {
                    var rect = new System.Windows.Shapes.Rectangle
                    {
                        Width = 8 + _winConfettiRng.Next(8),
                        Height = 12 + _winConfettiRng.Next(10),
                        Fill = new SolidColorBrush(colors[_winConfettiRng.Next(colors.Length)]),
                        RadiusX = 2, RadiusY = 2,
                        Opacity = 0.95
                    };
                    double x = _winConfettiRng.NextDouble() * w;
                    Canvas.SetLeft(rect, x);
                    Canvas.SetTop(rect, -20);
                    var rt = new RotateTransform(_winConfettiRng.Next(0, 360));
                    rect.RenderTransform = rt;
                    rect.RenderTransformOrigin = new Point(0.5, 0.5);
                    WinConfettiCanvas.Children.Add(rect);

                    // Falls from 20 px above the top to 40 px below the bottom in 2200 to 3699 ms,
                    // and the quadratic ease-in makes it speed up as it falls.
                    var fall = new DoubleAnimation(-20, h + 40, TimeSpan.FromMilliseconds(2200 + _winConfettiRng.Next(1500)))
                    {
                        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
                    };
                    fall.Completed += (_, _) => WinConfettiCanvas.Children.Remove(rect);
                    rect.BeginAnimation(Canvas.TopProperty, fall);

                    // Drifts from its start by -80 to +79 px. Random.Next excludes the upper
                    // bound, and the duration is drawn separately from the fall.
                    var sway = new DoubleAnimation(x, x + _winConfettiRng.Next(-80, 80), TimeSpan.FromMilliseconds(2200 + _winConfettiRng.Next(1500)))
                    {
                        EasingFunction = new SineEase()
                    };
                    rect.BeginAnimation(Canvas.LeftProperty, sway);

                    // Random.Next(2, 5) yields 2, 3 or 4, so each piece makes 720, 1080 or 1440
                    // degrees of rotation.
                    var spin = new DoubleAnimation(0, 360 * _winConfettiRng.Next(2, 5), TimeSpan.FromMilliseconds(2000 + _winConfettiRng.Next(1500)));
                    rt.BeginAnimation(RotateTransform.AngleProperty, spin);
                }
            };
            _winConfettiTimer.Start();
        }

        /// <summary>
        /// Stops new waves and removes all pieces, including those still falling.
        /// </summary>
        private void StopWinConfetti()
        {
            _winConfettiTimer?.Stop();
            WinConfettiCanvas.Children.Clear();
        }

        /// <summary>
        /// Uses the overlay shared with the all-drawn banner and does not set its colours itself.
        /// It relies on ShowAllDrawnBanner having restored the red styling after its fade-out. Each
        /// call starts its own hide timer, so the overlay fades out 2.5 s after each call.
        /// </summary>
        private void ShowFakeBingoBanner(string playerName)
        {
            var app = AppState.Current;
            FakeTitleText.Text = app.T("OnlineHost.FakeBingoTitle");
            FakeSubText.Text = string.Format(app.T("OnlineHost.FakeBingoText"), playerName);

            // Fade-in + shake overlay
            FakeOverlay.Visibility = Visibility.Visible;
            FakeOverlay.Opacity = 0;
            var fadeAnim = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150));
            FakeOverlay.BeginAnimation(OpacityProperty, fadeAnim);

            // Shake: 10 wackelnde Schritte ±12px
            var shakeAnim = new DoubleAnimationUsingKeyFrames();
            // Keyframes at 0, 50 and so on up to 450 ms alternate between -12 and +12 px, and the
            // last frame returns to 0 at 500 ms.
            for (int i = 0; i < 10; i++)
            {
                double x = (i % 2 == 0) ? -12 : 12;
                shakeAnim.KeyFrames.Add(new LinearDoubleKeyFrame(x,
                    KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(i * 50))));
            }
            shakeAnim.KeyFrames.Add(new LinearDoubleKeyFrame(0,
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(500))));
            FakeShake.BeginAnimation(TranslateTransform.XProperty, shakeAnim);

            // Nach 2.5s: fade-out
            var hideTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2500) };
            hideTimer.Tick += (_, _) =>
            {
                hideTimer.Stop();
                var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(250));
                fadeOut.Completed += (_, _) => FakeOverlay.Visibility = Visibility.Collapsed;
                FakeOverlay.BeginAnimation(OpacityProperty, fadeOut);
            };
            hideTimer.Start();
        }

        // Banner wenn alle Zahlen gezogen sind (Server-State-driven, idempotent)
        private void ShowAllDrawnBanner()
        {
            // Restyles the shared overlay in gold, keeps it for 6 s and fades it out over 400 ms.
            // When the fade ends, the background, box border and title colour are restored so the
            // overlay looks right for fake-bingo banners again. A fake banner shown during those 6
            // s appears with the gold styling.
            var app = AppState.Current;
            var goldBrush = TryFindResource("Gold") as SolidColorBrush
                ?? new SolidColorBrush(Color.FromRgb(0xE0, 0xB1, 0x00));
            FakeOverlay.Background = new SolidColorBrush(
                Color.FromArgb(0xCC, 0x0A, 0x15, 0x30));
            // The box border is recoloured only when the overlay's first child is a Border.
            // Otherwise only the title colour changes.
            if (FakeOverlay.Children.Count > 0 && FakeOverlay.Children[0] is Border boxBorder)
                boxBorder.BorderBrush = goldBrush;
            FakeTitleText.Foreground = goldBrush;
            FakeTitleText.Text = "🎰 " + app.T("OnlineHost.AllDrawnTitle");
            FakeSubText.Text = app.T("OnlineHost.AllDrawnText");

            FakeOverlay.Visibility = Visibility.Visible;
            FakeOverlay.Opacity = 0;
            var fadeAnim = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250));
            FakeOverlay.BeginAnimation(OpacityProperty, fadeAnim);

            var hideTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(6000) };
            hideTimer.Tick += (_, _) =>
            {
                hideTimer.Stop();
                var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(400));
                fadeOut.Completed += (_, _) =>
                {
                    FakeOverlay.Visibility = Visibility.Collapsed;
                    FakeOverlay.Background = new SolidColorBrush(
                        Color.FromArgb(0xCC, 0x1a, 0x04, 0x08));
                    // Reset border color back to red
                    if (FakeOverlay.Children.Count > 0 && FakeOverlay.Children[0] is Border box) {
                        box.BorderBrush = TryFindResource("DangerBrush") as Brush
                            ?? new SolidColorBrush(Color.FromRgb(0xFF, 0x4D, 0x6D));
                    }
                    FakeTitleText.Foreground = TryFindResource("DangerBrush") as Brush
                        ?? new SolidColorBrush(Color.FromRgb(0xFF, 0x4D, 0x6D));
                };
                FakeOverlay.BeginAnimation(OpacityProperty, fadeOut);
            };
            hideTimer.Start();
        }

        /// <summary>
        /// Does nothing before the first win. Otherwise it shows the stored win again, and without
        /// a card if none was ever received.
        /// </summary>
        private void ReplayBingo_Click(object sender, RoutedEventArgs e)
        {
            if (_lastBingoName == null) return;
            ShowWinBanner(_lastBingoName, _lastBingoRound, _lastBingoTicket);
        }
    }
}
