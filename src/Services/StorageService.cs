/*
 * Stores the app's data as indented camelCase JSON files in a folder under the user's
 * application-data directory: settings, one file per lot set, design presets, the active game
 * session and a history list. The constructor builds every path and creates the folders, so any
 * instance can read and write straight away. Most loads swallow errors and fall back to defaults,
 * an empty list or null. Lot-set and preset saves and deletes let IO errors reach the caller.
 * Lookups by lot code or Id reload and parse every lot file on each call.
 */
using System.IO;
using System.Text.Json;
using BingoApp.Models;

namespace BingoApp.Services;

/// <summary>
/// Localisation des donnees utilisateur dans %APPDATA%\CyroMex.
/// </summary>
public class StorageService
{
    /// <summary>
    /// All other paths are built from this root folder; settings, session and history files sit
    /// directly inside it.
    /// </summary>
    private readonly string _root;
    private readonly string _settingsPath;
    private readonly string _lotsDir;
    private readonly string _presetsDir;
    private readonly string _backupDir;
    private readonly string _sessionPath;
    private readonly string _historyPath;

    public string RootDir => _root;

    public StorageService()
    {
        _root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "CyroMex");
        _settingsPath = Path.Combine(_root, "settings.json");
        _lotsDir = Path.Combine(_root, "lots");
        _presetsDir = Path.Combine(_root, "presets");
        _backupDir = Path.Combine(_root, "lots_backup");
        _sessionPath = Path.Combine(_root, "active_session.json");
        _historyPath = Path.Combine(_root, "history.json");

