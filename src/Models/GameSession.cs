using System.Text.Json.Serialization;

namespace BingoApp.Models;

/// <summary>Laufendes Spiel, gesichert für die Wiederherstellung nach einem Absturz.</summary>
public class GameSession
{
    public List<int> DrawnOrder { get; set; } = new();
    public int CurrentNumber { get; set; }
    public int Round { get; set; } = 1;
    public LotCodeMode CodeMode { get; set; }
    public string? LotSetId { get; set; }
    public string? LotSetName { get; set; }
    public DateTime SavedUtc { get; set; }

    [JsonIgnore]
    public bool HasProgress => DrawnOrder.Count > 0;
}
