/*
 * Exercises the git-backed track history and the marker file that says which folders it may own,
 * each test working in its own throwaway folder through public calls only. The marker test walks
 * one folder through every LibraryState in turn, so each step relies on what the step before left
 * on disk. The history tests record versions, arrivals, moves, renames and unsaved edits and read
 * them back. The last test checks that a disposed history answers every call with null, false or
 * an empty result instead of throwing.
 */
using GpxTool.Providers.History;
using GpxTool.Providers.Strings;
using LibGit2Sharp;
using Xunit;

namespace GpxTool.Tests;

public class LibraryMarkerTests
{
    [Fact]
    public void Inspect_tells_each_state_of_a_folder()
    {
        using var folder = new TempFolder();
        Assert.Equal(LibraryState.Missing, LibraryMarker.Inspect(folder.File("none")).State);
        folder.Write("a.gpx", "");
        folder.Write("sub/b.gpx", "");
        // A missing path is Missing; a folder holding a.gpx and sub/b.gpx is Fresh with a count of
        // 2, so the count reaches into subfolders.
        Assert.Equal(new LibraryStatus(LibraryState.Fresh, null, 2, null), LibraryMarker.Inspect(folder.Path));

        Repository.Init(folder.Path);
        Assert.True(LibraryMarker.HasRepositoryAt(folder.Path));
        // A subfolder of the repository is not reported as holding one, so the check looks at that
        // exact folder and not at its parents.
        Assert.False(LibraryMarker.HasRepositoryAt(Directory.CreateDirectory(folder.File("sub")).FullName));
        // A repository with no marker file is Foreign; writing the marker below is what turns it
        // into Ours.
        Assert.Equal(LibraryState.Foreign, LibraryMarker.Inspect(folder.Path).State);

        LibraryMarker.Write(folder.Path);
        Assert.Equal(LibraryMarker.Format, LibraryMarker.ReadFormat(folder.Path));
        Assert.Equal(LibraryState.Ours, LibraryMarker.Inspect(folder.Path).State);

        // Lines starting with # or ; are skipped, the non-numeric "x" is passed over, the key
        // matches whatever its case, and the first numeric line wins: 3, not 4, which Inspect
        // reports as Newer than Format.
        folder.Write(LibraryMarker.FileName, "# mine\n; also\nformat = x\nFormat=3\nformat = 4\n");
        Assert.Equal(new LibraryStatus(LibraryState.Newer, 3, 2, null), LibraryMarker.Inspect(folder.Path));

        folder.Write(LibraryMarker.FileName, "# a library with no format line\n");
        // A marker without a format line reads as 0; null is kept for a folder with no marker at
        // all, as the last assertion shows.
        Assert.Equal(0, LibraryMarker.ReadFormat(folder.Path));
        // Setting aside moves the repository to a dated folder next to it, leaving a marker with
        // no history behind it, which Inspect calls HistoryLost.
        var first = LibraryMarker.SetAside(folder.Path);
        Assert.Equal(LibraryState.HistoryLost, LibraryMarker.Inspect(folder.Path).State);

        Repository.Init(folder.Path);
        var second = LibraryMarker.SetAside(folder.Path);
        Assert.EndsWith($".git.before-unigpx-{DateTime.Now:yyyy-MM-dd}", first);
        // A second set-aside on the same day gets a -2 suffix instead of replacing the first, and
        // both folders survive.
        Assert.Equal(first + "-2", second);
        Assert.True(Directory.Exists(first) && Directory.Exists(second));
        Assert.Null(LibraryMarker.ReadFormat(folder.File("sub")));
    }
}

public class TrackHistoryTests
{
    /// <summary>
    /// Counts the commits reachable from HEAD, so a test can tell whether an open wrote anything.
    /// </summary>
    private static int Commits(string root)
    {
        using var repo = new Repository(root);
        return repo.Commits.Count();
    }

