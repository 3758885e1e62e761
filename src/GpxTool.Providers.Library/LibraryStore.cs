using System.Collections.Concurrent;
using System.IO;
using System.Timers;
using GpxTool.Gpx;
using GpxTool.Providers.Strings;
using Timer = System.Timers.Timer;

namespace GpxTool.Providers.Library;

/// <summary>
/// The contents of the library root: what is in it, read once and kept until something there changes.
/// <see cref="Files"/> is a snapshot that is read without a disk access, and the watcher settles a burst
/// of events into one rescan, behind which the old snapshot stands until the new one is ready.
/// </summary>
public sealed class LibraryStore : IDisposable
{
    /// <summary>
    /// The file extensions the library lists: gpx, mbtiles and those of every foreign format.
    /// </summary>
    public static readonly string[] Extensions =
        ["gpx", "mbtiles", .. ForeignFormats.All.Select(f => f.Extension)];

    /// <summary>
    /// Guards only the swap of _files and _folders; readers get the whole old or whole new lists,
    /// never a mix.
    /// </summary>
    private readonly System.Threading.Lock _gate = new();
    /// <summary>
    /// Held through a whole rescan, so that a second one waits for the first and cannot be
    /// overtaken by it.
    /// </summary>
    private readonly System.Threading.Lock _scanning = new();
    private readonly FileSystemWatcher? _watcher;
    private readonly FileSystemWatcher? _folderWatcher;
    private readonly Timer _settle;
    private readonly string[] _leaveOut;
    private List<LibraryFile> _files = [];
    private IReadOnlyList<string> _folders = [];

    /// <summary>
    /// The root must exist; leaveOut entries are normalised to forward slashes without leading or
    /// trailing slashes, so "a\b\" matches as "a/b".
    /// </summary>
    public LibraryStore(string root, bool watch = true, IReadOnlyList<string>? leaveOut = null)
    {
        Root = Path.GetFullPath(root);
        if (!Directory.Exists(Root))
            throw new DirectoryNotFoundException(Root);
        _leaveOut = [.. (leaveOut ?? []).Select(l => l.Replace('\\', '/').Trim('/'))];
        // AutoReset off: each burst ends in one Elapsed, 250 ms after its last event.
        _settle = new Timer(250) { AutoReset = false };
        // Runs on a timer thread, so Changed fires off the caller's thread.
        _settle.Elapsed += (_, _) => { Rescan(); Changed?.Invoke(); };

        FileSystemWatcher Watch(NotifyFilters notify)
        {
            var result = new FileSystemWatcher(Root) { IncludeSubdirectories = true, NotifyFilter = notify };
            result.Created += OnChanged;
            result.Deleted += OnChanged;
            result.Changed += OnChanged;
            result.Renamed += OnChanged;
            // Events lost with the error are made up for by a rescan.
            result.Error += (_, e) => { Console.WriteLine("[library] watcher stopped: " + e.GetException().Message); _settle.Stop(); _settle.Start(); };
            return result;
        }

        // The first scan runs before any watcher starts, so Files is filled even when watch is
        // false.
        Rescan();
        if (!watch)
            return;
        // Files: a burst of events is settled into one rescan.
        _watcher = Watch(NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite);
        // Filters hold extensions only, so a change to any other file raises no event.
        foreach (string ext in Extensions)
            _watcher.Filters.Add("*." + ext);
        _watcher.EnableRaisingEvents = true;
        // Folders get their own watcher, which settles into the rescan too, but unfiltered: the file
        // watcher's filters match no folder name. It reports folder name changes only.
        _folderWatcher = Watch(NotifyFilters.DirectoryName);
        _folderWatcher.EnableRaisingEvents = true;
    }

    /// <summary>The library root, absolute.</summary>
    public string Root { get; }

    /// <summary>The library as of the last scan, in path order. Always a snapshot, never a file access.</summary>
    public IReadOnlyList<LibraryFile> Files
    {
        get
        {
            using (_gate.EnterScope())
                return _files;
        }
    }

    /// <summary>Every folder of the library, as paths relative to the root, in alphabetical order.</summary>
    public IReadOnlyList<string> Folders
    {
        get
        {
            using (_gate.EnterScope())
                return _folders;
        }
    }

