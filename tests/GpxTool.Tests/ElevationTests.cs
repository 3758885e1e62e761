/*
 * Exercises the elevation code on tiny synthetic height grids rather than real terrain. Dem turns
 * a 3 x 3 sample array into .hgt bytes or a file and builds VRT mosaic XML whose sources point at
 * such files. The tests read heights from a single grid, from a VRT, from a resolver that asks
 * several sources in turn, and from an online tile cache whose downloader is a lambda. Slope tests
 * feed hand-built planes and windows straight to the gradient and resampling math.
 */
using System.IO.Compression;
using GpxTool.Core;
using GpxTool.Providers.Elevation;
using TerrainNet;
using Xunit;

namespace GpxTool.Tests;

internal static class Dem
{
    public const short Void = -32768;

    /// <summary>A square .hgt tile of big-endian samples, row by row from the north.</summary>
    public static byte[] Hgt(short[,] samples)
    {
        var bytes = new List<byte>();
        // Iterating a 2D array with foreach goes row by row, and each sample is written high byte
        // first, so 100 becomes 0x00 0x64 and Void becomes 0x80 0x00.
        foreach (var sample in samples)
            bytes.AddRange([(byte)(sample >> 8), (byte)sample]);
        return bytes.ToArray();
    }

    public static string Write(TempFolder folder, string name, short[,] samples)
    {
        var path = folder.File(name);
        // Creating the parent folder lets tests write tiles into subfolders such as "tiles/" or
        // "flat/".
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, Hgt(samples));
        return path;
    }

    /// <summary>N47E010 as 3 x 3 samples half a degree apart, with a void in its south-east corner.</summary>
    public static readonly short[,] Small = { { 100, 110, 120 }, { 200, 210, 220 }, { 300, 310, Void } };

    /// <summary>
    /// The default transform puts the top-left corner at 9.75 E, 48.25 N with 0.5 degree cells and
    /// a negative latitude step, so the three cells are centred on the same points as the N47E010
    /// samples.
    /// </summary>
    public static string Vrt(string band = "", string srs = "GEOGCS[\"WGS 84\"]", string transform = "9.75, 0.5, 0, 48.25, 0, -0.5",
        string dataType = "Int16", string root = "VRTDataset") => $"""
        <{root} rasterXSize="3" rasterYSize="3">
          <SRS>{srs}</SRS>
          <GeoTransform>{transform}</GeoTransform>
          <VRTRasterBand dataType="{dataType}" band="1">{band}</VRTRasterBand>
        </{root}>
        """;

    /// <summary>
    /// Only DstRect follows size, so any size other than 3 asks for the source to be scaled.
    /// </summary>
    public static string Source(string file, string kind = "SimpleSource", string extra = "", int size = 3) => $"""
        <{kind}><SourceFilename relativeToVRT="1">{file}</SourceFilename><SourceBand>1</SourceBand>
          <SrcRect xOff="0" yOff="0" xSize="3" ySize="3"/><DstRect xOff="0" yOff="0" xSize="{size}" ySize="{size}"/>{extra}</{kind}>
        """;
}

public class ElevationModelTests
{
    [Fact]
    public void A_hgt_tile_gives_blended_heights_and_nothing_beside_a_void()
    {
        using var folder = new TempFolder();
        using var dem = new DemSource(Dem.Write(folder, "N47E010.hgt", Dem.Small));
        Assert.Equal("N47E010", dem.Name);
        // Samples sit on whole and half degrees from 47 to 48 N and 10 to 11 E, and coverage
        // reaches half a cell, 0.25 degrees, beyond them on each side.
        Assert.Equal((9.75, 46.75, 11.25, 48.25), dem.Coverage);
        Assert.Equal(100, dem.At(48, 10));
        // Midway between four samples the height is their mean: (100 + 110 + 200 + 210) / 4 = 155.
        Assert.Equal(155, dem.At(47.75, 10.25)!.Value, 6);
        // A quarter of the way from 100 towards 110 gives 100 + 0.25 * 10 = 102.5.
        Assert.Equal(102.5, dem.At(48, 10.125)!.Value, 6);
        // This point lies among the four south-east samples, one of which is the void, so no
        // height is given.
        Assert.Null(dem.At(47.25, 10.75));
        Assert.True(dem.Covers(47, 11) && !dem.Covers(49, 10));
        Assert.Null(dem.At(49, 10));

        // Border 0 asks for just the cells within the area, here the two north-west rows and
        // columns, with West and North at the outer cell edges.
        var window = dem.Native(10, 47.5, 10.5, 48, border: 0)!;
        Assert.Equal((2, 2, 9.75, 48.25, 0.5, 0.5), (window.Columns, window.Rows, window.West, window.North, window.CellLongitude, window.CellLatitude));
        Assert.Equal([100f, 110, 200, 210], window.Heights);
        // A window reaching west of the coverage gives null instead of a clipped window.
        Assert.Null(dem.Native(9, 47, 10, 48));
        // Only .hgt and .vrt paths are tried here; a .tif name is refused before the file is read.
        Assert.Throws<NotSupportedException>(() => new DemSource(folder.Write("x.tif", "")));
    }

