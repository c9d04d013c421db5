/*
 * Answers exactly one HTTP request on a loopback port with the given status and body. It keeps
 * that request's query and body for the test to inspect afterwards.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ScreenShotPro.Tests;

/// <summary>A one-answer HTTP server on 127.0.0.1 that records the request it got.</summary>
internal sealed class LocalHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Task _serving;

    public LocalHttpServer(int status, string body)
    {
        // Binding to port 0 lets the system pick a free port, which is read and then released so
        // that HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        // Only one context is awaited, so any later request gets no answer.
        _serving = Task.Run(async () =>
        {
            var context = await _listener.GetContextAsync();
            RequestQuery = context.Request.Url!.Query;
            using (var reader = new StreamReader(context.Request.InputStream)) RequestBody = await reader.ReadToEndAsync();
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        });
    }

    public string Url { get; }
    public string RequestQuery { get; private set; } = "";
    public string RequestBody { get; private set; } = "";

    public void Dispose()
    {
        // Closing the listener ends a GetContextAsync that never received a request. The wait
        // absorbs that fault and caps shutdown at two seconds.
        _listener.Close();
        try { _serving.Wait(TimeSpan.FromSeconds(2)); } catch (AggregateException) { }
    }
}
