using System.IO;
using GpxTool.Core;
using GpxTool.Gpx;
using GpxTool.Providers.Strings;

namespace GpxTool.Providers.Library;

/// <summary>
/// Writes new gpx files through the track mapper, under names that are free in their folder.
/// </summary>
public static class TrackFile
{
    /// <summary>
    /// Writes <paramref name="points"/> as one track under a free copy of <paramref name="stem"/>, in
    /// <paramref name="folder"/> (default: <paramref name="beside"/>'s own). The new file takes the line
    /// ending of <paramref name="beside"/>.
    /// </summary>
    public static string Write(GpxTrackMapper mapper, string beside, string stem, IReadOnlyList<TrackPoint> points, VariantMark? variant = null, string? folder = null)
    {
        // Without a folder the new file goes beside the source file.
        folder ??= Path.GetDirectoryName(Path.GetFullPath(beside))!;
        var name = Free(folder, stem);
        var path = Path.Combine(folder, name + ".gpx");
        // beside is loaded only for its line ending, so it must exist and parse.
        var lines = GpxDocument.Load(beside);
        var document = GpxDocument.NewTrack(name, lines.NewLine);
        // A new track document maps to exactly one track; Single throws otherwise.
        var mapped = mapper.Read(document).Single();
        mapped.Track.ReplaceAll(points);
        mapped.Track.Variant = variant;
        mapper.Write(mapped);
        document.Save(path);
        return path;
    }

    public static void WriteNew(GpxTrackMapper mapper, string path, IReadOnlyList<TrackPoint> points)
    {
        // Refuses instead of overwriting; unlike Write, it takes the path as given.
        if (File.Exists(path))
            throw new Refusal(Reasons.AlreadyExists, Path.GetFileName(path));
        var document = GpxDocument.NewTrack(Path.GetFileNameWithoutExtension(path), "\r\n");
        // With no points the file is written holding its empty, named track.
        if (points.Count > 0)
        {
            var mapped = mapper.Read(document).Single();
            mapped.Track.ReplaceAll(points);
            mapper.Write(mapped);
        }
        document.Save(path);
    }

    public static string WriteBytes(string beside, string stem, byte[] content)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(beside))!;
        var path = Path.Combine(folder, Free(folder, stem) + ".gpx");
        File.WriteAllBytes(path, content);
        return path;
    }

    /// <summary>
    /// The name itself when it is free, otherwise that name with the lowest
    /// <c>_2</c>/<c>_3</c>/... behind it that is free.
    /// </summary>
    public static string Free(string folder, string stem)
    {
        // Taken checks the disk now, so two writers in the same folder can pick the same name.
        if (!Taken(folder, stem))
            return stem;
        // Numbering starts at 2: "Ride" becomes "Ride_2", then "Ride_3"; the loop ends at the
        // first free number.
        for (var n = 2; ; n++)
            if (!Taken(folder, $"{stem}_{n}"))
                return $"{stem}_{n}";
    }

    /// <summary>A name is taken by a file holding it as a gpx, or a folder under it.</summary>
    private static bool Taken(string folder, string name) =>
        File.Exists(Path.Combine(folder, name + ".gpx")) || Directory.Exists(Path.Combine(folder, name));
}
