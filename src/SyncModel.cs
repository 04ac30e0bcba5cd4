/*
 * Defines the data model for matching a MediaMonkey library against a Traktor collection, the path
 * normalization that makes their file paths comparable, the persisted sync state and settings, and
 * the playlist comparison itself. PathIdentity turns drive, UNC, relative, file-URI and Traktor
 * volume/directory paths into one form, resolving links and 8.3 names through the file system
 * where the target exists. SyncEngine.Compare walks every playlist key from both repositories and
 * checks each pair of track lists against each other and against the last agreed lists stored in
 * SyncState. For each mismatch it emits a SyncItem with a proposed Decision. BuildState captures
 * the lists that currently agree, and StateStore persists that state and the settings as JSON
 * under the local application data folder.
 */
using System.IO;
using System.Text;

namespace MonkeyTraktorSync;

/// <summary>
/// Current and Total stay 0 for a step that has no countable progress.
/// </summary>
public sealed record RepositoryLoadProgress(string Step, int Current = 0, int Total = 0);

/// <summary>
/// Values and SmartValues are free string maps; DuplicateRow reads the "artist", "title" and
/// "rating" entries from Values, and a missing entry yields an empty string.
/// </summary>
public sealed class TrackData
{
    public required string Path { get; init; }
    public required string DisplayPath { get; init; }
    public required string SourceId { get; init; }
    public double DurationSeconds { get; init; }
    public int BitrateKbps { get; init; }
    public long FileSizeBytes { get; init; }
    public DateTime? FileModified { get; init; }
    /// <summary>
    /// PlaylistOccurrences and PlaylistNames are settable so they can be filled in after the track
    /// itself is built.
    /// </summary>
    public int PlaylistOccurrences { get; set; }
    public string ResolvedPath { get; init; } = "";
    public List<string> PlaylistNames { get; set; } = [];
    public Dictionary<string, string> Values { get; init; } = [];
    public Dictionary<string, string> SmartValues { get; init; } = [];
}

/// <summary>
/// Wraps one TrackData as a display row inside a duplicate group; every string property is computed
/// from Track on each read, and only MarkedForDeletion is mutable.
/// </summary>
public sealed class DuplicateRow
{
    public int Group { get; init; }
    public required TrackData Track { get; init; }
    public bool MarkedForDeletion { get; set; }
    public string Artist => Track.Values.GetValueOrDefault("artist", "");
    public string Title => Track.Values.GetValueOrDefault("title", "");
    /// <summary>
    /// Under one hour minutes are unpadded, e.g. 245 s gives "4:05"; from 3600 s hours are shown,
    /// e.g. 3725 s gives "1:02:05".
    /// </summary>
    public string Duration { get { var time = TimeSpan.FromSeconds(Track.DurationSeconds); return time.ToString(Track.DurationSeconds >= 3600 ? @"h\:mm\:ss" : @"m\:ss"); } }
    public string Modified => Track.FileModified?.ToString("dd.MM.yyyy HH:mm") ?? "–";
    public string Bitrate => Track.BitrateKbps > 0 ? $"{Track.BitrateKbps} kbit/s" : "–";
    public double RatingValue
    {
        get
        {
            // The rating is parsed invariantly first and then with the current culture, so "80.5"
            // always parses and "80,5" parses only under a comma-decimal culture; a missing or
            // unparsable value reads as 0, and the result is clamped to 0..100.
            var rating = Track.Values.GetValueOrDefault("rating", "");
            if (!double.TryParse(rating, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) &&
                !double.TryParse(rating, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out value))
                return 0;
            return Math.Clamp(value, 0, 100);
        }
    }
    public string Rating
    {
        get
        {
            // Each star is worth 20 points, rounded away from zero: 50 gives 2.5, rounded to 3, so
            // "★★★☆☆"; 0 gives five empty stars.
            var stars = Math.Clamp((int)Math.Round(RatingValue / 20, MidpointRounding.AwayFromZero), 0, 5);
            return new string('★', stars) + new string('☆', 5 - stars);
        }
    }
    public string FileSize => FormatSize(Track.FileSizeBytes);
    /// <summary>
    /// If the only playlist name is "Collection" (trimmed, any case), the count gets an asterisk,
    /// e.g. "1*"; otherwise it is the plain count.
    /// </summary>
    public string Playlists => Track.PlaylistNames.Count == 1 && string.Equals(Track.PlaylistNames[0].Trim(), "Collection", StringComparison.OrdinalIgnoreCase) ? $"{Track.PlaylistOccurrences}*" : Track.PlaylistOccurrences.ToString();
    /// <summary>
    /// Falls back to DisplayPath when no resolved path was set.
    /// </summary>
    public string Path => string.IsNullOrWhiteSpace(Track.ResolvedPath) ? Track.DisplayPath : Track.ResolvedPath;
    /// <summary>
    /// Uses binary units and the current culture's decimal separator: 1536 bytes gives "1.5 KiB"
    /// (or "1,5 KiB"), 5000000 gives "4.77 MiB", and zero or negative sizes give a dash.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes <= 0) return "–";
        if (bytes >= 1024L * 1024 * 1024) return $"{bytes / 1073741824.0:0.00} GiB";
        if (bytes >= 1024L * 1024) return $"{bytes / 1048576.0:0.00} MiB";
        if (bytes >= 1024L) return $"{bytes / 1024.0:0.0} KiB";
        return $"{bytes} B";
    }
}

