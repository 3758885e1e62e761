using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using SystemEnvironment = System.Environment;
using Path = System.IO.Path;

namespace Welviro.Crash
{
    /// <summary>
    /// A crash report waiting to be sent: where it lives, its text, and whether it
    /// came from a caught exception rather than from a run that ended without closing.
    /// </summary>
    public sealed record PendingReport(string Path, string Text, bool Caught);

    /// <summary>
    /// One game's crash reporting. The startup marker is up while a run is in
    /// progress, so a run that ended without removing it can be seen for what it was.
    /// </summary>
    public sealed class CrashReport
    {
        private readonly string _report;
        private readonly string _marker;
        private readonly string _version;
        private readonly string _os;

        /// <summary>
        /// Did the last run end without taking its marker down?
        /// </summary>
        public bool EndedUncleanly { get; }

        private CrashReport(string report, string marker, string version, string os, bool unclean)
        {
            _report = report;
            _marker = marker;
            _version = version;
            _os = os;
            EndedUncleanly = unclean;
        }

        /// <summary>
        /// Opens reporting for a run: version and OS to have in a report, paths to read
        /// and write, and a flag for whether the last run ended without closing. The
        /// marker is put up behind it.
        /// </summary>
        public static CrashReport Open(string report, string marker, string version, string os)
        {
            // An old marker is what a run that ended without closing left behind;
            // one whose process is still running is not.
            var unclean = File.Exists(marker) && !StillRunning(marker);
            // GetFullPath first, so a bare file name still yields a directory; without it
            // GetDirectoryName could give an empty string and CreateDirectory would throw.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(marker))!);
            // The marker holds this process's id, so the next run can tell a run still going from
            // one that ended without taking its marker down.
            File.WriteAllText(marker, SystemEnvironment.ProcessId.ToString(CultureInfo.InvariantCulture));
            return new CrashReport(report, marker, version, os, unclean);
        }

        private static bool StillRunning(string marker)
        {
            try
            {
                // The id is parsed invariantly and trimmed, matching how it was written; a pid
                // reused by another process would still count as running.
                using var process = Process.GetProcessById(int.Parse(File.ReadAllText(marker).Trim(),
                    CultureInfo.InvariantCulture));
                return !process.HasExited;
            }
            catch (Exception e) when (e is ArgumentException or FormatException or OverflowException
                or IOException or InvalidOperationException)
            {
                // The marker holds no usable pid, or the process is no longer there.
                return false;
            }
        }

        /// <summary>
        /// Catches unhandled exceptions and those on background tasks, which would
        /// otherwise go nowhere, for as long as the process is running.
        /// </summary>
        public CrashReport Hook()
        {
            // ExceptionObject is typed object because a non-Exception value can be thrown from
            // other languages; Record only needs its ToString.
            AppDomain.CurrentDomain.UnhandledException += (_, e) => Record(e.ExceptionObject);

            // An asynchronous exception nobody awaited would otherwise go unnoticed.
            TaskScheduler.UnobservedTaskException += (_, e) => Record(e.Exception);
            return this;
        }

        /// <summary>
        /// Appends the exception to the report.
        /// </summary>
        public void Record(object exception)
        {
            try
            {
                // Each exception is appended with its own header and a blank line after it, so
                // several recorded in one run stay apart in the same file.
                File.AppendAllText(_report, Header() + Quiet(exception.ToString() ?? "") + "\n\n");
            }
            catch (IOException)
            {
                // This runs when the game dies at an exception;
                // there is nowhere left to say that it could not be written.
            }
        }

        /// <summary>
        /// Takes the marker down, to be called only when the run closes of its own
        /// accord; a run that crashes, or is killed, leaves the marker to be seen by
        /// the next one.
        /// </summary>
        public void Ended()
        {
            File.Delete(_marker);
        }

        /// <summary>
        /// The report waiting to be sent. If none was written but the last run ended
        /// without closing, one is written from the last lines of the log.
        /// <c>null</c> when there is no report and the last run closed of its own accord.
        /// </summary>
        public PendingReport Pending(string log, int lines = 100)
        {
            // A report written by Record wins over the unclean flag, so a crash that was caught is
            // sent as caught even when the marker was also left behind.
            if (File.Exists(_report))
            {
                return new PendingReport(_report, File.ReadAllText(_report), Caught: true);
            }

            if (!EndedUncleanly)
            {
                return null;
            }

            // A missing or null log still yields a report, with just the header and no lines;
            // TakeLast keeps at most the last 100 lines by default.
            var tail = log is not null && File.Exists(log) ? File.ReadLines(log).TakeLast(lines) : [];
            File.WriteAllText(_report, Header() + "The last run ended without closing; its last lines:\n\n"
                + Quiet(string.Join('\n', tail)) + "\n");
            return new PendingReport(_report, File.ReadAllText(_report), Caught: false);
        }

        /// <summary>
        /// Sends the report and says whether it reached whatever collects it.
        /// </summary>
        public async Task<bool> Send(HttpClient http, Uri endpoint, PendingReport report, CancellationToken cancel)
        {
            try
            {
                using var response = await http.PostAsJsonAsync(endpoint, new
                {
                    version = _version,
                    os = _os,
                    report = report.Text,
                }, cancel);
                return response.IsSuccessStatusCode;
            }
            catch (Exception e) when ((e is HttpRequestException or TaskCanceledException) && !cancel.IsCancellationRequested)
            {
                return false;
            }
        }

        /// <summary>
        /// Moves the log a game runs underneath into the place the last run's one lies in,
        /// before the game starts and makes a new one.
        /// </summary>
        public static void RotateLog(string log, string previous)
        {
            try
            {
                if (File.Exists(log))
                {
                    // overwrite replaces the previous run's log, so only one older log is ever
                    // kept.
                    File.Move(log, previous, overwrite: true);
                }
            }
            catch (IOException)
            {
                // The game has to start regardless.
            }
        }

        /// <summary>
        /// Deletes the report.
        /// </summary>
        public void Discard()
        {
            File.Delete(_report);
        }

        private string Header()
        {
            // The "u" format gives a sortable universal time, the same on every culture.
            return $"Version {_version}\nOS {_os}\n{DateTimeOffset.Now.ToString("u", CultureInfo.InvariantCulture)}\n\n";
        }

        // Replaces the user's profile path with "~" so the user name stays out of a report.
        private static string Quiet(string text)
        {
            var profile = SystemEnvironment.GetFolderPath(SystemEnvironment.SpecialFolder.UserProfile);
            // An empty profile path would make Replace throw, so the text is returned as it is.
            if (profile.Length == 0)
            {
                return text;
            }

            // Both slash forms are replaced, since stack traces and logs may write the profile
            // with forward slashes; case is ignored because Windows paths are case-insensitive.
            return text
                .Replace(profile, "~", StringComparison.OrdinalIgnoreCase)
                .Replace(profile.Replace('\\', '/'), "~", StringComparison.OrdinalIgnoreCase);
        }
    }
}
