/*
 * Carries window, panel, map and open-file arrangement between runs through an INI file. Load
 * reads the lines and Parse folds each section/key pair into the immutable record with `with`,
 * while repeated track, waypoint and layer entries are collected into lists and attached at the
 * end. Save writes every property back, formatting each list entry as flag characters followed by
 * a path or id, the same layout Parse reads. A failed load yields a default record and a failed
 * write is ignored.
 */
using System.Globalization;
using System.IO;
using Welviro.Ini;

namespace GpxTool.Settings;

/* Where things were when UniGpx last closed - panel sizes, the map's position, and
 * what was open. Not settings: this is rewritten every time the application closes,
 * and deleting it costs nothing but the arrangement. */
public sealed record ShellState
{
    /// <summary>
    /// Section names are lowercase because Parse matches them against lowercased text; Workspace
    /// also serves as a key inside Panels.
    /// </summary>
    private const string Window = "window", Panels = "panels", MapSection = "map", Workspace = "workspace";

    private static readonly string[] FileHeader = new string[]
    {
        "; Where things were when UniGpx last closed - panel sizes, the map's position, and"
      , "; what was open. Not settings: this is rewritten every time the application closes, and"
      , "; deleting it costs nothing but the arrangement."
    };

    /// <summary>
    /// Defaults to true, so a missing or unreadable file opens maximized.
    /// </summary>
    public bool Maximized { get; init; } = true;
    public double Width { get; init; }
    public double Height { get; init; }
    public double LeftColumn { get; init; }
    public double RightColumn { get; init; }
    public double WorkspaceHeight { get; init; }
    public double ConsoleHeight { get; init; }

    public double? MapX { get; init; }
    public double? MapY { get; init; }
    public double? MapResolution { get; init; }

    public IReadOnlyList<OpenTrackState> Tracks { get; init; } = Array.Empty<OpenTrackState>();
    public IReadOnlyList<WaypointFileState> WaypointFiles { get; init; } = Array.Empty<WaypointFileState>();
    public string? DefaultWaypointFile { get; init; }
    public IReadOnlyList<MapLayerState> Layers { get; init; } = Array.Empty<MapLayerState>();

    public static string DefaultPath => AppSettings.Folder("state.ini");

    /// <summary>
    /// Any exception from reading or parsing yields a fresh record: maximized, all sizes 0, no map
    /// position and empty lists.
    /// </summary>
    public static ShellState Load( string? path = null )
    {
        path ??= DefaultPath;

        try
        {
            return Parse(Ini.Read(path));
        }
        catch( Exception )
        {
            return new ShellState();
        }
    }

    private static ShellState Parse( List<string> lines )
    {
        ShellState state = new();
        List<OpenTrackState> tracks = new();
        List<WaypointFileState> waypoints = new();
        List<MapLayerState> layers = new();

        Ini.Parse( lines, "state", _ => true, ( section, key, value, _ ) =>
        {
            if( Ini.Same( section, Workspace ) && Ini.Same( key, "track" ) )
            {
                // A track line is two flag characters, a separator, then the path, e.g. "v-
                // C:\a.gpx" gives visible, unlocked, path "C:\a.gpx"; a length over 3 requires a
                // non-empty path.
                if( value.Length > 3 )
                    tracks.Add( new OpenTrackState( value.Substring( 3 ), value[ 0 ] == 'v', value[ 1 ] == 'l' ) );

                return true;
            }

            if( Ini.Same( section, MapSection ) && Ini.Same( key, "layer" ) )
            {
                /* "-100 MapBox/Transport" - the flag, three digits of opacity, the layer */
                if( value.Length > 5 && int.TryParse( value.Substring( 1, 3 ), NumberStyles.Integer, CultureInfo.InvariantCulture, out int op ) )
                    layers.Add( new MapLayerState( value.Substring( 5 ), value[ 0 ] == 'v', op, value[ 0 ] == 'x' ) );

                return true; /* a MapLayerState carries the flag in Visible - Removed is the third state */
            }

            if( Ini.Same( section, Workspace ) && Ini.Same( key, "waypoints" ) )
            {
                if( value.Length > 3 )
                    waypoints.Add( new WaypointFileState( value.Substring( 3 ), value[ 0 ] == 'v', value[ 1 ] == 'l' ) );

                return true;
            }

            // Sizes fall back to 0 when the value does not parse, while the map fields keep null,
            // so an absent position stays distinguishable from zero.
            double? number = double.TryParse( value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d ) ? d : null;

            state = ( section.ToLowerInvariant(), key.ToLowerInvariant() ) switch
            {
                ( Window, "maximized" ) => state with { Maximized = value.Equals( "true", StringComparison.OrdinalIgnoreCase ) }
              , ( Window, "width" ) => state with { Width = number ?? 0 }
              , ( Window, "height" ) => state with { Height = number ?? 0 }
              , ( Panels, "left" ) => state with { LeftColumn = number ?? 0 }
              , ( Panels, "right" ) => state with { RightColumn = number ?? 0 }
              , ( Panels, Workspace ) => state with { WorkspaceHeight = number ?? 0 }
              , ( Panels, "console" ) => state with { ConsoleHeight = number ?? 0 }

              , ( MapSection, "x" ) => state with { MapX = number }
              , ( MapSection, "y" ) => state with { MapY = number }
              , ( MapSection, "resolution" ) => state with { MapResolution = number }

              , ( Workspace, "defaultwaypoints" ) => state with { DefaultWaypointFile = value.Length > 0 ? value : null }

              , _ => state
            };

            return true;
        } );

        // Lists replace the record's empty defaults only here, after every line has been seen.
        return state with { Tracks = tracks, Layers = layers, WaypointFiles = waypoints };
    }

