namespace BingoApp.Models;

/// <summary>Ein Gewinn im Verlauf.</summary>
public class GameRecord
{
    public DateTime WonUtc { get; set; }
    public int Round { get; set; }
    public int NumbersDrawn { get; set; }
    public List<int> DrawnNumbers { get; set; } = new();
    public string? WinningTicketNumber { get; set; }
    public string? WinningLotCode { get; set; }
    public string? LotSetName { get; set; }
    public bool WithLotCode { get; set; }
}
