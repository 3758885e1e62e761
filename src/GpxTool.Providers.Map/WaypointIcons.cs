namespace GpxTool.Providers.Map;

/// <summary>
/// Maps a GPX symbol string onto the shape to draw. The vocabulary is Garmin's; any
/// string that is not specific gets the generic flag, so a symbol from a device GpxTool
/// has never heard of still draws — just without pretending to know what it means.
/// </summary>
public static class WaypointIcons
{
    /// <summary>
    /// Case-insensitive; keys are matched after trimming, so " Flag " finds flag.
    /// </summary>
    private static readonly Dictionary<string, WaypointIcon> Known = new(StringComparer.OrdinalIgnoreCase)
    {
        ["waypoint"] = WaypointIcon.Pin,
        ["flag"] = WaypointIcon.Flag,
        ["parking area"] = WaypointIcon.Parking,
        ["parking"] = WaypointIcon.Parking,
        ["residence"] = WaypointIcon.House,
        ["house"] = WaypointIcon.House,
        ["restaurant"] = WaypointIcon.Restaurant,
    };

    /// <summary>
    /// Null, blank or unknown symbols all fall back to the flag.
    /// </summary>
    public static WaypointIcon For(string? symbol) =>
        symbol is not null && Known.TryGetValue(symbol.Trim(), out var icon) ? icon : WaypointIcon.Flag;
}
