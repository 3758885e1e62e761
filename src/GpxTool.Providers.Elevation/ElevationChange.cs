using GpxTool.Core;

namespace GpxTool.Providers.Elevation;

/// <summary>
/// What asking the elevation sources changed about a selection — read first, applied only when
/// asked, so nothing is written before the change is looked at.
/// </summary>
public sealed record ElevationChange(int Resolved,
                                     int Unresolved,
                                     IReadOnlyDictionary<string, int> Sources,
                                     TrackFigures Before,
                                     TrackFigures After,
                                     IReadOnlyList<TrackPoint> Points)
{
   /// <summary>
   /// Positive when the new heights add climb; both figures cover the whole track, not just the
   /// selection.
   /// </summary>
   public double AscentDelta => After.Ascent - Before.Ascent;
}
