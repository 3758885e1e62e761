using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using GpxTool.Providers.Strings;

namespace GpxTool.Gpx;

/// <summary>
/// The FIT activity file (<c>.fit</c>) — what Garmin, Wahoo, Suunto, COROS and polar bike computers record the ride
/// into. A self-describing binary format: every byte names its own meaning, so the reader refuses anything whose
/// header or checksum does not hold up, rather than handing routing engines a guess.
/// </summary>
/// <remarks>
/// Of a FIT file only a few messages carry the trail. The file-id message says what kind of file this is; the record
/// messages of an activity are the track — latitude and longitude in semicircles of a 360°/2³² turn, altitude in
/// fifths of a metre above −500 m, time in seconds counted from midnight UTC of 31 December 1989 — and a course adds
/// its name and the named places along the route. A file that yields no place at all, a workout or a monitoring file
/// among them, is refused with a reason that names its kind rather than treated as an empty one.
/// </remarks>
public static class Fit
{
    private static readonly XNamespace Gpx11 = "http://www.topografix.com/GPX/1/1";

    /// <summary>The instant a FIT timestamp counts from — 31 December 1989 at midnight UTC.</summary>
    private static readonly DateTime Epoch = new(1989, 12, 31, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// The course-point types a course uses for <em>how</em> to turn rather than for a place worth naming; such
    /// points do not become waypoints.
    /// </summary>
    private static readonly HashSet<byte> TurnCues = [6, 7, 8, 16, 17, 18, 19, 20, 21, 22, 23];

    /// <summary>Reads a FIT file as a GPX document.</summary>
    public static XDocument Load(string path) => Parse(File.ReadAllBytes(path));

    public static XDocument Parse(byte[] bytes)
    {
        Reading read = new();
        // A chained file repeats header and data per section; each section is read in turn.
        int offset = 0;
        while (offset < bytes.Length && ReadFile(bytes, offset, read) is int end) offset = end;
        // A file with only waypoints is still turned into a document, only with no track.
        if (read.Points.Count == 0 && read.Waypoints.Count == 0)
            // The reason names the kind the file says it is.
            throw new Refusal(Empty(read.FileType));

        XElement gpx = new(Gpx11 + "gpx",
            new XAttribute("version", "1.1"), new XAttribute("creator", "UniGpx"));
        // Waypoints lead the document, as the GPX 1.1 schema orders them.
        gpx.Add(read.Waypoints);
        // No empty trk element is written when the file has no positions.
        if (read.Points.Count > 0)
        {
            XElement track = new(Gpx11 + "trk");
            // A course's name, when it has one, names the track.
            if (read.Name is { Length: > 0 } name) track.Add(new XElement(Gpx11 + "name", name));
            track.Add(new XElement(Gpx11 + "trkseg", read.Points));
            gpx.Add(track);
        }
        return new XDocument(new XDeclaration("1.0", "UTF-8", null), gpx);
    }

    /// <summary>
    /// Reads one file — whole or one leg of a chain — and returns where the next begins, or <c>null</c> when none does.
    /// </summary>
    private static int? ReadFile(byte[] bytes, int start, Reading read)
    {
        // A header shorter than 12 bytes, or one running past the end of the bytes, cannot hold
        // the ".FIT" tag at offsets 8 to 11.
        int size = bytes.Length - start >= 12 ? bytes[start] : 0;
        if (size < 12 || start + size > bytes.Length
            || Encoding.ASCII.GetString(bytes, start + 8, 4) != ".FIT")
            return start == 0
                ? throw new Refusal(Reasons.NotFit)
                // Bytes after a finished section that do not begin another one end the chain.
                : null;

        // The data size read at offset 4 is added to the header size, so end is the first byte
        // past the data, where the two-byte check word sits; long keeps a large size from
        // overflowing before the bounds check.
        long end = start + size + BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(start + 4));
        // A section that reaches the end of the bytes has no check word after it.
        bool whole = end + 2 <= bytes.Length;
        if (whole && Crc(bytes.AsSpan(start, (int)(end - start))) != BinaryPrimitives
                .ReadUInt16LittleEndian(bytes.AsSpan((int)end)))
            throw new Refusal(Reasons.FitChecksum);
        // Without a check word, the data is read up to the last byte rather than refused.
        int dataEnd = whole ? (int)end : bytes.Length;
        // Every section starts with its own 16 empty definition slots, so a slot from an earlier
        // leg of a chain is never used.
        Definition?[] definitions = new Definition?[16];
        int at = start + size;
        while (at < dataEnd)
        {
            byte header = bytes[at++];
            if ((header & 0x80) == 0 && (header & 0x40) != 0)
            {
                // A definition rewrites its slot whether or not this reader parses the message — a layout the
                // previous definition answered for must be gone once a new one takes the number.
                if (Define(bytes, at, dataEnd, developer: (header & 0x20) != 0) is not { } definition)
                    break;
                definitions[header & 0x0f] = definition;
                at += definition.Size;
                continue;
            }

            uint? time = null;
            if ((header & 0x80) != 0)
            {
                // Compressed header: the five bits are the low bits of the time, counted on from the last full
                // timestamp and wrapping every 32 seconds.
                time = read.LastTime + (uint)(((header & 0x1f) - read.LastTime) & 0x1f);
                read.LastTime = time.Value;
            }
            // A compressed header has only two bits of slot, so it can reach only definitions 0 to
            // 3, while a normal header reaches all 16.
            int slot = (header & 0x80) != 0 ? (header >> 5) & 3 : header & 0x0f;
            // A data message whose slot has not been defined yet cannot be measured, so the rest
            // of the section cannot be found and the whole file is refused.
            Definition kind = definitions[slot] ?? throw new Refusal(Reasons.FitUndefined);
            // A message cut off by the end of the data ends the section instead of reading past
            // it.
            if (at + kind.Length > dataEnd) break;
            Message(new Fields(bytes.AsSpan(at, kind.Length), kind), time, read);
            at += kind.Length;
        }

        // The next section starts after the two check-word bytes. A section with no check word
        // ends the chain.
        return whole ? (int)end + 2 : null;
    }

