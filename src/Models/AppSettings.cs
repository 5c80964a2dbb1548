using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace BingoApp.Models;

/// <summary>
/// Benutzereinstellungen der App.
/// </summary>
public class AppSettings
{
    /// <summary>
    /// Must match an AppTheme.Id. An unknown id falls back to the first theme through
    /// AppThemes.ById.
    /// </summary>
    public string ThemeId { get; set; } = "navy_gold";
    public AppLanguage Language { get; set; }
    /// <summary>
    /// Checked before any store source on activation. A key obtained from a store is also written
    /// here.
    /// </summary>
    public string? LicenseKey { get; set; }
    public LicenseMode Mode { get; set; }
    /// <summary>How the license was obtained: "keyfile" | "microsoft" | "steam".</summary>
    public string? LicenseSource { get; set; }
    public string? LastDesignPresetName { get; set; }
    /// <summary>True after the user has explicitly confirmed a language.</summary>
    public bool LanguageChosen { get; set; }
    /// <summary>True after the user has seen the license screen at least once.</summary>
    public bool LicenseSeen { get; set; }
    /// <summary>True when sound effects are enabled (default on).</summary>
    public bool SoundEnabled { get; set; } = true;
    /// <summary>Streamer mode (default off).</summary>
    public bool StreamerMode { get; set; }}
