namespace MonkeyTraktorSync.Tests;

/// <summary>
/// The jobs compare, sync and metadata through MediaMonkeyRepository, TraktorRepository, SyncEngine and
/// StateStore, as MainWindow joins them, and the MM rules they rest on.
/// </summary>
public class SyncTests
{
    [Fact]
    public void CompareListsEveryDifferingPlaylistWithDecisionAndReason()
    {
        using var lib = Library.Sample();
        var (mm, traktor) = (lib.LoadMm(), lib.LoadTraktor());
        var rows = SyncEngine.Compare(mm, traktor, StateStore.Load());
        Assert.Equal([("BEST", Decision.MediaMonkeyToTraktor, "Intelligente MM-Playlist → statische Traktor-Playlist"), ("CLUB", Decision.Conflict, "Erster Abgleich"),
            ("CLUB/PARTY", Decision.Conflict, "Erster Abgleich"), ("HOUSE", Decision.TraktorToMediaMonkey, "Intelligente Traktor-Playlist → statische MM-Playlist")],
            rows.Select(x => (x.Key, x.Decision, x.Reason)));
        // The status line counts these: an auto playlist without stored songs, a smartlist with an unknown filter.
        Assert.Equal(["Empty"], mm.UnresolvedAutoPlaylists);
        Assert.Equal(["Odd"], traktor.UnresolvedSmartPlaylists);

        StateStore.Save(new SyncState { Playlists = { ["CLUB/PARTY"] = [lib.Key("a.mp3")] } });
        var party = SyncEngine.Compare(mm, traktor, StateStore.Load()).Single(x => x.Key == "CLUB/PARTY");
        Assert.Equal((Decision.MediaMonkeyToTraktor, "Nur MediaMonkey geändert"), (party.Decision, party.Reason));
    }

    [Fact]
    public void SyncWritesBothSidesAndSavesTheStateForTheNextCompare()
    {
        using var lib = Library.Sample();
        var (mm, traktor) = (lib.LoadMm(), lib.LoadTraktor());
        var rows = SyncEngine.Compare(mm, traktor, StateStore.Load());
        foreach (var row in rows.Where(x => x.Decision == Decision.Conflict)) row.Decision = Decision.MediaMonkeyToTraktor;
        // As SyncClick does: each playlist from its source side, then both written and the NML saved.
        var toTraktor = rows.Where(x => x.Decision == Decision.MediaMonkeyToTraktor).Select(x => mm.Playlists[x.Key]).ToList();
        var toMm = rows.Where(x => x.Decision == Decision.TraktorToMediaMonkey).Select(x => traktor.Playlists[x.Key]).ToList();
        Assert.Equal((1, 0), mm.WritePlaylists(toMm));
        Assert.Equal((3, 0), traktor.WritePlaylists(toTraktor));
        traktor.Save();
        (mm, traktor) = (lib.LoadMm(), lib.LoadTraktor());
        StateStore.Save(SyncEngine.BuildState(mm, traktor));
        Assert.Empty(SyncEngine.Compare(mm, traktor, StateStore.Load()));
        Assert.Equal([lib.Key("a.mp3"), lib.Key("b.mp3")], traktor.Playlists["CLUB/PARTY"].Tracks);

        // The saved state tells which side changed afterwards.
        lib.Sql("DELETE FROM PlaylistSongs WHERE IDPlaylist = $0 AND IDSong = $1", 2, 1);
        var party = Assert.Single(SyncEngine.Compare(lib.LoadMm(), traktor, StateStore.Load()));
        Assert.Equal(("CLUB/PARTY", Decision.MediaMonkeyToTraktor), (party.Key, party.Decision));
    }

    [Fact]
    public void UpdateMetadataWritesTheGivenFieldsWhoseColumnsExist()
    {
        using var lib = Library.Sample();
        var mm = lib.LoadMm();
        // Songs has no InitialKey column: "key" is left out, and a track with nothing else to write is skipped.
        var changed = mm.UpdateMetadata(new() { [lib.Key("a.mp3")] = new() { ["title"] = "Neu", ["rating"] = "80", ["key"] = "8A" }, [lib.Key("b.mp3")] = new() { ["key"] = "9A" } });
        Assert.Equal(1, changed);
        Assert.Equal("Neu|80", lib.Sql("SELECT SongTitle || '|' || Rating FROM Songs WHERE ID = $0", 1));
        // Where the title column is named Title, as load reads it, the write finds it too.
        lib.Sql("ALTER TABLE Songs RENAME COLUMN SongTitle TO Title");
        Assert.Equal(1, lib.LoadMm().UpdateMetadata(new() { [lib.Key("a.mp3")] = new() { ["title"] = "Alt" } }));
        Assert.Equal("Alt", lib.Sql("SELECT Title FROM Songs WHERE ID = $0", 1));
    }

    [Fact]
    public void MediaMonkeyRefusesAMissingDatabaseAndWritesAtAutoPlaylists()
    {
        using var lib = Library.Sample();
        Assert.Throws<FileNotFoundException>(() => new MediaMonkeyRepository(Path.Combine(lib.Dir, "none.DB"), lib.MusicRoot).Load());
        var mm = lib.LoadMm();
        // Refused at or beneath an auto playlist, and the playlist before it in the same call is not kept.
        foreach (var target in new[] { "Best", "Best/Sub" })
            Assert.Throws<InvalidOperationException>(() => mm.WritePlaylists([Library.List("Fresh", lib.Key("a.mp3")), Library.List(target)]));
        Assert.DoesNotContain("FRESH", lib.LoadMm().Playlists.Keys);
        // A path that MM doesn't know counts as skipped.
        Assert.Equal((1, 1), mm.WritePlaylists([Library.List("Fresh", lib.Key("none.mp3"), lib.Key("a.mp3"))]));
        Assert.Equal([lib.Key("a.mp3")], lib.LoadMm().Playlists["FRESH"].Tracks);
    }
}
