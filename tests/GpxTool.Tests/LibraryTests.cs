/*
 * Covers the library side of the tool: mapping GPX tracks and waypoints to editable models and
 * back, writing new track files, splitting compound files, listing a library folder, exporting
 * outings and finding devices. The Gpx helper builds GPX 1.1 text from plain coordinate arrays so
 * each test can state its input inline. Mapper tests keep one GpxDocument and mapper across
 * several steps, since writing a mapped track edits the same XML that was read, and later
 * assertions depend on what earlier writes kept or dropped. Export tests share a family of a
 * ten-point spine and marked variants.
 */
using System.Xml.Linq;
using GpxTool.Core;
using GpxTool.Gpx;
using GpxTool.Providers.Library;
using GpxTool.Providers.Strings;
using Xunit;

namespace GpxTool.Tests;

/// <summary>
/// Test helpers that write GPX 1.1 in the topografix namespace. Waypoints are named w0, w1 and so
/// on at latitude 1 + i and longitude 1, and come before the tracks; a track with a null name gets
/// no name element.
/// </summary>
internal static class Gpx
{
    public static readonly XNamespace Ns = "http://www.topografix.com/GPX/1/1";

    /// <summary>A GPX file of tracks, each a list of segments of (lat, lon) points, and some waypoints.</summary>
    public static string Of(IEnumerable<(string? Name, (double Lat, double Lon)[][] Segments)> tracks, int waypoints = 0, string trackExtensions = "") =>
        new XDocument(new XElement(Ns + "gpx", new XAttribute("version", "1.1"),
            Enumerable.Range(0, waypoints).Select(i => new XElement(Ns + "wpt", new XAttribute("lat", 1 + i), new XAttribute("lon", 1), new XElement(Ns + "name", "w" + i))),
            tracks.Select(t => new XElement(Ns + "trk", t.Name is null ? null : new XElement(Ns + "name", t.Name),
                t.Segments.Select(s => new XElement(Ns + "trkseg", s.Select(p => new XElement(Ns + "trkpt",
                    new XAttribute("lat", p.Lat), new XAttribute("lon", p.Lon))))))))).ToString();

    /// <summary>
    /// One named track with a single segment of the given points.
    /// </summary>
    public static string Track(string name, params (double Lat, double Lon)[] points) => Of([(name, [points])]);
}

