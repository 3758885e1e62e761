/*
 * Maps GPX tracks and waypoints onto the core Track and WaypointCollection types, and writes edits
 * back into the same XML tree. Each mapper gives every element it reads a rising numeric token and
 * keeps the element under that token. Write looks the token up again to reuse the element, so
 * children the model does not carry stay in place. Read must run on the same mapper instance
 * before Write or SourceOf can find an element; points without a known token get fresh elements.
 * Track edits work per segment, while the variantOf relation lives on the track and is written
 * from its first segment.
 */
namespace GpxTool.Providers.Library;

using System.Xml;
using System.Xml.Linq;
using GpxTool.Core;
using GpxTool.Gpx;

/// <summary>
/// Lifts GPX tracks to the core model. Points keep the <see cref="XElement"/>
/// they came from, so everything else in it rides along untouched on write-back.
/// </summary>
public sealed class GpxTrackMapper
{
    /// <summary>The source element of each read point, by its token.</summary>
    private readonly Dictionary<long, XElement> _sources = new();
    /// <summary>
    /// Incremented before use, so the first token a mapper hands out is 1, and tokens stay unique
    /// for the mapper's lifetime.
    /// </summary>
    private long _nextToken;

    /// <summary>
    /// Each trkseg becomes its own MappedTrack, so a track with three segments yields three entries
    /// that share the track's name and the same parsed variant. Only trk elements that are direct
    /// children of the root are read.
    /// </summary>
    public IReadOnlyList<MappedTrack> Read(GpxDocument document, Action<string>? log = null)
    {
        var tracks = new List<MappedTrack>();
        foreach (XElement trk in document.Xml.Root!.Children("trk"))
        {
            string? name = trk.Child("name")?.Value;
            List<XElement> marks = VariantOf(trk).ToList();
            if (marks.Count > 1)
            {
                log?.Invoke($"{name}: {marks.Count} variantOf in one track - only the first is read.");
            }

            // A track without variantOf gets a null variant; a junction that cannot be read is
            // dropped inside Parse, without dropping the whole mark.
            VariantMark? variant = marks.Count > 0 ? Parse(marks[0], name, log) : null;

            foreach (XElement segment in trk.Children("trkseg"))
            {
                var points = new List<TrackPoint>();
                foreach (XElement trkpt in segment.Children("trkpt"))
                {
                    // The token is stored before the point is built, which ties this exact element
                    // to the point for Write and SourceOf.
                    long token = ++_nextToken;
                    _sources[token] = trkpt;

                    // A missing lat or lon becomes 0 instead of failing, while a missing ele or
                    // time stays null.
                    double lat = trkpt.Attribute("lat")?.Value.Number() ?? 0;
                    double lon = trkpt.Attribute("lon")?.Value.Number() ?? 0;
                    // Routed is true when a routed element sits under any of the point's
                    // extensions children.
                    points.Add(new(
                        lat,
                        lon,
                        trkpt.Child("ele")?.Value.Number(),
                        trkpt.Child("time")?.Value.Timestamp(),
                        token,
                        RoutedMark(trkpt).Any()));
                }

                tracks.Add(new(
                    new(name, points) { Variant = variant },
                    segment));
            }
        }

        return tracks;
    }

