/*
 * Dialog that offers an available update, showing its version, changelog and an optional critical
 * warning. Install downloads the package with a progress bar and then hands it to UpdateService to
 * apply and restart. On success the application shuts down; on any failure the dialog returns to
 * its first state with an error text. The _downloading flag blocks a second install and the Later
 * button while work is running.
 */
using System.Windows;
using System.Windows.Input;
using BingoApp.Models;
using BingoApp.Services;

namespace BingoApp.Views;

public partial class UpdateWindow : Window
{
    private readonly UpdateResult _update;
    private readonly UpdateService _service = new UpdateService();
    private bool _downloading;

    public UpdateWindow(UpdateResult update)
    {
        InitializeComponent();
        _update = update;

        var s = AppState.Current;
        HeadlineText.Text = s.T("Update.Title");
        VersionLine.Text = s.T("Update.Message", update.Version ?? "?", VersionInfo.Current);
        InstallBtn.Content = s.T("Update.Install");
        LaterBtn.Content = s.T("Update.Later");
        ChangelogTitle.Text = s.T("Update.Changelog");
        // A blank changelog shows a dash so the area is not empty.
        ChangelogText.Text = string.IsNullOrWhiteSpace(update.Changelog) ? "—" : update.Changelog;

        if (update.IsCritical)
        {
            CriticalText.Text = "⚠ " + s.T("Update.Critical");
            CriticalText.Visibility = Visibility.Visible;
        }

        // Pressing the left button anywhere on the window drags it.
        MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        };
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        // Guards against a second click starting a parallel download while the async handler is
        // suspended.
        if (_downloading) return;
        _downloading = true;

        var s = AppState.Current;
        ChangelogBox.Visibility = Visibility.Collapsed;
        ProgressArea.Visibility = Visibility.Visible;
        InstallBtn.IsEnabled = false;
        LaterBtn.IsEnabled = false;
        ProgressLabel.Text = s.T("Update.Downloading");
        ProgressPercent.Text = "0 %";
        ProgressBarCtrl.IsIndeterminate = false;

        // Created on the UI thread, so callbacks update the controls there. p is a fraction: 0.425
        // sets the bar to 42.5 and the text to "42 %".
        var progress = new Progress<double>(p =>
        {
            ProgressBarCtrl.Value = p * 100;
            ProgressPercent.Text = $"{(int)(p * 100)} %";
        });

        try
        {
            var zip = await _service.DownloadAsync(_update, progress, default);
            ProgressLabel.Text = s.T("Update.Installing");
            ProgressPercent.Text = "";
            ProgressBarCtrl.IsIndeterminate = true;
            // The await gives the UI thread time to render the "installing" label and the
            // indeterminate bar before ApplyUpdateAndRestart runs.
            await Task.Delay(400);

            // A true result means the restart was handed off, so this instance shuts down. A false
            // result shows the same failure text as an exception.
            if (_service.ApplyUpdateAndRestart(zip))
            {
                Application.Current.Shutdown();
                return;
            }
            ShowError(s.T("Update.Failed"));
        }
        catch
        {
            ShowError(s.T("Update.Failed"));
        }
    }

    /// <summary>
    /// Restores the changelog area to show the message and re-enables both buttons. Clearing
    /// _downloading allows another attempt.
    /// </summary>
    private void ShowError(string message)
    {
        _downloading = false;
        ProgressArea.Visibility = Visibility.Collapsed;
        ChangelogBox.Visibility = Visibility.Visible;
        ChangelogText.Text = message;
        InstallBtn.IsEnabled = true;
        LaterBtn.IsEnabled = true;
    }

    private void Later_Click(object sender, RoutedEventArgs e)
    {
        // Closing is ignored while an install is running.
        if (_downloading) return;
        Close();
    }
}
