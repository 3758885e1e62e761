/*
 * Covers the INI-backed settings, window state and key map. Loading writes a missing file in full
 * with its comments and leaves a complete file untouched. It keeps the user's own lines, drops
 * retired keys and adds missing ones. It refuses a bad value with its line number without changing
 * the file, and every field round-trips.
 */
using GpxTool.Settings;
using Xunit;

namespace GpxTool.Tests;

public class AppSettingsTests
{
    [Fact]
    public void A_missing_file_is_written_whole_and_read_back_unchanged()
    {
        using var folder = new TempFolder();
        var path = folder.File("settings.ini");
        var settings = AppSettings.Load(path);
        // Only the two source lists are left out of the comparison; every other property must
        // equal the record's defaults.
        Assert.Equal(new AppSettings(), settings with { DemSources = [], MapSources = [] });
        var text = File.ReadAllText(path);
        Assert.StartsWith("; UniGpx settings.", text);
        Assert.Contains("; The BRouter profile routes are asked with", text);
        Assert.Contains("zoomSpeed = 0.25", text);

        // Backdating the file and loading again shows that a complete file is not rewritten.
        File.SetLastWriteTimeUtc(path, new DateTime(2020, 1, 1));
        AppSettings.Load(path);
        Assert.Equal(new DateTime(2020, 1, 1), File.GetLastWriteTimeUtc(path));

        (settings with { LibraryRoot = "/rides", DemSources = ["a.vrt", "b.hgt"], ZoomSpeed = 0.5, Console = false, Language = "fr" }).Save(path);
        var again = AppSettings.Load(path);
        Assert.Equal(("/rides", 0.5, false, "fr"), (again.LibraryRoot, again.ZoomSpeed, again.Console, again.Language));
        Assert.Equal(["a.vrt", "b.hgt"], again.DemSources);
        // Saving keeps the generated layout: for these changes the file grows by exactly one line.
        Assert.Equal(text.Split('\n').Length + 1, File.ReadAllText(path).Split('\n').Length);
    }

    [Fact]
    public void A_missing_key_is_added_beside_the_users_lines_and_retired_keys_go()
    {
        using var folder = new TempFolder();
        var path = folder.Write("settings.ini", string.Join('\n',
            "; my own notes", "[map]",
            "; How this application identifies itself to OpenStreetMap - their tile usage policy",
            "userAgent = me", "zoomSpeed = 1 ; no comment", "", "; kept comment", "[update]", "channel = dev", "", "[shell]", "language = FR", ""));
        // Text after a value, such as ' ; no comment', is not taken as a comment, so the whole
        // load is refused until it is removed.
        Assert.Throws<InvalidOperationException>(() => AppSettings.Load(path));

        File.WriteAllText(path, File.ReadAllText(path).Replace(" ; no comment", ""));
        var settings = AppSettings.Load(path);
        // '1' reads as 1.0, and language 'FR' is accepted and stored in lower case, which is also
        // written back.
        Assert.Equal((1.0, "fr"), (settings.ZoomSpeed, settings.Language));
        var lines = File.ReadAllLines(path);
        Assert.Equal("; my own notes", lines[0]);
        Assert.Contains("; kept comment", lines);
        Assert.Contains("zoomSpeed = 1", lines);
        Assert.Contains("language = fr", lines);
        // The retired userAgent key, its comment line and the whole [update] section are removed,
        // while the user's other lines stay. The missing [routing] section is added.
        Assert.DoesNotContain(lines, l => l.Contains("userAgent") || l.Contains("OpenStreetMap -") || l.Contains("[update]"));
        Assert.Contains("[routing]", lines);
    }

    [Fact]
    public void Each_bad_value_is_refused_naming_its_line()
    {
        using var folder = new TempFolder();
        foreach (var (section, line) in new[]
                 {
                     ("map", "zoomSpeed = fast"), ("map", "tileCache ="), ("map", "stackRadius = -1"), ("map", "freehandInterval = 0"),
                     ("map", "caretFade = 300, 100"), ("shell", "accent = #12345"), ("shell", "language = de"), ("shell", "console = maybe"),
                     ("shell", "variants ="), ("elevation", "online = yes"), ("elevation", "climbThreshold = ten"), ("slope", "breakpoints = 5, 5"),
                     ("routing", "server = brouter.de"), ("routing", "profile ="), ("routing", "snapDistance = 0"), ("map", "collapseStacks = 1"),
                     ("map", "colour = red"), ("nowhere", "a = b"),
                 })
        {
            var path = folder.Write("bad.ini", $"; first\n[{section}]\n{line}\n");
            var error = Assert.Throws<InvalidOperationException>(() => AppSettings.Load(path));
            Assert.Contains("line " + (section == "nowhere" ? 2 : 3), error.Message);
            // A refused load must leave the file byte for byte as it was.
            Assert.Equal($"; first\n[{section}]\n{line}\n", File.ReadAllText(path));
        }

        // Zero and negative values where a number must be positive get their own message.
        foreach (var line in new[] { "[map]\nzoomSpeed = 0", "[elevation]\nclimbThreshold = -2" })
            Assert.Contains("greater than zero", Assert.Throws<InvalidOperationException>(() => AppSettings.Load(folder.Write("zero.ini", line))).Message);
    }

