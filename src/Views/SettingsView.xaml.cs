/*
 * Builds the settings screen: every label is read through the translation lookup T on the shared
 * AppState.Current, and the controls change language, theme, sound, streamer mode and license.
 * Each toggle writes straight into AppState.Current.Settings and calls SaveSettings at once. A
 * language change replaces the whole view with a new SettingsView so that the constructor reads
 * every label again in the new language. A theme change rebuilds only the card panel. The _loading
 * flag keeps the combo box from treating its own filling as a user choice.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BingoApp.Models;
using BingoApp.Services;

namespace BingoApp.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
        var s = AppState.Current;
        BackBtn.Content = "← " + s.T("Common.Back");
        TitleText.Text = s.T("Settings.Title");
        L_Language.Text = s.T("Settings.Language");
        L_Theme.Text = s.T("Settings.Theme");
        L_License.Text = s.T("Settings.License");
        L_About.Text = s.T("Settings.About");
        VersionText.Text = "v" + VersionInfo.Current + "  ·  " + s.T("Settings.Version");
        PublisherText.Text = s.T("Settings.Publisher");
        SupportText.Text = s.T("Settings.SupportInfo");
        SupportMailBtn.Content = "✉ " + s.T("Settings.SupportMail");
        SupportSiteBtn.Content = "🌐 " + s.T("Settings.SupportSite");
        ActivateBtn.Content = s.T("License.Activate");
        BuyBtn.Content = "🛒 " + s.T("License.Buy");
        // A missing stored key shows as an empty box rather than null.
        KeyBox.Text = s.Settings.LicenseKey ?? "";
        // The mode line depends only on IsPro, so it is set here and set again after each
        // activation attempt.
        UpdateModeText();

        // Setting SelectedItem inside BuildLangCombo can raise Lang_Changed; _loading turns that
        // event into a no-op, so it does not start a reload loop.
        BuildLangCombo();
        BuildThemePicker();

        L_Sound.Text = s.T("Settings.Sound");
        SoundChk.Content = s.T("Settings.SoundEnabled");
        SoundChk.IsChecked = s.Settings.SoundEnabled;
        StreamerChk.Content = "🎥 " + s.T("Settings.StreamerMode");
        StreamerChk.IsChecked = s.Settings.StreamerMode;
        StreamerHint.Text = s.T("Settings.StreamerHint");
    }

    private void Sound_Toggled(object sender, RoutedEventArgs e)
    {
        var s = AppState.Current;
        // IsChecked is a nullable bool; comparing with true maps an undetermined state to false.
        s.Settings.SoundEnabled = SoundChk.IsChecked == true;
        // The service flag is set as well, so the change applies immediately and not only after
        // the settings are reloaded.
        SoundService.Enabled = s.Settings.SoundEnabled;
        s.SaveSettings();
        // The draw sound plays only when sound is switched on, as audible confirmation.
        if (s.Settings.SoundEnabled) SoundService.PlayDraw(); // Knopfdruck bestätigt Ton
    }

    private void Streamer_Toggled(object sender, RoutedEventArgs e)
    {
        var s = AppState.Current;
        s.Settings.StreamerMode = StreamerChk.IsChecked == true;
        s.SaveSettings();
    }

    /// <summary>Öffnet das Standard-Mailprogramm (mit Betreff „CyroMex").</summary>
    private void SupportMail_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute lets the shell resolve the mailto URI to the default mail program;
            // without it Process.Start would try to run the string as an executable.
            Process.Start(new ProcessStartInfo
            {
                FileName = "mailto:support@lanrolor.net?subject=Lanrolor%20Bingo%20Support",
                UseShellExecute = true,
            });
        }
        catch { /* kein Mailprogramm eingerichtet */ }
    }

    /// <summary>Öffnet die Lanrolor-Website.</summary>
    private void SupportSite_Click(object sender, RoutedEventArgs e)
    {
        // Any failure to open the browser is swallowed, so the click then does nothing.
        try { Process.Start(new ProcessStartInfo { FileName = "https://lanrolor.net", UseShellExecute = true }); }
        catch { }
    }

    private void BuildThemePicker()
    {
        // The panel is cleared first because this method runs again after every pick, and it would
        // otherwise add a second set of cards.
        ThemePanel.Children.Clear();
        var s = AppState.Current;
        foreach (var theme in AppThemes.All)
        {
            bool active = theme.Id == s.Settings.ThemeId;
            // Each foreach iteration has its own theme variable, so each card's callback applies
            // its own theme. The picker is rebuilt afterwards so that the highlight moves to the
            // chosen card.
            var card = ThemeSwatches.BuildCard(theme, active, () =>
            {
                AppState.Current.SetTheme(theme.Id);
                BuildThemePicker();
            });
            ThemePanel.Children.Add(card);
        }
    }

    /// <summary>Öffnet die Seite zum Kauf der Pro-Version.</summary>
    private void Buy_Click(object sender, RoutedEventArgs e) => LicenseView.OpenUrl("https://license.lanrolor.net");

    private void UpdateModeText()
    {
        var s = AppState.Current;
        // The second argument to T is the already translated mode name, which the CurrentMode text
        // takes in.
        ModeText.Text = s.T("License.CurrentMode", s.IsPro ? s.T("License.ModePro") : s.T("License.ModeFree"));
    }

    private void BuildLangCombo()
    {
        _loading = true; // noch in der Build-Phase dürfen Selection-Events sie nicht auslösen
        var s = AppState.Current;
        var items = new[]
        {
            new LangItem { Lang = AppLanguage.German,  Name = "Deutsch" },
            new LangItem { Lang = AppLanguage.English, Name = "English" },
            new LangItem { Lang = AppLanguage.Turkish, Name = "Türkçe" },
            new LangItem { Lang = AppLanguage.Russian, Name = "Русский" },
            new LangItem { Lang = AppLanguage.Spanish, Name = "Español" },
            new LangItem { Lang = AppLanguage.Italian, Name = "Italiano" },
            new LangItem { Lang = AppLanguage.French,  Name = "Français" },
        };
        LangCombo.ItemsSource = items;
        // If the stored language is not in the list, German, the first item, is selected.
        LangCombo.SelectedItem = items.FirstOrDefault(i => i.Lang == s.Settings.Language) ?? items[0];
        // The flag is cleared only after SelectedItem is set, because that assignment is what
        // raises the selection event.
        _loading = false;
    }

    private void Lang_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        if (LangCombo.SelectedItem is LangItem li)
        {
            AppState.Current.SetLanguage(li.Lang);
            // A new instance is needed because all labels are set only in the constructor. For
            // example, switching to French rebuilds every text from the French strings.
            MainWindow.Go(new SettingsView());
        }
    }

    private bool _loading;

    /// <summary>
    /// ToString returns the native name, which is what the combo box shows for an item without a
    /// template.
    /// </summary>
    private class LangItem { public AppLanguage Lang { get; init; } public string Name { get; init; } = ""; public override string ToString() => Name; }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        var s = AppState.Current;
        // The button stays disabled while the check is awaited, so a second click cannot start
        // another activation.
        ActivateBtn.IsEnabled = false;
        StatusText.Foreground = (System.Windows.Media.Brush)FindResource("TextMuted");
        StatusText.Text = s.T("License.Checking");
        var result = await s.ApplyLicenseAsync(KeyBox.Text, true);
        // The mode text is refreshed before the result message, so both reflect the new license
        // state.
        UpdateModeText();
        ActivateBtn.IsEnabled = true;
        StatusText.Foreground = result.Valid
            ? (System.Windows.Media.Brush)FindResource("SuccessBrush")
            : (System.Windows.Media.Brush)FindResource("DangerBrush");
        StatusText.Text = s.LicenseMessage(result);
    }

    private void Back_Click(object sender, RoutedEventArgs e) => MainWindow.Go(new MainMenuView());
}