public sealed class AppSettings
{
    /// <summary>
    /// Root that PathIdentity.ResolveMediaMonkey accepts as musicRoot; empty by default and when no
    /// settings file can be read.
    /// </summary>
    public string MusicRoot { get; set; } = "";
}

public sealed class PlaylistData
{
    public required string FullName { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// An auto playlist makes SyncEngine.Compare force the direction away from its own side, before
    /// any history is consulted.
    /// </summary>
    public bool IsAuto { get; init; }
    public string SourceId { get; init; } = "";
    public List<string> Tracks { get; init; } = [];  // kanonische Dateipfade
}

/// <summary>
/// Conflict is the first member, so it is also the default value of a Decision.
/// </summary>
public enum Decision { Conflict, MediaMonkeyToTraktor, TraktorToMediaMonkey, Ignore }

public sealed class SyncItem : System.ComponentModel.INotifyPropertyChanged
{
    private Decision _decision;
    public required string Kind { get; init; }
    public required string Key { get; init; }
    public required string Name { get; init; }
    public required string MediaMonkey { get; init; }
    public required string Traktor { get; init; }
    /// <summary>
    /// Reason is settable, unlike the other descriptive fields, so a row's explanation can be
    /// replaced after creation.
    /// </summary>
    public required string Reason { get; set; }
    public Decision Decision
    {
        get => _decision;
        // Direction is derived from Decision, so both change notifications are raised here for
        // bound views to refresh the label.
        set { _decision = value; OnPropertyChanged(); OnPropertyChanged(nameof(Direction)); }
    }
    /// <summary>
    /// Any value not listed, including Conflict, is shown as "Konflikt".
    /// </summary>
    public string Direction => Decision switch { Decision.MediaMonkeyToTraktor => "MM → Traktor", Decision.TraktorToMediaMonkey => "Traktor → MM", Decision.Ignore => "Ignorieren", _ => "Konflikt" };
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// With no argument, CallerMemberName supplies the calling property's name, here "Decision".
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
    /// <summary>
    /// Compare does not set Field, so playlist items keep the empty default.
    /// </summary>
    public string Field { get; init; } = "";
}

public sealed class SyncState
{
    /// <summary>
    /// Version defaults to 2, matching the state-v2.json file name used by StateStore.
    /// </summary>
    public int Version { get; set; } = 2;
    public Dictionary<string, Dictionary<string, string>> Tracks { get; set; } = [];
    /// <summary>
    /// Maps a playlist key to its last agreed track list; Compare treats this as the baseline when
    /// both sides differ.
    /// </summary>
    public Dictionary<string, List<string>> Playlists { get; set; } = [];
}

public static class PathIdentity
{
    /// <summary>
    /// Win32 CreateFile arguments: read-attributes access only, sharing read, write and delete,
    /// open only an existing object, and backup semantics so directories can be opened as well as
    /// files.
    /// </summary>
    private const uint FileReadAttributes = 0x80;
    private const uint ShareAll = 0x00000007;
    private const uint OpenExisting = 3;
    private const uint BackupSemantics = 0x02000000;

    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(string name, uint access, uint share, nint security, uint creation, uint flags, nint template);