    [Fact]
    public void Read_and_read_area_keep_to_the_grid()
    {
        using var folder = new TempFolder();
        using var model = ElevationModel.OpenHgt(Dem.Write(folder, "S01W001.hgt", Dem.Small));
        // The tile name S01W001 sets the south-west corner at -1, -1, and the half-cell margin
        // widens it to -1.25 .. 0.25.
        Assert.Equal((-1.25, -1.25, 0.25, 0.25), model.Bounds);
        // Read works in grid cells: a 2 x 2 block starting at column 2, row 2 runs past the 3 x 3
        // grid, so it gives null.
        Assert.Null(model.Read(2, 2, 2, 2));
        // Index 3 of the 2 x 2 block starting at 1, 1 is the south-east sample, the void, which
        // reads as NaN.
        Assert.True(float.IsNaN(model.Read(1, 1, 2, 2)[3]));
        var whole = model.ReadArea(-1, -1, 0, 0)!;
        Assert.Equal((3, 3), (whole.Columns, whole.Rows));
        Assert.Null(model.ReadArea(-2, -1, 0, 0));
        model.Dispose();
        // After Dispose, Read gives null instead of throwing.
        Assert.Null(model.Read(0, 0, 1, 1));

        using var stream = new MemoryStream(Dem.Hgt(Dem.Small));
        // With only a stream, the tile name places the grid; 0.5, 0 falls on the middle row's
        // first sample, 200.
        Assert.Equal(200, ElevationModel.OpenHgt(stream, "N00E000.hgt").HeightAt(0.5, 0));
        // Ten bytes cannot form a square grid of 16-bit samples.
        Assert.Throws<InvalidDataException>(() => ElevationModel.OpenHgt(new MemoryStream(new byte[10]), "N00E000.hgt"));
        // Eighteen bytes are a valid 3 x 3 grid, but the name does not place a tile.
        Assert.Throws<ArgumentException>(() => ElevationModel.OpenHgt(new MemoryStream(new byte[18]), "tile.hgt"));
    }

    [Fact]
    public void A_vrt_paints_its_sources_in_order_and_the_later_wins()
    {
        using var folder = new TempFolder();
        Dem.Write(folder, "N47E010.hgt", Dem.Small);
        Dem.Write(folder, "tiles/N47E010.hgt", new short[,] { { 1, 2, 3 }, { 4, 5, 6 }, { 7, 8, 9 } });
        // The second source is painted over the first, and its NODATA of 110 marks cells it leaves
        // alone.
        var vrt = folder.Write("mosaic.vrt", Dem.Vrt(
            "<NoDataValue>-32768</NoDataValue>" + Dem.Source("tiles/N47E010.hgt") +
            Dem.Source("N47E010.hgt", "ComplexSource", "<NODATA>110</NODATA>")));
        using var dem = new DemSource(vrt);
        Assert.Equal("mosaic", dem.Name);
        Assert.Equal(100, dem.At(48, 10));
        // The second tile's 110 is its own no-data value, so the first tile's 2 shows through.
        Assert.Equal(2, dem.At(48, 10.5));
        // The first tile has 9 here, but the later tile's void is not its own NODATA, so it is
        // painted over the 9 and then reads as the band's no-data.
        Assert.Null(dem.At(47, 11));
    }

    [Fact]
    public void A_vrt_this_model_does_not_read_is_refused()
    {
        using var folder = new TempFolder();
        Dem.Write(folder, "N47E010.hgt", Dem.Small);
        void Refused<T>(string text) where T : Exception =>
            Assert.Throws<T>(() => ElevationModel.OpenVrt(folder.Write("bad.vrt", text)));
        // Each call changes a single thing from an acceptable VRT: the root name, a projected SRS,
        // a rotation term, a float band, a scaled destination, a non-hgt source and a scale ratio.
        Refused<InvalidDataException>(Dem.Vrt(root: "Raster"));
        Refused<NotSupportedException>(Dem.Vrt(srs: "PROJCS[\"UTM 32N\",GEOGCS[\"WGS 84\"]]"));
        Refused<NotSupportedException>(Dem.Vrt(transform: "9.75, 0.5, 0.1, 48.25, 0, -0.5"));
        Refused<NotSupportedException>(Dem.Vrt(dataType: "Float32"));
        Refused<NotSupportedException>(Dem.Vrt(Dem.Source("N47E010.hgt", size: 6)));
        Refused<NotSupportedException>(Dem.Vrt(Dem.Source("N47E010.tif")));
        Refused<NotSupportedException>(Dem.Vrt(Dem.Source("N47E010.hgt", extra: "<ScaleRatio>2</ScaleRatio>")));
    }
}