    /// <summary>
    /// Writes the track's points back into its segment, reusing the element
    /// each point was read from.
    /// </summary>
    public void Write(MappedTrack mapped)
    {
        // A new trkpt takes the segment's namespace, or GPX 1.1 when the segment has none.
        XNamespace ns = mapped.Segment.Name.Namespace;
        var points = new List<XElement>(mapped.Track.Count);
        var written = new HashSet<XElement>();

        foreach (TrackPoint point in mapped.Track.Points)
        {
            // The element is reused only when this mapper issued the token; a point carrying a
            // token from elsewhere gets a fresh element.
            XElement trkpt = point.HasSource && _sources.TryGetValue(point.SourceToken, out XElement? original)
                ? original
                : new(ns == XNamespace.None ? Gpx11 + "trkpt" : ns + "trkpt");

            // A copied point names its original's element; when that is already written here or
            // held by another segment, the point gets its own copy and leaves the original be.
            if (!written.Add(trkpt) || trkpt.Parent is { } holder && holder != mapped.Segment)
            {
                // The copy is deep, so it keeps the original's extensions and other children.
                // Example: a point listed twice reuses the element the first time and gets a copy
                // the second time.
                trkpt = new XElement(trkpt);
            }

            // Only the modelled fields are set here; other children of a reused element are left
            // as they were by this method.
            trkpt.SetNumberAttribute("lat", point.Latitude);
            trkpt.SetNumberAttribute("lon", point.Longitude);
            trkpt.SetNumberChild("ele", point.Elevation);
            trkpt.SetTimeChild(point.Time);
            WriteRouted(trkpt, point.Routed);
            points.Add(trkpt);
        }

        // All old trkpt children are detached, including reused originals from this segment, and
        // are put back below in the model's order, so deleted points vanish and moved ones change
        // place. ToList keeps removal off the sequence being walked.
        foreach (XElement trkpt in mapped.Segment.Children("trkpt").ToList())
        {
            trkpt.Remove();
        }

        // The points go back before the segment's own extensions, where GPX places them.
        XElement? extensions = mapped.Segment.Child("extensions");
        // Inserting each point before the same extensions element keeps list order: A then B ends
        // as A, B, extensions.
        foreach (XElement trkpt in points)
        {
            if (extensions != null)
            {
                extensions.AddBeforeSelf(trkpt);
            }
            else
            {
                mapped.Segment.Add(trkpt);
            }
        }

        // The gr prefix is added only when some point is routed, the routing namespace has no
        // prefix in scope at the root, and no xmlns:gr attribute exists; an existing declaration
        // is not removed when nothing is routed.
        if (mapped.Track.Points.Any(p => p.Routed))
        {
            XElement? root = mapped.Segment.Document?.Root;
            if (root != null && root.GetPrefixOfNamespace(Routing) == null && root.Attribute(XNamespace.Xmlns + "gr") == null)
            {
                root.SetAttributeValue(XNamespace.Xmlns + "gr", Routing.NamespaceName);
            }
        }

        XElement? parent = mapped.Segment.Parent;
        // Every segment's MappedTrack shares the trk, so only the first segment's MappedTrack
        // writes the variant; a variant set on a later segment's Track is not written. A detached
        // segment skips this.
        if (parent != null && ReferenceEquals(parent.Children("trkseg").First(), mapped.Segment))
        {
            WriteVariant(parent, mapped.Track.Variant);
        }
    }

    /// <summary>
    /// Looks in every extensions child, so marks spread over several extensions elements are all
    /// found.
    /// </summary>
    private static IEnumerable<XElement> RoutedMark(XElement trkpt) =>
        trkpt.Children("extensions").SelectMany(e => e.Elements(Routing + "routed"));

    private static void WriteRouted(XElement trkpt, bool routed)
    {
        var marks = RoutedMark(trkpt).ToList();
        // Nothing changes when the state already matches: with two marks and routed true, it
        // returns and keeps both.
        if ((marks.Count > 0) == routed)
        {
            return;
        }

        if (!routed)
        {
            // Every mark is removed, along with any extensions element it leaves empty, so a point
            // that held only the mark returns to a bare trkpt.
            foreach (XElement mark in marks)
            {
                XElement parent = mark.Parent!;
                mark.Remove();
                if (!parent.HasElements)
                {
                    parent.Remove();
                }
            }

            return;
        }

        // Uses the first extensions child, or creates one in the trkpt's namespace and appends it
        // after the point's other children.
        XElement extensions = trkpt.Child("extensions")
            ?? new XElement(trkpt.Name.Namespace + "extensions");

        if (extensions.Parent == null)
        {
            trkpt.Add(extensions);
        }

        extensions.Add(new XElement(Routing + "routed"));
    }

    public static readonly XNamespace Variants = "urn:unigpx:variants:1";
    public static readonly XNamespace Routing = "urn:unigpx:routing:1";

    /// <summary>
    /// Every <c>variantOf</c> extension of a track.
    /// </summary>
    private static IEnumerable<XElement> VariantOf(XElement trk) =>
        trk.Children("extensions").SelectMany(e => e.Elements(Variants + "variantOf"));

    /// <summary>
    /// Junctions keep document order. A variantOf whose junctions all fail still yields a mark with
    /// an empty list. WriteVariant calls this with a null log, so it skips silently there.
    /// </summary>
    private static VariantMark Parse(XElement variantOf, string? name, Action<string>? log)
    {
        var junctions = new List<JunctionMark>();

        foreach (XElement junction in variantOf.Elements(Variants + "junction"))
        {
            // Matching is exact and case-sensitive; any value other than start or finish makes the
            // junction unreadable.
            JunctionEnd? end = junction.Attribute("end")?.Value switch
            {
                "start" => JunctionEnd.Start,
                "finish" => JunctionEnd.Finish,
                _ => null,
            };

            double? latitude = junction.Attribute("lat")?.Value.Number();
            double? longitude = junction.Attribute("lon")?.Value.Number();

            // Unset means once; an unreadable value must not pass for a legal
            // one, so it makes the junction unreadable.
            string? rawPass = junction.Attribute("pass")?.Value;
            // 0 marks rejection, since a legal pass is at least 1: an absent pass gives 1 and "3"
            // gives 3, while "0", "-2" or "two" give 0.
            int pass = rawPass == null ? 1 : int.TryParse(rawPass, out int p) && p >= 1 ? p : 0;

            if (end == null || latitude == null || longitude == null || pass == 0)
            {
                log?.Invoke($"{name}: a junction that cannot be read is ignored - {junction.ToString(SaveOptions.DisableFormatting)}");
                continue;
            }

            junctions.Add(new(end.Value, latitude.Value, longitude.Value, pass));
        }

        return new(junctions.AsReadOnly());
    }