    /// <summary>
    /// The spine of a compound folder: the track file, no variant itself, that the folder is named for.
    /// <c>null</c> when the folder holds no such file or no variant.
    /// </summary>
    public LibraryFile? SpineOf(string folder)
    {
        var name = Path.GetFileName(folder);
        // Folder is compared case-insensitively, so "Alps" and "alps" count as the same folder.
        var members = Files.Where(f => f.Folder.Equals(folder, StringComparison.OrdinalIgnoreCase)).ToList();
        var spine = members.FirstOrDefault(f => f.Kind == LibraryFileKind.Track
            && !f.IsVariant && f.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        // A folder with a matching spine but no variant yields null, so a single track file is
        // never treated as a family.
        return spine != null && members.Any(f => f.IsVariant) ? spine : null;
    }

    /// <summary>
    /// The files that go with <paramref name="path"/>, spine first, taken from the snapshot: the spine and
    /// every variant in its folder when <paramref name="path"/> is one of them, its own entry alone
    /// otherwise, and none when the library does not list it.
    /// </summary>
    public IReadOnlyList<LibraryFile> FamilyOf(string path)
    {
        var full = Path.GetFullPath(path);
        // Both sides go through GetFullPath, so a relative or oddly written path still finds its
        // entry.
        var file = Files.FirstOrDefault(f => Path.GetFullPath(f.Path).Equals(full, StringComparison.OrdinalIgnoreCase));
        if (file == null)
            return [];
        var spine = SpineOf(file.Folder);
        // A file in a family folder that is neither the spine nor a variant stands alone.
        if (spine == null || file != spine && !file.IsVariant)
            return [file];
        List<LibraryFile> family = [spine];
        family.AddRange(Files.Where(f => f.IsVariant
            && f.Folder.Equals(file.Folder, StringComparison.OrdinalIgnoreCase)));
        return family;
    }

    /// <summary>
    /// Fires after a burst of changes has been settled into a rescan, on a background thread.
    /// </summary>
    public event Action? Changed;

    private void OnChanged(object sender, FileSystemEventArgs e)
    {
        // A rename out of a hidden or excluded place counts through its old path, so the file that
        // appears still triggers a rescan.
        bool shown = Shown(e.FullPath) || (e is RenamedEventArgs r && Shown(r.OldFullPath));
        if (!shown)
            return;
        // Stop then Start restarts the 250 ms wait, so events 100 ms apart keep postponing the
        // rescan until they pause.
        _settle.Stop();
        _settle.Start();
    }

    public void Rescan()
    {
        using var scanning = _scanning.EnterScope();
        // The disk is read outside _gate; readers keep the old snapshot during the whole scan.
        var files = Extensions
            .SelectMany(e => Directory.EnumerateFiles(Root, "*." + e, SearchOption.AllDirectories))
            .Where(Shown)
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .Select(Read)
            .ToList();
        var folders = Directory.EnumerateDirectories(Root, "*", SearchOption.AllDirectories)
            .Where(Shown)
            .Select(p => Path.GetRelativePath(Root, p))
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .ToList();
        using (_gate.EnterScope())
        {
            _files = files;
            _folders = folders;
        }
    }

    /// <summary>
    /// False for anything under a <c>.</c> folder, counted whatever its depth, and for whatever
    /// <see cref="_leaveOut"/> names, together with everything beneath it.
    /// </summary>
    private bool Shown(string path)
    {
        var relative = Path.GetRelativePath(Root, path).Replace('\\', '/');
        // Any segment starting with a dot hides the path, so "a/.git/b.gpx" is left out; "a/b"
        // leaves out "a/b/c.gpx" but not "a/bc.gpx".
        return !relative.Split('/').Any(segment => segment.StartsWith('.'))
            && !_leaveOut.Any(l => relative.Equals(l, StringComparison.OrdinalIgnoreCase)
                || relative.StartsWith(l + "/", StringComparison.OrdinalIgnoreCase));
    }

    private LibraryFile Read(string path)
    {
        var info = new FileInfo(path);
        var relative = Path.GetRelativePath(Root, path);
        // Map files are listed by size and date only, never opened.
        if (path.EndsWith(".mbtiles", StringComparison.OrdinalIgnoreCase))
            return new LibraryFile(path, relative, info.Exists ? info.Length : 0, info.LastWriteTimeUtc,
                LibraryFileKind.Map, [], 0, true, null);
        try
        {
            var document = GpxDocument.Load(path);
            var mapped = new GpxTrackMapper().Read(document);
            var tracks = mapped
                .Select(m => new TrackSummary(m.Track.Name, m.Track.Count, Core.Figures.Of(m.Track, Core.Figures.DefaultClimbThresholdMetres)))
                .ToList();
            var waypoints = document.Xml.Descendants()
                .Count(e => e.Name.LocalName == "wpt");
            return new LibraryFile(path, relative, info.Length, info.LastWriteTimeUtc,
                tracks.Count > 0 ? LibraryFileKind.Track
                : waypoints == 0 && !(ForeignFormats.Of(path)?.OnlyWaypoints ?? false) ? LibraryFileKind.Empty
                : LibraryFileKind.Waypoints, tracks, waypoints, document.IsFormatted, null)
                // A file is a variant when any of its tracks carries a variant mark.
                { IsVariant = mapped.Any(m => m.Track.Variant != null) };
        }
        catch (Exception ex)
        {
            // Any failure to load or map gives an Unreadable entry instead of stopping the scan, a
            // file gone since it was listed too.
            return new LibraryFile(path, relative, info.Exists ? info.Length : 0, info.LastWriteTimeUtc,
                LibraryFileKind.Unreadable, [], 0, false, Describe(path, ex));
        }
    }

    private static Refusal Describe(string path, Exception ex)
    {
        try
        {
            // The file is read again to tell an empty file or an all-zero file apart from other
            // load errors.
            var bytes = File.ReadAllBytes(path);
            if (bytes.Length == 0)
                return new Refusal(Reasons.Empty);
            if (Array.TrueForAll(bytes, b => b == 0))
                return new Refusal(Reasons.Lost, bytes.Length);
        }
        catch (Exception again)
        {
            // When the second read also fails, its error is the one reported.
            ex = again;
        }
        // A Refusal thrown while loading keeps its own message.
        return ex as Refusal ?? new Refusal(ex, Reasons.SystemSaid, ex.Message);
    }

    public void Dispose()
    {
        _watcher?.Dispose();
        _folderWatcher?.Dispose();
        _settle.Dispose();
    }
}
