/*
 * Shows the main menu: a license badge coloured by pro or free status, and one tile per section
 * that navigates to its view. The first time a menu is built in the process, a recovery check is
 * queued. It offers to resume a saved game session or deletes it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using BingoApp.Models;

namespace BingoApp.Views;

public partial class MainMenuView : UserControl
{
    /// <summary>
    /// Being static, this flag outlives single menu instances. The recovery prompt appears at most
    /// once per run, even if the user declines.
    /// </summary>
    private static bool _recoveryChecked;

    public MainMenuView()
    {
        InitializeComponent();
        AppState S = AppState.Current;
        MenuSubtitle.Text = S.T("Menu.Title");
        ExitBtn.Content = S.T("Menu.Exit");

        bool pro = S.IsPro;
        ModeBadge.Text = pro ? S.T("License.ModePro") : S.T("License.ModeFree");
        // The badge background is coloured only when its parent is a Border. Otherwise only the
        // text colour changes.
        if (ModeBadge.Parent is Border b)
            b.Background = pro ? (Brush)FindResource("Gold") : (Brush)FindResource("BgPanel2");
        ModeBadge.Foreground = pro ? (Brush)FindResource("BgDeep") : (Brush)FindResource("TextMuted");

        AddTile("Menu.Lots", "🎟", false, () => MainWindow.Go(new LotsHubView(0)));
        AddTile("Menu.PlayGame", "🎲", false, () => MainWindow.Go(new PlayModeView()));
        AddTile("Menu.History", "📊", false, () => MainWindow.Go(new HistoryView()));
        AddTile("Menu.Settings", "⚙", false, () => MainWindow.Go(new SettingsView()));

        if (!_recoveryChecked)
        {
            _recoveryChecked = true;
            // Queued at Loaded priority, so the message box appears after the menu has been laid
            // out rather than inside the constructor.
            Dispatcher.BeginInvoke((Action)CheckRecovery, DispatcherPriority.Loaded);
        }
    }

    private void CheckRecovery()
    {
        AppState S = AppState.Current;
        var session = S.Storage.LoadSession();
        // If there is no session, or one without progress, nothing is asked and nothing is
        // deleted.
        if (session == null || !session.HasProgress) return;
        // The prompt is formatted with the count of drawn numbers and the current round.
        var r = MessageBox.Show(S.T("Recover.Message", session.DrawnOrder.Count, session.Round),
            S.T("Recover.Title"), MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (r == MessageBoxResult.Yes)
            MainWindow.Go(new PlayGameView(S.Storage.LoadLotSetById(session.LotSetId), session.CodeMode, session));
        else
            S.Storage.ClearSession();
    }

    /// <summary>
    /// Builds a card button with an icon, a translated label and, when locked, a pro-only note. A
    /// locked tile shows the free-version notice instead of running onClick. All four tiles in this
    /// file pass false.
    /// </summary>
    private void AddTile(string key, string icon, bool locked, Action onClick)
    {
        AppState S = AppState.Current;
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        stack.Children.Add(new TextBlock { Text = icon, FontSize = 34, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 6) });
        stack.Children.Add(new TextBlock { Text = S.T(key), FontSize = 18, FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("TextBrush"), HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center });
        if (locked)
            stack.Children.Add(new TextBlock { Text = "🔒 " + S.T("Menu.ProOnly"), FontSize = 12,
                Foreground = (Brush)FindResource("TextMuted"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0) });

        var btn = new Button { Style = (Style)FindResource("MenuCardButton"), Content = stack, Margin = new Thickness(10) };
        if (locked)
            btn.Click += (_, _) => MessageBox.Show(S.T("Print.FreeBlocked"), S.T("License.Title"), MessageBoxButton.OK, MessageBoxImage.Information);
        else
            btn.Click += (_, _) => onClick();
        MenuGrid.Children.Add(btn);
    }

    /// <summary>
    /// Shutdown ends the whole application, not just this view.
    /// </summary>
    private void Exit_Click(object sender, RoutedEventArgs e) => Application.Current.Shutdown();
}
