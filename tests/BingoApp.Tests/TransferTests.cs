/*
 * Exercises file export and import for lot sets and design presets. Each test writes a file to the
 * temp folder, reads it back and compares fields. It then checks that an edited lot-set file still
 * loads but fails its checksum, and that a file of the other kind, or one that is not JSON, is
 * refused.
 */
using BingoApp.Models;
using BingoApp.Services;
using Xunit;

namespace BingoApp.Tests;

public class TransferTests
{
    /// <summary>
    /// Builds a fresh path in the temp folder from a new GUID (format "N", 32 hex digits without
    /// hyphens), so tests never reuse one another's files.
    /// </summary>
    private static string TempFile(string ext) => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ext);

    [Fact]
    public void LotSetFile_RoundTrip_TamperedStillImportsUnverified_WrongFormatRefused()
    {
        var set = new TicketGenerator(9).GenerateSet("Sommerfest", 3, LotCodeMode.SerialCodesOnTicket);
        var path = TempFile(".vbingo");
        LotSetTransfer.Export(set, path);

        var ok = LotSetTransfer.Import(path);
        Assert.True(ok.Ok);
        Assert.True(ok.ChecksumValid);
        Assert.Equal(set.Id, ok.Set!.Id);
        Assert.Equal(set.Tickets[2].Grid, ok.Set.Tickets[2].Grid);

        // Swapping the quoted name keeps the text valid JSON while changing its content, so the
        // import should still succeed and only the checksum check should fail.
        File.WriteAllText(path, File.ReadAllText(path).Replace("\"Sommerfest\"", "\"Winterfest\""));
        var tampered = LotSetTransfer.Import(path);
        Assert.True(tampered.Ok);
        Assert.False(tampered.ChecksumValid);
        Assert.Equal("Winterfest", tampered.Set!.Name);

        var design = TempFile(".vbdesign");
        DesignTransfer.Export(new DesignPreset(), design);
        // A design file handed to the lot-set importer must come back with Ok false rather than a
        // set.
        Assert.False(LotSetTransfer.Import(design).Ok);
        File.WriteAllText(path, "not json");
        Assert.False(LotSetTransfer.Import(path).Ok);
    }

    [Fact]
    public void DesignFile_RoundTrip_WrongFileRefused()
    {
        // The element sets a non-default position, rotation and mirror flag, so the round trip
        // shows that these survive export and import.
        var preset = new DesignPreset
        {
            Name = "Vereinsfest", Title = "BINGO!", FreeLayout = true,
            Elements = { new DesignElement { Type = DesignElementType.LotCode, X = 0.2, Rotation = 90, Mirror = true } }
        };
        var path = TempFile(DesignTransfer.Extension);
        DesignTransfer.Export(preset, path);

        var r = DesignTransfer.Import(path);
        Assert.True(r.Ok);
        Assert.Equal("Vereinsfest", r.Preset!.Name);
        var el = Assert.Single(r.Preset.Elements);
        Assert.Equal((DesignElementType.LotCode, 0.2, 90d, true), (el.Type, el.X, el.Rotation, el.Mirror));

        var lots = TempFile(".vbingo");
        LotSetTransfer.Export(new LotSet { Name = "x" }, lots);
        // The reverse check: a lot-set file handed to the design importer is refused.
        Assert.False(DesignTransfer.Import(lots).Ok);
    }
}
