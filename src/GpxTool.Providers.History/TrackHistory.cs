using LibGit2Sharp;
using GpxTool.Providers.Strings;

namespace GpxTool.Providers.History;

/// <summary>
/// What a folder holds, as seen by the marker file it carries. Drives what
/// <see cref="TrackHistory.OpenOrCreate"/> does and what the app says: each
/// case asks for a different decision.
/// </summary>
public enum LibraryState
{
    /// <summary>Our marker, this version or an older one; ready to open.</summary>
    Ours,
    /// <summary>Our marker, a newer version wrote it; opening would rewrite it DOWN.</summary>
    Newer,
    /// <summary>Not ours at all: another program's repository.</summary>
    Foreign,
    /// <summary>The marker is gone but the repository underneath is ours: versions are intact.</summary>
    HistoryLost,
    /// <summary>Nothing recognisable in the folder.</summary>
    Fresh,
    /// <summary>The marker exists but could not be read: access problem or damage.</summary>
    Missing,
    /// <summary>The store exists but cannot be read (marker itself unreadable).</summary>
    Unreadable,
}

/// <summary>
/// Per-folder version history for GPS tracks: a real git repository with a
/// few rules (byte-exact storage, our marker file), so a library is still a
/// plain folder that any git tool opens.
/// </summary>
public sealed class TrackHistory : IDisposable
{
    /// <summary>
    /// What the app calls a track file. Only these are versioned and picked up
    /// as arrivals; everything else in the folder is left out of the history.
    /// </summary>
    public static readonly string[] TrackFileExtensions =
        ["gpx", "fit", "tcx", "kml", "kmz", "trk", "rte", "wpt"];

    private readonly Repository _repo;
    private readonly Signature _who;

    /// <summary>
    /// How the folder's .gitignore began when an older version wrote all of it,
    /// and the lines that enclose our block in it, now and under its old name.
    /// </summary>
    private const string IgnoreMarker = "# Written by gpx-tool.";
    private const string BlockStart = "# >>> unigpx";
    private const string BlockEnd = "# <<< unigpx";
    private const string OldBlockStart = "# >>> gpx-tool";
    private const string OldBlockEnd = "# <<< gpx-tool";

    /// <summary>
    /// Where a version's NAME lives: a git note, not the commit message.
    /// </summary>
    private const string NamesNamespace = "unigpx-names";

    private const string MovedMark = "[moved] ";
    private const string NamedMark = "[named] ";

    /// <summary>
    /// Marks a version that holds the app's unsaved edits to a file rather than
    /// what was on disk.
    /// </summary>
    private const string UnsavedMark = "[unsaved] ";

    private readonly object _gate = new();

    /// <summary>False once <see cref="Dispose"/> has run: later work must stop,
    /// not touch the native repository.</summary>
    public bool IsOpen { get; private set; } = true;

    private TrackHistory(Repository repo, string root, bool created)
    {
        _repo = repo;
        Root = root;
        WasCreated = created;
        // Only the name and email are reused. Each version gets a fresh signature with its own
        // time.
        _who = new Signature("UniGpx", "unigpx@localhost", DateTimeOffset.Now);
    }

    /// <summary>Absolute path of the folder whose history this is.</summary>
    public string Root { get; }

    /// <summary>True when this call created the history, false when it opened an existing one.</summary>
    public bool WasCreated { get; }

    /// <summary>
    /// Opens the history stored in <paramref name="libraryRoot"/>, or creates it
    /// if the folder has none yet. Every other state of the folder raises
    /// <see cref="Refusal"/>.
    /// </summary>
    public static TrackHistory OpenOrCreate(string libraryRoot)
    {
        // A full path keeps Root stable for the relative paths computed later.
        var root = Path.GetFullPath(libraryRoot);
        var status = LibraryMarker.Inspect(root);
        return status.State switch
        {
            LibraryState.Ours => Open(root),
            LibraryState.HistoryLost or LibraryState.Fresh => Create(root),
            LibraryState.Foreign => throw new Refusal(Reasons.ForeignRepository, root),
            LibraryState.Newer => throw new Refusal(Reasons.NewerLibrary, root, status.Format, LibraryMarker.Format),
            LibraryState.Missing => throw new Refusal(Reasons.LibraryMissing, root),
            _ => throw new Refusal(Reasons.LibraryUnreadable, root, status.Detail),
        };
    }