    /// <summary>
    /// Flags 0 asks for the normalized path with a drive-letter volume name.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandleW(Microsoft.Win32.SafeHandles.SafeFileHandle file, StringBuilder path, uint length, uint flags);

    /// <summary>
    /// Liefert eine kanonische Pfadidentität. Symlinks, Junctions, 8.3-Namen
    /// und Groß-/Kleinschreibung werden nur für die Auswertung normalisiert;
    /// Original- und Zielpfade bleiben beim Import unverändert.
    /// </summary>
    public static string Resolve(string value, string? fallbackRoot = null)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        // Quotes and surrounding whitespace are stripped, %VARIABLES% expanded and forward slashes
        // turned into backslashes before any classification.
        var path = Environment.ExpandEnvironmentVariables(value.Trim().Trim('"')).Replace('/', Path.DirectorySeparatorChar);
        // Anything that parses as an absolute file URI is replaced by its LocalPath.
        if (Uri.TryCreate(path, UriKind.Absolute, out var uri) && uri.IsFile) path = uri.LocalPath;
        string full;
        // A path counts as relative unless it starts with two separators or is fully qualified, so
        // "\Music\a.mp3" and "C:a.mp3" are both treated as relative.
        var relative = !path.StartsWith(new string(Path.DirectorySeparatorChar, 2), StringComparison.Ordinal)
            && !Path.IsPathFullyQualified(path);
        if (relative && !string.IsNullOrWhiteSpace(fallbackRoot))
        {
            var root = Environment.ExpandEnvironmentVariables(fallbackRoot.Trim().Trim('"'));
            // A bare "D:" becomes "D:\" so GetFullPath yields the drive root rather than the
            // current directory on that drive.
            if (root.Length == 2 && char.IsLetter(root[0]) && root[1] == ':') root += Path.DirectorySeparatorChar;
            var rootFull = Path.GetFullPath(root);
            var fromMusicRoot = Path.GetFullPath(Path.Combine(rootFull, path.TrimStart('\\', '/')));
            var rootName = Path.GetFileName(Path.TrimEndingDirectorySeparator(rootFull));
            // With root D:\Music and path "Music\Artist\a.mp3", the path repeats the root's folder
            // name, so D:\Music\Artist\a.mp3 is offered as an alternative to
            // D:\Music\Music\Artist\a.mp3.
            var looksLikePlaylistCollection = !string.IsNullOrWhiteSpace(Path.GetPathRoot(rootFull))
                && path.TrimStart('\\', '/').StartsWith(rootName + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            var fromGlobalRoot = looksLikePlaylistCollection
                ? Path.GetFullPath(Path.Combine(Path.GetPathRoot(rootFull)!, path.TrimStart('\\', '/')))
                : fromMusicRoot;
            // The root-relative candidate wins when it exists or when the drive-root candidate is
            // not an existing file; if neither exists, the root-relative one is kept.
            full = File.Exists(fromMusicRoot) || Directory.Exists(fromMusicRoot) || !File.Exists(fromGlobalRoot) ? fromMusicRoot : fromGlobalRoot;
        }
        else
        {
            // Without a root a relative path is returned almost unchanged and never tied to the
            // process's current directory.
            if (relative) return Path.TrimEndingDirectorySeparator(path);
            full = Path.GetFullPath(path);
        }
        // Missing paths skip the handle lookup and keep their purely lexical full form.
        if (File.Exists(full) || Directory.Exists(full))
        {
            using var handle = CreateFileW(full, FileReadAttributes, ShareAll, nint.Zero, OpenExisting, BackupSemantics, nint.Zero);
            if (!handle.IsInvalid)
            {
                // 32768 characters covers the Win32 extended-length path limit.
                var buffer = new StringBuilder(32768);
                var length = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Capacity, 0);
                // A zero return means failure and a return at or above the capacity means the
                // buffer was too small; in both cases the lexical path is kept.
                if (length > 0 && length < buffer.Capacity) full = buffer.ToString();
            }
        }
        // Windows liefert die Erweiterung "\\?\…" bzw. die UNC-Erweiterung
        // "\\?\UNC\…" zurück. Beides muss vor dem Datenbankvergleich
        // entfernt werden; sonst matchen Traktor und MM nicht.
        if (full.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
            full = @"\\" + full[8..];
        else if (full.StartsWith(@"\\?\", StringComparison.OrdinalIgnoreCase))
            full = full[4..];
        // Trailing separators are dropped so "D:\Music\" and "D:\Music" compare equal, while a
        // root such as "D:\" keeps its separator.
        return Path.TrimEndingDirectorySeparator(full);
    }
    /// <summary>
    /// The uppercase invariant form makes equal paths match regardless of case.
    /// </summary>
    public static string Canonical(string value, string? fallbackRoot = null) => Resolve(value, fallbackRoot).ToUpperInvariant();
    /// <summary>
    /// Drive-absolute and UNC paths go straight to Resolve; anything else is placed under musicRoot
    /// first.
    /// </summary>
    public static string ResolveMediaMonkey(string value, string musicRoot)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        var path = Environment.ExpandEnvironmentVariables(value.Trim().Trim('"')).Replace('/', Path.DirectorySeparatorChar);
        if (Uri.TryCreate(path, UriKind.Absolute, out var uri) && uri.IsFile) path = uri.LocalPath;

        var absoluteWindowsPath = path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/');
        var uncPath = path.StartsWith(@"\\", StringComparison.Ordinal);
        if (absoluteWindowsPath || uncPath) return Resolve(path);

        var trimmed = path.TrimStart();
        // A leading colon is removed, so ":\Music\a.mp3" becomes "Music\a.mp3".
        if (trimmed.StartsWith(":", StringComparison.Ordinal)) trimmed = trimmed[1..];
        trimmed = trimmed.TrimStart('\\', '/');
        // Without a music root the relative remainder is returned without any resolution.
        if (string.IsNullOrWhiteSpace(musicRoot)) return trimmed;

        var root = Environment.ExpandEnvironmentVariables(musicRoot.Trim().Trim('"'));
        // A drive given as "D" or "D:" becomes "D:\".
        if (root.Length == 1 && char.IsLetter(root[0])) root += @":\";
        else if (root.Length == 2 && char.IsLetter(root[0]) && root[1] == ':') root += Path.DirectorySeparatorChar;
        var rootFull = Path.GetFullPath(root);
        var candidate = Path.GetFullPath(Path.Combine(rootFull, trimmed));
        var rootName = Path.GetFileName(Path.TrimEndingDirectorySeparator(rootFull));
        if (!string.IsNullOrWhiteSpace(rootName) && trimmed.StartsWith(rootName + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            var driveRoot = Path.GetPathRoot(rootFull);
            if (!string.IsNullOrWhiteSpace(driveRoot))
            {
                var direct = Path.GetFullPath(Path.Combine(driveRoot, trimmed));
                // MediaMonkey verwendet im MusicRoot-Relativpfad oft den
                // Sammlungsnamen Music, obwohl Music selbst der Unterordner ist.
                // Bestehende Zielpfade haben gegenüber einer bloßen Normalisierung Vorrang.
                if (File.Exists(direct) || !File.Exists(candidate)) candidate = direct;
            }
        }
        // The chosen candidate still passes through Resolve for link, case and prefix
        // normalization.
        return Resolve(candidate);
    }
    public static string CanonicalMediaMonkey(string value, string musicRoot) => ResolveMediaMonkey(value, musicRoot).ToUpperInvariant();
    public static string FromTraktorLocation(string? volume, string? directory, string? file)
    {
        // Directories written with "/:" separators are converted, e.g. volume "C:", directory
        // "/:Music/:Artist/:" and file "a.mp3" become "C:\Music\Artist\a.mp3".
        var relative = (directory ?? "").Replace("/:", Path.DirectorySeparatorChar.ToString()).Replace('/', Path.DirectorySeparatorChar).TrimStart('\\', '/');
        var root = (volume ?? "").Trim().TrimEnd('\\', '/');
        // A bare volume letter gets its colon; an empty volume yields a relative path.
        if (root.Length == 1 && char.IsLetter(root[0])) root += ":";
        return string.IsNullOrWhiteSpace(root) ? Path.Combine(relative, file ?? "") : Path.Combine(root + Path.DirectorySeparatorChar, relative, file ?? "");
    }
    /// <summary>
    /// Segments are split on either slash with empty ones dropped, rejoined with "/", trimmed at
    /// the ends and uppercased: "\Sets\ House/" becomes "SETS/ HOUSE".
    /// </summary>
    public static string PlaylistKey(string value) => string.Join('/', value.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries)).Trim().ToUpperInvariant();
}

public static class StateStore
{
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    public static string AppDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MonkeyTraktorSync");
    public static string BackupDirectory => Path.Combine(AppDirectory, "backups");
    private static string StateFile => Path.Combine(AppDirectory, "state-v2.json");
    private static string SettingsFile => Path.Combine(AppDirectory, "settings.json");

