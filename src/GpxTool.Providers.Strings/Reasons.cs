namespace GpxTool.Providers.Strings;

/// <summary>
/// The names of the reasons this can be refused for, under one roof, so a
/// new reason is a name and a sentence and not a search.
///
/// These stand for their sentences but are not their sentences: the sentence is the
/// `.resx`'s, one per language, and the program only ever knows the name. What is
/// thrown is a `Refusal`, making a refusal a place to look instead of a string to
/// grep for.
/// </summary>
public static class Reasons
{
    /// <summary>
    /// A reason that is no one's but the system's: there is a sentence for saying
    /// the system said something, and nothing of this program's to add to it.
    /// </summary>
    public const string SystemSaid = "Reason.SystemSaid";

    /// <summary>
    /// The file is there and there is nothing in it.
    /// </summary>
    public const string Empty = "Reason.Empty";

    /// <summary>
    /// The file is not there to read.
    /// </summary>
    public const string Lost = "Reason.Lost";

    /// <summary>
    /// The file is there and is not the XML it was expected to be.
    /// </summary>
    public const string NotXml = "Reason.NotXml";

    /// <summary>
    /// A point in the track does not have its two coordinates.
    /// </summary>
    public const string NotACoordinate = "Reason.NotACoordinate";

    /// <summary>
    /// A point in the track has coordinates and they are not numbers: "abc" in the
    /// middle of a latitude, as opposed to a latitude that is missing.
    /// </summary>
    public const string NotANumber = "Reason.NotANumber";

    /// <summary>
    /// The file is there and is not the KML it was expected to be.
    /// </summary>
    public const string NotKml = "Reason.NotKml";

    /// <summary>
    /// A KMZ with nothing of KML in it.
    /// </summary>
    public const string KmzWithoutKml = "Reason.KmzWithoutKml";

    /// <summary>
    /// The file is not the TwoNav file it was expected to be.
    /// </summary>
    public const string NotTwoNav = "Reason.NotTwoNav";

    /// <summary>
    /// The file is there and is not UTF-8.
    /// </summary>
    public const string NotUtf8 = "Reason.NotUtf8";

    /// <summary>
    /// A file that says it is not WGS84, which is all the positions this program can
    /// say are.
    /// </summary>
    public const string NotWgs84 = "Reason.NotWgs84";

    /// <summary>
    /// A file that says its units are not degrees.
    /// </summary>
    public const string NotDegrees = "Reason.NotDegrees";

    /// <summary>
    /// The file is there and is not the FIT it was expected to be.
    /// </summary>
    public const string NotFit = "Reason.NotFit";

    /// <summary>
    /// A FIT whose checksum does not match its bytes - a transfer that lost one
    /// somewhere.
    /// </summary>
    public const string FitChecksum = "Reason.FitChecksum";

    /// <summary>
    /// A FIT message with no definition before it, so it cannot be read.
    /// </summary>
    public const string FitUndefined = "Reason.FitUndefined";

    /// <summary>
    /// An activity with no positions in it.
    /// </summary>
    public const string FitActivityWithoutPosition = "Reason.FitActivityWithoutPosition";

    /// <summary>
    /// A course with no points: nothing to open as a track.
    /// </summary>
    public const string FitEmptyCourse = "Reason.FitEmptyCourse";

    /// <summary>
    /// A settings file: how a device behaves, not where it has been.
    /// </summary>
    public const string FitSettings = "Reason.FitSettings";

    /// <summary>
    /// A workout: what is to be done, not what was.
    /// </summary>
    public const string FitWorkout = "Reason.FitWorkout";

    /// <summary>
    /// Weight settings or a weight's history.
    /// </summary>
    public const string FitWeight = "Reason.FitWeight";

    /// <summary>
    /// A day's monitoring record: steps and rests, not an outing.
    /// </summary>
    public const string FitMonitoring = "Reason.FitMonitoring";

    /// <summary>
    /// An activity with no track in it.
    /// </summary>
    public const string FitNoTrack = "Reason.FitNoTrack";