    /// <summary>
    /// Takes the folder's existing repository as it stands, ours or another
    /// program's, and makes it ours: writes our marker and the repository rules.
    /// </summary>
    /// <exception cref="Refusal">("Reason.NothingToAdopt")</exception>
    public static TrackHistory Adopt(string libraryRoot)
    {
        var root = Path.GetFullPath(libraryRoot);
        if (!LibraryMarker.HasRepositoryAt(root))
            throw new Refusal(Reasons.NothingToAdopt, root);
        // The marker is written before the repository is opened and its rules are written.
        LibraryMarker.Write(root);
        TrackHistory adopted = new(new(root), root, false);
        adopted.WriteRepositoryRules();
        return adopted;
    }

    /// <summary>
    /// Starts a new history in the folder. A repository already there is set
    /// aside first; the second value is what setting it aside returned, or null
    /// when there was none.
    /// </summary>
    public static (TrackHistory, string?) StartFresh(string libraryRoot)
    {
        var root = Path.GetFullPath(libraryRoot);
        // Whatever was there is moved away before Init, so the new history starts empty. What
        // SetAside returns is handed back as is.
        var setAside = LibraryMarker.HasRepositoryAt(root) ? LibraryMarker.SetAside(root) : null;
        return (Create(root), setAside);
    }

    /// <summary>Opens the folder's existing history and brings its repository rules up to date.</summary>
    private static TrackHistory Open(string root)
    {
        TrackHistory history = new(new(root), root, false);
        history.WriteRepositoryRules();
        return history;
    }

    /// <summary>Sets up the repository folder and everything the app keeps in it.</summary>
    private static TrackHistory Create(string root)
    {
        Repository.Init(root);
        LibraryMarker.Write(root);
        TrackHistory history = new(new(root), root, true);
        history.WriteRepositoryRules();
        return history;
    }

    /// <summary>
    /// Whatever the folder's own .gitignore already holds, ours dealt with,
    /// the rest handed through untouched in the user's own words. Empty
    /// when nothing of theirs is left, so a repository with nothing else
    /// gets exactly the lines it always got.
    /// </summary>
    private static string OwnersLines(string existing)
    {
        // A .gitignore written whole by an older version holds nothing of the
        // user's: it is replaced entirely.
        if (existing.StartsWith(IgnoreMarker, StringComparison.Ordinal)) return "";

        var rest = existing;
        // Ours, wherever it came from: the current block's name and the one
        // it had before. An unclosed block removes to the end of the file.
        foreach (var (start, end) in new[] { (BlockStart, BlockEnd), (OldBlockStart, OldBlockEnd) })
        {
            var open = rest.IndexOf(start, StringComparison.Ordinal);
            if (open < 0) continue;
            var close = rest.IndexOf(end, open, StringComparison.Ordinal);
            // The cut runs through the end line's own newline. For "a\n# >>> unigpx\n*\n# <<<
            // unigpx\nb" only "a\nb" remains. With no end line, everything from the start line
            // onwards goes.
            var after = close >= 0
                ? (rest.IndexOf('\n', close) is var line && line >= 0 ? line + 1 : rest.Length)
                : rest.Length;
            // The text before the block and the text after its end line are joined again. The
            // current name is handled before the old one, so a file holding both loses both.
            rest = rest[..open] + rest[after..];
        }
        rest = rest.Trim('\r', '\n');
        // The leading newline puts a blank line between our block, which already ends in a
        // newline, and the user's lines. A lone trailing newline is added back after trimming.
        return rest.Length == 0 ? "" : "\n" + rest + "\n";
    }