    [Fact]
    public void A_history_records_versions_of_a_track_and_reads_them_back()
    {
        using var folder = new TempFolder();
        var track = folder.Write("ride.gpx", "<gpx>\n<a/>\n</gpx>\n");
        using (var created = TrackHistory.OpenOrCreate(folder.Path))
        {
            Assert.True(created.WasCreated);
            Assert.Equal(folder.Path, created.Root);
        }

        // Creating a history commits its setup; the count is taken between the two opens so that
        // reopening can be shown to add no commit.
        var setUp = Commits(folder.Path);
        using var history = TrackHistory.OpenOrCreate(folder.Path);
        Assert.False(history.WasCreated);
        Assert.Equal(setUp, Commits(folder.Path));

        var first = history.RecordAsArrived(track)!;
        // Recording a file whose content has not changed yields null, not an empty version.
        Assert.Null(history.Record(track, "nothing changed"));
        File.WriteAllText(track, "<gpx>\n<b/>\n<c/>\n</gpx>\n");
        var second = history.Record(track, "Moved a point", named: true)!;
        Assert.True(second.Named);

        // Versions come newest first, and the arrival is described by the file name without its
        // extension.
        Assert.Equal(["Moved a point", "Added ride, as it arrived"], history.Versions(track).Select(v => v.Description));
        // Naming an existing version replaces its description and marks it Named, as the next
        // assertions read back.
        Assert.True(history.Name(first.Id, "Before the storm"));
        Assert.False(history.Name("0000000000000000000000000000000000000000", "x"));
        Assert.Equal(("Before the storm", true), (history.Versions(track)[1].Description, history.Versions(track)[1].Named));

        Assert.Equal("<gpx>\n<a/>\n</gpx>\n", System.Text.Encoding.UTF8.GetString(history.Read(track, first.Id)!));
        Assert.Null(history.Read(folder.File("other.gpx"), first.Id));
        // The first version has the lines <gpx>, <a/>, </gpx> and the second <gpx>, <b/>, <c/>,
        // </gpx>: two lines come in and one goes, giving (2, 1).
        Assert.Equal((2, 1), history.Changes(track, first.Id, second.Id));
    }

    [Fact]
    public void Arrivals_moves_and_renames_are_recorded_as_such()
    {
        using var folder = new TempFolder();
        using var history = TrackHistory.OpenOrCreate(folder.Path);
        folder.Write("a.gpx", "first");
        folder.Write("rides/b.fit", "second");
        folder.Write("notes.txt", "not a track");
        folder.Write(".hidden/c.gpx", "hidden");
        // Only a.gpx and rides/b.fit count: notes.txt is not a track and the dot folder is
        // skipped. A second pass finds nothing new.
        Assert.Equal(2, history.RecordArrivals().Count);
        Assert.Empty(history.RecordArrivals());

        File.Move(folder.File("a.gpx"), folder.File("rides/a.gpx"));
        // a.gpx reappearing under rides is found as a move, not a new arrival, and the description
        // uses base names only, hence "Moved a to a".
        var moved = Assert.Single(history.RecordArrivals());
        Assert.Equal(("Moved a to a", true), (moved.Description, moved.Moved));
        Assert.Equal(moved, history.Versions(folder.File("rides/a.gpx"))[0]);

        File.Move(folder.File("rides/b.fit"), folder.File("rides/c.fit"));
        var renamed = history.RecordRename(folder.File("rides/b.fit"), folder.File("rides/c.fit"))!;
        Assert.Equal(("Renamed b to c", true), (renamed.Description, renamed.Moved));
        Assert.Equal(renamed, history.Versions(folder.File("rides/c.fit"))[0]);

        // A rename that changes only the letter case is recorded too, and the version is found
        // under the new casing.
        File.Move(folder.File("rides/c.fit"), folder.File("rides/C.fit"));
        var recased = history.RecordRename(folder.File("rides/c.fit"), folder.File("rides/C.fit"))!;
        Assert.Equal(recased, history.Versions(folder.File("rides/C.fit"))[0]);
    }