public class MapperTests
{
    [Fact]
    public void A_saved_file_read_and_written_back_unchanged_keeps_its_bytes()
    {
        using var folder = new TempFolder();
        // The extensions element at the end of the segment gives the round trip foreign content to
        // preserve. Saving through GpxDocument once first puts `before` in the form Save produces,
        // so the byte comparison below tests only the mapper.
        var raw = GpxDocumentTests.Ride.Replace("</trkseg>", "<extensions><lap>1</lap></extensions></trkseg>");
        GpxDocument.Load(folder.Write("raw.gpx", raw)).Save(folder.File("ride.gpx"));
        var before = File.ReadAllBytes(folder.File("ride.gpx"));

        var document = GpxDocument.Load(folder.File("ride.gpx"));
        var tracks = new GpxTrackMapper();
        var waypoints = new GpxWaypointMapper();
        var mapped = tracks.Read(document).Single();
        var collection = waypoints.Read(document);
        Assert.Equal(("Ride", 3), (mapped.Track.Name, mapped.Track.Count));
        Assert.Equal(150.5, mapped.Track[1].Elevation);
        Assert.Equal(TimeSpan.FromSeconds(300.25), mapped.Track[1].Time - mapped.Track[0].Time);
        Assert.Equal("Hut", collection.Collection[0].Name);

        tracks.Write(mapped);
        waypoints.Write(collection);
        document.Save(folder.File("ride.gpx"));
        // Writing the unchanged models back must leave the file byte for byte as it was read.
        Assert.Equal(before, File.ReadAllBytes(folder.File("ride.gpx")));

        // Moving the first point keeps its ele element, and the inserted point is created in the
        // GPX namespace; the last point keeps its own extension content.
        mapped.Track.Move(0, 47.5, 10.5);
        mapped.Track.Insert(1, new TrackPoint(47.6, 10.6, 10, null));
        tracks.Write(mapped);
        var points = document.Xml.Descendants(Gpx.Ns + "trkpt").ToList();
        Assert.Equal(4, points.Count);
        Assert.Equal(("47.5", "10.5"), ((string)points[0].Attribute("lat")!, (string)points[0].Attribute("lon")!));
        Assert.Equal("100", (string?)points[0].Element(Gpx.Ns + "ele"));
        Assert.Equal(Gpx.Ns, points[1].Name.Namespace);
        Assert.Equal("kept", points[3].Descendants().Last().Value);
        // SourceOf gives the element a point was read from, and null for a point inserted since.
        Assert.Same(points[0], tracks.SourceOf(mapped.Track[0]));
        Assert.Null(tracks.SourceOf(mapped.Track[1]));

        // The track is now moved, new, original 1, original 2. Copying indices 2 and 3 and pasting
        // at 4 gives six points; points[3] is still the untouched original at 47.02, 10, while the
        // moved copy at index 5 carries the original's extension content. New points go before the
        // segment's extensions element, which stays last.
        mapped.Track.Paste(4, mapped.Track.Copy(Selection.Between(2, 3)));
        mapped.Track.Move(5, 47.575, 10.72);
        tracks.Write(mapped);
        points = document.Xml.Descendants(Gpx.Ns + "trkpt").ToList();
        Assert.Equal(("47.02", "10"), ((string)points[3].Attribute("lat")!, (string)points[3].Attribute("lon")!));
        Assert.Equal(("47.575", "kept"), ((string)points[5].Attribute("lat")!, points[5].Descendants().Last().Value));
        Assert.Equal("extensions", document.Xml.Descendants(Gpx.Ns + "trkseg").Single().Elements().Last().Name.LocalName);
    }

    [Fact]
    public void The_routed_mark_is_added_and_removed_with_its_extensions()
    {
        var document = GpxDocument.NewTrack("t", "\n");
        var mapper = new GpxTrackMapper();
        var mapped = mapper.Read(document).Single();
        // The middle point is routed; writing adds one routed mark under the gr prefix, and
        // reading it back restores the flags in order.
        mapped.Track.ReplaceAll([new(1, 1, null, null), new(2, 2, null, null, 0, true), new(3, 3, null, null)]);
        mapper.Write(mapped);
        Assert.Single(document.Xml.Descendants(GpxTrackMapper.Routing + "routed"));
        Assert.Equal("gr", document.Xml.Root!.GetPrefixOfNamespace(GpxTrackMapper.Routing));

        var again = mapper.Read(document).Single();
        Assert.Equal([false, true, false], again.Track.Points.Select(p => p.Routed));
        // After the routed point is moved, writing leaves neither the routed mark nor an
        // extensions element, so a move drops the flag.
        again.Track.Move(1, 2, 2.5);
        mapper.Write(again);
        Assert.DoesNotContain(document.Xml.Descendants(), e => e.Name.LocalName is "routed" or "extensions");
    }

