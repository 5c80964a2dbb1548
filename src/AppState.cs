using BingoApp.Localization;
using BingoApp.Models;
using BingoApp.Services;

namespace BingoApp;

/// <summary>
/// Gemeinsamer Zustand der App: Einstellungen, Speicher, Lizenzmodus und Texte.
/// </summary>
public class AppState
{
    public static AppState Current { get; } = new();

    private static readonly Dictionary<AppLanguage, Dictionary<string, string>> Texts = LocalizationData.Build();

    private readonly LicenseService _license = new();

    public StorageService Storage { get; }
    public AppSettings Settings { get; }

    private AppState()
    {
        Storage = new StorageService();
        Settings = Storage.LoadSettings();
    }

    public void SaveSettings() => Storage.SaveSettings(Settings);

    public bool IsPro => _license.IsPro(Settings.Mode);

    /// <summary>Text in der gewählten Sprache; sonst Deutsch, sonst der Schlüssel selbst.</summary>
    public string T(string key, params object[] args)
    {
        if (!(Texts.TryGetValue(Settings.Language, out var table) && table.TryGetValue(key, out var text))
            && !Texts[AppLanguage.German].TryGetValue(key, out text))
            text = key;
        return args.Length > 0 ? string.Format(text, args) : text;
    }

    public void SetLanguage(AppLanguage lang)
    {
        Settings.Language = lang;
        Settings.LanguageChosen = true;
        SaveSettings();
    }

    public void SetTheme(string id)
    {
        Settings.ThemeId = id;
        SaveSettings();
        ThemeService.Apply(AppThemes.ById(id));
    }

    /// <summary>Prüft den Schlüssel; gültig: gespeichert und Pro, sonst Free.</summary>
    public async Task<LicenseResult> ApplyLicenseAsync(string key, bool allowOnline)
    {
        var result = await _license.ValidateAsync(key, allowOnline);
        if (result.Valid)
        {
            Settings.LicenseKey = key.Trim();
            Settings.LicenseSource = "keyfile";
            Settings.Mode = LicenseMode.Pro;
        }
        else
        {
            Settings.Mode = LicenseMode.Free;
        }
        SaveSettings();
        return result;
    }

    public string LicenseMessage(LicenseResult result)
    {
        if (result.Valid) return T("License.Activated");
        var key = "License.Reason." + result.Reason;
        return Texts[AppLanguage.German].ContainsKey(key) ? T(key) : T("License.Invalid");
    }
}
