/*
 * Serves HTTP on a loopback port found at construction. Each request's body is read in full, its
 * raw URL is added to Requests, and the status and bytes returned by the answer function are sent
 * back. Tests point clients at Address and read Requests afterwards.
 */
using System.Net;
using System.Net.Sockets;

namespace GpxTool.Tests;

/// <summary>An HTTP server on 127.0.0.1, on a free port, answering every request with what it is told.</summary>
internal sealed class Listener : IDisposable
{
    private readonly HttpListener _listener = new();

    public Listener(Func<HttpListenerRequest, byte[], (int Status, byte[] Body)> answer)
    {
        // Port 0 makes the system pick a free port. The probe is started only to learn that number
        // for HttpListener's prefix, then stopped.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Address = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
        probe.Stop();
        _listener.Prefixes.Add(Address.ToString());
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                using var body = new MemoryStream();
                await context.Request.InputStream.CopyToAsync(body);
                // The URL is recorded before the reply is written, so a client that has its
                // response can already find its request in Requests.
                Requests.Add(context.Request.RawUrl!);
                var (status, reply) = answer(context.Request, body.ToArray());
                context.Response.StatusCode = status;
                await context.Response.OutputStream.WriteAsync(reply);
                context.Response.Close();
            }
        });
    }

    public Uri Address { get; }

    public List<string> Requests { get; } = [];

    public void Dispose() => _listener.Close();
}
