/*
 * Checks the readers that turn FIT, CompeGPS waypoint, KML and KMZ input into GPX XML, and the
 * GpxDocument load, save and element-editing helpers. FitBytes assembles FIT files by hand so each
 * test can set exactly the header, definition messages, data records and trailing check word it
 * needs, including damaged and chained files. Readers report unreadable input by throwing a
 * Refusal whose Key is one of the Reasons constants and whose Arguments carry the offending text,
 * and the tests compare these rather than messages.
 */
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using GpxTool.Gpx;
using GpxTool.Providers.Strings;
using Xunit;

namespace GpxTool.Tests;

/// <summary>FIT files put together byte by byte: a header, definitions, records, and the CRC.</summary>
internal static class FitBytes
{
    public static byte[] File(params byte[][] messages) => Chain(true, messages);

    /// <summary>
    /// The 14-byte header holds its own length, 0x10 and two zero bytes, the data length in the
    /// machine's byte order, ".FIT", then two zero bytes; with checkWord false the check word is
    /// left off, as in an unfinished last section.
    /// </summary>
    public static byte[] Chain(bool checkWord, params byte[][] messages)
    {
        var data = messages.SelectMany(m => m).ToArray();
        var bytes = new List<byte> { 14, 0x10, 0, 0 };
        bytes.AddRange(BitConverter.GetBytes((uint)data.Length));
        bytes.AddRange(".FIT"u8.ToArray());
        bytes.AddRange([0, 0]);
        bytes.AddRange(data);
        // The check word is computed over the header and data together and appended after them.
        if (checkWord) bytes.AddRange(BitConverter.GetBytes(Crc(bytes.ToArray())));
        return bytes.ToArray();
    }

    /// <summary>
    /// Setting 0x40 on the record header marks a definition for the given local slot; after two
    /// zero bytes and the global message number come three bytes per field: number, size and a zero
    /// base type.
    /// </summary>
    public static byte[] Define(int slot, ushort global, params (byte Number, byte Size)[] fields) =>
        [(byte)(0x40 | slot), 0, 0, .. BitConverter.GetBytes(global), (byte)fields.Length,
            .. fields.SelectMany(f => new byte[] { f.Number, f.Size, 0 })];

    /// <summary>
    /// A data record is just the slot byte, with the top bits clear, followed by the field values
    /// in the order the slot's definition gave them.
    /// </summary>
    public static byte[] Data(int slot, params byte[][] values) => [(byte)slot, .. values.SelectMany(v => v)];

    /// <summary>
    /// Degrees become semicircles by scaling 180 degrees to 2^31, so 90 degrees is 1073741824.
    /// </summary>
    public static byte[] Semicircles(double degrees) => BitConverter.GetBytes((int)Math.Round(degrees * 2147483648.0 / 180));

    public static byte[] Seconds(uint seconds) => BitConverter.GetBytes(seconds);

    /// <summary>The record layout: latitude, longitude, altitude and timestamp.</summary>
    public static byte[] RecordDefinition(int slot = 0) => Define(slot, 20, (0, 4), (1, 4), (2, 2), (253, 4));

    /// <summary>
    /// Altitude is stored as (metres + 500) * 5 in a ushort, so 812.4 m becomes 6562 and -12 m
    /// becomes 2440.
    /// </summary>
    public static byte[] Record(double lat, double lon, double metres, uint time, int slot = 0) =>
        Data(slot, Semicircles(lat), Semicircles(lon), BitConverter.GetBytes((ushort)((metres + 500) * 5)), Seconds(time));

    /// <summary>
    /// A file-id message with a single one-byte field, the file type, defined and sent on slot 1.
    /// </summary>
    public static byte[] FileId(byte type) => [.. Define(1, 0, (0, 1)), .. Data(1, [type])];

    private static ushort Crc(byte[] bytes)
    {
        ushort[] table = [0x0000, 0xcc01, 0xd801, 0x1400, 0xf001, 0x3c00, 0x2800, 0xe401, 0xa001, 0x6c00, 0x7800, 0xb401, 0x5000, 0x9c01, 0x8801, 0x4400];
        ushort crc = 0;
        foreach (var b in bytes)
        {
            // Each byte is folded in as two 4-bit halves, the low half first, each step shifting
            // the running value right by four and mixing in two table entries.
            crc = (ushort)(((crc >> 4) & 0x0fff) ^ table[crc & 0x0f] ^ table[b & 0x0f]);
            crc = (ushort)(((crc >> 4) & 0x0fff) ^ table[crc & 0x0f] ^ table[(b >> 4) & 0x0f]);
        }
        return crc;
    }
}

