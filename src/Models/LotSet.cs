using System.Text.Json.Serialization;

namespace BingoApp.Models;

/// <summary>Ein gespeicherter Satz von Losen.</summary>
public class LotSet
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public LotCodeMode CodeMode { get; set; }
    public string? DesignPresetName { get; set; }
    public List<BingoTicket> Tickets { get; set; } = new();

    [JsonIgnore]
    public int Count => Tickets.Count;
}
