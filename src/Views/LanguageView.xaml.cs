/*
 * Builds one button per supported language. Clicking a button applies that language to the shared
 * AppState and moves on to the theme picker.
 */
using System.Windows;
using System.Windows.Controls;
using BingoApp.Models;

namespace BingoApp.Views;

public partial class LanguageView : UserControl
{
    /// <summary>
    /// The order of this array sets the button order in LangPanel. Each name is written in that
    /// language itself and is not passed through T.
    /// </summary>
    private readonly (AppLanguage Lang, string Name)[] _languages =
    {
        (AppLanguage.German,  "Deutsch"),
        (AppLanguage.English, "English"),
        (AppLanguage.Turkish, "Türkçe"),
        (AppLanguage.Russian, "Русский"),
        (AppLanguage.Spanish, "Español"),
        (AppLanguage.Italian, "Italiano"),
        (AppLanguage.French,  "Français")
    };

    public LanguageView()
    {
        InitializeComponent();
        // The subtitle is translated with whatever language is current when the view is built,
        // before the user picks one here.
        SubtitleText.Text = AppState.Current.T("Lang.Subtitle");
        BuildButtons();
    }

    private void BuildButtons()
    {
        foreach (var (lang, name) in _languages)
        {
            var btn = new Button
            {
                Content = name,
                Style = (Style)FindResource("SecondaryButton"),
                Width = 180,
                Height = 56,
                Margin = new Thickness(8),
                FontSize = 17,
                Tag = lang
            };
            // The lambda captures this iteration's lang, so each button applies its own language.
            // Tag holds the same value but is not read in this file.
            btn.Click += (_, _) =>
            {
                AppState.Current.SetLanguage(lang);
                MainWindow.Go(new ThemePickerView());
            };
            LangPanel.Children.Add(btn);
        }
    }
}
