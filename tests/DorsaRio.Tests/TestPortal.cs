/*
 * Runs a small local HTTP server that replaces the real portal for the duration of a test. The
 * constructor finds a free loopback port, starts an HttpListener on it and points
 * DORSARIO_PORTAL_URL at it. A background loop records each request and replies with what the
 * test's answer function returns for the path. Dispose clears the variable and closes the
 * listener, which ends the loop.
 */
using System.Net;
using System.Net.Sockets;

namespace DorsaRio.Tests;

/// <summary>
/// The tests' own portal: an HttpListener on 127.0.0.1 that DORSARIO_PORTAL_URL
/// points at while it lives. It records each request and answers it with the test's reply.
/// </summary>
sealed class TestPortal : IDisposable
{
    readonly HttpListener _listener = new();

    /// <summary>
    /// Each entry holds the path, the device headers and the body. The loop adds entries under a
    /// lock on this list.
    /// </summary>
    public List<(string Path, string? DeviceId, string? DeviceSecret, string Body)> Requests { get; } = new();

    public string Url { get; }

    public TestPortal(Func<string, (int Status, string Body)> answer)
    {
        // Binding to port 0 lets the system pick a free port. The probe is stopped so HttpListener
        // can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        Environment.SetEnvironmentVariable("DORSARIO_PORTAL_URL", Url);
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                // GetContextAsync throws once the listener is closed, and that ends the loop.
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                var request = context.Request;
                // The body is read in full before the reply is chosen, so tests can inspect it.
                string body = await new StreamReader(request.InputStream).ReadToEndAsync();
                lock (Requests)
                    Requests.Add((request.Url!.AbsolutePath, request.Headers["X-Device-Id"], request.Headers["X-Device-Secret"], body));
                // The reply depends only on the request path.
                var (status, reply) = answer(request.Url.AbsolutePath);
                context.Response.StatusCode = status;
                await context.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(reply));
                context.Response.Close();
            }
        });
    }

    public void Dispose()
    {
        // Clearing the variable stops later code from calling a portal that is already closed.
        Environment.SetEnvironmentVariable("DORSARIO_PORTAL_URL", null);
        _listener.Close();
    }
}
