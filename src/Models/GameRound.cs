namespace BingoApp.Models;

/// <summary>Spielrunde: eine Reihe, zwei Reihen, volles Los.</summary>
public enum GameRound
{
    OneRow = 1,
    TwoRows = 2,
    FullHouse = 3
}

public static class GameRoundExtensions
{
    /// <summary>Anzahl voller Reihen, die ein Los in dieser Runde braucht.</summary>
    public static int RequiredRows(this GameRound round) => (int)round;
}