public class FitTests
{
    private static readonly XNamespace Gpx = "http://www.topografix.com/GPX/1/1";

    /// <summary>
    /// Returns only the Key of the Refusal, so tests can compare against Reasons constants.
    /// </summary>
    private static string Refused(byte[] bytes) => Assert.Throws<Refusal>(() => Fit.Parse(bytes)).Key;

    [Fact]
    public void An_activity_reads_as_a_track_of_points_with_height_and_time()
    {
        using var folder = new TempFolder();
        var path = folder.File("ride.fit");
        File.WriteAllBytes(path, FitBytes.File(FitBytes.FileId(4), FitBytes.RecordDefinition(),
            FitBytes.Record(47.5, 10.25, 812.4, 1_000_000_000), FitBytes.Record(47.501, -10.25, -12, 1_000_000_010)));

        var document = GpxDocument.Load(path);
        // A file converted from FIT is not taken as formatted, unlike a GPX written by Save.
        Assert.False(document.IsFormatted);
        var points = document.Xml.Descendants(Gpx + "trkpt").ToList();
        Assert.Equal(2, points.Count);
        Assert.Equal(47.5, (double)points[0].Attribute("lat")!, 6);
        Assert.Equal(-10.25, (double)points[1].Attribute("lon")!, 6);
        // Heights are decoded back as 6562 / 5 - 500 = 812.4 and written without a trailing zero
        // or exponent.
        Assert.Equal("812.4", (string?)points[0].Element(Gpx + "ele"));
        Assert.Equal("-12", (string?)points[1].Element(Gpx + "ele"));
        // FIT seconds count from FIT's own epoch, not the Unix one, so 1,000,000,000 maps to this
        // instant in UTC.
        Assert.Equal("2021-09-08T01:46:40Z", (string?)points[0].Element(Gpx + "time"));
        Assert.Equal("UniGpx", (string?)document.Xml.Root!.Attribute("creator"));
    }

    [Fact]
    public void A_course_names_its_track_and_keeps_named_places_but_not_turns()
    {
        // Name fields are padded with zero bytes, which the reader trims off.
        var name = "Loop\0\0\0\0"u8.ToArray();
        var bytes = FitBytes.File(FitBytes.FileId(6),
            FitBytes.Define(2, 31, (5, (byte)name.Length)), FitBytes.Data(2, name),
            FitBytes.Define(3, 32, (2, 4), (3, 4), (5, 1), (6, 8)),
            FitBytes.Data(3, FitBytes.Semicircles(46), FitBytes.Semicircles(7), [9], "Summit\0\0"u8.ToArray()),
            FitBytes.Data(3, FitBytes.Semicircles(46), FitBytes.Semicircles(7), [6], "Left\0\0\0\0"u8.ToArray()),
            FitBytes.RecordDefinition(), FitBytes.Record(46, 7, 0, 5));

        var root = Fit.Parse(bytes).Root!;
        Assert.Equal("Loop", (string?)root.Element(Gpx + "trk")!.Element(Gpx + "name"));
        // The course point of type 9 becomes a waypoint and the one of type 6 is dropped.
        Assert.Equal(["Summit"], root.Elements(Gpx + "wpt").Select(w => (string)w.Element(Gpx + "name")!));
        // Waypoints are written before the track in the GPX root.
        Assert.Same(root.Elements().First(), root.Element(Gpx + "wpt"));
    }

    [Fact]
    public void Compressed_timestamps_count_on_from_the_last_full_one()
    {
        var bytes = FitBytes.File(FitBytes.RecordDefinition(), FitBytes.Record(1, 1, 0, 100),
            FitBytes.Define(1, 20, (0, 4), (1, 4)),
            // 100 is 0b1100100, low five bits 4: a compressed 6 means 102, a compressed 2 wraps to 130.
            [0x80 | (1 << 5) | 6, .. FitBytes.Semicircles(1), .. FitBytes.Semicircles(1)],
            [0x80 | (1 << 5) | 2, .. FitBytes.Semicircles(1), .. FitBytes.Semicircles(1)]);
        var times = Fit.Parse(bytes).Descendants(Gpx + "time").Select(t => DateTimeOffset.Parse(t.Value)).ToList();
        // The full timestamp is 100 and the two compressed ones give 102 and 130, hence offsets of
        // 0, 2 and 30 seconds.
        Assert.Equal([0.0, 2, 30], times.Select(t => (t - times[0]).TotalSeconds));
    }

