using System.IO;
using GpxTool.Providers.Strings;

namespace GpxTool.Providers.Library;

/// <summary>
/// One entry per listed file, built by a single scan; a file that cannot be read still gets an
/// entry, with Kind Unreadable and the reason in Problem.
/// </summary>
public sealed record LibraryFile(
    /// <summary>The file itself, as an absolute path.</summary>
    string Path,
    /// <summary>Path relative to the library root.</summary>
    string RelativePath,
    long Bytes,
    DateTimeOffset Modified,
    LibraryFileKind Kind,
    /// <summary>What it holds, one entry per track.</summary>
    IReadOnlyList<TrackSummary> Tracks,
    int Waypoints,
    bool IsFormatted,
    Refusal? Problem)
{
    /// <summary>What the file is called, without its extension.</summary>
    public string Name => System.IO.Path.GetFileNameWithoutExtension(Path);

    /// <summary>The folder one finds it in, relative to the root: no trailing slash.</summary>
    public string Folder => System.IO.Path.GetDirectoryName(RelativePath) ?? "";

    /// <summary>True when a track in the file carries a variant mark.</summary>
    public bool IsVariant { get; init; }

    /// <summary>Whether the file is a track file that counts as compound by its tracks and waypoints.</summary>
    public bool IsCompound => Kind == LibraryFileKind.Track && CompoundFile.Is(Tracks.Count, Waypoints);
}
