// The README's example: the figures of every track in a file, and with a DEM the ascent its
// heights give. Usage: dotnet run --project example -- FILE [DEM]
using GpxTool.Core;
using GpxTool.Gpx;
using GpxTool.Providers.Elevation;
using GpxTool.Providers.Library;
using GpxTool.Providers.Strings;

if (args.Length is < 1 or > 2)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- FILE [DEM]");
    return 2;
}

try
{
    var document = GpxDocument.Load(args[0]);
    var tracks = new GpxTrackMapper().Read(document);
    var waypoints = new GpxWaypointMapper().Read(document).Collection;
    // With no DEM argument both dem and resolver stay null, so the preview line below is skipped
    // for every track. The using declaration disposes the DEM when the try block is left.
    using var dem = args.Length > 1 ? new DemSource(args[1]) : null;
    var resolver = dem is null ? null : new ElevationResolver([dem]);

    foreach (var track in tracks.Select(t => t.Track))
    {
        var figures = Figures.Of(track);
        Console.WriteLine($"{track.Name ?? "(unnamed)"}: {figures.Points} points, {figures.Distance / 1000:0.00} km, " +
                          $"ascent {figures.Ascent:0} m, descent {figures.Descent:0} m");
        // The pattern matches only a non-null result, so nothing extra is printed without a
        // resolver or when Preview gives null.
        if (resolver?.Preview(track) is { } change)
            Console.WriteLine($"  with {dem!.Name}: ascent {change.Before.Ascent:0} m before, {change.After.Ascent:0} m after " +
                              $"({change.Resolved} points resolved, {change.Unresolved} not)");
    }

    Console.WriteLine($"{waypoints.Count} waypoints");
    return 0;
}
catch (Exception e) when (e is Refusal or IOException)
{
    // Only Refusal and IOException are turned into exit code 1; wrong usage gives 2, success 0,
    // and any other exception propagates.
    Console.Error.WriteLine(e.Message);
    return 1;
}
