using System.IO;

namespace GpxTool.Providers.Library;

/// <summary>
/// Wat er is te herkennen, en wat met een stel letters ook daadwerkelijk op staat.
/// </summary>
public static class Devices
{
    /// <summary>
    /// Alle apparaten die we kennen; voorlopig één.
    /// </summary>
    public static readonly IReadOnlyList<Device> All =
    [
        new(
            Name: "TwoNav",
            Markers: ["Data", "AppData"],
            Data: "Data",
            SendTo: "Data/traces",
            OwnFormats: ["wpt"],
            LeaveOut: ["Tracklog/trash"])
    ];

    /// Welke <see cref="Device"/> er op <paramref name="drives"/> staan.
    public static IReadOnlyList<PluggedDevice> On(IEnumerable<string> drives)
    {
        // A drive counts only when every marker of a device exists on it; the first device in All
        // that matches wins, so each drive yields at most one PluggedDevice and drives without a
        // match drop out.
        var plugged = drives
            .Select(drive => All
                .FirstOrDefault(device => device.Markers
                    .All(marker => Path.Exists(Path.Combine(drive, marker))))
                is { } device
                    ? new PluggedDevice(device, drive)
                    : null)
            .OfType<PluggedDevice>();

        // Materialised so the marker checks on disk run once, here, and not again on each
        // enumeration by the caller.
        return [.. plugged];
    }

    /// <summary>
    /// De schijven die klaarstaan; niet het netwerk, niet zonder root en niet een lege DVD-brander.
    /// </summary>
    public static IEnumerable<string> LocalDrives()
        => DriveInfo.GetDrives()
            .Where(d => d.DriveType is not (DriveType.Network or DriveType.NoRootDirectory) && d.IsReady)
            .Select(d => d.RootDirectory.FullName);
}
