/*
 * Links side-route tracks to a main spine track by exact coordinate matches and splices them into
 * it. Outing.Of resolves each variant's start and finish marks against the spine through Resolve,
 * giving Junctions whose state records whether the spine has the marked point and whether the
 * variant's own end still sits on it. Compose replaces non-overlapping spine stretches with
 * variant interiors, and Table reports figures for the spine and for each variant.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GpxTool.Core;

public readonly record struct Junction(JunctionMark Mark, JunctionState State, int? SpineIndex)
{
    public bool IsAttached => State == JunctionState.Attached;
}

public sealed record Variant(Track Track, Junction? Start, Junction? End)
{
    public bool IsNotYetAttached => Start is null && End is null;

    /// <summary>
    /// A missing end does not count as broken; only an end whose mark resolved to a state other
    /// than Attached does.
    /// </summary>
    public bool IsBroken => Start is { IsAttached: false } || End is { IsAttached: false };

    public bool IsThrough => Start is { IsAttached: true } && End is { IsAttached: true };

    /// <summary>
    /// Low and High come from the two spine indices whatever the variant's direction, and exist
    /// only when both ends are attached, the case where Resolve has set SpineIndex.
    /// </summary>
    public (int Low, int High)? SpineRange =>
        IsThrough ? (Math.Min(Start!.Value.SpineIndex!.Value, End!.Value.SpineIndex!.Value), Math.Max(Start.Value.SpineIndex!.Value, End.Value.SpineIndex!.Value))
                  : null;
}

public sealed class Outing
{
    private Outing(Track spine, IReadOnlyList<Variant> variants)
    {
        Spine = spine;
        Variants = variants;
    }

    public Track Spine { get; }

    public IReadOnlyList<Variant> Variants { get; }

    /// <summary>
    /// The spine itself is skipped by reference, as is any track without a Variant descriptor.
    /// </summary>
    public static Outing Of(Track spine, IEnumerable<Track> tracks) =>
        new(spine, [.. tracks.Where(t => !ReferenceEquals(t, spine) && t.Variant is not null).Select(t => Attach(spine, t))]);

    private static Variant Attach(Track spine, Track track)
    {
        var marks = track.Variant!.Junctions;
        // Only the first mark for each end is used; further marks for the same end are ignored.
        JunctionMark? For(JunctionEnd end) => marks.Where(m => m.End == end).Select(m => m as JunctionMark?).FirstOrDefault();
        return new Variant(track, Resolve(spine, track, For(JunctionEnd.Start)), Resolve(spine, track, For(JunctionEnd.Finish)));
    }

    private static Junction? Resolve(Track spine, Track variant, JunctionMark? found)
    {
        if (found is not { } mark)
            return null;

        int? index = null;
        var hits = 0;
        // Pass picks which visit to a repeated spine point is meant: matching points are counted
        // and the scan stops at the Pass-th, so a Pass of 1 or less takes the first.
        for (var i = 0; i < spine.Count; i++)
            if (On(spine[i], mark) && ++hits >= mark.Pass)
            {
                index = i;
                break;
            }

        if (index is not { } spot)
            return new Junction(mark, JunctionState.SpineLacksPoint, null);

        // A Start mark is checked against the variant's first point, a Finish mark against its
        // last; an empty variant ends up as VariantEndMoved.
        var end = mark.End == JunctionEnd.Start ? 0 : variant.Count - 1;
        return new Junction(mark, variant.Count > 0 && On(variant[end], mark) ? JunctionState.Attached : JunctionState.VariantEndMoved, spot);
    }

    /// <summary>
    /// Coordinates must match exactly, with no distance tolerance.
    /// </summary>
    private static bool On(TrackPoint point, JunctionMark mark) =>
        point.Latitude.Equals(mark.Latitude) && point.Longitude.Equals(mark.Longitude);

    public static JunctionMark MarkAt(Track spine, int index, JunctionEnd end)
    {
        var point = spine[index];
        // Pass counts visits up to and including index, so Resolve finds this same index again: if
        // the spine passes one spot at indices 2 and 7, MarkAt(7) gives Pass 2.
        var pass = spine.Points.Take(index + 1).Count(p => p.Latitude.Equals(point.Latitude) && p.Longitude.Equals(point.Longitude));
        return new JunctionMark(end, point.Latitude, point.Longitude, pass);
    }

    public Track? Compose(params Variant[] active)
    {
        if (active.Length is 0)
            return Spine.Clone();
        if (active.Any(v => !v.IsThrough))
            return null;

        // Ranges are sorted by their low end and rejected if they overlap or share an endpoint
        // with the previous one.
        var swaps = active.OrderBy(v => v.SpineRange!.Value.Low).ToList();
        for (var i = 1; i < swaps.Count; i++)
            if (swaps[i].SpineRange!.Value.Low <= swaps[i - 1].SpineRange!.Value.High)
                return null;

        var points = new List<TrackPoint>();
        var cursor = 0;

        foreach (var swap in swaps)
        {
            var (low, high) = swap.SpineRange!.Value;
            // Copies the spine up to and including the low junction point.
            for (var i = cursor; i <= low; i++)
                points.Add(Spine[i]);

            var forward = swap.Start!.Value.SpineIndex <= swap.End!.Value.SpineIndex;
            // Only the variant's interior is taken, since its end points equal junction points
            // already supplied by the spine; it is reversed when the variant runs from the higher
            // spine index to the lower.
            var stretch = swap.Track.Points.Skip(1).Take(swap.Track.Count - 2);
            points.AddRange(forward ? stretch : stretch.Reverse());

            // The next copy starts at high, so that junction point is written once: spine 0..9
            // with range 2..5 and a 4-point variant gives spine 0-2, variant 1-2, spine 5-9.
            cursor = high;
        }

        for (var i = cursor; i < Spine.Count; i++)
            points.Add(Spine[i]);

        return new Track(Spine.Name, points);
    }

    public IEnumerable<Row> Table(double climbThreshold = Figures.DefaultClimbThresholdMetres)
    {
        // The first row is always the spine alone.
        yield return new Row("spine alone", Figures.Of(Spine, Selection.Of(Spine), climbThreshold), true);

        foreach (var v in Variants)
        {
            var name = v.Track.Name ?? "variant";
            // Through variants are measured as the whole composed route; others are measured on
            // their own track and flagged as not a whole route.
            var whole = v.IsThrough ? Compose(v) : null;
            yield return whole is not null
                ? new Row(name, Figures.Of(whole, Selection.Of(whole), climbThreshold), true)
                : new Row(name, Figures.Of(v.Track, Selection.Of(v.Track), climbThreshold), false);
        }
    }

    public sealed record Row(string Label, TrackFigures Figures, bool IsWholeRoute);
}
