/*
 * Exercises the map providers against the real libraries. MBTiles archives built with SQLite are
 * opened as BruTile sources and Mapsui layers, and the single-level fetch strategy picks which
 * zoom to draw. The Skia track and waypoint renderers are checked pixel by pixel, and the slope
 * source turns a grid of values into banded PNG tiles.
 */
using BruTile;
using BruTile.Cache;
using BruTile.Predefined;
using GpxTool.Providers.Map;
using Mapsui;
using Mapsui.Layers;
using SphericalMercator = Mapsui.Projections.SphericalMercator;
using Mapsui.Rendering;
using Mapsui.Rendering.Skia;
using SkiaSharp;
using SQLite;
using Xunit;

namespace GpxTool.Tests;

public class MapSourcesTests
{
    /// <summary>An MBTiles archive with tiles at levels 12 and 10, and the bounds its metadata gives.</summary>
    private static string Archive(TempFolder folder, string? bounds = "10,47,11,48")
    {
        // The level-10 tile 540,660 is the parent of both level-12 tiles: 2162/4 and 2163/4 floor
        // to 540, and 2642/4 floors to 660.
        var path = folder.File("alps.mbtiles");
        using var db = new SQLiteConnection(path);
        db.Execute("CREATE TABLE metadata (name TEXT, value TEXT)");
        db.Execute("CREATE TABLE tiles (zoom_level INTEGER, tile_column INTEGER, tile_row INTEGER, tile_data BLOB)");
        db.Execute("INSERT INTO metadata VALUES ('name', 'Alps'), ('attribution', 'the surveyors')");
        if (bounds is not null) db.Execute("INSERT INTO metadata VALUES ('bounds', ?)", bounds);
        db.Execute("INSERT INTO tiles VALUES (12, 2162, 2642, ?), (12, 2163, 2642, ?), (10, 540, 660, ?)", new byte[] { 1 }, new byte[] { 2 }, new byte[] { 3 });
        return path;
    }

    [Fact]
    public void An_archive_gives_its_levels_coverage_and_tiles()
    {
        using var folder = new TempFolder();
        var path = Archive(folder);
        Assert.Equal([10, 12], MapSources.Levels(path));
        var coverage = MapSources.CoverageOf(path);
        // Bounds metadata is read as west,south,east,north in degrees. Rounding to six places
        // absorbs floating error in the result.
        Assert.Equal((10, 47, 11, 48), (Math.Round(coverage.West, 6), Math.Round(coverage.South, 6), Math.Round(coverage.East, 6), Math.Round(coverage.North, 6)));

        // Once gives the layer, named after the file without its extension, together with the
        // levels the archive holds.
        var (layer, levels) = MapSources.Once(path);
        Assert.Equal("alps", layer.Name);
        Assert.Equal([10, 12], levels);
        Assert.Equal("mine", MapSources.Layer(path, "mine").Name);

        var source = MapSources.Open(path);
        // Name and attribution come from the metadata table. Rows use the TMS y axis, counted from
        // the south as MBTiles stores them.
        Assert.Equal(("Alps", "the surveyors", YAxis.TMS), (source.Name, source.Attribution.Text, source.Schema.YAxis));
        Assert.Equal([2], source.GetTileAsync(new TileInfo { Index = new TileIndex(2163, 2642, 12) }).Result);
        // A tile the archive lacks gives null rather than an exception.
        Assert.Null(source.GetTileAsync(new TileInfo { Index = new TileIndex(0, 0, 12) }).Result);

        Assert.Throws<FileNotFoundException>(() => MapSources.Levels(folder.File("missing.mbtiles")));
        // SQLite creates a missing database file on open by default, so this checks that the
        // failed call left no empty file behind.
        Assert.False(File.Exists(folder.File("missing.mbtiles")));
    }

