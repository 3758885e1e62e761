/*
 * xUnit tests of the core model: Track edits and which points each edit leaves unrouted,
 * Selection's run arithmetic, the measurements Figures gives, EditHistory's undo and redo,
 * Outing's composition of variants into a spine, and WaypointCollection editing. Many tests start
 * from TrackTests.Routed, whose points carry source tokens 1 to count and all start routed. That
 * is why the expected flag arrays and token lists show exactly which points an operation demoted
 * or reordered.
 */
using GpxTool.Core;
using Xunit;

namespace GpxTool.Tests;

public class TrackTests
{
    /// <summary>Points a hundredth of a degree apart northwards, each from a file and routed.</summary>
    internal static Track Routed(int count) =>
        new("t", Enumerable.Range(0, count).Select(i => new TrackPoint(47 + i * 0.01, 10, 100 + i, null, i + 1, true)));

    /// <summary>
    /// The Routed flag of each point in order, for comparing with an expected array.
    /// </summary>
    private static bool[] Routes(Track track) => track.Points.Select(p => p.Routed).ToArray();

    [Fact]
    public void Editing_a_track_demotes_only_the_points_its_rules_name()
    {
        var track = Routed(6);
        // Moving point 2 demotes only that point.
        track.Move(2, 47.5, 10.5);
        Assert.Equal([true, true, false, true, true, true], Routes(track));
        Assert.Equal((47.5, 10.5), (track[2].Latitude, track[2].Longitude));

        // Setting elevation and time leaves point 3 routed, as the next assert checks.
        track.SetElevation(3, 555);
        track.SetTime(3, DateTimeOffset.UnixEpoch);
        Assert.True(track[3].Routed);
        Assert.Equal(555, track[3].Elevation);

        // Deleting point 4 clears its neighbours 3 and 5; 5 is the last point too.
        track.Delete(Selection.At(4));
        // Index 0 is expected unrouted too, so after this delete both ends of the track are
        // unrouted.
        Assert.Equal([false, true, false, false, false], Routes(track));
        Assert.Equal(5, track.Count);
    }

    [Fact]
    public void Insert_and_paste_settle_the_ends_and_the_pasted_run()
    {
        var track = Routed(4);
        // The inserted point keeps the Routed it was built with and its neighbours keep theirs;
        // only the two ends come out unrouted.
        track.Insert(2, new TrackPoint(1, 1, null, null, 0, true));
        Assert.Equal([false, true, true, true, false], Routes(track));

        var pasted = Routed(3).Points;
        // Pasting three points at 1 into five gives eight; the points after the run keep their
        // flags, except the last point of the track.
        track.Paste(1, pasted);
        // The pasted run's first and last points lose their route; its middle keeps it.
        Assert.Equal([false, false, true, false, true, true, true, false], Routes(track));

        var before = track.Points.ToArray();
        // Pasting nothing, even at the end, leaves the points equal to the saved ones.
        track.Paste(track.Count, []);
        Assert.Equal(before, track.Points);
    }

    [Fact]
    public void Copy_cut_trim_and_reverse_refuse_a_selection_with_a_gap()
    {
        var track = Routed(6);
        var gapped = Selection.Of([new Run(0, 1), new Run(3, 4)]);
        // Runs 0-1 and 3-4 leave index 2 out, so each of these four calls throws and the track
        // keeps its six points.
        Assert.Throws<InvalidOperationException>(() => track.Copy(gapped));
        Assert.Throws<InvalidOperationException>(() => track.Cut(gapped));
        Assert.Throws<InvalidOperationException>(() => track.Trim(gapped));
        Assert.Throws<InvalidOperationException>(() => track.Reverse(gapped));
        Assert.Equal(6, track.Count);

        // Between takes both ends inclusive: cutting 1..2 returns tokens 2 and 3.
        var cut = track.Cut(Selection.Between(1, 2));
        Assert.Equal([2L, 3L], cut.Select(p => p.SourceToken));
        Assert.Equal([1L, 4L, 5L, 6L], track.Points.Select(p => p.SourceToken));
    }

