using System.IO;
using GpxTool.Core;
using GpxTool.Gpx;

namespace GpxTool.Providers.Library;

/// <summary>
/// Een reis naar een andere plek: de bestanden zoals ze zijn, of één samengesteld bestand.
/// </summary>
public static class Export
{
    /// <summary>
    /// Kopieert de <c>.gpx</c>-bestanden uit <paramref name="outingFolder"/>, met eventuele
    /// <paramref name="waypointFiles"/>, ongewijzigd naar <paramref name="destinationFolder"/>.
    ///
    /// Weigert als de map er niet is, er niets te kopiëren valt, twee bestanden dezelfde naam
    /// krijgen of een doel al bestaat. Geeft de nieuwe paden terug.
    /// </summary>
    public static IReadOnlyList<string> Outing(
        string outingFolder,
        string destinationFolder,
        IEnumerable<string>? waypointFiles = null)
    {
        if (!Directory.Exists(outingFolder))
        {
            throw new Strings.Refusal(Strings.Reasons.NoOutingFolder, outingFolder);
        }

        var documents = TrackFiles(outingFolder)
            .Concat(waypointFiles ?? [])
            .ToList();
        if (documents.Count == 0)
        {
            throw new Strings.Refusal(Strings.Reasons.NothingToExport, outingFolder);
        }

        // Voor we iets schrijven: twee bronnen met dezelfde naam zouden elkaar overschrijven.
        var copies = documents
            .Select(source => (source, Destination: Path.Combine(destinationFolder, Path.GetFileName(source))))
            .ToList();
        // Destinations are compared case-insensitively, so two sources named a.gpx and A.GPX still
        // clash and the export is refused before anything is written.
        if (copies.GroupBy(p => p.Destination, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1) is { } clash)
        {
            throw new Strings.Refusal(Strings.Reasons.ExportClash, string.Join(", ", clash.Select(p => p.source)), Path.GetFileName(clash.Key));
        }

        // Every destination is checked before the first copy, so an existing file refuses the
        // whole export and no partial set of copies is left behind.
        Directory.CreateDirectory(destinationFolder);
        foreach (var (_, destination) in copies)
        {
            RefuseIfPresent(destination);
        }
        foreach (var (source, destination) in copies)
        {
            File.Copy(source, destination);
        }
        
        return [.. copies.Select(p => p.Destination)];
    }

