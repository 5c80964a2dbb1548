using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using BingoApp.Models;

namespace BingoApp.Services;

/// <summary>
/// Export/Import eines kompletten Lotterie-Pakets als eigene Datei
/// (Dateiendung <c>.vbingo</c>). Die Datei ist im Kern ein JSON-Envelope mit einer
/// Kennung (<c>VBINGO1</c>) und einer SHA-256-Prüfsumme über den gesamten Set-Inhalt.
/// Import validiert die Prüfsumme; bei Mismatch wird das Set trotzdem importiert und als
/// "nicht verifiziert" erkennbar gemacht, damit der Host weiß, ob die Datei manipuliert
/// oder korrupt ist.
/// </summary>
public static class LotSetTransfer
{
    /// <summary>
    /// Import rejects any file whose magic field differs from this value, so changing it makes
    /// every earlier export unreadable.
    /// </summary>
    private const string Magic = "VBINGO1";

    /// <summary>
    /// Export and Import share these options, so property names in the file are camelCase; changing
    /// the naming policy stops older files from matching on import.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Berechnet die deterministische SHA-256-Prüfsumme eines Lotterie-Sets.
    /// </summary>
    public static string ComputeChecksum(LotSet set)
    {
        var sb = new StringBuilder();
        // The hash covers Id, Name, CodeMode as an integer, and for each ticket its number, lot
        // code and every grid cell in row order. Changing any of these fields, the ticket order or
        // the separator characters changes the hash, and earlier exports then fail verification.
        sb.Append(set.Id).Append('|').Append(set.Name).Append('|').Append((int)set.CodeMode).Append('|');
        foreach (var ticket in set.Tickets)
        {
            sb.Append(ticket.TicketNumber).Append(':');
            // A null lot code hashes the same as an empty one.
            sb.Append(ticket.LotCode ?? "").Append(':');
            foreach (var row in ticket.Grid)
                foreach (var cell in row)
                    sb.Append(cell).Append(',');
            sb.Append(';');
        }
        using var sha = SHA256.Create();
        // Lowercase hex, always 64 characters.
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()))).ToLowerInvariant();
    }

    /// <summary>
    /// Exportiert ein Lotterie-Set in die angegebene Datei (empfohlene Endung: <c>.vbingo</c>).
    /// </summary>
    public static void Export(LotSet set, string path)
    {
        var envelope = new Envelope
        {
            SetId = set.Id,
            Checksum = ComputeChecksum(set),
            Set = set
        };
        // Use UTF8Encoding (no BOM) to avoid the 3-byte prefix that confuses JSON parsing
        var json = JsonSerializer.Serialize(envelope, JsonOpts);
        File.WriteAllText(path, json, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
    }

    /// <summary>
    /// Ergebnis eines Imports: der deserialisierte Lot-Set, ob die Prüfsumme stimmt, und
    /// eine ggf. vorhandene Fehlermeldung.
    /// </summary>
    public class ImportResult
    {
        public bool Ok { get; set; }
        public LotSet? Set { get; set; }
        /// <summary>True, wenn die Prüfsumme intakt ist.</summary>
        public bool ChecksumValid { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>
    /// Liest eine zuvor exportierte Datei ein. Bei Prüfsummen-Mismatch wird das Set trotzdem
    /// importiert (mit <see cref="ImportResult.ChecksumValid"/> = false), damit der Host eine Warnung sieht.
    /// </summary>
    public static ImportResult Import(string path)
    {
        try
        {
            var json = File.ReadAllText(path);
            var envelope = JsonSerializer.Deserialize<Envelope>(json, JsonOpts);
            if (envelope == null || envelope.Set == null || envelope.Magic != Magic)
                return new ImportResult { Ok = false, Error = "Ungültiges Dateiformat." };

            var computed = ComputeChecksum(envelope.Set);
            // A mismatch does not fail the import: Ok stays true and only ChecksumValid is false,
            // so callers must check both.
            var valid = string.Equals(computed, envelope.Checksum, StringComparison.OrdinalIgnoreCase);

            return new ImportResult
            {
                Ok = true,
                Set = envelope.Set,
                ChecksumValid = valid
            };
        }
        catch (Exception ex)
        {
            // Read, JSON and checksum failures are all returned here as Ok = false with the
            // exception message, never thrown.
            return new ImportResult { Ok = false, Error = ex.Message };
        }
    }

    private class Envelope
    {
        public string Magic { get; set; } = LotSetTransfer.Magic;
        public string SetId { get; set; } = "";
        public string Checksum { get; set; } = "";
        public LotSet? Set { get; set; }
    }
}
