using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using GpxTool.Providers.Strings;

namespace GpxTool.Providers.Routing;

/// <summary>
/// BRouter, the router the bicycle people use. Routes are computed on the
/// configured server with the configured profile and come back as GeoJSON.
/// </summary>
public sealed class BRouter
{
    private readonly HttpClient _http;
    private readonly string _server;
    private readonly string _profile;

    public BRouter(HttpClient http, string server, string profile)
    {
        _http = http;
        _server = server;
        _profile = profile;
    }

    /// <summary>The base URL the routes are computed against.</summary>
    public string Server => _server;

    /// <summary>The routing profile in force.</summary>
    public string Profile => _profile;

    /// <summary>
    /// The routing profiles BRouter ships with.
    /// </summary>
    public static readonly IReadOnlyList<string> Profiles =
    [
        "mtb", "MTB_SB_light", "trekking-steep", "hiking-mountain", "gravel",
        "trekking", "shortest"
    ];

    /// <summary>
    /// The route through the points, in the caller's order. BRouter takes
    /// and returns coordinates longitude-first, the rest of the codebase is
    /// latitude-first, so the swap is done here in both directions.
    /// </summary>
    public async Task<IReadOnlyList<(double Lat, double Lon)>> Route(
        IReadOnlyList<(double Lat, double Lon)> via, CancellationToken cancel)
    {
        if (via.Count < 2)
        {
            throw new ArgumentException("A route needs two points at least.",
                nameof(via));
        }

        // Each point is written longitude first with up to seven decimals and the invariant
        // culture, so a comma locale cannot turn the decimal point into a second field separator.
        // For example, (47.5, 8.25) becomes "8.25,47.5".
        string line = string.Join('|', via.Select(p =>
            string.Create(CultureInfo.InvariantCulture,
                $"{p.Lon:0.#######},{p.Lat:0.#######}")));
        // A trailing slash is trimmed before the query is appended. The profile is escaped, but
        // the coordinate list is passed as it stands.
        string query = $"{_server.TrimEnd('/')}?lonlats={line}" +
            $"&profile={Uri.EscapeDataString(_profile)}" +
            "&alternativeidx=0&format=geojson";

        HttpResponseMessage reply;
        try
        {
            reply = await _http.GetAsync(query, cancel);
        }
        catch (HttpRequestException ex)
        {
            // The server could not be reached at all.
            throw new RoutingException(ex, Reasons.RouterUnreachable, _server);
        }

        using var response = reply;

        // The body is read before the status is checked, because an error reply may carry the
        // router's own message.
        string body = await response.Content.ReadAsStringAsync(cancel);

        // A non-2xx reply with a body carries the router's own message; an
        // empty one leaves only the status to report.
        if (!response.IsSuccessStatusCode)
        {
            string text = body.Trim();
            throw text.Length > 0
                ? new RoutingException(Reasons.RouterSaid, _server, text)
                : new RoutingException(
                    Reasons.RouterStatus, _server, (int)response.StatusCode,
                    _profile);
        }

        try
        {
            using var json = JsonDocument.Parse(body);

            // Only the first feature's geometry is read. A missing key, an empty features array or
            // a wrong element kind throws, and the catch below turns that into a routing refusal.
            var coordinates = json.RootElement.GetProperty("features")[0]
                .GetProperty("geometry").GetProperty("coordinates");
            // Each coordinate arrives as [lon, lat] and may carry an elevation third, which is
            // dropped. The pair is flipped back to latitude-first here.
            return [.. coordinates.EnumerateArray()
                .Select(c => (Lat: c[1].GetDouble(), Lon: c[0].GetDouble()))];
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException
                                   or IndexOutOfRangeException
                                   or InvalidOperationException)
        {
            // The router answered, so what it said is passed along.
            throw new RoutingException(ex,
                Reasons.RouterSaid, _server, body.Trim());
        }
    }
}
