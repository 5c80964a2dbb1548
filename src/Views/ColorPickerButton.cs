using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace BingoApp.Views;

/// <summary>
/// Kleiner Knopf neben einem Farbfeld: öffnet eine feste Farbpalette und schreibt die gewählte
/// Farbe als #RRGGBB ins Feld. Dessen eigener TextChanged-Handler frischt dann die Vorschau auf.
/// </summary>
public class ColorPickerButton : Button
{
    private static readonly string[] Palette =
    {
        "#000000", "#FFFFFF", "#808080", "#C0C0C0",
        "#0C1424", "#1B2A4A", "#2E6FE6", "#00C2D1",
        "#27C28B", "#2BB673", "#E0B100", "#F4D04A",
        "#E0556B", "#C0392B", "#B061FF", "#C8894B"
    };

    public ColorPickerButton(TextBox box)
    {
        Content = "🎨";
        Padding = new Thickness(6, 0, 6, 0);
        ToolTip = AppState.Current.T("Design.PickColor");

        var menu = new ContextMenu { PlacementTarget = this };
        foreach (var hex in Palette)
        {
            var item = new MenuItem
            {
                Header = hex,
                Icon = new Rectangle
                {
                    Width = 16, Height = 16, Stroke = Brushes.Gray,
                    Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex))
                }
            };
            item.Click += (_, _) => box.Text = hex;
            menu.Items.Add(item);
        }
        ContextMenu = menu;
        // Ein Linksklick öffnet dasselbe Menü wie der Rechtsklick.
        Click += (_, _) => menu.IsOpen = true;
    }
}
