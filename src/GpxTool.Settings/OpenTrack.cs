namespace GpxTool.Settings;

/// <summary>
/// A track file that was open when the application was last shut down, in the state it was
/// in: its path, whether it was shown, and whether it was locked. <see cref="Locked"/> is
/// kept apart from <see cref="Visible"/>.
/// </summary>
public readonly record struct OpenTrackState(
    string Path,
    bool Visible,
    bool Locked);

/// <summary>
/// One map layer's state: whether it is shown, at what opacity, and whether it was
/// <see cref="Removed"/>.
/// </summary>
public readonly record struct MapLayerState(string Id, bool Visible, int Opacity, bool Removed = false);

/// <summary>
/// One waypoints file loaded as an overlay, when the application was last shut down, in the
/// state it was in. <see cref="Locked"/> is kept apart from <see cref="Visible"/>, since a
/// waypoints file has a notion of locked over and above visibility.
/// </summary>
public readonly record struct WaypointFileState(string Path, bool Visible, bool Locked);