    [Fact]
    public void Unsaved_edits_are_kept_apart_from_the_disk_until_set_aside()
    {
        using var folder = new TempFolder();
        var track = folder.Write("ride.gpx", "on disk");
        using var history = TrackHistory.OpenOrCreate(folder.Path);
        history.RecordAsArrived(track);

        // Unsaved edits go into the history as bytes without touching the file; handing over the
        // same bytes again yields null.
        var unsaved = history.RecordUnsaved(track, "edited"u8.ToArray(), "Dragged a point")!;
        Assert.True(unsaved.Unsaved);
        Assert.Null(history.RecordUnsaved(track, "edited"u8.ToArray(), "again"));
        Assert.Equal("on disk", File.ReadAllText(track));
        var (path, version) = Assert.Single(history.Unsaved());
        Assert.Equal((track, "Dragged a point", true), (path, version.Description, version.Unsaved));

        // Setting aside clears the unsaved entry and records a version that says so.
        Assert.NotNull(history.SetAside(track));
        Assert.Empty(history.Unsaved());
        Assert.Equal("Set aside the unsaved edits to ride", history.Versions(track)[0].Description);
    }

    [Fact]
    public void Only_a_fresh_or_our_own_folder_is_opened()
    {
        using var folder = new TempFolder();
        Assert.Equal(Reasons.LibraryMissing, Assert.Throws<Refusal>(() => TrackHistory.OpenOrCreate(folder.File("none"))).Key);
        // Adopt refuses a folder that has no repository to take over.
        Assert.Equal(Reasons.NothingToAdopt, Assert.Throws<Refusal>(() => TrackHistory.Adopt(folder.Path)).Key);

        Repository.Init(folder.Path);
        Assert.Equal(Reasons.ForeignRepository, Assert.Throws<Refusal>(() => TrackHistory.OpenOrCreate(folder.Path)).Key);
        // Adopt takes over the foreign repository and writes the marker, without counting as a
        // creation.
        using (var adopted = TrackHistory.Adopt(folder.Path))
            Assert.False(adopted.WasCreated);
        Assert.Equal(LibraryState.Ours, LibraryMarker.Inspect(folder.Path).State);

        folder.Write(LibraryMarker.FileName, "format = 9");
        var newer = Assert.Throws<Refusal>(() => TrackHistory.OpenOrCreate(folder.Path));
        // The format number found in the marker travels as the refusal's second argument.
        Assert.Equal((Reasons.NewerLibrary, 9), (newer.Key, (int)newer.Arguments[1]));

        // StartFresh moves the existing history aside, creates a new one, and returns the
        // set-aside path.
        var (fresh, setAside) = TrackHistory.StartFresh(folder.Path);
        using (fresh)
        {
            Assert.True(fresh.WasCreated);
            Assert.True(Directory.Exists(setAside));
        }
    }

    [Fact]
    public void A_disposed_history_does_nothing()
    {
        using var folder = new TempFolder();
        var track = folder.Write("ride.gpx", "x");
        var history = TrackHistory.OpenOrCreate(folder.Path);
        var version = history.RecordAsArrived(track)!;
        history.Dispose();
        // A second Dispose is harmless; from here on every call gives null, false, an empty list
        // or (0, 0), and new files are not picked up.
        history.Dispose();
        Assert.False(history.IsOpen);
        Assert.Null(history.Record(track, "after"));
        Assert.Null(history.RecordUnsaved(track, [1], "after"));
        Assert.False(history.Name(version.Id, "late"));
        Assert.Empty(history.Versions(track));
        Assert.Empty(history.Unsaved());
        Assert.Null(history.Read(track, version.Id));
        Assert.Equal((0, 0), history.Changes(track, version.Id, version.Id));
        folder.Write("late.gpx", "y");
        Assert.Empty(history.RecordArrivals());
    }
}
