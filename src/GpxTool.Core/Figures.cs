using System;
using System.Collections.Generic;

namespace GpxTool.Core;

/// <summary>
/// The computed figures for a track or a selection of it.
/// </summary>
public readonly record struct TrackFigures(
    int Points,
    double Distance,
    double Ascent,
    double Descent,
    double? MinElevation,
    double? MaxElevation,
    double? AverageSlope,
    double? MaxSlope,
    int PointsWithoutElevation)
{
    /// <summary>
    /// What a track holding no points works out to: nothing anywhere, with nothing to average
    /// - an empty selection, or content that is not a track at all.
    /// </summary>
    public static readonly TrackFigures Empty = new(0, 0, 0, 0, null, null, null, null, 0);

    /// <summary>
    /// Ascent less descent.
    /// </summary>
    public double NetElevation => Ascent - Descent;
}

/// <summary>
/// Computation over an editable <see cref="Track"/> and its points: the figures, and the index
/// work between a running distance and a point, between a coordinate and a point, and the
/// groups of points standing on top of one another.
/// </summary>
public static class Figures
{
    /// <summary>
    /// The climb and descent threshold in metres, so that noise on neighbouring readings is not
    /// counted as climbing or descending.
    /// </summary>
    public const double DefaultClimbThresholdMetres = 10.0;

    /// <summary>
    /// Everything <see cref="Of(Track, Selection, double)"/> counts, over the whole track.
    /// </summary>
    public static TrackFigures Of(Track track, double climbThresholdMetres = DefaultClimbThresholdMetres)
        => Of(track, Selection.Of(track), climbThresholdMetres);

    /// <summary>
    /// Everything the rider looks at about a selection's points - which on a whole track is
    /// the track: how far it is, how much it climbs and descends, the lowest and highest
    /// points, how steep it generally is, and how steep its steepest stretch is. The
    /// distances, ascent, and slopes follow the run boundaries - two points from separate runs
    /// are not neighbours, so nothing is measured between them - while the count, elevations,
    /// and the points-without-elevation count cover everything selected.
    /// </summary>
    public static TrackFigures Of(Track track, Selection selection, double climbThresholdMetres = DefaultClimbThresholdMetres)
    {
        var set = selection.ClampedTo(track);
        if (set.IsEmpty) return TrackFigures.Empty;

        double distance = 0, ascent = 0, descent = 0;
        double? lowest = null, highest = null;
        double? maximumSlope = null;
        int pointsWithoutElevation = 0;

        foreach (var run in set.Runs)
        {
            // One run's turning-point algorithm, started fresh for each run: no leg is measured
            // across the gap between two of them.
            // reference is null only while no elevation has been seen in this run yet; once a
            // first elevation arrives it becomes the turning point to measure from.
            double? reference = null;
            double extreme = 0;

            for (int i = run.Start; i <= run.End; i++)
            {
                var point = track[i];

                if (i > run.Start)
                {
                    // Distance and slope need two points in the same run, so the first point of
                    // each run adds nothing here.
                    distance += Geo.Distance(track[i - 1], point);

                    // Slopes are compared by size, but the signed value is kept, so a steep
                    // descent can be the maximum slope and be reported as negative.
                    if (Geo.Slope(track[i - 1], point) is double s
                        && (maximumSlope is null || Math.Abs(s) > Math.Abs(maximumSlope.Value)))
                    {
                        maximumSlope = s;
                    }
                }

                // A point without elevation still counts towards distance above but is skipped by
                // the climb tracking, which then compares the next elevation with the last one
                // seen.
                if (point.Elevation is not double elevation)
                {
                    pointsWithoutElevation++;
                    continue;
                }

                lowest = lowest is null ? elevation : Math.Min(lowest.Value, elevation);
                highest = highest is null ? elevation : Math.Max(highest.Value, elevation);

                if (reference is null)
                {
                    reference = elevation;
                    continue;
                }

                double delta = elevation - reference.Value;

                // Math.Sign of a zero delta is 0, which never matches a nonzero extreme, so a
                // reading back at the reference turns the direction through the else branch.
                if (Math.Sign(delta) == Math.Sign(extreme) || extreme == 0)
                {
                    // Still going the same way, so the extreme extends when this reading passes it.
                    if (Math.Abs(delta) > Math.Abs(extreme)) extreme = delta;
                }
                else
                {
                    // Direction reversed: the extreme reached is the new turning point, and this
                    // reading is measured from it.
                    reference += extreme;
                    extreme = elevation - reference.Value;
                }

                if (Math.Abs(extreme) >= climbThresholdMetres)
                {
                    // Once past the threshold the whole change from the reference counts, not
                    // just the excess. Example with a 10 m threshold: 100, 104, 111 adds 11 m
                    // of ascent and makes 111 the new reference.
                    if (extreme > 0) ascent += extreme;
                    else descent += -extreme;

                    reference = elevation;
                    extreme = 0;
                }
            }
        }

        // Measured from the first elevation in the selection to the last, over the horizontal
        // distance of every run.
        double? averageSlope = null;
        // lowest having a value means some point in the selection has an elevation, so the first
        // and last elevations found below are both present.
        if (distance > 0.001 && lowest.HasValue)
        {
            var first = FirstElevation(track, set);
            var last = LastElevation(track, set);
            if (first.HasValue && last.HasValue)
            {
                // The slope is a ratio, rise over horizontal metres, not a percentage. Example: a
                // 50 m rise over 1000 m gives 0.05.
                averageSlope = (last.Value - first.Value) / distance;
            }
        }

        return new TrackFigures(
            set.Count,
            distance,
            ascent,
            descent,
            lowest,
            highest,
            averageSlope,
            maximumSlope,
            pointsWithoutElevation);
    }

