/*
 * Loads songs and playlists from a MediaMonkey SQLite database into case-insensitive dictionaries,
 * and writes metadata changes and playlist contents back to it. Load fills the column list, Tracks
 * and Playlists. UpdateMetadata and WritePlaylists rely on that state for song IDs and existing
 * columns, so Load has to run first. Every operation opens its own connection through Open, which
 * registers the collations the database needs. Playlist names become slash-joined paths built from
 * parent links, and ApplyPlaylistCounts gives each track the names of the playlists that contain
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace MonkeyTraktorSync;

public sealed class MediaMonkeyRepository
{
    /// <summary>
    /// A null musicRoot is stored as an empty string, so path resolution always receives a non-null
    /// root.
    /// </summary>
    public MediaMonkeyRepository(string databasePath, string? musicRoot = null)
    {
        DatabasePath=databasePath;MusicRoot=musicRoot??"";
    }

    public string DatabasePath { get; }
    public string MusicRoot { get; }
    /// <summary>
    /// Keys are the upper-cased resolved file paths. Load replaces the whole dictionary rather than
    /// merging into it.
    /// </summary>
    public Dictionary<string,TrackData> Tracks { get; private set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string,PlaylistData> Playlists { get; private set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> UnresolvedAutoPlaylists { get; private set; } = new();
    /// <summary>
    /// Holds the Songs column names read by Load. While it is empty, every field fails the column
    /// check, so UpdateMetadata writes nothing.
    /// </summary>
    private Dictionary<string,string> _columns = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Refilled on every ReadPlaylists call. WritePlaylists refuses to create or use any path level
    /// whose key is in this set.
    /// </summary>
    private readonly HashSet<string> _autoPlaylistKeys=new(StringComparer.OrdinalIgnoreCase);
    private SqliteConnection Open()
    {
        if(!File.Exists(DatabasePath))throw new FileNotFoundException("MM5.DB wurde nicht gefunden.",DatabasePath);
        // ReadWrite mode opens an existing file without creating one. The File.Exists check above
        // turns a missing file into a clearer error.
        var c=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=DatabasePath,Mode=SqliteOpenMode.ReadWrite,Cache=SqliteCacheMode.Private}.ToString());
        c.Open();
        // MediaMonkey verwendet benannte Collations. SQLite kann diese nicht raten;
        // sie müssen für jede Verbindung registriert sein, bevor MM5.DB regulär
        // gelesen werden kann.
        c.CreateCollation("IUNICODE",(a,b)=>StringComparer.CurrentCultureIgnoreCase.Compare(a,b));
        // All three collations use the same culture-aware, case-insensitive text comparison.
        c.CreateCollation("USERLOCALE",(a,b)=>StringComparer.CurrentCultureIgnoreCase.Compare(a,b));
        c.CreateCollation("NUMERICSTRING",(a,b)=>StringComparer.CurrentCultureIgnoreCase.Compare(a,b));
        return c;
    }
    public void Load(IProgress<RepositoryLoadProgress>? progress=null)
    {
        progress?.Report(new RepositoryLoadProgress("Datenbank öffnen",0,0));
        using var c=Open();
        // The columns must be read before ReadTracks, because it chooses which columns to select
        // from _columns.
        _columns=ReadColumns(c,"Songs");
        if(!_columns.ContainsKey("ID")||!_columns.ContainsKey("SongPath"))throw new InvalidDataException("Die MediaMonkey-Tabelle Songs hat eine unbekannte Struktur.");
        Tracks=ReadTracks(c,progress);
        Playlists=ReadPlaylists(c,resolveAutoContent:true,progress);
        progress?.Report(new RepositoryLoadProgress("Playlist-Zuordnungen berechnen",0,0));
        // Runs only after both maps are filled, because it matches playlist entries against track
        // keys.
        ApplyPlaylistCounts(Tracks,Playlists);
        progress?.Report(new RepositoryLoadProgress("MediaMonkey vollständig",1,1));
    }
    private static Dictionary<string,string> ReadColumns(SqliteConnection connection,string table)
    {
        var d=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        using var cmd=connection.CreateCommand();cmd.CommandText="PRAGMA table_info(\""+table+"\")";
        using var r=cmd.ExecuteReader();while(r.Read())d[r.GetString(1)]=r.GetString(1);return d;
    }
    private Dictionary<string,TrackData> ReadTracks(SqliteConnection connection,IProgress<RepositoryLoadProgress>? progress)
    {
        // Die Schlüsselspalte heißt hier `InitialKey`.
        // Einige MediaMonkey-Versionen verwenden `Title`/`Comments`;
        // `SongTitle` bleibt die Standardspalte. Der erste vorhandene Kandidat gewinnt.
        var candidates=new Dictionary<string,string[]>(StringComparer.OrdinalIgnoreCase){["title"]=new[]{"SongTitle","Title"},["artist"]=new[]{"Artist"},["album"]=new[]{"Album"},["genre"]=new[]{"Genre"},["comment"]=new[]{"Comment","Comments"},["bpm"]=new[]{"BPM"},["key"]=new[]{"InitialKey"},["rating"]=new[]{"Rating"}};
        // Each field maps to its first candidate column that exists, or to null. For example, a
        // table with Title but no SongTitle gives title → "Title".
        var trackSelected=candidates.ToDictionary(x=>x.Key,x=>x.Value.FirstOrDefault(_columns.ContainsKey),StringComparer.OrdinalIgnoreCase);
        var selected=new List<string>{"ID","SongPath"};selected.AddRange(trackSelected.Values.Where(x=>x is not null).Select(x=>x!));
        if(_columns.ContainsKey("SongLength"))selected.Add("SongLength");if(_columns.ContainsKey("Bitrate"))selected.Add("Bitrate");
        selected=selected.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var total=ExecuteCount(connection,"SELECT COUNT(*) FROM Songs");
        int processed=0;
        using var cmd=connection.CreateCommand();
        cmd.CommandText="SELECT "+string.Join(',',selected.Select(x=>"\""+x+"\""))+" FROM Songs";
        using var r=cmd.ExecuteReader();var result=new Dictionary<string,TrackData>(StringComparer.OrdinalIgnoreCase);
        while(r.Read()){
            processed++;
            // Progress is reported on the first row, on every 100th row and on the last one. The
            // total comes from a separate COUNT query.
            if(processed==1||processed==total||processed%100==0)progress?.Report(new RepositoryLoadProgress("Titel und Dateipfade lesen",processed,total));
            var display=r["SongPath"]?.ToString()??"";string resolved,key;
            // A row whose path cannot be resolved is skipped without any report.
            try{resolved=PathIdentity.ResolveMediaMonkey(display,MusicRoot);key=resolved.ToUpperInvariant();}catch{continue;}
            if(key.Length==0)continue;
            var selectedValues=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            // A missing column or a NULL value gives an empty string. A negative rating is blanked
            // before Normalize, so it is never clamped to 0. Every entry of SyncFields.All must be
            // a key of candidates, or the indexer throws.
            foreach(var f in SyncFields.All){var source=trackSelected[f];var raw=source!=null&&r[source]is not DBNull?r[source]?.ToString()?.Trim()??"":"";if(f=="rating"&&double.TryParse(raw,out var rating)&&rating<0)raw="";selectedValues[f]=Normalize(f,raw);}
            // The stored length is divided by 1000, so 215000 becomes 215.0 seconds.
            var duration=_columns.ContainsKey("SongLength")&&r["SongLength"]is not DBNull&&double.TryParse(r["SongLength"].ToString(),out var l)?l/1000.0:0.0;
            var bitrate=_columns.ContainsKey("Bitrate")&&r["Bitrate"]is not DBNull&&double.TryParse(r["Bitrate"].ToString(),out var br)?NormalizeBitrate(br):0;
            var(size,modified)=ReadFileInfo(resolved);
            // TryAdd keeps the first row when two rows resolve to the same key.
            result.TryAdd(key,new TrackData{Path=key,DisplayPath=display,ResolvedPath=resolved,SourceId=r["ID"].ToString()!,DurationSeconds=duration,BitrateKbps=bitrate,FileSizeBytes=size,FileModified=modified,Values=selectedValues});
        }
        return result;
    }
    /// <summary>
    /// Size and last write time of a track's file, as both repositories show them; a missing or unreadable
    /// file gives 0 and null. TraktorRepository uses it too.
    /// </summary>
    internal static (long Size,DateTime? Modified) ReadFileInfo(string path){try{if(File.Exists(path)){var fi=new FileInfo(path);return(fi.Length,fi.LastWriteTime);}}catch{}return(0,null);}
    // TraktorRepository sets its tracks' playlist names through the same method.
    internal static void ApplyPlaylistCounts(Dictionary<string,TrackData> tracks,Dictionary<string,PlaylistData> playlists)
    {
        // Maps each track path to the full names of the playlists that contain it. Distinct makes
        // a playlist that lists a track twice count only once.
        var counts=new Dictionary<string,List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach(var p in playlists.Values)
            foreach(var path in p.Tracks.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if(!counts.TryGetValue(path,out var names)){names=new List<string>();counts[path]=names;}
                names.Add(p.FullName);
            }
        foreach(var (id,t) in tracks)
        {
            // A track that is in no playlist gets an empty list. PlaylistOccurrences therefore
            // equals the number of distinct playlists.
            t.PlaylistNames=counts.GetValueOrDefault(id,new())
                .OrderBy(x=>x,StringComparer.CurrentCultureIgnoreCase).ToList();
            t.PlaylistOccurrences=t.PlaylistNames.Count;
        }
    }
    /// <summary>
    /// Values of 1000 or more are divided by 1000 and rounded, so 320000 becomes 320 and 1411200
    /// becomes 1411. A value of 256 stays 256.
    /// </summary>
    private static int NormalizeBitrate(double value)=>(int)Math.Round(value>=1000?value/1000.0:value);
    private Dictionary<string,PlaylistData> ReadPlaylists(SqliteConnection connection,bool resolveAutoContent,IProgress<RepositoryLoadProgress>? progress=null)
    {
        _autoPlaylistKeys.Clear();
        // The unresolved list is reset only when content is being resolved, so a call that skips
        // auto content leaves the earlier list in place.
        if(resolveAutoContent)UnresolvedAutoPlaylists=[];
        var raw=new Dictionary<long,(string Name,long Parent,bool Auto)>();
        using(var cmd=connection.CreateCommand())
        {
            // COALESCE turns a null parent into 0, which is treated as the root, and a null flag
            // into a normal playlist.
            cmd.CommandText="SELECT IDPlaylist, PlaylistName, COALESCE(ParentPlaylist,0), COALESCE(IsAutoPlaylist,0) FROM Playlists";
            using var r=cmd.ExecuteReader();while(r.Read())raw[r.GetInt64(0)]=(r.GetString(1),r.GetInt64(2),r.GetInt64(3)!=0);
        }
        progress?.Report(new RepositoryLoadProgress("Playlist-Struktur lesen",raw.Count,raw.Count));
        var tracks=raw.Keys.ToDictionary(x=>x,_=>new List<string>());
        using(var cmd=connection.CreateCommand())
        {
            var totalLinks=ExecuteCount(connection,"SELECT COUNT(*) FROM PlaylistSongs");
            int processedLinks=0;
            // Sorting by playlist and then SongOrder keeps each list in playlist order. The join
            // drops links whose song is not in Songs, and paths that fail to canonicalize are
            // skipped.
            cmd.CommandText="SELECT ps.IDPlaylist, s.SongPath FROM PlaylistSongs ps JOIN Songs s ON s.ID=ps.IDSong ORDER BY ps.IDPlaylist, ps.SongOrder";
            using var r=cmd.ExecuteReader();while(r.Read()){
                processedLinks++;
                if(processedLinks==1||processedLinks==totalLinks||processedLinks%250==0)progress?.Report(new RepositoryLoadProgress("Playlist-Inhalte lesen",processedLinks,totalLinks));
                try{if(tracks.TryGetValue(r.GetInt64(0),out var list))list.Add(PathIdentity.CanonicalMediaMonkey(r.GetString(1),MusicRoot));}catch{}}
        }
        var result=new Dictionary<string,PlaylistData>(StringComparer.OrdinalIgnoreCase);
        // full is empty only when the name chain has no text, for example a root playlist with an
        // empty name. Such playlists are skipped.
        foreach(var(id,p)in raw){var full=FullName(id,null,raw);if(full.Length==0)continue;
            if(p.Auto){
                // Auto keys are recorded even when content is not resolved, so that WritePlaylists
                // can protect them.
                _autoPlaylistKeys.Add(PathIdentity.PlaylistKey(full));
                if(!resolveAutoContent)continue;
                // An auto playlist with no stored links is reported as unresolved instead of being
                // added.
                if(tracks[id].Count==0){UnresolvedAutoPlaylists.Add(full);continue;}
                result[PathIdentity.PlaylistKey(full)]=new PlaylistData{FullName=full,Name=p.Name,SourceId=id.ToString(),IsAuto=true,Tracks=tracks[id]};continue;
            }
            result[PathIdentity.PlaylistKey(full)]=new PlaylistData{FullName=full,Name=p.Name,SourceId=id.ToString(),IsAuto=false,Tracks=tracks[id]};}
        return result;
    }
    private static int ExecuteCount(SqliteConnection connection,string sql)
    {
        using var c=connection.CreateCommand();c.CommandText=sql;
        // A null scalar becomes 0.
        return Convert.ToInt32(c.ExecuteScalar()??0);
    }
    public int UpdateMetadata(Dictionary<string,Dictionary<string,string>> changes)
    {
        // Die beschreibbaren Spalten der Songs-Tabelle bleiben als erweiterbare Allowlist.
        var candidates=new Dictionary<string,string[]>(StringComparer.OrdinalIgnoreCase){["title"]=["SongTitle","Title"],["artist"]=["Artist"],["album"]=["Album"],["genre"]=["Genre"],["comment"]=["Comment","Comments"],["bpm"]=["BPM"],["key"]=["InitialKey"],["rating"]=["Rating"]};
        // Returning here avoids opening the database when there is nothing to write.
        if(changes.Count==0)return 0;
        using var c=Open();
        using var tx=c.BeginTransaction();int changed=0;
        foreach(var (path,values) in changes)
        {
            if(!Tracks.TryGetValue(path,out var t))continue;
            // Only fields that have a candidate list and at least one existing column are kept.
            // Other fields are dropped silently.
            var safe=values.Where(x=>candidates.TryGetValue(x.Key,out var names)&&names.Any(_columns.ContainsKey)).ToList();
            if(safe.Count==0)continue;
            using var cmd=c.CreateCommand();
            cmd.Transaction=tx;
            var parts=new List<string>();int i=0;
            // The column is chosen by the same first-existing-candidate rule as in ReadTracks. For
            // example, {title, bpm} gives "SongTitle"=$v0,"BPM"=$v1. Values are written as given,
            // without Normalize.
            foreach(var kvp in safe){var name=candidates[kvp.Key].First(_columns.ContainsKey);parts.Add("\""+name+"\"=$v"+i);cmd.Parameters.AddWithValue("$v"+i++,kvp.Value);}
            cmd.CommandText="UPDATE Songs SET "+string.Join(',',parts)+" WHERE ID=$id";
            // changed adds up the affected row counts for the matched track IDs.
            cmd.Parameters.AddWithValue("$id",long.Parse(t.SourceId));changed+=cmd.ExecuteNonQuery();
        }
        // All updates share one transaction. An exception before Commit leaves it uncommitted, and
        // disposal rolls it back.
        tx.Commit();return changed;
    }
    public (int Written,int Skipped) WritePlaylists(IEnumerable<PlaylistData> desired)
    {
        using var c=Open();using var tx=c.BeginTransaction();
        // Reading without auto content refreshes _autoPlaylistKeys and leaves auto playlists out
        // of ids.
        var existing=ReadPlaylists(c,false);
        var ids=existing.ToDictionary(x=>PathIdentity.PlaylistKey(x.Value.FullName),x=>long.Parse(x.Value.SourceId),StringComparer.OrdinalIgnoreCase);
        var trackIds=Tracks.ToDictionary(x=>x.Key,x=>long.Parse(x.Value.SourceId),StringComparer.OrdinalIgnoreCase);
        int count=0,missing=0;
        foreach(var p in desired)
        {
            long id=Ensure(p.FullName);
            // The playlist's existing links are deleted and then reinserted, with SongOrder
            // numbered from 0.
            using(var del=c.CreateCommand()){del.Transaction=tx;del.CommandText="DELETE FROM PlaylistSongs WHERE IDPlaylist=$id";del.Parameters.AddWithValue("$id",id);del.ExecuteNonQuery();}
            int order=0;
            foreach(var path in p.Tracks)
            {
                // Unknown tracks are counted as skipped, and the rest keep their relative order.
                // For example, [A, X, B] with X unknown stores A at 0 and B at 1, with one track
                // skipped.
                if(!trackIds.TryGetValue(path,out var song)){missing++;continue;}
                using var add=c.CreateCommand();add.Transaction=tx;
                add.CommandText="INSERT INTO PlaylistSongs (IDPlaylist, IDSong, SongOrder) VALUES ($p,$s,$o)";add.Parameters.AddWithValue("$p",id);add.Parameters.AddWithValue("$s",song);add.Parameters.AddWithValue("$o",order++);add.ExecuteNonQuery();
            }
            // A playlist is counted even when all of its tracks were skipped.
            count++;
        }
        tx.Commit();
        return(count,missing);
        // Walks "Party/Summer/Hits" through the levels Party, Party/Summer and Party/Summer/Hits.
        // It creates each missing level under the previous level's ID and caches the new ID in ids
        // so later playlists reuse it. Hitting an auto playlist throws, which aborts the whole
        // write before Commit.
        long Ensure(string fullName)
        {
            // A name that is empty or contains only slashes returns 0.
            long parent=0;string current="";
            foreach(var part in fullName.Split('/',StringSplitOptions.RemoveEmptyEntries))
            {
                current=current.Length==0?part:current+"/"+part;var key=PathIdentity.PlaylistKey(current);
                if(_autoPlaylistKeys.Contains(key))throw new InvalidOperationException("Die Auto-Playlist '"+current+"' wird nicht überschrieben.");
                if(!ids.TryGetValue(key,out var found))
                {
                    using var insert=c.CreateCommand();insert.Transaction=tx;
                    insert.CommandText="INSERT INTO Playlists (PlaylistName, ParentPlaylist, IsAutoPlaylist) VALUES ($name,$parent,0); SELECT last_insert_rowid();";
                    insert.Parameters.AddWithValue("$name",part);insert.Parameters.AddWithValue("$parent",parent);found=(long)(insert.ExecuteScalar()??0L);ids[key]=found;
                }
                parent=found;
            }
            return parent;
        }
    }
    public static string Normalize(string field,string value)
    {
        value=value.Trim();
        // Parsing and formatting use the current culture. BPM keeps at most three decimal places,
        // so "128" stays "128".
        if(field=="bpm"&&double.TryParse(value,out var bpm))return bpm.ToString("0.###");
        // A rating is rounded and clamped to 0–100, so "250" becomes "100". Values that are not
        // numeric come back trimmed.
        if(field=="rating"&&double.TryParse(value,out var rating))return Math.Clamp((int)Math.Round(rating),0,100).ToString();
        return value;
    }
    /// <summary>
    /// Climbs parent links recursively and joins the names with "/". For example, Hits under Summer
    /// under Party gives "Party/Summer/Hits". A parent that is missing, or already seen in a cycle,
    /// yields "", so the chain stops at that point.
    /// </summary>
    private static string FullName(long id,HashSet<long>? seen,Dictionary<long,(string Name,long Parent,bool Auto)> raw){seen??=[];if(!raw.TryGetValue(id,out var p)||!seen.Add(id))return"";string parent=p.Parent>0?FullName(p.Parent,seen,raw):"";return parent.Length==0?p.Name:parent+"/"+p.Name;}
}
public static class SyncFields
{
    /// <summary>
    /// ReadTracks looks up each of these keys in its candidates map, so adding a key here also
    /// needs a column candidate there.
    /// </summary>
    public static readonly string[] All={"title","artist","album","genre","comment","bpm","key","rating"};
}
