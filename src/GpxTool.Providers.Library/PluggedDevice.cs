using System.IO;

namespace GpxTool.Providers.Library;

/// <summary>
/// Een <see cref="Device"/> dat op een letter ook daadwerkelijk staat.
/// </summary>
public sealed record PluggedDevice(Device Device, string Drive)
{
    /// <summary>De weergavenaam, "TwoNav - D:", zoals die in de lijst staat.</summary>
    public string Name => Device.Name + " - " + Drive.TrimEnd('\\', '/');

    /// <summary>Onze waarheid op het apparaat.</summary>
    public string DataRoot
        => Path.GetFullPath(Path.Combine(Drive, Device.Data));

    /// <summary>Waar we "Send" prikken, onder <see cref="DataRoot"/>.</summary>
    public string SendRoot
        => Path.GetFullPath(Path.Combine(Drive, Device.SendTo));
}