    [Fact]
    public void Values_are_checked_and_the_inbox_goes_inside_the_library()
    {
        Assert.True(AppSettings.IsServer("http://127.0.0.1:17777/brouter"));
        Assert.False(AppSettings.IsServer("brouter.de") || AppSettings.IsServer("ftp://x.org"));
        Assert.True(AppSettings.IsHexColour("#a0B1c2"));
        Assert.False(AppSettings.IsHexColour("#abc") || AppSettings.IsHexColour("#ggg000"));
        // Empty items between commas are ignored, so '300,,3000' still gives two values. Three
        // values or a negative one give null.
        Assert.Equal((300, 3000), AppSettings.Fade("300,,3000"));
        Assert.Null(AppSettings.Fade("300, 3000, 4000"));
        Assert.Null(AppSettings.Fade("-1, 5"));

        var settings = new AppSettings();
        // With the default inbox the folder is 'inbox' under the library root. A relative
        // DeviceInbox is trimmed and joined to the root, and an absolute one is used as it stands.
        Assert.Equal(Path.Combine("/lib", "inbox"), settings.InboxFolder("/lib"));
        Assert.Equal(Path.Combine("/lib", "gps/in"), (settings with { DeviceInbox = " gps/in " }).InboxFolder("/lib"));
        Assert.Equal("/elsewhere", (settings with { DeviceInbox = "/elsewhere" }).InboxFolder("/lib"));
        // With CollapseStacks off the gesture radius is zero, whatever StackRadiusMetres says.
        Assert.Equal(0, (settings with { CollapseStacks = false, StackRadiusMetres = 5 }).GestureStackRadiusMetres);
    }
}

public class ShellStateTests
{
    [Fact]
    public void Every_field_survives_a_round_trip_and_a_broken_file_gives_the_defaults()
    {
        using var folder = new TempFolder();
        var path = folder.File("state.ini");
        var state = new ShellState
        {
            Maximized = false, Width = 1280.5, Height = 720, LeftColumn = 0.1 + 0.2, RightColumn = 300, WorkspaceHeight = 200,
            ConsoleHeight = 80, MapX = -1e-7, MapY = 5_000_000.25, MapResolution = 2.5,
            Tracks = [new("/rides/a b.gpx", true, false), new("/rides/c.gpx", false, true)],
            WaypointFiles = [new("/w.gpx", true, true)], DefaultWaypointFile = "/w.gpx",
            Layers = [new("OpenStreetMap", true, 100), new("Alps", false, 7), new("Gone", false, 50, true)],
        };
        state.Save(path);
        var loaded = ShellState.Load(path);
        // Records compare collection members by reference, so the lists are blanked here and
        // compared element by element below.
        Assert.Equal(state with { Tracks = [], WaypointFiles = [], Layers = [] }, loaded with { Tracks = [], WaypointFiles = [], Layers = [] });
        Assert.Equal(state.Tracks, loaded.Tracks);
        Assert.Equal(state.WaypointFiles, loaded.WaypointFiles);
        Assert.Equal(state.Layers, loaded.Layers);

        // A header missing its bracket makes Load fall back to the defaults instead of throwing,
        // and MapResolution is then null.
        File.WriteAllText(path, "[window\nwidth = 3");
        Assert.Equal(new ShellState(), ShellState.Load(path));
        Assert.Null(ShellState.Load(path).MapResolution);
    }
}

public class KeyBindingsTests
{
    [Fact]
    public void The_keyboard_map_is_written_whole_and_keeps_what_is_bound()
    {
        using var folder = new TempFolder();
        var path = folder.File("keys.ini");
        var keys = KeyBindings.Load(path);
        // Every known command is written with an empty binding, so All counts them all while Bound
        // stays empty.
        Assert.Equal(KeyBindings.Commands.Count, keys.All.Count);
        Assert.Empty(keys.Bound);
        Assert.Equal(EditModifier.Ctrl, keys.Modifier);
        Assert.Contains("modifier = ctrl", File.ReadAllLines(path));

        var text = File.ReadAllText(path).Replace("undo = ", "undo = Ctrl+Z").Replace("modifier = ctrl", "modifier = SHIFT");
        File.WriteAllText(path, text + "\n[variant]\nsnap = S\n");
        keys = KeyBindings.Load(path);
        // Look-ups ignore case. Unbound and unknown commands both give the empty string.
        Assert.Equal("Ctrl+Z", keys["History.Undo"]);
        Assert.Equal("", keys["history.redo"]);
        Assert.Equal("", keys["no.such"]);
        Assert.Equal([("history", "undo")], keys.Bound);
        // The modifier is read ignoring case and written back in lower case, which the next
        // Replace depends on.
        Assert.Equal(EditModifier.Shift, keys.Modifier);
        // An unknown section is removed from the file on load.
        Assert.DoesNotContain("snap = S", File.ReadAllLines(path));
        Assert.Contains("history.undo", KeyBindings.CommandIds);

        File.WriteAllText(path, File.ReadAllText(path).Replace("modifier = shift", "modifier = 2"));
        // A numeric modifier is not accepted: Load falls back to Ctrl and rewrites the line.
        Assert.Equal(EditModifier.Ctrl, KeyBindings.Load(path).Modifier);
        Assert.Contains("modifier = ctrl", File.ReadAllLines(path));

        File.AppendAllText(path, "\n[history]\nrewind = R\n");
        // An unknown key in a known section is an error that names the key.
        Assert.Contains("'rewind'", Assert.Throws<InvalidOperationException>(() => KeyBindings.Load(path)).Message);

        keys.Save(folder.File("copy.ini"));
        Assert.Contains("undo = Ctrl+Z", File.ReadAllLines(folder.File("copy.ini")));
    }
}
