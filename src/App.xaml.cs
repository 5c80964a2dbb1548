using System.Windows;
using BingoApp.Models;
using BingoApp.Services;
using BingoApp.Services.Licensing;
using BingoApp.Views;

namespace BingoApp;

public partial class App : Application
{
    /// <summary>
    /// Prüfung der gespeicherten Lizenz, beim Start begonnen. MainWindow wartet nach dem Splash
    /// darauf, bevor es den nächsten Bildschirm zeigt.
    /// </summary>
    public static Task<LicenseResult> LicenseCheck { get; private set; } = null!;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        AppState S = AppState.Current;
        ThemeService.Apply(AppThemes.ById(S.Settings.ThemeId));
        SoundService.Init(S.Storage.RootDir);
        SoundService.Enabled = S.Settings.SoundEnabled;

        // Läuft, während der Splash gezeigt wird.
        LicenseCheck = new LicenseManager(new LicenseService()).ActivateAsync();

        var main = new MainWindow();
        MainWindow = main;
        main.Show();

        var update = await new UpdateService().CheckAsync();
        // The window may have been closed during the check; an owner must still be shown.
        if (update != null && main.IsVisible)
            new UpdateWindow(update) { Owner = main }.Show();
    }
}
