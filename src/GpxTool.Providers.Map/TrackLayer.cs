using Mapsui;
using Mapsui.Extensions;
using Mapsui.Layers;
using Mapsui.Rendering.Skia;
using SkiaSharp;

namespace GpxTool.Providers.Map;

/// <summary>
/// A GPS track as a Mapsui layer. It has no features, so Mapsui's generic feature draw
/// skips it; the one polyline is painted by a custom renderer, which stays uncacheable
/// and runs every frame, for when navigation lands.
/// </summary>
public sealed class TrackLayer : BaseLayer
{
    /// <summary>
    /// Registered once; every layer names this, because the registry keys on a name and
    /// has no per-instance handler to attach.
    /// </summary>
    public const string RendererName = "gpx-track";

    private readonly MRect? _extent;

    /// <summary>
    /// Static because the handler registry keys on a name shared by every layer; all track layers
    /// paint through this one renderer.
    /// </summary>
    private static ITrackRenderer? _renderer;

    private static bool _registered;

    public TrackLayer(string name, MPoint[] points, TrackStyle? style = null)
    {
        Name = name;
        Points = points;
        Appearance = style ?? TrackStyle.Default;
        // a custom renderer needs a handler under SOME name; without one Controls refuses
        // to draw it and the map is silently blank (Mapsui's own samples set this too)
        CustomLayerRendererName = RendererName;
        // An empty track has no extent; Extent stays null.
        if (points.Length > 0)
        {
            _extent = new MRect(
                points.Min(point => point.X),
                points.Min(point => point.Y),
                points.Max(point => point.X),
                points.Max(point => point.Y));
        }
    }

    public MPoint[] Points { get; }

    /// <summary>Mutable, so toggling arrows or dots repaints without rebuilding the map.</summary>
    public TrackStyle Appearance { get; set; }

    /// <summary>
    /// The per-ORIGINAL-point fade factors the renderer fades by; null draws at
    /// the curated colour. Init-only keeps the optional parameter at the call site.
    /// </summary>
    public IReadOnlyList<float>? Fade { get; init; }

    public override MRect? Extent => _extent;

    /// <summary>
    /// No features, so Mapsui's generic feature draw has nothing to paint for this layer.
    /// </summary>
    public override IEnumerable<IFeature> GetFeatures(MRect rect, double resolution) => [];

    /// <summary>Wires the renderer. Register once, before any map renders.</summary>
    public static void Register(ITrackRenderer renderer)
    {
        // Replaced on every call, so a later registration swaps the renderer while the handler is
        // registered only once.
        _renderer = renderer;
        if (_registered)
        {
            return;
        }

        MapRenderer.RegisterLayerRenderer(RendererName, Render);
        _registered = true;
    }

    private static void Render(SKCanvas canvas, Viewport viewport, ILayer layer, Mapsui.Rendering.RenderService _)
    {
        // Skips drawing before a renderer is registered and for any layer that is not a track
        // layer.
        if (_renderer is null || layer is not TrackLayer track)
        {
            return;
        }

        _renderer.Draw(
            canvas,
            (worldX, worldY) => viewport.WorldToScreenXY(worldX, worldY),
            track.Points,
            track.Appearance,
            track.Fade);
    }
}
