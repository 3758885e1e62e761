namespace GpxTool.Providers.Library;

/// <summary>
/// Een recorder: waaraan we hem herkennen, waar zijn data staat, waar we naartoe sturen.
///
/// Gegevens, geen methods.
/// </summary>
/// <param name="Markers">Mappen en bestanden die hij altijd heeft.</param>
/// <param name="OwnFormats">Eigen bestandsvormen van het apparaat, zoals <c>wpt</c>.</param>
/// <param name="LeaveOut">Paden die we overslaan.</param>
public sealed record Device(
    string Name,
    IReadOnlyList<string> Markers,
    string Data,
    string SendTo,
    IReadOnlyList<string> OwnFormats,
    IReadOnlyList<string> LeaveOut);
