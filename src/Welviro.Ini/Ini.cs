using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Welviro.Ini
{
    /// <summary>
    /// Parsing and careful rewriting of a settings file made of sections and
    /// <c>key = value</c> lines. <see cref="Parse"/> and <see cref="Write"/> do no
    /// interpreting of their own: what a value means is left to the caller.
    /// </summary>
    public static class Ini
    {
        /// <summary>The lines of a file, or none if it is not there yet.</summary>
        public static List<string> Read(string path) => !File.Exists(path) ? new() : File.ReadAllLines(path).ToList();

        /// <summary>
        /// Goes through the file one line at a time, remembering the section as it goes --
        /// a line names it as [Section], and every line after that belongs to it until
        /// another one does -- and calls <paramref name="take"/> with each setting, with the
        /// section it lives under, its key, its value and its line index. Blank lines and
        /// lines starting with '#' or ';' are skipped. A header without a closing bracket, a
        /// section that <paramref name="knownSection"/> rejects, a line that is not
        /// <c>key = value</c>, and a setting that <paramref name="take"/> rejects are
        /// reported with the number of the line that did it. Settings before the first
        /// section header are passed under the section "".
        /// </summary>
        public static void Parse(List<string> lines, string path, Func<string, bool> knownSection, Func<string, string, string, int, bool> take)
        {
            // Settings before the first header are passed under "", and take decides whether to
            // accept them.
            var section = "";

            for (int i = 0; i < lines.Count; i++)
            {
                var line = lines[i].Trim();

                if(line.Length == 0 || line[0] == '#' || line[0] == ';')
                {
                    continue;
                }
                else if(line[0] == '[')
                {
                    if(line[^1] != ']')
                    {
                        throw Bad(path, i, "a section header with no closing bracket");
                    }
                    // The name is trimmed, so "[ Main ]" and "[Main]" name the same section.
                    section = line[1..^1].Trim();
                    if(!knownSection(section))
                    {
                        // Parsing stops at the first unknown section rather than skipping its
                        // lines.
                        throw Bad(path, i, $"[{section}], which is not a section this version knows");
                    }
                    continue;
                }

                var split = line.IndexOf('=');
                if(split < 0)
                {
                    throw Bad(path, i, $"'{line}', which is neither a comment, a section, nor key = value");
                }

                // Only the first '=' splits the line, so the value can itself contain '='. For
                // example, "a = b=c" gives key "a" and value "b=c".
                var key = line[..split].Trim();

                // A false from take stops parsing at this line, together with its number.
                if (!take(section, key, line[(split + 1)..].Trim(), i)){
                    throw Bad(path, i, section.Length == 0 ? $"'{key}', which is outside any section" : $"'{key}', which is not a setting this version knows in [{section}]");
                }
            }
        }

        /// <summary>
        /// The exception for a malformed line, naming the file and the one-based line number.
        /// </summary>
        public static InvalidOperationException Bad(string path, int index, string what) => new($"{path} line {index + 1} is {what}.");

        /// <summary>Comparison that ignores case.</summary>
        public static bool Same(string a, string b) => a.Equals(b, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Writes <paramref name="lines"/> to a file beside the settings file and renames it
        /// over that one, rather than writing that one directly, so that a reader never sees
        /// a half-written file.
        /// </summary>
        public static void Write(string path, List<string> lines)
        {
            // The folder is created first so that writing the temporary file does not fail for a
            // settings file that has not been saved before.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);

            var temp = path + ".new";
            File.WriteAllLines(temp, lines);
            // The move with overwrite replaces the settings file in one step, so a reader sees
            // either the old content or the new, never part of it.
            File.Move(temp, path, overwrite: true);
        }

        /// <summary>
        /// Puts <paramref name="value"/> on <paramref name="key"/> under <paramref name="section"/>,
        /// over whatever it was, and adds the line if it is not there yet.
        /// </summary>
        public static void SetOne(List<string> lines, string section, string key, string value, string[]? comment = null, string[]? sectionComment = null)
        {
            var header = EnsureSection(lines, section, sectionComment);
            // The end is found only after EnsureSection, because that call may have appended the
            // section at the end of the list.
            var end = EndOfSection(lines, header);

            for (int i = header + 1; i < end; i++)
            {
                var existing = KeyOf(lines[i]);
                if(existing is not null && Same(existing, key))
                {
                    // Nothing around it changed, which is the whole point of working on lines
                    // instead of round-tripping the file through an object.
                    lines[i] = $"{key} = {value}";
                    // Only the first matching key is replaced. Any later duplicates in the section
                    // are left as they are.
                    return;
                }
            }

            // A key not in the file yet is added under its own comment, where comment is given.
            lines.InsertRange(InsertPoint(lines, header, end), [.. comment ?? [], $"{key} = {value}"]);
        }

        /// <summary>
        /// Puts one <paramref name="key"/> line per value on it, under <paramref name="section"/>,
        /// replacing every one already there: repeating the key is how a list is written.
        /// </summary>
        public static void SetMany(List<string> lines, string section, string key, IReadOnlyList<string> values, string[]? comment = null, string[]? sectionComment = null)
        {
            var header = EnsureSection(lines, section, sectionComment);
            var end = EndOfSection(lines, header);

            var existing = new List<int>();
            for (int i = header + 1; i < end; i++)
            {
                var found = KeyOf(lines[i]);
                if(found is not null && Same(found, key))
                {
                    existing.Add(i);
                }
            }

            // Where it goes is where the first one was; the comment is only added when
            // the key was not there before.
            var where = existing.Count > 0 ? existing[0] : InsertPoint(lines, header, end);
            // Removing from the highest index down keeps the lower indices still stored in
            // existing valid.
            for (int u = existing.Count - 1; u >= 0; u--)
            {
                lines.RemoveAt(existing[u]);
            }

            var rows = values.Count > 0
                ? values.Select(v => $"{key} = {v}").ToArray()
                // An empty list is still written as the key with no value.
                : [$"{key} = "];
            // where is either existing[0], the smallest index removed, or a point reached with
            // nothing removed. Removals after it never shift it, so the new rows take the place of
            // the first old one.
            lines.InsertRange(where, existing.Count > 0 ? rows : [.. comment ?? [], .. rows]);
        }

        /// <summary>Removes every line of <paramref name="key"/> under <paramref name="section"/>.</summary>
        public static void Remove(List<string> lines, string section, string key)
        {
            // Remove tracks sections on its own, so it clears the key from every header with a
            // matching name, not just the first.
            var current = "";

            for (int i = 0; i < lines.Count; i++)
            {
                var line = lines[i].Trim();
                if(line.StartsWith('[') && line.EndsWith(']'))
                {
                    current = line[1..^1].Trim();
                    continue;
                }

                if(!Same(current, section))
                {
                    continue;
                }

                var existing = KeyOf(lines[i]);
                if(existing is not null && Same(existing, key))
                {
                    // Stepping back means the line that moved up into index i is checked next
                    // rather than skipped.
                    lines.RemoveAt(i--);
                }
            }
        }

        private static string? KeyOf(string line)
        {
            var text = line.Trim();
            // Comments and headers have no key, even when they contain '='.
            if(text.Length == 0 || text[0] is '#' or ';' or '[')
            {
                return null;
            }

            var split = text.IndexOf('=');
            return split < 0 ? null : text[..split].Trim();
        }

        private static int EnsureSection(List<string> lines, string section, string[]? comment)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                var line = lines[i].Trim();
                if(line.StartsWith('[') && line.EndsWith(']') && Same(line[1..^1].Trim(), section))
                {
                    return i;
                }
            }

            // The separating blank line is added only when something comes before the new header,
            // so a new file does not start with a blank.
            if(lines.Count > 0)
            {
                lines.Add("");
            }
            lines.Add($"[{section}]");
            // The header index is taken before the section comment lines are added, so callers
            // search from the header itself.
            var header = lines.Count - 1;

            lines.AddRange(comment ?? []);
            return header;
        }

        /// <summary>Where this section ends -- the next header, or the end of the file.</summary>
        private static int EndOfSection(List<string> lines, int header)
        {
            var end = header + 1;
            // Any line starting with '[' after leading spaces ends the section, including one that
            // Parse would reject.
            while (end < lines.Count && !lines[end].TrimStart().StartsWith('['))
            {
                end++;
            }
            return end;
        }

        /// <summary>Where a new key goes in a section -- after its last non-blank line, so the blank lines before the next section stay where they are.</summary>
        private static int InsertPoint(List<string> lines, int header, int end)
        {
            var point = end;
            // The search never goes back past the header. With the header at 3, "a = 1" at 4, a
            // blank at 5 and end at 6, the point is 5, so the blank stays before the next section.
            while (point > header + 1 && lines[point - 1].Trim().Length == 0)
            {
                point--;
            }
            return point;
        }
    }

    /// <summary>
    /// Watches one file and reports a change once it has been quiet for a while after
    /// the last change, so that a file rewritten in several steps is reported once, after
    /// all of them. Parsing it is the caller's. Every change restarts the quiet period.
    /// </summary>
    public sealed class SettledFileWatcher : IDisposable
    {
        private readonly FileSystemWatcher _watcher;
        private readonly System.Threading.Timer _settle;
        private readonly TimeSpan _quiet;

        /// <param name="path">The file to watch, not the folder.</param>
        /// <param name="post">How the handler gets called, since the timer calls it on a thread of its own.</param>
        public SettledFileWatcher(string path, Action<Action> post, Action changed, TimeSpan? quiet = null)
        {
            var full = Path.GetFullPath(path);
            _quiet = quiet ?? TimeSpan.FromMilliseconds(250);
            // No due time is given, so the timer stays idle until the first call to Later.
            _settle = new System.Threading.Timer(_ => post(changed));

            // Name, size and last write, because any of them can show that the file
            // now holds new content.
            _watcher = new FileSystemWatcher(Path.GetDirectoryName(full)!, Path.GetFileName(full) + "*")
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            };
            _watcher.Changed += (_, _) => Later();
            _watcher.Created += (_, _) => Later();
            _watcher.Renamed += (_, _) => Later();
            _watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// An infinite period makes the timer fire once. Every call pushes the due time back by
        /// _quiet, so a burst of events produces a single report.
        /// </summary>
        private void Later() => _settle.Change(_quiet, System.Threading.Timeout.InfiniteTimeSpan);

        public void Dispose()
        {
            _watcher.Dispose();
            _settle.Dispose();
        }
    }
}