    /// <summary>
    /// A missing, unreadable or invalid file, or JSON null, yields an empty state, so every
    /// playlist then counts as a first comparison.
    /// </summary>
    public static SyncState Load()
    {
        try { return System.Text.Json.JsonSerializer.Deserialize<SyncState>(File.ReadAllText(StateFile), JsonOptions) ?? new(); }
        catch { return new(); }
    }
    /// <summary>
    /// The old state file is replaced only after the new content is fully written to the temporary
    /// file, then moved over it with overwrite.
    /// </summary>
    public static void Save(SyncState state)
    {
        Directory.CreateDirectory(AppDirectory);
        var temp = StateFile + ".tmp";
        File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(state, JsonOptions));
        File.Move(temp, StateFile, true);
    }
    public static AppSettings LoadSettings()
    {
        try { return System.Text.Json.JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsFile), JsonOptions) ?? new(); }
        catch { return new(); }
    }
    public static void SaveSettings(AppSettings settings)
    {
        Directory.CreateDirectory(AppDirectory);
        var temp = SettingsFile + ".tmp";
        File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(settings, JsonOptions));
        File.Move(temp, SettingsFile, true);
    }
    /// <summary>
    /// Copies source into the backups folder as prefix_yyyyMMdd_HHmmss plus its extension, using
    /// local time; overwrite is off, so a second backup with the same prefix in the same second
    /// throws.
    /// </summary>
    public static string Backup(string source, string prefix)
    {
        Directory.CreateDirectory(BackupDirectory);
        var destination = Path.Combine(BackupDirectory, $"{prefix}_{DateTime.Now:yyyyMMdd_HHmmss}{Path.GetExtension(source)}");
        File.Copy(source, destination, false);
        return destination;
    }
}

