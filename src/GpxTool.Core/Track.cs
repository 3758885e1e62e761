using System;
using System.Collections.Generic;
using System.Linq;

namespace GpxTool.Core;

/// <summary>
/// An editable ordered point list. It knows nothing of GPX or disks: reading and writing files
/// is the adapters' concern, so this type can be tested or exercised from a console host as-is.
/// </summary>
public sealed class Track
{
    private readonly List<TrackPoint> _points;

    /// <summary>
    /// Creates a track holding the given points in order - a defensive copy, so the caller's
    /// list cannot be changed behind the track's back, and null a point-less track - under the
    /// given name (null for none).
    /// </summary>
    public Track(string? name = null, IEnumerable<TrackPoint>? points = null)
    {
        Name = name;
        // The list is copied, so later changes to the caller's sequence do not reach the track; a
        // null sequence gives an empty track.
        _points = points is null ? new List<TrackPoint>() : new List<TrackPoint>(points);
    }

    public string? Name { get; set; }

    /// <summary>
    /// The variant this track was taken from, or null when there is none.
    /// </summary>
    public VariantMark? Variant { get; set; }

    /// <summary>
    /// The points in order. Read-only: every change goes through the editing methods, which is
    /// where routed points get demoted.
    /// </summary>
    public IReadOnlyList<TrackPoint> Points => _points;

    /// <summary>
    /// How many points the track holds.
    /// </summary>
    public int Count => _points.Count;

    /// <summary>
    /// The point at <paramref name="index"/>.
    /// </summary>
    public TrackPoint this[int index] => _points[index];

    /// <summary>
    /// Moves a point. The moved point loses its route.
    /// </summary>
    public void Move(int index, double latitude, double longitude)
    {
        // Route is cleared for the moved point only; its neighbours keep theirs.
        _points[index] = _points[index].MovedTo(latitude, longitude);
    }

    /// <summary>
    /// Sets (or clears, with null) a point's elevation. Elevation carries no route, so nothing
    /// is demoted.
    /// </summary>
    public void SetElevation(int index, double? elevation)
    {
        _points[index] = _points[index] with { Elevation = elevation };
    }

    /// <summary>
    /// Sets (or clears, with null) a point's time.
    /// </summary>
    public void SetTime(int index, DateTimeOffset? time)
    {
        _points[index] = _points[index] with { Time = time };
    }

    /// <summary>
    /// Inserts a point at <paramref name="index"/>. The point arrives exactly as given; only the
    /// track's two ends are settled.
    /// </summary>
    public void Insert(int index, TrackPoint point)
    {
        _points.Insert(index, point);
        // Inserting at 0 or at Count makes the new point an end, so it loses its route there; any
        // other index leaves it exactly as given.
        SettleEnds();
    }

    /// <summary>
    /// Removes a selection's points. The points either side of each removed run become
    /// neighbours across a break the track never had, so they lose their route, and so do the
    /// track's ends.
    /// </summary>
    public void Delete(Selection selection)
    {
        var set = selection.ClampedTo(this);
        if (set.IsEmpty) return;

        // Descending, so the indices of the runs still to be removed stay valid.
        for (int r = set.Runs.Count - 1; r >= 0; r--)
        {
            var run = set.Runs[r];
            // Both neighbours are cleared before the run is removed, while their indices still
            // point at them; after RemoveRange the right-hand one would have shifted left.
            Unroute(run.End + 1);
            Unroute(run.Start - 1);
            _points.RemoveRange(run.Start, run.Count);
        }

        // Deleting a run at either end exposes a new first or last point, which the neighbour
        // clearing above cannot reach because its index is out of range.
        SettleEnds();
    }

    /// <summary>
    /// The selected points, copied, or nothing for an empty selection. A selection with gaps
    /// in it has no single run of points to copy - it would join points that are not
    /// neighbours - so that is an error rather than a guess about what was meant.
    /// </summary>
    public TrackPoint[] Copy(Selection selection)
    {
        var set = OneRun(selection, "Copying");
        // GetRange copies the run, so the returned array is not affected by later edits to this
        // track.
        return set.IsEmpty ? Array.Empty<TrackPoint>() : _points.GetRange(set.Start, set.Count).ToArray();
    }

    /// <summary>
    /// Copy and delete as one edit, for cut and paste.
    /// </summary>
    public TrackPoint[] Cut(Selection selection)
    {
        var copied = Copy(selection);
        // Copy runs first so a selection with gaps throws before anything is deleted, leaving the
        // track unchanged.
        Delete(selection);
        return copied;
    }

    /// <summary>
    /// Pastes points in at <paramref name="index"/>. The first and last pasted points lose their
    /// route, as do the track's ends.
    ///
    /// <para>
    /// A completely empty paste - nothing on the clipboard - changes nothing.
    /// </para>
    /// </summary>
    public void Paste(int index, IEnumerable<TrackPoint> points)
    {
        int before = _points.Count;

        // The points are counted after insertion rather than before, so a lazily evaluated
        // sequence is enumerated only once.
        _points.InsertRange(index, points);

        int inserted = _points.Count - before;
        // Nothing was inserted, so index may be Count or any value, and clearing routes there
        // would touch a point the paste never reached.
        if (inserted == 0) return;

        Unroute(index);
        // With one pasted point this is the same index as the line above, which is harmless.
        Unroute(index + inserted - 1);
        SettleEnds();
    }

