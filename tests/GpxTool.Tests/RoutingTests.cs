/*
 * Runs BRouter against a local Listener. Waypoints go out as longitude,latitude pairs joined by
 * bars, with the profile and the geojson format, and the returned coordinates come back as
 * latitude-first pairs. Error statuses, empty or non-JSON bodies and an unreachable server all
 * surface as RoutingException carrying a reason key and arguments.
 */
using System.Globalization;
using System.Text;
using GpxTool.Providers.Routing;
using GpxTool.Providers.Strings;
using Xunit;

namespace GpxTool.Tests;

public class BRouterTests
{
    private static readonly (double Lat, double Lon)[] Three = [(47.25, 10.5), (47.3, 10.55), (47.35, 10.5)];

    private static (int, byte[]) Text(int status, string text) => (status, Encoding.UTF8.GetBytes(text));

    private static RoutingException Refused(Listener server) =>
        Assert.Throws<RoutingException>(() => new BRouter(new HttpClient(), server.Address + "brouter", "trekking")
            .Route(Three, CancellationToken.None).GetAwaiter().GetResult());

    [Fact]
    public void A_route_is_asked_longitude_first_and_comes_back_latitude_first()
    {
        using var server = new Listener((request, _) => Text(200,
            "{\"features\":[{\"geometry\":{\"coordinates\":[[10.5,47.25,500],[10.52,47.27],[10.5,47.35]]}}]}"));
        var culture = CultureInfo.CurrentCulture;
        // German culture writes decimals with a comma, so passing here shows numbers are formatted
        // and parsed independently of culture. The finally restores the culture for other tests.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        try
        {
            var router = new BRouter(new HttpClient(), server.Address + "brouter/", "MTB light");
            var route = router.Route(Three, CancellationToken.None).GetAwaiter().GetResult();
            // The 500 in the first position is dropped, since only the first two numbers of each
            // position are used.
            Assert.Equal([(47.25, 10.5), (47.27, 10.52), (47.35, 10.5)], route);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }

        // The trailing slash of the configured URL is gone from the request path, and the
        // profile's space survives unescaping.
        Assert.Equal("/brouter?lonlats=10.5,47.25|10.55,47.3|10.5,47.35&profile=MTB light&alternativeidx=0&format=geojson",
            Uri.UnescapeDataString(server.Requests.Single()));
    }

    [Fact]
    public void A_refusing_or_unreadable_router_is_a_routing_refusal()
    {
        using (var said = new Listener((_, _) => Text(400, " no route found \n")))
        {
            var refusal = Refused(said);
            // The router's message is trimmed and given as the second argument.
            Assert.Equal((Reasons.RouterSaid, "no route found"), (refusal.Key, refusal.Arguments[1]));
        }

        using (var status = new Listener((_, _) => Text(503, "")))
        {
            var refusal = Refused(status);
            Assert.Equal(Reasons.RouterStatus, refusal.Key);
            // The arguments are the URL, the status code and the profile, in that order.
            Assert.Equal([status.Address + "brouter", 503, "trekking"], refusal.Arguments);
        }

        using (var garbled = new Listener((_, _) => Text(200, "{\"features\":[]}")))
            Assert.Equal(Reasons.RouterSaid, Refused(garbled).Key);
        using (var html = new Listener((_, _) => Text(200, "<html/>")))
            Assert.NotNull(Refused(html).InnerException);
        // Disposing before use leaves a port where nothing listens, giving the unreachable case.
        var gone = new Listener((_, _) => Text(200, ""));
        gone.Dispose();
        Assert.Equal(Reasons.RouterUnreachable, Refused(gone).Key);

        // A single point is an argument error, not a routing refusal, so it is rejected without
        // ever reaching port 1.
        Assert.Throws<ArgumentException>(() => new BRouter(new HttpClient(), "http://127.0.0.1:1/", "mtb")
            .Route([(1, 1)], CancellationToken.None).GetAwaiter().GetResult());
    }
}
