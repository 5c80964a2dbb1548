namespace BingoApp.Models;

public enum LicenseMode
{
    Free,
    Pro
}
