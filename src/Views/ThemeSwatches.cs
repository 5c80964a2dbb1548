/*
 * Builds the clickable preview card for one AppTheme that both theme pickers use. The card has a
 * preview box in the theme's deep background with an inner panel and four colour dots, the theme
 * name below it, and an outer border styled from application resources. Theme colours are parsed
 * from hex strings. The active card gets a thicker gold border and a matching glow. A click only
 * invokes the callback it was given; applying the theme and rebuilding the cards is left to the
 * caller.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BingoApp.Models;

namespace BingoApp.Views;

/// <summary>Design-Vorschau-Karte mit Farbtupfern — geteilt von Einstellungen und Erststart.</summary>
public static class ThemeSwatches
{
    private static Brush BrushFromHex(string hex)
    {
        // A string that ColorConverter cannot parse falls back to magenta, so a bad theme colour
        // shows up on the card instead of throwing.
        try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); }
        catch { return Brushes.Magenta; }
    }

    public static Border BuildCard(AppTheme theme, bool isActive, Action onClick)
    {
        var preview = new Border
        {
            Width = 150, Height = 86, CornerRadius = new CornerRadius(10),
            Background = BrushFromHex(theme.BgDeep), ClipToBounds = true,
        };
        var grid = new Grid { Margin = new Thickness(10) };
        // The inner panel is added before the dots, so the dots are drawn on top of it in the same
        // grid cell.
        grid.Children.Add(new Border { Background = BrushFromHex(theme.BgPanel), CornerRadius = new CornerRadius(6) });
        var dots = new StackPanel
        {
            Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // The accent dot is 26 units wide and the other three are 16, which marks the accent as
        // the main colour.
        dots.Children.Add(Dot(BrushFromHex(theme.Accent), 26));
        dots.Children.Add(Dot(BrushFromHex(theme.Current), 16));
        dots.Children.Add(Dot(BrushFromHex(theme.Drawn), 16));
        dots.Children.Add(Dot(BrushFromHex(theme.Success), 16));
        grid.Children.Add(dots);
        preview.Child = grid;

        var nameText = new TextBlock
        {
            Text = theme.Name,
            Foreground = (Brush)Application.Current.Resources["TextBrush"],
            FontSize = 13, FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0), TextAlignment = TextAlignment.Center,
        };

        var stack = new StackPanel();
        stack.Children.Add(preview);
        stack.Children.Add(nameText);

        var border = new Border
        {
            Padding = new Thickness(10), Margin = new Thickness(6), CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(isActive ? 2.5 : 1),
            BorderBrush = isActive ? (Brush)Application.Current.Resources["Gold"]
                                    : (Brush)Application.Current.Resources["BgPanel2"],
            Background = (Brush)Application.Current.Resources["BgPanel2"],
            Cursor = Cursors.Hand,
            Child = stack,
        };
        // The glow takes its colour from the border brush, which is Gold on the active card, so
        // the shadow matches the highlight.
        if (isActive)
            border.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = ((SolidColorBrush)border.BorderBrush).Color,
                BlurRadius = 16, ShadowDepth = 0, Opacity = 0.6,
            };

        // The callback fires when the left button is released over the card.
        border.MouseLeftButtonUp += (_, _) => onClick();
        return border;
    }

    /// <summary>
    /// A corner radius of half the size turns the square into a circle; for example, 26 gives 13.
    /// </summary>
    private static Border Dot(Brush fill, double size) => new()
    {
        Width = size, Height = size, CornerRadius = new CornerRadius(size / 2),
        Background = fill, Margin = new Thickness(3, 0, 3, 0),
    };
}