    [Fact]
    public void Trim_keeps_one_run_and_an_empty_selection_keeps_everything()
    {
        var track = Routed(6);
        track.Trim(Selection.Empty);
        Assert.Equal(6, track.Count);

        // Trimming to 1..4 keeps tokens 2 to 5 and demotes the new ends.
        track.Trim(Selection.Between(1, 4));
        Assert.Equal([2L, 3L, 4L, 5L], track.Points.Select(p => p.SourceToken));
        Assert.Equal([false, true, true, false], Routes(track));
    }

    [Fact]
    public void SplitAt_shares_the_split_point_and_refuses_either_end()
    {
        var track = Routed(5);
        // In a five-point track, index 4 is the last point, so it is refused like index 0.
        Assert.Throws<ArgumentOutOfRangeException>(() => track.SplitAt(0));
        Assert.Throws<ArgumentOutOfRangeException>(() => track.SplitAt(4));

        // The track keeps indices 0..2, and the tail starts with a copy of point 2 without a
        // source token, followed by tokens 4 and 5.
        var tail = track.SplitAt(2);
        Assert.Equal([1L, 2L, 3L], track.Points.Select(p => p.SourceToken));
        Assert.Equal([TrackPoint.None, 4L, 5L], tail.Points.Select(p => p.SourceToken));
        Assert.Equal(track[2].Latitude, tail[0].Latitude);
        Assert.Equal("t", tail.Name);
        Assert.False(track[2].Routed);
        Assert.False(tail[0].Routed || tail[2].Routed);
        Assert.True(tail[1].Routed);

        // The shared point is counted in both halves, so joining 3 and 3 points gives 6.
        track.Join(tail);
        Assert.Equal(6, track.Count);
    }

    [Fact]
    public void Reverse_turns_a_run_and_demotes_its_new_ends()
    {
        var track = Routed(6);
        // Tokens 2 to 5 are turned to 5, 4, 3, 2; only the run's new ends, indices 1 and 4, are
        // demoted.
        track.Reverse(Selection.Between(1, 4));
        Assert.Equal([1L, 5L, 4L, 3L, 2L, 6L], track.Points.Select(p => p.SourceToken));
        Assert.Equal([true, false, true, true, false, true], Routes(track));

        // With no selection the whole track is reversed and its two ends are demoted.
        track.Reverse();
        Assert.Equal([6L, 2L, 3L, 4L, 5L, 1L], track.Points.Select(p => p.SourceToken));
        Assert.False(track[0].Routed || track[5].Routed);
    }

    [Fact]
    public void Handles_skip_routed_points_and_stop_at_the_ends()
    {
        var track = Routed(6);
        // Moving point 2 makes it the only unrouted inner point, so the handles found from either
        // side stop there or at the first and last indices.
        track.Move(2, 1, 1);
        Assert.Equal(2, track.PreviousHandle(4));
        Assert.Equal(2, track.NextHandle(0));
        Assert.Equal(0, track.PreviousHandle(1));
        Assert.Equal(5, track.NextHandle(3));
    }

    [Fact]
    public void Clone_append_and_replace_all_leave_the_other_track_alone()
    {
        var track = Routed(3);
        // The clone holds its own points: moving the copy's first point leaves the original at
        // latitude 47.
        var copy = track.Clone();
        copy.Move(0, 1, 1);
        Assert.Equal(47, track[0].Latitude);

        // Append adds the copy's three points and leaves the copy's count at 3.
        track.Append(copy, at: 0);
        Assert.Equal(6, track.Count);
        Assert.Equal(3, copy.Count);

        // Three routed points put in by ReplaceAll come out with both ends demoted.
        track.ReplaceAll(Routed(3).Points);
        Assert.Equal([false, true, false], Routes(track));
    }
}

