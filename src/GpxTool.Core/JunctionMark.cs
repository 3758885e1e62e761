namespace GpxTool.Core;

/// <summary>
/// One of the points pinning a junction on the map.
/// </summary>
/// <param name="End">Which end of the track this point is on.</param>
/// <param name="Latitude">Decimal degrees, where the marked point is.</param>
/// <param name="Longitude">Decimal degrees, where the marked point is.</param>
/// <param name="Pass">Which of the marked points this is.</param>
public readonly record struct JunctionMark(JunctionEnd End, double Latitude, double Longitude, int Pass = 1);
