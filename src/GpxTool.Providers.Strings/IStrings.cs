using System.Globalization;

namespace GpxTool.Providers.Strings;

/// <summary>
/// The texts the program says, by name, in the language it was opened in.
///
/// One shape, not one shape per tongue: a view that is told `IStrings` cannot
/// tell which language it has, which a view that reads a resource set named
/// for one can.
/// </summary>
public interface IStrings
{
    /// <summary>
    /// The sentence this name stands for, in the user's language. A name nobody
    /// has an answer to comes back marked as missing, so a missing
    /// sentence is visible and the program does not die of it.
    /// </summary>
    string this[string key] { get; }

    /// <summary>
    /// `this[key]` with the sentence's places filled in.
    ///
    /// The arguments are the program's: a file's name, a count, the location
    /// that was asked for.
    /// </summary>
    string Format(string key, params object[] arguments);

    /// <summary>
    /// The culture the sentences come from, for the dates and numbers that
    /// surround them: one language for both.
    /// </summary>
    CultureInfo Culture { get; }
}
