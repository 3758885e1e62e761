/*
 * Parses a GDAL VRT stream into what ElevationModel needs: the grid size, the GeoTransform, the
 * band's No Data value, and one Placement per source. Checks run in a fixed order: root element,
 * dataset subClass, raster size, SRS, GeoTransform, band 1 and its type, then each child of the
 * band. Malformed text raises InvalidDataException through Bad. Well-formed features outside a
 * plain Int16 mosaic of .hgt windows raise NotSupportedException through Unsupported. Tiles are
 * not opened here, because each HgtTile calls openSource on first use, so a missing tile file
 * surfaces when it is first read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace TerrainNet
{
    /// <summary>GDAL's virtual raster format, narrowed to what an SRTM mosaic is a legitimate use of.</summary>
    /// <remarks>
    /// <para>Band 1 of 16-bit values; each source a <c>.hgt</c> file whose source
    /// rectangle is copied cell for cell into the band's rectangle.  Bands of other
    /// types, sources that resample or are not tiles, and anything transforming the
    /// data (offsets, scales, colour tables) are refused outright: quietly shaping a heights
    /// model into one that looks right would be worse than saying so.</para>
    /// </remarks>
    internal static class Vrt
    {
        /// <summary>
        /// Any child of a source outside this set is refused in Source before any other part of the
        /// source is read.
        /// </summary>
        private static readonly HashSet<string> KnownSourceElements = new HashSet<string>(StringComparer.Ordinal)
        {
            "SourceFilename", "SourceBand", "SourceProperties", "SrcRect", "DstRect", "NODATA",
        };

        /// <summary>
        /// Band children that are skipped without being read; any other unrecognised band child is
        /// refused.
        /// </summary>
        private static readonly HashSet<string> HarmlessBandElements = new HashSet<string>(StringComparer.Ordinal)
        {
            "ColorInterp", "Description", "Metadata", "Overview", "Histograms", "UnitType",
        };

        /// <summary>
        /// Placements come back in document order, which ElevationModel.Read relies on so that a
        /// later source overwrites an earlier one where they overlap.
        /// </summary>
        public static (int width, int height, double[] transform, double? noData, List<Placement> placements)
            Read(Stream vrt, Func<string, bool, Stream> openSource)
        {
            // With DTDs prohibited, a DOCTYPE makes XmlReader throw XmlException, and with no
            // resolver nothing outside the stream is fetched.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            XDocument document;

            using (XmlReader reader = XmlReader.Create(vrt, settings))
            {
                document = XDocument.Load(reader);
            }

            XElement root = document.Root
                ?? throw Bad("the file is empty");
            if (root.Name.LocalName != "VRTDataset")
            {
                throw Bad("its root element is not VRTDataset");
            }

            // Any subClass on the dataset makes it a specialised VRT rather than a plain list of
            // sources, so it is refused whatever its value.
            XAttribute subClass = root.Attribute("subClass");
            if (subClass != null)
            {
                throw Unsupported("a " + subClass.Value + " - only a plain mosaic of tiles is read");
            }

            // A missing attribute, or one that is not an integer, raises Bad through Int.
            int width = Int(root, "rasterXSize");
            int height = Int(root, "rasterYSize");

            // A missing SRS element becomes an empty string, which IsGeographic accepts.
            if (!IsGeographic((string)root.Element("SRS") ?? ""))
            {
                throw Unsupported("a raster not in latitude and longitude - reprojecting is GDAL's job, not a guess here");
            }

            double[] transform = Transform((string)root.Element("GeoTransform") ??
                throw Bad("it has no GeoTransform"));

            // Only the first VRTRasterBand with band="1" is read, and any other bands are ignored;
            // a band with no band attribute never matches.
            XElement band = root.Elements("VRTRasterBand")
                .FirstOrDefault(candidate => (string)candidate.Attribute("band") == "1") ??
                throw Bad("it has no band 1");

            XAttribute bandSubClass = band.Attribute("subClass");
            if (bandSubClass != null)
            {
                throw Unsupported("a " + bandSubClass.Value + " band - only plain sources are read");
            }

            // The comparison is exact and case-sensitive, so "int16" is refused, and a missing
            // attribute is reported as an untyped band.
            if ((string)band.Attribute("dataType") != "Int16")
            {
                throw Unsupported(((string)band.Attribute("dataType") ?? "an untyped") +
                    " band - only Int16, as .hgt holds, is read");
            }

            double? noData = null;
            var placements = new List<Placement>();

            // If NoDataValue appears more than once, the last one wins.
            foreach (XElement element in band.Elements())
            {
                switch (element.Name.LocalName)
                {
                    case "NoDataValue":
                        noData = Double(element.Value, "NoDataValue");
                        break;

                    case "SimpleSource":
                    case "ComplexSource":
                        placements.Add(Source(element, element.Name.LocalName == "ComplexSource",
                            openSource));
                        break;

                    default:
                        if (!HarmlessBandElements.Contains(element.Name.LocalName))
                        {
                            throw Unsupported("a band carrying <" + element.Name.LocalName + ">");
                        }

                        break;
                }
            }

            return (width, height, transform, noData, placements);
        }

        /// <summary>
        /// Turns one source into a Placement. For example, SrcRect 0,0,1201,1201 with DstRect xOff
        /// 1200, yOff 0 and the same size puts the tile at mosaic columns 1200 to 2400.
        /// </summary>
        private static Placement Source(XElement source, bool complex,
            Func<string, bool, Stream> openSource)
        {
            foreach (XElement element in source.Elements())
            {
                if (!KnownSourceElements.Contains(element.Name.LocalName))
                {
                    // Scaling and colour rules live here, and acting on them would be
                    // acting on what they say each tile means.
                    throw Unsupported("a source carrying <" + element.Name.LocalName + ">, which would change its values");
                }
            }

            XElement file = source.Element("SourceFilename") ?? throw Bad("a source has no SourceFilename");
            string path = file.Value.Trim();
            // Only the exact text "1" makes the name relative; any other value passes it to
            // openSource unchanged, flagged as not relative.
            bool relative = (string)file.Attribute("relativeToVRT") == "1";

            // This tests only the name; the contents are checked as a square grid by
            // HgtTile.SizeOf when the tile is opened.
            if (!path.EndsWith(".hgt", StringComparison.OrdinalIgnoreCase))
            {
                throw Unsupported("the source '" + path + "' - only .hgt tiles are read");
            }

            // A missing SourceBand counts as band 1.
            string sourceBand = (string)source.Element("SourceBand") ?? "1";
            if (sourceBand != "1")
            {
                throw Unsupported("band " + sourceBand + " of '" + path + "' - a .hgt tile has one");
            }

            XElement sourceRectangle = source.Element("SrcRect") ??
                throw Bad("the source '" + path + "' has no SrcRect");
            XElement destinationRectangle = source.Element("DstRect") ??
                throw Bad("the source '" + path + "' has no DstRect");

            int sourceColumn = Int(sourceRectangle, "xOff");
            int sourceRow = Int(sourceRectangle, "yOff");
            int columns = Int(sourceRectangle, "xSize");
            int rows = Int(sourceRectangle, "ySize");
            int column = Int(destinationRectangle, "xOff");
            int row = Int(destinationRectangle, "yOff");

            // Equal sizes mean each source cell maps to exactly one band cell, which is what
            // ElevationModel.Read assumes.
            if (columns != Int(destinationRectangle, "xSize") ||
                rows != Int(destinationRectangle, "ySize"))
            {
                throw Unsupported(string.Format(CultureInfo.InvariantCulture,
                    "the source '{0}' resampled from {1}x{2} to {3}x{4} - only one-to-one copies are read",
                    path, columns, rows,
                    Int(destinationRectangle, "xSize"), Int(destinationRectangle, "ySize")));
            }

            // A tile's own No Data value, which leaves the cells holding it unpainted.
            // Only a whole 16-bit number on a ComplexSource is honoured.
            short? transparent = null;

            // NODATA is accepted on a SimpleSource but ignored there. For example, "-32768"
            // becomes -32768; "0.5" and "40000" are dropped without error; text that is not a
            // number raises Bad.
            if (complex)
            {
                XElement flag = source.Element("NODATA");
                if (flag != null)
                {
                    double value = Double(flag.Value, "NODATA");
                    if (value >= short.MinValue && value <= short.MaxValue && value == Math.Floor(value))
                    {
                        transparent = (short)value;
                    }
                }
            }

            // The lambda captures path and relative, so openSource runs only when the tile is
            // first used.
            return new Placement(new HgtTile(() => openSource(path, relative)),
                sourceColumn, sourceRow, column, row, columns, rows, transparent);
        }

        private static bool IsGeographic(string srs)
        {
            string text = srs.Trim();

            // No spatial reference at all is taken to be latitude and longitude.
            if (text.Length == 0)
            {
                return true;
            }

            // A projected system named anywhere in the text means false, and this test runs before
            // the prefix test below.
            if (text.IndexOf("PROJCS", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("PROJCRS", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }

            // Any other text, such as a different EPSG code, is treated as not geographic.
            return text.StartsWith("GEOGCS", StringComparison.OrdinalIgnoreCase) ||
                text.StartsWith("GEOGCRS", StringComparison.OrdinalIgnoreCase) ||
                text.Equals("EPSG:4326", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Expects "x0, dx, rx, y0, ry, dy". For example,
        /// "-0.0004166,0.000833,0,45.0004166,0,-0.000833" places the top-left corner at 45.0004 N,
        /// 0.0004 W.
        /// </summary>
        private static double[] Transform(string text)
        {
            string[] parts = text.Split(',');

            if (parts.Length != 6)
            {
                throw Bad("its GeoTransform does not have six numbers");
            }

            // Double trims each part, so spaces after the commas are allowed.
            double[] values = parts.Select(part => Double(part, "GeoTransform")).ToArray();

            // The rotation terms must be exactly zero; ElevationModel never uses _inverse[2] or
            // _inverse[4].
            if (values[2] != 0 || values[4] != 0)
            {
                throw Unsupported("a rotated GeoTransform - only north-up rasters are read");
            }

            // A zero cell size would make ElevationModel's inverse divide by zero.
            if (values[1] == 0 || values[5] == 0)
            {
                throw Bad("its GeoTransform has a cell of no size");
            }

            return values;
        }

        /// <summary>
        /// A missing attribute casts to null, which fails TryParse and raises Bad; a leading sign
        /// and surrounding whitespace are allowed.
        /// </summary>
        private static int Int(XElement element, string attribute) =>
            int.TryParse((string)element.Attribute(attribute), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int value)
                ? value
                : throw Bad("<" + element.Name.LocalName + "> has no whole-number " + attribute);

        /// <summary>
        /// Invariant culture makes "0.5" parse the same on every machine; exponents are accepted,
        /// thousands separators are not.
        /// </summary>
        private static double Double(string text, string what) =>
            double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                ? value
                : throw Bad("its " + what + " '" + text.Trim() + "' is not a number");

        private static InvalidDataException Bad(string why) =>
            new InvalidDataException("Not a readable .vrt: " + why + ".");

        private static NotSupportedException Unsupported(string what) =>
            new NotSupportedException("Terrain.Net does not read " + what + ".");
    }
}
