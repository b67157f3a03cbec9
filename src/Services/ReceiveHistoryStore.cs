/*
 * Keeps a newest-first JSON history of received transfers in the local application data folder,
 * and writes plain-text log exports next to it. Add loads the whole file, prepends one record,
 * caps the list and rewrites the file.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelvoBex.Services;

public sealed class ReceiveRecord
{
    public DateTime At { get; set; } = DateTime.Now;
    public string Kind { get; set; } = "";
    public string Folder { get; set; } = "";
    public int Files { get; set; }
    public string Path { get; set; } = "";
    /// <summary>Wie viele bestehende PC-Dateien wurden überschrieben (neuer schlägt vor).</summary>
    public int Conflicts { get; set; }

    /// <summary>
    /// Computed for display only and excluded from the JSON, e.g. "15.03. 14:05 · Kind · Folder (12
    /// Dateien)".
    /// </summary>
    [JsonIgnore]
    public string Label =>
        $"{At:dd.MM. HH:mm} · {Kind} · {Folder} ({Files} Dateien)" +
        (Conflicts > 0 ? $" · ⚠ {Conflicts} neuer am PC überschrieben" : "");
}

public static class ReceiveHistoryStore
{
    private const int MaxItems = 80;

    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MelvoBex", "receive-history.json");

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    public static List<ReceiveRecord> Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new List<ReceiveRecord>();
            return JsonSerializer.Deserialize<List<ReceiveRecord>>(File.ReadAllText(FilePath), JsonOpts)
                   ?? new List<ReceiveRecord>();
        }
        catch
        {
            return new List<ReceiveRecord>();
        }
    }

    /// <summary>
    /// A missing or corrupt file starts a fresh list, and write errors are swallowed, so a failed
    /// save loses the record silently. Beyond 80 entries the oldest are dropped.
    /// </summary>
    public static void Add(ReceiveRecord record)
    {
        var list = Load();
        list.Insert(0, record);
        if (list.Count > MaxItems) list = list.Take(MaxItems).ToList();
        try
        {
            var dir = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(list, JsonOpts));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Unlike Add, this lets IO exceptions reach the caller. The second-resolution timestamp gives
    /// each export its own file name.
    /// </summary>
    public static string ExportLog(IEnumerable<string> logLines)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MelvoBex", "exports");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, $"protokoll_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
        File.WriteAllLines(path, logLines);
        return path;
    }
}