    [Fact]
    public void A_chained_file_reads_every_section_with_its_own_definitions()
    {
        var first = FitBytes.File(FitBytes.RecordDefinition(), FitBytes.Record(1, 1, 0, 1));
        var second = FitBytes.File(FitBytes.RecordDefinition(), FitBytes.Record(2, 2, 0, 2));
        // Concatenated FIT files are read section by section, each with its own header and check
        // word.
        Assert.Equal(2, Fit.Parse([.. first, .. second]).Descendants(Gpx + "trkpt").Count());

        // A second section using a slot only the first defined is refused.
        var orphan = FitBytes.File(FitBytes.Record(2, 2, 0, 2));
        Assert.Equal(Reasons.FitUndefined, Refused([.. first, .. orphan]));

        // A last section without its check word is read to the end.
        Assert.Single(Fit.Parse(FitBytes.Chain(false, FitBytes.RecordDefinition(), FitBytes.Record(1, 1, 0, 1)))
            .Descendants(Gpx + "trkpt"));
    }

    [Fact]
    public void Damaged_and_empty_files_are_refused_by_kind()
    {
        var good = FitBytes.File(FitBytes.RecordDefinition(), FitBytes.Record(1, 1, 0, 1));
        // Index 20 is the first field number of the record definition; flipping it keeps the
        // length the same, so only the check word catches it.
        good[20] ^= 0xff;
        Assert.Equal(Reasons.FitChecksum, Refused(good));
        Assert.Equal(Reasons.NotFit, Refused("not a fit file at all"u8.ToArray()));
        // A data record on slot 0 with no definition before it is refused.
        Assert.Equal(Reasons.FitUndefined, Refused(FitBytes.File(FitBytes.Record(1, 1, 0, 1))));

        // A file with no messages at all has no points to make a track from.
        Assert.Equal(Reasons.FitNoTrack, Refused(FitBytes.File()));
        // int.MaxValue in both position fields is FIT's no-value marker, so this activity record
        // has no position.
        var noPosition = FitBytes.Data(0, BitConverter.GetBytes(int.MaxValue), BitConverter.GetBytes(int.MaxValue), [0, 0], FitBytes.Seconds(1));
        Assert.Equal(Reasons.FitActivityWithoutPosition, Refused(FitBytes.File(FitBytes.FileId(4), FitBytes.RecordDefinition(), noPosition)));
        // Each file type whose file holds nothing but a file-id message is refused with its own
        // reason, and type 40 falls back to the general no-track reason.
        foreach (var (type, reason) in new (byte, string)[]
                 {
                     (6, Reasons.FitEmptyCourse), (2, Reasons.FitSettings), (5, Reasons.FitWorkout),
                     (9, Reasons.FitWeight), (28, Reasons.FitMonitoring), (40, Reasons.FitNoTrack),
                 })
            Assert.Equal(reason, Refused(FitBytes.File(FitBytes.FileId(type))));
    }
}

public class CompeGpsWaypointsTests
{
    private static readonly XNamespace Gpx = "http://www.topografix.com/GPX/1/1";
    /// <summary>
    /// A fixed +2 hour zone lets the test check that waypoint times are read as local to the given
    /// zone.
    /// </summary>
    private static readonly TimeZoneInfo Plus2 = TimeZoneInfo.CreateCustomTimeZone("plus2", TimeSpan.FromHours(2), "plus2", "plus2");

