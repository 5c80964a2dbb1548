/*
 * Builds the play-mode chooser screen. The constructor fills every label through
 * AppState.Current's T lookup, builds the three cards' feature rows with BuildFeatureList, and
 * dims the two Pro cards when IsPro is false. The click handlers navigate with MainWindow.Go.
 * Offline and semi-offline both open PlaySetupView, differing only in the enableSemiOffline flag,
 * while online opens OnlineBingoView. The semi-offline and online handlers check IsPro again at
 * click time, so the dimming is only a visual hint.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BingoApp.Views;

/// <summary>
/// Split view shown after "Play Game". Players choose between:
///   • Offline Mode       — works fully offline (no license needed)
///   • Semi-offline Mode  — Pro license required
///   • Online Mode        — Pro license required
/// </summary>
public partial class PlayModeView : UserControl
{
    public PlayModeView()
    {
        // InitializeComponent has to run before the assignments below, because the named elements
        // they use are created by it.
        InitializeComponent();
        var S = AppState.Current;

        BackBtn.Content         = "← " + S.T("Common.Back");
        TitleText.Text          = "🎲 " + S.T("Menu.PlayGame");
        SubtitleText.Text       = S.T("PlayMode.Subtitle");

        OfflineTitle.Text       = S.T("PlayMode.OfflineTitle");
        OfflineSubtitle.Text    = S.T("PlayMode.OfflineSubtitle");
        // Each card gets three icon/text pairs, and the array order is the order the rows appear
        // on screen.
        BuildFeatureList(OfflineFeatures, new[]
        {
            ("🎟", S.T("PlayMode.OfflineF1")),
            ("⚡", S.T("PlayMode.OfflineF2")),
            ("🖨", S.T("PlayMode.OfflineF3"))
        });

        SemiOfflineTitle.Text     = S.T("PlayMode.SemiTitle");
        SemiOfflineSubtitle.Text  = S.T("PlayMode.SemiSubtitle");
        SemiOfflineProBadge.Text  = S.T("License.ModePro");
        BuildFeatureList(SemiOfflineFeatures, new[]
        {
            ("🎟", S.T("PlayMode.SemiF1")),
            ("📱", S.T("PlayMode.SemiF2")),
            ("⚖",  S.T("PlayMode.SemiF3"))
        });

        OnlineTitle.Text        = S.T("PlayMode.OnlineTitle");
        OnlineSubtitle.Text     = S.T("PlayMode.OnlineSubtitle");
        ProBadge.Text           = S.T("License.ModePro");
        BuildFeatureList(OnlineFeatures, new[]
        {
            ("📱", S.T("PlayMode.OnlineF1")),
            ("👥", S.T("PlayMode.OnlineF2")),
            ("📡", S.T("PlayMode.OnlineF3"))
        });

        // Dim the Pro-only cards when unlicensed (warning shown via msgbox)
        if (!S.IsPro)
        {
            // Only the opacity changes here, so the click handlers below still have to block
            // unlicensed users themselves.
            OnlineCardBtn.Opacity      = 0.65;
            SemiOfflineCardBtn.Opacity = 0.65;
        }
    }

    private void BuildFeatureList(ItemsControl host, (string icon, string text)[] items)
    {
        // Clearing first means a repeat call on the same host replaces its rows instead of
        // appending duplicates.
        host.Items.Clear();
        foreach (var (icon, text) in items)
        {
            // Each item becomes one horizontal row. The icon sits in a fixed 22-wide centred
            // column so the texts line up across rows, whatever each emoji's width.
            var row = new StackPanel
            {
                Orientation         = Orientation.Horizontal,
                Margin              = new Thickness(0, 2, 0, 2),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            row.Children.Add(new TextBlock
            {
                Text        = icon,
                FontSize    = 14,
                Margin      = new Thickness(0, 0, 8, 0),
                Width       = 22,
                TextAlignment = TextAlignment.Center
            });
            row.Children.Add(new TextBlock
            {
                Text       = text,
                FontSize   = 13,
                Foreground = (Brush)FindResource("TextMuted"),
                VerticalAlignment = VerticalAlignment.Center
            });
            host.Items.Add(row);
        }
    }

    private void Back_Click(object sender, RoutedEventArgs e)
        => MainWindow.Go(new MainMenuView());

    private void Offline_Click(object sender, RoutedEventArgs e)
        => MainWindow.Go(new PlaySetupView(enableSemiOffline: false));

    private void SemiOffline_Click(object sender, RoutedEventArgs e)
    {
        var S = AppState.Current;
        if (!S.IsPro)
        {
            // After the message the method returns, so the user stays on this view.
            MessageBox.Show(S.T("PlayMode.SemiNeedsPro"), S.T("License.ModePro"),
                            MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Semi-offline reuses the setup screen with enableSemiOffline set to true, while Online mode
        // opens its own view.
        MainWindow.Go(new PlaySetupView(enableSemiOffline: true));
    }

    private void Online_Click(object sender, RoutedEventArgs e)
    {
        var S = AppState.Current;
        if (!S.IsPro)
        {
            MessageBox.Show(S.T("PlayMode.OnlineNeedsPro"), S.T("License.ModePro"),
                            MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        MainWindow.Go(new OnlineBingoView());
    }
}
