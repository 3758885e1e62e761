/*
 * Kind of each library file, chosen per file during a scan.
 */
namespace GpxTool.Providers.Library;

public enum LibraryFileKind
{
    Track = 0,
    Waypoints = 1,
    Empty = 2,
    Map = 3,
    Unreadable = 4,
}