    [Fact]
    public void Only_the_first_variant_mark_is_read_and_written_and_a_bad_pass_drops_its_junction()
    {
        XNamespace v = GpxTrackMapper.Variants;
        var document = GpxDocument.NewTrack("branch", "\n");
        var trk = document.Xml.Root!.Element(Gpx.Ns + "trk")!;
        // Two variantOf marks: the first holds a junction with pass 2 and one with pass 0. Reading
        // keeps only the first junction of the first mark, and two messages reach the log, one per
        // thing passed over.
        trk.Element(Gpx.Ns + "trkseg")!.AddBeforeSelf(new XElement(Gpx.Ns + "extensions",
            new XElement(v + "variantOf",
                new XElement(v + "junction", new XAttribute("end", "start"), new XAttribute("lat", "1"), new XAttribute("lon", "2"), new XAttribute("pass", "2")),
                new XElement(v + "junction", new XAttribute("end", "finish"), new XAttribute("lat", "3"), new XAttribute("lon", "4"), new XAttribute("pass", "0"))),
            new XElement(v + "variantOf")));
        var log = new List<string>();
        var mapper = new GpxTrackMapper();
        var mapped = mapper.Read(document, log.Add).Single();
        Assert.Equal([new JunctionMark(JunctionEnd.Start, 1, 2, 2)], mapped.Track.Variant!.Junctions);
        Assert.Equal(2, log.Count);

        // Writing replaces the first mark's content and leaves the second variantOf in place, so
        // two remain; a junction built without a pass gets no pass attribute.
        mapped.Track.Variant = new VariantMark([new JunctionMark(JunctionEnd.Finish, 5, 6)]);
        mapper.Write(mapped);
        var marks = document.Xml.Descendants(v + "variantOf").ToList();
        Assert.Equal(2, marks.Count);
        var junction = marks[0].Elements().Single();
        Assert.Equal(("finish", "5", null), ((string)junction.Attribute("end")!, (string)junction.Attribute("lat")!, (string?)junction.Attribute("pass")));
        Assert.Equal("gt", document.Xml.Root.GetPrefixOfNamespace(v));

        var fresh = GpxDocument.NewTrack("new", "\n");
        var plain = mapper.Read(fresh).Single();
        plain.Track.Variant = new VariantMark([new JunctionMark(JunctionEnd.Start, 1, 1, 3)]);
        // On a track with no extensions, the mark goes into a new extensions element between name
        // and trkseg; clearing Variant removes that element again.
        mapper.Write(plain);
        Assert.Equal(["name", "extensions", "trkseg"], fresh.Xml.Root!.Element(Gpx.Ns + "trk")!.Elements().Select(e => e.Name.LocalName));
        plain.Track.Variant = null;
        mapper.Write(plain);
        Assert.Empty(fresh.Xml.Descendants(Gpx.Ns + "extensions"));
    }

    [Fact]
    public void Remove_takes_out_a_segment_and_its_empty_track_and_puts_them_back()
    {
        var document = GpxDocument.NewTrack("t", "\n");
        var mapped = new GpxTrackMapper().Read(document).Single();
        // Removing the only segment also removes its now empty trk, and the returned action puts
        // back the very same segment element.
        var undo = GpxTrackMapper.Remove(mapped);
        Assert.Empty(document.Xml.Descendants(Gpx.Ns + "trk"));
        undo();
        Assert.Same(mapped.Segment, document.Xml.Descendants(Gpx.Ns + "trkseg").Single());
    }

    [Fact]
    public void Waypoints_go_before_the_first_route_or_track_in_the_root_namespace()
    {
        var document = GpxDocument.NewTrack("t", "\n");
        var mapper = new GpxWaypointMapper();
        var mapped = mapper.Read(document);
        mapped.Collection.Add(new Waypoint(1, 2, 300, null, "a", "note", "Flag"));
        mapped.Collection.Add(new Waypoint(3, 4, Name: "b"));
        // Waypoints are placed before the track, and their children follow the order ele, name,
        // desc, sym.
        mapper.Write(mapped);
        Assert.Equal(["wpt", "wpt", "trk"], document.Xml.Root!.Elements().Select(e => e.Name.LocalName));
        var first = document.Xml.Root.Element(Gpx.Ns + "wpt")!;
        Assert.Equal(["ele", "name", "desc", "sym"], first.Elements().Select(e => e.Name.LocalName));

        var again = mapper.Read(document);
        Assert.Equal(("a", "note", "Flag"), (again.Collection[0].Name, again.Collection[0].Note, again.Collection[0].Symbol));
        // Reading back gives the note from desc and the symbol from sym, and SourceOf ties the
        // waypoint to the element just written.
        Assert.Same(first, mapper.SourceOf(again.Collection[0]));
    }
}

