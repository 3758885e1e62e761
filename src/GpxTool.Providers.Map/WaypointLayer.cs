using Mapsui;
using Mapsui.Extensions;
using Mapsui.Layers;
using Mapsui.Rendering.Skia;
using SkiaSharp;

namespace GpxTool.Providers.Map;

/// <summary>
/// The imported waypoints as a map layer. Like the track it carries no features, so
/// Mapsui's generic feature path skips it, and the markers are painted by a custom
/// renderer that runs every frame.
/// </summary>
public sealed class WaypointLayer : BaseLayer
{
    /// <summary>Registered once; every layer names this.</summary>
    public const string RendererName = "gpx-waypoints";

    private readonly MRect? _extent;

    /// <summary>
    /// Set in Register; until then Render draws nothing.
    /// </summary>
    private static IWaypointRenderer? _renderer;

    private static bool _registered;

    public WaypointLayer(string name, MapWaypoint[] waypoints, WaypointStyle? style = null)
    {
        Name = name;
        Waypoints = waypoints;
        Appearance = style ?? WaypointStyle.Default;
        // Without a renderer name the custom handler is never looked up for this layer.
        CustomLayerRendererName = RendererName;
        // With no waypoints there is no extent, and Extent stays null.
        if (waypoints.Length > 0)
        {
            _extent = new MRect(
                waypoints.Min(w => w.At.X),
                waypoints.Min(w => w.At.Y),
                waypoints.Max(w => w.At.X),
                waypoints.Max(w => w.At.Y));
        }
    }

    public MapWaypoint[] Waypoints { get; }

    /// <summary>Mutable, so toggling labels repaints without rebuilding the map.</summary>
    public WaypointStyle Appearance { get; set; }

    public override MRect? Extent => _extent;

    public override IEnumerable<IFeature> GetFeatures(MRect rect, double resolution) => [];

    /// <summary>Wires the Skia renderer. Register once, before any map renders.</summary>
    public static void Register()
    {
        // A second call is ignored, so the first renderer stays in place.
        if (_registered)
        {
            return;
        }

        _renderer = new SkiaWaypointRenderer();
        MapRenderer.RegisterLayerRenderer(RendererName, Render);
        _registered = true;
    }

    private static void Render(SKCanvas canvas, Viewport viewport, ILayer layer, Mapsui.Rendering.RenderService _)
    {
        if (_renderer is null || layer is not WaypointLayer waypoints)
        {
            return;
        }

        _renderer.Draw(
            canvas,
            (worldX, worldY) => viewport.WorldToScreenXY(worldX, worldY),
            waypoints.Waypoints,
            waypoints.Appearance);
    }
}
