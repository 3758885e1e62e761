using System.Globalization;
using System.Text;
using System.Xml.Linq;
using GpxTool.Providers.Strings;

namespace GpxTool.Gpx;

/// <summary>
/// <para>Reads a text waypoint file into GPX 1.1. A <c>B</c> line names the encoding, which must be
/// UTF-8; a <c>G</c> line names the datum, which must be WGS 84 and must come before any waypoint.
/// Each <c>W</c> line is one waypoint —
/// <c>NAME A LAT LON DATE TIME ALTITUDE DESCRIPTION</c> — and a <c>w</c> line after it gives
/// that waypoint's symbol as its first comma-separated field.</para>
/// <para>Each waypoint becomes a <c>wpt</c> with its latitude, longitude, elevation, name,
/// description and symbol, and its time when the date and time are there, read in the given
/// time zone and written in UTC.</para>
/// </summary>
public static class CompeGpsWaypoints
{
    private static readonly XNamespace Gpx11 = "http://www.topografix.com/GPX/1/1";

    /// <summary>Read from a file; without a time zone, times are read in the running machine's.</summary>
    public static XDocument Load(string path, TimeZoneInfo? zone = null)
    {
        return Parse(File.ReadAllText(path, Encoding.UTF8), zone ?? TimeZoneInfo.Local);
    }

    /// <summary>Read a waypoint file into a GPX 1.1 document.</summary>
    /// <exception cref="Refusal">No WGS 84 datum line before the waypoints, not UTF-8, or a waypoint that cannot be read.</exception>
    public static XDocument Parse(string text, TimeZoneInfo zone)
    {
        XElement gpx = new(Gpx11 + "gpx", new XAttribute("version", "1.1"), new XAttribute("creator", "UniGpx"));
        bool sawHeader = false;
        XElement? waypoint = null;

        foreach (string raw in text.Split('\n'))
        {
            // Trimming the carriage return accepts both LF and CRLF files.
            string line = raw.TrimEnd('\r');
            if (line.Length == 0)
            {
                continue;
            }

            string rest = line.Length > 1 ? line[1..].Trim() : "";
            switch (line[0])
            {
                case 'B':
                    if (!rest.Equals("UTF-8", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new Refusal(Reasons.NotUtf8, rest);
                    }
                    break;
                case 'G':
                    if (!rest.Equals("WGS 84", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new Refusal(Reasons.NotWgs84, rest);
                    }
                    sawHeader = true;
                    break;
                case 'W':
                    if (!sawHeader)
                    {
                        throw new Refusal(Reasons.NotTwoNav);
                    }
                    gpx.Add(waypoint = Waypoint(rest, zone));
                    break;
                // A w line applies to the latest waypoint; before the first W line it is ignored.
                case 'w' when waypoint is not null:
                    string symbol = rest.Split(',')[0].Trim();
                    if (symbol.Length > 0)
                    {
                        waypoint.Add(new XElement(Gpx11 + "sym", symbol));
                    }
                    break;
            }
        }

        // A file with no G line is refused even when it has no waypoints.
        if (!sawHeader)
        {
            throw new Refusal(Reasons.NotTwoNav);
        }

        return new XDocument(new XDeclaration("1.0", "UTF-8", null), gpx);
    }

    private static XElement Waypoint(string line, TimeZoneInfo zone)
    {
        // Runs of spaces count as one separator, so the description is rejoined with single
        // spaces.
        string[] part = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (part.Length < 4 || part[1] != "A")
        {
            throw new Refusal(Reasons.NotDegrees, line);
        }

        // Children are added in the order GPX 1.1 requires inside wpt: ele, time, name, desc, then
        // sym from a later w line.
        XElement wpt = new(Gpx11 + "wpt",
            new XAttribute("lat", Coordinate(part[2], 'S')),
            new XAttribute("lon", Coordinate(part[3], 'W')));

        // Elevation is copied as written, and only when it reads as a number; otherwise it is left
        // out.
        if (part.Length > 6 && double.TryParse(part[6], NumberStyles.Float, CultureInfo.InvariantCulture, out _))
        {
            wpt.Add(new XElement(Gpx11 + "ele", part[6]));
        }
        // Local times skipped by a daylight-saving change would make ConvertTimeToUtc throw, so
        // such a waypoint keeps no time rather than being refused.
        if (part.Length > 5
            && DateTime.TryParseExact(part[4] + " " + part[5], "dd-MMM-yyyy HH:mm:ss", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTime moment)
            && !zone.IsInvalidTime(moment))
        {
            wpt.Add(new XElement(Gpx11 + "time",
                TimeZoneInfo.ConvertTimeToUtc(moment, zone).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)));
        }

        // A name cannot hold spaces in the line; underscores stand for them.
        wpt.Add(new XElement(Gpx11 + "name", part[0].Replace('_', ' ').Trim()));
        if (part.Length > 7)
        {
            wpt.Add(new XElement(Gpx11 + "desc", string.Join(' ', part[7..])));
        }

        return wpt;
    }

    /// <summary>A coordinate in degrees, the hemisphere as a letter after the number.</summary>
    /// <exception cref="Refusal">Not a number with a letter.</exception>
    private static string Coordinate(string text, char negative)
    {
        string number = text.TrimEnd('N', 'S', 'E', 'W', 'º', '°');
        if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
        {
            throw new Refusal(Reasons.NotACoordinate, text);
        }
        // Only a trailing negative-hemisphere letter negates, so latitude "12.5S" gives "-12.5"
        // while "12.5N" or "12.5" stay positive.
        return text.EndsWith(negative) ? "-" + number : number;
    }
}
