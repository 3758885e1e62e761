namespace GpxTool.Providers.Elevation;

/// <summary>
/// A slope from a DEM: the gradient in metres per metre times a hundred — zero for flat ground,
/// steeper as it rises, whatever way it faces.
/// </summary>
public static class Slope
{
   /// <summary>
   /// Per-cell slopes from a grid of heights, one per height; where a neighbouring height is void
   /// or off the edge, <see cref="float.NaN"/>.
   /// </summary>
   public static float[] Percent(float[] heights, int width, int height, double metresX, double metresY)
   {
      var slopes = new float[width * height];

      // Border cells keep NaN, as a 3×3 window never fits around them.
      Array.Fill(slopes, float.NaN);

      for (var y = 1; y < height - 1; y++)
      for (var x = 1; x < width - 1; x++)
      {
         // Row-major grid, row y from the north edge, so dy = 1 is one row south.
         double H(int dx, int dy) => heights[(y + dy) * width + x + dx];

         var a = H(-1, -1);
         var b = H(0, -1);
         var c = H(1, -1);
         var d = H(-1, 0);
         var f = H(1, 0);
         var g = H(-1, 1);
         var hh = H(0, 1);
         var i = H(1, 1);

         // Any NaN neighbour makes the sum NaN, so one test skips cells next to voids.
         if (double.IsNaN(a + b + c + d + f + g + hh + i))
            continue;

         // A Sobel-style gradient: the weights sum to 8 on each side, hence the divisor 8 times
         // the cell size in metres.
         var dzdx = (c + 2 * f + i - (a + 2 * d + g)) / (8 * metresX);
         var dzdy = (g + 2 * hh + i - (a + 2 * b + c)) / (8 * metresY);

         // A 45° slope, rise equal to run, gives 100.
         slopes[y * width + x] = (float)(Math.Sqrt(dzdx * dzdx + dzdy * dzdy) * 100);
      }

      return slopes;
   }

   /// <summary>
   /// A grid of slopes at its native spacing, put down on a picture of the given bounds and size —
   /// where a point outside the grid is <see cref="float.NaN"/>.
   /// </summary>
   public static float[] Resample(float[] slopes,
                                  HeightWindow window,
                                  double west, double south, double east, double north,
                                  int width, int height)
   {
      var resampled = new float[width * height];

      for (var row = 0; row < height; row++)
      {
         // Sample at pixel centres; row index counts south from the window's north edge.
         var latitude = north - (row + 0.5) / height * (north - south);
         var y = (int)Math.Floor((window.North - latitude) / window.CellLatitude);

         for (var column = 0; column < width; column++)
         {
            var longitude = west + (column + 0.5) / width * (east - west);
            var x = (int)Math.Floor((longitude - window.West) / window.CellLongitude);

            // Nearest cell, no blending; outside the window it stays NaN.
            resampled[row * width + column] =
               y >= 0 && y < window.Rows && x >= 0 && x < window.Columns
                  ? slopes[y * window.Columns + x]
                  : float.NaN;
         }
      }

      return resampled;
   }

   /// <summary>
   /// Metres on the ground per degree of longitude and latitude at a latitude.
   /// </summary>
   public static (double X, double Y) MetresPerDegree(double latitude)
   {
      // Longitude spacing shrinks with cos(latitude): about 55,660 m at 60°, while latitude stays
      // fixed.
      return (111_320 * Math.Cos(latitude * double.Pi / 180), 110_574);
   }
}