    /// <summary>
    /// Replaces the variant relation stored on the track; the only other
    /// change is the <c>xmlns:gt</c> declaration on the root a relation needs.
    /// </summary>
    private static void WriteVariant(XElement trk, VariantMark? mark)
    {
        // Only the first variantOf is compared and replaced, matching Read, which parses only the
        // first; any further ones stay in place.
        XElement? variantOf = VariantOf(trk).FirstOrDefault();

        // A round-trip unchanged does not dirty the document.
        if (Equals(variantOf == null ? null : Parse(variantOf, null, null), mark))
        {
            return;
        }

        if (mark == null)
        {
            XElement extensions = variantOf!.Parent!;
            variantOf.Remove();
            if (!extensions.HasElements)
            {
                extensions.Remove();
            }

            return;
        }

        // Junctions are written in list order; end is start for JunctionEnd.Start and finish for
        // any other value.
        var element = new XElement(Variants + "variantOf",
            mark.Junctions.Select(j =>
            {
                var e = new XElement(Variants + "junction", new XAttribute("end", j.End == JunctionEnd.Start ? "start" : "finish"));
                e.SetNumberAttribute("lat", j.Latitude);
                e.SetNumberAttribute("lon", j.Longitude);
                // Absent means once, so once is not written.
                if (j.Pass != 1)
                {
                    e.SetAttributeValue("pass", j.Pass);
                }

                return e;
            }));

        if (variantOf != null)
        {
            // Replacing in place keeps the relation at its position inside extensions, beside that
            // element's other children.
            variantOf.ReplaceWith(element);
        }
        else
        {
            XElement? extensions = trk.Child("extensions");
            if (extensions == null)
            {
                // A new extensions element goes before the first trkseg, or at the end of a track
                // with no segments.
                extensions = new XElement(trk.Name.Namespace + "extensions");
                XElement? firstSegment = trk.Children("trkseg").FirstOrDefault();
                if (firstSegment != null)
                {
                    firstSegment.AddBeforeSelf(extensions);
                }
                else
                {
                    trk.Add(extensions);
                }
            }

            extensions.Add(element);
        }

        XElement? root = trk.Document?.Root;
        // The gt prefix is declared only when the variants namespace has no prefix in scope at the
        // root and no xmlns:gt attribute exists.
        if (root != null && root.GetPrefixOfNamespace(Variants) == null && root.Attribute(XNamespace.Xmlns + "gt") == null)
        {
            root.SetAttributeValue(XNamespace.Xmlns + "gt", Variants.NamespaceName);
        }
    }

    private static readonly XNamespace Gpx11 = "http://www.topografix.com/GPX/1/1";

    /// <summary>
    /// Removes the segment, and its track when that held no other segment.
    /// The returned action puts both back where they were.
    /// </summary>
    public static Action Remove(MappedTrack mapped)
    {
        XElement segment = mapped.Segment;
        XElement? trk = segment.Parent;
        // The previous siblings are captured before detaching, because undo reinserts each element
        // after that node, or as the first child when there was none.
        XNode? segmentAfter = segment.PreviousNode;
        XElement? trkParent = trk?.Parent;
        XNode? trkAfter = trk?.PreviousNode;
        segment.Remove();

        // The track goes only when this was its last trkseg. For a segment with no parent, nothing
        // is removed and the undo does nothing.
        bool trkGone = trk != null && !trk.Children("trkseg").Any();
        if (trkGone)
        {
            trk!.Remove();
        }

        // The undo needs the recorded neighbour nodes still attached where they were, since
        // AddAfterSelf on a node without a parent throws.
        return () =>
        {
            if (trkGone)
            {
                Attach(trkParent!, trkAfter, trk!);
            }

            if (trk != null)
            {
                Attach(trk, segmentAfter, segment);
            }
        };
    }

