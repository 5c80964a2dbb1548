/*
 * Turns a LotSet into a multi-page A4 PDF styled by a DesignPreset. Export resolves colours, the
 * column count, tickets per page and the optional shared image, then splits the tickets into
 * page-sized groups and lays each page out as rows of ticket cells. Each ticket is drawn by
 * RenderTicket, either as a fixed card (header band, info row, 3×9 grid, footer) or, in free
 * layout, by RenderFreeTicket and RenderFreeCardBody, which place each designer element at
 * fractional coordinates on a fixed-size card. ParseColor and LoadImageBytes are shared helpers,
 * and the image cache and licence flag are static state kept for the life of the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using BingoApp.Models;

namespace BingoApp.Services;

/// <summary>
/// Builds a print-ready PDF from a LotSet based on a DesignPreset, so the
/// printout matches what was on screen.
/// </summary>
public static class PdfExportService
{
    /// <summary>
    /// Set once the QuestPDF licence has been assigned, so later exports in the same process skip
    /// the assignment.
    /// </summary>
    private static bool _licenseSet;

    // Cache for PDF-ready image bytes, keyed by path (null when the file
    // could not be read).
    private static readonly Dictionary<string, byte[]?> _imgCache = new();

    /// <summary>
    /// Must run before any document is built, because QuestPDF needs a licence type before it
    /// generates output; Export calls it first.
    /// </summary>
    private static void EnsureLicense()
    {
        if (_licenseSet) return;
        QuestPDF.Settings.License = LicenseType.Community;
        _licenseSet = true;
    }

    /// <summary>
    /// Reads an image file once per path and caches the result.
    /// </summary>
    private static byte[]? LoadImageBytes(string? path)
    {
        // Blank paths return null and are not cached.
        if (string.IsNullOrWhiteSpace(path)) return null;
        // A cached null is returned as well, so a file that was missing or unreadable once is not
        // tried again by later calls.
        if (_imgCache.TryGetValue(path, out var cached)) return cached;
        byte[]? bytes = null;
        try { if (File.Exists(path)) bytes = File.ReadAllBytes(path); }
        catch { bytes = null; }
        _imgCache[path] = bytes;
        return bytes;
    }

    /// <summary>
    /// Never throws: bad input falls back to the given default, and if that fails too, to black.
    /// </summary>
    private static Color ParseColor(string? hex, string fallback)
    {
        try
        {
            var h = (hex ?? "").Trim();
            // An empty or whitespace colour means the preset left it unset, so the fallback is
            // used instead.
            if (string.IsNullOrEmpty(h)) h = fallback;
            // QuestPDF's Color.FromHex wants "#RRGGBB" or "#AARRGGBB"
            if (!h.StartsWith("#")) h = "#" + h;
            return Color.FromHex(h);
        }
        catch
        {
            try { return Color.FromHex(fallback); }
            catch { return Colors.Black; }
        }
    }

    /// <summary>
    /// Writes the finished PDF to outputPath. A perPageOverride of zero or less keeps the preset's
    /// columns × rows per page.
    /// </summary>
    public static void Export(LotSet set, DesignPreset preset, int perPageOverride, string outputPath)
    {
        EnsureLicense();

        // Resolve colours up-front.
        var headerBg   = ParseColor(preset.HeaderBackground, "#1B2A4A");
        var headerText = ParseColor(preset.HeaderText,       "#FFFFFF");
        var cardBg     = ParseColor(preset.CardBackground,   "#FFFFFF");
        var cellBg     = ParseColor(preset.CellBackground,   "#F4F6FB");
        var cellBorder = ParseColor(preset.CellBorder,       "#1B2A4A");
        var numberText = ParseColor(preset.NumberText,       "#11203B");
        var accent     = ParseColor(preset.AccentColor,      "#E0B100");
        string font    = string.IsNullOrWhiteSpace(preset.FontFamily) ? "Segoe UI" : preset.FontFamily;

        // Clamping keeps the layout within 1–3 ticket columns and 1–5 rows, so at most 15 tickets
        // fit on a page unless the override asks for more.
        int cols = Math.Clamp(preset.ColumnsPerPage, 1, 3);
        int rows = Math.Clamp(preset.RowsPerPage,    1, 5);

        // For example, 3 columns and 4 rows give 12 tickets per page, while an override of 7 gives
        // 7 whatever the preset says.
        int perPage = perPageOverride > 0 ? perPageOverride : cols * rows;
        if (perPageOverride > 0)
        {
            rows = Math.Max(1, (int)Math.Ceiling(perPageOverride / (double)cols));
        }

        byte[]? imageBytes = null;
        // The shared image is read straight from disk here, outside the image cache. A missing,
        // unreadable or disabled image leaves it null, and every image slot that uses it is then
        // skipped.
        if (preset.ShowImage && !string.IsNullOrWhiteSpace(preset.ImagePath) && File.Exists(preset.ImagePath))
        {
            try { imageBytes = File.ReadAllBytes(preset.ImagePath); }
            catch { imageBytes = null; }
        }

        var groups = new List<List<BingoTicket>>();
        // Splits the tickets into page-sized chunks: 20 tickets with 6 per page give groups of 6,
        // 6, 6 and 2.
        for (int i = 0; i < set.Tickets.Count; i += perPage)
            groups.Add(set.Tickets.Skip(i).Take(perPage).ToList());
        // An empty set still gets one page, so the document has a page with a footer and no
        // tickets.
        if (groups.Count == 0) groups.Add(new List<BingoTicket>());

        Document.Create(doc =>
        {
            foreach (var group in groups)
            {
                doc.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(24);
                    page.DefaultTextStyle(t => t.FontFamily(font));

                    page.Content().Column(col =>
                    {
                        // A connected sheet always uses a fixed 6 pt gap and ignores
                        // TicketSpacing. The same gap is used between rows and between tickets in
                        // a row.
                        float gap = preset.ConnectedSheet ? 6f : (float)preset.TicketSpacing;
                        col.Spacing(gap);
                        // Width of one ticket column inside the page margins.
                        float columnWidth = (PageSizes.A4.Width - 2 * 24 - gap * (cols - 1)) / cols;

                        // Each pass builds one row of up to cols tickets. With 7 tickets and 3
                        // columns, the rows start at indexes 0, 3 and 6.
                        for (int i = 0; i < group.Count; i += cols)
                        {
                            col.Item().Row(row =>
                            {
                                row.Spacing(gap);
                                for (int j = 0; j < cols; j++)
                                {
                                    int idx = i + j;
                                    if (idx < group.Count)
                                    {
                                        var ticket = group[idx];
                                        row.RelativeItem().AlignCenter().Element(c =>
                                            RenderTicket(c, ticket, preset,
                                                headerBg, headerText,
                                                cardBg, cellBg, cellBorder, numberText, accent, font,
                                                imageBytes, columnWidth));
                                    }
                                    else
                                    {
                                        // Empty placeholders fill the short last row, so its
                                        // tickets keep the same relative width as those in full
                                        // rows.
                                        row.RelativeItem();
                                    }
                                }
                            });
                        }
                    });

                    // The page footer repeats the preset title and the set name in small grey text
                    // on every page.
                    page.Footer().AlignCenter().Text(t =>
                    {
                        t.Span(preset.Title + "   ·   ").FontSize(8).FontColor(Colors.Grey.Medium);
                        t.Span(set.Name).FontSize(8).FontColor(Colors.Grey.Medium);
                    });
                });
            }
        }).WithMetadata(new DocumentMetadata
        {
            Title    = $"{preset.Title} – {set.Name}",
            Author   = "Lanrolor Systems",
            Subject  = "Bingo Lose",
            Creator  = "CyroMex",
        }).GeneratePdf(outputPath);
    }

    /// <summary>
    /// Draws one ticket into the given cell. Colours come in already parsed from Export, and
    /// columnWidth is only passed on to the free-layout path.
    /// </summary>
    private static void RenderTicket(
        IContainer container, BingoTicket ticket, DesignPreset preset,
        Color headerBg, Color headerText, Color cardBg, Color cellBg,
        Color cellBorder, Color numberText, Color accent, string font,
        byte[]? imageBytes, float columnWidth)
    {
        // Free layout is used only when it is enabled and has at least one element. Otherwise the
        // fixed card is drawn, so an empty designer still prints a usable ticket.
        if (preset.FreeLayout && preset.Elements.Count > 0)
        {
            RenderFreeTicket(container, ticket, preset, cardBg, cellBg, cellBorder, numberText, font, imageBytes, columnWidth);
            return;
        }

        var cutColor = ParseColor(preset.CutLineColor, "#777777");

        // The cut frame sits 4 pt inside the cell, with 2 pt between the frame and the card
        // border.
        if (preset.ShowCutLines)
            container = container.Padding(4).Border(1).BorderColor(cutColor).Padding(2);

        container.Border(1).BorderColor(cellBorder).Background(cardBg).Column(card =>
        {
            // ---- Header band ------------------------------------------------
            card.Item()
                .Background(headerBg)
                .Padding(8)
                .Row(hr =>
                {
                    // The title column takes all the width left over after the optional header
                    // image, which has a fixed width.
                    hr.RelativeItem(1).Column(h =>
                    {
                        h.Item().AlignCenter()
                            .Text(preset.Title)
                            .FontColor(headerText)
                            .FontSize((float)preset.TitleFontSize)
                            .Bold();
                        if (!string.IsNullOrWhiteSpace(preset.Subtitle))
                            h.Item().AlignCenter()
                                .Text(preset.Subtitle)
                                .FontColor(ParseColor(preset.SubtitleColor, "#FFFFFF"))
                                .FontSize((float)preset.SubtitleFontSize);
                    });

                    // The image slot is 10 pt wider than ImageHeight, and FitArea scales the image
                    // down to fit inside the box without distorting it.
                    if (imageBytes != null && preset.ImagePosition == "header")
                        hr.ConstantItem((float)preset.ImageHeight + 10)
                          .Height((float)preset.ImageHeight)
                          .AlignRight()
                          .AlignMiddle()
                          .Image(imageBytes).FitArea();
                });

            // ---- Ticket number / series ------------------------------------
            if (preset.ShowTicketNumber || (preset.ShowSeriesName && !string.IsNullOrWhiteSpace(ticket.SeriesName)))
            {
                // The info row is only added when at least one of its two parts will show, so no
                // empty padded strip appears. Each part checks its own condition again inside.
                card.Item().PaddingHorizontal(10).PaddingTop(8).Row(info =>
                {
                    if (preset.ShowTicketNumber)
                        info.RelativeItem().Text("Nr. " + ticket.TicketNumber)
                            .FontColor(ParseColor(preset.TicketNumberColor, "#11203B"))
                            .FontSize((float)preset.InfoFontSize)
                            .SemiBold();
                    if (preset.ShowSeriesName && !string.IsNullOrWhiteSpace(ticket.SeriesName))
                        info.RelativeItem().AlignRight()
                            .Text(ticket.SeriesName)
                            .FontColor(ParseColor(preset.SeriesColor, "#777777"))
                            .FontSize((float)preset.InfoFontSize);
                });
            }

            // ---- Bingo grid -------------------------------------------------
            card.Item().Padding(10).Table(table =>
            {
                // The base 28 pt row height is scaled by CardHeightScale clamped to 0.6–1.4, which
                // gives 16.8–39.2 pt.
                float cellHeight = (float)(28f * Math.Clamp(preset.CardHeightScale, 0.6, 1.4));

                table.ColumnsDefinition(cd =>
                {
                    for (int i = 0; i < 9; i++) cd.RelativeColumn();
                });

                for (int r = 0; r < 3; r++)
                    for (int c = 0; c < 9; c++)
                    {
                        // Grid is indexed as [row][column] over 3 rows of 9. A value of 0 marks a
                        // blank cell, which gets the empty-cell background and no text.
                        int num = ticket.Grid[r][c];
                        if (num == 0)
                        {
                            table.Cell()
                                .Border(0.8f).BorderColor(cellBorder)
                                .Background(ParseColor(preset.EmptyCellBackground, "#FFFFFF"))
                                .MinHeight(cellHeight);
                        }
                        else
                        {
                            table.Cell()
                                .Border(0.8f).BorderColor(cellBorder)
                                .Background(cellBg)
                                .MinHeight(cellHeight)
                                .AlignCenter()
                                .AlignMiddle()
                                .Padding(2)
                                .Text(num.ToString())
                                .FontSize((float)Math.Min(preset.NumberFontSize, 16d))
                                .Bold()
                                .FontColor(numberText);
                        }
                    }
            });

            // ---- Footer row -------------------------------------------------
            if ((preset.ShowLotCode && ticket.HasLotCode) || !string.IsNullOrWhiteSpace(preset.FooterText))
            {
                card.Item().PaddingHorizontal(10).PaddingBottom(10).Row(f =>
                {
                    if (preset.ShowLotCode && ticket.HasLotCode)
                    {
                        f.RelativeItem().Text(ticket.LotCode)
                            .FontColor(ParseColor(preset.LotCodeColor, "#E0B100"))
                            .FontSize((float)preset.FooterFontSize)
                            .SemiBold();
                    }
                    if (!string.IsNullOrWhiteSpace(preset.FooterText))
                        f.RelativeItem().AlignRight()
                            .Text(preset.FooterText)
                            .FontColor(ParseColor(preset.FooterColor, "#777777"))
                            .FontSize((float)preset.FooterFontSize);
                });
            }

            // A footer image is drawn under the footer row, centred and ImageHeight tall.
            if (imageBytes != null && preset.ImagePosition == "footer")
                card.Item().PaddingHorizontal(10).PaddingBottom(10)
                    .Height((float)preset.ImageHeight).AlignCenter()
                    .Image(imageBytes).FitArea();
        });
    }

    // ------------------------------------------------------------------
    // Free-position renderer: takes the designer's element list, derives
    // positions from the card's rendered dimensions (variable because of
    // CardHeightScale/CardAspect), and places every element on its own
    // layer, offset by PaddingTop/PaddingLeft.
    //
    // Caveat: font sizes are scaled by card width / 300 (~0.83 on a 250pt
    // card) so printed text matches the proportions seen in the designer.
    private static void RenderFreeTicket(
        IContainer container, BingoTicket ticket, DesignPreset preset,
        Color cardBg, Color cellBg, Color cellBorder, Color numberText,
        string font, byte[]? imageBytes, float columnWidth)
    {
        // The card is 250pt wide, or as wide as its column less the cut frame where that is
        // narrower (three columns on A4), with height = width / CardAspect.
        float cardWpt = Math.Min(250f, columnWidth - (preset.ShowCutLines ? 14f : 0f));
        // Font sizes are scaled against a 300 pt reference, while the grid below is scaled against
        // 250 pt.
        float fontScale = cardWpt / 300f;
        // Aspect values below 0.5 are raised to 0.5, so the card is at most twice as tall as it is
        // wide. A 250 pt card with aspect 1.6 is 156.25 pt tall before scaling.
        float cardHpt = cardWpt / (float)Math.Max(0.5, preset.CardAspect);
        // Apply CardHeightScale on top of aspect rather than replacing it.
        float cardHptFinal = cardHpt * (float)Math.Clamp(preset.CardHeightScale, 0.5, 1.5);

        var cutColor = ParseColor(preset.CutLineColor, "#777777");
        if (preset.ShowCutLines)
        {
            // The frame wraps the card body. The card keeps the fixed size worked out above, and
            // the frame grows around it.
            container.Border(1).BorderColor(cutColor).Padding(6).Element(inner =>
                RenderFreeCardBody(
                    inner, ticket, preset, cardWpt, cardHptFinal, fontScale,
                    cardBg, cellBg, cellBorder, numberText, font, imageBytes));
            return;
        }

        RenderFreeCardBody(
            container, ticket, preset, cardWpt, cardHptFinal, fontScale,
            cardBg, cellBg, cellBorder, numberText, font, imageBytes);
    }

    private static void RenderFreeCardBody(
        IContainer container, BingoTicket ticket, DesignPreset preset,
        float cardWpt, float cardHpt, float fontScale,
        Color cardBg, Color cellBg, Color cellBorder, Color numberText,
        string font, byte[]? imageBytes)
    {
        // The card has a fixed size, and every element's position and size is worked out from
        // these two dimensions.
        container
            .Width(cardWpt).Height(cardHpt)
            .Border(0.75f).BorderColor(cellBorder).Background(cardBg)
            .Layers(layers =>
            {
                // The primary layer is an empty padded box, so the card has a base layer and each
                // element goes on its own layer above it.
                layers.PrimaryLayer().Padding(2);

                foreach (var el in preset.Elements)
                {
                    // X, Y and W are fractions of the card size. For example, X = 0.1 on a 250 pt
                    // card puts the element 25 pt from the left edge.
                    float x = (float)(el.X * cardWpt);
                    float y = (float)(el.Y * cardHpt);
                    // Scaled text is never smaller than 4 pt.
                    float efs = (float)Math.Max(4, el.FontSize * fontScale);
                    float w = (float)(el.W * cardWpt);
                    float maxW = cardWpt - x - 1f;
                    // Width is cut so the element ends 1 pt inside the right edge: with x = 25 and
                    // W = 0.95 on 250 pt, 237.5 becomes 224. The 4 pt minimum after it wins even
                    // if that runs past the edge.
                    if (w > maxW) w = maxW;
                    if (w < 4f)   w = 4f;
                    // The height left below the element is only used to limit image height.
                    float maxH = cardHpt - y - 1f;

                    layers.Layer().PaddingLeft(x).PaddingTop(y).Element(e =>
                    {
                        // Layout box of fixed width; its top-left corner is
                        // set by the padding above.
                        var box = e.Width(w);

                        if (el.Type == DesignElementType.Grid)
                        {
                            // Numbers shrink with a card narrower than 250pt, so they still fit their cells.
                            RenderFreeGrid(box, ticket, preset, cellBg, cellBorder, numberText, cardWpt / 250f);
                        }
                        else if (el.Type == DesignElementType.Image)
                        {
                            // The element's own image is read through the cache, and the preset's
                            // shared image is used when the element has none or it can't be read.
                            // With neither, nothing is drawn.
                            byte[]? elImg = LoadImageBytes(el.ImagePath) ?? imageBytes;
                            if (elImg != null)
                            {
                                // Image height is three times the scaled font size, but no more
                                // than the room left below the element (at least 8 pt).
                                float ih = Math.Min(efs * 3, Math.Max(8, maxH));
                                if (el.Mirror)
                                    box.FlipHorizontal().Height(ih).Image(elImg).FitArea();
                                else
                                    box.Height(ih).Image(elImg).FitArea();
                            }
                        }
                        else if (el.Type == DesignElementType.Line)
                        {
                            // A line is a filled bar one sixth of the scaled font size tall, and
                            // never thinner than 1 pt.
                            box.Height(Math.Max(1, efs / 6f))
                               .Background(ParseColor(el.Color, "#11203B"));
                        }
                        else if (el.Type == DesignElementType.Rectangle)
                        {
                            // A rectangle is a filled block twice the scaled font size tall,
                            // across the element's width.
                            box.Height(efs * 2)
                               .Background(ParseColor(el.Color, "#11203B"));
                        }
                        else
                        {
                            // Any element type not handled above is drawn as text, using
                            // ResolveElementText to pick its content.
                            string text = ResolveElementText(el, ticket, preset);
                            var textColor = ParseColor(el.Color, "#11203B");
                            // Only "center" and "right" are recognised, and any other value,
                            // including null, aligns left.
                            var aligned = el.Align switch
                            {
                                "center" => box.AlignCenter(),
                                "right"  => box.AlignRight(),
                                _        => box.AlignLeft()
                            };
                            aligned.Text(t =>
                            {
                                var sp = t.Span(text).FontSize(efs)
                                          .FontColor(textColor).FontFamily(font);
                                if (el.Bold) sp.Bold();
                            });
                        }
                    });
                }
            });
    }

    /// <summary>
    /// Draws the 3×9 number grid at the width of its element box. Blank cells are always white,
    /// unlike the fixed card, which uses EmptyCellBackground.
    /// </summary>
    private static void RenderFreeGrid(
        IContainer container, BingoTicket ticket, DesignPreset preset,
        Color cellBg, Color cellBorder, Color numberText, float numberScale)
    {
        container.Table(table =>
        {
            table.ColumnsDefinition(cd =>
            {
                for (int i = 0; i < 9; i++) cd.RelativeColumn();
            });
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 9; c++)
                {
                    int num = ticket.Grid[r][c];
                    if (num == 0)
                    {
                        table.Cell().Border(0.6f).BorderColor(cellBorder)
                             .Background(Colors.White).MinHeight(16);
                    }
                    else
                    {
                        table.Cell().Border(0.6f).BorderColor(cellBorder)
                             .Background(cellBg).MinHeight(16)
                             .AlignCenter().AlignMiddle()
                             .Text(num.ToString()).FontSize((float)Math.Max(8d, preset.NumberFontSize * 0.7) * numberScale)
                             .Bold().FontColor(numberText);
                    }
                }
        });
    }

    /// <summary>
    /// Title, Subtitle and Footer elements show their own text when set and the preset's text
    /// otherwise. Ticket fields always come from the ticket, and other types show the element's
    /// text as is.
    /// </summary>
    private static string ResolveElementText(DesignElement el, BingoTicket ticket, DesignPreset preset)
    {
        return el.Type switch
        {
            DesignElementType.Title        => string.IsNullOrEmpty(el.Text) ? preset.Title : el.Text,
            DesignElementType.Subtitle     => string.IsNullOrEmpty(el.Text) ? preset.Subtitle : el.Text,
            DesignElementType.TicketNumber => "Nr. " + ticket.TicketNumber,
            DesignElementType.LotCode      => ticket.LotCode ?? "",
            DesignElementType.SeriesName   => ticket.SeriesName ?? "",
            DesignElementType.Footer       => string.IsNullOrEmpty(el.Text) ? preset.FooterText : el.Text,
            _                              => el.Text
        };
    }
}