public class SelectionTests
{
    [Fact]
    public void Selections_merge_split_and_compare_by_their_runs()
    {
        // Between orders its arguments, so 7..2 equals 2..7.
        Assert.Equal(Selection.Between(2, 7), Selection.Between(7, 2));
        // Runs are sorted and merged where they touch: 2-4 and 5-7 become 2-7. The single index 10
        // prints as "10", and Count is 6 + 1 = 7.
        var merged = Selection.Of([new Run(5, 7), new Run(2, 4), new Run(10, 10)]);
        Assert.Equal("2-7, 10", merged.ToString());
        Assert.Equal(7, merged.Count);
        Assert.False(merged.IsContiguous);
        Assert.True(merged.Contains(10) && !merged.Contains(8));

        // Removing 4-5 from 2-8 leaves two runs; adding it back gives one run equal to 2-8.
        var cut = Selection.Between(2, 8).Without(new Run(4, 5));
        Assert.Equal("2-3, 6-8", cut.ToString());
        Assert.Equal(Selection.Between(2, 8), cut.With(new Run(4, 5)));
        // Toggling 5 adds it and joins 6-8; toggling 6 removes it, leaving 7-8.
        Assert.Equal("2-3, 5-8", cut.Toggled(5).ToString());
        Assert.Equal("2-3, 7-8", cut.Toggled(6).ToString());
        // Extending to 12 spans from the first index, 2, and fills the gap between the runs.
        Assert.Equal(Selection.Between(2, 12), cut.ExtendedTo(12));
        Assert.True(cut != Selection.Between(2, 8));
        // Equality and hash code depend on the runs, not on the order they were given in.
        Assert.Equal(cut.GetHashCode(), Selection.Of([new Run(6, 8), new Run(2, 3)]).GetHashCode());

        // A default Selection equals Empty and prints as "empty".
        Assert.Equal("empty", default(Selection).ToString());
        Assert.Equal(Selection.Empty, default);
    }

    [Fact]
    public void Clamping_and_stacks_keep_to_the_track()
    {
        var track = TrackTests.Routed(4);
        // Clamping cuts runs to 0..Count-1, here 0..3; run 3-7 becomes 3 and run 20-30 is dropped.
        Assert.Equal(Selection.Between(0, 3), Selection.Between(-5, 9).ClampedTo(track));
        Assert.Equal(Selection.At(3), Selection.Of([new Run(3, 7), new Run(20, 30)]).ClampedTo(track));
        Assert.Equal(Selection.Between(0, 3), Selection.Of(track));
        Assert.Equal(Selection.Empty, Selection.Of(new Track()));

        // Points 0 to 2 share one position and point 3 stands alone; index 4 is past the end and
        // gives an empty selection.
        var stacked = new Track(null, [new(1, 1, null, null), new(1, 1, null, null), new(1, 1, null, null), new(2, 2, null, null)]);
        Assert.Equal(Selection.Between(0, 2), Selection.StackAt(stacked, 1));
        Assert.Equal(Selection.At(3), Selection.StackAt(stacked, 3));
        Assert.Equal(Selection.Empty, Selection.StackAt(stacked, 4));
    }
}

public class FiguresTests
{
    /// <summary>
    /// Points 0.001° of latitude apart northward, about 111.2 m each.
    /// </summary>
    private static Track Heights(params double?[] elevations) =>
        new("h", elevations.Select((e, i) => new TrackPoint(47 + i * 0.001, 10, e, null)));

    [Fact]
    public void Figures_count_climbs_past_the_threshold_from_the_turning_point()
    {
        // With a threshold of 10: the rise 100 to 111 counts 11, the fall 111 to 99 counts 12, and
        // the rise 99 to 120 counts 21. Net elevation is last minus first, 120 - 100 = 20.
        var figures = Figures.Of(Heights(100, 104, 111, 105, 99, 120), 10);
        Assert.Equal(6, figures.Points);
        Assert.Equal(11 + 21, figures.Ascent);
        Assert.Equal(12, figures.Descent);
        Assert.Equal(99, figures.MinElevation);
        Assert.Equal(120, figures.MaxElevation);
        Assert.Equal(20.0, figures.NetElevation);
        Assert.Equal(5 * 111.2, figures.Distance, 0);
        // A rise short of the threshold, then a fall past it, is measured from the peak.
        var turned = Figures.Of(Heights(100, 105, 103, 80), 10);
        // The rise of 5 is under the threshold, so ascent is 0 and descent runs from 105 down to
        // 80, which is 25.
        Assert.Equal((0.0, 25.0), (turned.Ascent, turned.Descent));
        // Average slope is net elevation over distance.
        Assert.Equal(20 / figures.Distance, figures.AverageSlope!.Value, 6);
        Assert.Equal(TrackFigures.Empty, Figures.Of(new Track()));
    }

