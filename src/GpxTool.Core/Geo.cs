namespace GpxTool.Core;

/// <summary>Distances between track points, everywhere in the program.</summary>
public static class Geo
{
    /// <summary>Mean Earth radius in metres (IUGG).</summary>
    public const double EarthRadiusMetres = 6_371_008.8;

    /// <summary>Great-circle distance between two track points, in metres.</summary>
    public static double Distance(TrackPoint a, TrackPoint b)
    {
        double lat1 = double.DegreesToRadians(a.Latitude), lat2 = double.DegreesToRadians(b.Latitude);
        double dLat = lat2 - lat1;
        double dLon = double.DegreesToRadians(b.Longitude - a.Longitude);
        // This is the haversine term. Points 1° of latitude apart give h ≈ 7.6e-5, about 111,195
        // m.
        double h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                 + Math.Cos(lat1) * Math.Cos(lat2) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // Rounding can push h just past 1 for near-antipodal points, and Asin would then return
        // NaN.
        return 2 * EarthRadiusMetres * Math.Asin(Math.Sqrt(Math.Min(1.0, h)));
    }

    /// <summary>
    /// Rise from <paramref name="a"/> to <paramref name="b"/> per metre of distance between them.
    /// Null when either point has no elevation or the points lie (almost) on top of each other.
    /// </summary>
    public static double? Slope(TrackPoint a, TrackPoint b)
    {
        if (a.Elevation is not { } e0 || b.Elevation is not { } e1) return null;
        double d = Distance(a, b);
        // Points less than 1 mm apart would give a near-infinite ratio.
        if (d < 0.001) return null;
        return (e1 - e0) / d;
    }
}
