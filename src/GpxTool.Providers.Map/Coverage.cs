namespace GpxTool.Providers.Map;

/// <summary>
/// A box of WGS84 longitude and latitude.
/// </summary>
public readonly record struct Coverage(double West, double South, double East, double North);