    [Fact]
    public void A_waypoint_file_reads_as_gpx_waypoints()
    {
        using var folder = new TempFolder();
        var path = folder.Write("points.wpt",
            "B  UTF-8\r\nG  WGS 84\r\nU  1\r\nW  Col_du_Pas A 45.5N 6.25W 12-Mar-2024 10:30:00 1520 A high   pass\r\nw  Summit,0,-1.0\r\n");
        var document = GpxDocument.Load(path);
        var wpt = document.Xml.Root!.Element(Gpx + "wpt")!;
        Assert.Equal("45.5", (string?)wpt.Attribute("lat"));
        Assert.Equal("-6.25", (string?)wpt.Attribute("lon"));
        // The values are added in GPX schema order whatever order the line gave them.
        Assert.Equal(["ele", "time", "name", "desc", "sym"], wpt.Elements().Select(e => e.Name.LocalName));
        // Underscores in the name become spaces, while runs of spaces in the description collapse
        // to one.
        Assert.Equal("Col du Pas", (string?)wpt.Element(Gpx + "name"));
        Assert.Equal("A high pass", (string?)wpt.Element(Gpx + "desc"));
        Assert.Equal("Summit", (string?)wpt.Element(Gpx + "sym"));
        // The document keeps the line ending found in the source text.
        Assert.Equal("\r\n", document.NewLine);

        var inZone = CompeGpsWaypoints.Parse("G WGS 84\nW x A 12.5S 3E 12-Mar-2024 10:30:00\n", Plus2);
        // 10:30 in a +2 zone is 08:30 UTC.
        Assert.Equal("2024-03-12T08:30:00Z", (string?)inZone.Descendants(Gpx + "time").Single());
        Assert.Equal("-12.5", (string?)inZone.Descendants(Gpx + "wpt").Single().Attribute("lat"));
    }

    [Fact]
    public void Files_that_are_not_plain_WGS84_degrees_in_UTF8_are_refused()
    {
        Refusal Refused(string text) => Assert.Throws<Refusal>(() => CompeGpsWaypoints.Parse(text, Plus2));
        // A W line before the G line is refused as not a waypoint file, and so is a file with no G
        // line.
        Assert.Equal(Reasons.NotTwoNav, Refused("W x A 1N 1E\nG WGS 84\n").Key);
        Assert.Equal(Reasons.NotTwoNav, Refused("B UTF-8\n").Key);
        // The encoding named on the B line comes back as the refusal's argument.
        var encoding = Refused("B ANSI\nG WGS 84\n");
        Assert.Equal((Reasons.NotUtf8, "ANSI"), (encoding.Key, encoding.Arguments[0]));
        Assert.Equal(Reasons.NotWgs84, Refused("G European 1950\n").Key);
        // A coordinate kind other than A is refused as not in degrees.
        Assert.Equal(Reasons.NotDegrees, Refused("G WGS 84\nW x U 1 2\n").Key);
        var coordinate = Refused("G WGS 84\nW x A north 1E\n");
        Assert.Equal((Reasons.NotACoordinate, "north"), (coordinate.Key, coordinate.Arguments[0]));
    }
}

public class KmlTests
{
    private static readonly XNamespace Gpx = "http://www.topografix.com/GPX/1/1";

    /// <summary>
    /// KML gives coordinates as longitude, latitude and an optional altitude, with tuples split by
    /// any whitespace, including line breaks and leading or trailing spaces.
    /// </summary>
    private const string Document = """
        <kml xmlns="http://www.opengis.net/kml/2.2"><Document>
          <Placemark><name>Hut</name><description>Open in summer</description><Point><coordinates>10.5,47.25,2100</coordinates></Point></Placemark>
          <Placemark><name>Ridge</name><MultiGeometry>
            <LineString><coordinates>10,47 10.1,47.1,500</coordinates></LineString>
            <LineString><coordinates> 10.2,47.2
              10.3,47.3 </coordinates></LineString>
          </MultiGeometry></Placemark>
        </Document></kml>
        """;

    private static void AssertRead(XDocument gpx)
    {
        var root = gpx.Root!;
        var wpt = root.Element(Gpx + "wpt")!;
        // The point's first coordinate becomes lon and its second lat, and its altitude becomes
        // ele.
        Assert.Equal(("47.25", "10.5", "2100", "Hut", "Open in summer"),
            ((string)wpt.Attribute("lat")!, (string)wpt.Attribute("lon")!, (string)wpt.Element(Gpx + "ele")!,
                (string)wpt.Element(Gpx + "name")!, (string)wpt.Element(Gpx + "desc")!));
        var trk = root.Element(Gpx + "trk")!;
        Assert.Equal("Ridge", (string?)trk.Element(Gpx + "name"));
        // Each LineString in a MultiGeometry becomes its own segment of the placemark's track.
        Assert.Equal([2, 2], trk.Elements(Gpx + "trkseg").Select(s => s.Elements(Gpx + "trkpt").Count()));
        Assert.Equal("47.1", (string?)trk.Descendants(Gpx + "trkpt").ElementAt(1).Attribute("lat"));
        // Only the one tuple with an altitude gets an ele element.
        Assert.Equal("500", (string?)trk.Descendants(Gpx + "ele").Single());
    }

