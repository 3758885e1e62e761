/*
 * Holds an ordered, editable list of immutable waypoint records with an optional name. Edits never
 * change a record in place; they swap in a modified copy at the same index. Multi-index removal
 * and transfer ignore duplicate and out-of-range indices. Transfer appends the chosen waypoints to
 * another collection in ascending index order, then removes them from the source.
 */
namespace GpxTool.Core;

public sealed record Waypoint(
    double Latitude,
    double Longitude,
    double? Elevation = null,
    DateTimeOffset? Time = null,
    string? Name = null,
    string? Note = null,
    string? Symbol = null,
    long SourceToken = Waypoint.None
)
{
    /// <summary>
    /// A SourceToken of zero marks a waypoint with no source, which is exactly what HasSource
    /// tests.
    /// </summary>
    public const long None = 0;

    public bool HasSource => SourceToken != None;

    public Waypoint MovedTo(double latitude, double longitude) =>
        this with { Latitude = latitude, Longitude = longitude };
}

public sealed class WaypointCollection
{
    private readonly List<Waypoint> _waypoints;

    public WaypointCollection(string? name = null, IEnumerable<Waypoint>? waypoints = null)
    {
        Name = name;
        // ToList builds a new list, so later changes to the caller's sequence do not reach this
        // collection.
        _waypoints = waypoints is null ? [] : waypoints.ToList();
    }

    public string? Name { get; set; }

    public IReadOnlyList<Waypoint> Waypoints => _waypoints;

    public int Count => _waypoints.Count;

    public Waypoint this[int index] => _waypoints[index];

    public void Add(Waypoint waypoint)
    {
        _waypoints.Add(waypoint);
    }

    public void Insert(int index, Waypoint waypoint)
    {
        _waypoints.Insert(index, waypoint);
    }

    public void Remove(int index)
    {
        _waypoints.RemoveAt(index);
    }

    public void Remove(IEnumerable<int> indices)
    {
        // Removing from the highest index down keeps lower indices valid: for {1, 3}, index 3 goes
        // first, then 1, whereas ascending order would shift the old 3 to 2.
        foreach (int index in indices.Distinct().OrderDescending())
        {
            if (index >= 0 && index < _waypoints.Count)
            {
                _waypoints.RemoveAt(index);
            }
        }
    }

    public void Move(int index, double latitude, double longitude)
    {
        _waypoints[index] = _waypoints[index].MovedTo(latitude, longitude);
    }

    public void Rename(int index, string? name)
    {
        _waypoints[index] = _waypoints[index] with { Name = name };
    }

    public void SetNote(int index, string? note)
    {
        _waypoints[index] = _waypoints[index] with { Note = note };
    }

    public void ReplaceAll(IEnumerable<Waypoint> waypoints)
    {
        _waypoints.Clear();
        _waypoints.AddRange(waypoints);
    }

    public static void Transfer(
        WaypointCollection from,
        WaypointCollection to,
        IEnumerable<int> indices
    )
    {
        // Transferring a collection into itself leaves it unchanged.
        if (from == to)
        {
            return;
        }

        // Collect payloads first so the destination insertion cannot disturb
        // the indices we're reading.
        Waypoint[] payloads = indices
            .Distinct()
            .Order()
            .Where(i => i >= 0 && i < from.Count)
            .Select(i => from[i])
            .ToArray();
        foreach (Waypoint payload in payloads)
        {
            to.Add(payload);
        }
        // Source indices are still valid here because only the destination has grown so far.
        from.Remove(indices);
    }

    /// <summary>
    /// The copy gets its own list but shares the waypoint records, which edits replace rather than
    /// alter.
    /// </summary>
    public WaypointCollection Clone() => new(Name, _waypoints);
}