    [Fact]
    public void A_layer_fetches_the_level_it_draws()
    {
        using var folder = new TempFolder();
        var layer = MapSources.Layer(Archive(folder, bounds: null));
        var schema = layer.TileSource.Schema;
        // With every level present, 0.85 of level 10's resolution would choose level 11. This
        // archive has only 10 and 12, so the next finer level it holds, 12, is chosen.
        var resolution = schema.Resolutions[10].UnitsPerPixel * 0.85;
        Assert.Equal(12, SingleLevelRenderFetchStrategy.SelectLevel(schema, resolution));

        // The two tiles of level 12, rows counted from the south.
        const double half = 20037508.342789244, size = 2 * half / 4096;
        // Spans columns 2162 and 2163 of row 2642, pulled in a metre on every side so no
        // neighbouring tile touches the view.
        var view = new MRect(-half + 2162 * size + 1, -half + 2642 * size + 1, -half + 2164 * size - 1, -half + 2643 * size - 1);
        layer.ViewportChanged(new FetchInfo(new MSection(view, resolution), null, ChangeType.Discrete));
        // Keeps taking fetch jobs and waiting on them until none remain, so every tile the view
        // needs is cached before features are read.
        for (var jobs = layer.GetFetchJobs(0, 100); jobs.Length > 0; jobs = layer.GetFetchJobs(0, 100))
            Task.WaitAll(jobs.Select(job => job.FetchFunc()));
        var tiles = layer.GetFeatures(view, resolution).Cast<RasterFeature>().Select(f => f.Raster!.Data.Single());
        // Sorting removes any dependence on feature order. Bytes 1 and 2 show that both level-12
        // tiles were drawn and the level-10 tile was not.
        Assert.Equal([(byte)1, (byte)2], tiles.Order());
    }

    [Fact]
    public void An_archive_without_bounds_covers_the_world()
    {
        using var folder = new TempFolder();
        var coverage = MapSources.CoverageOf(Archive(folder, bounds: null));
        Assert.Equal((-180, 180), (Math.Round(coverage.West), Math.Round(coverage.East)));
        // Without bounds the coverage is the whole Web Mercator world, whose latitude limit is
        // about 85.05 degrees. That is why North is checked above 85 rather than equal to 90.
        Assert.True(coverage.North > 85);
    }

    [Fact]
    public void OpenStreetMap_needs_a_user_agent_and_caches_in_the_folder_given()
    {
        using var folder = new TempFolder();
        // A blank user agent and an empty cache folder are both rejected before any layer is made.
        Assert.Throws<ArgumentException>(() => MapSources.OpenStreetMap(" ", folder.Path));
        Assert.Throws<ArgumentException>(() => MapSources.OpenStreetMap("GpxTool tests", ""));
        var layer = MapSources.OpenStreetMap("GpxTool tests", folder.File("osm"));
        Assert.NotNull(layer.TileSource);
        // The layer installs a FileCache as OpenStreetMap's shared default cache. A tile added
        // through it must land as a png file somewhere under the folder given.
        var cache = Assert.IsType<FileCache>(Mapsui.Tiling.OpenStreetMap.DefaultCache);
        var index = new TileIndex(1, 2, 3);
        cache.Add(index, [7]);
        Assert.Equal([7], cache.Find(index));
        Assert.True(Directory.EnumerateFiles(folder.File("osm"), "*.png", SearchOption.AllDirectories).Any());
    }

    [Fact]
    public void One_level_is_drawn_the_coarsest_fine_enough()
    {
        // A schema whose levels run only from 10 to 12.
        var schema = new GlobalSphericalMercator(YAxis.OSM, 10, 12);
        var ten = schema.Resolutions[10].UnitsPerPixel;
        // Level 10 still serves a request at 0.96 of its resolution but not at 0.9, where the
        // finer level 11 is used. A request finer than level 12 stays at 12, and one coarser than
        // level 10 stays at 10.
        Assert.Equal(10, SingleLevelRenderFetchStrategy.SelectLevel(schema, ten * 0.96));
        Assert.Equal(11, SingleLevelRenderFetchStrategy.SelectLevel(schema, ten * 0.9));
        Assert.Equal(12, SingleLevelRenderFetchStrategy.SelectLevel(schema, ten / 100));
        Assert.Equal(10, SingleLevelRenderFetchStrategy.SelectLevel(schema, ten * 100));

        var extent = new MRect(0, 0, 10_000, 10_000);
        var cache = new MemoryCache<IFeature>();
        // Takes one level-11 tile overlapping the extent. It caches a raster for that tile and
        // another for its level-10 parent, whose column and row are halved.
        var wanted = schema.GetTileInfos(new Extent(0, 0, 10_000, 10_000), 11).First();
        var raster = new RasterFeature(new MRaster([1], extent));
        cache.Add(wanted.Index, raster);
        cache.Add(new TileIndex(wanted.Index.Col / 2, wanted.Index.Row / 2, 10), new RasterFeature(new MRaster([2], extent)));
        var features = new SingleLevelRenderFetchStrategy().Get(extent, schema.Resolutions[11].UnitsPerPixel, schema, cache);
        // Only the level-11 raster comes back; the cached parent covering the same ground is not
        // drawn beside it.
        Assert.Same(raster, Assert.Single(features));
    }
}

