using GpxTool.Core;
using GpxTool.Gpx;
using GpxTool.Providers.Strings;
using System.Xml.Linq;

namespace GpxTool.Providers.Library;

/// Takes a file that holds several recordings and writes each one by itself.
/// A file is several when it holds more than one track segment, or one
/// segment together with waypoints.
public static class CompoundFile
{
    public static bool Is(int tracks, int waypoints) => tracks > 1 || (tracks == 1 && waypoints > 0);

    public static bool Is(GpxDocument document) => Is(Segments(document.Xml).Count, Waypoints(document.Xml).Count);

    /// The folder the parts go into. Beside the file it came from, named after
    /// it, with a number added when that name is already taken.
    public static string FolderFor(string sourcePath)
    {
        string home = Path.GetDirectoryName(Path.GetFullPath(sourcePath))!;
        return Path.Combine(home, FreeFolder(home, Path.GetFileNameWithoutExtension(sourcePath)));
    }

    /// <param name="merge"> One file per trkseg if false, a single file joining all segments if true. </param>
    public static Separated Separate(GpxDocument source, string sourcePath, bool merge)
    {
        string stem = Path.GetFileNameWithoutExtension(sourcePath);
        string folder = FolderFor(sourcePath);
        var segments = Segments(source.Xml);
        var tracks = new List<string>();
        var jumps = new List<double>();
        var from = new List<int>();
        Directory.CreateDirectory(folder);

        if (merge)
        {
            var curves = segments
                .Select(s => s.Elements().Where(IsPoint).ToList())
                .Where(p => p.Count > 0)
                .ToList();
            for (int i = 1; i < curves.Count; i++)
                jumps.Add(Geo.Distance(Point(curves[i - 1][^1]), Point(curves[i][0])));
            tracks.Add(Write(source, folder, stem, TrackOnly(source.Xml, 0, merge: true, stem)));
            from.Add(0);
        }
        else
        {
            var kept = Enumerable.Range(0, segments.Count)
                .Where(i => segments[i].Elements().Any(IsPoint))
                .ToList();
            var names = Names(kept.Select(i => TrackName(segments[i])).ToList()!, stem);
            for (int n = 0; n < kept.Count; n++)
            {
                tracks.Add(Write(source, folder, names[n],
                    TrackOnly(source.Xml, kept[n], merge: false, names[n])));
                // From holds the source segment index, so the files still map back to it when
                // empty segments are skipped.
                from.Add(kept[n]);
            }
        }

        string? waypoints = Waypoints(source.Xml).Count == 0
            ? null
            : Write(source, folder, WaypointsName(stem), WaypointsOnly(source.Xml));

        return new Separated(folder, tracks, waypoints, jumps, from);
    }

    private static string Write(GpxDocument source, string folder, string name, XDocument xml)
    {
        string path = Path.Combine(folder, name + ".gpx");
        // An existing file is never overwritten.
        if (File.Exists(path))
            throw new Refusal(Reasons.AppearedWhileSeparating, path);
        source.With(xml).Save(path);
        return path;
    }

    /// One track segment, without waypoints or routes. When merging, the points
    /// of all later segments are moved into the kept one.
    private static XDocument TrackOnly(XDocument source, int keep, bool merge, string name)
    {
        // Each file starts from a deep copy, so the source stays whole for the next call.
        var document = new XDocument(source);
        var root = document.Root!;

        // The query is copied to a list first, because removing elements while Elements() is still
        // being enumerated would cut the enumeration short.
        foreach (var extra in root.Elements()
                     .Where(e => e.Name.LocalName is "wpt" or "rte")
                     .ToList())
            extra.Remove();

        var all = Segments(document);
        var kept = all[keep];
        if (merge)
            foreach (var segment in all.Skip(keep + 1).SelectMany(s => s.Elements().Where(IsPoint)).ToList())
            {
                // The points of later segments are moved into the kept one in document order, so
                // the joined track follows the order of recording.
                segment.Remove();
                kept.Add(segment);
            }
        // Segments are removed only after their points have been moved. The track elements left
        // without a segment are then removed as well.
        foreach (var other in all.Where(s => s != kept))
            other.Remove();

        // A track with nothing in it serves no one.
        foreach (var track in root.Elements()
                     .Where(e => e.Name.LocalName == "trk"
                                  && !e.Elements().Any(c => c.Name.LocalName == "trkseg"))
                     .ToList())
            track.Remove();

        GpxElements.SetTextChild(kept.Parent!, "name", name);
        return document;
    }

    private static XDocument WaypointsOnly(XDocument source)
    {
        var document = new XDocument(source);
        // Routes stay with the waypoints.
        foreach (var track in document.Root!.Elements().Where(e => e.Name.LocalName == "trk").ToList())
            track.Remove();
        return document;
    }

    /// Segments take the names of their tracks when these are all usable as
    /// file names and distinct; otherwise they get numbered names from the
    /// file's name, so the files sort in the order they were recorded.
    private static IReadOnlyList<string> Names(IReadOnlyList<string> own, string stem)
    {
        // Names are compared trimmed and ignoring case, and none may equal the waypoints file's
        // name, so no two files can land on the same path.
        bool sound = own.All(n => !string.IsNullOrWhiteSpace(n)
                                  && n.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                                  && !n.Trim().Equals(WaypointsName(stem), StringComparison.OrdinalIgnoreCase))
                     && own.Select(n => n.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count() == own.Count;
        // A single kept segment always takes the file's own name, whatever its track is called.
        if (own.Count == 1)
            return [stem];
        if (sound)
            return own.Select(n => n.Trim()).ToList();
        // With 12 segments the width is 2, giving "walk 01" to "walk 12". With 120 segments it is
        // 3, giving "walk 001".
        int width = Math.Max(2, own.Count.ToString().Length);
        return own.Select((_, i) => $"{stem} {(i + 1).ToString().PadLeft(width, '0')}").ToList();
    }

    private static string WaypointsName(string stem) => stem + " waypoints";

    private static string FreeFolder(string home, string stem)
    {
        if (!Directory.Exists(Path.Combine(home, stem)) && !File.Exists(Path.Combine(home, stem)))
            return stem;
        // Numbering starts at 2, giving "walk", "walk_2", "walk_3".
        for (int i = 2; ; i++)
            if (!Directory.Exists(Path.Combine(home, $"{stem}_{i}"))
                && !File.Exists(Path.Combine(home, $"{stem}_{i}")))
                return $"{stem}_{i}";
    }

    public sealed record Separated(string Folder, IReadOnlyList<string> Tracks,
        string? Waypoints, IReadOnlyList<double> Jumps, IReadOnlyList<int> From);

    private static List<XElement> Segments(XDocument xml)
        => GpxElements.Children(xml.Root!, "trk").SelectMany(trk => GpxElements.Children(trk, "trkseg")).ToList();

    private static List<XElement> Waypoints(XDocument xml) => GpxElements.Children(xml.Root!, "wpt").ToList();

    private static string? TrackName(XElement segment) => GpxElements.Child(segment.Parent!, "name")?.Value;

    private static bool IsPoint(XElement e) => e.Name.LocalName == "trkpt";

    private static TrackPoint Point(XElement trkpt) => new(
        GpxElements.Number(trkpt.Attribute("lat")?.Value) ?? 0,
        GpxElements.Number(trkpt.Attribute("lon")?.Value) ?? 0,
        null, null, TrackPoint.None, false);
}