public static class SyncEngine
{
    /// <summary>
    /// Returns one SyncItem per playlist that differs, in sorted key order; matching playlists
    /// produce nothing.
    /// </summary>
    public static List<SyncItem> Compare(MediaMonkeyRepository mm, TraktorRepository traktor, SyncState state)
    {
        var changes = new List<SyncItem>();
        foreach (var key in mm.Playlists.Keys.Union(traktor.Playlists.Keys, StringComparer.OrdinalIgnoreCase).Order())
        {
            mm.Playlists.TryGetValue(key, out var mmPlaylist); traktor.Playlists.TryGetValue(key, out var trPlaylist);
            var mmTracks = mmPlaylist?.Tracks ?? [];
            var trTracks = trPlaylist?.Tracks ?? [];
            // Lists are compared in order and ignoring case, so a reordering alone counts as a
            // difference.
            if (mmPlaylist is null || trPlaylist is null || !mmTracks.SequenceEqual(trTracks, StringComparer.OrdinalIgnoreCase))
            {
                state.Playlists.TryGetValue(key, out var old);
                Decision decision;
                string reason;
                // Auto playlists take precedence over history; if both sides are auto, Traktor's
                // rule wins.
                if (trPlaylist?.IsAuto == true) { decision = Decision.TraktorToMediaMonkey; reason = "Intelligente Traktor-Playlist → statische MM-Playlist"; }
                else if (mmPlaylist?.IsAuto == true) { decision = Decision.MediaMonkeyToTraktor; reason = "Intelligente MM-Playlist → statische Traktor-Playlist"; }
                else if (old is null) { decision = Decision.Conflict; reason = "Erster Abgleich"; }
                else
                {
                    // A side that is missing or differs from the baseline counts as changed:
                    // baseline [a,b], MediaMonkey [a,b,c] and Traktor [a,b] give
                    // MediaMonkeyToTraktor.
                    bool mmChanged = mmPlaylist is null || !mmTracks.SequenceEqual(old, StringComparer.OrdinalIgnoreCase);
                    bool trChanged = trPlaylist is null || !trTracks.SequenceEqual(old, StringComparer.OrdinalIgnoreCase);
                    (decision, reason) = mmChanged && !trChanged ? (Decision.MediaMonkeyToTraktor, "Nur MediaMonkey geändert")
                        : trChanged && !mmChanged ? (Decision.TraktorToMediaMonkey, "Nur Traktor geändert")
                        : (Decision.Conflict, "Beide Seiten geändert");
                }
                // The name prefers MediaMonkey's full name; each side shows its track count or
                // "fehlt" when absent.
                changes.Add(new SyncItem { Kind = "Playlist", Key = key, Name = mmPlaylist?.FullName ?? trPlaylist?.FullName ?? key, MediaMonkey = mmPlaylist is null ? "fehlt" : $"{mmTracks.Count} Titel", Traktor = trPlaylist is null ? "fehlt" : $"{trTracks.Count} Titel", Decision = decision, Reason = reason });
            }
        }
        return changes;
    }
    /// <summary>
    /// Only playlists present on both sides with identical lists are recorded, as a copy of the
    /// MediaMonkey list; Tracks stays empty.
    /// </summary>
    public static SyncState BuildState(MediaMonkeyRepository mm, TraktorRepository traktor)
    {
        var state = new SyncState();
        foreach (var key in mm.Playlists.Keys.Intersect(traktor.Playlists.Keys, StringComparer.OrdinalIgnoreCase))
        {
            var mmTracks = mm.Playlists[key].Tracks;
            var trTracks = traktor.Playlists[key].Tracks;
            if (mmTracks.SequenceEqual(trTracks, StringComparer.OrdinalIgnoreCase)) state.Playlists[key] = mmTracks.ToList();
        }
        return state;
    }
}
