/*
 * Plays a short intro animation and then hands control back through the callback it was given.
 * When the control loads, the logo scales up, the content fades in, and the loading bar grows from
 * 0 to 180 over 2200 ms. A 2500 ms timer then fades the whole control out over 350 ms. _onDone is
 * called only when that fade finishes, about 2850 ms after load.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace BingoApp.Views;

public partial class SplashView : UserControl
{
    private readonly Action _onDone;

    public SplashView(Action onDone)
    {
        InitializeComponent();
        _onDone = onDone;
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Logo ploppt auf
        var logoAnim = new DoubleAnimation(0.8, 1.0, TimeSpan.FromMilliseconds(600))
        {
            EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.5 }
        };
        // One animation drives both axes, so the logo scales evenly from 0.8 to 1.0. BackEase with
        // amplitude 0.5 overshoots slightly before it settles.
        LogoScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, logoAnim);
        LogoScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, logoAnim);

        var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(500));
        SplashContent.BeginAnimation(OpacityProperty, fadeIn);

        // Ladebalken
        var bar = new DoubleAnimation(0, 180, TimeSpan.FromMilliseconds(2200))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
        };
        LoadingBar.BeginAnimation(WidthProperty, bar);

        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2500) };
        timer.Tick += (_, _) =>
        {
            // The timer is stopped first, so Tick runs once and _onDone is called only once.
            timer.Stop();
            var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(350));
            // The handler is attached before the fade starts, so the fade's completion is not
            // missed.
            fade.Completed += (_, _) => _onDone();
            BeginAnimation(OpacityProperty, fade);
        };
        timer.Start();
    }
}