    internal static void Attach(XElement parent, XNode? after, XElement element)
    {
        if (after == null)
        {
            parent.AddFirst(element);
        }
        else
        {
            after.AddAfterSelf(element);
        }
    }

    /// <summary>The XML element a point was read from, if it had one.</summary>
    public XElement? SourceOf(TrackPoint point) =>
        point.HasSource && _sources.TryGetValue(point.SourceToken, out XElement? trkpt) ? trkpt : null;

    /// <summary>
    /// Ties a model track to the trkseg it came from; Write and Remove act on that element.
    /// </summary>
    public sealed record MappedTrack(
        Track Track,
        XElement Segment);
}

/// <summary>
/// Unlike the track mapper, it reads every wpt anywhere in the document, in any namespace, matched
/// by local name only.
/// </summary>
public sealed class GpxWaypointMapper
{
    private readonly Dictionary<long, XElement> _sources = new();

    private static readonly XNamespace Gpx11 = "http://www.topografix.com/GPX/1/1";
    private long _nextToken;

    public Mapped Read(GpxDocument document)
    {
        // The name comes from the first metadata element found anywhere; with no metadata or no
        // name child, the collection name is null.
        string? collectionName = document.Xml.Descendants()
            .FirstOrDefault(e => e.Name.LocalName == "metadata")?
            .Elements().FirstOrDefault(e => e.Name.LocalName == "name")?.Value;

        var waypoints = new List<Waypoint>();

        foreach (XElement wpt in document.Xml.Descendants().Where(e => e.Name.LocalName == "wpt"))
        {
            long token = ++_nextToken;
            _sources[token] = wpt;

            waypoints.Add(new Waypoint(
                wpt.Attribute("lat")?.Value.Number() ?? 0,
                wpt.Attribute("lon")?.Value.Number() ?? 0,
                wpt.Child("ele")?.Value.Number(),
                wpt.Child("time")?.Value.Timestamp(),
                wpt.Child("name")?.Value,
                wpt.Child("desc")?.Value,
                wpt.Child("sym")?.Value,
                token));
        }

        // The result keeps the document, so Write can find the root again without other input.
        return new(new WaypointCollection(collectionName, waypoints), document);
    }

    public void Write(Mapped mapped)
    {
        XElement root = mapped.Document.Xml.Root
            ?? throw new InvalidOperationException("the document has no root element");

        // The root's own namespace, not the mapper's: a GPX 1.0 file has no
        // 1.1 declared at all, and child elements in a namespace the root
        // does not declare are invalid GPX.
        XNamespace ns = root.Name.Namespace == XNamespace.None ? Gpx11 : root.Name.Namespace;

        var points = new List<XElement>(mapped.Collection.Count);
        foreach (Waypoint waypoint in mapped.Collection.Waypoints)
        {
            XElement wpt = waypoint.HasSource && _sources.TryGetValue(waypoint.SourceToken, out XElement? original)
                ? original
                : new XElement(ns + "wpt");

            wpt.SetNumberAttribute("lat", waypoint.Latitude);
            wpt.SetNumberAttribute("lon", waypoint.Longitude);
            wpt.SetNumberChild("ele", waypoint.Elevation);
            wpt.SetTimeChild(waypoint.Time);
            wpt.SetTextChild("name", waypoint.Name);
            wpt.SetTextChild("desc", waypoint.Note);
            wpt.SetTextChild("sym", waypoint.Symbol);

            points.Add(wpt);
        }

        // Detaching first means the reused source elements, not copies, go back in, and ToList
        // keeps removal off the live sequence. Every wpt goes, as Read takes every one.
        foreach (XElement wpt in root.Descendants().Where(e => e.Name.LocalName == "wpt").ToList())
        {
            wpt.Remove();
        }

        // The anchor is looked up after removal. Waypoints go before the first rte, trk or
        // extensions child, the order GPX gives them; with none of these present, they are
        // appended.
        XElement? anchor = root.Elements().FirstOrDefault(e => e.Name.LocalName is "rte" or "trk" or "extensions");

        // Each waypoint is inserted before the same anchor, so list order survives: A then B ends
        // as A, B, trk.
        foreach (XElement wpt in points)
        {
            if (anchor != null)
            {
                anchor.AddBeforeSelf(wpt);
            }
            else
            {
                root.Add(wpt);
            }
        }
    }

    public XElement? SourceOf(Waypoint waypoint) =>
        waypoint.HasSource && _sources.TryGetValue(waypoint.SourceToken, out XElement? wpt) ? wpt : null;

    public sealed record Mapped(WaypointCollection Collection, GpxDocument Document);
}