public class TrackDrawingTests
{
    /// <summary>
    /// Leaves coordinates unchanged, so path points can be compared directly with the input points.
    /// </summary>
    private static readonly Projection Identity = (x, y) => (x, y);

    [Fact]
    public void Build_keeps_both_ends_and_drops_points_within_the_step()
    {
        using var path = new SKPath();
        var kept = new List<int>();
        MPoint[] points = [new(0, 0), new(1, 0), new(3, 0), new(3.5, 0), new(4, 0)];
        // Step 2, traced: from 0, the point at 1 is too close and dropped, and 3 is kept. 3.5 lies
        // within 2 of 3 and is dropped, and 4 is kept as the last end. Build returns how many
        // points it put in the path and lists their indices.
        Assert.Equal(3, SkiaTrackRenderer.Build(path, Identity, points, 2, kept));
        Assert.Equal([0, 2, 4], kept);
        Assert.Equal([new SKPoint(0, 0), new SKPoint(3, 0), new SKPoint(4, 0)], path.Points);
        // An empty list adds nothing and returns zero; the kept list may be left out.
        Assert.Equal(0, SkiaTrackRenderer.Build(path, Identity, [], 2));
    }

    [Fact]
    public void Arrows_run_every_spacing_from_half_a_spacing_in()
    {
        // The path runs 30 along x, repeats a point, then runs 50 up y, 80 in all. Arrows fall at
        // distances 10, 30, 50 and 70. The one at 30 sits on the corner but still belongs to
        // segment 0. The zero-length segment 1 is passed over, so 50 and 70 are on segment 2,
        // heading (0,1).
        var arrows = SkiaTrackRenderer.Arrows([new(0, 0), new(30, 0), new(30, 0), new(30, 50)], 20);
        Assert.Equal([new SKPoint(10, 0), new SKPoint(30, 0), new SKPoint(30, 20), new SKPoint(30, 40)], arrows.Select(a => a.at));
        Assert.Equal([0, 0, 2, 2], arrows.Select(a => a.start));
        Assert.Equal((0f, 1f), arrows[3].dir);
    }

    [Fact]
    public void A_faded_track_greys_its_stopped_span()
    {
        var colour = new SKColor(200, 0, 0, 255);
        // A negative fade keeps the colour, and a fade of 3 gives plain FadeGrey. At 0.5 the
        // colour moves halfway to grey and keeps its alpha: red 200 becomes 175, and 0 becomes 75,
        // so FadeGrey's channels here are 150. Thinned narrows a width of 4 to 3 at half fade.
        Assert.Equal(colour, SkiaTrackRenderer.Faded(colour, -1));
        Assert.Equal(SkiaTrackRenderer.FadeGrey, SkiaTrackRenderer.Faded(colour, 3));
        Assert.Equal(new SKColor(175, 75, 75, 128), SkiaTrackRenderer.Faded(colour.WithAlpha(128), 0.5f));
        Assert.Equal(3f, SkiaTrackRenderer.Thinned(4, 0.5f));

        using var bitmap = new SKBitmap(100, 20);
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.White);
        using var renderer = new SkiaTrackRenderer();
        // The last list flags each point, and points 2 and 3 form the stopped span. The left half
        // keeps its colour and the right half turns grey.
        renderer.Draw(canvas, Identity, [new(0, 10), new(40, 10), new(60, 10), new(100, 10)],
            new TrackStyle(colour, 6, false, 1), [0, 0, 1, 1]);
        Assert.Equal(colour, bitmap.GetPixel(20, 10));
        Assert.Equal(SkiaTrackRenderer.FadeGrey, bitmap.GetPixel(80, 10));
        // A 6-pixel line centred on row 10 would cover row 12, so white there shows that the grey
        // span is drawn thinner.
        Assert.Equal(SKColors.White, bitmap.GetPixel(80, 12));
    }
}

