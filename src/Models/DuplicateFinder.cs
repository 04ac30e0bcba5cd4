namespace MonkeyTraktorSync.Models;

public static class DuplicateFinder
{
    /// <summary>
    /// Tracks with the same artist and title (trimmed, ignoring case) whose lengths lie within 2 seconds of the
    /// group's first, shortest track form a group. Tracks without artist or title are not compared. Only groups
    /// of two or more are returned, numbered in order of artist and title, each group's rows by length.
    /// </summary>
    public static List<DuplicateRow> Find(IEnumerable<TrackData> tracks)
    {
        var rows=new List<DuplicateRow>();int group=0;
        var named=tracks.Select(t=>(Track:t,Artist:t.Values.GetValueOrDefault("artist","").Trim(),Title:t.Values.GetValueOrDefault("title","").Trim())).Where(x=>x.Artist.Length>0&&x.Title.Length>0);
        foreach(var same in named.GroupBy(x=>(x.Artist.ToUpperInvariant(),x.Title.ToUpperInvariant())).OrderBy(x=>x.Key.Item1,StringComparer.CurrentCultureIgnoreCase).ThenBy(x=>x.Key.Item2,StringComparer.CurrentCultureIgnoreCase))
        {
            var sorted=same.Select(x=>x.Track).OrderBy(x=>x.DurationSeconds).ToList();
            for(int i=0;i<sorted.Count;)
            {
                // The small tolerance keeps 254.1 s and 256.1 s, exactly 2 s apart, from failing on rounding.
                var first=sorted[i].DurationSeconds;var members=sorted.Skip(i).TakeWhile(x=>x.DurationSeconds-first<=2+1e-9).ToList();i+=members.Count;
                if(members.Count>1){group++;rows.AddRange(members.Select(x=>new DuplicateRow{Group=group,Track=x}));}
            }
        }
        return rows;
    }
}
