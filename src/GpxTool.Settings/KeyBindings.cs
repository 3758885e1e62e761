using System;
using System.Collections.Generic;
using System.Linq;
using Welviro.Ini;

namespace GpxTool.Settings;

/// <summary>
/// The keyboard shortcuts, which command answers to which key - and, as a line in the
/// same file, which modifier holds down a click or a drag so that it acts as a
/// double-click. Two different jobs, so that they cannot collide.
///
/// <para>
/// The map is <c>%APPDATA%\UniGpx\keys.ini</c>, an ordinary <see cref="Welviro.Ini.Ini"/>
/// file, written out in full the first time the application opens. The commands it works
/// out of are the list below, read in its order - the Help window gets the list by
/// <see cref="Commands"/>, so the two cannot disagree. Commands that were on that list and
/// are not there any more were taken out of the application, not left behind for it to
/// refuse as a mistake; and they are taken out of the file rather than left in it, so that
/// only words the application is going to read are in it.
/// </para>
///
/// <para>
/// The key itself is not decided here. <c>ctrl+z</c>, <c>^Z</c> and <c>Z, Ctrl+Z</c> are
/// the same thing to this class, which keeps the value as it was written and nothing
/// else (<see cref="this[string]"/> below).
/// </para>
/// </summary>
public sealed class KeyBindings
{
    /// <summary>
    /// Every known command, by its section-dot-command id, with what is bound to it -
    /// empty when nothing is.
    /// </summary>
    private readonly Dictionary<string, string> _bindings;

    private const string ModifierSection = "draw";
    private const string ModifierKey = "modifier";

    private KeyBindings(Dictionary<string, string> bindings,
        EditModifier modifier)
    {
        _bindings = bindings;
        Modifier = modifier;
    }

    /// <summary>
    /// What holds down a click or a drag so that it acts as a double-click, so that a
    /// mouse with one button has a second one to use. Its own line, on purpose - it is
    /// not a command. Ctrl by default.
    /// </summary>
    public EditModifier Modifier { get; }

    /// <summary>
    /// What is bound to the command, or empty on a line not decided - which is what keeps
    /// an old install's file (every command empty for a while, but on the same lines) and
    /// a fresh one the same thing as far as this is concerned.
    /// </summary>
    public string this[string command] =>
        _bindings.GetValueOrDefault(command, "");

    /// <summary>Every command, with what is bound to it - for the Help window.</summary>
    public IReadOnlyDictionary<string, string> All => _bindings;

    /// <summary>Only the ones with something bound - what the menus read.</summary>
    public IEnumerable<(string Section, string Command)> Bound =>
        _bindings.Where(b => b.Value.Length > 0).Select(b => (b.Key[..b.Key.IndexOf('.')], b.Key[(b.Key.IndexOf('.') + 1)..]));

    /// <summary><c>%APPDATA%\UniGpx\keys.ini</c>.</summary>
    public static string DefaultPath => AppSettings.Folder("keys.ini");

