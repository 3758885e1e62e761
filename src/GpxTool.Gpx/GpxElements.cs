using System.Globalization;
using System.Xml.Linq;

namespace GpxTool.Gpx;

/// <summary>
/// Reading and writing the parts of a GPX element by their local names, so GPX 1.0 and 1.1 files
/// read alike. A value written equal to the one already there leaves the XML exactly as it was, so
/// a document read and written back unchanged saves to the same bytes.
/// </summary>
public static class GpxElements
{
    /// <summary>
    /// The order the GPX 1.1 schema gives a point's, a track's and a route's children, so a new
    /// child goes where a validating reader expects it.
    /// </summary>
    private static readonly string[] SchemaOrder =
    [
        "ele", "time", "magvar", "geoidheight", "name", "cmt", "desc", "src", "link", "number", "sym", "type",
        "fix", "sat", "hdop", "vdop", "pdop", "ageofdgpsdata", "dgpsid", "extensions", "trkseg", "rtept",
    ];

    /// <summary>The child elements with that local name, whatever their namespace.</summary>
    public static IEnumerable<XElement> Children(this XElement parent, string name) =>
        parent.Elements().Where(e => e.Name.LocalName == name);

    /// <summary>The first child element with that local name, or null.</summary>
    public static XElement? Child(this XElement parent, string name) => parent.Children(name).FirstOrDefault();

    /// <summary>The number a text gives in the invariant culture; null when absent or not a number.</summary>
    public static double? Number(this string? text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;

    /// <summary>The instant an xsd:dateTime text gives, a time without a zone read as UTC; null when absent or unreadable.</summary>
    public static DateTimeOffset? Timestamp(this string? text) =>
        DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var value)
            ? value
            : null;

    public static void SetNumberAttribute(this XElement element, string name, double value)
    {
        if (element.Attribute(name)?.Value.Number() != value)
            element.SetAttributeValue(name, Text(value));
    }

    public static void SetNumberChild(this XElement element, string name, double? value) =>
        Set(element, name, value is { } number ? Text(number) : null, text => text.Number() == value);

    /// <summary>The child <c>time</c>, in UTC with a Z, a fraction of a second kept where there is one.</summary>
    public static void SetTimeChild(this XElement element, DateTimeOffset? value) =>
        Set(element, "time",
            value?.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.FFFFFFFZ", CultureInfo.InvariantCulture),
            text => text.Timestamp() == value);

    public static void SetTextChild(this XElement element, string name, string? value) =>
        Set(element, name, value, text => text == value);

    /// <summary>
    /// Removes the child for a null text, leaves it alone when <paramref name="same"/> says its text
    /// already holds the value, replaces its text otherwise, and adds it where the schema orders it.
    /// </summary>
    private static void Set(XElement element, string name, string? text, Func<string, bool> same)
    {
        var child = element.Child(name);
        if (text is null)
        {
            child?.Remove();
            return;
        }

        if (child is not null)
        {
            if (!same(child.Value))
                child.Value = text;
            return;
        }

        child = new XElement(element.Name.Namespace + name, text);
        var rank = Array.IndexOf(SchemaOrder, name);
        var next = element.Elements().FirstOrDefault(e => Array.IndexOf(SchemaOrder, e.Name.LocalName) > rank);
        if (next is null)
            element.Add(child);
        else
            next.AddBeforeSelf(child);
    }

    private static string Text(double value) => value.ToString("R", CultureInfo.InvariantCulture);
}
