/*
 * Converts a KML document into a new GPX 1.1 XDocument, and turns each failure into a Refusal
 * naming a reason and the file or offending text. Load reads a plain file and LoadZipped picks one
 * entry from a zip archive; both hand an open stream to Read. Read checks the root, then walks
 * every Placemark at any depth. Coordinates splits each geometry's text into tuples, Number
 * rewrites each value as invariant text, and Position builds the wpt or trkpt element.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;
using GpxTool.Providers.Strings;

namespace GpxTool.Gpx;

/// <summary>
/// Reads a Google Earth file (<c>.kml</c>, or zipped as <c>.kmz</c>) into GPX 1.1: each Placemark's
/// Point becomes a waypoint, and its LineStrings, also inside a MultiGeometry, the segments of a
/// track named after it.
/// </summary>
public static class Kml
{
    private static readonly XNamespace Gpx11 = "http://www.topografix.com/GPX/1/1";

    public static XDocument Load(string path)
    {
        using var stream = File.OpenRead(path);
        return Read(stream, Path.GetFileName(path));
    }

    /// <summary>Reads the <c>doc.kml</c> of a <c>.kmz</c>, else its first <c>.kml</c>.</summary>
    public static XDocument LoadZipped(string path)
    {
        // Only the open call sits inside the try, so only a corrupt archive becomes a NotKml
        // refusal; the using on the next lines then disposes it.
        ZipArchive opened;
        try
        {
            opened = ZipFile.OpenRead(path);
        }
        catch (InvalidDataException e)
        {
            throw new Refusal(e, Reasons.NotKml, Path.GetFileName(path));
        }

        using var zip = opened;
        // An entry named exactly doc.kml, ignoring case, wins; otherwise the first entry in
        // archive order whose name ends in .kml is used, and with neither the archive is refused.
        var entry = zip.Entries.FirstOrDefault(e => e.FullName.Equals("doc.kml", StringComparison.OrdinalIgnoreCase))
            ?? zip.Entries.FirstOrDefault(e => e.FullName.EndsWith(".kml", StringComparison.OrdinalIgnoreCase))
            ?? throw new Refusal(Reasons.KmzWithoutKml, Path.GetFileName(path));
        // The entry stream is read before either using ends, while the archive is still open.
        using var stream = entry.Open();
        return Read(stream, Path.GetFileName(path));
    }

    private static XDocument Read(Stream stream, string name)
    {
        XDocument kml;
        try
        {
            kml = XDocument.Load(stream);
        }
        catch (XmlException e)
        {
            throw new Refusal(e, Reasons.NotKml, name);
        }

        // Only the root's local name is checked, so well-formed XML with another root, or with no
        // root, is refused as not KML.
        if (kml.Root?.Name.LocalName != "kml")
            throw new Refusal(Reasons.NotKml, name);

        var waypoints = new List<XElement>();
        var tracks = new List<XElement>();
        foreach (var placemark in kml.Descendants().Where(e => e.Name.LocalName == "Placemark"))
        {
            var title = placemark.Child("name")?.Value;
            var description = placemark.Child("description")?.Value;
            // All descendants are taken, not just direct children, so Points and LineStrings
            // nested in a MultiGeometry are found; the list is reused by both queries below.
            var geometry = placemark.Descendants().ToList();

            foreach (var point in geometry.Where(e => e.Name.LocalName == "Point"))
            {
                // A Point whose coordinates hold several tuples yields one waypoint per tuple,
                // each with the same name and description.
                foreach (var (lat, lon, ele) in Coordinates(point))
                {
                    var wpt = Position("wpt", lat, lon, ele);
                    if (title is not null) wpt.Add(new XElement(Gpx11 + "name", title));
                    if (description is not null) wpt.Add(new XElement(Gpx11 + "desc", description));
                    waypoints.Add(wpt);
                }
            }

            var segments = geometry.Where(e => e.Name.LocalName == "LineString")
                .Select(line => new XElement(Gpx11 + "trkseg",
                    Coordinates(line).Select(c => Position("trkpt", c.Lat, c.Lon, c.Ele))))
                .ToList();
            // A Placemark with no LineString adds no track; one with three LineStrings gives one
            // track of three segments.
            if (segments.Count > 0)
                tracks.Add(new XElement(Gpx11 + "trk", title is null ? null : new XElement(Gpx11 + "name", title), segments));
        }

        // All waypoints are placed before all tracks, the order GPX 1.1 gives wpt and trk.
        return new XDocument(new XDeclaration("1.0", "UTF-8", null),
            new XElement(Gpx11 + "gpx", new XAttribute("version", "1.1"), new XAttribute("creator", "UniGpx"),
                waypoints, tracks));
    }

    /// <summary>The "lon,lat[,alt]" tuples of a geometry's coordinates, parted by white space.</summary>
    private static IEnumerable<(string Lat, string Lon, string? Ele)> Coordinates(XElement geometry)
    {
        var text = geometry.Child("coordinates")?.Value ?? "";
        // A null separator splits on any white space, and empty entries from runs of spaces or
        // line breaks are dropped.
        foreach (var tuple in text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            var values = tuple.Split(',');
            if (values.Length < 2)
                throw new Refusal(Reasons.NotACoordinate, tuple);
            var numbers = values.Select(Number).ToArray();
            // KML puts longitude first: "10.5,47.2,800" gives lat "47.2", lon "10.5", ele "800";
            // values after the third are checked but not used.
            yield return (numbers[1], numbers[0], numbers.Length > 2 ? numbers[2] : null);
        }
    }

    /// <summary>
    /// Each value is parsed and printed again, so "047.50" is written as "47.5" and "1e3" as
    /// "1000".
    /// </summary>
    private static string Number(string value) =>
        value.Number() is { } number
            ? number.ToString(CultureInfo.InvariantCulture)
            : throw new Refusal(Reasons.NotANumber, value);

    private static XElement Position(string kind, string lat, string lon, string? ele) => new(Gpx11 + kind,
        new XAttribute("lat", lat), new XAttribute("lon", lon), ele is null ? null : new XElement(Gpx11 + "ele", ele));
}
