using System.Formats.Tar;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace Welviro.Updates;

/// <summary>
/// What a running app is: its version, its update channel and the day it was built.
/// </summary>
public static class AppVersion
{
    /// <summary>
    /// What the host says an app is: its informational version, shortened to the release
    /// the number names, without the build's "+" and the hash that follows it. Null for an
    /// app stamped with nothing.
    /// </summary>
    public static string? Of(Assembly app) =>
        Shorten(app.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion);

    /// <summary>
    /// The update channel a shortened version belongs to: a "-beta.3" build is beta, a
    /// "-dev.12" build is dev, anything without a suffix is main.
    /// </summary>
    public static string ChannelOf(string? version) =>
        version?.Contains("-beta.", StringComparison.Ordinal) is true ? "beta"
        : version?.Contains("-dev.", StringComparison.Ordinal) is true ? "dev"
        : "main";

    /// <summary>
    /// The day the app was built, stamped into it as its BuildDate metadata. Null for an
    /// app stamped with nothing, or with a date that doesn't parse.
    /// </summary>
    public static DateOnly? BuiltOn(Assembly app)
    {
        var stamp = app.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "BuildDate")?.Value;
        // Only a plain "yyyy-MM-dd" parses; a stamp that carries a time as well gives null.
        return stamp is not null
            && DateOnly.TryParseExact(stamp, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                                      System.Globalization.DateTimeStyles.None, out var day)
            ? day
            : null;
    }

    /// <summary>
    /// An informational version with its build suffix, the part after "+", dropped.
    /// </summary>
    public static string? Shorten(string? informational) =>
        informational?.Split('+')[0].Trim() is { Length: > 0 } shortened ? shortened : null;
}

/// <summary>
/// Updates the one-file build in place: asks the feed what its channel is offering now,
/// checks the archive's checksum, and takes its one file out of the archive over the
/// build itself. The file keeps its place, so whatever points at it keeps pointing at it;
/// this is Squirrel's job without Squirrel.
/// </summary>
public static class Updater
{
    /// <summary>
    /// The ".replaced" marks beside an upgraded build.
    /// </summary>
    public const string Replaced = ".replaced";

