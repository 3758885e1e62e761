using BruTile;
using BruTile.Predefined;
using Mapsui.Projections;
using SkiaSharp;

namespace GpxTool.Providers.Map;

/// <summary>
/// Paints a grid of slopes as tiles, coloured by the band each value falls in.
/// </summary>
public sealed class SlopeTileSource : ILocalTileSource
{
    /// <summary>
    /// The coarsest level that is painted; below it no tiles are returned.
    /// </summary>
    public const int MinimumLevel = 11;

    public const string LayerId = "slope";
    /// <summary>
    /// The slope grid is asked for at this size and read as Size rows of Size values, row by row.
    /// </summary>
    const int Size = 256;

    /// <summary>
    /// The first colour, for slopes below the first breakpoint, is transparent.
    /// </summary>
    public static readonly IReadOnlyList<SKColor> Colours =
    [
        SKColors.Transparent,
        new(0x4C, 0xAF, 0x50),
        new(0xFF, 0xEB, 0x3B),
        new(0xFF, 0x98, 0x00),
        new(0xE5, 0x39, 0x35),
        new(0x7B, 0x1F, 0xA2)
    ];

    readonly Func<Coverage, int, int, float[]?> _slopes;
    readonly IReadOnlyList<double> _breakpoints;

    public SlopeTileSource(Func<Coverage, int, int, float[]?> slopes, IReadOnlyList<double> breakpoints)
    {
        _slopes = slopes;
        _breakpoints = breakpoints;
    }

    /// <summary>
    /// Tiles are addressed in the global spherical Mercator scheme, the same one the tile extents
    /// are converted from.
    /// </summary>
    public ITileSchema Schema { get; } = new GlobalSphericalMercator();
    public string Name => LayerId;
    public Attribution Attribution { get; }

    /// <summary>
    /// Rendered on a worker thread.
    /// </summary>
    public Task<byte[]?> GetTileAsync(TileInfo tileInfo) => Task.Run(() => Render(tileInfo));

    public byte[]? Render(TileInfo tileInfo)
    {
        // Returning null means no tile, so coarse views do not ask for slopes over large areas.
        if (tileInfo.Index.Level < MinimumLevel)
            return null;
        var extent = tileInfo.Extent;
        var (west, south) = SphericalMercator.ToLonLat(extent.MinX, extent.MinY);
        var (east, north) = SphericalMercator.ToLonLat(extent.MaxX, extent.MaxY);
        // A null grid means no data for this box, and no tile is made.
        var grid = _slopes(new(west, south, east, north), Size, Size);
        return grid is null ? null : Paint(grid, _breakpoints);
    }

    public static byte[]? Paint(float[] grid, IReadOnlyList<double> breakpoints)
    {
        using var image = new SKBitmap(Size, Size, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        bool drawn = false;
        for (int row = 0; row < Size; row++)
        for (int column = 0; column < Size; column++)
        {
            // NaN cells stay transparent.
            var slope = grid[row * Size + column];
            if (float.IsNaN(slope))
                continue;
            int band = Band(slope, breakpoints);
            // Band 0 is below the first breakpoint and its colour is transparent, so it is left
            // unpainted.
            if (band == 0)
                continue;
            // More breakpoints than colours clamp to the last colour, so a band past the end never
            // indexes out of range.
            image.SetPixel(column, row, Colours[Math.Min(band, Colours.Count - 1)]);
            drawn = true;
        }
        // An all-transparent tile gives null, not an empty image.
        if (!drawn)
            return null;
        using var drawing = SKImage.FromBitmap(image);
        using var encoded = drawing.Encode(SKEncodedImageFormat.Png, 100);
        return encoded.ToArray();
    }

    /// <summary>
    /// How many of the breakpoints the slope is at or beyond, which is the index of its colour.
    /// </summary>
    public static int Band(double percent, IReadOnlyList<double> breakpoints)
    {
        int band = 0;
        // Breakpoints must be ascending; with 5, 15 and 30, a slope of 15 is at or past two of
        // them and gets band 2.
        while (band < breakpoints.Count && percent >= breakpoints[band])
            band++;
        return band;
    }
}