    /// <summary>
    /// Something by that name is already there.
    /// </summary>
    public const string AlreadyExists = "Reason.AlreadyExists";

    /// <summary>
    /// Something by that name appeared while the work was being done.
    /// </summary>
    public const string AppearedWhileSeparating = "Reason.AppearedWhileSeparating";

    /// <summary>
    /// There is no outing folder where one was expected.
    /// </summary>
    public const string NoOutingFolder = "Reason.NoOutingFolder";

    /// <summary>
    /// There is nothing to export.
    /// </summary>
    public const string NothingToExport = "Reason.NothingToExport";

    /// <summary>
    /// Two outings in the same library with the identical folder name.
    /// </summary>
    public const string ExportClash = "Reason.ExportClash";

    /// <summary>
    /// A path that is not a folder where a family was expected: a family can be read
    /// and written only from a folder.
    /// </summary>
    public const string NotAFamily = "Reason.NotAFamily";

    /// <summary>
    /// A family with no spine track in it.
    /// </summary>
    public const string SpineWithoutTrack = "Reason.SpineWithoutTrack";

    /// <summary>
    /// A variant whose first point is not the spine's second, or whose last is not
    /// its penultimate: a variant joins, it never starts before or runs on past.
    /// </summary>
    public const string JunctionMoved = "Reason.JunctionMoved";

    /// <summary>
    /// A variant that does not keep to the spine closely enough to be one of its variants.
    /// </summary>
    public const string VariantLoose = "Reason.VariantLoose";

    /// <summary>
    /// Two variants that follow the same route both ways: an alternative the spine
    /// already had.
    /// </summary>
    public const string VariantsOverlap = "Reason.VariantsOverlap";

    /// <summary>
    /// A variant that is the same file as the spine.
    /// </summary>
    public const string IsTheSpine = "Reason.IsTheSpine";

    /// <summary>
    /// A file that is not a member of the family it was named for.
    /// </summary>
    public const string NotAVariant = "Reason.NotAVariant";

    /// <summary>
    /// A file that is not there at all.
    /// </summary>
    public const string NoSuchFile = "Reason.NoSuchFile";

    /// <summary>
    /// A folder that already holds a package with the name this one would get:
    /// nothing is overwritten silently.
    /// </summary>
    public const string ExportOver = "Reason.ExportOver";

    /// <summary>
    /// A folder that belongs to something else, not to this program.
    /// </summary>
    public const string ForeignRepository = "Reason.ForeignRepository";

    /// <summary>
    /// A library written by a program newer than this one.
    /// </summary>
    public const string NewerLibrary = "Reason.NewerLibrary";

    /// <summary>
    /// A Repository with no library in it: there is nothing of this program's
    /// to maintain there, and one is not created on the guess that there might
    /// be.
    /// </summary>
    public const string LibraryMissing = "Reason.LibraryMissing";

    /// <summary>
    /// A library that is there but cannot be read.
    /// </summary>
    public const string LibraryUnreadable = "Reason.LibraryUnreadable";

    /// <summary>
    /// An Import-repository aimed at a folder with nothing in it to adopt.
    /// </summary>
    public const string NothingToAdopt = "Reason.NothingToAdopt";

    // The router's reasons, for when the thing that should answer doesn't or can't.

    /// <summary>
    /// Carries what the router said itself, not a sentence of this program's.
    /// </summary>
    public const string RouterSaid = "Reason.RouterSaid";

    /// <summary>
    /// One of the router's own status pairs, passed along as it said it.
    /// </summary>
    public const string RouterStatus = "Reason.RouterStatus";

    /// <summary>
    /// The router cannot be reached, so there is nothing to ask.
    /// </summary>
    public const string RouterUnreachable = "Reason.RouterUnreachable";

    /// <summary>
    /// Routing was asked for with nothing to route with.
    /// </summary>
    public const string RoutingOff = "Reason.RoutingOff";
}
