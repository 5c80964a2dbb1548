namespace BingoApp.Models;

/// <summary>Sprachen der Oberfläche; Deutsch ist der Standard.</summary>
public enum AppLanguage
{
    German,
    English,
    Turkish,
    Russian,
    Spanish,
    Italian,
    French
}