public class MapLayerTests
{
    /// <summary>
    /// Renders the layer alone on a 200 by 200 white viewport centred on the origin at one unit per
    /// pixel, then decodes the PNG. World x lands at pixel 100 + x, and y, pointing up, lands at
    /// pixel 100 - y.
    /// </summary>
    private static SKBitmap Render(ILayer layer)
    {
        var viewport = new Viewport(0, 0, 1, 0, 200, 200);
        using var service = new RenderService(100);
        using var png = new MapRenderer().RenderToBitmapStream(viewport, [layer], service, Mapsui.Styles.Color.White, 1, [], RenderFormat.Png, 100);
        return SKBitmap.Decode(png.ToArray());
    }

    private static int Count(SKBitmap bitmap, SKColor colour) => bitmap.Pixels.Count(p => p == colour);

    [Fact]
    public void A_track_layer_is_painted_by_its_registered_renderer()
    {
        // Registration is static, so the renderer is in place before Mapsui draws the layer.
        TrackLayer.Register(new SkiaTrackRenderer());
        var style = new TrackStyle(new SKColor(10, 120, 30), 5, false, 1);
        var layer = new TrackLayer("ride", [new(-50, 0), new(50, 0), new(50, 50)], style);
        Assert.Equal(new MRect(-50, 0, 50, 50), layer.Extent);
        // The layer hands Mapsui no features; the registered renderer does all its drawing.
        Assert.Empty(layer.GetFeatures(layer.Extent!, 1));
        Assert.Null(new TrackLayer("empty", []).Extent);

        using var bitmap = Render(layer);
        // World point (0,0), on the first segment, lands at pixel 100,100.
        Assert.Equal(style.Colour, bitmap.GetPixel(100, 100));
        Assert.True(Count(bitmap, style.Colour) > 500);
    }

    [Fact]
    public void A_waypoint_layer_draws_a_mark_for_each_waypoint()
    {
        WaypointLayer.Register();
        var layer = new WaypointLayer("marks", [new(new MPoint(-40, 0), "Hut", WaypointIcons.For("house")), new(new MPoint(40, 0), "Car", WaypointIcon.Parking)],
            WaypointStyle.Default with { Antialias = false, Labels = true });
        Assert.Equal(new MRect(-40, 0, 40, 0), layer.Extent);

        using var bitmap = Render(layer);
        // The waypoints at x -40 and 40 map to pixel columns 60 and 140. Row 95 lies above their
        // points, where the marks are drawn, and the midpoint column 100 stays white.
        Assert.Equal(WaypointStyle.Default.Colour, bitmap.GetPixel(60, 95));
        Assert.Equal(WaypointStyle.Default.Colour, bitmap.GetPixel(145, 95));
        Assert.Equal(SKColors.White, bitmap.GetPixel(100, 95));
    }

    [Fact]
    public void Symbols_name_their_icon_and_the_rest_are_flags()
    {
        // Symbols match after trimming and ignoring case. Unknown symbols and null fall back to
        // Flag.
        Assert.Equal(WaypointIcon.Parking, WaypointIcons.For(" Parking Area "));
        Assert.Equal(WaypointIcon.Pin, WaypointIcons.For("WAYPOINT"));
        Assert.Equal(WaypointIcon.Flag, WaypointIcons.For("Summit"));
        Assert.Equal(WaypointIcon.Flag, WaypointIcons.For(null));
    }

