/*
 * Saves one designer preset to a file and loads it back. The file holds JSON with a marker string
 * next to the preset. Import checks the marker and reports the outcome in a result object, while
 * Export lets exceptions through.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using BingoApp.Models;

namespace BingoApp.Services;

/// <summary>Designer-Vorlage als .vbdesign exportieren/importieren (JSON).</summary>
public static class DesignTransfer
{
    private const string Magic = "VBDESIGN1";
    public const string Extension = ".vbdesign";
    private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// The camelCase options write the envelope as "magic" and "preset" keys. Import reads with the
    /// same options so the names match.
    /// </summary>
    private class Envelope
    {
        public string Magic { get; set; } = DesignTransfer.Magic;
        public DesignPreset? Preset { get; set; }
    }

    public static void Export(DesignPreset preset, string path)
    {
        var env = new Envelope { Preset = preset };
        // UTF8Encoding(false) writes the file without a byte-order mark. IO errors propagate to
        // the caller.
        File.WriteAllText(path, JsonSerializer.Serialize(env, JsonOpts), new UTF8Encoding(false));
    }

    public class ImportResult
    {
        public bool Ok { get; set; }
        public DesignPreset? Preset { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>
    /// Any exception, from a missing file to malformed JSON, becomes Ok=false with the exception
    /// message. A null envelope, a missing preset or a marker that differs gets a fixed format
    /// message.
    /// </summary>
    public static ImportResult Import(string path)
    {
        try
        {
            var env = JsonSerializer.Deserialize<Envelope>(File.ReadAllText(path), JsonOpts);
            if (env == null || env.Preset == null || env.Magic != Magic)
                return new ImportResult { Ok = false, Error = "Ungültiges Dateiformat." };
            return new ImportResult { Ok = true, Preset = env.Preset };
        }
        catch (Exception ex)
        {
            return new ImportResult { Ok = false, Error = ex.Message };
        }
    }
}
