// Stand-in server: a plain replacement, on 127.0.0.1 only, for the three servers the libraries talk
// to and that can't be had here - a BRouter routing server, an update feed and a crash-report
// collector. Usage: dotnet run --project stubs/StandInServer -- PORT FOLDER
//   GET with BRouter's query (lonlats=lon,lat|lon,lat...): a straight route through the points, as GeoJSON.
//   any other GET: the file at that path under FOLDER, 404 where there is none.
//   POST: the body written to a new file under FOLDER/received, answered 200.
using System.Globalization;
using System.Net;
using System.Text;

if (args.Length != 2 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: StandInServer PORT FOLDER");
    return 2;
}

var folder = Path.GetFullPath(args[1]);
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"listening on http://127.0.0.1:{port}/ over {folder}");

while (true)
{
    var context = await listener.GetContextAsync();
    var (status, type, body) = Answer(context.Request);
    context.Response.StatusCode = status;
    context.Response.ContentType = type;
    await context.Response.OutputStream.WriteAsync(body);
    context.Response.Close();
}

(int Status, string Type, byte[] Body) Answer(HttpListenerRequest request)
{
    if (request.HttpMethod == "POST")
    {
        var received = Path.Combine(folder, "received");
        Directory.CreateDirectory(received);
        using (var file = File.Create(Path.Combine(received, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.txt")))
            request.InputStream.CopyTo(file);
        return (200, "text/plain", "received"u8.ToArray());
    }

    if (request.QueryString["lonlats"] is { } lonlats)
    {
        try
        {
            return (200, "application/geo+json", Encoding.UTF8.GetBytes(Route(lonlats)));
        }
        catch (FormatException e)
        {
            return (400, "text/plain", Encoding.UTF8.GetBytes(e.Message));
        }
    }

    var path = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(request.Url!.AbsolutePath).TrimStart('/')));
    return path.StartsWith(folder + Path.DirectorySeparatorChar) && File.Exists(path)
        ? (200, "application/octet-stream", File.ReadAllBytes(path))
        : (404, "text/plain", "no such file"u8.ToArray());
}

// A straight line from each point to the next, a point laid every 100 m or so along each leg.
static string Route(string lonlats)
{
    var points = lonlats.Split('|').Select(pair =>
    {
        var values = pair.Split(',');
        if (values.Length < 2
            || !double.TryParse(values[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lon)
            || !double.TryParse(values[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat))
            throw new FormatException($"'{pair}' is not a lon,lat pair.");
        return (Lon: lon, Lat: lat);
    }).ToList();
    if (points.Count < 2)
        throw new FormatException("A route needs two points at least.");

    var line = new List<string>();
    for (var i = 0; i + 1 < points.Count; i++)
    {
        var (from, to) = (points[i], points[i + 1]);
        var metres = Math.Sqrt(Math.Pow((to.Lat - from.Lat) * 111_195, 2)
            + Math.Pow((to.Lon - from.Lon) * 111_195 * Math.Cos(from.Lat * Math.PI / 180), 2));
        var steps = Math.Max(1, (int)Math.Round(metres / 100));
        for (var step = 0; step < steps; step++)
            line.Add(Pair(from.Lon + (to.Lon - from.Lon) * step / steps, from.Lat + (to.Lat - from.Lat) * step / steps));
    }
    line.Add(Pair(points[^1].Lon, points[^1].Lat));
    return "{\"type\":\"FeatureCollection\",\"features\":[{\"type\":\"Feature\",\"properties\":{},"
        + "\"geometry\":{\"type\":\"LineString\",\"coordinates\":[" + string.Join(',', line) + "]}}]}";
}

static string Pair(double lon, double lat) => string.Create(CultureInfo.InvariantCulture, $"[{lon},{lat}]");
