using Mapsui;
using SkiaSharp;

namespace GpxTool.Providers.Map;

/// <summary>
/// Paints a track with Skia. The geometry (<see cref="Build" />) is separated from the
/// drawing so the simplification and the projection can be checked instead of eyeballed.
/// </summary>
public sealed partial class SkiaTrackRenderer : ITrackRenderer, IDisposable
{
    private readonly SKPath _path = new SKPath();

    private readonly SKPaint _paint = new SKPaint { Style = SKPaintStyle.Stroke, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round };

    private readonly SKPaint _points = new SKPaint { Style = SKPaintStyle.Fill };

    private readonly SKPaint _edge = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 2f };

    private readonly SKPathEffect _dash = SKPathEffect.CreateDash(new[] { 6f, 4f }, 0f);

    private readonly SKPaint _arrow = new SKPaint { Style = SKPaintStyle.Fill };

    private readonly SKPaint _arrowEdge = new SKPaint { Style = SKPaintStyle.Stroke, StrokeJoin = SKStrokeJoin.Round, Color = SKColors.White, StrokeWidth = 1.2f };

    private readonly SKPath _head = new SKPath();

    private readonly List<int> _kept = new List<int>();

    /// <summary>
    /// The grey a stopped stretch fades towards. Mid-grey keeps the same prominence as
    /// the full colour at either extreme (a white fade would make stopped parts recede
    /// to nothing), and the per-point normalisation stays untouched so the curated
    /// colour anchors survive.
    /// </summary>
    public static readonly SKColor FadeGrey = new SKColor(150, 150, 150);

    /// <summary>
    /// Floor the fade factor never drops below: a stopped stretch in the finest tier is
    /// <c>CandidateSpeed * FadeFloor</c>.
    /// </summary>
    public const float FadeFloor = 0.5f;

    /// <summary>
    /// the thinnest a stopped stretch draws, as a fraction of the track width.
    /// </summary>
    public const float FadeThinnest = 0.5f;

    /// <summary>
    /// What a stopped sub-segment is drawn THINNER by: the base width times up to
    /// <c>1 - FadeThinnest</c>, a fade factor of 1 drawing a half-width stretch.
    /// </summary>
    public static float Thinned(float width, float fade) => width * (1f - Math.Clamp(fade, 0f, 1f) * FadeThinnest);

    /// <summary>
    /// Chevron positions along the drawn polyline, one every spacing px starting half a
    /// spacing in. Each is positioned, laid along (nx, ny), and <c>start</c> names the
    /// polyline segment it lies on, so a caller can colour and thicken it by that segment's
    /// own fade factor.
    /// </summary>
    public static List<(SKPoint at, (float nx, float ny) dir, int start)> Arrows(
        IReadOnlyList<SKPoint> line, float spacing)
    {
        var arrows = new List<(SKPoint at, (float nx, float ny) dir, int start)>();
        // The first chevron sits half a spacing in, so with a spacing of 40 chevrons land at 20,
        // 60, 100 px along the whole polyline, not per segment.
        var along = spacing / 2f;
        var walked = 0f;
        for (var i = 0; i + 1 < line.Count; i++)
        {
            var from = line[i];
            var to = line[i + 1];
            var length = SKPoint.Distance(from, to);
            // A zero-length segment has no direction to divide by; skipping it keeps the running
            // distance unchanged.
            if (length <= 0f)
            {
                continue;
            }

            var dir = (nx: (to.X - from.X) / length, ny: (to.Y - from.Y) / length);
            // A long segment can carry several chevrons and a short one none; the carry-over in
            // along spans segment boundaries.
            while (along <= walked + length)
            {
                var offset = along - walked;
                arrows.Add((new SKPoint(from.X + (dir.nx * offset), from.Y + (dir.ny * offset)), dir, i));
                along += spacing;
            }

            // walked only grows by drawn lengths, so offset always falls inside the current
            // segment.
            walked += length;
        }

        return arrows;
    }

    /// <summary>
    /// Draws one track. Every layer carries exactly one track, so there is no
    /// identity to hold between draws. <paramref name="fade" />, when present, runs
    /// parallel to the ORIGINAL points and tints each drawn span by that span's
    /// fade factor (0 full, 1 faintest); absent, the line draws at the curated colour.
    /// </summary>
    public void Draw(SKCanvas canvas, Projection project, IReadOnlyList<MPoint> points, TrackStyle style, IReadOnlyList<float>? fade = null)
    {
        // Maps a drawn vertex back to its original point's fade, so decimation never shifts the
        // fade onto the wrong point; out-of-range indexes read as full colour.
        float Fade(int vertex) => fade != null && vertex < _kept.Count && _kept[vertex] < fade.Count
            ? fade[_kept[vertex]] : 0f;
        // An empty track draws nothing, not even arrows or dots.
        if (points.Count == 0)
        {
            return;
        }

        _paint.Color = style.Colour;
        _paint.StrokeWidth = style.Width;
        _paint.IsAntialias = style.Antialias;
        // the kept original indexes travel with the geometry, so each drawn vertex reads
        // the fade of the original point it stands for
        Build(_path, project, points, style.MinPixelStep, _kept);
        // Read after Build so the chevrons and dots follow the decimated polyline, not the raw
        // points.
        var line = _path.Points;
        // Without fade the whole path draws in one call; with fade each span needs its own colour
        // and width, so it falls to one line per span.
        if (style.Width > 0f && fade == null)
        {
            _paint.PathEffect = style.Dashed ? _dash : null;
            canvas.DrawPath(_path, _paint);
        }
        else if (style.Width > 0f)
        {
            // per drawn segment, at the mean fade of its two ends, so a stopped stretch
            // greys and thins while the rest keeps the curated colour
            _paint.PathEffect = style.Dashed ? _dash : null;
            for (var span = 0; span + 1 < line.Length; span++)
            {
                // Each span takes the mean of its two ends: a vertex at 0 next to one at 1 draws
                // at 0.5.
                var lambda = (Fade(span) + Fade(span + 1)) / 2f;
                // Colour and width are overwritten per span, so the next Draw must reset them, as
                // the top of Draw does.
                _paint.Color = Faded(style.Colour, lambda);
                _paint.StrokeWidth = Thinned(style.Width, lambda);
                canvas.DrawLine(line[span], line[span + 1], _paint);
            }
        }

        // chevrons point along the drawn polyline; with faded spans each is
        // colour-tinted AND shrunk by its OWN segment's fade factor, so a stopped stretch
        // wears smaller, greyer chevrons
        if (style.ArrowSpacing > 0f && style.Width > 0f)
        {
            _arrow.Color = style.Colour;
            _arrow.IsAntialias = _arrowEdge.IsAntialias = style.Antialias;
            foreach (var (at, dir, start) in Arrows(line, style.ArrowSpacing))
            {
                // start and start + 1 are the two ends of the segment the chevron lies on.
                var lambda = fade == null ? 0f : (Fade(start) + Fade(start + 1)) / 2f;
                // The chevron scales with the thinned width: a width of 4 at fade 0 gives a head
                // 12 long and 6.5 half-wide; at fade 1 it is 8 long and 4.5 half-wide.
                var chevron = Thinned(style.Width, lambda);
                var arrowAlong = chevron * 2f + 4f;
                var arrowHalf = chevron + 2.5f;
                _arrow.Color = Faded(style.Colour, lambda);
                // The tip sits half a length ahead of the position and the base half behind, so
                // the chevron is centred on its spot.
                var rear = new SKPoint(at.X - (dir.nx * arrowAlong / 2f), at.Y - (dir.ny * arrowAlong / 2f));
                _head.Reset();
                _head.MoveTo(at.X + (dir.nx * arrowAlong / 2f), at.Y + (dir.ny * arrowAlong / 2f));
                // (-ny, nx) is the direction turned a right angle, giving the two rear corners on
                // either side of the line.
                _head.LineTo(rear.X - (dir.ny * arrowHalf), rear.Y + (dir.nx * arrowHalf));
                _head.LineTo(rear.X + (dir.ny * arrowHalf), rear.Y - (dir.nx * arrowHalf));
                _head.Close();
                canvas.DrawPath(_head, _arrow);
                // The white edge goes on after the fill so it stays visible over it.
                canvas.DrawPath(_head, _arrowEdge);
            }
        }

        // A radius of zero or below turns the vertex dots off.
        if (style.PointRadius <= 0f)
        {
            return;
        }

        _points.Color = style.Colour;
        _points.IsAntialias = style.Antialias;
        _edge.IsAntialias = style.Antialias;
        // Dots mark the kept vertices only, so they thin out with the line.
        foreach (var point in _path.Points)
        {
            canvas.DrawCircle(point, style.PointRadius, _points);
            if (style.PointEdge is { } edge)
            {
                _edge.Color = edge;
                canvas.DrawCircle(point, style.PointRadius, _edge);
            }
        }
    }

    /// <summary>
    /// Builds the on-screen polyline, skipping every point that would land within
    /// <paramref name="minPixelStep" /> of the last one kept; both endpoints always survive.
    /// Returns the vertex count. <paramref name="kept" />, when supplied, receives the
    /// original index of each drawn vertex, so a caller parallels the input exactly.
    /// </summary>
    public static int Build(SKPath path, Projection project, IReadOnlyList<MPoint> points, double minPixelStep, List<int>? kept = null)
    {
        path.Reset();
        kept?.Clear();
        if (points.Count == 0)
        {
            return 0;
        }

        var index = -1;
        // Compared squared, so no square root is needed per point.
        var squared = minPixelStep * minPixelStep;
        var drawn = 0;
        var lastX = 0d;
        var lastY = 0d;
        foreach (var point in points)
        {
            index++;
            var (x, y) = project(point.X, point.Y);
            if (drawn > 0)
            {
                var dx = x - lastX;
                var dy = y - lastY;
                // Points closer than the step to the last kept one are dropped; with a step of 2
                // px, a point 1.5 px away is skipped.
                if (dx * dx + dy * dy < squared)
                {
                    continue;
                }

                // The first kept point starts the path; every later one extends it.
                path.LineTo((float)x, (float)y);
            }
            else
            {
                path.MoveTo((float)x, (float)y);
            }

            drawn++;
            kept?.Add(index);
            lastX = x;
            lastY = y;
        }

        // the last fix is always there; decimation must not pull the arrow head off the end
        var (endX, endY) = project(points[^1].X, points[^1].Y);
        // Adds the last fix only when it was dropped and lies more than 0.01 px away, so it is
        // never doubled.
        if (drawn > 0 && (Math.Abs(endX - lastX) > 0.01 || Math.Abs(endY - lastY) > 0.01))
        {
            path.LineTo((float)endX, (float)endY);
            // Keeps kept parallel to the path vertices, which Draw's fade lookup relies on.
            kept?.Add(points.Count - 1);
            drawn++;
        }

        return drawn;
    }

    public void Dispose()
    {
        _path.Dispose();
        _paint.Dispose();
        _points.Dispose();
        _edge.Dispose();
        _dash.Dispose();
        _arrow.Dispose();
        _arrowEdge.Dispose();
        _head.Dispose();
    }
}
