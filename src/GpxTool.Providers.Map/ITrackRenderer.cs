using Mapsui;
using SkiaSharp;

namespace GpxTool.Providers.Map;

/// <summary>
/// Whatever paints a track. The track layer holds one and calls it every frame.
/// </summary>
public interface ITrackRenderer
{
    /// <summary>
    /// fade, when given, holds one factor per point in points, 0 for full colour and 1 for
    /// faintest.
    /// </summary>
    void Draw(SKCanvas canvas, Projection project, IReadOnlyList<MPoint> points, TrackStyle style, IReadOnlyList<float>? fade = null);
}
