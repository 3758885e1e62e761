using System.Globalization;
using Welviro.Ini;

namespace GpxTool.Settings;

/// <summary>
/// The application's preferences: where the library lives and which elevation sources to read first.
/// A small hand-written file, read at start and written back with a comment beside every key.
/// </summary>
public sealed record AppSettings
{
    /// <summary>The interface's languages, by their codes.</summary>
    public static readonly IReadOnlyList<string> Languages = ["en", "fr"];

    private static readonly string[] FileHeader =
    [
        "; UniGpx settings.",
        ";",
        "; Editing this by hand is expected. Anything missing is added with its default when the",
        "; app opens; every other change is written when it closes, so a value that stops the app",
        "; starting is never saved over what you typed.",
        ";",
        "; The keyboard map is in keys.ini, beside this file.",
    ];

    /// <summary>Keys that are no longer used: read and ignored, and dropped by the next write.</summary>
    private static readonly (string Section, string Key)[] Retired =
    [
        (MapSection, "userAgent"),
        (UpdateSection, "channel"),
    ];

    /// <summary>The comments that stood above the retired keys, removed with them.</summary>
    private static readonly HashSet<string> RetiredComments =
    [
        "; How this application identifies itself to OpenStreetMap - their tile usage policy",
        "; requires a real one with a contact address, and blocks applications that send a",
        "; generic one. Online tiles stay off while this is empty. For example:",
        ";   userAgent = UniGpx/1.0 (you@example.com)",
        "; Where updates come from: main (the releases), dev (the tester builds), or off.",
        "; Checked once at start; nothing is installed without asking.",
    ];

    private const string Library = "library";
    private const string Elevation = "elevation";
    private const string MapSection = "map";
    private const string Root = "root";
    private const string Source = "source";
    private const string Threshold = "climbThreshold";
    private const string OnlineKey = "online";
    private const string TileCache = "tileCache";
    private const string ZoomSpeedKey = "zoomSpeed";
    private const string CollapseKey = "collapseStacks";
    private const string RadiusKey = "stackRadius";
    private const string IntervalKey = "freehandInterval";
    private const string FadeKey = "caretFade";
    private const string Shell = "shell";
    private const string AccentKey = "accent";
    private const string VariantsKey = "variants";
    private const string ConsoleKey = "console";
    private const string LanguageKey = "language";
    private const string SlopeSection = "slope";
    private const string BreakpointsKey = "breakpoints";
    private const string UpdateSection = "update";
    private const string RoutingSection = "routing";
    private const string ServerKey = "server";
    private const string ProfileKey = "profile";
    private const string SnapKey = "snapDistance";
    private const string DeviceSection = "device";
    private const string InboxKey = "inbox";

    public static string DefaultPath => Folder("settings.ini");

