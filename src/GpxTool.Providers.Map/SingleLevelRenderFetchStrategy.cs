using BruTile;
using BruTile.Cache;
using Mapsui;
using Mapsui.Layers;
using Mapsui.Tiling.Extensions;
using Mapsui.Tiling.Fetcher;
using Mapsui.Tiling.Rendering;

namespace GpxTool.Providers.Map;

/// <summary>
/// Renders one zoom level at a time rather than blending two of them. Where a higher level is in
/// view because it is in focus, the one below it stays fetched, and its tiles fill whatever the
/// fetch has not reached yet, which washes the map out.
/// </summary>
public sealed class SingleLevelRenderFetchStrategy : IRenderFetchStrategy, IDataFetchStrategy
{
    private readonly DataFetchStrategy _fetch = new();

    /// <summary>
    /// The fetch is handed the level nearest the view, and the level drawn is that one or the next
    /// finer, so the next finer level is fetched, with the coarser ones under it.
    /// </summary>
    public IList<TileInfo> Get(ITileSchema schema, Extent extent, int level)
    {
        double nearest = schema.Resolutions[level].UnitsPerPixel;
        var finer = schema.Resolutions.Where(r => r.Value.UnitsPerPixel < nearest)
            .OrderByDescending(r => r.Value.UnitsPerPixel).Select(r => r.Key).DefaultIfEmpty(level).First();
        return _fetch.Get(schema, extent, finer);
    }

    /// <summary>
    /// Only tiles already in the memory cache at the chosen level are returned; nothing from
    /// another level fills the gaps.
    /// </summary>
    public IList<IFeature> Get(MRect extent, double resolution, ITileSchema schema,
        ITileCache<IFeature> memoryCache)
    {
        int level = SelectLevel(schema, resolution);
        List<IFeature> features = [];
        foreach (var tileInfo in schema.GetTileInfos(extent.ToExtent(), level))
        {
            var feature = memoryCache.Find(tileInfo.Index);
            // Empty or not yet fetched entries are skipped rather than drawn.
            if (feature is RasterFeature)
                features.Add(feature);
        }
        return features;
    }

    /// <summary>
    /// The coarsest level at least as fine as the view asks for, or the finest level there is.
    /// </summary>
    public static int SelectLevel(ITileSchema schema, double resolution)
    {
        // Finest resolution first, so the last entry is the coarsest level.
        var ordered = schema.Resolutions.OrderBy(r => r.Value.UnitsPerPixel).ToList();
        // Walking from coarse to fine, the first level within 5% of the request wins: at 10 units
        // per pixel a level of 10.4 is taken.
        foreach (var (level, candidate) in ordered.Select(kv => (kv.Key, kv.Value)).Reverse())
            if (candidate.UnitsPerPixel <= resolution * 1.05)
                return level;
        // Nothing was fine enough, so the finest level is used; a schema with no levels throws
        // here.
        return ordered[0].Key;
    }
}
