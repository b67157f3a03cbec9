/*
 * Builds folder trees of day uploads and archive objects and checks what LocalCatalog makes of
 * them after Rescan: entries with date, title, project and area, search with folded umlauts and
 * filters, and paging through photo previews. Scan creates a new catalog on every call, reading
 * the day tree at the root and the archive tree at root/Archiv.
 */
using MelvoBex.Models;
using MelvoBex.Services;
using static MelvoBex.Tests.TestEnv;

namespace MelvoBex.Tests;

public sealed class LocalCatalogTests
{
    private readonly string _root = NewFolder();
    private string Archive => Path.Combine(_root, "Archiv");

    private LocalCatalog Scan()
    {
        var catalog = new LocalCatalog();
        catalog.Rescan(_root, Archive);
        return catalog;
    }

    [Fact]
    public void Rescan_ReadsDayAndArchiveTrees_AndTheDayCopyWins()
    {
        // A day folder is named date_project/object, and an archive folder
        // project/area/date_object.
        AddObject(_root, "260314_Netzbau Nord/Hauptstr 5", 2);
        // A day folder without a date prefix is not listed: the entries below count only three.
        AddObject(_root, "Notizen/Sonstiges");
        // This has the same date and title as the day object, so only the day copy is kept. Its
        // area Nord therefore does not appear in the area list.
        AddObject(Archive, "Glasfaser/Nord/260314_Hauptstr 5", 5);
        AddObject(Archive, "Glasfaser/Süd/260301_Bahnhofstr 2", 3);
        // meta.json overrides the folder names for title and project, while the area still comes
        // from the path. The folder has no date, so its date is empty and it sorts first.
        File.WriteAllText(Path.Combine(AddObject(Archive, "Glasfaser/Süd/Ohne Datum"), "meta.json"),
            """{ "streetLabel": "Am Markt 1", "project": "Altbau" }""");

        var catalog = Scan();

        Assert.Equal(["", "260301", "260314"], catalog.Entries.Select(e => e.Yymmdd));
        var day = catalog.ObjectsForDay("260314").Single();
        Assert.Equal(("day", "Hauptstr 5", "Netzbau Nord", 2), (day.Source, day.Title, day.Project, day.PhotoCount));
        var meta = catalog.Entries[0];
        Assert.Equal(("Am Markt 1", "Altbau", "Süd"), (meta.Title, meta.Project, meta.Anschluss));
        Assert.Equal(["260301", "260314"], catalog.DaysWithObjects().Order());
        // Projects are distinct and sorted, and include one known only from meta.json.
        Assert.Equal(["Altbau", "Glasfaser"], catalog.Projects());
        Assert.Equal(["Süd"], catalog.Anschlussgebiete("Glasfaser"));
    }

    [Fact]
    public void Search_FoldsUmlauts_MatchesTokensInAnyOrder_AndFilters()
    {
        AddObject(_root, "260314_Bau/Müllerstraße 12");
        AddObject(Archive, "Glasfaser/Nord/260301_Hauptstr 5");
        AddObject(Archive, "Glasfaser/Süd/260302_Hauptstr 9");
        AddObject(Archive, "Kupfer/Süd/260303_Hauptstr 7");
        var catalog = Scan();

        // Search ignores case and folds ü to u and ß to ss on both sides. The tokens may come in
        // any order.
        Assert.Equal("Müllerstraße 12", catalog.Search("12 MULLERSTRASSE", null, null).Single().Title);
        Assert.Equal(3, catalog.Search("hauptstr", null, null).Count);
        // The project filter ignores case and can be used without a query.
        Assert.Equal(["Hauptstr 5", "Hauptstr 9"], catalog.Search(null, "glasfaser", null).Select(e => e.Title));
        // A query and an area filter combine: only Hauptstr entries in Süd remain.
        Assert.Equal(["Hauptstr 7", "Hauptstr 9"], catalog.Search("haupt", null, "süd").Select(e => e.Title));
        // A blank query with no filters returns nothing rather than everything.
        Assert.Empty(catalog.Search("  ", null, null));
    }

    [Fact]
    public void Previews_PageByTen_AndTheLastPageIsFull()
    {
        // 23 photos with pages of ten: the second step forward stops at offset 13, so the last
        // page (indexes 13 to 22) is full instead of starting at 20 with three photos.
        AddObject(_root, "260314_Bau/Hauptstr 5", 23);
        var entry = Scan().Entries.Single();

        Assert.Equal(10, entry.VisiblePreviews.Count);
        Assert.False(entry.PreviewPrevCommand.CanExecute(null));
        entry.PreviewNextCommand.Execute(null);
        entry.PreviewNextCommand.Execute(null);
        Assert.Equal(13, entry.PreviewOffset);
        // Offset 13 shows the fourteenth photo first, since the file names count from 1.
        Assert.EndsWith("foto_14.png", entry.VisiblePreviews[0].Path);
        Assert.False(entry.PreviewNextCommand.CanExecute(null));
        entry.PreviewPrevCommand.Execute(null);
        // Going back from 13 subtracts ten and lands at 3, not on a page boundary.
        Assert.Equal(3, entry.PreviewOffset);
    }
}
