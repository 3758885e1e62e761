/*
 * Tests a support library for INI files, crash reports and updates. Ini reads lines, edits
 * settings in place and parses with line-numbered errors, and a file watcher reports a burst of
 * writes once. CrashReport keeps a marker file holding the process id to detect a run that never
 * closed, and builds, masks and posts reports. Updater reads a JSON feed, compares version and
 * flavour, checks the archive's SHA-256 and swaps the executable for the single file inside.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Welviro.Crash;
using Welviro.Ini;
using Welviro.Updates;
using Xunit;

[assembly: AssemblyMetadata("BuildDate", "2026-12-01")]
[assembly: AssemblyMetadata("UpdateFlavour", "linux-x64")]

namespace GpxTool.Tests;

public class IniTests
{
    [Fact]
    public void Setting_keys_keeps_comments_and_blank_lines_in_place()
    {
        using var folder = new TempFolder();
        var path = folder.Write("a.ini", "; top\n[main]\n; about a\nA = 1\n\n[list]\nitem = x\n; between\nitem = y\n\n[other]\nitem = keep\n");
        var lines = Ini.Read(path);
        // Section and key match ignoring case. The existing value is replaced and the key is
        // written as given ('A' becomes 'a'). The supplied comment is not added because the key
        // already exists.
        Ini.SetOne(lines, "MAIN", "a", "2", ["; not used: a is there"]);
        // A new key goes after the last setting of its section, preceded by its comment lines.
        Ini.SetOne(lines, "main", "b", "3", ["; about b"]);
        // The new values take the place of the first old item, and the other old items go. The
        // comment between them stays where it was.
        Ini.SetMany(lines, "list", "item", ["p", "q"]);
        // An empty list still writes the key once with no value. A missing section is appended
        // with its own comment before the key's.
        Ini.SetMany(lines, "new", "path", [], ["; paths"], ["; the new section"]);
        // Removing the only key leaves the section header in place.
        Ini.Remove(lines, "other", "item");
        Ini.Write(path, lines);
        Assert.Equal("; top\n[main]\n; about a\na = 2\n; about b\nb = 3\n\n[list]\nitem = p\nitem = q\n; between\n\n[other]\n\n[new]\n; the new section\n; paths\npath = \n",
            File.ReadAllText(path).ReplaceLineEndings("\n"));
        // No .new file is left beside the target.
        Assert.False(File.Exists(path + ".new"));
        // A missing file reads as no lines.
        Assert.Empty(Ini.Read(folder.File("none.ini")));
    }

    [Fact]
    public void Parse_hands_on_each_setting_and_names_the_line_of_an_error()
    {
        var seen = new List<string>();
        Ini.Parse(["top = 0", "# c", "[ Main ]", "a = b=c", "", "[x]", "k ="], "f.ini", _ => true,
            (section, key, value, line) => { seen.Add($"{section}|{key}|{value}|{line}"); return true; });
        // Each setting arrives with its section and its key. The section is empty before any
        // header and trimmed inside the brackets. The value is everything after the first equals
        // sign, and the line index counts from zero. Comments starting with # and blank lines are
        // skipped.
        Assert.Equal(["|top|0|0", "Main|a|b=c|3", "x|k||6"], seen);

        string Error(List<string> lines, Func<string, string, string, int, bool>? take = null) =>
            Assert.Throws<InvalidOperationException>(() => Ini.Parse(lines, "f.ini", s => s != "no", take ?? ((_, _, _, _) => true))).Message;
        Assert.Equal("f.ini line 2 is a section header with no closing bracket.", Error(["", "[main"]));
        // A section the filter refuses and a line with no equals sign are errors. When take
        // returns false, the wording depends on whether a section is open.
        Assert.Contains("line 1 is [no]", Error(["[no]"]));
        Assert.Contains("line 3 is 'words'", Error(["[a]", "k = v", "words"]));
        Assert.Contains("line 1 is 'k', which is outside any section", Error(["k = v"], (_, _, _, _) => false));
        Assert.Contains("line 2 is 'k', which is not a setting this version knows in [a]", Error(["[a]", "k = v"], (_, _, _, _) => false));
        Assert.True(Ini.Same("Main", "mAIN"));
    }

    [Fact]
    public void A_burst_of_writes_is_reported_once_it_settles()
    {
        using var folder = new TempFolder();
        var path = folder.Write("watched.ini", "a = 1");
        var reports = 0;
        using var settled = new SemaphoreSlim(0);
        // Reports run inline on the watcher's thread. Each one bumps the count and releases the
        // semaphore the test waits on.
        using var watcher = new SettledFileWatcher(path, action => action(), () => { Interlocked.Increment(ref reports); settled.Release(); },
            TimeSpan.FromMilliseconds(500));
        // Five writes 30 ms apart all fall within the 500 ms quiet period and so collapse into one
        // report. A write to another file in the folder must not count.
        for (var i = 0; i < 5; i++)
        {
            File.WriteAllText(path, "a = " + i);
            Thread.Sleep(30);
        }
        File.WriteAllText(folder.File("other.ini"), "not watched");

        Assert.True(settled.Wait(TimeSpan.FromSeconds(10)));
        // A further second of waiting shows that no second report follows the first.
        Thread.Sleep(1000);
        Assert.Equal(1, reports);
    }
}

public class CrashReportTests
{
    [Fact]
    public void A_run_that_ended_without_closing_leaves_a_report_from_its_log()
    {
        using var folder = new TempFolder();
        var marker = folder.Write("run/marker", "2147483646");
        var log = folder.Write("app.log", string.Join('\n', Enumerable.Range(1, 5).Select(i => "line " + i)));
        var report = CrashReport.Open(folder.File("crash.txt"), marker, "1.2.3", "Linux");
        Assert.True(report.EndedUncleanly);
        // Open claims the marker by writing the current process id into it.
        Assert.Equal(Environment.ProcessId.ToString(), File.ReadAllText(marker));
        Assert.Same(report, report.Hook());

        var pending = report.Pending(log, lines: 2)!;
        Assert.False(pending.Caught);
        Assert.StartsWith("Version 1.2.3\nOS Linux\n", pending.Text);
        Assert.EndsWith("its last lines:\n\nline 4\nline 5\n", pending.Text);

        // Discard and then Ended remove the marker, so the next Open finds a clean end. That Open
        // writes its own id, and the third Open, reading this process's id, does not count it as
        // unclean.
        report.Discard();
        report.Ended();
        Assert.False(File.Exists(marker));
        var clean = CrashReport.Open(folder.File("crash.txt"), marker, "1.2.3", "Linux");
        Assert.False(clean.EndedUncleanly);
        Assert.Null(clean.Pending(log));
        Assert.False(CrashReport.Open(folder.File("crash.txt"), marker, "1.2.3", "Linux").EndedUncleanly);
    }

    [Fact]
    public void A_recorded_exception_is_the_pending_report_with_the_profile_hidden()
    {
        using var folder = new TempFolder();
        var report = CrashReport.Open(folder.File("crash.txt"), folder.File("marker"), "2.0", "Linux");
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The user profile folder in recorded text is shown as ~.
        report.Record(new InvalidOperationException($"could not open {profile}/rides/a.gpx"));
        report.Record("second");
        // With a recorded exception the report is marked Caught, and no log path is needed.
        var pending = report.Pending(null!)!;
        Assert.True(pending.Caught);
        Assert.Contains("could not open ~/rides/a.gpx", pending.Text);
        Assert.DoesNotContain(profile + "/", pending.Text);
        // Each recorded entry is followed by a blank line, and the string recorded last ends the
        // text.
        Assert.EndsWith("second\n\n", pending.Text);

        var log = folder.Write("app.log", "now");
        // The first rotation moves the log over the previous one. The second, with no log present,
        // leaves the previous file unchanged.
        CrashReport.RotateLog(log, folder.File("app.previous.log"));
        CrashReport.RotateLog(log, folder.File("app.previous.log"));
        Assert.Equal("now", File.ReadAllText(folder.File("app.previous.log")));
        Assert.False(File.Exists(log));
    }

    [Fact]
    public void Send_says_whether_the_collector_took_the_report()
    {
        using var folder = new TempFolder();
        var report = CrashReport.Open(folder.File("crash.txt"), folder.File("marker"), "2.0", "Linux");
        report.Record("boom");
        var pending = report.Pending(null!)!;
        string? received = null;
        using var collector = new Listener((_, body) => { received = Encoding.UTF8.GetString(body); return (200, []); });
        // The collector receives JSON with version, os and report fields, and a 200 reply makes
        // Send return true.
        Assert.True(report.Send(new HttpClient(), new Uri(collector.Address, "crash"), pending, CancellationToken.None).Result);
        using var json = JsonDocument.Parse(received!);
        Assert.Equal(("2.0", "Linux", pending.Text), (json.RootElement.GetProperty("version").GetString(),
            json.RootElement.GetProperty("os").GetString(), json.RootElement.GetProperty("report").GetString()));

        using var refusing = new Listener((_, _) => (500, []));
        // A 500 reply and a closed port both give false rather than an exception.
        Assert.False(report.Send(new HttpClient(), refusing.Address, pending, CancellationToken.None).Result);
        var closed = refusing.Address;
        refusing.Dispose();
        Assert.False(report.Send(new HttpClient(), closed, pending, CancellationToken.None).Result);
    }
}

public class UpdaterTests
{
    /// <summary>
    /// leaveOpen keeps the MemoryStream usable after the archive is disposed, which is when the
    /// zip's central directory gets written.
    /// </summary>
    private static byte[] Zip(params (string Name, string Text)[] files)
    {
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, text) in files)
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                    writer.Write(text);
        return stream.ToArray();
    }

    /// <summary>
    /// The tar and gzip streams are closed before ToArray so the tar trailer and the gzip footer
    /// are flushed into the bytes.
    /// </summary>
    private static byte[] TarGz(params (string Name, string Text)[] files)
    {
        using var stream = new MemoryStream();
        using (var gzip = new GZipStream(stream, CompressionLevel.Fastest, leaveOpen: true))
        using (var tar = new TarWriter(gzip))
        {
            tar.WriteEntry(new PaxTarEntry(TarEntryType.Directory, "app/"));
            foreach (var (name, text) in files)
                tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, name) { DataStream = new MemoryStream(Encoding.UTF8.GetBytes(text)) });
        }
        return stream.ToArray();
    }

    /// <summary>A feed offering version 2.0 of the linux-x64 build as the archive given.</summary>
    private static Listener Feed(string name, byte[] archive, string? sha256 = null) => new((request, _) =>
        request.Url!.AbsolutePath switch
        {
            "/feed/main/latest.json" => (200, Encoding.UTF8.GetBytes(
                $"{{\"version\":\"2.0\",\"files\":{{\"linux-x64\":{{\"name\":\"{name}\",\"sha256\":\"{sha256 ?? Convert.ToHexString(SHA256.HashData(archive))}\"}}}}}}")),
            var path when path == "/feed/main/" + name => (200, archive),
            _ => (404, []),
        });

    /// <summary>
    /// By default the query describes a running 1.0 linux-x64 build on the main channel.
    /// </summary>
    private static Updater.Offer? Check(Listener feed, string? running = "1.0", string? flavour = "linux-x64") =>
        Updater.Check(new HttpClient(), new Uri(feed.Address, "feed/"), "main", running, flavour, CancellationToken.None).Result;

    private static void Apply(Listener feed, Updater.Offer offer, string exe) =>
        Updater.Apply(new HttpClient(), new Uri(feed.Address, "feed/"), offer, exe, CancellationToken.None).GetAwaiter().GetResult();

    [Fact]
    public void A_build_knows_its_version_channel_day_and_flavour()
    {
        var tests = typeof(UpdaterTests).Assembly;
        // A build day and flavour are read only from the metadata attributes; an assembly without
        // them gives null for both.
        Assert.Equal(new DateOnly(2026, 12, 1), AppVersion.BuiltOn(tests));
        Assert.Equal("linux-x64", Updater.FlavourOf(tests));
        Assert.Null(Updater.FlavourOf(typeof(Ini).Assembly));
        Assert.Null(AppVersion.BuiltOn(typeof(Ini).Assembly));
        Assert.DoesNotContain("+", AppVersion.Of(tests));
        // Shorten trims and drops the '+' build suffix, and gives null when nothing comes before
        // the plus.
        Assert.Equal("1.4.0-beta.2", AppVersion.Shorten(" 1.4.0-beta.2+abc123 "));
        Assert.Null(AppVersion.Shorten("+abc"));
        // The channel is the pre-release label without its number, and main for a release or for
        // no version.
        Assert.Equal(("beta", "dev", "main", "main"), (AppVersion.ChannelOf("1.4.0-beta.2"), AppVersion.ChannelOf("1.5.0-dev.12"), AppVersion.ChannelOf("1.4.0"), AppVersion.ChannelOf(null)));
    }

    [Fact]
    public void An_offer_from_the_feed_replaces_the_build_with_the_one_file_of_its_archive()
    {
        using var folder = new TempFolder();
        var exe = folder.Write("app", "old build");
        // Both archive kinds are tried: the zip holds the file at its root, the tar.gz inside
        // app/.
        foreach (var (name, archive) in new[] { ("app.zip", Zip(("app", "zipped build"))), ("app.tar.gz", TarGz(("app/app", "tarred build"))) })
        {
            using var feed = Feed(name, archive);
            // There is no offer when the running version equals the feed's or when the flavour is
            // missing or absent from the feed.
            Assert.Null(Check(feed, running: "2.0"));
            Assert.Null(Check(feed, flavour: "win-x64"));
            Assert.Null(Check(feed, flavour: null));
            var offer = Check(feed)!;
            Assert.Equal(new Updater.Offer("main", "2.0", name, Convert.ToHexString(SHA256.HashData(archive))), offer);

            Apply(feed, offer, exe);
            Assert.Equal(name == "app.zip" ? "zipped build" : "tarred build", File.ReadAllText(exe));
            // The old executable is kept under the Replaced suffix, and no .download file remains.
            // CleanUp then removes the kept copy.
            Assert.True(File.Exists(exe + Updater.Replaced));
            Assert.False(File.Exists(exe + ".download"));
            Updater.CleanUp(exe);
            Assert.False(File.Exists(exe + Updater.Replaced));
        }
        // A second CleanUp, with nothing left to remove, must not throw.
        Updater.CleanUp(exe);
    }

    [Fact]
    public void An_archive_that_is_not_ours_leaves_the_build_as_it_was()
    {
        using var folder = new TempFolder();
        var exe = folder.Write("app", "old build");
        using (var sneaky = Feed("../app.zip", Zip(("app", "x"))))
            Assert.IsType<InvalidDataException>(Assert.Throws<AggregateException>(() => Check(sneaky)).InnerException);

        using (var tampered = Feed("app.zip", Zip(("app", "evil")), sha256: "00"))
            Assert.Throws<InvalidDataException>(() => Apply(tampered, Check(tampered)!, exe));
        using (var two = Feed("app.tar.gz", TarGz(("a", "1"), ("b", "2"))))
            Assert.Contains("more than one file", Assert.Throws<InvalidDataException>(() => Apply(two, Check(two)!, exe)).Message);
        using (var none = Feed("app.zip", Zip()))
            Assert.Contains("no file", Assert.Throws<InvalidDataException>(() => Apply(none, Check(none)!, exe)).Message);
        // After every refusal the old build is intact and is the only file in the folder.
        Assert.Equal("old build", File.ReadAllText(exe));
        Assert.Equal(["app"], Directory.EnumerateFiles(folder.Path).Select(Path.GetFileName));
    }
}