    [Fact]
    public void Every_icon_draws_inside_its_size_above_the_point()
    {
        foreach (var icon in Enum.GetValues<WaypointIcon>())
        {
            using var bitmap = new SKBitmap(40, 40);
            using var canvas = new SKCanvas(bitmap);
            canvas.Clear(SKColors.White);
            using var renderer = new SkiaWaypointRenderer();
            renderer.Draw(canvas, (x, y) => (x, y), [new(new MPoint(20, 30), "", icon)], WaypointStyle.Default);
            var marked = Enumerable.Range(0, 40 * 40).Where(i => bitmap.Pixels[i] != SKColors.White).ToList();
            Assert.NotEmpty(marked);
            // The point is at row 30, so every painted pixel must lie between 17 rows above it and
            // one row below.
            Assert.All(marked, i => Assert.InRange(i / 40, 13, 31));
        }
    }
}

public class SlopeTileSourceTests
{
    /// <summary>
    /// Three breakpoints make four bands: Band(4.9) is 0 and Band(15) is 3, so a breakpoint value
    /// falls in the band above it.
    /// </summary>
    private static readonly double[] Breakpoints = [5, 10, 15];

    private static TileInfo Tile(int level)
    {
        var schema = new GlobalSphericalMercator();
        var centre = SphericalMercator.FromLonLat(10.5, 47.5);
        return schema.GetTileInfos(new Extent(centre.x, centre.y, centre.x + 1, centre.y + 1), level).First();
    }

    [Fact]
    public void Slope_tiles_are_painted_by_band_from_level_eleven()
    {
        // Holds the area the source asked heights for, showing whether it asked and where.
        Coverage? asked = null;
        var grid = new float[256 * 256];
        // Every cell is 12, in band 2. The first three cells of the top row are set to 40 (band
        // 3), 1 (band 0) and NaN.
        Array.Fill(grid, 12f);
        grid[0] = 40;
        grid[1] = 1;
        grid[2] = float.NaN;
        // The provider returns the grid only for a request of exactly 256 by 256 cells.
        var source = new SlopeTileSource((coverage, width, height) => { asked = coverage; return width * height == grid.Length ? grid : null; }, Breakpoints);

        // Below level 11 no tile is made, and the grid is never requested.
        Assert.Null(source.GetTileAsync(Tile(10)).Result);
        Assert.Null(asked);
        var png = source.GetTileAsync(Tile(11)).Result!;
        // The requested coverage contains the lon/lat point the tile was chosen around.
        Assert.InRange(10.5, asked!.Value.West, asked.Value.East);
        Assert.InRange(47.5, asked.Value.South, asked.Value.North);

        using var image = SKBitmap.Decode(png);
        Assert.Equal(SlopeTileSource.Colours[2], image.GetPixel(5, 5));
        Assert.Equal(SlopeTileSource.Colours[3], image.GetPixel(0, 0));
        // Band-0 cells and NaN cells are left fully transparent.
        Assert.Equal(0, image.GetPixel(1, 0).Alpha);
        Assert.Equal(0, image.GetPixel(2, 0).Alpha);
        Assert.Equal(("slope", "slope"), (source.Name, SlopeTileSource.LayerId));
    }

    [Fact]
    public void A_flat_grid_gives_no_tile_and_bands_past_the_colours_take_the_last()
    {
        // An all-zero grid has nothing above band 0, so Paint gives null. A provider that returns
        // no grid also gives no tile.
        Assert.Null(SlopeTileSource.Paint(new float[256 * 256], Breakpoints));
        Assert.Null(new SlopeTileSource((_, _, _) => null, Breakpoints).Render(Tile(12)));
        Assert.Equal(3, SlopeTileSource.Band(15, Breakpoints));
        Assert.Equal(0, SlopeTileSource.Band(4.9, Breakpoints));

        double[] many = [1, 2, 3, 4, 5, 6, 7, 8];
        // Eight breakpoints put 100 in band 8, past the colour table, and such bands take the
        // table's last colour.
        Assert.Equal(8, SlopeTileSource.Band(100, many));
        var grid = new float[256 * 256];
        Array.Fill(grid, 100f);
        using var image = SKBitmap.Decode(SlopeTileSource.Paint(grid, many));
        Assert.Equal(SlopeTileSource.Colours[^1], image.GetPixel(100, 100));
    }
}