public class TrackFileTests
{
    [Fact]
    public void New_track_files_take_free_names_and_the_neighbour_line_ending()
    {
        using var folder = new TempFolder();
        // The neighbouring file uses CRLF, which the new file is expected to copy.
        var beside = folder.Write("Ride.gpx", Gpx.Track("Ride", (1, 1)).Replace("\n", "\r\n"));
        var mapper = new GpxTrackMapper();
        var points = new[] { new TrackPoint(1, 1, 5, null), new TrackPoint(2, 2, 6, null) };

        // Ride.gpx is taken, so the new file becomes Ride_2, and the track inside takes that name
        // as well.
        var path = TrackFile.Write(mapper, beside, "Ride", points, new VariantMark([new JunctionMark(JunctionEnd.Start, 1, 1)]));
        Assert.Equal(folder.File("Ride_2.gpx"), path);
        var written = GpxDocument.Load(path);
        Assert.Equal("\r\n", written.NewLine);
        Assert.True(written.IsFormatted);
        var track = new GpxTrackMapper().Read(written).Single().Track;
        Assert.Equal(("Ride_2", 2), (track.Name, track.Count));
        Assert.NotNull(track.Variant);

        // A folder called Ride_3 blocks that name too, so Free jumps to Ride_4; Free writes
        // nothing, which is why WriteBytes still gets Ride_4.
        Directory.CreateDirectory(folder.File("Ride_3"));
        Assert.Equal("Ride_4", TrackFile.Free(folder.Path, "Ride"));
        Assert.Equal(folder.File("Ride_4.gpx"), TrackFile.WriteBytes(beside, "Ride", [1, 2]));

        // With no points, the track is named after the file; writing again to an existing path is
        // refused with the file name as the first argument.
        TrackFile.WriteNew(mapper, folder.File("empty.gpx"), []);
        Assert.Equal("empty", new GpxTrackMapper().Read(GpxDocument.Load(folder.File("empty.gpx"))).Single().Track.Name);
        var refusal = Assert.Throws<Refusal>(() => TrackFile.WriteNew(mapper, folder.File("empty.gpx"), points));
        Assert.Equal((Reasons.AlreadyExists, "empty.gpx"), (refusal.Key, refusal.Arguments[0]));
    }
}

public class CompoundFileTests
{
    /// <summary>
    /// A ends at latitude 47.01 and B starts at 47.02, so the gap between them is 0.01 degree,
    /// about 1112 m.
    /// </summary>
    private static readonly (double, double)[] A = [(47, 10), (47.01, 10)];
    private static readonly (double, double)[] B = [(47.02, 10), (47.03, 10)];

    [Fact]
    public void A_compound_file_separates_into_a_file_per_segment_named_after_its_tracks()
    {
        using var folder = new TempFolder();
        // Evening has B and an empty segment; it separates into one file with a single segment,
        // and the two waypoints go to a file of their own.
        var path = folder.Write("day.gpx", Gpx.Of([("Morning", [A]), ("Evening", [B, []])], waypoints: 2));
        var document = GpxDocument.Load(path);
        Assert.True(CompoundFile.Is(document));
        // With counts, one item of the first kind alone is not compound, while one of each is.
        Assert.False(CompoundFile.Is(1, 0));
        Assert.True(CompoundFile.Is(1, 1));

        var separated = CompoundFile.Separate(document, path, merge: false);
        // The output folder is named after the file without its extension, and the waypoint file
        // is "<name> waypoints.gpx".
        Assert.Equal(folder.File("day"), separated.Folder);
        Assert.Equal([folder.File("day/Morning.gpx"), folder.File("day/Evening.gpx")], separated.Tracks);
        Assert.Equal(folder.File("day/day waypoints.gpx"), separated.Waypoints);
        Assert.Equal([0, 1], separated.From);
        var evening = GpxDocument.Load(separated.Tracks[1]).Xml;
        Assert.Empty(evening.Descendants(Gpx.Ns + "wpt"));
        Assert.Single(evening.Descendants(Gpx.Ns + "trkseg"));
        Assert.Equal(2, GpxDocument.Load(separated.Waypoints!).Xml.Descendants(Gpx.Ns + "wpt").Count());
        // FolderFor passes over day, which now exists, and day_2, even though it is a file, and
        // gives day_3.
        folder.Write("day_2", "a file takes the name too");
        Assert.Equal(folder.File("day_3"), CompoundFile.FolderFor(path));
    }

