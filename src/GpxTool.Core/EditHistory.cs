namespace GpxTool.Core;

/// <summary>
/// Undo / redo for edits that change the points of one or more tracks. Before each edit, the
/// points and variant of the affected tracks are copied; undo and redo restore such copies.
///
/// An edit can instead be stored with its own undo and redo actions
/// (<see cref="Do(string, Action, Action, object?)"/>), or as a marker entry under a token
/// (<see cref="Mark"/>, <see cref="Holds"/>, <see cref="DropLast"/>).
/// </summary>
public sealed class EditHistory
{
    /// <summary>
    /// The last element of each list is the next step to undo or redo.
    /// </summary>
    private readonly List<Step> _past = new();
    private readonly List<Step> _future = new();

    private readonly record struct Step(string Action,
        (Track Track, TrackPoint[] Points, VariantMark Variant)[] Before,
        object? Token = null, Action? UndoMark = null, Action? RedoMark = null, object? Tag = null)
    {
        /// <summary>Whether the step is a marker entry registered under a token.</summary>
        public bool IsMark => Token is not null;

        /// <summary>Whether the step is undone and redone through its own actions instead of a copy of the points.</summary>
        public bool IsCallback => Token is null && UndoMark is not null;
    }

    public bool CanUndo => _past.Count > 0;
    public bool CanRedo => _future.Count > 0;
    public string? UndoAction => CanUndo ? _past[^1].Action : null;
    public string? RedoAction => CanRedo ? _future[^1].Action : null;

    /// <summary>Whether the next undo step is a marker entry.</summary>
    public bool UndoIsMark => CanUndo && _past[^1].IsMark;

    /// <summary>Whether the next redo step is a marker entry.</summary>
    public bool RedoIsMark => CanRedo && _future[^1].IsMark;

    /// <summary>Runs <paramref name="edit"/> (it changes the track's points) and stores it for undo.</summary>
    public void Do(string action, Track track, Action<Track> edit)
        => Do(action, new[] { track }, () => edit(track));

    /// <summary>Runs <paramref name="edit"/> (it changes the points of the <paramref name="tracks"/>) and stores it for undo.</summary>
    public void Do(string action, IReadOnlyList<Track> tracks, Action edit, object? tag = null)
    {
        // The copy has to be taken before the edit runs. If the edit throws, this entry is removed
        // again and the exception passes on.
        _past.Add(Snapshot(action, tracks) with { Tag = tag });
        _future.Clear();
        try { edit(); }
        catch { _past.RemoveAt(_past.Count - 1); throw; }
    }

    /// <summary>
    /// Runs <paramref name="redo"/> and stores the edit for undo; <paramref name="undo"/> reverts
    /// it and <paramref name="redo"/> repeats it.
    /// </summary>
    public void Do(string action, Action undo, Action redo, object? tag = null)
    {
        // This runs before anything is stored, so an action that throws leaves both histories
        // unchanged.
        redo();
        _past.Add(new Step(action, Array.Empty<(Track, TrackPoint[], VariantMark)>(), null, undo, redo, tag));
        _future.Clear();
    }

    /// <summary>
    /// Runs <paramref name="redo"/> and stores a marker entry under <paramref name="token"/>;
    /// undoing it runs <paramref name="undo"/>, redoing it runs <paramref name="redo"/>.
    /// </summary>
    public void Mark(object token, string action, Action undo, Action redo)
    {
        redo();
        _past.Add(new Step(action, Array.Empty<(Track, TrackPoint[], VariantMark)>(), token, undo, redo));
        _future.Clear();
    }

    /// <summary>Token of the next undo step, if it is a marker entry.</summary>
    public object? UndoToken => CanUndo ? _past[^1].Token : null;

    /// <summary>Tag of the next undo step.</summary>
    public object? UndoTag => CanUndo ? _past[^1].Tag : null;

    /// <summary>Tag of the next redo step, see <see cref="UndoTag"/>.</summary>
    public object? RedoTag => CanRedo ? _future[^1].Tag : null;

    /// <summary>Whether an undo entry was registered under that <paramref name="token"/>.</summary>
    public bool Holds(object token) => _past.Any(step => step.Token == token);

    /// <summary>
    /// Removes the next undo step if it was registered under that <paramref name="token"/>, without
    /// undoing it or touching the redo history.
    /// </summary>
    public bool DropLast(object token)
    {
        // Tokens are compared by reference.
        if (!CanUndo || _past[^1].Token != token) return false;
        _past.RemoveAt(_past.Count - 1);
        return true;
    }

    /// <summary>
    /// Removes the next undo step, unless it is a marker entry, and reverts its edit without
    /// keeping it for redo.
    /// </summary>
    public bool Forget()
    {
        // Marker entries are left for DropLast. The redo history is not touched.
        if (!CanUndo || _past[^1].IsMark) return false;
        var step = _past[^1];
        _past.RemoveAt(_past.Count - 1);
        if (step.IsCallback) step.UndoMark!();
        else Restore(step);
        return true;
    }

    public void Undo()
    {
        if (!CanUndo) return;
        var step = _past[^1];
        _past.RemoveAt(_past.Count - 1);
        if (step.IsMark || step.IsCallback)
        {
            // Marker and callback steps carry both of their actions, so they move to the redo list
            // unchanged.
            _future.Add(step);
            step.UndoMark!();
            return;
        }
        // This copies the tracks' current points before restoring, so redo can bring back the
        // edited state. Restoring first would copy the old points instead.
        _future.Add(Snapshot(step.Action, step.Before.Select(b => b.Track).ToList()) with { Tag = step.Tag });
        Restore(step);
    }

    public void Redo()
    {
        if (!CanRedo) return;
        var step = _future[^1];
        _future.RemoveAt(_future.Count - 1);
        if (step.IsMark || step.IsCallback)
        {
            _past.Add(step);
            step.RedoMark!();
            return;
        }
        // This mirrors undo: the current points go back on the undo list before the stored copy is
        // applied.
        _past.Add(Snapshot(step.Action, step.Before.Select(b => b.Track).ToList()) with { Tag = step.Tag });
        Restore(step);
    }

    /// <summary>
    /// Distinct copies a track listed twice only once. The points go into a new array, so later
    /// changes to the track's list do not change the copy.
    /// </summary>
    private static Step Snapshot(string action, IReadOnlyList<Track> tracks)
        => new(action, tracks.Distinct().Select(t => (t, t.Points.ToArray(), t.Variant)).ToArray());

    private static void Restore(Step step)
    {
        foreach (var (track, points, variant) in step.Before)
        {
            // Points and variant are restored together, since Snapshot copied both.
            track.ReplaceAll(points);
            track.Variant = variant;
        }
    }
}
