using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace TerrainNet
{
    /// <summary>
    /// A terrain model read from SRTM <c>.hgt</c> tiles, alone or as the mosaic a GDAL
    /// <c>.vrt</c> describes: a north-up grid of signed 16-bit elevations in metres.
    /// </summary>
    /// <remarks>
    /// Tiles are opened on first use and read a row at a time.  Reading is thread-safe,
    /// and disposing the model releases every tile it still holds.
    /// </remarks>
    public sealed class ElevationModel : IDisposable
    {
        private readonly List<Placement> _placements;
        private readonly double[] _transform;
        private readonly double[] _inverse = new double[6];
        private readonly double? _noData;
        private readonly object _gate = new object();
        private short[] _row = new short[0];
        private bool _disposed;

        private ElevationModel(int width, int height, double[] transform, double? noData, List<Placement> placements)
        {
            Width = width;
            Height = height;
            _transform = transform;
            _noData = noData;
            _placements = placements;

            // The inverse of the GeoTransform, taken once: a height is asked for many times.
            _inverse[0] = -transform[0] / transform[1];
            // Cells must be square-free of rotation, so only [1] and [5] are inverted; [2] and [4]
            // stay zero and drop out of every product below.
            _inverse[1] = 1.0 / transform[1];
            _inverse[3] = -transform[3] / transform[5];
            _inverse[5] = 1.0 / transform[5];

            double west = transform[0];
            double north = transform[3];
            // transform[5] is negative for a north-up grid, so north plus it times the height is
            // the southern edge.
            Bounds = (west, north + (transform[5] * height), west + (transform[1] * width), north);
        }

        /// <summary>The model of one <c>.hgt</c> tile file.</summary>
        public static ElevationModel OpenHgt(string path) => OpenHgt(() => File.OpenRead(path), path);

        /// <summary>The model of one <c>.hgt</c> tile, read from a stream.</summary>
        public static ElevationModel OpenHgt(Stream stream, string name) => OpenHgt(() => stream, name);

        private static ElevationModel OpenHgt(Func<Stream> open, string name)
        {
            (int latitude, int longitude) = HgtTile.CornerOf(name);
            var tile = new HgtTile(open);

            try
            {
                int size = tile.Size;
                // A side of size samples spans one degree with size - 1 gaps, so a 3601-sample
                // tile has cells of 1/3600 degree.
                double cell = 1.0 / (size - 1);

                // Centre registration: a sample is the height at a centre, and the two
                // neighbouring samples sit half a cell away from it.
                var transform = new[]
                {
                    longitude - (0.5 * cell), cell, 0, latitude + 1 + (0.5 * cell), 0, -cell,
                };

                // -32768 is the void value SRTM writes into an .hgt tile.
                return new ElevationModel(size, size, transform, -32768, new List<Placement>
                {
                    new Placement(tile, 0, 0, 0, 0, size, size, null),
                });
            }
            catch
            {
                // The tile may already hold an open stream from reading its size, and nothing else
                // owns it yet.
                tile.Dispose();
                throw;
            }
        }

        /// <summary>The model a <c>.vrt</c> describes - a mosaic of the tiles it names.</summary>
        /// <remarks>How a VRT describes its data, and what of GDAL's XML format this reads, is in <see cref="OpenVrt(Stream,Func{string,bool,Stream})"/>.</remarks>
        public static ElevationModel OpenVrt(string path)
        {
            // Relative source names are resolved against the VRT's own folder, not the working
            // directory.
            string folder = Path.GetDirectoryName(Path.GetFullPath(path)) ?? "";

            // The VRT stream is only needed while parsing; tiles are opened later through the
            // lambda, which captures the folder, not this stream.
            using (FileStream vrt = File.OpenRead(path))
            {
                return OpenVrt(vrt, (source, relative) => File.OpenRead(
                    relative ? Path.Combine(folder, source) : source));
            }
        }

        /// <summary>
        /// The model a <c>.vrt</c> describes, read from a stream, opening the tiles it
        /// names with <paramref name="openSource"/> - which receives each source's file
        /// name and whether the name is relative to the VRT, and returns a stream onto
        /// that tile.
        /// </summary>
        /// <remarks>
        /// <para>This reads the part of GDAL's format an SRTM mosaic uses: a dataset whose
        /// band 1 holds 16-bit values as a list of sources, each copying a window of a
        /// <c>.hgt</c> tile into a rectangle of the band.  Where sources overlap, the one
        /// listed last wins where it has a value.</para>
        /// <para>A source in any other format raises <see cref="NotSupportedException"/>
        /// rather than being misread as <c>.hgt</c>.</para>
        /// </remarks>
        /// <exception cref="InvalidDataException">The text is not a .vrt (a readable one).</exception>
        /// <exception cref="NotSupportedException">
        /// The dataset is one this model does not read: anything not geographic, rotated, not
        /// of 16-bit values, or made of sources other than plain windows copied cell for cell.
        /// </exception>
        public static ElevationModel OpenVrt(Stream vrt, Func<string, bool, Stream> openSource)
        {
            (int width, int height, double[] transform, double? noData, List<Placement> placements) = Vrt.Read(vrt, openSource);

            return new ElevationModel(width, height, transform, noData, placements);
        }

        /// <summary>How many cells across the model's grid is.</summary>
        public int Width { get; }

        /// <summary>How many cells up and down the model's grid is.</summary>
        public int Height { get; }

        /// <summary>
        /// Where the grid's outer edges lie: <c>south</c> and <c>north</c> are latitudes and
        /// <c>west</c> and <c>east</c> longitudes, in degrees.
        /// </summary>
        public (double west, double south, double east, double north) Bounds { get; }

        /// <summary>Whether a point is inside the model's bounds at all.</summary>
        public bool Covers(double latitude, double longitude) =>
            longitude >= Bounds.west && longitude <= Bounds.east &&
            latitude >= Bounds.south && latitude <= Bounds.north;

        /// <summary>
        /// The height of the terrain at a point, by bilinear interpolation of the four
        /// nearest samples.
        /// </summary>
        /// <remarks>
        /// Returns null off the grid, or where any of the four samples is void.
        /// </remarks>
        public double? HeightAt(double latitude, double longitude)
        {
            // Fractional cell coordinates, with the samples central to their cells.
            double x = _inverse[0] + (_inverse[1] * longitude) + (_inverse[2] * latitude) - 0.5;
            // The 0.5 moves from cell edges to sample centres, so y of 2.25 lies a quarter of the
            // way from sample row 2 to row 3.
            double y = _inverse[3] + (_inverse[4] * longitude) + (_inverse[5] * latitude) - 0.5;

            int column = (int)Math.Floor(x);
            int row = (int)Math.Floor(y);

            // Interpolation needs the sample right and below as well, so the last row and column
            // cannot be a top-left corner.
            if (column < 0 || row < 0 || column + 1 >= Width || row + 1 >= Height)
            {
                return null;
            }

            var corners = Read(column, row, 2, 2);

            if (corners == null)
            {
                return null;
            }

            // Fractions within the cell, from 0 up to but not including 1.
            double across = x - column;
            double down = y - row;

            // Blending along each row, so a void over either corner of a pair is the
            // whole answer: a half-filled interpolation is not a height.
            double? west = Blend(corners[0], corners[1], across);
            double? east = Blend(corners[2], corners[3], across);

            return west == null || east == null
                ? null
                : west.Value + ((east.Value - west.Value) * down);
        }

        private double? Blend(float a, float b, double across)
        {
            // Read has already turned voids into NaN, so the NaN test is what catches them here.
            if (IsVoid(a) || IsVoid(b))
            {
                return null;
            }

            // With a of 100, b of 110 and across 0.25, the blend is 102.5.
            return a + ((b - a) * across);
        }

        // NaN, the model's own No Data value where it names one, or SRTM's void flag.
        private bool IsVoid(float value) => float.IsNaN(value) ||
            (_noData != null && Math.Abs(value - _noData.Value) < 0.001) || value <= -32768f;

        /// <summary>
        /// Every height of a block of the grid's cells, top row first, void cells as NaN;
        /// null when the block is not wholly on the grid or the model is disposed.
        /// </summary>
        public float[] Read(int column, int row, int columns, int rows)
        {
            if (column < 0 || row < 0 || columns <= 0 || rows <= 0 ||
                column + columns > Width || row + rows > Height)
            {
                return null;
            }

            var heights = new float[columns * rows];
            // Cells no placement paints start as the model's No Data value, so the void pass below
            // turns them to NaN; with no No Data value they stay 0.
            float unknown = _noData == null ? 0 : (float)_noData.Value;

            for (int i = 0; i < heights.Length; i++)
            {
                heights[i] = unknown;
            }

            // The shared row buffer, the tiles' stream positions and their buffers are all used
            // under this one lock.
            lock (_gate)
            {
                if (_disposed)
                {
                    return null;
                }

                // Placements in the order they were opened, each painting whatever part of
                // the window it stands over: a later tile's value answers a place two of
                // them cover, and a tile's own No Data entry leaves its part unpainted.
                foreach (Placement placement in _placements)
                {
                    // The overlap of the requested block and this placement, in mosaic cells;
                    // empty when they do not meet.
                    int left = Math.Max(column, placement.Column);
                    int top = Math.Max(row, placement.Row);
                    int right = Math.Min(column + columns, placement.Column + placement.Columns);
                    int bottom = Math.Min(row + rows, placement.Row + placement.Rows);

                    if (left >= right || top >= bottom)
                    {
                        continue;
                    }

                    int count = right - left;

                    // The row buffer only grows and is reused across calls.
                    if (_row.Length < count)
                    {
                        _row = new short[count];
                    }

                    for (int y = top; y < bottom; y++)
                    {
                        placement.Tile.ReadRow(placement.SourceRow + (y - placement.Row),
                            placement.SourceColumn + (left - placement.Column), count, _row);

                        // Index of the first overlapping cell of mosaic row y in the row-major
                        // result.
                        int slot = (y - row) * columns + (left - column);

                        for (int x = 0; x < count; x++)
                        {
                            // int.MinValue is outside the 16-bit range, so with no transparent
                            // value every sample is painted.
                            if (_row[x] != (placement.Transparent ?? int.MinValue))
                            {
                                heights[slot + x] = _row[x];
                            }
                        }
                    }
                }
            }

            // Voids become NaN only after every placement has painted, so a later tile's void
            // written over an earlier value still reads as void.
            for (int i = 0; i < heights.Length; i++)
            {
                if (IsVoid(heights[i]))
                {
                    heights[i] = float.NaN;
                }
            }

            return heights;
        }

        /// <summary>
        /// The heights of the grid's cells over an area, widened by <paramref name="border"/>
        /// cells on each side and clamped to the grid; null when the area is not wholly
        /// inside the bounds.  Void cells are NaN.
        /// </summary>
        public HeightWindow ReadArea(double west, double south, double east, double north, int border = 1)
        {
            if (west < Bounds.west || east > Bounds.east || south < Bounds.south || north > Bounds.north)
            {
                return null;
            }

            // Fractional cell coordinates, widened by the border so a window's samples
            // don't fall off its edge.
            int column = (int)Math.Floor(_inverse[0] + (_inverse[1] * west) +
                (_inverse[2] * north)) - border;
            int row = (int)Math.Floor(_inverse[3] + (_inverse[4] * west) +
                (_inverse[5] * north)) - border;
            int columnEnd = (int)Math.Ceiling(_inverse[0] + (_inverse[1] * east) +
                (_inverse[2] * south)) + border;
            int rowEnd = (int)Math.Ceiling(_inverse[3] + (_inverse[4] * east) +
                (_inverse[5] * south)) + border;

            // Clamping keeps at least one column and row, so a valid area never yields an empty
            // block.
            column = Clamp(column, 0, Width - 1);
            row = Clamp(row, 0, Height - 1);
            columnEnd = Clamp(columnEnd, column + 1, Width);
            rowEnd = Clamp(rowEnd, row + 1, Height);

            int columns = columnEnd - column;
            int rows = rowEnd - row;
            float[] heights = Read(column, row, columns, rows);
            return heights == null ? null :
                new HeightWindow(heights, columns, rows, _transform[0] + (_transform[1] * column),
                    _transform[3] + (_transform[5] * row), _transform[1], -_transform[5]);
        }

        private static int Clamp(int value, int min, int max)
            => value < min ? min : value > max ? max : value;

        /// <summary>Releases every tile the model holds.</summary>
        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }

                // Set before the tiles are disposed, so a Read waiting on the lock returns null
                // instead of touching a closed stream.
                _disposed = true;

                foreach (Placement placement in _placements)
                {
                    placement.Tile.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// One <c>.hgt</c> tile's samples: <c>size</c> x <c>size</c> big-endian 16-bit
    /// elevations, row-major, top row first, opened on first use.
    /// </summary>
    internal sealed class HgtTile : IDisposable
    {
        private readonly Func<Stream> _open;
        private Stream _stream;
        private int _size;
        private byte[] _row = new byte[0];

        public HgtTile(Func<Stream> open) => _open = open;

        public int Size
        {
            get
            {
                EnsureOpen();

                return _size;
            }
        }

        /// <summary>Part of one row of the tile, read on demand.</summary>
        public void ReadRow(int row, int column, int count, short[] into)
        {
            EnsureOpen();

            int bytes = count * 2;

            if (_row.Length < bytes)
            {
                _row = new byte[bytes];
            }

            // Byte offset of the sample: two bytes each, rows of _size samples.
            _stream.Position = (((long)row * _size) + column) * 2;

            int done = 0;

            while (done < bytes)
            {
                int read = _stream.Read(_row, done, bytes - done);

                if (read == 0)
                {
                    throw new EndOfStreamException("The .hgt tile ended before the row it was asked for.");
                }

                done += read;
            }

            for (int x = 0; x < count; x++)
            {
                // .hgt samples are big-endian, high byte first, whatever the machine's order.
                into[x] = (short)((_row[2 * x] << 8) | _row[(2 * x) + 1]);
            }
        }

        private void EnsureOpen()
        {
            if (_stream != null)
            {
                return;
            }

            // The opener runs once; a failure below leaves _stream null, so the next use tries
            // again.
            Stream raw = _open() ?? throw new InvalidOperationException("The tile opener returned no stream.");

            // A stream that cannot seek is read whole into memory, once.
            Stream source;

            if (raw.CanSeek)
            {
                source = raw;
            }
            else
            {
                var buffered = new MemoryStream();

                // The raw stream is copied and closed; only the in-memory copy is kept.
                using (raw)
                {
                    raw.CopyTo(buffered);
                }

                source = buffered;
            }

            try
            {
                _size = SizeOf(source.Length);
            }
            catch
            {
                source.Dispose();
                throw;
            }

            // Setting the stream last means _size is always valid whenever _stream is non-null.
            _stream = source; // Opened only once the tile proved readable.
        }

        /// <summary>The number of samples along a tile's side, from its byte length.</summary>
        internal static int SizeOf(long length)
        {
            // A 3601-sample tile is 25,934,402 bytes; the square check rejects lengths whose root
            // only rounds to a whole number.
            var size = (int)Math.Round(Math.Sqrt(length / 2.0));

            return size >= 2 && ((long)size * size * 2) == length
                ? size
                : throw new InvalidDataException(
                    $"A .hgt tile is a square grid of 16-bit samples; {length} bytes is not one.");
        }

        /// <summary>The south-west corner an <c>.hgt</c> tile's name puts it at (N44E001 and S12W077).</summary>
        internal static (int latitude, int longitude) CornerOf(string name)
        {
            string file = Path.GetFileName(name);

            // Characters 1 to 2 are latitude and 4 to 6 longitude, so at least seven characters
            // are needed; anything after is ignored.
            if (file.Length >= 7)
            {
                char northSouth = char.ToUpperInvariant(file[0]);
                char eastWest = char.ToUpperInvariant(file[3]);

                if ((northSouth == 'N' || northSouth == 'S') && (eastWest == 'E' || eastWest == 'W') &&
                    int.TryParse(file.Substring(1, 2), NumberStyles.None, CultureInfo.InvariantCulture, out int latitude) &&
                    int.TryParse(file.Substring(4, 3), NumberStyles.None, CultureInfo.InvariantCulture, out int longitude))
                {
                    return (northSouth == 'S' ? -latitude : latitude, eastWest == 'W' ? -longitude : longitude);
                }
            }

            throw new ArgumentException(
                $"'{name}' does not name a .hgt tile: it should start like N44E001 or S12W077.", nameof(name));
        }

        /// <summary>
        /// A tile never opened has no stream, and there is nothing to release.
        /// </summary>
        public void Dispose() => _stream?.Dispose();
    }

    /// <summary>One VRTRasterBand source: a window of one tile, and where it lands in the mosaic.</summary>
    internal sealed class Placement
    {
        public Placement(HgtTile tile, int sourceColumn, int sourceRow,
            int column, int row, int columns, int rows, short? transparent)
        {
            Tile = tile;
            SourceColumn = sourceColumn;
            SourceRow = sourceRow;
            Column = column;
            Row = row;
            Columns = columns;
            Rows = rows;
            Transparent = transparent;
        }

        public HgtTile Tile { get; }

        /// <summary>In tile cells.</summary>
        public int SourceColumn { get; }

        public int SourceRow { get; }

        /// <summary>In mosaic cells.</summary>
        public int Column { get; }

        public int Row { get; }

        /// <summary>In mosaic cells.</summary>
        public int Columns { get; }

        public int Rows { get; }

        /// <summary>A source's own No Data value, where its ComplexSource names one.</summary>
        public short? Transparent { get; }
    }
}
