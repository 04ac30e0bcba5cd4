using System.Security;
using Microsoft.Data.Sqlite;

// StateStore's folder is set per test through the environment, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MonkeyTraktorSync.Tests;

/// <summary>
/// A test's own MM5.DB, collection.nml and state folder in a temp folder. All songs lie in the folder House of
/// the music root; their files don't exist, as PathIdentity asks kernel32 only about files that exist.
/// </summary>
sealed class Library : IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("mts").FullName;
    public string MusicRoot => Path.Combine(Dir, "music");
    public string NmlPath => Path.Combine(Dir, "collection.nml");
    string MmPath => Path.Combine(Dir, "MM5.DB");

    public Library()
    {
        // StateStore writes under LocalApplicationData, which XDG_DATA_HOME sets on Linux.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dir);
        // COLLATE IUNICODE and the index on it make reading and writing need the collations that Open registers.
        foreach (var table in new[] { "Songs (ID INTEGER PRIMARY KEY, SongPath TEXT COLLATE IUNICODE, SongTitle TEXT COLLATE IUNICODE, Artist TEXT COLLATE IUNICODE, Rating INTEGER, SongLength INTEGER, Bitrate INTEGER)",
            "Playlists (IDPlaylist INTEGER PRIMARY KEY, PlaylistName TEXT COLLATE IUNICODE, ParentPlaylist INTEGER, IsAutoPlaylist INTEGER)", "PlaylistSongs (IDPlaylist INTEGER, IDSong INTEGER, SongOrder INTEGER)" })
            Sql("CREATE TABLE " + table);
        Sql("CREATE INDEX SongsPath ON Songs (SongPath)");
    }

    /// <summary>
    /// MM: Songs a and b; Club/Party with a, b; the auto playlists Best with b and Empty with no stored songs.
    /// Traktor: a and b; Club/Party with a; the smartlists House (genre house: a) and Odd (an unknown filter).
    /// </summary>
    public static Library Sample()
    {
        var lib = new Library();
        lib.Song(1, "a.mp3", "Artist", "Song A", 245); lib.Song(2, "b.mp3", "Artist", "Song B", 300);
        lib.Playlist(1, "Club", 0, false); lib.Playlist(2, "Party", 1, false, 1, 2); lib.Playlist(3, "Best", 0, true, 2); lib.Playlist(4, "Empty", 0, true);
        lib.Nml(Entry("a.mp3", "Artist", "Song A", "245", "GENRE=\"House\"") + Entry("b.mp3", "Artist", "Song B", "300", "GENRE=\"Techno\""),
            Folder("Club", PlaylistNode("Party", "a.mp3")), Smartlist("House", "$GENRE % \"house\""), Smartlist("Odd", "$GENRE ~ \"x\""));
        return lib;
    }

    public object? Sql(string sql, params object[] values)
    {
        using var c = new SqliteConnection("Data Source=" + MmPath); c.Open();
        c.CreateCollation("IUNICODE", (a, b) => string.Compare(a, b, StringComparison.OrdinalIgnoreCase));
        using var cmd = c.CreateCommand(); cmd.CommandText = sql;
        for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("$" + i, values[i]);
        return cmd.ExecuteScalar();
    }
    public void Song(long id, string file, string artist, string title, int seconds) =>
        Sql("INSERT INTO Songs (ID, SongPath, Artist, SongTitle, SongLength) VALUES ($0, $1, $2, $3, $4)", id, "House/" + file, artist, title, seconds * 1000);
    public void Playlist(long id, string name, long parent, bool auto, params long[] songs)
    {
        Sql("INSERT INTO Playlists (IDPlaylist, PlaylistName, ParentPlaylist, IsAutoPlaylist) VALUES ($0, $1, $2, $3)", id, name, parent, auto ? 1 : 0);
        for (int i = 0; i < songs.Length; i++) Sql("INSERT INTO PlaylistSongs (IDPlaylist, IDSong, SongOrder) VALUES ($0, $1, $2)", id, songs[i], i);
    }

    public void Nml(string entries, params string[] nodes) => File.WriteAllText(NmlPath,
        $"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\" ?>\n<NML VERSION=\"19\"><HEAD PROGRAM=\"Traktor\"></HEAD>\n<COLLECTION>\n{entries}</COLLECTION>\n<PLAYLISTS>{Folder("$ROOT", nodes)}</PLAYLISTS>\n</NML>\n");
    public static string Entry(string file, string artist, string title, string seconds, string info = "", string bpm = "") =>
        $"<ENTRY TITLE=\"{title}\" ARTIST=\"{artist}\"><LOCATION DIR=\"/:House/:\" FILE=\"{file}\" VOLUME=\"\"></LOCATION><INFO PLAYTIME_FLOAT=\"{seconds}\" {info}></INFO><TEMPO BPM=\"{bpm}\"></TEMPO></ENTRY>\n";
    public static string Folder(string name, params string[] nodes) =>
        $"<NODE TYPE=\"FOLDER\" NAME=\"{name}\"><SUBNODES COUNT=\"{nodes.Length}\">\n{string.Concat(nodes)}</SUBNODES></NODE>\n";
    /// <summary>Entries name files of the folder House by Traktor's own key.</summary>
    public static string PlaylistNode(string name, params string[] files) =>
        $"<NODE TYPE=\"PLAYLIST\" NAME=\"{name}\"><PLAYLIST ENTRIES=\"{files.Length}\" TYPE=\"LIST\" UUID=\"{name}-id\">{string.Concat(files.Select(f => $"<ENTRY><PRIMARYKEY TYPE=\"TRACK\" KEY=\"/:House/:{f}\"></PRIMARYKEY></ENTRY>"))}</PLAYLIST></NODE>\n";
    public static string Smartlist(string name, string query) =>
        $"<NODE TYPE=\"SMARTLIST\" NAME=\"{name}\"><SMARTLIST UUID=\"{name}-id\"><SEARCH_EXPRESSION VERSION=\"1\" QUERY=\"{SecurityElement.Escape(query)}\"></SEARCH_EXPRESSION></SMARTLIST></NODE>\n";

    public MediaMonkeyRepository LoadMm() { var r = new MediaMonkeyRepository(MmPath, MusicRoot); r.Load(); return r; }
    public TraktorRepository LoadTraktor() { var r = new TraktorRepository(NmlPath, MusicRoot); r.Load(); return r; }
    /// <summary>The key that both repositories give the file of that name in the folder House.</summary>
    public string Key(string file) => Path.Combine(MusicRoot, "House", file).ToUpperInvariant();
    public static PlaylistData List(string name, params string[] tracks) => new() { FullName = name, Name = name, Tracks = [.. tracks] };

    public void Dispose() { SqliteConnection.ClearAllPools(); Directory.Delete(Dir, true); }
}