    [Fact]
    public void Runs_are_measured_apart_and_the_steepest_slope_keeps_its_sign()
    {
        var track = Heights(100, 100, 50, 60, null, 70);
        // One leg in run 0-1 plus two legs in run 3-5 give three legs. In the second run the
        // ascent goes from 60 to 70 past the point without elevation.
        var apart = Figures.Of(track, Selection.Of([new Run(0, 1), new Run(3, 5)]), 5);
        // Nothing is measured across the gap from 1 to 3.
        Assert.Equal(3 * 111.2, apart.Distance, 0);
        Assert.Equal(10, apart.Ascent);
        Assert.Equal(1, apart.PointsWithoutElevation);

        // The drop from 100 to 50 over about 111 m is a slope near -0.45, kept negative as the
        // steepest.
        var whole = Figures.Of(track, 5);
        Assert.True(whole.MaxSlope < -0.4);
        Assert.Equal(50, whole.Descent);
    }

    [Fact]
    public void Distances_and_nearest_points_go_to_the_earlier_point_on_a_tie()
    {
        // Distances are cumulative from 0 at the first point, so the third is twice the second.
        var distances = Figures.Distances(Heights(1, 1, 1));
        Assert.Equal(0, distances[0]);
        Assert.Equal(2 * distances[1], distances[2], 6);
        // Halfway between points 0 and 1 is a tie and goes to 0; past the end gives the last
        // index; duplicates at 0 give the first; an empty array gives -1.
        Assert.Equal(0, Figures.NearestByDistance(distances, distances[1] / 2));
        Assert.Equal(1, Figures.NearestByDistance(distances, distances[1] * 0.6));
        Assert.Equal(2, Figures.NearestByDistance(distances, 1e9));
        Assert.Equal(0, Figures.NearestByDistance([0, 0, 5], 0));
        Assert.Equal(-1, Figures.NearestByDistance([], 3));

        var track = new Track(null, [new(1, 1, null, null), new(2, 2, null, null), new(2, 2, null, null)]);
        // Points 1 and 2 are identical, so the tie goes to index 1; an empty track gives -1 and
        // NaN.
        Assert.Equal(1, Figures.Nearest(track, 2.1, 2.1).index);
        Assert.Equal((-1, double.NaN), Figures.Nearest(new Track(), 0, 0));
    }

    [Fact]
    public void Stacks_group_points_within_the_radius_of_the_first()
    {
        // Each point is 0.5 m from the last: with a 0.8 m radius a drift makes two stacks, not one.
        var track = new Track(null, Enumerable.Range(0, 4).Select(i => new TrackPoint(47 + i * 0.0000045, 10, null, null)));
        // Point 1 is 0.5 m from point 0 and joins its stack; point 2 is 1.0 m away and starts a
        // new stack, which point 3 joins.
        Assert.Equal([new Run(0, 1), new Run(2, 3)], Figures.Stacks(track, 0.8));
        Assert.Empty(Figures.Stacks(track));
    }

    [Fact]
    public void Geo_measures_great_circles_and_slopes()
    {
        var a = new TrackPoint(0, 0, 0, null);
        var b = new TrackPoint(1, 0, 1112, null);
        // One degree of latitude is about 111,195 m, so a 1112 m rise over it is a slope of 0.01.
        Assert.Equal(111_195, Geo.Distance(a, b), 0);
        Assert.Equal(0.01, Geo.Slope(a, b)!.Value, 4);
        // Slope is null for zero distance or a missing elevation.
        Assert.Null(Geo.Slope(a, a));
        Assert.Null(Geo.Slope(a, b with { Elevation = null }));
    }
}

