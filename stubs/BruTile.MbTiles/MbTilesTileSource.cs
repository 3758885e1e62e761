// Stand-in for the BruTile.MbTiles package, which the registry here does not serve: a small
// working replacement holding only what GpxTool.Providers.Map calls. It reads the archive with
// sqlite-net-pcl.
using System.Globalization;
using BruTile.Predefined;
using SQLite;

namespace BruTile.MbTiles;

/// <summary>
/// The tiles of an MBTiles archive: spherical Mercator, rows counted from the south (TMS) as the
/// archive stores them, the zoom levels its tiles table holds and the extent its metadata bounds.
/// </summary>
public sealed class MbTilesTileSource : ILocalTileSource
{
    private const double HalfWorld = 20037508.342789244;

    private readonly SQLiteConnectionString _connection;

    public MbTilesTileSource(SQLiteConnectionString connectionString, ITileSchema? schema = null,
        MbTilesType type = MbTilesType.None, bool determineZoomLevelsFromTilesTable = false,
        bool determineTileRangeFromTilesTable = false)
    {
        // An archive that is not there is not made.
        if (!File.Exists(connectionString.DatabasePath))
            throw new FileNotFoundException("There is no MBTiles archive here.", connectionString.DatabasePath);
        _connection = connectionString;
        using var db = new SQLiteConnection(_connection);
        Name = Metadata(db, "name") ?? "";
        Attribution = new Attribution(Metadata(db, "attribution") ?? "");
        var levels = determineZoomLevelsFromTilesTable
            ? db.QueryScalars<int>("SELECT DISTINCT zoom_level FROM tiles ORDER BY zoom_level")
            : Enumerable.Range(0, 20).ToList();
        Schema = schema ?? new GlobalSphericalMercator(Metadata(db, "format") ?? "png", YAxis.TMS, levels,
            Name, Bounds(Metadata(db, "bounds")));
    }

    public ITileSchema Schema { get; }

    public string Name { get; }

    public Attribution Attribution { get; }

    public Task<byte[]?> GetTileAsync(TileInfo tileInfo)
    {
        using var db = new SQLiteConnection(_connection);
        return Task.FromResult<byte[]?>(db.ExecuteScalar<byte[]>(
            "SELECT tile_data FROM tiles WHERE zoom_level = ? AND tile_column = ? AND tile_row = ?",
            tileInfo.Index.Level, tileInfo.Index.Col, tileInfo.Index.Row));
    }

    private static string? Metadata(SQLiteConnection db, string name) =>
        db.ExecuteScalar<string>("SELECT value FROM metadata WHERE name = ?", name);

    /// <summary>"west,south,east,north" in degrees as spherical Mercator metres; the world without one.</summary>
    private static Extent Bounds(string? bounds)
    {
        var parts = (bounds ?? "").Split(',');
        var degrees = new double[4];
        if (parts.Length != 4 || parts.Where((part, i) => !double.TryParse(part.Trim(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out degrees[i])).Any())
            return new Extent(-HalfWorld, -HalfWorld, HalfWorld, HalfWorld);
        return new Extent(X(degrees[0]), Y(degrees[1]), X(degrees[2]), Y(degrees[3]));
    }

    private static double X(double longitude) => longitude * HalfWorld / 180;

    private static double Y(double latitude) =>
        Math.Log(Math.Tan((90 + latitude) * Math.PI / 360)) * HalfWorld / Math.PI;
}
