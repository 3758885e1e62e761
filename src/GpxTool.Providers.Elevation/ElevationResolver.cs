using GpxTool.Core;

namespace GpxTool.Providers.Elevation;

/// <summary>
/// Moves the selected points' heights to what the elevation sources give, and lets the figures
/// show what that did before it is applied.
/// </summary>
public sealed class ElevationResolver
{
   public ElevationChange Preview(Track track, Selection? selection = null, double climbThreshold = Figures.DefaultClimbThresholdMetres)
   {
      var chosen  = (selection ?? Selection.Of(track)).ClampedTo(track);
      // Figures are taken over the whole track even when only part is chosen, so before and after
      // compare like with like.
      var before  = GpxTool.Core.Figures.Of(track, Selection.Of(track), climbThreshold);
      // Heights go into a copy; the track itself is untouched until Apply.
      var points  = track.Points.ToArray();

      var resolved = 0;
      var unresolved = 0;
      var sources = new Dictionary<string, int>(StringComparer.Ordinal);

      foreach (var index in chosen.Indices)
      {
         var point = points[index];
         var (height, source) = Ask(point.Latitude, point.Longitude);

         if (height is null)
         {
            unresolved++;
            continue;
         }

         // A point with no height keeps its old elevation rather than losing it.
         points[index]   = point with { Elevation = height };
         resolved++;
         // Counts how many points each source answered, keyed by source name.
         sources[source] = sources.GetValueOrDefault(source) + 1;
      }

      // The copy carries the track's name so the figures read it as the same track.
      var after = GpxTool.Core.Figures.Of(new(track.Name, points), Selection.Of(track), climbThreshold);

      return new ElevationChange(resolved, unresolved, sources, before, after, points);
   }

   /// <summary>
   /// Apply the measurements in one batch, as one edit.
   /// </summary>
   public static void Apply(Track track, ElevationChange change)
   {
      // All points are swapped at once, the unchosen ones unchanged.
      track.ReplaceAll(change.Points);
   }

   /// <summary>
   /// The height the first source that knows one gives here.
   /// </summary>
   public double? At(double latitude, double longitude)
   {
      return Ask(latitude, longitude).Height;
   }

   /// <summary>
   /// The first source in the order given that covers the point and knows a height there. An empty source, or a point
   /// outside every data, is not an error — the next is asked; with none left the point is left alone.
   /// </summary>
   private (double? Height, string Source) Ask(double latitude, double longitude)
   {
      // Order matters: earlier sources win where coverage overlaps.
      foreach (var source in _sources.Where(source => source.Covers(latitude, longitude)))
      {
         if (source.At(latitude, longitude) is { } height)
            return (height, source.Name);
      }

      // The empty name pairs only with a null height and is never counted.
      return (null, "");
   }

   private readonly IReadOnlyList<IElevationSource> _sources;

   public ElevationResolver(IReadOnlyList<IElevationSource> sources)
   {
      _sources = sources;
   }
}