    /// <summary>
    /// Writes everything repository-wide that a track editor needs: files stay
    /// as they came in (no line-ending conversion), the folder admits track
    /// files and our rule files, and our marker is certain to be there. Re-run
    /// at open so the rules stay up to date.
    /// </summary>
    private void WriteRepositoryRules()
    {
        var ignore = Path.Combine(Root, ".gitignore");
        // Admit only what we keep: track formats, our marker, the repository
        // rules, and directories to look inside. Our block comes first and the
        // user's own lines after it: the last line matching a path decides, so
        // theirs win over ours.
        List<string> fence = [BlockStart + " - the track files are versioned; everything else in this folder is",
            "# yours and left alone, map exports and databases especially. Kept up to date by the",
            "# app: put your own lines below the block, where they win over it."];
        fence.AddRange(["*", "!*/"]);
        fence.AddRange(TrackFileExtensions.Select(e => "!*." + e));
        fence.Add("!.gitignore");
        fence.Add("!.gitattributes");
        fence.Add("!" + LibraryMarker.FileName);
        fence.Add(BlockEnd);
        fence.Add("");
        // The empty last entry makes the joined block end in a newline, so the user's lines start
        // on a line of their own.
        var block = string.Join('\n', [.. fence]);
        var existing = File.Exists(ignore) ? File.ReadAllText(ignore) : "";
        // Our block is kept up to date; any lines of the user's are carried
        // over after it unchanged.
        var wanted = block + OwnersLines(existing);
        // Written only when the text differs, so an open with nothing to change leaves the file
        // untouched and files no new version.
        if (existing != wanted) File.WriteAllText(ignore, wanted);

        var attributes = Path.Combine(Root, ".gitattributes");
        if (!File.Exists(attributes)) File.WriteAllText(attributes, string.Join('\n',
            ["# Written by UniGpx. Tracks are stored byte for byte: no line-ending",
             "# conversion in either direction. The library holds both kinds and every file",
             "# has to come back exactly as it went in.",
             "* -text", ""]));

        // Goes with "* -text" in .gitattributes. Both are needed to keep bytes exact whatever the
        // machine's git settings are.
        _repo.Config.Set("core.autocrlf", false);
        var marker = Path.Combine(Root, LibraryMarker.FileName);
        if (!File.Exists(marker)) LibraryMarker.Write(Root);

        // Two separate versions. Commit returns null for paths that are unaltered, so reopening an
        // up-to-date library adds no versions.
        Commit(new[] { ignore, marker }, "Set up the library history");
        Commit([attributes], "Store tracks byte for byte");
    }

    /// <summary>Files a track that appeared without the app being asked to file it.</summary>
    /// <returns>What was filed away; null when nothing changed.</returns>
    public TrackVersion? RecordAsArrived(string filePath) =>
        Commit([filePath], "Added " + Path.GetFileNameWithoutExtension(filePath) + ", as it arrived");

    /// <summary>
    /// Files every track file the history does not know yet: one whose content
    /// the index holds under a path that is gone as a move, the rest as arrivals.
    /// </summary>
    public IReadOnlyList<TrackVersion> RecordArrivals()
    {
        lock (_gate)
        {
            if (!IsOpen) return [];
            return Arrivals();
        }
    }

    /// <summary>What RecordArrivals does, already under the lock.</summary>
    private List<TrackVersion> Arrivals()
    {
        List<TrackVersion> versions = [];

        // Top-level directories whose names start with a dot are skipped, which keeps .git out of
        // the walk. Files directly in the root are listed on their own below.
        var all = Directory.EnumerateDirectories(Root)
            .Where(d => !Path.GetFileName(d).StartsWith('.'))
            .SelectMany(d => Directory.EnumerateFiles(d, "*", SearchOption.AllDirectories));

        foreach (var path in Directory.EnumerateFiles(Root).Concat(all))
        {
            // Only track extensions, compared without case, and only paths the index does not hold
            // yet. Anything already known is left to the other recording calls.
            if (!TrackFileExtensions.Contains(Path.GetExtension(path).TrimStart('.'), StringComparer.OrdinalIgnoreCase)
             || _repo.Index[Relative(path)] is not null) continue;

            // Checked before treating the file as an arrival, so a file that only moved keeps its
            // history under one version that holds both paths.
            var was = MovedFrom(path);
            if (was is not null)
            {
                // Staging the vanished old path removes it from the index, so the version records
                // a removal and an addition together.
                if (Commit([was, path], MovedMark + "Moved " + Path.GetFileNameWithoutExtension(was) + " to " + Path.GetFileNameWithoutExtension(path)) is { } moved)
                    versions.Add(moved);
            }
            else if (RecordAsArrived(path) is { } arrived)
                versions.Add(arrived);
        }

        return versions;
    }