public class ElevationResolverTests
{
    [Fact]
    public void The_first_source_that_knows_a_height_gives_it()
    {
        using var folder = new TempFolder();
        Dem.Write(folder, "N47E010.hgt", Dem.Small);
        using var mosaic = new DemSource(folder.Write("mosaic.vrt", Dem.Vrt("<NoDataValue>-32768</NoDataValue>" + Dem.Source("N47E010.hgt"))));
        using var flat = new DemSource(Dem.Write(folder, "flat/N47E010.hgt", new short[,] { { 5, 5, 5 }, { 5, 5, 5 }, { 5, 5, 5 } }));
        var resolver = new ElevationResolver([mosaic, flat]);
        // The points hit, in turn, a mosaic height, the mosaic's void where only the flat tile
        // answers, a place neither source covers, and a point outside the selection.
        var track = new Track("t", [new(48, 10, 1, null), new(47.25, 10.75, 1, null), new(30, 30, 7, null), new(48, 10.5, 2, null)]);

        var change = resolver.Preview(track, Selection.Between(0, 2));
        // The selection covers the first three points: two get heights and the one at 30, 30 stays
        // unresolved with its old 7.
        Assert.Equal((2, 1), (change.Resolved, change.Unresolved));
        // Counts are keyed by source name, which for a bare tile is its file name, so the flat
        // tile shows as N47E010.
        Assert.Equal(new Dictionary<string, int> { ["mosaic"] = 1, ["N47E010"] = 1 }, change.Sources);
        Assert.Equal([100, 5, 7, 2], change.Points.Select(p => p.Elevation));
        // Preview builds a changed copy and leaves the track itself as it was until Apply.
        Assert.Equal(1, track[0].Elevation);
        Assert.Equal(change.After.Ascent - change.Before.Ascent, change.AscentDelta);

        ElevationResolver.Apply(track, change);
        Assert.Equal([100, 5, 7, 2], track.Points.Select(p => p.Elevation));
        Assert.Equal(5, resolver.At(47.25, 10.75));
        Assert.Null(resolver.At(0, 0));
    }
}

public class OnlineTilesTests
{
    private static Stream Gzipped(byte[] bytes)
    {
        var packed = new MemoryStream();
        // leaveOpen lets disposing the GZipStream flush the gzip trailer without closing the
        // MemoryStream that is returned.
        using (var gzip = new GZipStream(packed, CompressionLevel.Fastest, leaveOpen: true))
            gzip.Write(bytes);
        // Rewinding lets the reader start at the gzip header.
        packed.Position = 0;
        return packed;
    }

    [Fact]
    public void Tiles_are_fetched_once_and_a_miss_is_remembered()
    {
        using var folder = new TempFolder();
        var asked = new List<string>();
        var tiles = new OnlineTiles(OnlineTiles.FolderIn(folder.Path), (name, _) =>
        {
            asked.Add(name);
            return Task.FromResult<Stream?>(name == "N47E010" ? Gzipped(Dem.Hgt(Dem.Small)) : null);
        });
        // Points are mapped to the tile whose south-west corner is the floor of their coordinates,
        // with each tile listed once, so -0.5, -0.5 falls in S01W001.
        var names = OnlineTiles.Under([(47.5, 10.5), (47.9, 10.1), (-0.5, -0.5), (0.5, 0.5)]);
        Assert.Equal(["N47E010", "S01W001", "N00E000"], names);

        foreach (var name in tiles.Missing(names))
            tiles.Fetch(name, CancellationToken.None).GetAwaiter().GetResult();
        Assert.Empty(tiles.Missing(names));
        // Each of the three names reaches the downloader exactly once, including the two that
        // return null.
        Assert.Equal(3, asked.Count);
        var cached = Assert.Single(OnlineTiles.CachedIn(tiles.Folder));
        Assert.Equal(Path.Combine(folder.Path, "elevation", "N47E010.hgt"), cached);
        using var dem = new DemSource(cached);
        Assert.Equal(100, dem.At(48, 10));
        // A null download is stored as a .none marker, which is why Missing no longer lists
        // S01W001 and it is not asked again.
        Assert.True(File.Exists(Path.Combine(tiles.Folder, "S01W001.none")));
        Assert.Empty(OnlineTiles.CachedIn(folder.File("nowhere")));
    }