public class EditHistoryTests
{
    [Fact]
    public void Undo_and_redo_restore_points_and_variant_together()
    {
        var track = TrackTests.Routed(3);
        var history = new EditHistory();
        var mark = new VariantMark([new JunctionMark(JunctionEnd.Start, 1, 1)]);
        // The edit deletes a point and sets the Variant; undo and redo must restore both together.
        history.Do("edit", track, t => { t.Delete(Selection.At(0)); t.Variant = mark; });
        Assert.Equal("edit", history.UndoAction);

        // Undo brings back all three points and the null Variant, and offers the edit for redo.
        history.Undo();
        Assert.Equal(3, track.Count);
        Assert.Null(track.Variant);
        Assert.Equal("edit", history.RedoAction);

        history.Redo();
        Assert.Equal(2, track.Count);
        Assert.Equal(mark, track.Variant);
        Assert.False(history.CanRedo);
    }

    [Fact]
    public void An_edit_that_throws_leaves_no_entry()
    {
        var track = TrackTests.Routed(3);
        var history = new EditHistory();
        // In both the track form and the delegate form, a throwing edit propagates and leaves
        // nothing to undo.
        Assert.Throws<InvalidOperationException>(() => history.Do("bad", track, _ => throw new InvalidOperationException()));
        Assert.False(history.CanUndo);
        Assert.Throws<InvalidOperationException>(() => history.Do("bad", () => { }, () => throw new InvalidOperationException()));
        Assert.False(history.CanUndo);
    }

    [Fact]
    public void Marks_and_own_actions_run_their_actions_and_forget_leaves_marks()
    {
        var history = new EditHistory();
        var log = new List<string>();
        var token = new object();
        // The second delegate runs at once, which is why "do own" is logged first.
        history.Do("own", () => log.Add("undo own"), () => log.Add("do own"), tag: "t");
        history.Mark(token, "mark", () => log.Add("undo mark"), () => log.Add("do mark"));
        Assert.True(history.Holds(token) && history.UndoIsMark);
        Assert.Same(token, history.UndoToken);
        // Forget refuses while the top entry is a mark.
        Assert.False(history.Forget());

        // Undoing and redoing the mark runs its two actions, logged as "undo mark" then "do mark".
        history.Undo();
        Assert.True(history.RedoIsMark);
        history.Redo();
        // DropLast removes the top entry only for its own token, leaving the tagged own action on
        // top.
        Assert.False(history.DropLast(new object()));
        Assert.True(history.DropLast(token));
        Assert.False(history.Holds(token));
        Assert.Equal("t", history.UndoTag);

        // Forgetting the own action runs its undo, the last log entry, and leaves nothing to undo.
        Assert.True(history.Forget());
        Assert.False(history.CanUndo);
        Assert.Equal(["do own", "do mark", "undo mark", "do mark", "undo own"], log);
    }

    [Fact]
    public void Forget_reverts_a_copied_edit_without_keeping_it_for_redo()
    {
        var track = TrackTests.Routed(3);
        var history = new EditHistory();
        history.Do("delete", track, t => t.Delete(Selection.At(1)));
        // Forget puts back the deleted point and keeps nothing for redo.
        Assert.True(history.Forget());
        Assert.Equal(3, track.Count);
        Assert.False(history.CanRedo);
    }
}

public class OutingTests
{
    /// <summary>
    /// Ten points 0.01° apart northward along longitude 10, rising from 100 m to 190 m in steps of
    /// 10.
    /// </summary>
    private static readonly TrackPoint[] Line =
        Enumerable.Range(0, 10).Select(i => new TrackPoint(47 + i * 0.01, 10, 100 + i * 10, null)).ToArray();

    private static Track Spine() => new("spine", Line);