    // Where the file came from: an indexed path with the same content that is
    // no longer on disk, or null when there is none.
    private string? MovedFrom(string path)
    {
        // Hashing the file this way also writes the blob into the object database. Only its id is
        // used here.
        var blob = _repo.ObjectDatabase.CreateBlob(path).Id;
        foreach (var entry in _repo.Index)
        {
            if (entry.Id != blob) continue;
            var candidate = Path.Combine(Root, entry.Path);
            // Only the first indexed entry with the same content whose file is gone counts. A copy
            // whose original is still on disk is an arrival.
            if (!File.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>Files a track after it was standardised for editing.</summary>
    public TrackVersion? RecordFormatted(string filePath) =>
        Commit([filePath], "Standardised " + Path.GetFileNameWithoutExtension(filePath) + " for editing");

    // A rename is filed as a move: the old and the new path in one version.
    public TrackVersion? RecordRename(string was, string now) =>
        Commit([was, now], MovedMark + "Renamed " + Path.GetFileNameWithoutExtension(was) + " to " + Path.GetFileNameWithoutExtension(now));

    public bool Name(string versionId, string name)
    {
        lock (_gate)
        {
            // Once disposed, naming does nothing and reports false.
            if (!IsOpen) return false;
            // An unknown version id gives false and writes no note.
            if (_repo.Lookup<Commit>(versionId) is not { } commit) return false;

            Signature signature = new(_who.Name, _who.Email, DateTimeOffset.Now);
            _repo.Notes.Add(commit.Id, name, signature, signature, NamesNamespace);
            return true;
        }
    }

    public TrackVersion? Record(string filePath, string description, bool named = false) =>
        Commit([filePath], description, named);

    /// <summary>
    /// Files the app's unsaved edits to a file: the given content goes straight
    /// into the index and into a version marked as unsaved, without touching the
    /// file on disk.
    /// </summary>
    /// <returns>The version; null when the index already holds this content, or the history is gone.</returns>
    public TrackVersion? RecordUnsaved(string filePath, byte[] content, string description)
    {
        lock (_gate)
        {
            if (!IsOpen) return null;
            var relative = Relative(filePath);
            using MemoryStream stream = new(content, false);
            var blob = _repo.ObjectDatabase.CreateBlob(stream);
            // The same content already indexed means no new version.
            if (_repo.Index[relative]?.Id == blob.Id) return null;

            // The blob goes into the index without touching the working file, so the disk copy
            // then differs from the index. Unsaved relies on this, reading such files as modified
            // in the working folder.
            _repo.Index.Add(blob, relative, Mode.NonExecutableFile);
            _repo.Index.Write();

            var when = DateTimeOffset.Now;
            Signature signature = new(_who.Name, _who.Email, when);
            var commit = _repo.Commit(UnsavedMark + description, signature, signature, new() { AllowEmptyCommit = false });
            return new(commit.Sha, when, description, false, false, true);
        }
    }

    /// <summary>Files changed on disk whose latest version holds unsaved edits, with that version.</summary>
    public IReadOnlyList<(string Path, TrackVersion Version)> Unsaved()
    {
        lock (_gate)
        {
            if (!IsOpen) return [];

            // One pass over the log: every path an unsaved version touched.
            var touched = new HashSet<string>(StringComparer.Ordinal);
            // Walks the whole log once, collecting every path any unsaved version changed.
            foreach (var commit in _repo.Commits)
            {
                if (commit.MessageShort.StartsWith(UnsavedMark, StringComparison.Ordinal))
                    foreach (var change in _repo.Diff.Compare<TreeChanges>(commit.Parents.FirstOrDefault()?.Tree, commit.Tree))
                        touched.Add(change.Path);
            }

            List<(string, TrackVersion)> found = [];
            foreach (var status in _repo.RetrieveStatus(new StatusOptions { IncludeUntracked = false }))
                if (status.State == FileStatus.ModifiedInWorkdir && touched.Contains(status.FilePath))
                {
                    // Only the newest version touching the path counts. If a later ordinary
                    // version exists, the unsaved edits are no longer the latest and the file is
                    // not reported.
                    var last = _repo.Commits.QueryBy(status.FilePath, new CommitFilter { SortBy = CommitSortStrategies.Topological })
                        .Select(e => e.Commit).FirstOrDefault();
                    if (last?.MessageShort.StartsWith(UnsavedMark, StringComparison.Ordinal) == true)
                        found.Add((Path.Combine(Root, status.FilePath.Replace('/', Path.DirectorySeparatorChar)), Describe(last)));
                }

            return found;
        }
    }

    /// <summary>
    /// Files a track as it is on disk, setting aside the unsaved edits to it.
    /// </summary>
    public TrackVersion? SetAside(string filePath) =>
        Commit([filePath], "Set aside the unsaved edits to " + Path.GetFileNameWithoutExtension(filePath));

    public TrackVersion? Record(IReadOnlyList<string> filePaths, string description, bool named = false) =>
        Commit(filePaths, description, named);

    private TrackVersion? Commit(IReadOnlyList<string> filePaths, string description, bool named = false)
    {
        lock (_gate)
        {
            if (!IsOpen) return null;
            // Where the repository ignores case, paths differing only in case count as one, so "a.gpx"
            // and "A.GPX" are staged once; elsewhere they are two files.
            var paths = filePaths.Select(Relative).Distinct(_repo.Config.Get<bool>("core.ignorecase")?.Value == true
                ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal).ToList();
            if (paths.Count == 0) return null;

            // Only the paths this version's OWN filing away touches. Everything
            // else has moved on and keeps moving on while we do this.
            Commands.Stage(_repo, paths);
            // Staging can leave nothing to file, for example when the disk content equals the last
            // version. That gives null, not an empty version.
            if (paths.All(path => _repo.RetrieveStatus(path) == FileStatus.Unaltered)) return null;

            Signature signature = new(_who.Name, _who.Email, DateTimeOffset.Now);
            // The mark lives in the message and Describe strips it again. The returned version
            // carries the plain description.
            var marked = named ? NamedMark + description : description;

            try
            {
                var commit = _repo.Commit(marked, signature, signature, new() { AllowEmptyCommit = false });
                return Describe(commit);
            }
            catch (EmptyCommitException)
            {
                // Nothing left to file: the staged content equals the last version.
                return null;
            }
        }
    }

    public IReadOnlyList<TrackVersion> Versions(string filePath)
    {
        var path = Relative(filePath);
        lock (_gate)
        {
        if (!IsOpen) return [];

        // Newest first by topological order. The log is listed in full before each version is
        // described.
        return _repo.Commits.QueryBy(path, new CommitFilter { SortBy = CommitSortStrategies.Topological })
            .Select(entry => entry.Commit)
            .ToList()
            .Select(Describe)
            .ToList();
        }
    }

    private TrackVersion Describe(Commit commit)
    {
        // The name: a note wins over the marks in the message. An EMPTY note
        // counts as no name.
        var noted = _repo.Notes[NamesNamespace, commit.Id]?.Message.Trim();
        // A non-empty note makes the version named, whatever marks its message carries.
        if (noted is { Length: > 0 }) return new(commit.Sha, commit.Author.When, noted, true, false, false);

        var message = commit.MessageShort;
        var named = message.StartsWith(NamedMark, StringComparison.Ordinal);
        var moved = message.StartsWith(MovedMark, StringComparison.Ordinal);
        var unsaved = message.StartsWith(UnsavedMark, StringComparison.Ordinal);
        // Only one mark is stripped, checked in the order named, moved, unsaved. A message
        // carrying two keeps the second as text.
        var offset = named ? NamedMark.Length : moved ? MovedMark.Length : unsaved ? UnsavedMark.Length : 0;
        return new(commit.Sha, commit.Author.When, message[offset..], named, moved, unsaved);
    }

    /// <summary>Bytes contained in a version, or null if either is unknown.</summary>
    public byte[]? Read(string filePath, string versionId)
    {
        lock (_gate)
        {
        if (!IsOpen) return null;
        // Null when the version is unknown or the path is absent from that version's tree.
        if (_repo.Lookup<Commit>(versionId)?[Relative(filePath)]?.Target is not Blob blob) return null;
        using Stream content = blob.GetContentStream();
        using MemoryStream copy = new();
        content.CopyTo(copy);
        return copy.ToArray();
        }
    }

    /// <summary>Lines added and removed between two versions of a file.</summary>
    public (int Added, int Deleted) Changes(string filePath, string fromVersion, string toVersion)
    {
        lock (_gate)
        {
        if (!IsOpen) return (0, 0);
        var from = _repo.Lookup<Commit>(fromVersion);
        var to = _repo.Lookup<Commit>(toVersion);
        if (from is null || to is null) return (0, 0);

        // Limited to this one path, so other files in the same versions do not count.
        var patch = _repo.Diff.Compare<Patch>(from.Tree, to.Tree, new[] { Relative(filePath) });
        return (patch.LinesAdded,patch.LinesDeleted);
        }
    }

    /// <summary>
    /// Index and tree paths are relative with "/". For example, Root/rides/a.gpx becomes
    /// "rides/a.gpx" on every platform.
    /// </summary>
    private string Relative(string filePath) =>
        Path.GetRelativePath(Root, Path.GetFullPath(filePath)).Replace('\\', '/');

    /// <summary>
    /// Closes the repository so it can be deleted or recreated while the app
    /// keeps running.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (!IsOpen) return;
            // Cleared before the native repository is released. Every other call checks it under
            // the same lock, so none runs against a disposed repository.
            IsOpen = false;
            _repo.Dispose();
        }
    }
}