    [Fact]
    public void A_kml_file_reads_as_waypoints_and_tracks()
    {
        using var folder = new TempFolder();
        AssertRead(GpxDocument.Load(folder.Write("walk.kml", Document)).Xml);
    }

    [Fact]
    public void A_kmz_reads_its_doc_kml_else_its_first_kml()
    {
        using var folder = new TempFolder();
        string Zip(string name, params (string Entry, string Text)[] entries)
        {
            var path = folder.File(name);
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            foreach (var (entry, text) in entries)
                using (var writer = new StreamWriter(zip.CreateEntry(entry).Open()))
                    writer.Write(text);
            return path;
        }

        // doc.kml is chosen even though another .kml entry comes first in the archive.
        AssertRead(Kml.LoadZipped(Zip("a.kmz", ("other.kml", "<kml/>"), ("doc.kml", Document))));
        // Without doc.kml, the first .kml entry is read, even inside a folder and after other
        // files.
        AssertRead(GpxDocument.Load(Zip("b.kmz", ("files/readme.txt", "hi"), ("files/walk.kml", Document))).Xml);
        Assert.Equal(Reasons.KmzWithoutKml, Assert.Throws<Refusal>(() => Kml.LoadZipped(Zip("c.kmz", ("a.txt", "")))).Key);
    }

    [Fact]
    public void Kml_that_cannot_be_read_is_refused_with_its_reason()
    {
        using var folder = new TempFolder();
        Refusal Refused(string text) => Assert.Throws<Refusal>(() => Kml.Load(folder.Write("x.kml", text)));
        // Well-formed XML whose root is not kml is refused the same way as text that is not XML at
        // all.
        Assert.Equal(Reasons.NotKml, Refused("<gpx/>").Key);
        Assert.Equal(Reasons.NotKml, Refused("this is not xml").Key);
        // A .kmz that is not a zip archive is refused as NotKml too.
        Assert.Equal(Reasons.NotKml, Assert.Throws<Refusal>(() => Kml.LoadZipped(folder.Write("x.kmz", "not a zip"))).Key);
        var tuple = Refused("<kml><Placemark><Point><coordinates>10</coordinates></Point></Placemark></kml>");
        // A tuple with a single value has no latitude and is refused with that tuple as its
        // argument.
        Assert.Equal((Reasons.NotACoordinate, "10"), (tuple.Key, tuple.Arguments[0]));
        var number = Refused("<kml><Placemark><LineString><coordinates>10,4x7</coordinates></LineString></Placemark></kml>");
        // A bad number is reported alone, not with the rest of its tuple.
        Assert.Equal((Reasons.NotANumber, "4x7"), (number.Key, number.Arguments[0]));
    }
}

public class GpxDocumentTests
{
    internal const string Ride = """
        <?xml version="1.0" encoding="UTF-8"?>
        <gpx version="1.1" creator="someone" xmlns="http://www.topografix.com/GPX/1/1">
          <wpt lat="47.1" lon="10.1"><name>Hut</name></wpt>
          <trk><name>Ride</name><trkseg>
            <trkpt lat="47" lon="10"><ele>100</ele><time>2024-05-01T08:00:00Z</time></trkpt>
            <trkpt lat="47.01" lon="10"><ele>150.5</ele><time>2024-05-01T08:05:00.25Z</time></trkpt>
            <trkpt lat="47.02" lon="10"><extensions><other>kept</other></extensions></trkpt>
          </trkseg></trk>
        </gpx>
        """;

    [Fact]
    public void Save_then_load_is_formatted_and_keeps_the_line_ending()
    {
        using var folder = new TempFolder();
        // The sample's line endings are turned into CRLF to check that the ending survives loading
        // and saving.
        var loaded = GpxDocument.Load(folder.Write("ride.gpx", Ride.Replace("\n", "\r\n")));
        Assert.Equal("\r\n", loaded.NewLine);
        Assert.False(loaded.IsFormatted);

        loaded.Save(folder.File("saved.gpx"));
        var bytes = File.ReadAllBytes(folder.File("saved.gpx"));
        // Save writes UTF-8 without a byte-order mark.
        Assert.False(bytes.AsSpan().StartsWith(Encoding.UTF8.Preamble));
        // Saved files are indented with two spaces, using the document's own line ending.
        Assert.Contains("\r\n  <wpt", Encoding.UTF8.GetString(bytes));
        var saved = GpxDocument.Load(folder.File("saved.gpx"));
        // A file written by Save loads back as formatted.
        Assert.True(saved.IsFormatted);
        Assert.Equal("\r\n", saved.NewLine);

        // With swaps the XML while keeping the document's settings, such as its line ending.
        var other = saved.With(new XDocument(new XElement("gpx")));
        Assert.Equal("\r\n", other.NewLine);
        Assert.Equal("gpx", other.Xml.Root!.Name.LocalName);
    }

