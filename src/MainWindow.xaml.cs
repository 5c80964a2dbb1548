using System.Windows;
using System.Windows.Controls;
using BingoApp.Views;

namespace BingoApp;

/// <summary>
/// Das einzige Fenster der App; Go tauscht seinen Inhalt gegen die nächste Ansicht.
/// </summary>
public partial class MainWindow : Window
{
    private static MainWindow? _current;

    public MainWindow()
    {
        InitializeComponent();
        _current = this;
        Title = AppState.Current.T("App.Title");
        Go(new SplashView(AfterSplash));
    }

    public static void Go(UserControl view)
    {
        if (_current != null) _current.Content = view;
    }

    /// <summary>
    /// Erst wenn die Lizenzprüfung fertig ist, geht es weiter: beim ersten Start zur Sprache
    /// (dann Theme, Lizenz), sonst zur Lizenz, falls noch nie gesehen, sonst ins Menü.
    /// </summary>
    private async void AfterSplash()
    {
        await App.LicenseCheck;
        var settings = AppState.Current.Settings;
        if (!settings.LanguageChosen)
            Go(new LanguageView());
        else if (!settings.LicenseSeen)
            Go(new LicenseView());
        else
            Go(new MainMenuView());
    }
}
