namespace GpxTool.Providers.Elevation;

/// <summary>
/// A source of heights, with the area it covers.
/// </summary>
public interface IElevationSource : IDisposable
{
   string Name { get; }
   (double West, double South, double East, double North) Coverage { get; }

   /// <summary>
   /// Covers should be cheap; the resolver filters by it before calling At.
   /// </summary>
   bool Covers(double latitude, double longitude);
   /// <summary>
   /// Null means no height here, a void or no data, and the next source gets asked.
   /// </summary>
   double? At(double latitude, double longitude);
}
