/*
 * Holds one bingo ticket as a 3 by 9 grid where 0 marks an empty cell, and checks rows against a
 * set of drawn numbers, skipping empty cells so only real numbers count.
 */
using System.Text.Json.Serialization;

namespace BingoApp.Models;

/// <summary>
/// Ein einzelner Bingo-Spielschein mit 3 Reihen und 9 Spalten (0 = leeres Feld).
/// </summary>
public class BingoTicket
{
    public string TicketNumber { get; set; } = "";
    public int[][] Grid { get; set; } = CreateEmptyGrid();

    private static int[][] CreateEmptyGrid()
    {
        var g = new int[3][];
        for (int i = 0; i < 3; i++) g[i] = new int[9];
        return g;
    }

    /// <summary>
    /// Expects Grid to keep 3 rows of at least 9 cells; a smaller replacement grid throws
    /// IndexOutOfRangeException while iterating.
    /// </summary>
    public IEnumerable<int> NumbersInRow(int row)
    {
        for (int c = 0; c < 9; c++)
            if (Grid[row][c] != 0) yield return Grid[row][c];
    }

    public IEnumerable<int> AllNumbers()
    {
        for (int r = 0; r < 3; r++)
            foreach (var n in NumbersInRow(r)) yield return n;
    }

    /// <summary>
    /// A row with no numbers counts as complete; with drawn {4, 17} a row holding 4, 17 and zeros
    /// is complete, while one also holding 30 is not.
    /// </summary>
    public bool IsRowComplete(int row, HashSet<int> drawn)
    {
        foreach (var n in NumbersInRow(row))
            if (!drawn.Contains(n)) return false;
        return true;
    }

    public int CompletedRowCount(HashSet<int> drawn)
    {
        int count = 0;
        for (int r = 0; r < 3; r++)
            if (IsRowComplete(r, drawn)) count++;
        return count;
    }

    /// <summary>Optionaler Los-Code des Scheins.</summary>
    public string? LotCode { get; set; }

    /// <summary>Name der Bingo-Serie dieses Scheins (optional).</summary>
    public string? SeriesName { get; set; }

    [JsonIgnore]
    public bool HasLotCode => !string.IsNullOrWhiteSpace(LotCode);
}