    /// <summary>
    /// A three-point detour that leaves the spine at Line[from], goes out to longitude 10.01 at 500
    /// m and returns at Line[to], with both junctions marked on a fresh spine.
    /// </summary>
    private static Track Variant(int from, int to, string name = "v")
    {
        var spine = Spine();
        var points = new[] { Line[from], new TrackPoint(Line[from].Latitude, 10.01, 500, null), Line[to] };
        return new Track(name, points)
        {
            Variant = new VariantMark([Outing.MarkAt(spine, from, JunctionEnd.Start), Outing.MarkAt(spine, to, JunctionEnd.Finish)]),
        };
    }

    [Fact]
    public void A_family_composes_its_variants_into_the_spine()
    {
        var spine = Spine();
        // Only tracks carrying a Variant are taken, so the spine and the plain track add none: 2
        // variants.
        var outing = Outing.Of(spine, [spine, Variant(2, 5), Variant(6, 8), new Track("plain")]);
        Assert.Equal(2, outing.Variants.Count);
        Assert.All(outing.Variants, v => Assert.True(v.IsThrough));
        Assert.Equal((2, 5), outing.Variants[0].SpineRange);

        // Variant 2-5 replaces spine points 3 and 4 with its one middle point, and variant 6-8
        // replaces point 7 with one: 10 - 2 + 1 - 1 + 1 = 9.
        var composed = outing.Compose(outing.Variants[0], outing.Variants[1])!;
        Assert.Equal(10 - 2 - 1 + 2, composed.Count);
        Assert.Equal(10.01, composed[3].Longitude);
        Assert.Equal(Line[5], composed[4]);
        Assert.Equal(Line[6], composed[5]);
        Assert.Equal(10.01, composed[6].Longitude);
        Assert.Equal(Line[8], composed[7]);
        Assert.Equal(spine.Points, outing.Compose()!.Points);

        // Row 1's figures match the spine with the first variant alone: up 20, 380 and 40, so 440;
        // down from 500 to 150, so 350.
        var table = outing.Table(10).ToList();
        Assert.Equal("spine alone", table[0].Label);
        Assert.True(table[1].IsWholeRoute);
        Assert.Equal(3, table.Count);
        Assert.Equal(90, table[0].Figures.Ascent);
        Assert.Equal((440.0, 350.0), (table[1].Figures.Ascent, table[1].Figures.Descent));
    }

    [Fact]
    public void A_variant_drawn_against_the_spine_is_reversed()
    {
        var spine = Spine();
        // This variant is drawn from spine point 6 back to point 3.
        var backwards = new Track("b", [Line[6], new TrackPoint(47.05, 10.02, null, null), new TrackPoint(47.04, 10.02, null, null), Line[3]])
        {
            Variant = new VariantMark([Outing.MarkAt(spine, 6, JunctionEnd.Start), Outing.MarkAt(spine, 3, JunctionEnd.Finish)]),
        };
        var outing = Outing.Of(spine, [backwards]);
        // The spine range comes out ordered as (3, 6).
        Assert.Equal((3, 6), outing.Variants[0].SpineRange);
        // Its inner points are inserted reversed, so 47.04 comes before 47.05, following the spine
        // northward.
        var composed = outing.Compose(outing.Variants[0])!;
        Assert.Equal(47.04, composed[4].Latitude);
        Assert.Equal(47.05, composed[5].Latitude);
        Assert.Equal(Line[6], composed[6]);
    }

    [Fact]
    public void Overlapping_or_touching_swaps_do_not_compose()
    {
        var spine = Spine();
        // Variants 2-5 and 5-8 touch at 5, while 2-5 and 4-7 overlap; neither pair composes.
        var outing = Outing.Of(spine, [Variant(2, 5), Variant(5, 8), Variant(4, 7)]);
        Assert.Null(outing.Compose(outing.Variants[0], outing.Variants[1]));
        Assert.Null(outing.Compose(outing.Variants[0], outing.Variants[2]));
    }

