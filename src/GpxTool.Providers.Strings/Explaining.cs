using System.Diagnostics.CodeAnalysis;

namespace GpxTool.Providers.Strings;

/// <summary>
/// Telling someone what went wrong, in their language.
/// </summary>
public static class Explaining
{
    /// <summary>
    /// A refusal's sentence in the user's language; any other exception is told as
    /// what the system said, with its own message.
    /// </summary>
    public static string Explain(this IStrings strings, Exception e)
        => e is Refusal refused
           ? strings.Format(refused.Key, refused.Arguments)
           : strings.Format(Reasons.SystemSaid, e.Message);
}
