/*
 * Draws a scaled preview of a ticket card and lets the user select, drag and resize the design
 * elements of a preset with the mouse. Render is the central step: it clears the canvas, draws a
 * faint grid, builds one visual per element at its fractional position, and adds a dashed outline
 * and corner handles around the selected element. Mouse down on an element selects it and starts a
 * drag, and mouse down on the bottom-right handle starts a resize. Both are tracked in fields,
 * driven by OnMouseMove on this border, and ended by OnMouseUp, which re-renders and raises
 * ElementMoved. Render has to run before any interaction, because the ticket field is unset until
 * then.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using BingoApp.Models;

namespace BingoApp.Views;

/// <summary>
/// Visual free-form ticket card editor: elements are drawn on a preview surface
/// (aspect ratio matching the print area) and can be dragged with the mouse. Clicking an
/// element selects it.
/// </summary>
public class FreeDesignCanvas : Border
{
    /// <summary>
    /// Raised on mouse down with the picked element, before the canvas is redrawn.
    /// </summary>
    public event Action<DesignElement>? SelectionChanged;
    public event Action? ElementMoved;   // dragged/resized → refresh numeric fields

    /// <summary>
    /// Render matches this against each element by Id, so the selection survives redraws that
    /// rebuild every visual.
    /// </summary>
    public DesignElement? Selected { get; private set; }

    /// <summary>
    /// All visuals, grid lines, outlines and handles live here, and each Render rebuilds them from
    /// scratch.
    /// </summary>
    private readonly Canvas _canvas = new();
    private DesignPreset _preset = new();
    /// <summary>
    /// Stays unset until Render runs; ResolveText and BuildMiniGrid read ticket data from it.
    /// </summary>
    private BingoTicket _ticket = default!;
    private double _cardW;               // pixel width of the preview card
    private double _cardH;               // pixel height (aspect preserved)

    public FreeDesignCanvas()
    {
        Child = _canvas;
        Background = Brushes.White;
        SnapsToDevicePixels = true;
        ClipToBounds = true;
    }

    public void Render(DesignPreset preset, BingoTicket ticket, double cardWidth)
    {
        _preset = preset;
        _ticket = ticket;
        _cardW = cardWidth;
        // CardHeightScale > 1 taller, < 1 shorter, each element's X/Y keeps its relative spot.
        _cardH = cardWidth / Math.Max(0.5, preset.CardAspect) * Math.Clamp(preset.CardHeightScale, 0.5, 1.5);
        // With the height just computed, a 400 px width, CardAspect 2 and CardHeightScale 1 give a
        // 200 px card. An aspect below 0.5 counts as 0.5, and the height scale is held to 0.5–1.5.
        Width = _cardW;
        Height = _cardH;
        // Clearing drops the previous grid, element visuals, outline and handles, so nothing from
        // the last draw is left behind.
        _canvas.Children.Clear();

        // Card frame
        Background = ColorBrush(preset.CardBackground, Brushes.White);
        // ColorBrush returns the fallback when the colour string does not parse.
        BorderBrush = ColorBrush(preset.CellBorder, Brushes.Black);
        BorderThickness = new Thickness(1);

        DrawGrid();

        foreach (var el in preset.Elements)
        {
            var visual = BuildElementVisual(el);
            if (visual == null) continue;
            // Positions are fractions of the card, so X 0.25 on a 400 px card puts the left edge
            // at 100 px.
            Canvas.SetLeft(visual, el.X * _cardW);
            Canvas.SetTop(visual, el.Y * _cardH);
            // Images get no width here; their width follows from the height set in TicketImage
            // with uniform stretch.
            if (el.Type != DesignElementType.Image) visual.Width = el.W * _cardW;
            // The Tag links the visual back to its element, which the mouse handlers and
            // RecaptureSelected rely on.
            visual.Tag = el;
            visual.Cursor = Cursors.SizeAll;
            // Preview rotate/mirror
            if (el.Rotation != 0 || el.Mirror)
            {
                // The group mirrors first and then rotates. With the origin at the centre, both
                // pivot around the middle of the visual, so the element keeps its place.
                var group = new TransformGroup();
                if (el.Mirror) group.Children.Add(new ScaleTransform(-1, 1));
                if (el.Rotation != 0) group.Children.Add(new RotateTransform(el.Rotation));
                visual.RenderTransformOrigin = new Point(0.5, 0.5);
                visual.RenderTransform = group;
            }
            visual.MouseLeftButtonDown += Element_MouseDown;
            _canvas.Children.Add(visual);

            // Highlight the selected element
            if (Selected != null && Selected.Id == el.Id)
                AddSelectionAdorner(visual, el);
        }
    }

    private void DrawGrid()
    {
        // Faint cell grid so the author sees the card's usable area
        var faint = new SolidColorBrush(Color.FromArgb(0x12, 0, 0, 0));
        // The same step is used in both directions, so the cells are square. A 360 px wide card
        // gets vertical lines every 30 px, from 30 to 330.
        double step = _cardW / 12;
        for (double x = step; x < _cardW; x += step)
            _canvas.Children.Add(new Line { X1 = x, Y1 = 0, X2 = x, Y2 = _cardH, Stroke = faint, StrokeThickness = 0.5, IsHitTestVisible = false });
        for (double y = step; y < _cardH; y += step)
            _canvas.Children.Add(new Line { X1 = 0, Y1 = y, X2 = _cardW, Y2 = y, Stroke = faint, StrokeThickness = 0.5, IsHitTestVisible = false });
    }

    /// <summary>
    /// The outline needs a size before layout has run, so the freshly built visual is measured
    /// here. Height starts at 28 and image width at 60, and each is replaced by the measured size
    /// when that size is positive. The box extends 4 px beyond the element on every side.
    /// </summary>
    private void AddSelectionAdorner(FrameworkElement visual, DesignElement el)
    {
        double x = el.X * _cardW, y = el.Y * _cardH;
        double w = el.Type == DesignElementType.Image ? 60 : el.W * _cardW;
        double h = 28;
        visual.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        if (visual.DesiredSize.Height > 0) h = visual.DesiredSize.Height;
        if (el.Type == DesignElementType.Image && visual.DesiredSize.Width > 0) w = visual.DesiredSize.Width;

        var highlight = new Rectangle
        {
            Width = w + 8, Height = h + 8,
            Stroke = new SolidColorBrush(Color.FromRgb(0x3A, 0x86, 0xFF)),
            StrokeThickness = 1.5,
            StrokeDashArray = new DoubleCollection { 3, 2 },
            Fill = Brushes.Transparent,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(highlight, x - 4); Canvas.SetTop(highlight, y - 4);
        _canvas.Children.Add(highlight);

        // Handles at the 4 corners; the bottom-right one resizes
        foreach (var corner in new[] { (x - 4,          y - 4,          false),
                                       (x + w + 4,      y - 4,          false),
                                       (x - 4,          y + h + 4,      false),
                                       (x + w + 4,      y + h + 4,      true) })
        {
            // The third tuple item marks the bottom-right corner. That handle is larger, orange,
            // hit-testable and wired for resizing, while the other three are only decoration.
            var handle = new Ellipse
            {
                Width = corner.Item3 ? 14 : 7, Height = corner.Item3 ? 14 : 7,
                Fill = new SolidColorBrush(corner.Item3 ? Color.FromRgb(0xF0, 0xA8, 0x4B) : Color.FromRgb(0x3A, 0x86, 0xFF)),
                Stroke = Brushes.White,
                StrokeThickness = corner.Item3 ? 2 : 0,
                IsHitTestVisible = corner.Item3,
                Cursor = corner.Item3 ? Cursors.SizeNWSE : Cursors.Arrow
            };
            // Subtracting half the diameter centres each handle on its corner point.
            Canvas.SetLeft(handle, corner.Item1 - (corner.Item3 ? 7 : 3.5));
            Canvas.SetTop(handle, corner.Item2 - (corner.Item3 ? 7 : 3.5));
            if (corner.Item3)
            {
                handle.Tag = el;
                handle.MouseLeftButtonDown += ResizeHandle_MouseDown;
            }
            _canvas.Children.Add(handle);
        }
    }

    /// <summary>
    /// While _resizeEl is non-null, a resize is in progress; OnMouseMove and OnMouseUp check it
    /// before any drag.
    /// </summary>
    private DesignElement? _resizeEl;
    private Point _resizeStart;
    private double _origW, _origFont;

    private void ResizeHandle_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not DesignElement el) return;
        _resizeEl = el;
        _resizeStart = e.GetPosition(_canvas);
        // The starting width and font are kept so every move computes from the start of the
        // gesture rather than adding up small steps.
        _origW = el.W;
        _origFont = el.FontSize;
        // The capture goes to this border, which each redraw keeps, not to the handle it replaces.
        CaptureMouse();
        // Marking the event handled keeps it from being processed further up the tree.
        e.Handled = true;
    }

    // ---------- Element visuals ----------

    private FrameworkElement BuildElementVisual(DesignElement el)
    {
        var brush = ColorBrush(el.Color, Brushes.Black);
        // Any value other than "center" or "right", including null, falls back to left alignment.
        var align = el.Align switch
        {
            "center" => TextAlignment.Center,
            "right" => TextAlignment.Right,
            _ => TextAlignment.Left
        };

        switch (el.Type)
        {
            case DesignElementType.Grid:
                // Mini 3×9 number grid preview
                return BuildMiniGrid(el);

            case DesignElementType.Image:
                // The element's own image path is used first, then the preset's. The height is
                // three times the font size, and the placeholder box below uses that same height
                // when no image loads.
                var img = TicketImage(el.ImagePath ?? _preset.ImagePath, el.FontSize * 3);
                if (img != null) return img;
                var box = new Border { Height = el.FontSize * 3, Background = new SolidColorBrush(Color.FromArgb(0x28, 0, 0, 0)) };
                box.Child = new TextBlock { Text = "🖼", FontSize = el.FontSize, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                return box;

            case DesignElementType.Line:
                // The stroke is a sixth of the font size but at least 1 px, so font 12 gives a 2
                // px line.
                return new Border { Height = Math.Max(1, el.FontSize / 6.0), Background = brush, Width = el.W * _cardW };

            case DesignElementType.Rectangle:
                return new Border { Height = el.FontSize * 2, Background = brush, CornerRadius = new CornerRadius(3), Width = el.W * _cardW };

            default:
                // Every other element type is text, resolved through ResolveText.
                return new TextBlock
                {
                    Text = ResolveText(el),
                    Foreground = brush,
                    FontSize = el.FontSize,
                    FontWeight = el.Bold ? FontWeights.Bold : FontWeights.Normal,
                    TextAlignment = align,
                    TextWrapping = TextWrapping.Wrap,
                };
        }
    }

    /// <summary>
    /// Title, Subtitle and Footer fall back to the preset's text when the element text is null or
    /// empty. Ticket number, lot code and series name always come from the ticket and ignore the
    /// element text.
    /// </summary>
    private string ResolveText(DesignElement el) => el.Type switch
    {
        DesignElementType.Title => string.IsNullOrEmpty(el.Text) ? _preset.Title : el.Text,
        DesignElementType.Subtitle => string.IsNullOrEmpty(el.Text) ? _preset.Subtitle : el.Text,
        DesignElementType.TicketNumber => $"Nr. {_ticket.TicketNumber}",
        DesignElementType.LotCode => _ticket.LotCode ?? "",
        DesignElementType.SeriesName => _ticket.SeriesName ?? "",
        DesignElementType.Footer => string.IsNullOrEmpty(el.Text) ? _preset.FooterText : el.Text,
        _ => el.Text
    };

    private FrameworkElement BuildMiniGrid(DesignElement el)
    {
        var cellBg = ColorBrush(_preset.CellBackground, Brushes.WhiteSmoke);
        var border = ColorBrush(_preset.CellBorder, Brushes.Black);
        var numBrush = ColorBrush(_preset.NumberText, Brushes.Black);
        // This value is used as the cell height so cells come out roughly square, while the
        // columns themselves are star-sized. For example, W 0.9 on a 400 px card gives (360 - 18)
        // / 9 = 38 px.
        double cellW = (el.W * _cardW - 18) / 9.0; // 9 columns
        var grid = new Grid();
        for (int c = 0; c < 9; c++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (int r = 0; r < 3; r++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int r = 0; r < 3; r++)
        for (int c = 0; c < 9; c++)
        {
            // The grid is read as [row][column] over 3 rows and 9 columns. A 0 is an empty cell,
            // drawn transparent and without a number.
            int n = _ticket.Grid[r][c];
            var cell = new Border
            {
                Background = n == 0 ? Brushes.Transparent : cellBg,
                BorderBrush = border,
                BorderThickness = new Thickness(0.7),
                Height = cellW,
                Margin = new Thickness(0.5)
            };
            // Numbers use 70% of the preset's number size, but never less than 7.
            if (n != 0)
                cell.Child = new TextBlock
                {
                    Text = n.ToString(), Foreground = numBrush,
                    FontSize = Math.Max(7, _preset.NumberFontSize * 0.7), FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                };
            Grid.SetRow(cell, r); Grid.SetColumn(cell, c);
            grid.Children.Add(cell);
        }
        return grid;
    }

    private Image? TicketImage(string? path, double height)
    {
        // A missing path or file yields null, and the caller then shows the placeholder box.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try
        {
            var bi = new System.Windows.Media.Imaging.BitmapImage();
            bi.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not held open afterwards.
            // Freeze makes the bitmap immutable. Any load failure is caught and returns null.
            bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bi.UriSource = new Uri(path);
            bi.EndInit();
            bi.Freeze();
            return new Image { Source = bi, Height = height, Stretch = Stretch.Uniform };
        }
        catch { return null; }
    }

    private static Brush ColorBrush(string hex, Brush fallback)
    {
        // BrushConverter accepts colour names and hex forms; anything it rejects returns the
        // fallback.
        try { return (Brush)new BrushConverter().ConvertFromString(hex)!; }
        catch { return fallback; }
    }

    // ---------- Selection & drag ----------

    private void Element_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not DesignElement el) return;
        Selected = el;
        SelectionChanged?.Invoke(el);
        // The element and its starting X/Y are stored so the drag offset is measured from this
        // point.
        _dragEl = el; _dragVisual = fe;
        _dragStart = e.GetPosition(_canvas);
        _origX = el.X; _origY = el.Y;
        // The Render below removes this visual, so RecaptureSelected moves the capture onto its
        // replacement.
        fe.CaptureMouse();
        e.Handled = true;

        // Full redraw so the selection adorner appears around the picked element
        Render(_preset, _ticket, _cardW);
        RecaptureSelected();
    }

    /// <summary>Render replaces the visuals, so re-capture the mouse on the selected element after a redraw.</summary>
    private void RecaptureSelected()
    {
        foreach (var child in _canvas.Children)
        {
            // Element visuals are added before their outline and handles, and the resize handle
            // carries the same Tag. The first match in child order is therefore the element
            // itself.
            if (child is FrameworkElement fe && fe.Tag is DesignElement el && _dragEl != null && el.Id == _dragEl.Id)
            {
                _dragVisual = fe;
                fe.CaptureMouse();
                break;
            }
        }
    }

    private DesignElement? _dragEl;
    private FrameworkElement? _dragVisual;
    private Point _dragStart;
    private double _origX, _origY;

    /// <summary>
    /// This border receives move events both while it holds the capture (resize) and while a child
    /// visual holds it (drag), because mouse events bubble up from the child.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);

        // Resize (corner handle)
        if (_resizeEl != null && e.LeftButton == MouseButtonState.Pressed)
        {
            var p = e.GetPosition(_canvas);
            // Only horizontal movement counts, as a fraction of the card width. On a 400 px card,
            // dragging 40 px right turns W 0.4 into 0.5. The width stays within 0.08–1.0.
            double dx = (p.X - _resizeStart.X) / _cardW;
            double newW = Math.Clamp(_origW + dx, 0.08, 1.0);
            _resizeEl.W = newW;
            // Every element but the grid scales its font with the width, clamped to 6–80 (an image is
            // three times its font size tall). Example: W 0.4 → 0.5 turns font 12 into 15. The
            // _origW check avoids dividing by zero.
            if (_resizeEl.Type != DesignElementType.Grid && _origW > 0)
                _resizeEl.FontSize = Math.Clamp(_origFont * (newW / _origW), 6, 80);
            // The redraw on every move keeps the outline and handles around the new size. The
            // capture stays valid because it is held by this border, which Render does not
            // replace.
            Render(_preset, _ticket, _cardW);
            return;
        }

        if (_dragEl == null || _dragVisual == null) return;
        if (e.LeftButton != MouseButtonState.Pressed) return;
        var pos = e.GetPosition(_canvas);
        double dx2 = (pos.X - _dragStart.X) / _cardW;
        double dy2 = (pos.Y - _dragStart.Y) / _cardH;
        // Clamping keeps the element's top-left corner on the card.
        double nx = Math.Clamp(_origX + dx2, 0, 0.95);
        double ny = Math.Clamp(_origY + dy2, 0, 0.98);

        // Snap to a 1/24 grid unless only Ctrl is held (Ctrl for free placement)
        if (Keyboard.Modifiers != ModifierKeys.Control)
        {
            // Snapping rounds to the nearest 1/24, so 0.27 becomes 6.48 / 24, which rounds to 6 /
            // 24 = 0.25.
            nx = Math.Round(nx * 24) / 24;
            ny = Math.Round(ny * 24) / 24;
        }

        _dragEl.X = nx;
        _dragEl.Y = ny;
        // During a drag only the visual moves, with no redraw, so the outline stays at its old
        // spot until the mouse is released.
        Canvas.SetLeft(_dragVisual, nx * _cardW);
        Canvas.SetTop(_dragVisual, ny * _cardH);
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        // An active resize is ended before any drag is checked.
        if (_resizeEl != null)
        {
            ReleaseMouseCapture();
            // The resize capture is held by this border; the global capture is cleared as well.
            Mouse.Capture(null);
            _resizeEl = null;
            Render(_preset, _ticket, _cardW);
            ElementMoved?.Invoke();
            return;
        }
        if (_dragEl != null)
        {
            // Releasing here frees the capture taken on the element visual when the drag began.
            _dragVisual?.ReleaseMouseCapture();
            _dragEl = null;
            _dragVisual = null;
            // Full re-render to snap back into the canonical look
            Render(_preset, _ticket, _cardW);
            // The event fires after the redraw, so listeners read the final X, Y, W and font size.
            ElementMoved?.Invoke();
        }
    }
}