    /// <summary>
    /// What a build says it is: its "UpdateFlavour" metadata, which names the archive the
    /// feed offers for it. Null for a build stamped with none, which has no update of its
    /// own to take.
    /// </summary>
    public static string? FlavourOf(Assembly app) =>
        app.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "UpdateFlavour")?.Value
        is { Length: > 0 } flavour ? flavour : null;

    /// <summary>
    /// The path of the build the caller means to run again, where it sets one.
    /// </summary>
    public static string? ExePath { get; set; }

    /// <summary>
    /// Whether the build in <see cref="ExePath"/> should come back up.
    /// </summary>
    public static bool RestartRequested { get; set; }

    /// <summary>
    /// The news in the running build's channel, as <paramref name="channel"/> and
    /// <paramref name="feed"/> put it, if there is any and <paramref name="running"/> is not
    /// already it: the offered version, its archive's name, and the checksum the feed prints
    /// for it. An app knows nothing of its own channel, so the caller brings the one its
    /// running build was built on.
    /// <para/>
    /// A <paramref name="flavour"/> that the feed does not offer has no news either.
    /// </summary>
    public static async Task<Offer?> Check(HttpClient http, Uri feed, string channel,
        string? running, string? flavour, CancellationToken cancel)
    {
        // A build that answers to no UpdateFlavour has nothing of its own to take.
        if (flavour is null)
            return null;

        // The feed is used as a base, so it needs a trailing "/": ".../updates/" gives
        // ".../updates/beta/latest.json", while ".../updates" drops "updates". Web defaults match
        // "version", "files", "name" and "sha256" whatever their case.
        var latest = await http.GetFromJsonAsync<Latest>(new Uri(feed, $"{channel}/latest.json"),
            new JsonSerializerOptions(JsonSerializerDefaults.Web), cancel);
        // Only an exact string match counts as already running, so any other version is news, and
        // a null running version matches no offered one.
        if (latest is null || latest.Version == running
            || latest.Files.TryGetValue(flavour, out var file) is false)
            return null;

        // One archive for one platform, named into ours: anything not a plain file name is
        // not one of ours, whatever its checksum says.
        if (file.Name != Path.GetFileName(file.Name) || file.Name.Contains("..", StringComparison.Ordinal))
            throw new InvalidDataException($"the feed names '{file.Name}', which is not a file name");

        // The channel travels with the offer so that Apply downloads from the same folder this
        // came from.
        return new Offer(channel, latest.Version, file.Name, file.Sha256);
    }

    /// <summary>
    /// Downloads <paramref name="offer"/>'s archive, checks its checksum, and puts its one
    /// file in <paramref name="exe"/>'s place, with the build that was there beside it as
    /// ".replaced". Nothing here starts the new build; that is the caller's choice.
    /// <para/>
    /// <paramref name="offer"/> comes off <see cref="Check"/>, which took it off the feed at
    /// <paramref name="feed"/>; the archive is downloaded from under the one the offer names
    /// there, so both calls have to be about the same build.
    /// </summary>
    public static async Task Apply(HttpClient http, Uri feed, Offer offer, string exe, CancellationToken cancel)
    {
        var archive = await http.GetByteArrayAsync(new Uri(feed, $"{offer.Channel}/{offer.Name}"), cancel);
        // Convert.ToHexString writes upper case, so a feed printing lower-case hex still matches.
        // Nothing is written to disk before this check passes.
        if (Convert.ToHexString(SHA256.HashData(archive)).Equals(offer.Sha256, StringComparison.OrdinalIgnoreCase) is false)
            throw new InvalidDataException($"{offer.Name} does not match its checksum");

        // Both side files sit in exe's own directory, so each move below is a rename there.
        var staged = exe + ".download";
        var replaced = exe + Replaced;
        try
        {
            await ExtractTheOneFile(archive, offer.Name, staged, cancel);

            // Unix holds the running file's name for what is already running, so a file of
            // the same name takes its place; Windows never lets a running file be written
            // over, but it does let the file be put aside. Either way the name ends up taken
            // by the upgraded build.
            File.Move(exe, replaced, overwrite: true);
            try
            {
                // No overwrite is needed: the move above has just freed this name.
                File.Move(staged, exe);
            }
            catch
            {
                // Whatever else went wrong, put the build that works back first.
                File.Move(replaced, exe);
                throw;
            }
        }
        finally
        {
            // File.Delete does not throw for a missing file, so this is also quiet after a
            // successful move.
            File.Delete(staged); // harmless once it has been moved; needed when it was not.
        }
    }

    /// <summary>
    /// Erases <paramref name="exe"/>'s ".replaced", once whatever it replaced has finished
    /// running. Nothing to erase, or a file still in use, is fine.
    /// </summary>
    public static void CleanUp(string? exe)
    {
        try
        {
            // A file still held open, as on Windows while the old build runs, throws here and is
            // left for a later call.
            File.Delete(exe + Replaced);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// The one file an archive holds, off the front of a zip (Windows) or a gzipped tar
    /// (every other OS), overwriting whatever is at <paramref name="to"/>. An archive holding
    /// anything but that one file is not one of ours.
    /// </summary>
    static async Task ExtractTheOneFile(byte[] archive, string name, string to, CancellationToken cancel)
    {
        using var stream = new MemoryStream(archive);
        var found = 0;
        // The archive's name, not its content, picks the format.
        if (name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            using var zip = new ZipArchive(stream);
            // Entries with an empty Name are directories, whose full names end in "/", so a folder
            // inside the zip never counts as the file.
            foreach (var entry in zip.Entries.Where(e => e.Name.Length > 0))
            {
                // The first file is already written to the staged path by the time a second one is
                // found; the throw below leaves Apply's finally to delete it.
                if (++found > 1) break;
                entry.ExtractToFile(to, overwrite: true);
            }
        }
        else
        {
            using var gzip = new GZipStream(stream, CompressionMode.Decompress);
            using var tar = new TarReader(gzip);
            // With copyData false, an entry's data is read straight off the gzip stream, so it has
            // to be extracted before the next entry is asked for.
            while (await tar.GetNextEntryAsync(copyData: false, cancel) is { } entry)
            {
                // Directories, links and other entry kinds are passed over; V7RegularFile is how
                // the older tar format marks a plain file.
                if (entry.EntryType is not (TarEntryType.RegularFile or TarEntryType.V7RegularFile))
                    continue;
                // As with the zip, the first file has been written before a second one stops the
                // loop, and Apply deletes it.
                if (++found > 1) break;
                await entry.ExtractToFileAsync(to, overwrite: true, cancel);
            }
        }
        if (found != 1)
            throw new InvalidDataException($"{name} holds {(found == 0 ? "no file" : "more than one file")}, not one executable");
    }

    /// <summary>
    /// What checking the feed turned up: its channel, the version it is offering (which a
    /// caller compares with what it knows to be running by its own means), the name of its
    /// archive, and the SHA-256 the feed puts it forward with. Nothing happens at one until
    /// it is handed to <see cref="Apply"/>.
    /// </summary>
    public sealed record Offer(string Channel, string? Version, string Name, string Sha256);

    /// <summary>
    /// What a channel's feed says it is offering, per flavour.
    /// </summary>
    sealed record Latest(string? Version, Dictionary<string, Download> Files);

    /// <summary>
    /// One flavour's archive: its name, and the checksum to check a download against.
    /// </summary>
    sealed record Download(string Name, string Sha256);
}