    /// <summary>
    /// The first elevation in file order within the selection, across runs, or null if none of
    /// its points carries one.
    /// </summary>
    private static double? FirstElevation(Track track, Selection selection)
    {
        foreach (int i in selection.Indices)
        {
            if (track[i].Elevation is double e) return e;
        }
        return null;
    }

    /// <summary>
    /// The last elevation in file order within the selection, across runs, or null if none of
    /// its points carries one.
    /// </summary>
    private static double? LastElevation(Track track, Selection selection)
    {
        for (int r = selection.Runs.Count - 1; r >= 0; r--)
        {
            var run = selection.Runs[r];
            for (int i = run.End; i >= run.Start; i--)
            {
                if (track[i].Elevation is double e) return e;
            }
        }
        return null;
    }

    /// <summary>
    /// Running distance from the start of the track at every point. Index 0 is 0; the rest
    /// never decrease.
    /// </summary>
    public static double[] Distances(Track track)
    {
        var distances = new double[track.Count];
        for (int i = 1; i < track.Count; i++)
        {
            distances[i] = distances[i - 1] + Geo.Distance(track[i - 1], track[i]);
        }
        return distances;
    }

    /// <summary>
    /// The index of the point nearest to where the track has run <paramref name="metres"/> -
    /// the inverse of what <see cref="Distances"/> returns - or whichever end is closer if that
    /// is outside the track's range; -1 when there are no points.
    /// </summary>
    public static int NearestByDistance(double[] distances, double metres)
    {
        if (distances.Length == 0) return -1;

        // BinarySearch needs the array sorted ascending, which running distances from Distances
        // are.
        int exact = Array.BinarySearch(distances, metres);
        if (exact >= 0)
        {
            // There may be several points at the same distance; BinarySearch only promises
            // one of them. The first one on the track is the one returned.
            while (exact > 0 && distances[exact - 1] == distances[exact]) exact--;
            return exact;
        }

        // The complement of a miss is the index of the first larger element.
        int next = ~exact;
        if (next == 0) return 0;
        if (next >= distances.Length) return distances.Length - 1;

        // A tie between two neighbours goes to the earlier point.
        return metres - distances[next - 1] <= distances[next] - metres ? next - 1 : next;
    }

    /// <summary>
    /// The index of the point on the track closest to the given coordinate, and how far it is.
    /// Returns (-1, NaN) if the track is empty.
    /// </summary>
    public static (int index, double metres) Nearest(Track track, double latitude, double longitude)
    {
        if (track.Count == 0) return (-1, double.NaN);

        var probe = new TrackPoint(latitude, longitude, null, null);

        int bestIndex = 0;
        double bestDistance = double.MaxValue;

        for (int i = 0; i < track.Count; i++)
        {
            double d = Geo.Distance(probe, track[i]);
            // A later point at exactly the same distance does not replace the best, so the first
            // nearest point on the track wins.
            if (d >= bestDistance) continue;
            bestDistance = d;
            bestIndex = i;
        }

        return (bestIndex, bestDistance);
    }

    /// <summary>
    /// Runs of consecutive points occupying the same position - used to draw an offset halo
    /// without stacking identical markers into one undifferentiatable blob. Only groups of two
    /// or more are reported, in track order. With no radius, "same position" is exact - same
    /// coordinates; with one, it is every following point within the radius of the group's
    /// first point.
    /// </summary>
    public static IReadOnlyList<Run> Stacks(Track track, double radiusMetres = 0.0)
    {
        bool Together(int anchor, int index)
        {
            // With a radius, each point is measured against the group's first point, not against
            // the previous one, so a slow drift cannot chain a long line into one group.
            if (radiusMetres > 0) return Geo.Distance(track[anchor], track[index]) <= radiusMetres;

            return track[anchor].Latitude.Equals(track[index].Latitude)
                && track[anchor].Longitude.Equals(track[index].Longitude);
        }

        List<Run>? runs = null;
        for (int i = 1; i < track.Count; i++)
        {
            // A group starts at the point before the first one that is together with it, and
            // takes every following point that is together with that anchor.
            int anchor = i - 1;
            if (!Together(anchor, i)) continue;

            while (i < track.Count && Together(anchor, i)) i++;
            (runs ??= new List<Run>()).Add(new Run(anchor, i - 1));
        }

        // An empty shared array is returned when there are no groups, so nothing is allocated for
        // the common case.
        return runs ?? (IReadOnlyList<Run>)Array.Empty<Run>();
    }
}
