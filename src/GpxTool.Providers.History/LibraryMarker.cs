using System;
using System.IO;
using System.Linq;
using LibGit2Sharp;

namespace GpxTool.Providers.History;

/// <summary>
/// Format is null when there is no marker; Detail carries error text only for an unreadable folder.
/// </summary>
public readonly record struct LibraryStatus(
    LibraryState State,
    int? Format,
    int Tracks,
    string? Detail);

/// <summary>
/// The marker file and what it says about the folder.
/// </summary>
public static class LibraryMarker
{
    public const string FileName = ".unigpx";

    /// <summary>
    /// A marker declaring more than this is reported as Newer.
    /// </summary>
    public const int Format = 1;

    /// <summary>
    /// The setting applies to the whole process, not just this class.
    /// </summary>
    static LibraryMarker()
    {
        // Libraries travel. A USB stick passed between machines is not the
        // account that made it, and applications that will not touch a
        // repository they consider someone else's agree.
        GlobalSettings.SetOwnerValidation(false);
    }

    public static LibraryStatus Inspect(string libraryRoot)
    {
        var root = Path.GetFullPath(libraryRoot);

        if (!Directory.Exists(root))
        {
            return new LibraryStatus(LibraryState.Missing, null, 0, null);
        }

        // A folder nothing can read is not an empty folder, so it is reported
        // as unreadable rather than counted as holding no tracks.
        int tracks;

        try
        {
            // The count is recursive, so one unreadable subfolder anywhere marks the whole library
            // unreadable.
            tracks = Directory.EnumerateFiles(root, "*.gpx", SearchOption.AllDirectories).Count();
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            return new LibraryStatus(LibraryState.Unreadable, null, 0, ex.Message);
        }

        var format = ReadFormat(root);

        var hasRepository = HasRepositoryAt(root);

        // Without a marker, a repository here makes the folder Foreign and none makes it Fresh. A
        // declared format above ours is Newer whether or not a repository exists; otherwise a
        // repository makes it Ours and its absence HistoryLost.
        return format is null
            ? (hasRepository ? new LibraryStatus(LibraryState.Foreign, null, tracks, null) : new LibraryStatus(LibraryState.Fresh, null, tracks, null))
            : format.Value > Format
                ? new LibraryStatus(LibraryState.Newer, format, tracks, null)
                : (hasRepository
                    ? new LibraryStatus(LibraryState.Ours, format, tracks, null)
                    : new LibraryStatus(LibraryState.HistoryLost, format, tracks, null));
    }

    /// <summary>
    /// The version the folder says it is, or null if it has no marker file.
    ///
    /// Blank lines and lines starting with '#' or ';' are skipped; the first
    /// "format = n" line gives the version.
    /// </summary>
    public static int? ReadFormat(string libraryRoot)
    {
        var path = Path.Combine(libraryRoot, FileName);

        if (!File.Exists(path))
        {
            return null;
        }

        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();

            if (line.Length == 0 || line[0] is '#' or ';')
            {
                continue;
            }

            var split = line.IndexOf('=');

            // Only the first format line with a whole number counts: "Format=3" gives 3, while
            // "format = x" is passed over and the search goes on.
            if (split >= 0
                && line[..split].Trim().Equals("format", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(line[(split + 1)..].Trim(), out var number))
            {
                return number;
            }
        }

        // A marker without a format line still says "I am a library", and is
        // answered as the earliest layout.
        return 0;
    }

    public static void Write(string libraryRoot)
    {
        // Replaces the whole marker, including any lines added by hand.
        File.WriteAllLines(Path.Combine(libraryRoot, FileName), new[]
        {
            "# This folder is a UniGpx library.",
            "#",
            "# It says so here rather than being guessed at, because an empty library is still a",
            "# library and a folder full of tracks is not necessarily one. The version below is",
            "# the layout of the history beside it, not the version of the application.",
            "",
            $"format = {Format}"
        });
    }

    /// <summary>
    /// Whether the folder itself is a repository, as opposed to being part of
    /// one above it. A folder inside somebody else's checkout is not a
    /// history, and saying it is one hands the application a tree whose
    /// parent it then commits over.
    /// </summary>
    public static bool HasRepositoryAt(string libraryRoot)
    {
        var root = Path.GetFullPath(libraryRoot).TrimEnd(Path.DirectorySeparatorChar);

        var found = Repository.Discover(root);

        // Discover may find a .git folder in any parent, so its parent must equal the root itself;
        // a folder inside a checkout higher up fails this test.
        return found is not null
            && Path.GetFullPath(Path.Combine(found, "..")).TrimEnd(Path.DirectorySeparatorChar).Equals(root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Moves the history aside rather than deleting it: what it may contain is
    /// somebody else's work, and "start again" is a phrase that makes no
    /// distinction between putting it down and throwing it away.
    ///
    /// Dated, and collision-proofed, because doing it twice in a day is a
    /// normal thing for somebody trying to get the same folder working and
    /// overwriting the first lot of putting-aside would be the one unforgivable
    /// step. Returns the new name so the sentence can say what happened.
    /// </summary>
    public static string SetAside(string libraryRoot)
    {
        var source = Path.Combine(Path.GetFullPath(libraryRoot), ".git");

        var target = $"{source}.before-unigpx-{DateTime.Now:yyyy-MM-dd}";

        var n = 2;

        // The first set-aside has no suffix; later ones on the same day get -2, -3 and so on.
        while (Directory.Exists(target))
        {
            target = $"{source}.before-unigpx-{DateTime.Now:yyyy-MM-dd}-{n}";
            n++;
        }

        // The .git folder must exist here, since moving a missing folder throws.
        Directory.Move(source, target);

        return target;
    }
}