    [Fact]
    public void Unsound_names_are_numbered_and_a_merge_records_the_jumps()
    {
        using var folder = new TempFolder();
        // "Same" and "same" clash when case is ignored, so both files fall back to numbered names,
        // and the track inside takes that name too.
        var path = folder.Write("walk.gpx", Gpx.Of([("Same", [A]), ("same", [B])]));
        var numbered = CompoundFile.Separate(GpxDocument.Load(path), path, merge: false);
        Assert.Equal(["walk 01.gpx", "walk 02.gpx"], numbered.Tracks.Select(Path.GetFileName));
        Assert.Equal("walk 02", (string?)GpxDocument.Load(numbered.Tracks[1]).Xml.Descendants(Gpx.Ns + "name").Single());

        // Merging joins both tracks into one file of 4 points and records one jump of about 1112
        // m, the 0.01-degree gap between A and B; the folder is walk_2 because walk now exists.
        var merged = CompoundFile.Separate(GpxDocument.Load(path), path, merge: true);
        Assert.Equal(folder.File("walk_2"), merged.Folder);
        Assert.Equal(1112, Assert.Single(merged.Jumps), 0);
        Assert.Equal(4, GpxDocument.Load(Assert.Single(merged.Tracks)).Xml.Descendants(Gpx.Ns + "trkpt").Count());
    }
}

public class LibraryStoreTests
{
    /// <summary>
    /// Builds a library with a spine Alps and a marked variant beside it in the folder Alps, a
    /// track without a mark, waypoint-only, empty, zero-length, all-zero, malformed and non-GPX
    /// files, plus a dot folder and an old folder.
    /// </summary>
    private static TempFolder Library()
    {
        var folder = new TempFolder();
        folder.Write("Alps/Alps.gpx", Gpx.Track("Alps", (47, 10), (47.01, 10)));
        var branch = new GpxTrackMapper();
        var document = GpxDocument.NewTrack("Alps high", "\n");
        var mapped = branch.Read(document).Single();
        mapped.Track.ReplaceAll([new(47, 10, null, null), new(47.005, 10.01, null, null), new(47.01, 10, null, null)]);
        mapped.Track.Variant = new VariantMark([new JunctionMark(JunctionEnd.Start, 47, 10), new JunctionMark(JunctionEnd.Finish, 47.01, 10)]);
        branch.Write(mapped);
        document.Save(folder.File("Alps/Alps high.gpx"));
        folder.Write("Alps/notes.gpx", Gpx.Track("notes", (1, 1)));
        folder.Write("points.gpx", Gpx.Of([], waypoints: 3));
        folder.Write("nothing.gpx", Gpx.Of([]));
        folder.Write("empty.gpx", "");
        File.WriteAllBytes(folder.File("zeros.gpx"), new byte[64]);
        folder.Write("broken.gpx", "<gpx");
        folder.Write("map.mbtiles", "not opened");
        folder.Write("marks.wpt", "G WGS 84\n");
        folder.Write(".hidden/secret.gpx", Gpx.Track("s", (1, 1)));
        folder.Write("old/stale.gpx", Gpx.Track("s", (1, 1)));
        return folder;
    }

