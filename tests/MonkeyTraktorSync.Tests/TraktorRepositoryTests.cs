/*
 * Tests TraktorRepository against collection.nml files that Library writes into a temp folder: how
 * Load reads track fields, nested folders, playlist entries and smartlist queries, the
 * WritePlaylists, Save and Load round trip, and refusals for a missing file and for writes at
 * smartlists.
 */
using System.Xml.Linq;

namespace MonkeyTraktorSync.Tests;

public class TraktorRepositoryTests
{
    [Fact]
    public void LoadReadsTracksNestedPlaylistsAndSmartlists()
    {
        using var lib = new Library();
        // Track a is written by hand to carry ALBUM, BITRATE, RANKING, KEY, PLAYTIME and LABEL;
        // LABEL is not in ValueAttributes, so it goes to SmartValues.
        lib.Nml("<ENTRY TITLE=\"Song A\" ARTIST=\"Artist\"><LOCATION DIR=\"/:House/:\" FILE=\"a.mp3\" VOLUME=\"\"></LOCATION><ALBUM TITLE=\"Album\"></ALBUM>"
            + "<INFO BITRATE=\"320000\" GENRE=\"House\" COMMENT=\"Peak\" KEY=\"8A\" PLAYTIME=\"245\" PLAYTIME_FLOAT=\"245.3\" RANKING=\"204\" LABEL=\"Label\"></INFO><TEMPO BPM=\"128.000000\"></TEMPO></ENTRY>\n"
            + Library.Entry("b.mp3", "Other", "Song B", "300", "GENRE=\"Techno\" LABEL=\"Other\"", "90") + Library.Entry("c.mp3", "Artist", "Song C", "200", "GENRE=\"House\"", "90"),
            Library.Folder("Club", Library.Folder("Deep", Library.PlaylistNode("Party", "a.mp3", "gone.mp3", "c.mp3"))),
            // AND binds first, text ignores case, and 128 >= 99 holds only as numbers.
            Library.Smartlist("Mix", "$LABEL == \"other\" OR $GENRE % \"HOUSE\" AND $BPM >= 99"), Library.Smartlist("Odd", "$GENRE ~ \"x\""));
        var traktor = lib.LoadTraktor();

        var a = traktor.Tracks[lib.Key("a.mp3")];
        // RANKING 204 becomes 80 through 100/255, and the invariant BPM "128.000000" becomes 128.
        Assert.Equal("Song A|Artist|Album|House|Peak|128|8A|80", string.Join("|", SyncFields.All.Select(f => a.Values[f])));
        // PLAYTIME_FLOAT 245.3 wins over PLAYTIME 245; 320000 bit/s divided by 1000 gives 320.
        Assert.Equal((245.3, 320, "/:House/:a.mp3", "Label"), (a.DurationSeconds, a.BitrateKbps, a.SourceId, a.SmartValues["LABEL"]));
        var party = traktor.Playlists["CLUB/DEEP/PARTY"];
        Assert.Equal(("Club/Deep/Party", false), (party.FullName, party.IsAuto));
        // gone.mp3 has no collection entry, so its key is dropped from Party.
        Assert.Equal([lib.Key("a.mp3"), lib.Key("c.mp3")], party.Tracks);
        var mix = traktor.Playlists["MIX"];
        Assert.True(mix.IsAuto);
        // a matches through House and 128; b matches through its LABEL; c fails on BPM 90.
        Assert.Equal([lib.Key("a.mp3"), lib.Key("b.mp3")], mix.Tracks);
        // "~" is no operator of the query pattern, so Evaluate returns null.
        Assert.Equal(["Odd"], traktor.UnresolvedSmartPlaylists);
        Assert.DoesNotContain("ODD", traktor.Playlists.Keys);
        Assert.Equal(["Club/Deep/Party", "Mix"], a.PlaylistNames);
    }

    [Fact]
    public void WritePlaylistsIntoANewFolderIsSavedAndLoadedAgain()
    {
        using var lib = Library.Sample();
        var traktor = lib.LoadTraktor();
        // A path that the collection lacks counts as skipped.
        Assert.Equal((2, 1), traktor.WritePlaylists([Library.List("Sets/Fresh", lib.Key("b.mp3"), lib.Key("none.mp3"), lib.Key("a.mp3")), Library.List("club/party", lib.Key("b.mp3"))]));
        traktor.Save();
        var saved = lib.LoadTraktor();
        Assert.Equal([lib.Key("b.mp3"), lib.Key("a.mp3")], saved.Playlists["SETS/FRESH"].Tracks);
        Assert.Equal([lib.Key("b.mp3")], saved.Playlists["CLUB/PARTY"].Tracks);
        var nml = XDocument.Load(lib.NmlPath);
        // Every SUBNODES and PLAYLIST is checked, including those Library wrote.
        Assert.All(nml.Descendants("SUBNODES"), x => Assert.Equal(x.Elements("NODE").Count().ToString(), x.Attribute("COUNT")?.Value));
        Assert.All(nml.Descendants("PLAYLIST"), x => Assert.Equal(x.Elements("ENTRY").Count().ToString(), x.Attribute("ENTRIES")?.Value));
    }

    [Fact]
    public void TraktorRefusesAMissingFileAndWritesAtSmartlists()
    {
        using var lib = Library.Sample();
        Assert.Throws<FileNotFoundException>(() => new TraktorRepository(Path.Combine(lib.Dir, "none.nml"), lib.MusicRoot).Load());
        var traktor = lib.LoadTraktor();
        // Odd's filter is unknown, yet it is a smartlist all the same.
        foreach (var target in new[] { "House", "House/Sub", "Odd" })
            Assert.Throws<InvalidOperationException>(() => traktor.WritePlaylists([Library.List(target)]));
    }
}