    /// <summary>Where the tiles are cached. A user folder by default, chosen rather than forced: a decade in the
    /// roaming profile costs more in synchronisation than the downloads cost once.</summary>
    public static string DefaultTileCacheFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "unigpx", "tiles");

    /// <summary>Where slope shading changes colour, in per cent, ascending: five numbers make six bands —
    /// flat, easy, moderate, hard, very hard, pushing. The profile uses the same scale, so a
    /// colour means the same steepness everywhere it appears.</summary>
    public static readonly IReadOnlyList<double> DefaultSlopeBreakpoints = [5, 10, 15, 20, 30];

    public const double DefaultZoomSpeed = 0.25;
    public const double DefaultFreehandIntervalMetres = 10;
    public const double DefaultFadeNearMetres = 300;
    public const double DefaultFadeFarMetres = 3000;
    public const string DefaultAccent = "#F28C1B";

    /// <summary>The server routing asks by default.</summary>
    public const string PublicRoutingServer = "https://brouter.de/brouter";
    /// <summary>The template a route with no profile chosen is built with - BRouter's own name for it, so a
    /// hand-written template reads the same as one the shell saved.</summary>
    public const string DefaultRoutingProfile = "mtb";
    public const double DefaultSnapDistanceMetres = 30;
    public const string DefaultInboxName = "inbox";

    /// <summary>The folder tree that is the library. Empty until one is chosen.</summary>
    public string? LibraryRoot { get; init; }
    /// <summary>DEM files in preference order, .vrt or .hgt. Several lines accumulate.</summary>
    public IReadOnlyList<string> DemSources { get; init; } = [];
    /// <summary>Whether re-resolving may fetch real ground from AWS Terrain Tiles for squares it holds
    /// on no disc. On by default.</summary>
    public bool OnlineElevation { get; init; } = true;
    /// <summary>How much a run has to gain, in metres, before it counts as a climb.</summary>
    public double ClimbThresholdMetres { get; init; } = 10;
    /// <summary>Local raster maps - .mbtiles files, or folders of them - that live outside the library,
    /// opened at start-up and stacked beneath the tracks.</summary>
    public IReadOnlyList<string> MapSources { get; init; } = [];
    /// <summary>Where downloaded tiles are kept.</summary>
    public string TileCacheFolder { get; init; } = DefaultTileCacheFolder;
    /// <summary>How much of a zoom level one notch of the wheel is worth: 1 is one level per notch, 0.25 a
    /// quarter of one.</summary>
    public double ZoomSpeed { get; init; } = DefaultZoomSpeed;
    /// <summary>Whether a click on a stack of coincident points takes the whole stack. On by default.</summary>
    public bool CollapseStacks { get; init; } = true;

    /// <summary>The stack radius a click uses: <see cref="StackRadiusMetres"/> while stacks collapse,
    /// 0 otherwise.</summary>
    public double GestureStackRadiusMetres =>
        CollapseStacks ? StackRadiusMetres : 0;

    /// <summary>What a stack is, in metres: 0 at exactly one coordinate, above it the following points within
    /// that distance of the stack's first one.</summary>
    public double StackRadiusMetres { get; init; }

    /// <summary>How far apart a freehand stroke lays its points, in metres. Above 0.</summary>
    public double FreehandIntervalMetres { get; init; } = DefaultFreehandIntervalMetres;

    /// <summary>Edit mode: the track around the caret fades with distance from it, along the track: within
    /// the near distance the track's own colour, from the far distance half way to grey. Distances along
    /// the track, in metres, the far greater.</summary>
    public double FadeNearMetres { get; init; } = DefaultFadeNearMetres;

    public double FadeFarMetres { get; init; } = DefaultFadeFarMetres;

    /// <summary>The colour of a selection - and so of where the work is. #rrggbb.</summary>
    public string Accent { get; init; } = DefaultAccent;

    /// <summary>On: route families and their variants are offered - the menu rows that make and repair them,
    /// and a file dropped on a track's row taken in as its variant. Off by default.</summary>
    public bool Variants { get; init; }

    /// <summary>Whether the console is on screen: true to show, false to hide, nothing for what the
    /// build decides.</summary>
    public bool? Console { get; init; }

    /// <summary>The interface's language, by its code: en, fr, or empty for the system's. Read once
    /// at start, so a change takes the next start.</summary>
    public string Language { get; init; } = "";

    /// <summary>The BRouter server, or your own. Empty turns routing off.</summary>
    public string RoutingServer { get; init; } = PublicRoutingServer;

    /// <summary>The BRouter profile routes are asked with.</summary>
    public string RoutingProfile { get; init; } = DefaultRoutingProfile;

    /// <summary>How close a click must be to a trail, in metres, for its point to go on the trail. Above 0.</summary>
    public double SnapDistanceMetres { get; init; } = DefaultSnapDistanceMetres;

    /// <summary>Where a track or waypoint file imported from the device goes. Empty: inbox inside the
    /// library; a relative path is inside the library too.</summary>
    public string DeviceInbox { get; init; } = "";

    /// <summary>The inbox folder for this library: an empty DeviceInbox goes inside the library so the
    /// device's MTP view shows it beside its traces, and a relative one does too. </summary>
    public string InboxFolder(string libraryRoot)
    {
        // Trimmed first, so a value of only spaces counts as empty and falls back to the inbox
        // name rather than making a folder named with blanks.
        var configured = DeviceInbox.Trim();
        // Path.Combine drops the library root when its second argument is rooted, so an absolute
        // DeviceInbox is used as it stands. Only a relative or empty value ends up inside the
        // library. For example, "C:\\rides" stays "C:\\rides", and "gps/in" becomes
        // "<root>/gps/in".
        return Path.Combine(libraryRoot, configured is { Length: > 0 } ? configured : DefaultInboxName);
    }

    public IReadOnlyList<double> SlopeBreakpoints { get; init; } = DefaultSlopeBreakpoints;

    /// <summary>A file in the application's own folder under the user's application data.</summary>
    internal static string Folder(string file) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "unigpx", file);

    /// <summary>
    /// Reads the file, resolving anything missing against the defaults. Any shape is read - a missing file
    /// is every default, a key that is not there is its default - and only an unparseable value is an error,
    /// which names where, because a line that starts nothing working is worth pointing at rather than
    /// silently overruling with the default.
    /// </summary>
    public static AppSettings Load(string? path = null)
    {
        var file = path ?? DefaultPath;
        var lines = Ini.Read(file);
        // Parse throws on the first bad value. That happens before anything is written, so a file
        // holding a value that stops start-up is never overwritten.
        var parsed = Parse(lines, file);
        // This list has to follow every key Write sets, spelled the same way. A key written but
        // missing here never triggers the fill. A key listed here but never written makes every
        // load rewrite the file.
        string[] expected =
        [
            "library.root", "elevation.source", "elevation.climbThreshold", "elevation.online",
            "map.source", "map.tileCache", "map.zoomSpeed", "map.collapseStacks", "map.stackRadius",
            "map.freehandInterval", "map.caretFade", "shell.accent", "shell.variants", "shell.console",
            "shell.language", "slope.breakpoints", "routing.server", "routing.profile",
            "routing.snapDistance", "device.inbox",
        ];
        // Written back when a key is missing, so the file gains every default it does not yet name.
        if (expected.Any(key => !parsed.Present.Contains(key)))
            parsed.Settings.Write(file, lines, lines.Count == 0);
        return parsed.Settings;
    }

    /// <summary>Writes these settings back to the file, the default one unless another is given, starting it
    /// with the header when the file is new.</summary>
    public void Save(string? path = null)
    {
        var file = path ?? DefaultPath;
        var lines = Ini.Read(file);
        Write(file, lines, lines.Count == 0);
    }

    /// <summary>
    /// Only absolute http or https addresses pass. A bare host name such as "brouter.de" is not
    /// absolute and fails.
    /// </summary>
    public static bool IsServer(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https";

    /// <summary>
    /// Either case of the hex digits is accepted, and there is no short "#rgb" form. Exactly seven
    /// characters, the '#' included.
    /// </summary>
    public static bool IsHexColour(string value) =>
        value.Length == 7 && value[0] == '#' && value[1..].All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f') or (>= 'A' and <= 'F'));

    private static (AppSettings Settings, HashSet<string> Present) Parse(List<string> lines, string path)
    {
        string? root = null;
        var sources = new List<string>();
        var maps = new List<string>();
        string? tileCache = null;
        double? threshold = null, zoomSpeed = null;
        bool? online = null, collapse = null, variants = null, console = null;
        string? language = null;
        double? radius = null, interval = null;
        (double Near, double Far)? fade = null;
        string? accent = null;
        IReadOnlyList<double>? breakpoints = null;
        string? server = null, profile = null;
        double? snap = null;
        string? inbox = null;
        // Compared ignoring case, so "Map.ZoomSpeed" in the file counts as present for
        // "map.zoomSpeed" in the expected list.
        var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Only the listed sections are passed to the handler. Returning false for an unknown key
        // in a known section leaves the decision to Ini.Parse.
        Ini.Parse(lines, path,
            section => Ini.Same(section, Library) || Ini.Same(section, Elevation) || Ini.Same(section, MapSection)
                || Ini.Same(section, Shell) || Ini.Same(section, SlopeSection)
                || Ini.Same(section, UpdateSection) || Ini.Same(section, RoutingSection)
                || Ini.Same(section, DeviceSection),
            (section, key, value, line) =>
            {
                if (Ini.Same(section, Library) && Ini.Same(key, Root))
                    root = value.Length == 0 ? null : value;
                else if (Ini.Same(section, Elevation) && Ini.Same(key, Source))
                {
                    // Empty source lines are skipped rather than kept as empty paths. This means
                    // writing an empty list and reading it back round-trips.
                    if (value.Length > 0) sources.Add(value);
                }
                else if (Ini.Same(section, MapSection) && Ini.Same(key, Source))
                {
                    if (value.Length > 0) maps.Add(value);
                }
                else if (!Retired.Any(r => Ini.Same(section, r.Section) && Ini.Same(key, r.Key)))
                {
                    // Retired keys (userAgent, update.channel) are read and ignored: an older file still
                    // parses, and the next write drops them.
                    if (Ini.Same(section, MapSection) && Ini.Same(key, TileCache))
                    {
                        if (value.Length == 0) throw Ini.Bad(path, line, "empty where tileCache wants a folder");
                        tileCache = value;
                    }
                    else if (Ini.Same(section, MapSection) && Ini.Same(key, ZoomSpeedKey))
                    {
                        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var speed))
                            throw Ini.Bad(path, line, value.Length == 0
                                ? $"empty where {ZoomSpeedKey} wants a number of zoom levels"
                                : $"'{value}' where {ZoomSpeedKey} wants a number of zoom levels");
                        zoomSpeed = speed;
                    }
                    else if (Ini.Same(section, Shell) && Ini.Same(key, LanguageKey))
                    {
                        // The listed code is stored instead of the typed one, so "FR" is kept as
                        // "fr". Any other non-empty value is an error.
                        language = value.Length == 0 ? ""
                            : Languages.FirstOrDefault(l => Ini.Same(l, value))
                              ?? throw Ini.Bad(path, line, $"'{value}' where {LanguageKey} wants en, fr or nothing");
                    }
                    else if (Ini.Same(section, Shell) && Ini.Same(key, ConsoleKey))
                    {
                        // bool.TryParse is "True"/"False" by any casing - the same value every other flag
                        // here is written as, and a bad value is an error rather than a silent default.
                        console = value.Length == 0 ? null
                            : bool.TryParse(value, out var c) ? c
                            : throw Ini.Bad(path, line, $"'{value}' where {ConsoleKey} wants true, false or nothing");
                    }
                    else if (Ini.Same(section, Shell) && Ini.Same(key, VariantsKey))
                    {
                        if (!bool.TryParse(value, out var v))
                            throw Ini.Bad(path, line, value.Length == 0
                                ? $"empty where {VariantsKey} wants true or false"
                                : $"'{value}' where {VariantsKey} wants true or false");
                        variants = v;
                    }
                    else if (Ini.Same(section, Elevation) && Ini.Same(key, OnlineKey))
                    {
                        if (!bool.TryParse(value, out var flag))
                            throw Ini.Bad(path, line, value.Length == 0
                                ? $"empty where {OnlineKey} wants true or false"
                                : $"'{value}' where {OnlineKey} wants true or false");
                        online = flag;
                    }
                    else if (Ini.Same(section, MapSection) && Ini.Same(key, CollapseKey))
                    {
                        if (!bool.TryParse(value, out var flag))
                            throw Ini.Bad(path, line, value.Length == 0
                                ? $"empty where {CollapseKey} wants true or false"
                                : $"'{value}' where {CollapseKey} wants true or false");
                        collapse = flag;
                    }
                    else if (Ini.Same(section, MapSection) && Ini.Same(key, RadiusKey))
                    {
                        // Zero is allowed here, because a radius of 0 means exactly one
                        // coordinate. A negative radius is rejected.
                        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var metres)
                            || metres < 0)
                            throw Ini.Bad(path, line, value.Length == 0
                                ? $"empty where {RadiusKey} wants a number of metres, 0 or more"
                                : $"'{value}' where {RadiusKey} wants a number of metres, 0 or more");
                        radius = metres;
                    }
                    else if (Ini.Same(section, MapSection) && Ini.Same(key, IntervalKey))
                    {
                        // An interval of zero or less is rejected, since a stroke could not space
                        // its points at all.
                        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var step)
                            || step <= 0)
                            throw Ini.Bad(path, line, value.Length == 0
                                ? $"empty where {IntervalKey} wants a number of metres above 0"
                                : $"'{value}' where {IntervalKey} wants a number of metres above 0");
                        interval = step;
                    }
                    else if (Ini.Same(section, MapSection) && Ini.Same(key, FadeKey))
                    {
                        fade = Fade(value) is { } pair ? pair
                            : throw Ini.Bad(path, line, value.Length == 0
                                ? $"empty where {FadeKey} wants two distances in metres like 300, 3000"
                                : $"'{value}' where {FadeKey} wants two distances in metres, " +
                                  "the second beyond the first");
                    }
                    else if (Ini.Same(section, Shell) && Ini.Same(key, AccentKey))
                    {
                        if (!IsHexColour(value))
                            throw Ini.Bad(path, line, value.Length == 0
                                ? $"empty where {AccentKey} wants a hex colour like {DefaultAccent}"
                                : $"'{value}' where {AccentKey} wants a hex colour like {DefaultAccent}");
                        accent = value;
                    }
                    else if (Ini.Same(section, SlopeSection) && Ini.Same(key, BreakpointsKey))
                    {
                        // Breakpoints returns null for an empty value as well as for a bad one, so
                        // an empty line is an error rather than the default bands.
                        breakpoints = Breakpoints(value) ?? throw Ini.Bad(path, line,
                            value.Length == 0
                                ? $"empty where {BreakpointsKey} wants ascending percentages like 5, 10, 15"
                                : $"'{value}' where {BreakpointsKey} wants ascending percentages like 5, 10, 15");
                    }
                    else if (Ini.Same(section, RoutingSection) && Ini.Same(key, ServerKey))
                    {
                        // Only an empty server is accepted without a URI check. Empty is the value
                        // that turns routing off.
                        if (value.Length != 0 && !IsServer(value))
                            throw Ini.Bad(path, line, $"'{value}' where {ServerKey} wants an http(s) address, " +
                                                   "or nothing for off");
                        server = value;
                    }
                    else if (Ini.Same(section, RoutingSection) && Ini.Same(key, ProfileKey))
                    {
                        if (value.Length == 0) throw Ini.Bad(path, line, $"empty where {ProfileKey} wants a " +
                                                                      "BRouter profile like mtb");
                        profile = value;
                    }
                    else if (Ini.Same(section, RoutingSection) && Ini.Same(key, SnapKey))
                    {
                        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var metres)
                            || metres <= 0)
                            throw Ini.Bad(path, line, value.Length == 0
                                ? $"empty where {SnapKey} wants a number of metres above 0"
                                : $"'{value}' where {SnapKey} wants a number of metres above 0");
                        snap = metres;
                    }
                    else if (Ini.Same(section, DeviceSection) && Ini.Same(key, InboxKey))
                        inbox = value;
                    else if (Ini.Same(section, Elevation) && Ini.Same(key, Threshold))
                    {
                        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var metres))
                            throw Ini.Bad(path, line, value.Length == 0
                                ? $"empty where {Threshold} wants a number of metres"
                                : $"'{value}' where {Threshold} wants a number of metres");
                        threshold = metres;
                    }
                    else return false;
                }
                // Keys that repeat, such as source, are recorded once. An empty source line still
                // counts as present even though it adds no path.
                present.Add($"{section}.{key}");
                return true;
            });
        // Resolve now, where a bad value can still be named and throw.
        var settings = new AppSettings
        {
            LibraryRoot = root,
            DemSources = sources,
            OnlineElevation = online ?? true,
            MapSources = maps,
            TileCacheFolder = tileCache ?? DefaultTileCacheFolder,
            ClimbThresholdMetres = threshold ?? 10,
            ZoomSpeed = zoomSpeed ?? DefaultZoomSpeed,
            CollapseStacks = collapse ?? true,
            StackRadiusMetres = radius ?? 0,
            FreehandIntervalMetres = interval ?? DefaultFreehandIntervalMetres,
            FadeNearMetres = fade?.Near ?? DefaultFadeNearMetres,
            FadeFarMetres = fade?.Far ?? DefaultFadeFarMetres,
            Accent = accent ?? DefaultAccent,
            Variants = variants ?? false,
            Console = console,
            Language = language ?? "",
            SlopeBreakpoints = breakpoints ?? DefaultSlopeBreakpoints,
            RoutingServer = server ?? PublicRoutingServer,
            RoutingProfile = profile ?? DefaultRoutingProfile,
            SnapDistanceMetres = snap ?? DefaultSnapDistanceMetres,
            DeviceInbox = inbox ?? "",
        };
        // A negative or zero speed parses as a number, so it is caught here instead. The message
        // names the file but no line, because the line is no longer known.
        if (settings.ZoomSpeed <= 0)
            throw new InvalidOperationException(
                $"{path} sets {ZoomSpeedKey} to {settings.ZoomSpeed.ToString(CultureInfo.InvariantCulture)}; " +
                "it has to be greater than zero, or the wheel does nothing.");
        if (settings.ClimbThresholdMetres <= 0)
            throw new InvalidOperationException(
                $"{path} sets {Threshold} to {settings.ClimbThresholdMetres.ToString(CultureInfo.InvariantCulture)}; it " +
                "has to be greater than zero, or every metre of noise counts as a climb.");
        return (settings, present);
    }

    /// <summary>Two distances in metres, near then far; invalid unless both parse, the far beyond the near.
    /// The caret fade, and the one place its pair is read: what the shell saves is read back into the
    /// same form (see <see cref="Breakpoints"/> for a list of bands).</summary>
    public static (double Near, double Far)? Fade(string value)
    {
        // Empty entries are dropped, so "300,,3000" reads as two distances. A third value makes
        // the whole pair invalid.
        var parts = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length == 2
                   && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var near)
                   && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var far)
                   && near >= 0 && far > near
            ? (near, far)
            : null;
    }

    /// <summary>Numbers above 0, ascending, so every band is non-empty; null on bad or descending input.</summary>
    private static IReadOnlyList<double>? Breakpoints(string value)
    {
        var parts = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // An empty string or a run of commas gives no parts and so counts as invalid. It does not
        // become an empty list of bands.
        if (parts.Length == 0) return null;
        var listed = new List<double>();
        foreach (var part in parts)
        {
            // Each number has to be above 0, and the second check requires each to be strictly above
            // the one before. For example, "5, 10, 10" and "0, 5" both give null.
            if (!double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) || number <= 0)
                return null;
            if (listed.Count > 0 && number <= listed[^1]) return null;
            listed.Add(number);
        }
        return listed;
    }

    private void Write(string path, List<string> lines, bool fresh)
    {
        // The header goes in only when the file read back with no lines. A file the user emptied,
        // or one that does not exist yet, starts with it; an existing file is never given a second
        // header.
        if (fresh) lines.AddRange(FileHeader);

        Ini.SetOne(lines, Library, Root, LibraryRoot ?? "", CommentFor(Library, Root));
        Ini.SetMany(lines, Elevation, Source, DemSources, CommentFor(Elevation, Source));
        // The invariant culture writes numbers with a dot, whatever the system's locale. This
        // matches how they are parsed back.
        Ini.SetOne(lines, Elevation, Threshold, ClimbThresholdMetres.ToString(CultureInfo.InvariantCulture),
            CommentFor(Elevation, Threshold));
        Ini.SetOne(lines, Elevation, OnlineKey, OnlineElevation ? "true" : "false",
            CommentFor(Elevation, OnlineKey));
        Ini.SetMany(lines, MapSection, Source, MapSources, CommentFor(MapSection, Source));
        // Retired keys and their old comments go before anything else in the map section is set.
        // Otherwise the userAgent comment block would stay stranded above the keys written after
        // it.
        foreach (var (section, key) in Retired) Ini.Remove(lines, section, key);
        // This matches whole lines exactly as written in RetiredComments. A retired comment the
        // user has edited by even one character is kept.
        lines.RemoveAll(RetiredComments.Contains);
        // This runs after the channel key is removed, because only then can the update section be
        // left with nothing but its header.
        RemoveIfEmpty(lines, UpdateSection);
        Ini.SetOne(lines, MapSection, TileCache, TileCacheFolder, CommentFor(MapSection, TileCache));
        Ini.SetOne(lines, MapSection, ZoomSpeedKey, ZoomSpeed.ToString(CultureInfo.InvariantCulture),
            CommentFor(MapSection, ZoomSpeedKey));
        Ini.SetOne(lines, MapSection, CollapseKey, CollapseStacks ? "true" : "false",
            CommentFor(MapSection, CollapseKey));
        Ini.SetOne(lines, MapSection, RadiusKey, StackRadiusMetres.ToString(CultureInfo.InvariantCulture),
            CommentFor(MapSection, RadiusKey));
        Ini.SetOne(lines, MapSection, IntervalKey, FreehandIntervalMetres.ToString(CultureInfo.InvariantCulture),
            CommentFor(MapSection, IntervalKey));
        Ini.SetOne(lines, MapSection, FadeKey,
            string.Join(", ", FadeNearMetres.ToString(CultureInfo.InvariantCulture),
                FadeFarMetres.ToString(CultureInfo.InvariantCulture)), CommentFor(MapSection, FadeKey));
        Ini.SetOne(lines, Shell, AccentKey, Accent, CommentFor(Shell, AccentKey));
        Ini.SetOne(lines, Shell, VariantsKey, Variants ? "true" : "false", CommentFor(Shell, VariantsKey));
        // A null Console is written as an empty value, which reads back as null. That way the
        // build keeps deciding.
        Ini.SetOne(lines, Shell, ConsoleKey, Console is null ? "" : Console == true ? "true" : "false",
            CommentFor(Shell, ConsoleKey));
        Ini.SetOne(lines, Shell, LanguageKey, Language, CommentFor(Shell, LanguageKey));
        Ini.SetOne(lines, SlopeSection, BreakpointsKey,
            string.Join(", ", SlopeBreakpoints.Select(b => b.ToString(CultureInfo.InvariantCulture))),
            CommentFor(SlopeSection, BreakpointsKey));
        Ini.SetOne(lines, RoutingSection, ServerKey, RoutingServer, CommentFor(RoutingSection, ServerKey));
        Ini.SetOne(lines, RoutingSection, ProfileKey, RoutingProfile, CommentFor(RoutingSection, ProfileKey));
        Ini.SetOne(lines, RoutingSection, SnapKey, SnapDistanceMetres.ToString(CultureInfo.InvariantCulture),
            CommentFor(RoutingSection, SnapKey));
        Ini.SetOne(lines, DeviceSection, InboxKey, DeviceInbox, CommentFor(DeviceSection, InboxKey));
        Ini.Write(path, lines);
    }

    /// <summary>Removes a section's header when nothing but blank lines follows it before the next section
    /// or the end of the file.</summary>
    private static void RemoveIfEmpty(List<string> lines, string section)
    {
        // The header is matched after trimming, and the name between the brackets is compared with
        // Ini.Same. So "[ Update ]" is found as well as "[update]".
        var header = lines.FindIndex(l =>
        {
            var trimmed = l.Trim();
            return trimmed.Length >= 2 && trimmed[0] == '[' && trimmed[^1] == ']'
                   && Ini.Same(trimmed[1..^1].Trim(), section);
        });
        if (header < 0) return;
        var end = header + 1;
        while (end < lines.Count && lines[end].Trim().Length == 0) end++;
        // A comment or any other non-blank line before the next header keeps the section. Only a
        // header followed by blank lines, then another header or the end of the file, is removed
        // together with those blanks.
        if (end < lines.Count && !lines[end].TrimStart().StartsWith('[')) return;
        lines.RemoveRange(header, end - header);
    }

    /// <summary>What a key is told when a default is written for it.</summary>
    private static string[] CommentFor(string section, string key) => (section, key) switch
    {
        (Library, Root) =>
        [
            "; The folder tree that is the library. Empty until one is chosen.",
        ],
        (Elevation, Source) =>
        [
            "; DEM files in preference order - a .vrt mosaic of .hgt tiles, or one .hgt.",
            "; Repeat the line for each one.",
        ],
        (Elevation, Threshold) =>
        [
            "; How much a run has to gain, in metres, before it counts as a climb. The same",
            "; figure by the same method every time is the point; accuracy is not.",
        ],
        (Elevation, OnlineKey) =>
        [
            "; true: where no source above covers a track, re-resolving downloads the ground's height",
            "; from AWS Terrain Tiles (SRTM), about 17 MB per degree square, kept for next time.",
        ],
        (MapSection, Source) =>
        [
            "; Local raster maps that live OUTSIDE the library - the shared sets every area uses.",
            "; .mbtiles files, or folders of them, in stacking order; repeat the line for each one.",
            "; These are opened at start-up and are always in the stack. A map kept inside the",
            "; library is not listed here: it appears in the tree and is opened by double-clicking",
            "; it, like a track or a waypoint file.",
            "; Zoom levels are deliberately sparse and are read from the file rather than from its",
            "; metadata, so a 10/12/15 export works.",
        ],
        (MapSection, TileCache) =>
        [
            "; Where downloaded tiles are kept. Caching is a condition of use, not a nicety:",
            "; repeat views must not re-download.",
        ],
        (MapSection, ZoomSpeedKey) =>
        [
            "; How much of a zoom level one notch of the wheel is worth. 1 is a whole level per",
            "; notch, 0.25 a quarter of one. Spinning quickly multiplies it, up to six times.",
        ],
        (MapSection, CollapseKey) =>
        [
            "; true: a click on a stack of points takes all of it. false: it takes the stack's",
            "; last point.",
        ],
        (MapSection, RadiusKey) =>
        [
            "; What a stack is, in metres. 0 means points at exactly one coordinate; above it, the",
            "; following points within that distance of the stack's first point.",
        ],
        (MapSection, IntervalKey) =>
        [
            "; How far apart a freehand stroke lays its points, in metres. Above 0.",
        ],
        (MapSection, FadeKey) =>
        [
            "; In Edit mode the track fades with distance from the caret, along it, in metres: full colour",
            "; up to the first, half way to grey from the second on. The second beyond the first.",
        ],
        (Shell, AccentKey) =>
        [
            "; The colour of a selection, and so of where the work is. #RRGGBB.",
        ],
        (Shell, VariantsKey) =>
        [
            "; true: route families and their variants - the menu rows that make and repair them,",
            "; and a file dropped on a track's row taken in as its variant. false hides them.",
        ],
        (Shell, ConsoleKey) =>
        [
            "; true or false: the console under the map shown or not. Empty: hidden in a release,",
            "; shown in a tester build. Hidden, it still keeps its record.",
        ],
        (Shell, LanguageKey) =>
        [
            "; The interface's language: en or fr. Empty: Windows' language. Read at start.",
        ],
        (SlopeSection, BreakpointsKey) =>
        [
            "; Where slope shading changes colour, in per cent, ascending: five numbers make six",
            "; bands - flat, easy, moderate, hard, very hard, pushing. The profile uses the same",
            "; scale, so a colour means the same steepness everywhere it appears.",
        ],
        (RoutingSection, ServerKey) =>
        [
            "; The BRouter server routing asks, https://brouter.de/brouter by default - or your own.",
            "; Empty turns routing off: no magnet in Edit mode, every point placed by hand.",
        ],
        (RoutingSection, ProfileKey) =>
        [
            "; The BRouter profile routes are asked with: mtb, MTB_SB_light, trekking-steep,",
            "; hiking-mountain, gravel, ... - whatever the server knows.",
        ],
        (RoutingSection, SnapKey) =>
        [
            "; Metres. A click this close to a trail puts its point on the trail; further, where clicked.",
        ],
        (DeviceSection, InboxKey) =>
        [
            "; Where a ride or a waypoint file imported from a GPS goes - anything the device does not",
            "; keep in its traces folder. Empty: inbox inside the library. A relative path is inside",
            "; the library too.",
        ],
        _ => [],
    };
}