    /// <summary>
    /// The order here is the order of the Help window and of a freshly written file. An entry taken
    /// out of this list should be added to the withdrawn set, or its line will be refused as
    /// unknown.
    /// </summary>
    public static readonly IReadOnlyList<(string Section, string Command)> Commands =
    [
        ("selection", "all"), ("selection", "none"), ("selection", "toEnd"),
        ("selection", "toStart"), ("selection", "extendNext"), ("selection", "extendPrevious"),
        ("selection", "next"), ("selection", "previous"), ("selection", "cut"),
        ("selection", "copy"), ("selection", "paste"), ("selection", "delete"),
        ("selection", "trim"), ("selection", "reverse"), ("selection", "simplify"),
        ("selection", "smoothElevation"), ("selection", "replaceRange"),
        ("selection", "resolveElevation"), ("selection", "saveAsNewTrack"),
        ("point", "move"), ("point", "insert"), ("point", "extend"),
        ("point", "editElevation"), ("point", "editTime"),
        ("track", "cut"), ("track", "copy"), ("track", "close"),
        ("track", "visible"), ("track", "lock"), ("track", "colour"),
        ("track", "solo"), ("track", "leaveSolo"), ("track", "discardSolo"),
        ("track", "reverse"), ("track", "split"), ("track", "join"),
        ("track", "rename"), ("track", "duplicate"), ("track", "pasteAsNew"),
        ("track", "resolveElevation"), ("track", "save"),
        ("draw", "toggle"), ("draw", "snap"), ("draw", "connector"),
        ("waypoint", "place"), ("waypoint", "edit"), ("waypoint", "move"),
        ("waypoint", "delete"), ("waypoint", "moveToFile"), ("waypoint", "visible"),
        ("waypoint", "lock"), ("waypoint", "close"),
        ("variant", "demote"), ("variant", "fromSelection"), ("variant", "activate"),
        ("variant", "add"), ("variant", "detachEnd"),
        ("variant", "leaveFamily"), ("variant", "attach"),
        ("variant", "addLink"),
        ("variant", "restoreSpinePoint"),
        ("library", "open"), ("library", "openFolder"), ("library", "cut"),
        ("library", "paste"), ("library", "rename"), ("library", "move"),
        ("library", "duplicate"), ("library", "delete"), ("library", "newFolder"),
        ("library", "collapseAll"), ("library", "locate"), ("library", "reveal"),
        ("library", "separate"),
        ("library", "sendToDevice"),
        ("library", "root"), ("library", "searchArea"),
        ("library", "filter"), ("library", "tag"),
        ("import", "drop"), ("import", "asVariant"), ("import", "url"),
        ("import", "device"),
        ("import", "onArrival"),
        ("history", "undo"), ("history", "redo"), ("history", "openVersion"),
        ("history", "takeFrom"), ("history", "restore"),
        ("history", "nameVersion"),
        ("export", "track"), ("export", "outing"), ("export", "flattened"),
        ("export", "waypointFiles"),
        ("view", "zoomToTrack"), ("view", "zoomToSelection"), ("view", "clean"),
        ("view", "layers"), ("view", "pointsList"), ("view", "basemap"),
        ("view", "panelOrientation"), ("view", "settings"),
        ("view", "feedback"),
        ("file", "save"), ("file", "closeAll"),
        ("console", "copy"), ("console", "copyAll"), ("console", "clear"),
    ];

    /// <summary>
    /// Gone from the application, and therefore from the map: accepted when the file is
    /// read, and taken out of it when it is written.
    /// </summary>
    private static readonly HashSet<string> Withdrawn = new(
        ["variant.snap", "variant.connect", "variant.detach", "track.append"],
        StringComparer.OrdinalIgnoreCase);

    private static readonly string[] FileHeader =
    [
        "; UniGpx keyboard map.",
        ";",
        "; Every command there is, and the key that runs it. All empty to begin with: the map is",
        "; not decided yet and the application works without one. Fill in the ones you want, in",
        "; whatever notation the interface ends up reading - for example:",
        ";",
        ";   [history]",
        ";   undo = Ctrl+Z",
        ";",
        "; A command this version does not have is an error rather than a line that does nothing.",
        "; Anything missing is added back, empty, when the app opens.",
    ];