    public void Save( string? path = null )
    {
        path ??= DefaultPath;

        List<string> lines = Ini.Read( path );

        // The comment header is added only when there are no lines, such as a new or empty file.
        if( lines.Count == 0 )
            lines.AddRange( FileHeader );

        Ini.SetOne( lines, Window, "maximized", Maximized ? "true" : "false" );
        Ini.SetOne( lines, Window, "width", Text( Width ) );
        Ini.SetOne( lines, Window, "height", Text( Height ) );

        Ini.SetOne( lines, Panels, "left", Text( LeftColumn ) );
        Ini.SetOne( lines, Panels, "right", Text( RightColumn ) );
        Ini.SetOne( lines, Panels, Workspace, Text( WorkspaceHeight ) );
        Ini.SetOne( lines, Panels, "console", Text( ConsoleHeight ) );

        Ini.SetOne( lines, MapSection, "x", Text( MapX ) );
        Ini.SetOne( lines, MapSection, "y", Text( MapY ) );
        Ini.SetOne( lines, MapSection, "resolution", Text( MapResolution ) );

        // Removed wins over Visible in the flag, and D3 pads opacity to the three digits Parse
        // reads, e.g. 7 becomes "007".
        Ini.SetMany( lines, MapSection, "layer", [ .. Layers.Select( l => $"{( l.Removed ? 'x' : l.Visible ? 'v' : '-' )}{l.Opacity:D3} {l.Id}" ) ],
            [ "; The layers panel, top first - the first line is drawn above the second.",
              "; A flag and an opacity, then the map: v = shown, x = removed, 100 = fully opaque." ] );

        Ini.SetMany( lines, Workspace, "track", [ .. Tracks.Select( t => $"{( t.Visible ? 'v' : '-' )}{( t.Locked ? 'l' : '-' )} {t.Path}" ) ],
            [ "; Two flags then the path: v = shown on the map, l = locked." ] );

        // Null is written as an empty value, which Parse turns back into null.
        Ini.SetOne( lines, Workspace, "defaultWaypoints", DefaultWaypointFile ?? "" );

        Ini.SetMany( lines, Workspace, "waypoints", [ .. WaypointFiles.Select( w => $"{( w.Visible ? 'v' : '-' )}{( w.Locked ? 'l' : '-' )} {w.Path}" ) ],
            [ "; Waypoint files that were open: v = drawn, l = locked." ] );

        try
        {
            Ini.Write( path, lines );
        }
        catch { } /* The state file is best-effort - the shell remembers what it can */
    }

    /// <summary>
    /// "R" keeps enough digits for Parse to recover the same double; null becomes an empty string,
    /// which fails TryParse when read back.
    /// </summary>
    private static string Text( double? value ) => value?.ToString( "R", CultureInfo.InvariantCulture ) ?? "";
}