    [Fact]
    public void A_download_cut_off_leaves_no_tile()
    {
        using var folder = new TempFolder();
        var whole = ((MemoryStream)Gzipped(Dem.Hgt(Dem.Small))).ToArray();
        // Only the first half of the gzip bytes is served, and the stream then fails like a
        // dropped connection.
        var tiles = new OnlineTiles(folder.Path, (_, _) => Task.FromResult<Stream?>(new CutOff(whole[..(whole.Length / 2)])));
        Assert.Throws<IOException>(() => tiles.Fetch("N47E010", CancellationToken.None).GetAwaiter().GetResult());
        // The failed fetch leaves neither a tile nor a .none marker, so the tile is still missing
        // and will be tried again.
        Assert.Empty(Directory.EnumerateFiles(folder.Path));
        Assert.Equal(["N47E010"], tiles.Missing(["N47E010"]));
    }
}

/// <summary>A download whose connection drops once the bytes it was given are read.</summary>
internal sealed class CutOff(byte[] bytes) : MemoryStream(bytes)
{
    /// <summary>
    /// At the end of the given bytes this throws instead of returning 0, so a reader sees a failure
    /// rather than a short, clean end; both the async and sync reads do this.
    /// </summary>
    public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancel = default) =>
        Position < Length ? base.ReadAsync(buffer, cancel) : throw new IOException("The connection was reset.");

    public override int Read(byte[] buffer, int offset, int count) =>
        Position < Length ? base.Read(buffer, offset, count) : throw new IOException("The connection was reset.");
}

public class SlopeTests
{
    [Fact]
    public void A_plane_has_its_gradient_everywhere_inside_its_border()
    {
        // Rising 10 m a cell eastwards and 5 m a cell southwards, cells 100 m across.
        var heights = new float[5 * 4];
        for (var y = 0; y < 4; y++)
        for (var x = 0; x < 5; x++)
            heights[y * 5 + x] = 10 * x + 5 * y;
        var slopes = Slope.Percent(heights, 5, 4, 100, 100);
        // East gradient 10 / 100 = 0.1 and south gradient 5 / 100 = 0.05, giving sqrt(0.01 +
        // 0.0025) * 100, about 11.18 percent.
        Assert.Equal(Math.Sqrt(0.01 + 0.0025) * 100, slopes[1 * 5 + 2], 4);
        // Cells on the outer ring lack a neighbour on one side and get NaN: here the corner, a
        // cell on the last row and one on the last column.
        Assert.True(float.IsNaN(slopes[0]) && float.IsNaN(slopes[3 * 5 + 2]) && float.IsNaN(slopes[1 * 5 + 4]));

        heights[0] = float.NaN;
        slopes = Slope.Percent(heights, 5, 4, 100, 100);
        // Cell 0, 0 is a diagonal neighbour of 1, 1 but not of 1, 2, so diagonal neighbours enter
        // the slope and a NaN spreads only to the cells around it.
        Assert.True(float.IsNaN(slopes[1 * 5 + 1]));
        Assert.False(float.IsNaN(slopes[1 * 5 + 2]));

        var (x60, y60) = Slope.MetresPerDegree(60);
        // At 60 degrees a degree of longitude is cos 60 = 0.5 of about 111,320 m, while the
        // latitude figure here is 110,574.
        Assert.Equal((55_660, 110_574), (Math.Round(x60), y60));
    }

    [Fact]
    public void Resample_takes_the_nearest_cell_and_nothing_outside_the_window()
    {
        var window = new GpxTool.Providers.Elevation.HeightWindow(new float[4], 2, 2, 10, 48, 0.5, 0.5);
        float[] slopes = [1, 2, 3, 4];
        // The window spans 10 .. 11 E and 47 .. 48 N; the 3 x 2 picture over 9.5 .. 11 E has 0.5
        // degree cells, so its first column lies west of the window and stays NaN.
        var picture = Slope.Resample(slopes, window, 9.5, 47, 11, 48, 3, 2);
        Assert.True(float.IsNaN(picture[0]) && float.IsNaN(picture[3]));
        Assert.Equal([1f, 2, 3, 4], new[] { picture[1], picture[2], picture[4], picture[5] });
    }
}
