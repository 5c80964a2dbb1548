namespace BingoApp;

/// <summary>Version dieses Programms, wie sie dem Update-Server gemeldet wird.</summary>
public static class VersionInfo
{
    public const string Current = "1.0.40";
    public const string Product = "bingo";
    public const string Channel = "stable";
}