    /// <summary>
    /// One definition message, at the definition's first reserved byte: the global number of the message whose fields
    /// it lays out, its byte order, and where each of those fields lies among a data message's own bytes.
    /// </summary>
    /// <returns>The definition, or <c>null</c> when the message is cut off — the file is, and the rest of it with it.</returns>
    private static Definition? Define(byte[] bytes, int at, int limit, bool developer)
    {
        if (at + 5 > limit) return null;

        // Architecture byte 1 means big-endian. Any other value is read as little-endian.
        bool big = bytes[at + 1] == 1;
        ushort global = big
            ? BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(at + 2))
            : BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(at + 2));

        byte count = bytes[at + 4];
        int size = 5 + count * 3;
        // The developer flag adds one more count byte after the field specs, which must also lie
        // inside the data before it is read.
        if (at + size + (developer ? 1 : 0) > limit) return null;

        Dictionary<byte, (int At, int Size)> layout = [];
        int length = 0;
        for (int field = 0; field < count; field++)
        {
            int spec = at + 5 + field * 3;
            // A field number declared twice keeps its first place.
            layout.TryAdd(bytes[spec], (length, bytes[spec + 1]));
            length += bytes[spec + 1];
        }

        if (developer)
        {
            byte kinds = bytes[at + size];
            size += 1 + kinds * 3;
            if (at + size > limit) return null;
            // Developer fields count toward a data message's length; this reader does not read them.
            for (int field = 0; field < kinds; field++)
                length += bytes[at + size - kinds * 3 + field * 3 + 1];
        }

        return new(global, big, layout, size, length);
    }

    private static void Message(Fields fields, uint? compressedTime, Reading read)
    {
        // A message's own timestamp is the base the next compressed header counts on from.
        if (fields.UInt32(253) is { } own) read.LastTime = own;

        switch (fields.Kind.Global)
        {
            case 20: // record
                // A record with no position gives no track point, even when it has a time or
                // height.
                if (Position(fields, 0, 1) is not var (lat, lon)) break;
                XElement trkpt = Point("trkpt", lat, lon);

                // The enhanced altitude (78) before the altitude (2); both are stored on the same scale.
                if ((fields.UInt32(78) ?? fields.UInt16(2)) is { } raw)
                    trkpt.Add(new XElement(Gpx11 + "ele", Height(raw)));

                if ((fields.UInt32(253) ?? compressedTime) is { } timestamp)
                    trkpt.Add(new XElement(Gpx11 + "time", Time(timestamp)));

                read.Points.Add(trkpt);
                break;

            case 31: // course
                // Only the first course name is kept, so a later course message never renames the
                // track.
                if (fields.Text(5) is { } courseName && read.Name is null) read.Name = courseName;
                break;

            case 32: // course point
                // A point with an unknown or invalid type (255) is not a turn cue, so it is kept
                // when it has a name and a position.
                if (fields.Text(6) is { Length: > 0 } pointName && !TurnCues.Contains(fields.Byte(5) ?? (byte)255)
                    && Position(fields, 2, 3) is var (wlat, wlon))
                    read.Waypoints.Add(Point("wpt", wlat, wlon, new XElement(Gpx11 + "name", pointName)));
                break;

            // File id: the first one says what kind of file this is.
            case 0:
                // A file type of 255 reads as no value, so it never takes the place of a later
                // valid one.
                if (fields.Byte(0) is { } type && read.FileType is null) read.FileType = type;
                break;
        }
    }

    /// <summary>
    /// FIT stores places as semicircles of a full turn: <c>degrees × 2³¹ ÷ 180</c>, multiplying out to
    /// the <c>360/2³²</c> degrees per unit.
    /// </summary>
    /// <returns>The position's raw latitude and longitude, or <c>null</c> when the message lacks one of them.</returns>
    private static (int Lat, int Lon)? Position(Fields fields, byte lat, byte lon)
        => fields.Int32(lat) is { } latitude && fields.Int32(lon) is { } longitude ? (latitude, longitude) : null;

    private static XElement Point(string kind, int lat, int lon, params object[] content) => new(Gpx11 + kind,
        new XAttribute("lat", Degrees(lat)), new XAttribute("lon", Degrees(lon)), content);

    /// <summary>
    /// Example: 2³⁰ semicircles × 360 ÷ 2³² = 90 degrees. The factor is worked out in double, so no
    /// int product overflows.
    /// </summary>
    private static string Degrees(int semicircles) => (semicircles * 360.0 / (1L << 32)).ToString("0.########", CultureInfo.InvariantCulture);

    /// <summary>The height the file stored, in fifths of a metre above −500 m, as metres.</summary>
    private static string Height(uint fifths) => (fifths / 5m - 500m).ToString(CultureInfo.InvariantCulture);

    private static string Time(uint seconds) => Epoch.AddSeconds(seconds).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

    /// <summary>
    /// The refusal reason for a file with no place in it, by the kind the file says it is.
    /// </summary>
    private static string Empty(byte? type) => type switch
    {
        null => Reasons.FitNoTrack,
        // An activity: its points carry no position.
        4 => Reasons.FitActivityWithoutPosition,
        // A course without a point along it.
        6 => Reasons.FitEmptyCourse,
        2 => Reasons.FitSettings,
        5 => Reasons.FitWorkout,
        9 => Reasons.FitWeight,
        // Monitoring files.
        15 or 28 or 32 => Reasons.FitMonitoring,
        _ => Reasons.FitNoTrack,
    };

    /// <summary>The FIT CRC-16 over a section's header and data — the file's own check word is compared with it.</summary>
    private static ushort Crc(ReadOnlySpan<byte> bytes)
    {
        ReadOnlySpan<ushort> table =
        [
            0x0000, 0xcc01, 0xd801, 0x1400, 0xf001, 0x3c00, 0x2800, 0xe401,
            0xa001, 0x6c00, 0x7800, 0xb401, 0x5000, 0x9c01, 0x8801, 0x4400,
        ];
        ushort crc = 0;
        foreach (byte value in bytes)
        {
            // The CRC takes each byte as two nibbles, low nibble first and then high, so the two
            // lines must stay in this order.
            crc = (ushort)(((crc >> 4) & 0x0fff) ^ table[crc & 0x0f] ^ table[value & 0x0f]);
            crc = (ushort)(((crc >> 4) & 0x0fff) ^ table[crc & 0x0f] ^ table[(value >> 4) & 0x0f]);
        }
        return crc;
    }

    /// <summary>One definition message: which layout its data messages follow, and how long they run.</summary>
    private sealed record Definition(ushort Global, bool BigEndian,
        Dictionary<byte, (int At, int Size)> Layout, int Size, int Length);

    /// <summary>
    /// One data message's bytes — still in the file, so a field is read as the instant it is wanted rather than every
    /// value up front.
    /// </summary>
    private readonly ref struct Fields(ReadOnlySpan<byte> data, Definition kind)
    {
        private readonly ReadOnlySpan<byte> data = data;

        public Definition Kind { get; } = kind;

        private ReadOnlySpan<byte> Raw(byte number, int size)
            => Kind.Layout.TryGetValue(number, out var field) && field.Size == size
                ? data.Slice(field.At, size)
                // Not in the layout, or declared with another size:
                : [];

        // Each type's invalid value reads as no value: 255, 0xFFFF, 0xFFFFFFFF, 0x7FFFFFFF —
        // the signed field's own is all bits except the top, and `int.MaxValue` is that.
        public byte? Byte(byte number) => Raw(number, 1) is [{ } value and not 0xff] ? value : null;
        public ushort? UInt16(byte number) => Raw(number, 2) is not [_, _] bytes ? null
            : (Kind.BigEndian ? BinaryPrimitives.ReadUInt16BigEndian(bytes) : BinaryPrimitives.ReadUInt16LittleEndian(bytes))
                is not ushort.MaxValue and var value ? value : null;
        public uint? UInt32(byte number) => Raw(number, 4) is not [_, _, _, _] bytes ? null
            : (Kind.BigEndian ? BinaryPrimitives.ReadUInt32BigEndian(bytes) : BinaryPrimitives.ReadUInt32LittleEndian(bytes))
                is not uint.MaxValue and var value ? value : null;
        public int? Int32(byte number) => Raw(number, 4) is not [_, _, _, _] bytes ? null
            : (Kind.BigEndian ? BinaryPrimitives.ReadInt32BigEndian(bytes) : BinaryPrimitives.ReadInt32LittleEndian(bytes))
                is not int.MaxValue and var value ? value : null;

        public string? Text(byte number)
        {
            if (!Kind.Layout.TryGetValue(number, out var field) || field.Size <= 0) return null;

            // A string is 0x00-terminated UTF-8, padded by the writer to some size its own way — the layout's size is
            // not the string's length, and reading to the end stored zero bytes as a Unicode null character.
            ReadOnlySpan<byte> raw = data.Slice(field.At, field.Size);
            // When there is no terminator, the whole declared field is the string.
            int end = raw.IndexOf((byte)0);
            // Trim drops the padding some writers leave as spaces.
            return Encoding.UTF8.GetString(end < 0 ? raw : raw[..end]).Trim();
        }
    }

    private sealed class Reading
    {
        public string? Name { get; set; }

        /// <summary>
        /// The <c>type</c> field of the file-id message that ruled — the first one here, later ones never
        /// replace it.
        /// </summary>
        public byte? FileType { get; set; }

        /// <summary>
        /// It starts at zero, so compressed times that come before any full timestamp count from
        /// the epoch.
        /// </summary>
        public uint LastTime { get; set; }
        public List<XElement> Points { get; } = [];       // The whole ride's, in file order
        public List<XElement> Waypoints { get; } = [];    // A course's own, in file order
    }
}
