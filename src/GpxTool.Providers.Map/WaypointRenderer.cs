using SkiaSharp;

namespace GpxTool.Providers.Map;

/// <summary>
/// One mark to draw, already parsed and positioned in world coordinates.
/// </summary>
public readonly record struct MapWaypoint(Mapsui.MPoint At, string Name, WaypointIcon Icon);

/// <summary>
/// The symbols worth a distinct shape. Everything else falls back to the plain flag:
/// the description still says what the point is, so an unfamiliar symbol costs nothing.
/// </summary>
public enum WaypointIcon
{
    Flag,
    Pin,
    Parking,
    House,
    Restaurant,
}

/// <summary>Colours and sizes for waypoint markers.</summary>
public readonly record struct WaypointStyle(SKColor Colour, SKColor Label, float Size, bool Labels, bool Antialias)
{
    /// <summary>Yellow-orange markers with white labels; labels are off by default.</summary>
    public static readonly WaypointStyle Default = new(
        Colour: new SKColor(250, 190, 60),
        Label: new SKColor(255, 255, 255),
        Size: 16f,
        Labels: false,
        Antialias: true);
}

/// <summary>World position to screen position, shared by the track and waypoint renderers.</summary>
public delegate (double X, double Y) Projection(double worldX, double worldY);

/// <summary>
/// Whatever paints the markers. The map layer owns one and calls it every frame, so an
/// implementation must be cheap to run; it should not keep state beyond its paints.
/// </summary>
public interface IWaypointRenderer
{
    void Draw(SKCanvas canvas, Projection project, IReadOnlyList<MapWaypoint> waypoints, WaypointStyle style);
}
