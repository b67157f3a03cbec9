/*
 * Builds an in-memory list of object folders from two directory trees: a day tree
 * (dayRoot/<yymmdd_…>/<object>) and an archive tree (archiveRoot/<project>/<Anschluss>/<leaf>).
 * Rescan drains both lazy scanners, which read optional JSON metadata per folder. It merges their
 * results and replaces Entries in one assignment. Every query method filters that snapshot, so
 * they return nothing until Rescan has run. The static helpers convert between six-digit yymmdd
 * strings and DateTime values.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using MelvoBex.Models;

namespace MelvoBex.Services;

public sealed class LocalCatalog
{
    /// <summary>
    /// Matches archive leaves such as "240315_Hauptstr 5": group 1 is the six-digit date, group 2
    /// the rest, which must be non-empty.
    /// </summary>
    private static readonly Regex YymmddLeaf = new(@"^(\d{6})_(.+)$", RegexOptions.Compiled);
    private static readonly Regex DayFolder = new(@"^(\d{6})_", RegexOptions.Compiled);

    /// <summary>
    /// Extensions counted into PhotoCount, case-insensitively. The list includes .heic, which
    /// ThumbnailHelper's own list lacks, so an object can have a photo count but no preview.
    /// </summary>
    private static readonly HashSet<string> ImageExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".webp", ".heic", ".gif"
    };

    public IReadOnlyList<ObjectEntry> Entries { get; private set; } = Array.Empty<ObjectEntry>();
    public DateTime? ScannedAt { get; private set; }

    /// <summary>
    /// Day entries are keyed by date plus object folder name, compared case-insensitively. Example:
    /// day object 240315_X/Hauptstr 5 gives "day:240315:Hauptstr 5". Archive leaf "240315_Hauptstr
    /// 5" strips to the same key and is skipped.
    /// </summary>
    public int Rescan(string dayRoot, string archiveRoot)
    {
        // Arbeit am TalteTro-Tag schlägt alte Archiv-Kopien gleicher Mappe/Name.
        var byKey = new Dictionary<string, ObjectEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in ScanDayRoot(dayRoot))
        {
            var key = "day:" + e.Yymmdd + ":" + Path.GetFileName(e.Path);
            byKey[key] = e;
        }

        foreach (var e in ScanArchiveRoot(archiveRoot))
        {
            var titleKey = StripDatePrefix(e.LeafName);
            var coupled = "day:" + e.Yymmdd + ":" + titleKey;
            // Undated archive entries have an empty Yymmdd, so their "day::…" key never matches;
            // every day entry carries a six-digit date.
            if (byKey.ContainsKey(coupled)) continue;

            var key = $"arch:{e.Project}:{e.Anschluss}:{e.LeafName}";
            // Two archive folders collide here when metadata gives them the same project. The one
            // with more photos stays, and on a tie the later one wins.
            if (byKey.TryGetValue(key, out var existing) && e.PhotoCount < existing.PhotoCount)
                continue;
            byKey[key] = e;
        }

        // Sorting uses the yymmdd string, so undated archive entries (empty string) come first.
        Entries = byKey.Values
            .OrderBy(x => x.Yymmdd)
            .ThenBy(x => x.Title, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(x => x.Project, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        ScannedAt = DateTime.Now;
        return Entries.Count;
    }

    public HashSet<string> DaysWithObjects() =>
        Entries.Where(e => !string.IsNullOrEmpty(e.Yymmdd))
            .Select(e => e.Yymmdd)
            .ToHashSet(StringComparer.Ordinal);

    public IReadOnlyList<ObjectEntry> ObjectsForDay(string yymmdd) =>
        Entries.Where(e => e.Yymmdd == yymmdd).ToList();

    /// <summary>
    /// Only archive entries contribute project names, deduplicated case-insensitively.
    /// </summary>
    public IReadOnlyList<string> Projects() =>
        Entries.Where(e => e.Source == "archive" && !string.IsNullOrWhiteSpace(e.Project))
            .Select(e => e.Project)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    public IReadOnlyList<string> Anschlussgebiete(string? project = null)
    {
        var q = Entries.Where(e => e.Source == "archive" && !string.IsNullOrWhiteSpace(e.Anschluss));
        if (!string.IsNullOrWhiteSpace(project))
            q = q.Where(e => e.Project.Equals(project, StringComparison.OrdinalIgnoreCase));
        return q.Select(e => e.Anschluss)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// With neither a usable query nor a project/Anschluss scope, this returns an empty list. With
    /// scope alone, only archive entries qualify; day entries need a text query.
    /// </summary>
    public IReadOnlyList<ObjectEntry> Search(string? query, string? project, string? anschluss, int limit = 200)
    {
        var q = NormalizeQuery(query);
        var hasScope = !string.IsNullOrWhiteSpace(project) || !string.IsNullOrWhiteSpace(anschluss);
        if (string.IsNullOrEmpty(q) && !hasScope)
            return Array.Empty<ObjectEntry>();

        var list = new List<ObjectEntry>();
        foreach (var e in Entries)
        {
            if (e.Source != "archive" && string.IsNullOrEmpty(q)) continue;

            if (!string.IsNullOrWhiteSpace(project) &&
                !e.Project.Equals(project, StringComparison.OrdinalIgnoreCase)) continue;
            if (!string.IsNullOrWhiteSpace(anschluss) &&
                !e.Anschluss.Equals(anschluss, StringComparison.OrdinalIgnoreCase)) continue;

            if (!string.IsNullOrEmpty(q) && !QueryMatches(q, e.Title, e.LeafName, e.Anschluss,
                    e.Project, Path.GetFileName(e.Path)))
                continue;

            list.Add(e);
            // The limit cuts in Entries order, i.e. earliest dates first, before the title sort.
            // With 500 matches and limit 200, the 200 earliest by date are kept and then re-sorted
            // by title.
            if (list.Count >= limit) break;
        }

        return list.OrderBy(x => x.Title, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(x => x.Project, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// "240315" becomes "15.03.2024". Invalid input such as "241301" is returned unchanged.
    /// </summary>
    public static string FormatYymmddDe(string yymmdd)
    {
        if (YymmddToDate(yymmdd) is DateTime d)
            return d.ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("de-DE"));
        return yymmdd;
    }

    public static string DateToYymmdd(DateTime d) => d.ToString("yyMMdd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Years below 80 map to 20yy and the rest to 19yy: "790101" is 2079, "800101" is 1980. An
    /// impossible date such as "240230" makes the DateTime constructor throw, which yields null.
    /// </summary>
    public static DateTime? YymmddToDate(string? yymmdd)
    {
        if (string.IsNullOrEmpty(yymmdd) || !Regex.IsMatch(yymmdd, @"^\d{6}$")) return null;
        try
        {
            var yy = int.Parse(yymmdd.AsSpan(0, 2), CultureInfo.InvariantCulture);
            var mm = int.Parse(yymmdd.AsSpan(2, 2), CultureInfo.InvariantCulture);
            var dd = int.Parse(yymmdd.AsSpan(4, 2), CultureInfo.InvariantCulture);
            var year = yy < 80 ? 2000 + yy : 1900 + yy;
            return new DateTime(year, mm, dd);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// " 240315_ Hauptstr 5 " gives "Hauptstr 5". A name without the date prefix comes back as
    /// given, untrimmed.
    /// </summary>
    public static string StripDatePrefix(string leafName)
    {
        var m = YymmddLeaf.Match(leafName.Trim());
        if (!m.Success) return leafName;
        return m.Groups[2].Value.Trim();
    }

    private static IEnumerable<ObjectEntry> ScanDayRoot(string dayRoot)
    {
        if (!Directory.Exists(dayRoot)) yield break;

        foreach (var dayDir in Directory.EnumerateDirectories(dayRoot))
        {
            var name = Path.GetFileName(dayDir);
            var m = DayFolder.Match(name);
            if (!m.Success) continue;
            var yymmdd = m.Groups[1].Value;

            foreach (var objDir in Directory.EnumerateDirectories(dayDir))
            {
                var meta = ReadMeta(objDir);
                var title = meta.Title ?? ReadTitle(objDir, Path.GetFileName(objDir));
                // LeafName here is the day folder name, while Rescan keys day entries by the
                // object folder name from Path. Without a metadata project, the project comes from
                // the day folder's suffix.
                yield return new ObjectEntry
                {
                    Yymmdd = yymmdd,
                    Title = title,
                    Project = meta.Project ?? GuessProjectFromDayFolder(name),
                    Anschluss = meta.Anschluss ?? "",
                    LeafName = name,
                    Path = objDir,
                    PhotoCount = CountImages(objDir),
                    Source = "day",
                    PreviewPaths = ThumbnailHelper.FindPhotos(objDir, ObjectEntry.MaxPreviewPaths),
                    PreviewPath = ThumbnailHelper.FindFirstPhoto(objDir)
                };
            }
        }
    }

    /// <summary>
    /// Walks exactly three folder levels (project, Anschluss, object); deeper folders and files at
    /// upper levels are not seen.
    /// </summary>
    private static IEnumerable<ObjectEntry> ScanArchiveRoot(string archiveRoot)
    {
        if (!Directory.Exists(archiveRoot)) yield break;

        foreach (var projDir in Directory.EnumerateDirectories(archiveRoot))
        {
            var project = Path.GetFileName(projDir);
            foreach (var agDir in Directory.EnumerateDirectories(projDir))
            {
                var ag = Path.GetFileName(agDir);
                foreach (var objDir in Directory.EnumerateDirectories(agDir))
                {
                    var leaf = Path.GetFileName(objDir);
                    var m = YymmddLeaf.Match(leaf);
                    // A leaf without the date prefix gets an empty Yymmdd, which keeps it out of
                    // day lookups and Rescan's day coupling.
                    var yymmdd = m.Success ? m.Groups[1].Value : "";
                    var meta = ReadMeta(objDir);
                    var title = meta.Title ?? ReadTitle(objDir, StripDatePrefix(leaf));
                    yield return new ObjectEntry
                    {
                        Yymmdd = yymmdd,
                        Title = title,
                        Project = meta.Project ?? project,
                        Anschluss = string.IsNullOrWhiteSpace(meta.Anschluss) ? ag : meta.Anschluss,
                        LeafName = leaf,
                        Path = objDir,
                        PhotoCount = CountImages(objDir),
                        Source = "archive",
                        PreviewPaths = ThumbnailHelper.FindPhotos(objDir, ObjectEntry.MaxPreviewPaths),
                        PreviewPath = ThumbnailHelper.FindFirstPhoto(objDir)
                    };
                }
            }
        }
    }

    /// <summary>
    /// The title is the first non-empty string found across the files in this order, and within a
    /// file across the property names in order. So streetLabel in the first file beats title in a
    /// later one. project and anschluss are overwritten by each later file that has them. Malformed
    /// JSON is skipped, and values from earlier files remain.
    /// </summary>
    private static MetaFields ReadMeta(string folder)
    {
        string? title = null, project = null, anschluss = null;
        foreach (var name in new[] { "taltetro-meta.json", "objekt.json", "meta.json" })
        {
            var path = Path.Combine(folder, name);
            if (!File.Exists(path)) continue;
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path, Encoding.UTF8));
                var root = doc.RootElement;
                foreach (var prop in new[] { "streetLabel", "street", "workName", "title", "name" })
                {
                    if (title == null && root.TryGetProperty(prop, out var p) && p.ValueKind == JsonValueKind.String)
                    {
                        var v = p.GetString()?.Trim();
                        if (!string.IsNullOrEmpty(v)) title = v;
                    }
                }
                if (root.TryGetProperty("project", out var pr) && pr.ValueKind == JsonValueKind.String)
                {
                    var v = pr.GetString()?.Trim();
                    if (!string.IsNullOrEmpty(v)) project = v;
                }
                if (root.TryGetProperty("anschluss", out var an) && an.ValueKind == JsonValueKind.String)
                {
                    var v = an.GetString()?.Trim();
                    if (!string.IsNullOrEmpty(v)) anschluss = v;
                }
            }
            catch
            {
            }
        }

        return new MetaFields { Title = title, Project = project, Anschluss = anschluss };
    }

    /// <summary>
    /// Drops the seven-character "yymmdd_" prefix and trims underscores, spaces and dashes:
    /// "240315_Nordfeld" gives "Nordfeld". "240315_" leaves nothing, so the whole name is returned.
    /// </summary>
    private static string GuessProjectFromDayFolder(string dayFolderName)
    {
        var m = DayFolder.Match(dayFolderName);
        if (!m.Success) return dayFolderName;
        var rest = dayFolderName.Length > 7 ? dayFolderName.Substring(7).Trim('_', ' ', '-') : "";
        return string.IsNullOrWhiteSpace(rest) ? dayFolderName : rest;
    }

    private sealed class MetaFields
    {
        public string? Title { get; init; }
        public string? Project { get; init; }
        public string? Anschluss { get; init; }
    }

    /// <summary>
    /// Counts only direct files. An unreadable folder counts as 0 instead of aborting the scan.
    /// </summary>
    private static int CountImages(string folder)
    {
        try
        {
            return Directory.EnumerateFiles(folder).Count(f =>
                ImageExt.Contains(Path.GetExtension(f)));
        }
        catch
        {
            return 0;
        }
    }

    private static string ReadTitle(string folder, string fallback)
    {
        var meta = ReadMeta(folder);
        if (!string.IsNullOrEmpty(meta.Title)) return meta.Title;

        return fallback;
    }

    /// <summary>
    /// Folds case and German umlauts, then turns each run of other characters into one space:
    /// "Müller-Weg 5a" becomes "muller weg 5a". Lowering first lets "Ä" reach the "ä" replacement.
    /// </summary>
    private static string NormalizeQuery(string? raw)
    {
        var q = (raw ?? "").Trim().ToLowerInvariant()
            .Replace("ä", "a").Replace("ö", "o").Replace("ü", "u").Replace("ß", "ss");
        q = Regex.Replace(q, @"[^a-z0-9]+", " ");
        return Regex.Replace(q, @"\s+", " ").Trim();
    }

    /// <summary>
    /// Each query token must occur as a substring of the normalized, space-joined fields, in any
    /// order: "weg mull" matches "Müller-Weg". Tokens hold no spaces, so none can match across two
    /// fields.
    /// </summary>
    private static bool QueryMatches(string queryNorm, params string[] haystacks)
    {
        if (string.IsNullOrEmpty(queryNorm)) return false;
        var tokens = queryNorm.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0) return false;
        var hay = NormalizeQuery(string.Join(" ", haystacks));
        return tokens.All(t => hay.Contains(t, StringComparison.Ordinal));
    }
}
