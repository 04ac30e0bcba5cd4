/*
 * Checks DuplicateFinder.Find on tracks loaded from the sample MediaMonkey database, from a
 * written collection.nml and from tracks built in memory, comparing the (group, path) pairs in the
 * order Find returns them.
 */
using MonkeyTraktorSync.Models;

namespace MonkeyTraktorSync.Tests;

public class DuplicateFinderTests
{
    [Fact]
    public void MediaMonkeyDuplicatesAreFound()
    {
        using var lib = Library.Sample();
        // At 246 s the new song lies 1 s from a.mp3's 245 s, so the two form group 1 and Song B at
        // 300 s stays alone.
        lib.Song(3, "a2.mp3", "Artist", "Song A", 246);
        var rows = DuplicateFinder.Find(lib.LoadMm().Tracks.Values);
        Assert.Equal([(1, lib.Key("a.mp3")), (1, lib.Key("a2.mp3"))], rows.Select(x => (x.Group, x.Track.Path)));
        // The window's column Playlists shows these.
        Assert.Equal(["Club/Party"], rows[0].Track.PlaylistNames);
    }

    [Fact]
    public void TraktorDuplicatesAreFound()
    {
        using var lib = new Library();
        lib.Nml(Library.Entry("a.mp3", "Artist", "Song A", "245.3") + Library.Entry("b.mp3", "Artist", "Song B", "245") + Library.Entry("a2.mp3", "Artist", "Song A", "244"));
        var rows = DuplicateFinder.Find(lib.LoadTraktor().Tracks.Values);
        // a2.mp3 comes first because rows are ordered by length: 244 s, then 245.3 s, 1.3 s apart.
        Assert.Equal([(1, lib.Key("a2.mp3")), (1, lib.Key("a.mp3"))], rows.Select(x => (x.Group, x.Track.Path)));
    }

    /// <summary>
    /// Path is built from artist, title and length, so each track in the assertion can be told
    /// apart.
    /// </summary>
    static TrackData Track(string artist, string title, double seconds) =>
        new() { Path = $"{artist}/{title}/{seconds}", DisplayPath = "", SourceId = "", DurationSeconds = seconds, Values = new() { ["artist"] = artist, ["title"] = title } };

    [Fact]
    public void SameArtistAndTitleWithinTwoSecondsOfTheShortest()
    {
        // B/Song at 102.5 s lies more than 2 s from its group's first; 254.1 s and 256.1 s are exactly 2 s apart.
        var rows = DuplicateFinder.Find([Track("B", "Song", 100), Track("b ", "SONG", 102), Track("B", "Song", 102.5), Track("C", "X", 256.1), Track("C", "X", 254.1),
            Track("A", "Song", 201), Track("a", "song", 200), Track("A", "", 200), Track("A", "", 200)]);
        // Groups are numbered A, B, C by artist, not by input order; the two tracks with an empty
        // title never appear.
        Assert.Equal([(1, "a/song/200"), (1, "A/Song/201"), (2, "B/Song/100"), (2, "b /SONG/102"), (3, "C/X/254.1"), (3, "C/X/256.1")], rows.Select(x => (x.Group, x.Track.Path)));
    }
}
