using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace MonkeyTraktorSync;

public sealed class TraktorRepository
{
    public TraktorRepository(string nmlPath, string? musicRoot = null)
    {
        NmlPath=nmlPath;MusicRoot=musicRoot??"";
    }

    public string NmlPath { get; }
    public string MusicRoot { get; }
    public Dictionary<string,TrackData> Tracks { get; private set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string,PlaylistData> Playlists { get; private set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> UnresolvedSmartPlaylists { get; private set; } = new();
    private XDocument _document=new();
    private readonly HashSet<string> _smartPlaylistKeys=new(StringComparer.OrdinalIgnoreCase);
    // Attributes that go into Values; every other attribute of ENTRY and INFO is a SmartValue.
    private static readonly HashSet<string> ValueAttributes=new(){"TITLE","ARTIST","GENRE","COMMENT","KEY","RANKING"};
    // A smartlist query: conditions $NAME OP "text" or $NAME OP number, joined by AND and OR.
    private const string Condition=@"\$(?<name>\w+)\s*(?<op>%|==|!=|<=|>=|<|>)\s*(?:""(?<value>[^""]*)""|(?<value>-?\d+(?:\.\d+)?))";
    private static readonly Regex Query=new(@"^\s*"+Condition+@"(?:\s+(?<join>AND|OR)\s+"+Condition+@")*\s*$");
    /// <summary>
    /// Tracks must be read before playlists, because playlist entries and smartlists refer to them.
    /// </summary>
    public void Load(IProgress<RepositoryLoadProgress>? progress=null)
    {
        // As with MM5.DB, a missing file is an error and not an empty collection.
        if(!File.Exists(NmlPath))throw new FileNotFoundException("collection.nml wurde nicht gefunden.",NmlPath);
        // Whitespace is kept so that Save leaves the file as Traktor wrote it.
        _document=XDocument.Load(NmlPath,LoadOptions.PreserveWhitespace);
        var keys=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        Tracks=ReadTracks(keys,progress);
        progress?.Report(new RepositoryLoadProgress("Playlists lesen",0,0));
        Playlists=ReadPlaylists(keys);
        MediaMonkeyRepository.ApplyPlaylistCounts(Tracks,Playlists);
        progress?.Report(new RepositoryLoadProgress("Traktor vollständig",1,1));
    }
    private static string Attribute(XElement? element,string name)=>element?.Attribute(name)?.Value??"";
    // NML numbers are invariant ("128.000000"); values in Values are in the current culture, as Normalize parses them.
    private static double? Number(string value)=>double.TryParse(value,NumberStyles.Float,CultureInfo.InvariantCulture,out var n)||double.TryParse(value,NumberStyles.Float,CultureInfo.CurrentCulture,out n)?n:null;
    private static string Scaled(string value,double factor)=>Number(value) is double n?(n*factor).ToString(CultureInfo.CurrentCulture):value;
    /// <summary>
    /// Fills keys with Traktor's own track key (VOLUME+DIR+FILE, as playlist entries hold it) and the track's path key.
    /// </summary>
    private Dictionary<string,TrackData> ReadTracks(Dictionary<string,string> keys,IProgress<RepositoryLoadProgress>? progress)
    {
        var entries=_document.Root?.Element("COLLECTION")?.Elements("ENTRY").ToList()??[];
        var result=new Dictionary<string,TrackData>(StringComparer.OrdinalIgnoreCase);int processed=0;
        foreach(var entry in entries)
        {
            processed++;
            if(processed==1||processed==entries.Count||processed%100==0)progress?.Report(new RepositoryLoadProgress("Collection lesen",processed,entries.Count));
            var location=entry.Element("LOCATION");var info=entry.Element("INFO");
            var(volume,dir,file)=(Attribute(location,"VOLUME"),Attribute(location,"DIR"),Attribute(location,"FILE"));var sourceId=volume+dir+file;
            // Entries whose path cannot be resolved are skipped; among equal keys the first entry wins.
            string display,resolved,key;
            try{display=PathIdentity.FromTraktorLocation(volume,dir,file);resolved=PathIdentity.Resolve(display,MusicRoot);key=resolved.ToUpperInvariant();}catch{continue;}
            if(key.Length==0)continue;
            // RANKING runs from 0 to 255, MM's rating from 0 to 100: 204 gives 80.
            var raw=new Dictionary<string,string>{["title"]=Attribute(entry,"TITLE"),["artist"]=Attribute(entry,"ARTIST"),["album"]=Attribute(entry.Element("ALBUM"),"TITLE"),["genre"]=Attribute(info,"GENRE"),["comment"]=Attribute(info,"COMMENT"),["bpm"]=Scaled(Attribute(entry.Element("TEMPO"),"BPM"),1),["key"]=Attribute(info,"KEY"),["rating"]=Scaled(Attribute(info,"RANKING"),100/255.0)};
            var values=SyncFields.All.ToDictionary(f=>f,f=>MediaMonkeyRepository.Normalize(f,raw[f]),StringComparer.OrdinalIgnoreCase);
            var smart=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            foreach(var a in entry.Attributes().Concat(info?.Attributes()??[]))if(!ValueAttributes.Contains(a.Name.LocalName))smart.TryAdd(a.Name.LocalName,a.Value);
            // PLAYTIME_FLOAT is more precise than PLAYTIME; BITRATE is in bit/s.
            var duration=Number(Attribute(info,"PLAYTIME_FLOAT"))??Number(Attribute(info,"PLAYTIME"))??0;
            var bitrate=(int)Math.Round((Number(Attribute(info,"BITRATE"))??0)/1000);
            var(size,modified)=MediaMonkeyRepository.ReadFileInfo(resolved);
            keys.TryAdd(sourceId,key);
            result.TryAdd(key,new TrackData{Path=key,DisplayPath=display,ResolvedPath=resolved,SourceId=sourceId,DurationSeconds=duration,BitrateKbps=bitrate,FileSizeBytes=size,FileModified=modified,Values=values,SmartValues=smart});
        }
        return result;
    }
    // $ROOT is the top of the playlist tree and no part of any playlist name.
    private static XElement? PlaylistRoot(XDocument document)=>document.Root?.Element("PLAYLISTS")?.Elements("NODE").FirstOrDefault(x=>Attribute(x,"NAME")=="$ROOT");
    private Dictionary<string,PlaylistData> ReadPlaylists(Dictionary<string,string> keys)
    {
        _smartPlaylistKeys.Clear();UnresolvedSmartPlaylists=[];
        var result=new Dictionary<string,PlaylistData>(StringComparer.OrdinalIgnoreCase);
        var root=PlaylistRoot(_document);if(root!=null)Read(root,"");
        return result;
        void Read(XElement folder,string prefix)
        {
            foreach(var node in folder.Element("SUBNODES")?.Elements("NODE")??[])
            {
                // Folder names are joined with "/", as MM's playlist folders are: "Club/Party".
                var name=Attribute(node,"NAME");var full=prefix.Length==0?name:prefix+"/"+name;
                switch(Attribute(node,"TYPE"))
                {
                    case "FOLDER":Read(node,full);break;
                    case "PLAYLIST":
                        // Entries whose key is no track of the collection are dropped.
                        var list=node.Element("PLAYLIST");
                        result[PathIdentity.PlaylistKey(full)]=new PlaylistData{FullName=full,Name=name,SourceId=Attribute(list,"UUID"),IsAuto=false,Tracks=(list?.Elements("ENTRY")??[]).Select(x=>keys.GetValueOrDefault(Attribute(x.Element("PRIMARYKEY"),"KEY"))).OfType<string>().ToList()};break;
                    case "SMARTLIST":
                        // Smartlist keys are recorded even when the filter is unknown, because WritePlaylists relies on them.
                        _smartPlaylistKeys.Add(PathIdentity.PlaylistKey(full));
                        var smart=node.Element("SMARTLIST");var found=Evaluate(Attribute(smart?.Element("SEARCH_EXPRESSION"),"QUERY"));
                        if(found is null){UnresolvedSmartPlaylists.Add(full);break;}
                        result[PathIdentity.PlaylistKey(full)]=new PlaylistData{FullName=full,Name=name,SourceId=Attribute(smart,"UUID"),IsAuto=true,Tracks=found};break;
                }
            }
        }
    }
    /// <summary>
    /// Returns the matching tracks in collection order, or null for an unknown filter. AND binds
    /// first: each OR starts a new group, and a track matches when all conditions of one group hold.
    /// </summary>
    private List<string>? Evaluate(string query)
    {
        var m=Query.Match(query);if(!m.Success)return null;
        var names=m.Groups["name"].Captures;var ops=m.Groups["op"].Captures;var values=m.Groups["value"].Captures;var joins=m.Groups["join"].Captures;
        // A name is known as a SyncFields name in upper case or as a SmartValues name of some track.
        if(names.Any(n=>!SyncFields.All.Contains(n.Value.ToLowerInvariant())&&!Tracks.Values.Any(t=>t.SmartValues.ContainsKey(n.Value))))return null;
        var groups=new List<List<int>>{new()};
        for(int i=0;i<names.Count;i++){if(i>0&&joins[i-1].Value=="OR")groups.Add([]);groups[^1].Add(i);}
        return Tracks.Values.Where(t=>groups.Any(g=>g.All(i=>Matches(Field(t,names[i].Value),ops[i].Value,values[i].Value)))).Select(t=>t.Path).ToList();
    }
    private static string Field(TrackData track,string name)=>SyncFields.All.Contains(name.ToLowerInvariant())?track.Values.GetValueOrDefault(name.ToLowerInvariant(),""):track.SmartValues.GetValueOrDefault(name,"");
    private static bool Matches(string value,string op,string expected)
    {
        if(op=="%")return value.Contains(expected,StringComparison.CurrentCultureIgnoreCase);
        // Numbers compare as numbers where both sides parse; text ignores case.
        var order=Number(value) is double a&&Number(expected) is double b?a.CompareTo(b):string.Compare(value,expected,StringComparison.CurrentCultureIgnoreCase);
        return op switch{"=="=>order==0,"!="=>order!=0,"<"=>order<0,"<="=>order<=0,">"=>order>0,_=>order>=0};
    }
    public (int Written,int Skipped) WritePlaylists(IEnumerable<PlaylistData> desired)
    {
        // The changes go to a copy that replaces the document only when every playlist was written,
        // so a refused call keeps nothing. Only Save changes the file.
        var document=new XDocument(_document);
        var root=PlaylistRoot(document)??throw new InvalidDataException("Die Traktor-Collection hat keine Playlist-Struktur.");
        int written=0,skipped=0;
        foreach(var p in desired)
        {
            // Empty segments are dropped, as in MM's Ensure. Every prefix is checked, so nothing is
            // written at or beneath a smartlist.
            var parts=p.FullName.Split('/',StringSplitOptions.RemoveEmptyEntries);var node=root;string current="";
            for(int i=0;i<parts.Length;i++)
            {
                current=current.Length==0?parts[i]:current+"/"+parts[i];
                if(_smartPlaylistKeys.Contains(PathIdentity.PlaylistKey(current)))throw new InvalidOperationException("Die Smartlist '"+current+"' wird nicht überschrieben.");
                node=Child(node,parts[i],i==parts.Length-1?"PLAYLIST":"FOLDER");
            }
            var list=node.Element("PLAYLIST")!;list.RemoveNodes();
            // Only tracks present in Tracks can be linked, so Load must run first.
            foreach(var path in p.Tracks){if(!Tracks.TryGetValue(path,out var t)){skipped++;continue;}list.Add(new XElement("ENTRY",new XElement("PRIMARYKEY",new XAttribute("TYPE","TRACK"),new XAttribute("KEY",t.SourceId))));}
            list.SetAttributeValue("ENTRIES",list.Elements("ENTRY").Count());
            written++;
        }
        _document=document;
        return(written,skipped);
    }
    /// <summary>
    /// Finds the node of that type and name beneath parent, or creates it and keeps SUBNODES COUNT right.
    /// </summary>
    private static XElement Child(XElement parent,string name,string type)
    {
        var subnodes=parent.Element("SUBNODES");if(subnodes is null){subnodes=new XElement("SUBNODES");parent.Add(subnodes);}
        var found=subnodes.Elements("NODE").FirstOrDefault(x=>Attribute(x,"TYPE")==type&&PathIdentity.PlaylistKey(Attribute(x,"NAME"))==PathIdentity.PlaylistKey(name));
        if(found!=null)return found;
        found=new XElement("NODE",new XAttribute("TYPE",type),new XAttribute("NAME",name),type=="FOLDER"?new XElement("SUBNODES",new XAttribute("COUNT",0)):new XElement("PLAYLIST",new XAttribute("ENTRIES",0),new XAttribute("TYPE","LIST"),new XAttribute("UUID",Guid.NewGuid().ToString("N"))));
        subnodes.Add(found);subnodes.SetAttributeValue("COUNT",subnodes.Elements("NODE").Count());
        return found;
    }
    public void Save()
    {
        // Without indenting, the whitespace kept by Load is written back as it was. No byte order mark.
        using var writer=XmlWriter.Create(NmlPath,new XmlWriterSettings{Encoding=new UTF8Encoding(false)});
        _document.Save(writer);
    }
}
