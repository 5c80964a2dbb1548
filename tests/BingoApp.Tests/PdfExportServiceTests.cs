/*
 * Exports generated sets with PdfExportService to a temporary file, then reads the file back with
 * PdfPig to check the page count, the text and the word positions. The tests cover three layouts:
 * the fixed grid with an explicit count of tickets a page, the design's default grid, where rows
 * must stay clear of the footer, and free layouts built from positioned design elements.
 */
using BingoApp.Models;
using BingoApp.Services;
using UglyToad.PdfPig;
using Xunit;

namespace BingoApp.Tests;

public class PdfExportServiceTests
{
    /// <summary>
    /// Each call makes a new temporary folder, so tests never share or overwrite a PDF.
    /// </summary>
    private static string TempPdf() =>
        Path.Combine(Directory.CreateTempSubdirectory("bingo-pdf-").FullName, "lose.pdf");

    [Fact]
    public void Export_FixedLayout_PutsFourTicketsOnEachPageWithTheSetNameInTheFooter()
    {
        var set = new TicketGenerator(7).GenerateSet("Sommerfest", 10, LotCodeMode.WithoutLotCode);
        var path = TempPdf();

        // The 4 asks for four tickets a page, so ten tickets fill pages of 4, 4 and 2.
        PdfExportService.Export(set, new DesignPreset(), 4, path);

        using var pdf = PdfDocument.Open(path);
        Assert.Equal(3, pdf.NumberOfPages);
        // The title metadata is "BINGO – " followed by the set name.
        Assert.Equal("BINGO – Sommerfest", pdf.Information.Title);
        for (int p = 0; p < 3; p++)
        {
            var page = pdf.GetPage(p + 1);
            var tickets = set.Tickets.Skip(p * 4).Take(4).ToList();
            foreach (var t in tickets) Assert.Contains("Nr. " + t.TicketNumber, page.Text);
            // The one- and two-digit words are exactly the grid numbers of this page's tickets.
            var gridWords = page.GetWords().Select(w => w.Text).Where(w => w.Length <= 2 && w.All(char.IsDigit));
            // Compared as sets, so order and repeats don't matter; ticket numbers such as 0005 are
            // four characters long and are left out by the length filter.
            Assert.Equal(tickets.SelectMany(t => t.AllNumbers()).ToHashSet(), gridWords.Select(int.Parse).ToHashSet());
            Assert.Contains("Sommerfest", page.Text);
        }
    }

    [Fact]
    public void Export_RowsThatDoNotFitOnAPage_MoveWholeToTheNextPageAboveItsFooter()
    {
        // Default design: 2 × 4 tickets a page, but only three rows of cards fit on A4.
        var set = new TicketGenerator(5).GenerateSet("Kermis", 9, LotCodeMode.SerialCodesOnTicket, 1, "TR1104");
        var path = TempPdf();

        // With 0, the layout follows the design's own rows and columns.
        PdfExportService.Export(set, new DesignPreset(), 0, path);

        using var pdf = PdfDocument.Open(path);
        // Every word of every page, tagged with its page number, so each lot code can be paired
        // with the footer on its own page.
        var words = pdf.GetPages().SelectMany(p => p.GetWords().Select(w => (Page: p.Number, Word: w))).ToList();
        foreach (var t in set.Tickets)
        {
            // Each lot code appears exactly once in the document, and its page holds exactly one
            // "Kermis" word.
            var code = Assert.Single(words, w => w.Word.Text == t.LotCode);
            var footer = Assert.Single(words, w => w.Page == code.Page && w.Word.Text == "Kermis");
            // PDF y grows upward, so a code whose bottom lies above the footer's top sits wholly
            // above the footer.
            Assert.True(code.Word.BoundingBox.Bottom > footer.Word.BoundingBox.Top, t.LotCode + " lies under the footer");
        }
    }

    [Fact]
    public void Export_FreeLayout_ShowsTicketNumberAndLotCodeElements()
    {
        var set = new TicketGenerator(3).GenerateSet("Herbst", 2, LotCodeMode.SerialCodesOnTicket);
        // The ticket number sits near the top left, the grid starts a quarter of the way down, and
        // the lot code is right-aligned near the bottom.
        var preset = new DesignPreset
        {
            FreeLayout = true,
            Elements =
            {
                new DesignElement { Type = DesignElementType.TicketNumber, X = 0.05, Y = 0.05, Bold = true },
                new DesignElement { Type = DesignElementType.Grid, X = 0.05, Y = 0.25, W = 0.9 },
                new DesignElement { Type = DesignElementType.LotCode, X = 0.05, Y = 0.85, W = 0.9, Align = "right" },
            },
        };
        var path = TempPdf();

        PdfExportService.Export(set, preset, 0, path);

        using var pdf = PdfDocument.Open(path);
        var text = pdf.GetPage(1).Text;
        foreach (var t in set.Tickets)
        {
            Assert.Contains("Nr. " + t.TicketNumber, text);
            Assert.Contains(t.LotCode!, text);
        }
    }

    [Fact]
    public void Export_FreeLayoutInThreeColumns_KeepsEveryCardInsideThePage()
    {
        var set = new TicketGenerator(4).GenerateSet("Winter", 3, LotCodeMode.WithoutLotCode);
        var preset = new DesignPreset
        {
            FreeLayout = true, ColumnsPerPage = 3, RowsPerPage = 1,
            Elements = { new DesignElement { Type = DesignElementType.Grid, X = 0.05, Y = 0.25, W = 0.9 } },
        };
        var path = TempPdf();

        PdfExportService.Export(set, preset, 0, path);

        using var pdf = PdfDocument.Open(path);
        var page = pdf.GetPage(1);
        // With only a grid element, every all-digit word should be a grid number, so the count
        // must equal the tickets' total count of numbers.
        var gridWords = page.GetWords().Where(w => w.Text.All(char.IsDigit)).ToList();
        Assert.Equal(set.Tickets.Sum(t => t.AllNumbers().Count()), gridWords.Count);
        // Each number's right edge must stay at least 24 points inside the page's right edge.
        Assert.All(gridWords, w => Assert.True(w.BoundingBox.Right <= page.Width - 24, w.Text + " lies outside the page"));
    }
}
