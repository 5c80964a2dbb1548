/*
 * Builds WPF element trees that preview bingo tickets styled by a DesignPreset. Build produces a
 * fixed-layout card with a header, a meta line, a 3x9 number grid, a footer and optional images.
 * BuildFreeCard instead places each preset element on a Canvas at fractional coordinates, using
 * BuildFreeElement per element and BuildMiniGrid for grid elements. BuildPagePreview arranges up
 * to rows × columns such cards on a white page whose height is about 1.414 times its width. It
 * picks the free or the fixed card per the preset. Colours go through BrushFrom with a fallback
 * per role, and images go through TryLoadImage; both return a fallback or null instead of
 * throwing. Nothing is cached between calls, so each call builds new elements.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using BingoApp.Models;

namespace BingoApp.Services
{
    /// <summary>
    /// Rendert ein DesignPreset als WPF-Visual (fuer die Live-Vorschau im Design-Dialog).
    /// Verwendet bewusst direkte WPF-Controls, nicht XAML-Binding, weil der Designer das
    /// Aussehen zur Laufzeit beliebig verstellt.
    /// </summary>
    public static class TicketVisualBuilder
    {
        /// <summary>
        /// Parses a colour string (anything BrushConverter accepts, such as a hex code or a named
        /// colour) into a brush. Any exception or a null result yields the caller's fallback, so a
        /// bad preset value leaves the preview working.
        /// </summary>
        private static Brush BrushFrom(string hex, Brush fallback)
        {
            try
            {
                return (Brush?)new BrushConverter().ConvertFromString(hex) ?? fallback;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>Einzelne Tippkarte als Vorschau-Element.</summary>
        public static FrameworkElement Build(BingoTicket ticket, DesignPreset preset, double width)
        {
            var headerBg = BrushFrom(preset.HeaderBackground, Brushes.DarkBlue);
            var headerText = BrushFrom(preset.HeaderText, Brushes.White);
            var cardBg = BrushFrom(preset.CardBackground, Brushes.White);
            var cellBg = BrushFrom(preset.CellBackground, Brushes.WhiteSmoke);
            var cellBorder = BrushFrom(preset.CellBorder, Brushes.Black);
            var numText = BrushFrom(preset.NumberText, Brushes.Black);
            var accent = BrushFrom(preset.AccentColor, Brushes.Goldenrod);
            // Some roles fall back to another role's already resolved brush: subtitle to header
            // text, ticket number to number text and lot code to accent. When left unset or
            // invalid, they therefore follow those colours rather than a fixed one.
            var subtitleBrush = BrushFrom(preset.SubtitleColor, headerText);
            var ticketNrBrush = BrushFrom(preset.TicketNumberColor, numText);
            var seriesBrush = BrushFrom(preset.SeriesColor, Brushes.Gray);
            var footerBrush = BrushFrom(preset.FooterColor, Brushes.Gray);
            var lotBrush = BrushFrom(preset.LotCodeColor, accent);
            var emptyCellBrush = BrushFrom(preset.EmptyCellBackground, Brushes.Transparent);
            // A blank font name falls back to Segoe UI. Any other name is handed to FontFamily
            // unchanged, even if that font is not installed.
            var font = new FontFamily(string.IsNullOrWhiteSpace(preset.FontFamily) ? "Segoe UI" : preset.FontFamily);

            // The outer card takes its exact width from the caller, its rounding from the preset
            // and a 6 px outer margin. The stack fills it top to bottom in the order parts are
            // added below: header, meta line, grid, footer, then the optional footer image.
            var card = new Border
            {
                Background = cardBg,
                CornerRadius = new CornerRadius(preset.CornerRadius),
                BorderBrush = cellBorder,
                BorderThickness = new Thickness(1),
                Width = width,
                Margin = new Thickness(6),
                SnapsToDevicePixels = true
            };

            var stack = new StackPanel();
            card.Child = stack;

            // Kopfbereich
            var header = new Border
            {
                Background = headerBg,
                CornerRadius = new CornerRadius(preset.CornerRadius, preset.CornerRadius, 0, 0),
                Padding = new Thickness(12, 8, 12, 8)
            };
            // The header Border above rounds only its top corners. It follows the card's rounded
            // top while its lower edge meets the meta line straight. headerStack stacks title,
            // subtitle and header image vertically.
            var headerStack = new StackPanel();
            header.Child = headerStack;
            headerStack.Children.Add(new TextBlock
            {
                Text = preset.Title,
                Foreground = headerText,
                FontFamily = font,
                FontSize = preset.TitleFontSize,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            // A blank subtitle adds no row at all, so the header shrinks. Otherwise the subtitle
            // is drawn at 85% opacity.
            if (!string.IsNullOrWhiteSpace(preset.Subtitle))
            {
                headerStack.Children.Add(new TextBlock
                {
                    Text = preset.Subtitle,
                    Foreground = subtitleBrush,
                    FontFamily = font,
                    FontSize = preset.SubtitleFontSize,
                    Opacity = 0.85,
                    HorizontalAlignment = HorizontalAlignment.Center
                });
            }

            // ImagePosition is compared case-sensitively with "header". The image appears only if
            // TryLoadImage returns one, so a missing or unreadable file silently leaves the header
            // without it.
            if (preset.ShowImage && preset.ImagePosition == "header")
            {
                var imgH = TryLoadImage(preset.ImagePath, preset.ImageHeight);
                if (imgH != null)
                {
                    imgH.HorizontalAlignment = HorizontalAlignment.Center;
                    imgH.Margin = new Thickness(0, 6, 0, 0);
                    headerStack.Children.Add(imgH);
                }
            }

            stack.Children.Add(header);

            // Meta-Zeile
            var meta = new DockPanel
            {
                Margin = new Thickness(12, 8, 12, 4)
            };
            // The ticket number is added without a dock, so DockPanel's default Left applies,
            // while the series name docks Right. With the default LastChildFill, the last child
            // added takes the remaining width, which is why the series text also sets
            // HorizontalAlignment.Right.
            if (preset.ShowTicketNumber)
            {
                meta.Children.Add(new TextBlock
                {
                    Text = "Nr. " + ticket.TicketNumber,
                    Foreground = ticketNrBrush,
                    FontFamily = font,
                    FontSize = preset.InfoFontSize,
                    FontWeight = FontWeights.SemiBold
                });
            }
            // The series name needs both the preset switch and a non-blank name on the ticket.
            if (preset.ShowSeriesName && !string.IsNullOrWhiteSpace(ticket.SeriesName))
            {
                var series = new TextBlock
                {
                    Text = ticket.SeriesName,
                    Foreground = seriesBrush,
                    FontFamily = font,
                    FontSize = preset.InfoFontSize,
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                DockPanel.SetDock(series, Dock.Right);
                meta.Children.Add(series);
            }
            stack.Children.Add(meta);

            // 3x9 Raster
            var grid = new Grid
            {
                Margin = new Thickness(10, 4, 10, 8)
            };
            // Nine equal star columns share the grid width. The three rows are Auto, so their
            // height comes from each cell's explicit Height.
            for (int c = 0; c < 9; c++)
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (int r = 0; r < 3; r++)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // This is the width minus the grid's 10 px left and right margins, split nine ways.
            // For example, width 300 gives 280 / 9 ≈ 31.1, used as the cell height. Cell margins
            // and borders make the cells only roughly square.
            double cellSize = (width - 20) / 9.0;

            for (int r = 0; r < 3; r++)
            {
                for (int c = 0; c < 9; c++)
                {
                    // ticket.Grid is indexed row first, then column, and needs at least 3 rows of
                    // 9 values; otherwise an index exception escapes. A value of 0 marks an empty
                    // cell: it gets the empty-cell brush and no text.
                    var val = ticket.Grid[r][c];
                    var cell = new Border
                    {
                        Background = val == 0 ? emptyCellBrush : cellBg,
                        BorderBrush = cellBorder,
                        BorderThickness = new Thickness(0.8),
                        Height = cellSize,
                        Margin = new Thickness(1),
                        ClipToBounds = true
                    };
                    if (val != 0)
                    {
                        // The preset size is capped at 62% of the cell size and floored at 7. With
                        // preset 20 and width 300: min(20, 31.1 × 0.62 = 19.3) = 19.3. With width
                        // 120: cellSize 11.1 gives 6.9, raised to 7.
                        double numberFont = Math.Min(preset.NumberFontSize, cellSize * 0.62);
                        cell.Child = new TextBlock
                        {
                            Text = val.ToString(),
                            Foreground = numText,
                            FontFamily = font,
                            FontSize = Math.Max(7, numberFont),
                            FontWeight = FontWeights.Bold,
                            Padding = new Thickness(1, 0, 1, 0),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center
                        };
                    }
                    // Placement comes from the attached row and column, not from the order cells
                    // are added.
                    Grid.SetRow(cell, r);
                    Grid.SetColumn(cell, c);
                    grid.Children.Add(cell);
                }
            }
            stack.Children.Add(grid);

            // Fusszeile mit LOT-Code und Footer-Text
            var footer = new DockPanel
            {
                Margin = new Thickness(12, 0, 12, 10)
            };
            // The lot code needs both the preset switch and ticket.HasLotCode. It takes the
            // default Left dock, and the footer text docks Right, with the same LastChildFill
            // behaviour as the meta line.
            if (preset.ShowLotCode && ticket.HasLotCode)
            {
                footer.Children.Add(new TextBlock
                {
                    Text = ticket.LotCode,
                    Foreground = lotBrush,
                    FontFamily = font,
                    FontSize = preset.FooterFontSize,
                    FontWeight = FontWeights.SemiBold
                });
            }
            if (!string.IsNullOrWhiteSpace(preset.FooterText))
            {
                var footerText = new TextBlock
                {
                    Text = preset.FooterText,
                    Foreground = footerBrush,
                    FontFamily = font,
                    FontSize = preset.FooterFontSize,
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                DockPanel.SetDock(footerText, Dock.Right);
                footer.Children.Add(footerText);
            }
            stack.Children.Add(footer);

            // A footer image goes below the footer inside the card stack. A preset shows an image
            // either in the header or here, never in both, because ImagePosition holds one value.
            if (preset.ShowImage && preset.ImagePosition == "footer")
            {
                var imgF = TryLoadImage(preset.ImagePath, preset.ImageHeight);
                if (imgF != null)
                {
                    imgF.HorizontalAlignment = HorizontalAlignment.Center;
                    imgF.Margin = new Thickness(0, 0, 0, 10);
                    stack.Children.Add(imgF);
                }
            }

            return card;
        }

        /// <summary>
        /// Returns null for a blank path, a file that does not exist or any exception while
        /// loading. OnLoad caching reads the file completely during EndInit, so the Image does not
        /// depend on the file afterwards. Freeze makes the bitmap immutable. The height is fixed,
        /// and Uniform stretch lets the width follow the image's proportions.
        /// </summary>
        private static Image? TryLoadImage(string? path, double height)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return null;
            try
            {
                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(path);
                bitmap.EndInit();
                bitmap.Freeze();
                return new Image
                {
                    Source = bitmap,
                    Height = height,
                    Stretch = Stretch.Uniform
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Seitenvorschau im A-Format. Zeichnet ein weisses "Papier" mit den gerasterten
        /// Tippkarten (fuer den Design-Dialog-Live-Check).
        /// </summary>
        public static FrameworkElement BuildPagePreview(IReadOnlyList<BingoTicket> tickets, DesignPreset preset, double pageWidth)
        {
            // For example, pageWidth 595 gives height ≈ 841.5 and margin ≈ 20.8 on every side.
            double pageHeight = pageWidth * 1.4142857142857144; // A-Format-Verhaeltnis ~ sqrt(2)
            double margin = pageWidth * 0.035;
            // Columns are clamped to 1..3 and rows to 1..5, so a page shows at most 15 slots. A
            // preset value of 0 becomes 1.
            int cols = Math.Clamp(preset.ColumnsPerPage, 1, 3);
            int rows = Math.Clamp(preset.RowsPerPage, 1, 5);
            int perPage = cols * rows;
            // Spacing is scaled by pageWidth / 595, so at width 595 it equals the preset value.
            // For example, pageWidth 297.5 with TicketSpacing 10 gives 5. A connected sheet
            // ignores TicketSpacing and uses 6 at the same scale.
            double ticketSpacing = preset.ConnectedSheet ? 6 * (pageWidth / (595.0)) : preset.TicketSpacing * (pageWidth / 595.0);

            // The page has fixed width and height and a centred, blurred shadow (ShadowDepth 0) to
            // set it off from the dialog background.
            var page = new Border
            {
                Background = Brushes.White,
                Width = pageWidth,
                Height = pageHeight,
                SnapsToDevicePixels = true,
                Effect = new DropShadowEffect
                {
                    Color = Colors.Black,
                    BlurRadius = 18,
                    ShadowDepth = 0,
                    Opacity = 0.35
                }
            };

            var inner = new Grid
            {
                Margin = new Thickness(margin)
            };
            page.Child = inner;

            // Star rows and columns divide the inner area evenly, whatever size the cards end up.
            for (int c = 0; c < cols; c++)
                inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (int r = 0; r < rows; r++)
                inner.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // For example, width 595 with margin 20.825 and 2 columns gives (595 − 41.65) / 2 ≈
            // 276.7 per column.
            double cellWidth = (pageWidth - 2 * margin) / cols;

            // The loop covers every slot, not just the tickets present. Empty slots still get cut
            // lines, and tickets beyond perPage are not shown. Slots fill row by row: with 3
            // columns, i = 4 lands in row 1, column 1.
            for (int i = 0; i < perPage; i++)
            {
                int row = i / cols;
                int col = i % cols;

                var cell = new Grid
                {
                    Margin = new Thickness(ticketSpacing / 2.0)
                };

                if (i < tickets.Count)
                {
                    // The slot's margin takes spacing / 2 on each side, so the full spacing is
                    // removed, plus 2 more. For example, 276.7 − 6 − 2 ≈ 268.7. Both builders get
                    // at least 120, so on very small pages a card can be wider than its slot.
                    double cardWidth = cellWidth - ticketSpacing - 2;
                    FrameworkElement visual;
                    // The free layout is used only if it is enabled and has at least one element.
                    // Resetting Margin afterwards removes the 6 px margin that Build puts on its
                    // card.
                    if (preset.FreeLayout && preset.Elements.Count > 0)
                        visual = BuildFreeCard(tickets[i], preset, Math.Max(120, cardWidth));
                    else
                        visual = Build(tickets[i], preset, Math.Max(120, cardWidth));
                    visual.Margin = new Thickness(0);
                    visual.VerticalAlignment = VerticalAlignment.Top;
                    visual.HorizontalAlignment = HorizontalAlignment.Center;
                    cell.Children.Add(visual);
                }

                // The dashed rectangle is added after the card, so it draws on top of it and spans
                // the slot's full area. Hit testing is off so it does not take mouse input. Here
                // the colour is a fixed grey.
                if (preset.ShowCutLines)
                {
                    var border = new Rectangle
                    {
                        Stroke = new SolidColorBrush(Color.FromRgb(153, 153, 153)),
                        StrokeThickness = 0.8,
                        StrokeDashArray = new DoubleCollection { 4, 3 },
                        Fill = Brushes.Transparent,
                        IsHitTestVisible = false
                    };
                    cell.Children.Add(border);
                }

                Grid.SetRow(cell, row);
                Grid.SetColumn(cell, col);
                inner.Children.Add(cell);
            }

            return page;
        }
        /// <summary>
        /// Frei platziertes Layout: Elemente haengen an Canvas-Positionen.
        /// </summary>
        public static FrameworkElement BuildFreeCard(BingoTicket ticket, DesignPreset preset, double width)
        {
            // A non-positive aspect falls back to 1.3, and the height scale is clamped to
            // 0.5..1.5. For example, width 260 with aspect 1.3 and scale 1 gives height 200; scale
            // 2 is clamped to 1.5, giving 300.
            double aspect = preset.CardAspect > 0 ? preset.CardAspect : 1.3;
            double cardW = width;
            double cardH = width / aspect * Math.Clamp(preset.CardHeightScale, 0.5, 1.5);

            // Schrift-Skalierung relativ zu einer Basisbreite von 300.
            double fontScale = cardW / 300.0;

            var canvas = new Canvas
            {
                Width = cardW,
                Height = cardH
            };

            // The background Border hosts the Canvas and clips to its bounds, so elements placed
            // or rotated past the edge are cut off rather than spilling out.
            var bg = new Border
            {
                Width = cardW,
                Height = cardH,
                Background = BrushFrom(preset.CardBackground, Brushes.White),
                BorderBrush = BrushFrom(preset.CellBorder, Brushes.Black),
                BorderThickness = new Thickness(0.75),
                Child = canvas,
                ClipToBounds = true
            };

            // Elements are added in list order, so later elements draw over earlier ones.
            foreach (var el in preset.Elements)
            {
                var fe = BuildFreeElement(el, ticket, preset, cardW, cardH, fontScale);
                if (fe == null) continue;

                // X and Y are fractions of the card size. For example, X 0.5 on a 260-wide card
                // puts the left edge at 130.
                double left = el.X * cardW;
                double top = el.Y * cardH;
                Canvas.SetLeft(fe, left);
                Canvas.SetTop(fe, top);

                // Images keep the width TryLoadImage gives them from height and proportions. Every
                // other element gets a width here.
                if (el.Type != DesignElementType.Image)
                {
                    // Elementbreite: Prozentwert bezogen auf die Kartengesamtbreite,
                    // begrenzt auf den Platz bis zum rechten Kartenrand.
                    double maxW = el.W * cardW;
                    // For example, cardW 260, left 200 and W 0.5 give maxW 130 but only 59
                    // available, so the width is 59. A width is never set below 4.
                    double available = cardW - left - 1;
                    fe.Width = Math.Max(4, Math.Min(maxW, available));
                }

                // Both transforms pivot on the element's centre. The mirror is applied before the
                // rotation. RenderTransform does not change layout, so a rotated element can
                // extend beyond its slot until the card's clipping cuts it.
                if (el.Rotation != 0 || el.Mirror)
                {
                    var tg = new TransformGroup();
                    if (el.Mirror)
                        tg.Children.Add(new ScaleTransform(-1, 1));
                    if (el.Rotation != 0)
                        tg.Children.Add(new RotateTransform(el.Rotation));
                    fe.RenderTransformOrigin = new Point(0.5, 0.5);
                    fe.RenderTransform = tg;
                }

                canvas.Children.Add(fe);
            }

            // The card is wrapped in 6 px padding, and the dashed rectangle shares the same Grid
            // cell, so the cut line runs 6 px outside the card's edge. The returned element is
            // therefore 12 px wider and taller than the card.
            if (preset.ShowCutLines)
            {
                var border = new Rectangle
                {
                    Stroke = BrushFrom(preset.CutLineColor, Brushes.Gray),
                    StrokeThickness = 1.0,
                    StrokeDashArray = new DoubleCollection { 4, 3 },
                    Fill = Brushes.Transparent
                };
                var outer = new Grid();
                outer.Children.Add(new Border
                {
                    Padding = new Thickness(6),
                    Child = bg
                });
                outer.Children.Add(border);
                return outer;
            }

            return bg;
        }

        private static FrameworkElement? BuildFreeElement(DesignElement el, BingoTicket ticket,
            DesignPreset preset, double cardW, double cardH, double fontScale)
        {
            // The element colour falls back to black. The font size is scaled by card width and
            // floored at 5; for example, FontSize 12 on a 150-wide card (fontScale 0.5) gives 6.
            var elementBrush = BrushFrom(el.Color, Brushes.Black);
            double fontSize = Math.Max(5, el.FontSize * fontScale);

            switch (el.Type)
            {
                // Title, Subtitle and Footer use the element's own text and fall back to the
                // preset's text when it is empty. TicketNumber, LotCode and SeriesName always take
                // their text from the ticket. Align matches only "center" and "right",
                // case-sensitively; anything else aligns left.
                case DesignElementType.Title:
                    return new TextBlock
                    {
                        Text = string.IsNullOrEmpty(el.Text) ? preset.Title : el.Text,
                        Foreground = elementBrush,
                        FontSize = fontSize,
                        FontWeight = el.Bold ? FontWeights.Bold : FontWeights.Normal,
                        TextWrapping = TextWrapping.Wrap,
                        TextAlignment = el.Align switch { "center" => TextAlignment.Center, "right" => TextAlignment.Right, _ => TextAlignment.Left }
                    };
                case DesignElementType.Subtitle:
                    return new TextBlock
                    {
                        Text = string.IsNullOrEmpty(el.Text) ? preset.Subtitle : el.Text,
                        Foreground = elementBrush,
                        FontSize = fontSize,
                        FontWeight = el.Bold ? FontWeights.Bold : FontWeights.Normal,
                        TextWrapping = TextWrapping.Wrap,
                        TextAlignment = el.Align switch { "center" => TextAlignment.Center, "right" => TextAlignment.Right, _ => TextAlignment.Left }
                    };
                case DesignElementType.TicketNumber:
                    return new TextBlock
                    {
                        Text = "Nr. " + ticket.TicketNumber,
                        Foreground = elementBrush,
                        FontSize = fontSize,
                        FontWeight = el.Bold ? FontWeights.Bold : FontWeights.Normal,
                        TextWrapping = TextWrapping.Wrap,
                        TextAlignment = el.Align switch { "center" => TextAlignment.Center, "right" => TextAlignment.Right, _ => TextAlignment.Left }
                    };
                case DesignElementType.LotCode:
                    return new TextBlock
                    {
                        Text = ticket.LotCode ?? "",
                        Foreground = elementBrush,
                        FontSize = fontSize,
                        FontWeight = el.Bold ? FontWeights.Bold : FontWeights.Normal,
                        TextWrapping = TextWrapping.Wrap,
                        TextAlignment = el.Align switch { "center" => TextAlignment.Center, "right" => TextAlignment.Right, _ => TextAlignment.Left }
                    };
                case DesignElementType.SeriesName:
                    return new TextBlock
                    {
                        Text = ticket.SeriesName ?? "",
                        Foreground = elementBrush,
                        FontSize = fontSize,
                        FontWeight = el.Bold ? FontWeights.Bold : FontWeights.Normal,
                        TextWrapping = TextWrapping.Wrap,
                        TextAlignment = el.Align switch { "center" => TextAlignment.Center, "right" => TextAlignment.Right, _ => TextAlignment.Left }
                    };
                case DesignElementType.Footer:
                    return new TextBlock
                    {
                        Text = string.IsNullOrEmpty(el.Text) ? preset.FooterText : el.Text,
                        Foreground = elementBrush,
                        FontSize = fontSize,
                        FontWeight = el.Bold ? FontWeights.Bold : FontWeights.Normal,
                        TextWrapping = TextWrapping.Wrap,
                        TextAlignment = el.Align switch { "center" => TextAlignment.Center, "right" => TextAlignment.Right, _ => TextAlignment.Left }
                    };
                // The mini grid is sized from the element's width fraction, such as W 0.9 on 260
                // giving 234. The placement loop then also sets that width on the returned grid.
                case DesignElementType.Grid:
                {
                    double gridWidth = el.W * cardW;
                    return BuildMiniGrid(ticket, preset, gridWidth, fontScale);
                }
                // The line's thickness follows the scaled font size (one sixth, at least 1). Its
                // length comes from the width set in the placement loop.
                case DesignElementType.Line:
                {
                    double h = Math.Max(1, fontSize / 6.0);
                    return new Border
                    {
                        Height = h,
                        Background = elementBrush
                    };
                }
                // The bar is twice the scaled font size in height, with slightly rounded corners.
                // Its width comes from the placement loop.
                case DesignElementType.Rectangle:
                    return new Border
                    {
                        Height = fontSize * 2,
                        Background = elementBrush,
                        CornerRadius = new CornerRadius(3)
                    };
                // The element's own image path wins over the preset's. If no image loads, a
                // transparent Border of the same height is returned instead, so the element still
                // occupies its space.
                case DesignElementType.Image:
                {
                    var img = TryLoadImage(el.ImagePath ?? preset.ImagePath, fontSize * 3);
                    return (FrameworkElement?)img ?? new Border { Height = fontSize * 3, Background = Brushes.Transparent };
                }
                // Any other element type shows the element's own text unchanged.
                default:
                    return new TextBlock
                    {
                        Text = el.Text,
                        Foreground = elementBrush,
                        FontSize = fontSize,
                        FontWeight = el.Bold ? FontWeights.Bold : FontWeights.Normal,
                        TextWrapping = TextWrapping.Wrap,
                        TextAlignment = el.Align switch { "center" => TextAlignment.Center, "right" => TextAlignment.Right, _ => TextAlignment.Left }
                    };
            }
        }

        /// <summary>
        /// Unlike Build, the columns and rows use fixed pixel sizes, with cellSize at least 10. For
        /// example, width 200 gives 198 / 9 = 22, for a grid of 198 × 66. The number size is the
        /// smaller of the preset size and 60% of a cell, with no lower floor and no preset font
        /// family.
        /// </summary>
        private static FrameworkElement BuildMiniGrid(BingoTicket ticket, DesignPreset preset, double width, double fontScale)
        {
            var cellBg = BrushFrom(preset.CellBackground, Brushes.WhiteSmoke);
            var cellBorder = BrushFrom(preset.CellBorder, Brushes.Black);
            var numText = BrushFrom(preset.NumberText, Brushes.Black);
            var emptyCellBrush = BrushFrom(preset.EmptyCellBackground, Brushes.Transparent);

            double cellSize = Math.Max(10, (width - 2) / 9.0);
            var grid = new Grid();
            for (int c = 0; c < 9; c++)
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(cellSize) });
            for (int r = 0; r < 3; r++)
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(cellSize) });

            for (int r = 0; r < 3; r++)
            {
                for (int c = 0; c < 9; c++)
                {
                    // Same layout as in Build: row first, then column, at least 3 × 9 values, and
                    // 0 for an empty cell.
                    var val = ticket.Grid[r][c];
                    var cell = new Border
                    {
                        Background = val == 0 ? emptyCellBrush : cellBg,
                        BorderBrush = cellBorder,
                        BorderThickness = new Thickness(0.6),
                        ClipToBounds = true
                    };
                    if (val != 0)
                    {
                        cell.Child = new TextBlock
                        {
                            Text = val.ToString(),
                            Foreground = numText,
                            FontSize = Math.Min(preset.NumberFontSize, cellSize * 0.6),
                            FontWeight = FontWeights.Bold,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center
                        };
                    }
                    Grid.SetRow(cell, r);
                    Grid.SetColumn(cell, c);
                    grid.Children.Add(cell);
                }
            }
            return grid;
        }
    }
}
