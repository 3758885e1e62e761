/*
 * Holds a set of track point indices as sorted, non-overlapping, non-adjacent inclusive runs. Most
 * changes pass through Of(runs), which drops empty runs, sorts and merges, so equality and hashing
 * can compare run lists directly. A default-constructed value has no array and behaves as Empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GpxTool.Core;

/// <summary>
/// Both ends are inclusive; End below Start gives a Count of zero or less, which Of discards.
/// </summary>
public readonly record struct Run(int Start, int End)
{
    public int Count => End - Start + 1;

    public bool Contains(int index) => index >= Start && index <= End;
}

public readonly struct Selection : IEquatable<Selection>
{
    private readonly Run[]? _runs;

    private Selection(Run[]? runs) => _runs = runs;

    public IReadOnlyList<Run> Runs => _runs ?? [];

    /// <summary>
    /// With no runs, Start is 0 and End is -1, so End - Start + 1 is 0.
    /// </summary>
    public int Start => _runs is { Length: > 0 } ? _runs[0].Start : 0;

    public int End => _runs is { Length: > 0 } ? _runs[^1].End : -1;

    public int Count => _runs?.Sum(r => r.Count) ?? 0;

    public bool IsEmpty => Count <= 0;

    public bool IsContiguous => (_runs?.Length ?? 0) <= 1;

    public IEnumerable<int> Indices
    {
        get
        {
            foreach (var run in Runs)
                for (var i = run.Start; i <= run.End; i++)
                    yield return i;
        }
    }

    /// <summary>
    /// Arguments may come in either order; the run is always stored low to high.
    /// </summary>
    public static Selection Between(int a, int b) => new([a <= b ? new Run(a, b) : new Run(b, a)]);

    public static Selection At(int index) => new([new Run(index, index)]);

    public static Selection StackAt(Track track, int index, double radiusMetres = 0)
    {
        if (index < 0 || index >= track.Count)
            return Empty;

        // When no stack contains the index, FirstOrDefault yields Run(0, 0), whose Count of 1
        // falls through to a single-point selection.
        var run = Figures.Stacks(track, radiusMetres).FirstOrDefault(r => r.Start <= index && index <= r.End);
        return run.Count > 1 ? new Selection([run]) : At(index);
    }

    public static readonly Selection Empty = new([]);

    public static Selection Of(Track track) => track.Count is 0 ? Empty : Between(0, track.Count - 1);

    public static Selection Of(IEnumerable<Run> runs)
    {
        var ordered = runs.Where(r => r.Count > 0).OrderBy(r => r.Start).ToList();
        if (ordered.Count is 0)
            return Empty;

        // Runs that overlap or touch are merged: (0,3), (4,6), (9,9) becomes (0,6), (9,9).
        var merged = new List<Run> { ordered[0] };

        foreach (var run in ordered.Skip(1))
        {
            var last = merged[^1];
            if (run.Start <= last.End + 1)
                merged[^1] = new Run(last.Start, Math.Max(last.End, run.End));
            else
                merged.Add(run);
        }

        return new Selection(merged.ToArray());
    }

    /// <summary>
    /// Only the anchor Start is kept and any other runs are dropped; an empty selection anchors at
    /// 0.
    /// </summary>
    public Selection ExtendedTo(int index) => Between(Start, index);

    public Selection Toggled(int index) => Contains(index) ? Without(new Run(index, index)) : With(new Run(index, index));

    public Selection With(Run run) => Of([.. Runs, run]);

    public Selection Without(Run run)
    {
        var kept = new List<Run>();
        foreach (var r in Runs)
        {
            // Runs clear of the removed range stay whole; overlapping runs keep only their parts
            // outside it, so removing (3,4) from (0,9) leaves (0,2), (5,9).
            if (run.End < r.Start || run.Start > r.End)
            {
                kept.Add(r);
                continue;
            }

            if (r.Start < run.Start)
                kept.Add(new Run(r.Start, run.Start - 1));
            if (r.End > run.End)
                kept.Add(new Run(run.End + 1, r.End));
        }

        return Of(kept);
    }

    public Selection ClampedTo(Track track)
    {
        if (track.Count is 0 || IsEmpty)
            return Empty;
        var last = track.Count - 1;
        // Runs lying wholly outside the track are dropped and partly outside ones are clamped to
        // its bounds.
        return Of(Runs.Where(r => r.Start <= last && r.End >= 0).Select(r => new Run(Math.Clamp(r.Start, 0, last), Math.Clamp(r.End, 0, last))));
    }

    public bool Contains(int index) => _runs is not null && _runs.Any(r => r.Contains(index));

    /// <summary>
    /// A null array and an empty array both compare as no runs, so default equals Empty.
    /// </summary>
    public bool Equals(Selection other) => Runs.SequenceEqual(other.Runs);

    public override bool Equals(object? obj) => obj is Selection other && Equals(other);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var r in Runs)
            hash.Add(r);
        return hash.ToHashCode();
    }

    public static bool operator ==(Selection a, Selection b) => a.Equals(b);

    public static bool operator !=(Selection a, Selection b) => !a.Equals(b);

    /// <summary>
    /// Single-point runs print as one number, longer ones as a range, such as "2, 5-9".
    /// </summary>
    public override string ToString() => IsEmpty ? "empty" : string.Join(", ", Runs.Select(r => r.Count is 1 ? $"{r.Start}" : $"{r.Start}-{r.End}"));
}
