using System.Text;
using System.Xml;
using System.Xml.Linq;
using GpxTool.Providers.Strings;

namespace GpxTool.Gpx;

/// <summary>
/// A track file as XML, with the line ending it was written with. A file in a format that
/// <see cref="ForeignFormats"/> names is read through that format's reader into GPX.
/// </summary>
public sealed class GpxDocument
{
    private static readonly XNamespace Gpx11 = "http://www.topografix.com/GPX/1/1";

    private GpxDocument(XDocument xml, string newLine, bool isFormatted)
    {
        Xml = xml;
        NewLine = newLine;
        IsFormatted = isFormatted;
    }

    public XDocument Xml { get; }

    /// <summary>"\r\n" where the file uses it, else "\n".</summary>
    public string NewLine { get; }

    /// <summary>
    /// True when the file's bytes are exactly what <see cref="Save"/> writes for it, so opening it
    /// for editing changes nothing; false for a file read through a foreign format.
    /// </summary>
    public bool IsFormatted { get; }

    /// <exception cref="Refusal">The file is not XML, or its foreign reader refused it.</exception>
    public static GpxDocument Load(string path)
    {
        var bytes = File.ReadAllBytes(path);
        var newLine = bytes.AsSpan().IndexOf("\r\n"u8) >= 0 ? "\r\n" : "\n";
        if (ForeignFormats.Of(path) is { } format)
            return new GpxDocument(format.Read(path), newLine, false);

        XDocument xml;
        try
        {
            xml = XDocument.Load(new MemoryStream(bytes));
        }
        catch (XmlException e)
        {
            throw new Refusal(e, Reasons.NotXml, Path.GetFileName(path));
        }

        return new GpxDocument(xml, newLine, bytes.AsSpan().SequenceEqual(Render(xml, newLine)));
    }

    /// <summary>A document of the same file, with the same line ending, holding other XML.</summary>
    public GpxDocument With(XDocument xml) => new(xml, NewLine, false);

    /// <summary>UTF-8 without a byte-order mark, indented, lines ending in <see cref="NewLine"/>.</summary>
    public void Save(string path) => File.WriteAllBytes(path, Render(Xml, NewLine));

    /// <summary>A GPX 1.1 document with one track of that name holding one empty segment.</summary>
    public static GpxDocument NewTrack(string name, string newLine) => new(
        new XDocument(new XDeclaration("1.0", "UTF-8", null),
            new XElement(Gpx11 + "gpx", new XAttribute("version", "1.1"), new XAttribute("creator", "UniGpx"),
                new XElement(Gpx11 + "trk", new XElement(Gpx11 + "name", name), new XElement(Gpx11 + "trkseg")))),
        newLine, false);

    private static byte[] Render(XDocument xml, string newLine)
    {
        using var stream = new MemoryStream();
        using (var writer = XmlWriter.Create(stream, new XmlWriterSettings
               {
                   Encoding = new UTF8Encoding(false),
                   Indent = true,
                   NewLineChars = newLine,
                   NewLineHandling = NewLineHandling.Replace,
               }))
        {
            xml.Save(writer);
        }

        return stream.ToArray();
    }
}