    /// <summary>
    /// Het hoofdspoor met de gekozen varianten erin, als één <c>.gpx</c> in <paramref name="destinationFile"/>.
    ///
    /// Het hoofdspoor staat in het bestand dat heet als <paramref name="outingFolder"/> zelf.
    ///
    /// Weigert als de map er niet is, het doel al bestaat, het hoofdbestand ontbreekt of geen spoor
    /// heeft, of een variant niet te vinden is, een verschoven knooppunt heeft, niet doorloopt of
    /// met een andere overlapt.
    /// </summary>
    public static string Composed(
        string outingFolder,
        IReadOnlyList<string> activeVariants,
        string destinationFile)
    {
        if (!Directory.Exists(outingFolder))
        {
            throw new Strings.Refusal(Strings.Reasons.NoOutingFolder, outingFolder);
        }
        RefuseIfPresent(destinationFile);

        // Het hoofdspoor heet als de map: <map>.gpx.
        var spineFile = Path.GetFileName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(outingFolder))) + ".gpx";
        // The spine file is found by name only; without it there is no main route to put the
        // variants into.
        if (!File.Exists(Path.Combine(outingFolder, spineFile)))
        {
            throw new Strings.Refusal(Strings.Reasons.NotAFamily, outingFolder, spineFile);
        }

        var mapper = new GpxTrackMapper();
        var documents = new Dictionary<Track, (GpxDocument document, GpxTrackMapper.MappedTrack mapped, string fileName)>();
        foreach (var path in TrackFiles(outingFolder))
        {
            var document = GpxDocument.Load(path);
            foreach (var mapped in mapper.Read(document))
            {
                // Tracks are keyed by instance, so a file with several tracks adds one entry per
                // track, all sharing the same loaded document.
                documents[mapped.Track] = (document, mapped, Path.GetFileName(path));
            }
        }

        // Null when the spine file holds no track, which is refused here.
        var spine = documents.FirstOrDefault(d => d.Value.fileName.Equals(spineFile, StringComparison.OrdinalIgnoreCase)).Key
            ?? throw new Strings.Refusal(Strings.Reasons.SpineWithoutTrack, spineFile);
        
        var outing = GpxTool.Core.Outing.Of(spine, documents.Keys);

        // Every name is resolved before composing, so one unknown, spine or non-variant name
        // refuses the whole export.
        var active = activeVariants
            .Select(name => Find(outing, documents, spineFile, name))
            .ToArray();
        
        var composed = Compose(outing, active, documents);

        // Het samengestelde spoor gaat in het document van het hoofdspoor; de rest van dat bestand blijft.
        var (spineDocument, spineMapped, _) = documents[outing.Spine];
        // The spine document is changed in memory and saved to the destination; the source file of
        // the outing is never written.
        mapper.Write(spineMapped with { Track = composed });

        // Full path first, so a bare file name still yields a folder to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationFile))!);
        spineDocument.Save(destinationFile);
        return destinationFile;
    }

    /// <summary>
    /// Weigert varianten met een verschoven knooppunt, varianten die niet doorlopen en varianten
    /// die elkaar overlappen; anders het samengestelde spoor.
    /// </summary>
    private static Track Compose(Outing outing, Variant[] active, Dictionary<Track, (GpxDocument document, GpxTrackMapper.MappedTrack mapped, string fileName)> documents)
    {
        // Checked in this order: moved junctions first, then loose variants, then overlap, so the
        // message names the most basic problem.
        var moved = active.Where(v => v.IsBroken).ToList();
        if (moved.Count > 0)
        {
            throw new Strings.Refusal(Strings.Reasons.JunctionMoved, string.Join(", ", moved.Select(v => documents[v.Track].fileName)));
        }

        var loose = active.Where(v => !v.IsThrough).ToList();
        if (loose.Count > 0)
        {
            throw new Strings.Refusal(Strings.Reasons.VariantLoose, string.Join(", ", loose.Select(v => documents[v.Track].fileName)));
        }

        // Geen spoor terug betekent: de varianten overlappen.
        return outing.Compose(active)
            ?? throw new Strings.Refusal(Strings.Reasons.VariantsOverlap, string.Join(", ", active.Select(v => documents[v.Track].fileName)));
    }

    /// <summary>
    /// De variant met deze bestandsnaam; alleen de naam telt, niet de map.
    ///
    /// Weigert het hoofdspoor, een bestand dat geen variant is en een bestand dat er niet is.
    /// </summary>
    private static Variant Find(
        Outing outing,
        Dictionary<Track, (GpxDocument document, GpxTrackMapper.MappedTrack mapped, string fileName)> documents,
        string spineFile,
        string name)
    {
        var wanted = Path.GetFileName(name);

        // Only the file name is compared, case-insensitively; when two variants share it, the
        // first one in the outing wins.
        return outing.Variants.FirstOrDefault(v => documents[v.Track].fileName.Equals(wanted, StringComparison.OrdinalIgnoreCase))
            ?? throw new Strings.Refusal(
                wanted.Equals(spineFile, StringComparison.OrdinalIgnoreCase) ? Strings.Reasons.IsTheSpine
                    : documents.Values.Any(d => d.fileName.Equals(wanted, StringComparison.OrdinalIgnoreCase)) ? Strings.Reasons.NotAVariant : Strings.Reasons.NoSuchFile,
                wanted);
    }

    /// <summary>
    /// De <c>.gpx</c>-bestanden direct in de map, op naam gesorteerd.
    /// </summary>
    private static IEnumerable<string> TrackFiles(string folder)
        => Directory.EnumerateFiles(folder, "*.gpx", SearchOption.TopDirectoryOnly)
            .OrderBy(f => f);

    /// <summary>
    /// Weigert een bestaand doel; we overschrijven niets.
    /// </summary>
    private static void RefuseIfPresent(string destination)
    {
        if (File.Exists(destination))
        {
            throw new Strings.Refusal(Strings.Reasons.ExportOver, destination);
        }
    }
}
