/*
 * Offers theme selection on first start. Every theme in AppThemes.All is shown as a card from
 * ThemeSwatches.BuildCard. A click applies the theme at once and rebuilds the cards so the
 * highlight follows the choice. Next moves on to LicenseView.
 */
using System.Windows;
using System.Windows.Controls;
using BingoApp.Models;

namespace BingoApp.Views;

public partial class ThemePickerView : UserControl
{
    public ThemePickerView()
    {
        InitializeComponent();
        var s = AppState.Current;
        TitleText.Text = s.T("Theme.Title");
        ContinueBtn.Content = s.T("Common.Next");
        BuildPicker();
    }

    private void BuildPicker()
    {
        ThemePanel.Children.Clear();
        var s = AppState.Current;
        foreach (var theme in AppThemes.All)
        {
            bool active = theme.Id == s.Settings.ThemeId;
            ThemePanel.Children.Add(ThemeSwatches.BuildCard(theme, active, () =>
            {
                AppState.Current.SetTheme(theme.Id);
                // The rebuild moves the active border to the newly chosen card.
                BuildPicker();
            }));
        }
    }

    // Erst-Start-Wahl: weiter zum Lizenz-Bildschirm.
    private void Continue_Click(object sender, RoutedEventArgs e) => MainWindow.Go(new LicenseView());
}