    /// <summary>
    /// Adds another track's points to the end of this one (or at an index), as pasting does.
    /// </summary>
    public void Append(Track other, int? at = null) => Paste(at ?? _points.Count, other._points);

    /// <summary>
    /// Keeps only the selected points. A point that becomes the track's first or last has its
    /// route cleared; everything in between is untouched. The selection has to be one run:
    /// trimming to points with gaps in them would fuse the points around each gap, which is
    /// delete-many, not a trim. An empty selection - nothing to keep - leaves the track alone
    /// rather than emptying it; deleting everything is what <see cref="Delete"/> is for.
    /// </summary>
    public void Trim(Selection selection)
    {
        var set = OneRun(selection, "Trimming to");
        if (set.IsEmpty) return;

        // The kept points are copied out before Clear, which would otherwise empty the range being
        // kept.
        var kept = _points.GetRange(set.Start, set.Count);

        _points.Clear();
        _points.AddRange(kept);

        SettleEnds();
    }

    /// <summary>
    /// Splits this track in two at a point: this one keeps points [0 .. index], the returned
    /// track takes [index .. Count), so the split point is in both. Its copy in the returned
    /// track loses its source token; the ends of both tracks are settled. Each half keeps this
    /// track's name. Splitting at either end is refused - it would leave an empty track behind.
    /// </summary>
    public Track SplitAt(int index)
    {
        if (index <= 0 || index >= _points.Count - 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(index),
                "A split has to leave points on both sides; splitting at an end would make an empty track.");
        }

        var tail = _points.GetRange(index, _points.Count - index);
        // Only the duplicated split point loses its token; this track keeps the original, so no
        // two points across the halves share one. Example: 5 points split at 2 gives [0,1,2] here
        // and [2,3,4] there.
        tail[0] = tail[0] with { SourceToken = TrackPoint.None };

        // RemoveRange starts after index, so the split point stays as this track's last point.
        _points.RemoveRange(index + 1, _points.Count - index - 1);
        SettleEnds();

        // The constructor copies tail again, which is harmless because tail is not used
        // afterwards.
        var second = new Track(Name, tail);
        second.SettleEnds();

        return second;
    }

    /// <summary>
    /// Glues another track's points onto the end of this one, in order, as pasting does.
    /// </summary>
    public void Join(Track other) => Paste(_points.Count, other._points);

    /// <summary>
    /// Turns the track end-for-start - or, when given, the one selected run on its own. The
    /// reversed run's two ends lose their route.
    /// </summary>
    public void Reverse(Selection? selection = null)
    {
        // With no selection the whole track is one run, so a gap error cannot happen there.
        var set = OneRun(selection ?? Selection.Of(this), "Reversing");
        if (set.IsEmpty) return;

        _points.Reverse(set.Start, set.Count);
        // The run's old ends are now in the middle of the reversal and its new ends are points
        // that were inside it, so both are cleared; on a whole track these are the track's ends.
        Unroute(set.Start);
        Unroute(set.Start + set.Count - 1);
    }

    // The edits that move points between tracks insist on one run: saying which gaps to close
    // up is a decision the caller has to make (Delete does that), and silently picking one
    // would be a different edit from the one asked for.
    private Selection OneRun(Selection selection, string operation)
    {
        var set = selection.ClampedTo(this);

        if (!set.IsContiguous)
        {
            throw new InvalidOperationException(
                $"{operation} a selection with a gap in it ({set}) would join points that are not " +
                "neighbours. Select one run of track, or delete the gaps first.");
        }

        return set;
    }

    /// <summary>
    /// A duplicate of this track sharing nothing with it but the points themselves and its
    /// variant mark, which are immutable.
    /// </summary>
    public Track Clone() => new(Name, _points) { Variant = Variant };

    /// <summary>
    /// Replaces every point in the track with new ones, then settles the track's ends.
    /// </summary>
    public void ReplaceAll(IEnumerable<TrackPoint> points)
    {
        _points.Clear();
        _points.AddRange(points);
        SettleEnds();
    }

    /// <summary>
    /// The index of the nearest point at or before <paramref name="index"/> that is not routed,
    /// or 0 when there is none.
    /// </summary>
    public int PreviousHandle(int index)
    {
        while (index > 0 && _points[index].Routed) index--;
        return index;
    }

    /// <summary>
    /// The index of the nearest point at or after <paramref name="index"/> that is not routed,
    /// or the last index when there is none.
    /// </summary>
    public int NextHandle(int index)
    {
        while (index < _points.Count - 1 && _points[index].Routed) index++;
        return index;
    }

    /// <summary>
    /// Clears the route of both ends. A no-op on an empty track rather than a guard at every
    /// call site.
    /// </summary>
    private void SettleEnds()
    {
        // On a one-point track both calls clear the same point; on an empty one both indices are
        // out of range and nothing happens.
        Unroute(0);
        Unroute(_points.Count - 1);
    }

    /// <summary>
    /// Clears a point's route without touching anything else. Out of range is a no-op, which is
    /// what the edges' neighbours are at either end of a track.
    /// </summary>
    private void Unroute(int index)
    {
        // Points already unrouted are left as they are, so the same record is not rewritten.
        if (index >= 0 && index < _points.Count && _points[index].Routed)
        {
            _points[index] = _points[index] with { Routed = false };
        }
    }
}
