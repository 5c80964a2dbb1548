/*
 * Asks the host whether to kick or ban a named player in a modal window and returns the choice as
 * a nullable bool. Show creates the dialog through the private constructor, fills its localized
 * text, blocks in ShowDialog and then returns Result as set by the button handlers. Closing the
 * window any other way leaves Result null.
 */
using System.Windows;

namespace BingoApp.Views;

/// <summary>
/// Modal for kick/ban decision.
/// </summary>
public partial class KickModal : Window
{
    public bool? Result { get; private set; }

    private KickModal()
    {
        InitializeComponent();
    }

    /// <summary>Shows a modal blocking the host window, returns true = ban / false = kick / null = cancel.</summary>
    public static bool? Show(Window? owner, string playerName)
    {
        var app = AppState.Current;
        var dlg = new KickModal
        {
            Owner = owner ?? Application.Current?.MainWindow
        };

        dlg.TitleText.Text = app.T("OnlineHost.KickTitle");
        dlg.MessageText.Text = string.Format(app.T("OnlineHost.KickMessage"), playerName);
        dlg.OptKickLabel.Text = "✕ " + app.T("OnlineHost.KickOnly");
        dlg.OptKickDesc.Text = app.T("OnlineHost.KickOnlyDesc");
        dlg.OptBanLabel.Text = "🚫 " + app.T("OnlineHost.KickBan");
        dlg.OptBanDesc.Text = app.T("OnlineHost.KickBanDesc");
        dlg.CancelBtn.Content = app.T("Common.Cancel");
        dlg.ConfirmBtn.Content = app.T("OnlineHost.KickConfirmBtn");

        dlg.ShowDialog();
        return dlg.Result;
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // An unchecked or indeterminate OptBan yields false, so kick is the default.
        Result = OptBan.IsChecked == true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Result = null;
        Close();
    }
}
