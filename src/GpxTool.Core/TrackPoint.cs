using System;

namespace GpxTool.Core;

/// <summary>
/// A single point in a track: a coordinate, an optional elevation, an optional time, and the
/// bookkeeping that lets changes to the track be saved. This is the editor's own model, free
/// of GPX specifics, so it can be tested or used from a console host.
/// </summary>
/// <param name="Latitude">Decimal degrees, WGS84.</param>
/// <param name="Longitude">Decimal degrees, WGS84.</param>
/// <param name="Elevation">Metres above sea level, or null where the recording has none at this point.</param>
/// <param name="Time">When the recording says this point was taken, or null where it says nothing.</param>
/// <param name="SourceToken">Identifies which of the points saved with this track this one came from; <see cref="None"/> for a point the editor added. The editor holds these tokens opaquely and only compares them.</param>
/// <param name="Routed">True where the point's recorded distance is measured along its own route rather than from its coordinates.</param>
public readonly record struct TrackPoint(
    double Latitude,
    double Longitude,
    double? Elevation,
    DateTimeOffset? Time,
    long SourceToken = TrackPoint.None,
    bool Routed = false)
{
    /// <summary>
    /// The sentinel for a point the editor added, rather than one loaded from a file.
    /// </summary>
    public const long None = 0;

    /// <summary>
    /// True if this point came from a saved file (as opposed to one the editor added, for
    /// example by splitting a track).
    /// </summary>
    public bool HasSource => SourceToken != None;

    /// <summary>
    /// This point at a new position, no longer routed.
    /// </summary>
    public TrackPoint MovedTo(double latitude, double longitude)
        => this with { Latitude = latitude, Longitude = longitude, Routed = false };
}
