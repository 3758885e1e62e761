using SkiaSharp;

namespace GpxTool.Providers.Map;

public sealed partial class SkiaTrackRenderer
{
    /// <summary>
    /// The colour moved towards <see cref="FadeGrey" /> by the fade factor, clamped to 0..1: 0 gives
    /// the colour itself, 1 gives the grey. The colour's own alpha is kept.
    /// </summary>
    public static SKColor Faded(SKColor colour, float fade)
    {
        var t = Math.Clamp(fade, 0f, 1f);
        byte Towards(byte from, byte to) => (byte)Math.Round(from + ((to - from) * t));
        return new SKColor(Towards(colour.Red, FadeGrey.Red), Towards(colour.Green, FadeGrey.Green),
            Towards(colour.Blue, FadeGrey.Blue), colour.Alpha);
    }
}
