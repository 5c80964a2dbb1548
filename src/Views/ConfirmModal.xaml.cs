using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BingoApp.Views;

/// <summary>
/// Modal for a yes/no question (close lobby, next round).
/// </summary>
public partial class ConfirmModal : Window
{
    /// <summary>Danger colours the icon red, Info in the accent colour.</summary>
    public enum Kind { Danger, Info }

    /// <summary>True only after the confirm button; cancel or closing otherwise leaves it false.</summary>
    public bool Result { get; private set; }

    private ConfirmModal()
    {
        InitializeComponent();
    }

    /// <summary>Shows a modal blocking the host window, returns true = confirm / false = cancel.</summary>
    public static bool Show(Window? owner, string icon, string title, string message, Kind kind,
        (string Icon, string Text)[]? lines, string confirmText, string cancelText)
    {
        var dlg = new ConfirmModal
        {
            Owner = owner ?? Application.Current?.MainWindow
        };

        dlg.IconText.Text = icon;
        dlg.IconText.Foreground = (Brush)dlg.FindResource(kind == Kind.Danger ? "DangerBrush" : "Gold");
        dlg.TitleText.Text = title;
        dlg.MessageText.Text = message;
        if (lines is { Length: > 0 })
        {
            dlg.LinesBox.Visibility = Visibility.Visible;
            foreach (var (lineIcon, text) in lines)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 3) };
                row.Children.Add(new TextBlock { Text = lineIcon, FontSize = 14, Width = 26 });
                row.Children.Add(new TextBlock
                {
                    Text = text,
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 350,
                    Foreground = (Brush)dlg.FindResource("TextBrush")
                });
                dlg.LinesPanel.Children.Add(row);
            }
        }
        dlg.CancelBtn.Content = cancelText;
        dlg.ConfirmBtn.Content = confirmText;

        dlg.ShowDialog();
        return dlg.Result;
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        Result = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Result = false;
        Close();
    }
}