        // CreateDirectory does nothing when a folder already exists, so building a second instance
        // is harmless.
        Directory.CreateDirectory(_root);
        Directory.CreateDirectory(_lotsDir);
        Directory.CreateDirectory(_presetsDir);
        Directory.CreateDirectory(_backupDir);
    }

    public AppSettings LoadSettings()
    {
        try
        {
            // A missing, unreadable or malformed file, or a file holding JSON null, all give a
            // fresh AppSettings.
            if (File.Exists(_settingsPath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_settingsPath), JsonOpts) ?? new AppSettings();
        }
        catch { }
        return new AppSettings();
    }

    public void SaveSettings(AppSettings settings)
    {
        var json = JsonSerializer.Serialize(settings, JsonOpts);
        // Not wrapped in try, so write errors reach the caller, unlike SaveSession and
        // SaveHistory.
        File.WriteAllText(_settingsPath, json);
    }

    public void SaveLotSet(LotSet set)
    {
        // The file name comes from the sanitized Id, so Ids that differ only in invalid filename
        // characters map to the same file.
        var path = Path.Combine(_lotsDir, Sanitize(set.Id) + ".json");

        // Backup de l'ancienne version avant ecrasement (keep last 5)
        if (File.Exists(path))
        {
            try
            {
                // The timestamp has one-second resolution; two saves in the same second overwrite
                // the same backup, since Copy is called with overwrite set.
                var ts = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                var backupPath = Path.Combine(_backupDir, Sanitize(set.Id) + "_" + ts + ".json");
                File.Copy(path, backupPath, true);

                var prefix = Sanitize(set.Id) + "_";
                // The fixed-width yyyyMMdd_HHmmss stamps make a descending name sort newest first.
                var backups = Directory.GetFiles(_backupDir, prefix + "*.json")
                    .OrderByDescending(f => f).ToList();
                // Keeps the five newest backups; a file that cannot be deleted is left and
                // skipped.
                foreach (var old in backups.Skip(5))
                {
                    try { File.Delete(old); } catch { }
                }
            }
            catch { }
        }

        // The new content is written even when the backup step failed.
        File.WriteAllText(path, JsonSerializer.Serialize(set, JsonOpts));
    }

    public List<LotSet> LoadAllLotSets()
    {
        var list = new List<LotSet>();
        // Files that cannot be read or parsed are skipped without notice.
        foreach (var file in Directory.GetFiles(_lotsDir, "*.json"))
        {
            try
            {
                var json = File.ReadAllText(file);
                var set = JsonSerializer.Deserialize<LotSet>(json, JsonOpts);
                if (set != null) list.Add(set);
            }
            catch { }
        }
        // Newest CreatedUtc first, so later lookups see recent sets before older ones.
        return list.OrderByDescending(s => s.CreatedUtc).ToList();
    }

    public void DeleteLotSet(string id)
    {
        var path = Path.Combine(_lotsDir, Sanitize(id) + ".json");
        if (File.Exists(path)) File.Delete(path);
    }

    public (LotSet set, BingoTicket ticket)? FindByLotCode(string lotCode)
    {
        foreach (var set in LoadAllLotSets())
        {
            // The comparison ignores case; if two sets hold the same code, the newer set wins.
            var tk = set.Tickets.FirstOrDefault(x => string.Equals(
                x.LotCode, lotCode, StringComparison.OrdinalIgnoreCase));
            if (tk != null) return (set, tk);
        }
        return null;
    }

    public LotSet? LoadLotSetById(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        // Compares against the Id stored inside each file, exactly and case-sensitively, not
        // against the file name.
        return LoadAllLotSets().FirstOrDefault(s => s.Id == id);
    }

    public void SaveSession(GameSession session)
    {
        try
        {
            var json = JsonSerializer.Serialize(session, JsonOpts);
            File.WriteAllText(_sessionPath, json);
        }
        catch { }
    }

    public GameSession? LoadSession()
    {
        try
        {
            if (File.Exists(_sessionPath))
            {
                var json = File.ReadAllText(_sessionPath);
                // Can return null if the file holds JSON null.
                return JsonSerializer.Deserialize<GameSession>(json, JsonOpts);
            }
        }
        catch { }
        return null;
    }

    public void ClearSession()
    {
        try { if (File.Exists(_sessionPath)) File.Delete(_sessionPath); } catch { }
    }

    public bool HasRecoverableSession()
    {
        var s = LoadSession();
        return s != null && s.HasProgress;
    }

    /// <summary>
    /// A missing or invalid file gives an empty list. A file that exists but can't be read (locked,
    /// no access) does too, unless throwOnReadError asks for that error.
    /// </summary>
    public List<GameRecord> LoadHistory(bool throwOnReadError = false)
    {
        try
        {
            if (File.Exists(_historyPath))
            {
                var json = File.ReadAllText(_historyPath);
                return JsonSerializer.Deserialize<List<GameRecord>>(json, JsonOpts) ?? new();
            }
        }
        catch (Exception e) when (!throwOnReadError || e is JsonException) { }
        return new List<GameRecord>();
    }

    public void AddHistoryRecord(GameRecord record)
    {
        // If the history file exists but can't be read just now, it is kept as it is and this
        // record is not saved, rather than replacing the whole history with this one record.
        List<GameRecord> list;
        try { list = LoadHistory(throwOnReadError: true); }
        catch { return; }
        list.Insert(0, record);
        // The new record sits at index 0, so trimming drops the oldest: 1000 stored plus one new
        // gives 1001, and the last is cut.
        if (list.Count > 1000) list = list.Take(1000).ToList();
        SaveHistory(list);
    }

    public void SaveHistory(List<GameRecord> list)
    {
        try
        {
            var json = JsonSerializer.Serialize(list, JsonOpts);
            // Write failures are swallowed; the caller cannot tell whether the history was saved.
            File.WriteAllText(_historyPath, json);
        }
        catch { }
    }

    public void ClearHistory()
    {
        try { if (File.Exists(_historyPath)) File.Delete(_historyPath); } catch { }
    }

    // ===================== DESIGN PRESETS =====================

    public void SavePreset(DesignPreset preset)
    {
        // Presets are keyed by sanitized Name, so saving under an existing name replaces that
        // file.
        var path = Path.Combine(_presetsDir, Sanitize(preset.Name) + ".json");
        File.WriteAllText(path, JsonSerializer.Serialize(preset, JsonOpts));
    }

    public List<DesignPreset> LoadAllPresets()
    {
        var list = new List<DesignPreset>();
        foreach (var file in Directory.GetFiles(_presetsDir, "*.json"))
        {
            try
            {
                var json = File.ReadAllText(file);
                var preset = JsonSerializer.Deserialize<DesignPreset>(json, JsonOpts);
                if (preset != null) list.Add(preset);
            }
            catch { }
        }
        // A default DesignPreset is put first when no loaded preset is named Standard.
        if (!list.Any(p => p.Name == "Standard"))
            list.Insert(0, new DesignPreset());
        // A built-in is added only when no saved preset has its name, so a saved file with that
        // name takes its place.
        foreach (var builtIn in BuiltInDesigns.All)
            if (!list.Any(p => p.Name == builtIn.Name))
                list.Add(builtIn);
        // Standard sorts first, then built-ins, then user presets, each group sorted by name.
        return list.OrderBy(p => p.Name == "Standard" ? 0 : (BuiltInDesigns.IsBuiltIn(p.Name) ? 1 : 2))
                   .ThenBy(p => p.Name).ToList();
    }

    public DesignPreset? LoadPreset(string name)
    {
        // Searches the merged list, so built-ins and the default preset are found as well.
        return LoadAllPresets().FirstOrDefault(p => p.Name == name);
    }

    public void DeletePreset(string name)
    {
        var path = Path.Combine(_presetsDir, Sanitize(name) + ".json");
        if (File.Exists(path)) File.Delete(path);
    }

    private static string Sanitize(string name)
    {
        // Each invalid filename character becomes '_', so "a/b" gives "a_b"; an empty or
        // whitespace result becomes "unnamed".
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return string.IsNullOrWhiteSpace(name) ? "unnamed" : name;
    }

    /// <summary>
    /// Shared by every read and write, so all files use the same camelCase property names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
}
