using System.Globalization;
using System.Resources;

namespace GpxTool.Providers.Strings;

/// <summary>
/// The implementation: the string tables of this assembly's `Strings` resources, behind
/// `IStrings`. A key with no resource comes back as the key between exclamation marks.
/// </summary>
public sealed class ResourceStrings : IStrings
{
    /// <summary>
    /// The base name must match the embedded resource's full name, namespace included, or every key
    /// reads as missing.
    /// </summary>
    private static readonly ResourceManager Resources = new(
        "GpxTool.Providers.Strings.Strings", typeof(ResourceStrings).Assembly);

    public ResourceStrings(CultureInfo? culture = null)
    {
        // Taken once at construction, so a later change to the thread's UI culture does not reach
        // this instance.
        Culture = culture ?? CultureInfo.CurrentUICulture;
    }

    public CultureInfo Culture { get; }

    public string this[string key]
        => Resources.GetString(key, Culture) ?? Missing(key);

    public string Format(string key, params object[] arguments)
    {
        string? pattern = Resources.GetString(key, Culture);
        // A missing key is returned without formatting, so its arguments are dropped rather than
        // thrown on.
        return pattern is null ? Missing(key) : string.Format(Culture, pattern, arguments);
    }

    private static string Missing(string key) => "!" + key + "!";
}