    [Fact]
    public void The_library_lists_every_track_file_with_its_kind()
    {
        using var folder = Library();
        // leaveOut drops the old folder; the dot folder is skipped without being named.
        using var store = new LibraryStore(folder.Path, watch: false, leaveOut: ["old\\"]);
        var kinds = store.Files.ToDictionary(f => f.RelativePath.Replace('\\', '/'), f => f.Kind);
        Assert.Equal(new Dictionary<string, LibraryFileKind>
        {
            ["Alps/Alps.gpx"] = LibraryFileKind.Track, ["Alps/Alps high.gpx"] = LibraryFileKind.Track,
            ["Alps/notes.gpx"] = LibraryFileKind.Track, ["points.gpx"] = LibraryFileKind.Waypoints,
            ["nothing.gpx"] = LibraryFileKind.Empty, ["empty.gpx"] = LibraryFileKind.Unreadable,
            ["zeros.gpx"] = LibraryFileKind.Unreadable, ["broken.gpx"] = LibraryFileKind.Unreadable,
            ["map.mbtiles"] = LibraryFileKind.Map, ["marks.wpt"] = LibraryFileKind.Waypoints,
        }, kinds);
        Assert.Equal(["Alps"], store.Folders);
        var files = store.Files.ToDictionary(f => f.Name);
        Assert.Equal(Reasons.Empty, files["empty"].Problem!.Key);
        // The 64-byte file of zeros is Lost, with its length as the first argument.
        Assert.Equal((Reasons.Lost, 64), (files["zeros"].Problem!.Key, (int)files["zeros"].Problem!.Arguments[0]));
        Assert.Equal(Reasons.NotXml, files["broken"].Problem!.Key);
        Assert.Equal(3, files["points"].Waypoints);
        // Alps runs 0.01 degree of latitude, about 1112 m.
        Assert.Equal(1112, files["Alps"].Tracks.Single().Figures.Distance, 0);
        Assert.True(files["Alps high"].IsFormatted && files["Alps high"].IsVariant);
    }

    [Fact]
    public void A_family_is_its_spine_and_the_variants_beside_it()
    {
        using var folder = Library();
        using var store = new LibraryStore(folder.Path, watch: false);
        // The spine is the file named after its folder; the empty relative folder, the library
        // root, has none.
        Assert.Equal("Alps", store.SpineOf("Alps")!.Name);
        Assert.Null(store.SpineOf(""));
        // A family lists the spine first, then its variants; notes has no variant mark and stands
        // alone, and an unknown path gives an empty family.
        Assert.Equal(["Alps", "Alps high"], store.FamilyOf(folder.File("Alps/Alps high.gpx")).Select(f => f.Name));
        Assert.Equal(["notes"], store.FamilyOf(folder.File("Alps/notes.gpx")).Select(f => f.Name));
        Assert.Empty(store.FamilyOf(folder.File("nowhere.gpx")));
        // Without leaveOut, the old folder is listed.
        Assert.Contains(store.Files, f => f.Name == "stale");
    }

    [Fact]
    public void A_file_that_appears_is_listed_after_Changed()
    {
        using var folder = new TempFolder();
        // Watching is on by default; Changed is raised after the new file is picked up, so the
        // test waits for it, up to ten seconds, before reading Files.
        using var store = new LibraryStore(folder.Path);
        using var changed = new SemaphoreSlim(0);
        store.Changed += () => changed.Release();
        folder.Write("new.gpx", Gpx.Track("n", (1, 1)));
        Assert.True(changed.Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal("new", store.Files.Single().Name);
        Assert.Throws<DirectoryNotFoundException>(() => new LibraryStore(folder.File("missing")));
    }
}

public class ExportTests
{
    /// <summary>
    /// Ten spine points 0.01 degree of latitude apart along longitude 10.
    /// </summary>
    private static readonly (double, double)[] Spine = Enumerable.Range(0, 10).Select(i => (47 + i * 0.01, 10.0)).ToArray();

