namespace GpxTool.Providers.Elevation;

/// <summary>A region of a DEM at its own grid and its own spacing; see <see cref="DemSource.Native"/>.</summary>
public sealed record HeightWindow(float[] Heights,
                                  int    Columns,
                                  int    Rows,
                                  double West,
                                  double North,
                                  double CellLongitude,
                                  double CellLatitude);