    [Fact]
    public void Pass_picks_the_later_visit_and_moved_or_missing_ends_break_a_variant()
    {
        // The loop visits Line[1] twice, at indices 1 and 3.
        var loop = new Track("loop", [Line[0], Line[1], Line[2], Line[1], Line[3]]);
        var mark = Outing.MarkAt(loop, 3, JunctionEnd.Start);
        // A mark made at index 3 records the second visit.
        Assert.Equal(2, mark.Pass);
        var branch = new Track("b", [Line[1], Line[4]]) { Variant = new VariantMark([mark]) };
        var variant = Outing.Of(loop, [branch]).Variants[0];
        // The branch starts at Line[1] and attaches at spine index 3, the visit the mark names,
        // not at index 1.
        Assert.Equal(3, variant.Start!.Value.SpineIndex);
        Assert.True(variant.Start.Value.IsAttached);
        // With only its start marked, the variant is neither through nor broken.
        Assert.False(variant.IsThrough || variant.IsBroken);

        // This variant starts at Line[2] while the mark names Line[1], so its start is marked as
        // moved.
        var moved = new Track("m", [Line[2], Line[4]]) { Variant = new VariantMark([mark]) };
        var broken = Outing.Of(loop, [moved]).Variants[0];
        Assert.Equal(JunctionState.VariantEndMoved, broken.Start!.Value.State);
        Assert.True(broken.IsBroken);
        Assert.Null(Outing.Of(loop, [moved]).Compose(broken));

        // A finish mark the loop cannot match leaves the end with no spine index.
        var lost = new Track("l", [Line[9]]) { Variant = new VariantMark([new JunctionMark(JunctionEnd.Finish, 1, 1)]) };
        var missing = Outing.Of(loop, [lost]).Variants[0];
        Assert.Equal(JunctionState.SpineLacksPoint, missing.End!.Value.State);
        Assert.Null(missing.End.Value.SpineIndex);

        // An empty mark list gives a variant not yet attached.
        Assert.True(Outing.Of(loop, [new Track("n") { Variant = new VariantMark([]) }]).Variants[0].IsNotYetAttached);
    }
}

public class WaypointCollectionTests
{
    /// <summary>
    /// Only "a" is given a source token.
    /// </summary>
    private static WaypointCollection Three() =>
        new("w", [new(1, 1, Name: "a", SourceToken: 1), new(2, 2, Name: "b"), new(3, 3, Name: "c")]);

    [Fact]
    public void Waypoints_are_edited_in_place()
    {
        var waypoints = Three();
        waypoints.Add(new Waypoint(4, 4, Name: "d"));
        // After the add and the insert the order is z, a, b, c, d; the next calls move a, rename
        // b, note c and remove d.
        waypoints.Insert(0, new Waypoint(0, 0, Name: "z"));
        waypoints.Move(1, 9, 9);
        waypoints.Rename(2, "B");
        waypoints.SetNote(3, "note");
        waypoints.Remove(4);
        Assert.Equal(["z", "a", "B", "c"], waypoints.Waypoints.Select(w => w.Name));
        Assert.Equal((9.0, 9.0), (waypoints[1].Latitude, waypoints[1].Longitude));
        // Moving a waypoint keeps its source token.
        Assert.True(waypoints[1].HasSource);
        Assert.Equal("note", waypoints[3].Note);

        // The duplicate 0 and the out-of-range 17 are ignored, so only c and z are removed.
        waypoints.Remove([3, 0, 0, 17]);
        Assert.Equal(["a", "B"], waypoints.Waypoints.Select(w => w.Name));

        var clone = waypoints.Clone();
        clone.ReplaceAll([]);
        Assert.Equal(2, waypoints.Count);
        Assert.Equal(0, clone.Count);
    }

    [Fact]
    public void Transfer_moves_the_valid_indices_in_order_and_not_within_one_collection()
    {
        var from = Three();
        var to = new WaypointCollection();
        // Duplicates and out-of-range indices are skipped and the rest are moved in ascending
        // order, so to gets a then c.
        WaypointCollection.Transfer(from, to, [2, 0, 2, 9]);
        Assert.Equal(["a", "c"], to.Waypoints.Select(w => w.Name));
        Assert.Equal(["b"], from.Waypoints.Select(w => w.Name));

        // A transfer within one collection leaves it as it was.
        WaypointCollection.Transfer(from, from, [0]);
        Assert.Equal(1, from.Count);
    }
}