    [Fact]
    public void Text_that_is_not_xml_is_refused_with_the_parser_as_cause()
    {
        using var folder = new TempFolder();
        var refusal = Assert.Throws<Refusal>(() => GpxDocument.Load(folder.Write("notes.gpx", "just words")));
        Assert.Equal((Reasons.NotXml, "notes.gpx"), (refusal.Key, refusal.Arguments[0]));
        // The XmlException is kept as the inner exception, and the file name, not the full path,
        // is the argument.
        Assert.IsType<System.Xml.XmlException>(refusal.InnerException);
    }

    [Fact]
    public void A_new_track_is_gpx_one_one_with_one_empty_segment()
    {
        var xml = GpxDocument.NewTrack("Morning", "\n").Xml.Root!;
        XNamespace gpx = "http://www.topografix.com/GPX/1/1";
        Assert.Equal((gpx + "gpx", "1.1", "UniGpx"), (xml.Name, (string)xml.Attribute("version")!, (string)xml.Attribute("creator")!));
        Assert.Equal("Morning", (string?)xml.Element(gpx + "trk")!.Element(gpx + "name"));
        // The new track starts with one segment that holds no points.
        Assert.False(xml.Element(gpx + "trk")!.Element(gpx + "trkseg")!.HasElements);
    }

    [Fact]
    public void Elements_write_values_in_schema_order_and_leave_equal_ones_as_they_were()
    {
        XNamespace ns = "http://www.topografix.com/GPX/1/0";
        // The 1.0 namespace checks that new children follow the element's own namespace instead of
        // a fixed one.
        var wpt = new XElement(ns + "wpt", new XAttribute("lat", "47.10"), new XElement(ns + "name", "a"),
            new XElement(ns + "sym", "Flag"), new XElement(ns + "ele", "100.0"));
        wpt.SetNumberAttribute("lat", 47.1);
        wpt.SetNumberChild("ele", 100);
        wpt.SetTimeChild(new DateTimeOffset(2024, 1, 1, 10, 0, 0, TimeSpan.FromHours(2)));
        wpt.SetTextChild("desc", "d");
        // 47.10 equals 47.1 as a number, so the existing text stays as written; likewise "100.0"
        // for 100.
        Assert.Equal("47.10", (string?)wpt.Attribute("lat"));
        Assert.Equal("100.0", (string?)wpt.Element(ns + "ele"));
        // New children go in at their schema place, time before name and desc between name and
        // sym, while the existing ele is left where it stood.
        Assert.Equal(["time", "name", "desc", "sym", "ele"], wpt.Elements().Select(e => e.Name.LocalName));
        // 10:00 at +2 hours is written as 08:00 UTC.
        Assert.Equal("2024-01-01T08:00:00Z", (string?)wpt.Element(ns + "time"));
        Assert.All(wpt.Elements(), e => Assert.Equal(ns, e.Name.Namespace));

        wpt.SetTimeChild(new DateTimeOffset(2024, 1, 1, 8, 0, 0, 500, TimeSpan.Zero));
        // Fractional seconds are written with trailing zeros trimmed.
        Assert.Equal("2024-01-01T08:00:00.5Z", (string?)wpt.Element(ns + "time"));
        wpt.SetNumberAttribute("lat", 47.25);
        // A null value removes the child rather than leaving it empty.
        wpt.SetTextChild("name", null);
        wpt.SetNumberChild("ele", null);
        Assert.Equal("47.25", (string?)wpt.Attribute("lat"));
        Assert.Equal(["time", "desc", "sym"], wpt.Elements().Select(e => e.Name.LocalName));

        Assert.Null("x".Number());
        Assert.Null(((string?)null).Timestamp());
        // A timestamp without an offset is read as UTC.
        Assert.Equal(TimeSpan.Zero, "2024-01-01T08:00:00".Timestamp()!.Value.Offset);
    }
}
