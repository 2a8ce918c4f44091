/*
 * Serves in-memory byte arrays over HttpListener on a free loopback port. One background loop
 * answers requests one at a time and logs each one. It returns 404 for unknown paths, 206 with
 * Content-Range for "bytes=N-", and a full 200 when there is no Range header or IgnoreRange is
 * set.
 */
using System.Net;
using System.Net.Sockets;

namespace Installer.Setup.Tests;

/// <summary>A download server on 127.0.0.1 that serves byte arrays by path, honours "Range: bytes=N-" and records each request.</summary>
public sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public Dictionary<string, byte[]> Files { get; } = new();
    public List<string> Requests { get; } = [];
    public bool IgnoreRange { get; set; }
    public string Url { get; }

    public LoopbackServer()
    {
        // Port 0 lets the OS pick a free port, which is read back and then handed to HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/"; probe.Stop();
        _listener.Prefixes.Add(Url); _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext ctx;
            // Dispose closes the listener, which makes this throw and ends the loop.
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            var path = ctx.Request.Url!.AbsolutePath; var range = ctx.Request.Headers["Range"];
            // Logs "path" or "path bytes=8-", the forms the tests match.
            lock (Requests) Requests.Add(range is null ? path : path + " " + range);
            if (!Files.TryGetValue(path, out var body)) ctx.Response.StatusCode = 404;
            else
            {
                // "bytes=8-" becomes "8-" after the prefix, then 8 once the dash is trimmed.
                var from = range is null || IgnoreRange ? 0 : int.Parse(range["bytes=".Length..].TrimEnd('-'));
                // For a 20-byte body from 8: "bytes 8-19/20".
                if (range is not null && !IgnoreRange) { ctx.Response.StatusCode = 206; ctx.Response.AddHeader("Content-Range", $"bytes {from}-{body.Length - 1}/{body.Length}"); }
                // From 8 of 20 this is 12 bytes.
                ctx.Response.ContentLength64 = body.Length - from;
                await ctx.Response.OutputStream.WriteAsync(body.AsMemory(from));
            }
            ctx.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