    /// <summary>
    /// Builds a detour from spine[from] through longitude 10.02 to spine[to], with junction marks
    /// taken from those spine points; moved puts the first point at longitude 11, away from the
    /// point its start mark came from.
    /// </summary>
    private static void Variant(TempFolder folder, string name, int from, int to, bool moved = false)
    {
        var document = GpxDocument.NewTrack(name, "\n");
        var mapper = new GpxTrackMapper();
        var mapped = mapper.Read(document).Single();
        var spine = new Track(null, Spine.Select(p => new TrackPoint(p.Item1, p.Item2, null, null)));
        mapped.Track.ReplaceAll([spine[from] with { Longitude = moved ? 11 : 10 }, new(spine[from].Latitude, 10.02, null, null), spine[to]]);
        mapped.Track.Variant = new VariantMark([Outing.MarkAt(spine, from, JunctionEnd.Start), Outing.MarkAt(spine, to, JunctionEnd.Finish)]);
        mapper.Write(mapped);
        document.Save(Path.Combine(folder.Path, "Tour", name + ".gpx"));
    }

    /// <summary>
    /// The variants east (2 to 4) and north (6 to 8) stay apart, over (3 to 7) overlaps both, moved
    /// has a displaced start, and plain carries no variant mark.
    /// </summary>
    private static TempFolder Family()
    {
        var folder = new TempFolder();
        folder.Write("Tour/Tour.gpx", Gpx.Track("Tour", Spine));
        Variant(folder, "east", 2, 4);
        Variant(folder, "north", 6, 8);
        Variant(folder, "over", 3, 7);
        Variant(folder, "moved", 1, 2, moved: true);
        folder.Write("Tour/plain.gpx", Gpx.Track("plain", (1, 1)));
        return folder;
    }

    [Fact]
    public void An_outing_is_copied_as_it_is()
    {
        using var folder = Family();
        var extra = folder.Write("marks.gpx", Gpx.Of([], 1));
        // Tour, east, north, over, moved and plain make six files, plus the extra file, giving 7
        // copies.
        var copies = Export.Outing(folder.File("Tour"), folder.File("out"), [extra]);
        Assert.Equal(7, copies.Count);
        Assert.Equal(File.ReadAllBytes(folder.File("Tour/east.gpx")), File.ReadAllBytes(folder.File("out/east.gpx")));

        Assert.Equal(Reasons.ExportOver, Assert.Throws<Refusal>(() => Export.Outing(folder.File("Tour"), folder.File("out"))).Key);
        Assert.Equal(Reasons.NoOutingFolder, Assert.Throws<Refusal>(() => Export.Outing(folder.File("none"), folder.File("x"))).Key);
        Directory.CreateDirectory(folder.File("bare"));
        Assert.Equal(Reasons.NothingToExport, Assert.Throws<Refusal>(() => Export.Outing(folder.File("bare"), folder.File("x"))).Key);
        // EAST.GPX clashes with east.gpx when case is ignored; the refusal comes before anything
        // is written, so y holds no files.
        var clash = Assert.Throws<Refusal>(() => Export.Outing(folder.File("Tour"), folder.File("y"), [folder.Write("elsewhere/EAST.GPX", "")]));
        Assert.Equal((Reasons.ExportClash, "east.gpx"), (clash.Key, ((string)clash.Arguments[1]).ToLowerInvariant()));
        Assert.False(Directory.Exists(folder.File("y")) && Directory.EnumerateFiles(folder.File("y")).Any());
    }

    [Fact]
    public void The_composed_file_is_the_spine_with_the_chosen_variants_in_it()
    {
        using var folder = Family();
        // north is found in Tour although the path names another folder, as its detour at index 7
        // shows.
        var path = Export.Composed(folder.File("Tour"), ["east.gpx", "elsewhere/north.gpx"], folder.File("out/composed.gpx"));
        var track = new GpxTrackMapper().Read(GpxDocument.Load(path)).Single().Track;
        // Each variant has as many points as the spine stretch it replaces; spine points 3 and 7
        // go and the detour points at 10.02 take their places, so the count stays 10.
        Assert.Equal(("Tour", 10 - 1 - 1 + 2), (track.Name, track.Count));
        Assert.Equal(10.02, track[3].Longitude);
        Assert.Equal(10.02, track[7].Longitude);
        // Composing leaves the spine file untouched.
        Assert.DoesNotContain("10.02", File.ReadAllText(folder.File("Tour/Tour.gpx")));
    }

