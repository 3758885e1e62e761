/*
 * Paints waypoint markers onto a Skia canvas. Draw copies the style into the shared fill and line
 * paints once per call, projects each waypoint to screen, hands the point to Shape for its icon,
 * then draws the name if labels are on. Every icon is drawn upward from the projected point, so
 * that point is the mark's base. The paints, fonts and reusable path are fields changed during
 * each call and released together by Dispose.
 */
using SkiaSharp;

namespace GpxTool.Providers.Map;

/// <summary>
/// Draws waypoints as Skia marks: one shape per icon, with an optional label beside it.
/// </summary>
public sealed class SkiaWaypointRenderer : IWaypointRenderer, IDisposable
{
    private readonly SKPath _path = new SKPath();

    private readonly SKPaint _fill = new SKPaint { Style = SKPaintStyle.Fill };

    private readonly SKPaint _line = new SKPaint { Style = SKPaintStyle.Stroke, StrokeCap = SKStrokeCap.Round };

    private readonly SKFont _font = new SKFont(SKTypeface.Default, 12f);

    private readonly SKFont _mark = new SKFont(SKTypeface.Default, 10f);

    private readonly SKPaint _onMarker = new SKPaint { Color = SKColors.Black, IsAntialias = true };

    private readonly SKPaint _halo = new SKPaint
    {
        Style = SKPaintStyle.Stroke,
        StrokeWidth = 3f,
        Color = new SKColor(0, 0, 0, 190),
        IsAntialias = true,
        StrokeJoin = SKStrokeJoin.Round,
    };

    public void Draw(SKCanvas canvas, Projection project, IReadOnlyList<MapWaypoint> waypoints, WaypointStyle style)
    {
        // An empty list returns before any paint is changed.
        if (waypoints.Count == 0)
        {
            return;
        }

        _fill.Color = style.Colour;
        _fill.IsAntialias = style.Antialias;
        _line.Color = style.Colour;
        _line.IsAntialias = style.Antialias;
        // Line width follows the marker size but never drops below 1.5 px: the default size 16
        // gives 16 / 8 = 2.
        _line.StrokeWidth = Math.Max(1.5f, style.Size / 8f);

        foreach (var waypoint in waypoints)
        {
            var (sx, sy) = project(waypoint.At.X, waypoint.At.Y);
            var x = (float)sx;
            var y = (float)sy;
            Shape(canvas, x, y, style.Size, waypoint.Icon);

            if (style.Labels && !string.IsNullOrWhiteSpace(waypoint.Name))
            {
                // the label sits to the right of the mark: a pin's tip is AT the point,
                // so anchoring there would push the text through the icon. The halo is
                // a dark shadow, so the text reads on any tile.
                var textX = x + (style.Size * 0.6f);
                var textY = y - (style.Size * 0.1f);
                // The label borrows _fill for its colour; the colour is restored after the text so
                // the next waypoint's shape draws in the marker colour again.
                _fill.Color = style.Label;
                // The halo is stroked first so the filled text lands on top of it.
                canvas.DrawText(waypoint.Name, textX, textY, SKTextAlign.Left, _font, _halo);
                canvas.DrawText(waypoint.Name, textX, textY, SKTextAlign.Left, _font, _fill);
                _fill.Color = style.Colour;
            }
        }
    }

    private void Shape(SKCanvas canvas, float x, float y, float size, WaypointIcon icon)
    {
        // Each shape fits between y - size and y; for size 16, half is 8.
        var half = size / 2f;
        switch (icon)
        {
            case WaypointIcon.Pin:
                // With size 16 the head is centred 8 px above the point with radius 5.6, and the
                // stem runs from 4.8 px above down to the point.
                canvas.DrawCircle(x, y - half, half * 0.7f, _fill);
                canvas.DrawLine(x, y - (half * 0.6f), x, y, _line);
                break;

            case WaypointIcon.Parking:
                canvas.DrawRect(x - half, y - size, size, size, _fill);
                canvas.DrawText("P", x, y - (size * 0.25f), SKTextAlign.Center, _mark, _onMarker);
                break;

            case WaypointIcon.House:
                // The shared path is reset first, or contours from earlier shapes would be drawn
                // again.
                _path.Reset();
                _path.MoveTo(x - half, y - half);
                _path.LineTo(x, y - size);
                _path.LineTo(x + half, y - half);
                _path.Close();
                canvas.DrawPath(_path, _fill);
                canvas.DrawRect(x - (half * 0.7f), y - half, half * 1.4f, half, _fill);
                break;

            case WaypointIcon.Restaurant:
                canvas.DrawLine(x - (half * 0.5f), y - size, x - (half * 0.5f), y, _line);
                canvas.DrawLine(x + (half * 0.5f), y - size, x + (half * 0.5f), y, _line);
                canvas.DrawLine(x - (half * 0.8f), y - (size * 0.8f), x - (half * 0.2f), y - (size * 0.8f), _line);
                break;

            // Flag, and any icon without its own case, draws a pole up from the point with a
            // pennant to its right.
            default:
                canvas.DrawLine(x, y, x, y - size, _line);
                _path.Reset();
                _path.MoveTo(x, y - size);
                _path.LineTo(x + (size * 0.7f), y - (size * 0.8f));
                _path.LineTo(x, y - (size * 0.55f));
                _path.Close();
                canvas.DrawPath(_path, _fill);
                break;
        }
    }

    public void Dispose()
    {
        _path.Dispose();
        _fill.Dispose();
        _line.Dispose();
        _font.Dispose();
        _mark.Dispose();
        _onMarker.Dispose();
        _halo.Dispose();
    }
}