    public static KeyBindings Load(string path = null)
    {
        // Writing back also goes to this path, so a custom path is both read and updated.
        path ??= DefaultPath;
        var lines = Ini.Read(path);

        // Every command starts out empty, so a command with no line in the file still answers with
        // an empty binding.
        var bindings = Unbound();
        // Tracks which commands had a line of their own; a command that had none is what makes the
        // file be written back.
        var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool withdrawn = false;
        var modifier = EditModifier.Ctrl;
        bool modifierUnderstood = false; // written back when missing or not understood

        // The section filter takes only the sections that appear in the command list; draw is
        // among them, which is what lets the modifier line be read at all.
        Ini.Parse(lines, path, section => Commands.Any(c => Ini.Same(c.Section, section)),
            (section, key, value, _) =>
            {
                if (Ini.Same(section, ModifierSection) && Ini.Same(key, ModifierKey))
                {
                    // Only the names count: Enum.TryParse alone would take a number as well.
                    bool known = Enum.GetNames<EditModifier>().Contains(value,
                        StringComparer.OrdinalIgnoreCase);
                    // The value must be one of the enum names, compared without case; a number or
                    // an unknown word leaves the modifier at Ctrl and modifierUnderstood false, so the
                    // line counts as not understood and is written back as ctrl.
                    modifierUnderstood = known && Enum.TryParse(value, true, out modifier);
                    return true;
                }

                string id = section + '.' + key;
                // Checked before the known-command test, so that a withdrawn command is accepted
                // on reading rather than refused as unknown, and marks the file for rewriting.
                if (Withdrawn.Contains(id))
                {
                    withdrawn = true;
                    return true; // gone, and taken out of the file below
                }
                // Returning false hands the line back to the parser as unknown, as the file header
                // warns it will be.
                if (!bindings.ContainsKey(id))
                {
                    return false; // a command this version does not have
                }

                bindings[id] = value; // kept as written: what the value means is not
                // Recorded even when the value is empty, since an empty line still counts as
                // present.
                present.Add(id); // decided here (see the class comment)
                return true;
            });

        var map = new KeyBindings(bindings, modifier);
        // The file is rewritten only when something is off: a withdrawn command was found, the
        // modifier line was missing or not understood, or some listed command has no line. A file
        // already complete and current is left untouched.
        if (withdrawn || !modifierUnderstood || CommandIds.Any(id => !present.Contains(id)))
        {
            // The lines as read are passed on, so that comments, headings and values already in
            // the file stay where they were; only missing lines are added and withdrawn ones
            // removed.
            map.Write(path, lines); // on disc too, not only for this run
        }
        return map;
    }

    /// <summary>
    /// Writes the map as it is to this path, keeping what is in the file that is not in
    /// the map - which is what the write at startup does too, down to the headings and
    /// the comments above the modifier line.
    /// </summary>
    public void Save(string path = null)
    {
        path ??= DefaultPath;
        // Read again from disc just before writing, so that changes made to the file since loading
        // are kept outside the map.
        Write(path, Ini.Read(path));
    }

    private void Write(string path, List<string> lines)
    {
        // An empty list means a missing or empty file: the header goes first, so that it sits
        // above every section written after it.
        if (lines.Count == 0)
        {
            lines.AddRange(FileHeader);
        }
        // Removed before the commands are set, so no line is left behind for a command the
        // application no longer reads.
        foreach (string id in Withdrawn)
        {
            // Each withdrawn id is split at its first dot into section and key, the reverse of how
            // ids are built from the command list.
            Ini.Remove(lines, id[..id.IndexOf('.')], id[(id.IndexOf('.') + 1)..]);
        }
        // Written in the order of the command list, so a fresh file shows sections and commands as
        // the Help window lists them.
        foreach ((string section, string command) in Commands)
        {
            Ini.SetOne(lines, section, command, this[section + '.' + command]);
        }
        // Written in lower case, for example ctrl, and read back without regard to case; the two
        // comment lines go with it.
        Ini.SetOne(lines, ModifierSection, ModifierKey, Modifier.ToString().ToLowerInvariant(),
            ["; Not a command: held with a click or a drag in Edit mode, it acts as a double-click.",
                "; ctrl, shift or alt."]);
        Ini.Write(path, lines);
    }

    /// <summary>
    /// Ids compare without case, so a file writing History.Undo reaches the same entry as
    /// history.undo.
    /// </summary>
    private static Dictionary<string, string> Unbound() =>
        CommandIds.ToDictionary(id => id, _ => "", StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The section-dot-command ids - what can be asked for by name.
    /// </summary>
    public static IEnumerable<string> CommandIds =>
        Commands.Select(c => c.Section + '.' + c.Command);
}
