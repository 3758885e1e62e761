using GpxTool.Providers.Strings;

namespace GpxTool.Providers.Routing;

/// <summary>
/// Any reason a route could be unavailable: the server could not be reached at
/// all, or it answered with something other than a routed answer.
/// </summary>
public sealed class RoutingException : Refusal
{
    /// <summary>
    /// The key names a message and the arguments fill it, in the order the message expects.
    /// </summary>
    public RoutingException(string key, params object[] arguments)
        : base(key, arguments)
    { }

    /// <summary>
    /// The same as above, but it keeps the underlying failure as the cause.
    /// </summary>
    public RoutingException(Exception cause, string key, params object[] arguments)
        : base(cause, key, arguments)
    { }
}
