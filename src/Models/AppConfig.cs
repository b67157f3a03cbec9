/*
 * Holds the app settings and stores them as indented camel-case JSON in the local application data
 * folder. Load reads that file, repairs blank or out-of-range values and maps older separate day
 * and archive folder settings onto RootDir. A missing or unreadable file yields fresh defaults.
 * Save drops the legacy fields before writing. Static helpers generate numeric PINs and reduce a
 * client-supplied upload name to a single folder name.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace MelvoBex.Models;

public sealed class AppConfig
{
    public string Alias { get; set; } = Environment.MachineName;
    public int Port { get; set; } = 18765;
    public string Pin { get; set; } = NewPin();

    /// <summary>Oberste Ruecksicherung; darunter nur Projektordner (ein Ordner pro Aufnahmetag).</summary>
    public string RootDir { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "TalteTro-Ablage");

    public bool AutoStart { get; set; }

    /// <summary>
    /// Derived from RootDir and excluded from JSON: the day target is RootDir itself, and the
    /// archive target is its "Archiv" subfolder.
    /// </summary>
    [JsonIgnore]
    public string DayTargetDir => RootDir;

    [JsonIgnore]
    public string ArchiveTargetDir => Path.Combine(RootDir, "Archiv");

    /// <summary>Alt: Rueckfall fuer config.json vor v1.2.1.</summary>
    [JsonPropertyName("dayTargetDir")]
    public string? LegacyDayTargetDir { get; set; }

    /// <summary>
    /// Read only from older files under these explicit names. Save nulls both, so WhenWritingNull
    /// leaves them out of new files.
    /// </summary>
    [JsonPropertyName("archiveTargetDir")]
    public string? LegacyArchiveTargetDir { get; set; }

    public static string ConfigPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "MelvoBex", "config.json");

    public static AppConfig Load()
    {
        try
        {
            if (File.Exists(ConfigPath))
            {
                var cfg = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(ConfigPath), JsonOpts);
                if (cfg is not null)
                {
                    if (string.IsNullOrWhiteSpace(cfg.Alias)) cfg.Alias = Environment.MachineName;
                    // A port outside 1 to 65535, such as 0 or 70000, resets to 18765.
                    if (cfg.Port is < 1 or > 65535) cfg.Port = 18765;
                    if (string.IsNullOrWhiteSpace(cfg.Pin)) cfg.Pin = NewPin();

                    // Alt v1.2.0: eigene Unterordner TalteTro_Tag / TalteTro_Archiv -> RootDir.
                    cfg.MigrateLegacyPaths();
                    // Checked after migration because migration leaves a blank RootDir blank when
                    // neither legacy value applies.
                    if (string.IsNullOrWhiteSpace(cfg.RootDir))
                        cfg.RootDir = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "TalteTro-Ablage");

                    return cfg;
                }
            }
        }
        catch { }
        // Reached when the file is absent, deserializes to null, or any read or parse exception
        // has been swallowed.
        return new AppConfig();
    }

    private void MigrateLegacyPaths()
    {
        const string defaultRoot = "TalteTro-Ablage";
        // A RootDir that is set and differs, ignoring case, from the default path is kept as
        // chosen. Only a blank or default root gets migrated.
        if (!string.IsNullOrWhiteSpace(RootDir) &&
            !RootDir.Equals(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), defaultRoot),
                StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // An existing legacy day folder takes precedence, and its trimmed path becomes the root.
        if (!string.IsNullOrWhiteSpace(LegacyDayTargetDir) && Directory.Exists(LegacyDayTargetDir))
        {
            RootDir = LegacyDayTargetDir.Trim();
            return;
        }

        if (!string.IsNullOrWhiteSpace(LegacyArchiveTargetDir))
        {
            // A legacy archive path such as D:\Data\Archiv gives RootDir D:\Data, which matches
            // the ArchiveTargetDir layout. With a trailing separator, GetFileName returns an empty
            // string and nothing changes.
            var full = LegacyArchiveTargetDir.Trim();
            var parent = Path.GetDirectoryName(full);
            if (!string.IsNullOrWhiteSpace(parent) &&
                Path.GetFileName(full).Equals("Archiv", StringComparison.OrdinalIgnoreCase))
            {
                RootDir = parent;
            }
        }
    }

    public void Save()
    {
        var dir = Path.GetDirectoryName(ConfigPath);
        // The parent folder is created first because File.WriteAllText fails when the directory
        // does not exist.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        LegacyDayTargetDir = null;
        LegacyArchiveTargetDir = null;
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(this, JsonOpts));
    }

    public static string NewPin(int length = 6)
    {
        // Each digit is drawn separately from 0 to 9, so leading zeros survive, as in "048213". A
        // length of 0 gives an empty string.
        return string.Concat(Enumerable.Range(0, length).Select(_ => RandomNumberGenerator.GetInt32(0, 10).ToString()));
    }

    /// <summary>Aus dem Client gesendeter Uploadname wird sicher als Ordnername benutzt.</summary>
    public static string SafeFolderName(string name)
    {
        // Both separators are unified so that only the last segment is kept. For example,
        // "a\b/c:d." becomes "c:d.", then "c-d.", and finally "c-d".
        name = (name ?? "").Trim().Replace('\\', '/');
        // nur Basisnamen, keine Unterordner
        var baseName = name.Contains('/') ? name[(name.LastIndexOf('/') + 1)..] : name;
        var replaced = Regex.Replace(baseName, "[<>:\"|?*]", "-").Trim(' ', '.');
        if (replaced.Length > 120) replaced = replaced[..120];
        // An empty result, for example from null or "..", falls back to a name like
        // upload_yyyyMMdd_HHmmss built from the local time.
        return string.IsNullOrWhiteSpace(replaced) ? $"upload_{DateTime.Now:yyyyMMdd_HHmmss}" : replaced;
    }

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}
