using BruTile;
using BruTile.Cache;
using BruTile.MbTiles;
using BruTile.Predefined;
using BruTile.Web;
using Mapsui.Projections;
using Mapsui.Tiling;
using Mapsui.Tiling.Layers;
using SQLite;

namespace GpxTool.Providers.Map;

/// <summary>
/// The map sources the application can show: any MBTiles archive on disk, and OpenStreetMap
/// fetched over the internet.
/// </summary>
public static class MapSources
{
    /// <summary>
    /// The name an OpenStreetMap layer is known by.
    /// </summary>
    public const string OpenStreetMapName = "OpenStreetMap";

    /// <summary>
    /// The credit OpenStreetMap asks for.
    /// </summary>
    public const string OpenStreetMapAttribution = "© OpenStreetMap contributors";

    /// <summary>
    /// Opens an MBTiles archive, taking its zoom levels from the tiles it holds.
    /// </summary>
    public static MbTilesTileSource Open(string path) =>
        new(new SQLiteConnectionString(path, false), null, MbTilesType.None, true, false);

    /// <summary>
    /// Opens an archive for an offline layer, together with the zoom levels it actually holds.
    /// The archive is opened once and the levels come from it, so the layer and the slider below
    /// it cannot drift apart.
    /// </summary>
    public static (TileLayer Layer, int[] Levels) Once(string path, string? name = null)
    {
        // One source serves both the layer and the levels, so they come from the same read of the
        // archive.
        var source = Open(path);
        var layer = Layer(source, path, name);
        // Levels come out ascending whatever order the schema keeps them in; an archive with no
        // tiles gives an empty array.
        return (layer, source.Schema.Resolutions.Keys.Order().ToArray());
    }

    /// <summary>
    /// A raster layer over an MBTiles archive.
    /// </summary>
    public static TileLayer Layer(string path, string? name = null) =>
        Layer(Open(path), path, name);

    /// <summary>
    /// The memory cache keeps between 800 and 1600 tiles, and the level chosen for the view is
    /// fetched and is the only one drawn.
    /// </summary>
    static TileLayer Layer(MbTilesTileSource source, string path, string? name) =>
        new(source, 800, 1600, dataFetchStrategy: new SingleLevelRenderFetchStrategy(),
            renderFetchStrategy: new SingleLevelRenderFetchStrategy())
        {
            Name = name ?? Path.GetFileNameWithoutExtension(path)
        };

    /// <summary>
    /// The zoom levels an archive holds, in ascending order.
    /// </summary>
    public static int[] Levels(string path) => Open(path).Schema.Resolutions.Keys.Order().ToArray();

    /// <summary>
    /// The WGS84 longitude and latitude an archive covers.
    /// </summary>
    public static Coverage CoverageOf(string path)
    {
        // The extent is in spherical Mercator metres, so each corner is turned back to longitude
        // and latitude separately.
        var e = Open(path).Schema.Extent;
        var (west, south) = SphericalMercator.ToLonLat(e.MinX, e.MinY);
        var (east, north) = SphericalMercator.ToLonLat(e.MaxX, e.MaxY);
        return new Coverage(west, south, east, north);
    }

    /// <summary>
    /// The OpenStreetMap standard tiles, cached on disk for a week.
    /// </summary>
    /// <remarks>
    /// The tile server requires an application identifier. An empty one is the surest way to be
    /// blocked by it, so the caller is made supply one.
    /// </remarks>
    public static TileLayer OpenStreetMap(string userAgent, string cacheFolder)
    {
        // Both checks run before the shared default cache is replaced, so a bad argument leaves it
        // as it was.
        ArgumentException.ThrowIfNullOrWhiteSpace(userAgent);
        ArgumentException.ThrowIfNullOrWhiteSpace(cacheFolder);
        // The cache is set on a static default, so every OpenStreetMap layer made afterwards
        // shares this folder and the last folder given wins.
        Mapsui.Tiling.OpenStreetMap.DefaultCache = new FileCache(cacheFolder, "png", TimeSpan.FromDays(7));
        return Mapsui.Tiling.OpenStreetMap.CreateTileLayer(userAgent);
    }
}