    [Fact]
    public void Composing_refuses_in_order_of_what_is_most_basic()
    {
        using var folder = Family();
        string Refused(params string[] variants) =>
            Assert.Throws<Refusal>(() => Export.Composed(folder.File("Tour"), variants, folder.File("c.gpx"))).Key;
        // A moved junction is reported before the overlap of over and east; without moved, the
        // overlap is what remains.
        Assert.Equal(Reasons.JunctionMoved, Refused("over.gpx", "east.gpx", "moved.gpx"));
        Assert.Equal(Reasons.VariantsOverlap, Refused("over.gpx", "east.gpx"));
        Assert.Equal(Reasons.IsTheSpine, Refused("Tour.gpx"));
        Assert.Equal(Reasons.NotAVariant, Refused("plain.gpx"));
        Assert.Equal(Reasons.NoSuchFile, Refused("ghost.gpx"));
        Assert.Equal(Reasons.NoOutingFolder, Assert.Throws<Refusal>(() => Export.Composed(folder.File("none"), [], folder.File("c.gpx"))).Key);
        // An output path inside the outing folder is refused.
        Assert.Equal(Reasons.ExportOver, Assert.Throws<Refusal>(() => Export.Composed(folder.File("Tour"), [], folder.File("Tour/east.gpx"))).Key);
        File.Move(folder.File("Tour/Tour.gpx"), folder.File("Tour/spine.gpx"));
        // Once no file carries the folder's name, the folder is not a family.
        Assert.Equal(Reasons.NotAFamily, Refused());
        folder.Write("Tour/Tour.gpx", Gpx.Of([], 1));
        Assert.Equal(Reasons.SpineWithoutTrack, Refused());
    }

    [Fact]
    public void A_variant_with_one_end_unmarked_is_loose()
    {
        using var folder = Family();
        var path = folder.File("Tour/east.gpx");
        var document = GpxDocument.Load(path);
        var mapper = new GpxTrackMapper();
        var mapped = mapper.Read(document).Single();
        // Keeping only the start junction leaves the finish unmarked, which composing refuses as
        // loose.
        mapped.Track.Variant = new VariantMark([mapped.Track.Variant!.Junctions[0]]);
        mapper.Write(mapped);
        document.Save(path);
        Assert.Equal(Reasons.VariantLoose, Assert.Throws<Refusal>(() => Export.Composed(folder.File("Tour"), ["east.gpx"], folder.File("c.gpx"))).Key);
    }
}

public class DeviceTests
{
    [Fact]
    public void A_drive_holding_every_marker_is_a_plugged_device()
    {
        using var folder = new TempFolder();
        // The trailing separator makes the path look like a drive root.
        var drive = Directory.CreateDirectory(folder.File("usb")).FullName + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(folder.File("usb/Data"));
        // A drive with Data but no AppData is not a device.
        Assert.Empty(Devices.On([drive]));
        Directory.CreateDirectory(folder.File("usb/AppData"));

        // A path that does not exist is passed over; the name joins a fixed prefix with the drive
        // folder, and files to send go under Data/traces.
        var plugged = Assert.Single(Devices.On([drive, folder.File("other")]));
        Assert.Equal("TwoNav - " + folder.File("usb"), plugged.Name);
        Assert.Equal(folder.File("usb/Data"), plugged.DataRoot);
        Assert.Equal(Path.GetFullPath(folder.File("usb/Data/traces")), plugged.SendRoot);
        Assert.Contains(Devices.LocalDrives(), d => Directory.Exists(d));
    }
}
