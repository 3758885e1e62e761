/*
 * Opens a DEM through TerrainNet's ElevationModel, picking the reader from the path's extension
 * (.vrt or .hgt, in any letter case) and rejecting any other with NotSupportedException. The
 * model's bounds become Coverage, point queries go straight to the model, and Native turns an area
 * the model reads into a HeightWindow.
 */
using TerrainNet;

namespace GpxTool.Providers.Elevation;

/// <summary>
/// A downloaded DEM, read from a .vrt or a .hgt for its elevations only.
/// </summary>
public sealed class DemSource : IElevationSource
{
   private readonly ElevationModel _model;

   public DemSource(string path)
   {
      Name = Path.GetFileNameWithoutExtension(path);

      if (path.EndsWith(".vrt", StringComparison.OrdinalIgnoreCase))
      {
         _model = ElevationModel.OpenVrt(path);
      }
      else if (path.EndsWith(".hgt", StringComparison.OrdinalIgnoreCase))
      {
         _model = ElevationModel.OpenHgt(path);
      }
      else
      {
         // Name is set before this throw so the message can carry it; "dem.tif" fails naming "dem"
         // and ".tif".
         throw new NotSupportedException($"{Name}: a DEM is read from a .vrt or a .hgt, not {Path.GetExtension(path)}.");
      }

      Coverage = _model.Bounds;
   }

   public string Name { get; }
   public (double West, double South, double East, double North) Coverage { get; }

   public bool Covers(double latitude, double longitude)
   {
      return _model.Covers(latitude, longitude);
   }

   public double? At(double latitude, double longitude)
   {
      return _model.HeightAt(latitude, longitude);
   }

   public HeightWindow? Native(double west, double south, double east, double north, int border = 1)
   {
      var window = _model.ReadArea(west, south, east, north, border);

      // When ReadArea finds nothing, Native returns null rather than an empty window.
      return window is null
         ? null
         : new(window.Heights,
               window.Columns,
               window.Rows,
               window.West,
               window.North,
               window.CellLongitude,
               window.CellLatitude);
   }

   public void Dispose()
   {
      _model.Dispose();
   }
}
