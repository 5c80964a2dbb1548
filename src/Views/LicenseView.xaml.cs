/*
 * Lets the user activate a license key, switch to free mode or open a purchase page. The
 * constructor fills every label from AppState translations and pre-fills the saved key. When
 * LicenseManager reports a store license, the key box becomes read-only and the buy, hint and free
 * controls are hidden. Both activation and free mode mark the license screen as seen and save
 * settings before the main menu is shown.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using BingoApp.Models;
using BingoApp.Services.Licensing;

namespace BingoApp.Views;

public partial class LicenseView : UserControl
{
    public LicenseView()
    {
        InitializeComponent();
        AppState S = AppState.Current;
        TitleText.Text = S.T("License.Title");
        EnterKeyText.Text = S.T("License.EnterKey");
        KeyBox.Text = S.Settings.LicenseKey ?? "";
        ActivateBtn.Content = S.T("License.Activate");
        FreeBtn.Content = S.T("License.FreeMode");
        FreeInfoText.Text = S.T("License.FreeInfo");
        HintText.Text = S.T("License.KeyPlaceholder");
        BuyHintText.Text = S.T("License.NoLicenseYet");
        BuyBtn.Content = "🛒 " + S.T("License.Buy");

        // Store-/Steam-App: Lizenz ist vom Shop bereits aktiv → Eingabefeld/Kaufbuttons ausblenden.
        if (LicenseManager.IsStoreLicense())
        {
            KeyBox.IsReadOnly = true;
            KeyBox.Opacity = .6;
            var src = S.Settings.LicenseSource;
            // Maps the stored source to a display name. "microsoft" and "steam" get store names,
            // any other value is shown as it is, and null falls back to "Store".
            string name = src == "microsoft" ? "Microsoft Store" : src == "steam" ? "Steam" : src ?? "Store";
            HintText.Foreground = (Brush)FindResource("Gold");
            HintText.Text = "🏪 " + S.T("License.StoreActivated", name);
            BuyHintText.Visibility = Visibility.Collapsed;
            BuyBtn.Visibility = Visibility.Collapsed;
            FreeBtn.Visibility = Visibility.Collapsed; // Store-Lizenz = immer Vollversion
        }
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        AppState S = AppState.Current;
        // Both buttons stay disabled while the async check runs, so no second activation or
        // free-mode switch can start mid-check. They are re-enabled whatever the result.
        ActivateBtn.IsEnabled = false;
        FreeBtn.IsEnabled = false;
        StatusText.Foreground = (Brush)FindResource("TextMuted");
        StatusText.Text = S.T("License.Checking");
        LicenseResult r = await S.ApplyLicenseAsync(KeyBox.Text, allowOnline: true);
        // LicenseSeen is set and saved even when the key turns out invalid.
        S.Settings.LicenseSeen = true;
        S.SaveSettings();
        ActivateBtn.IsEnabled = true;
        FreeBtn.IsEnabled = true;
        if (r.Valid)
        {
            StatusText.Foreground = (Brush)FindResource("SuccessBrush");
            StatusText.Text = S.LicenseMessage(r);
            // On success the message stays visible for 800 ms. The timer stops itself on its first
            // tick, so navigation to the main menu happens once.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
            timer.Tick += (_, _) => { timer.Stop(); MainWindow.Go(new MainMenuView()); };
            timer.Start();
        }
        else
        {
            StatusText.Foreground = (Brush)FindResource("DangerBrush");
            StatusText.Text = S.LicenseMessage(r);
        }
    }

    private void Free_Click(object sender, RoutedEventArgs e)
    {
        AppState S = AppState.Current;
        // The stored key is cleared so free mode does not keep a previously entered key.
        S.Settings.Mode = LicenseMode.Free;
        S.Settings.LicenseKey = null;
        S.Settings.LicenseSeen = true;
        S.SaveSettings();
        MainWindow.Go(new MainMenuView());
    }

    private void Buy_Click(object sender, RoutedEventArgs e) => OpenUrl("https://license.shop.example");

    public static void OpenUrl(string url)
    {
        // UseShellExecute lets the shell open the URL with its default handler. Any exception from
        // starting it is caught and ignored.
        try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
        catch { /* kein Browser verfügbar → ignorieren */ }
    }
}
