#pragma warning disable CS8618
using System.Diagnostics.CodeAnalysis;

namespace GpxTool.Providers.Strings;

/// <summary>
/// Why something cannot be done, in one place. Any layer may raise it; only the boundary
/// turns it into words - in the user's language.
///
/// A program says why it refused with a throw, not with a return code:
/// something is either done or it is not, and when it isn't there was a reason. An
/// exception is that reason already in the shape the rest of the .NET world expects, so
/// it stops at the same boundaries and means the same thing everywhere.
/// </summary>
public class Refusal : Exception
{
    /// <summary>
    /// A refusal for the reason named by the key. The arguments fill in its `{0}` places.
    /// </summary>
    public Refusal(string key, params object[] arguments)
    {
        Key = key;
        Arguments = arguments;
    }

    /// <summary>
    /// A refusal with the exception that caused it. The cause travels with it, so
    /// nothing that caused it is swallowed, and its message is put after the refusal's
    /// own sentence.
    /// </summary>
    public Refusal(Exception cause, string key, params object[] arguments)
        : base(null, cause)
    {
        // Base is given a null message, so the base's own message is never used; Message is
        // computed from Key instead.
        Key = key;
        Arguments = arguments;
    }

    /// <summary>
    /// Which sentence this was, for the boundary's telling it.
    /// </summary>
    public string Key { get; }

    /// <summary>
    /// What the sentence needs to be a sentence: a file's name, a number, what the
    /// router answered.
    /// </summary>
    public object[] Arguments { get; }

    /// <summary>
    /// The sentence itself, in English, with the cause's message in parentheses after it
    /// when there is a cause. A caller that wants the person's language asks `Explaining`.
    ///
    /// Computed rather than kept, so the sentence and the boundary's agree for as long
    /// as both exist.
    /// </summary>
    public override string Message
    {
        get
        {
            // Formatted with the English table every time it is read, never the user's culture, so
            // logs and traces read alike wherever the program runs; an unknown key gives "!key!"
            // here too.
            string whatItSaid = English.Format(Key, Arguments);
            // A cause's message goes in parentheses after the sentence, so the cause's text is
            // never lost.
            return InnerException is { } cause
                ? whatItSaid + " (" + cause.Message + ")"
                : whatItSaid;
        }
    }

    /// <summary>
    /// Static, so every refusal shares one English table; "en" is a neutral culture and lookups
    /// fall back to the neutral resources when no English table exists.
    /// </summary>
    private static readonly IStrings English = new ResourceStrings(System.Globalization.CultureInfo.GetCultureInfo("en"));
}
