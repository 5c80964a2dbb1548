using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace BingoApp.Services;

/// <summary>
/// Auto-blur du QR / lien quand streamer mode actif.
/// Applique un BlurEffect(20) sur un panel donne + un overlay
/// "Cliquez pour reveler" qui retire le blur 8 s sur demande.
/// </summary>
public static class StreamerBlurService
{
    private const double BlurRadius = 20;
    private const int RevealMillis = 8000;

    /// <summary>
    /// Applique un blur + overlay cliquable sur l'element passe en parametre.
    /// L'overlay est ajoute dans le container parent (doit etre un Grid).
    /// </summary>
    public static void Apply(Grid container, FrameworkElement contentToBlur)
    {
        // This only takes effect if streamer mode is on when Apply is called; turning it on later
        // leaves panels already built unblurred. Each call adds one more overlay.
        if (!AppState.Current.Settings.StreamerMode) return;

        contentToBlur.Effect = new BlurEffect { Radius = BlurRadius };

        // Alpha 0xBB is about 73% opacity.
        var overlay = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xBB, 0x05, 0x0A, 0x14)),
            CornerRadius = new CornerRadius(8),
            Cursor = System.Windows.Input.Cursors.Hand
        };
        var stack = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        stack.Children.Add(new TextBlock
        {
            Text = "🎥",
            FontSize = 28,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 6)
        });
        stack.Children.Add(new TextBlock
        {
            Text = AppState.Current.T("Streamer.ClickToReveal"),
            Foreground = (Brush)Application.Current.Resources["Gold"],
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        });
        overlay.Child = stack;
        // The click collapses the overlay, so it cannot be clicked again until the timer restores
        // it; at most one timer runs per overlay.
        overlay.MouseLeftButtonDown += (_, _) =>
        {
            // Retire le blur temporairement
            contentToBlur.Effect = null;
            overlay.Visibility = Visibility.Collapsed;
            // Re-applique apres RevealMillis
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(RevealMillis) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                // If streamer mode was switched off during the reveal, the content stays clear and
                // the overlay stays hidden.
                if (!AppState.Current.Settings.StreamerMode) return;
                contentToBlur.Effect = new BlurEffect { Radius = BlurRadius };
                overlay.Visibility = Visibility.Visible;
            };
            timer.Start();
        };

        // Position : meme cellule que le contentToBlur
        var row = contentToBlur.GetValue(Grid.RowProperty);
        if (row is int r) Grid.SetRow(overlay, r);
        var col = contentToBlur.GetValue(Grid.ColumnProperty);
        if (col is int c) Grid.SetColumn(overlay, c);
        var cs = contentToBlur.GetValue(Grid.ColumnSpanProperty);
        if (cs is int csVal && csVal > 1) Grid.SetColumnSpan(overlay, csVal);
        var rs = contentToBlur.GetValue(Grid.RowSpanProperty);
        if (rs is int rsVal && rsVal > 1) Grid.SetRowSpan(overlay, rsVal);

        // It is added last so it draws above the content when ZIndex is equal.
        container.Children.Add(overlay);
    }

    /// <summary>Construit le lien full vers la page web avec le code pre-rempli.</summary>
    public static string BuildJoinLinkWithCode(string joinUrl, string code)
    {
        // A blank URL returns the bare code, and a URL that already holds lobby= is returned
        // unchanged with the code ignored. For example, join with AB12 gives join?lobby=AB12, and
        // join?x=1 gives join?x=1&lobby=AB12.
        if (string.IsNullOrWhiteSpace(joinUrl)) return code;
        if (joinUrl.Contains("lobby=", StringComparison.OrdinalIgnoreCase)) return joinUrl;
        var sep = joinUrl.Contains('?') ? '&' : '?';
        return $"{joinUrl}{sep}lobby={code}";
    }
}
