using System.IO;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelvoBex.Services;

namespace MelvoBex.Models;

public sealed class PhotoPreview
{
    public required string Path { get; init; }

    /// <summary>
    /// Each access loads the thumbnail again; nothing here caches the bitmap.
    /// </summary>
    public Bitmap? Thumb => ThumbnailHelper.LoadThumb(Path, 48);
}

/// <summary>Eine Zeile in der Suchliste: ein Aufnahmetag im Stamm oder im Archiv.</summary>
public sealed partial class ObjectEntry : ObservableObject
{
    /// <summary>Anzahl gleichzeitig sichtbarer Miniaturen im Zeilenstreifen.</summary>
    public const int VisiblePreviewCount = 10;

    /// <summary>Nur Detailansicht (Navigation); Listen binden <see cref="VisiblePreviews"/>.</summary>
    public const int MaxPreviewPaths = 80;

    /// <summary>Aktueller Blättervorschub im Zeilenstreifen (je <see cref="VisiblePreviewCount"/>).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VisiblePreviews))]
    [NotifyPropertyChangedFor(nameof(CanPreviewPrev))]
    [NotifyPropertyChangedFor(nameof(CanPreviewNext))]
    [NotifyCanExecuteChangedFor(nameof(PreviewPrevCommand))]
    [NotifyCanExecuteChangedFor(nameof(PreviewNextCommand))]
    private int _previewOffset;

    /// <summary>Ordnername JJMMTT, wie im Objektpfad.</summary>
    public required string Yymmdd { get; init; }

    /// <summary>Aufnahmetag für die Kopfzeile, z. B. 24.03.26.</summary>
    public required string Title { get; init; }
    /// <summary>
    /// Project and Anschluss may be empty; the line properties below substitute placeholders.
    /// </summary>
    public required string Project { get; init; }
    public required string Anschluss { get; init; }

    /// <summary>Letzter (oder einziger) Pfadabschnitt unter dem Aufnahmetag, z. B. Eingang.</summary>
    public required string LeafName { get; init; }
    public required string Path { get; init; }
    public required int PhotoCount { get; init; }
    /// <summary>
    /// Any value other than "archive" is shown as a day entry in Subtitle and SourceBadge, but
    /// ListLabel marks only "day" as Stamm.
    /// </summary>
    public required string Source { get; init; } // "day" | "archive"
    public string? PreviewPath { get; init; }

    /// <summary>Erste Miniatur als große Vorschau (Fallback, Detail o. Ä.).</summary>
    public Bitmap? Thumbnail => ThumbnailHelper.LoadThumb(PreviewPath, 96);

    /// <summary>Sichtbare Fenster mit Pfad — UI zeigt nicht mehr als <see cref="VisiblePreviewCount"/>.</summary>
    public IReadOnlyList<PhotoPreview> VisiblePreviews =>
        PreviewPaths
            .Skip(PreviewOffset)
            .Take(VisiblePreviewCount)
            .Select(p => new PhotoPreview { Path = p })
            .ToList();

    /// <summary>Bis zu <see cref="MaxPreviewPaths"/> Dateipfade für die Vorschauleiste.</summary>
    public IReadOnlyList<string> PreviewPaths { get; init; } = Array.Empty<string>();

    public bool HasPreviews => PreviewPaths.Count > 0;

    public bool NeedsPreviewScroll => PreviewPaths.Count > VisiblePreviewCount;

    public bool CanPreviewPrev => PreviewOffset > 0;

    /// <summary>
    /// Example: with 25 paths, offsets step 0, 10, 15; at 15, 15 + 10 is not below 25, so Next is
    /// disabled.
    /// </summary>
    public bool CanPreviewNext => PreviewOffset + VisiblePreviewCount < PreviewPaths.Count;

    [RelayCommand(CanExecute = nameof(CanPreviewPrev))]
    private void PreviewPrev() =>
        PreviewOffset = Math.Max(0, PreviewOffset - VisiblePreviewCount);

    [RelayCommand(CanExecute = nameof(CanPreviewNext))]
    private void PreviewNext()
    {
        // The last page is clamped so it always shows a full set of 10 when there are at least 10
        // paths, rather than a short tail.
        var maxOffset = Math.Max(0, PreviewPaths.Count - VisiblePreviewCount);
        PreviewOffset = Math.Min(maxOffset, PreviewOffset + VisiblePreviewCount);
    }

    public string Subtitle
    {
        get
        {
            if (Source == "archive")
                return $"Archiv · {Project} · {Anschluss}";
            return string.IsNullOrEmpty(LeafName) ? Project : LeafName;
        }
    }

    /// <summary>Einzeilige Beschriftung.</summary>
    public string ListLabel =>
        $"{Title}  ·  {Subtitle}  ·  {PhotoCount} Fotos  [{(Source == "day" ? "Stamm" : "Archiv")}]";

    public string SearchLabel
    {
        get
        {
            var dateLabel = LocalCatalog.FormatYymmddDe(Yymmdd);
            return $"{Title}  ·  {Project} · {Anschluss}  ·  {dateLabel}  ({PhotoCount} Fotos)";
        }
    }

    /// <summary>Anschluss ist optional — bei Projektordnern oft leer; darf sauber leer sein.</summary>
    public bool HasAnschluss => !string.IsNullOrWhiteSpace(Anschluss);

    /// <summary>Projekt aus Haupttitel vorn (Spalte Projekt).</summary>
    public string ProjectLine =>
        !string.IsNullOrWhiteSpace(Project) && !Project.Equals("Projekt", StringComparison.OrdinalIgnoreCase)
            ? "Projekt: " + Project
            : "Projekt: –";

    /// <summary>Anschluss, wie auf dem Server eingetragen (z. B. Pressefotos, Eingangsfotos).</summary>
    public string AnschlussLine =>
        HasAnschluss ? "Anschlussgebiet: " + Anschluss : "";

    public string MetaLine
    {
        get
        {
            var dateLabel = LocalCatalog.FormatYymmddDe(Yymmdd);
            var parts = new List<string>();
            // An empty date label is left out so the line does not start with a separator.
            if (!string.IsNullOrWhiteSpace(dateLabel)) parts.Add(dateLabel);
            parts.Add($"{PhotoCount} Fotos");
            return string.Join(" · ", parts);
        }
    }

    public string SourceBadge => Source == "archive" ? "Archiv" : "Tag";
}
