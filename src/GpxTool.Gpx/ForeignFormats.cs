using System.Xml.Linq;

namespace GpxTool.Gpx;

/// <summary>
/// A file format that is not GPX, named by its extension, with the reader that turns such a file into a GPX document.
/// </summary>
/// <remarks>
/// <paramref name="OnlyWaypoints"/> marks a format that is read for its waypoints.
/// </remarks>
public sealed record ForeignFormat(string Extension, string Name, Func<string, XDocument> Read, bool OnlyWaypoints = false);

/// <summary>The formats <see cref="ForeignFormat"/> names, so the dispatch in one place is a lookup rather than a list to keep honest.</summary>
public static class ForeignFormats
{
    /// <summary>The format a file extension names, case-insensitive — a path's own extension rather than its whole name, so a copy's <c> (2)</c> still holds it.</summary>
    public static ForeignFormat Of(string path) => All.FirstOrDefault(format => Path.GetExtension(path)
        .Equals("." + format.Extension, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Every format read besides GPX, by the extension <see cref="Of"/> looks it up by.
    /// </summary>
    public static readonly IReadOnlyList<ForeignFormat> All = [
        new("wpt", "TwoNav", path => CompeGpsWaypoints.Load(path, null), OnlyWaypoints: true),
        new("kml", "Google Earth", Kml.Load),
        new("kmz", "Google Earth", Kml.LoadZipped),
        new("fit", "FIT", Fit.Load),
    ];
}
