using SkiaSharp;

namespace GpxTool.Providers.Map;

/// <summary>
/// How a track or point is drawn: its colour, line width, antialiasing, smallest step in pixels,
/// and optional point, dash and arrow settings.
/// </summary>
public readonly record struct TrackStyle(SKColor Colour, float Width, bool Antialias, double MinPixelStep,
    float PointRadius = 0, SKColor? PointEdge = null, bool Dashed = false, float ArrowSpacing = 0)
{
    // A saturated magenta, for links that could not be made.
    static readonly SKColor Magenta = new(0xDC, 0x1E, 0xC8);

    /// <summary>
    /// A point where two tracks could be linked: white with a dark edge.
    /// </summary>
    public static readonly TrackStyle Junction = new(SKColors.White, 0f, true, 0d, PointRadius: 4.5f,
        PointEdge: new SKColor(0x28, 0x28, 0x28));

    /// <summary>
    /// A point where a link is broken: a hollow magenta ring.
    /// </summary>
    public static readonly TrackStyle BrokenJunction = new(SKColors.Transparent, 0f, true, 0d,
        PointRadius: 4.5f, PointEdge: Magenta);

    /// <summary>
    /// A dashed magenta line: a gap that could not be linked.
    /// </summary>
    public static readonly TrackStyle BrokenLink = new(Magenta, 2f, true, 0d, Dashed: true);

    /// <summary>
    /// A link pending, drawn dark and dashed.
    /// </summary>
    public static readonly TrackStyle Attaching = new(new SKColor(0x28, 0x28, 0x28), 2f, true, 0d, Dashed: true);

    /// <summary>
    /// The ordinary track: 4 pixels wide, on which Selected and Echo are 5 and Greyed matches it.
    /// </summary>
    public static readonly TrackStyle Default = new(new SKColor(0xEB, 0x5A, 0x28), 4f, true, 1d);

    /// <summary>
    /// What a selected track is drawn in: 25% wider than an ordinary one.
    /// </summary>
    public static readonly TrackStyle Selected = new(new SKColor(0x78, 0xBE, 0xFF), 5f, true, 1d);

    /// <summary>
    /// Light grey, 125% of Default's width.
    /// </summary>
    public static readonly TrackStyle Echo = new(new SKColor(0xB0, 0xB0, 0xB0), 5f, true, 1d);

    /// <summary>
    /// A track dimmed: grey, semi-transparent. Same width as Default.
    /// </summary>
    public static readonly TrackStyle Greyed = new(new SKColor(0x96, 0x96, 0x96, 120), Default.Width, true, 1d);

    /// <summary>
    /// A green dot where a track begins.
    /// </summary>
    public static readonly TrackStyle Start = new(new SKColor(0x3C, 0xAA, 0x50), 0f, true, 0d, PointRadius: 6f);

    /// <summary>
    /// A red dot where a track ends.
    /// </summary>
    public static readonly TrackStyle Finish = new(new SKColor(0xD2, 0x3C, 0x32), 0f, true, 0d, PointRadius: 6f);

    /// <summary>
    /// The caret marker: a blue point.
    /// </summary>
    public static readonly TrackStyle Caret = new(new SKColor(0x1E, 0x6E, 0xE6), 0f, true, 0d, PointRadius: 8f);

    /// <summary>
    /// While erasing, points are drawn translucent red.
    /// </summary>
    public static readonly TrackStyle Erasing = new(new SKColor(0xDC, 0x28, 0x28, 200), 0f, true, 0d,
        PointRadius: 7f);

    /// <summary>
    /// Being drawn by hand as the pointer moves. Mid blue, mid thickness.
    /// </summary>
    public static readonly TrackStyle Freehand = new(new SKColor(0x1E, 0x6E, 0xE6), 2f, true, 0d);

    /// <summary>
    /// What lies under the pointer: a translucent grey dot.
    /// </summary>
    public static readonly TrackStyle Hover = new(new SKColor(0x80, 0x80, 0x80, 230), 0f, true, 0d,
        PointRadius: 6f);

    /// <summary>
    /// A translucent yellow dot.
    /// </summary>
    public static readonly TrackStyle Stack = new(new SKColor(0xFC, 0xD7, 0x6E, 170), 0f, true, 0d,
        PointRadius: 9f);
}
