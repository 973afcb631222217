/*
 * Lets tests serve byte arrays over HTTP on the loopback interface and count requests. The
 * constructor finds a free port with a temporary TcpListener and starts an HttpListener on it. It
 * then runs one background loop that answers requests one at a time until Dispose closes the
 * listener and GetContextAsync throws.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace FendeLin.Tests;

// Serves in-memory files on 127.0.0.1 at a free port; each status code queued in Failures
// answers one request before the files are served again.
internal sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private int _requests;

    public Dictionary<string, byte[]> Files { get; } = new();
    public Queue<int> Failures { get; } = new();
    public string BaseUrl { get; }
    /// <summary>
    /// A volatile read, because the counter is incremented on the background loop's thread.
    /// </summary>
    public int Requests => Volatile.Read(ref _requests);

    public LoopbackServer()
    {
        // Port 0 lets the OS choose a free port; the probe is stopped so that HttpListener can
        // bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();

        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public void Add(string path, string text) => Files[path] = Encoding.UTF8.GetBytes(text);

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }

            // The request is counted before the response is closed, so a test that has awaited its
            // response already sees the new count.
            Interlocked.Increment(ref _requests);
            int failure;
            // Locked because a test may enqueue failures while the loop dequeues them.
            lock (Failures)
                failure = Failures.Count > 0 ? Failures.Dequeue() : 0;

            // The path is unescaped, so Files keys use plain characters; a request for
            // big%20file.pak matches "/game/data/big file.pak".
            var path = Uri.UnescapeDataString(ctx.Request.Url!.AbsolutePath);
            if (failure == 0 && Files.TryGetValue(path, out var body))
            {
                // HttpListener needs the length before any body is written in order to send a
                // fixed-length response.
                ctx.Response.ContentLength64 = body.Length;
                await ctx.Response.OutputStream.WriteAsync(body);
            }
            else
            {
                // A queued status wins even over an existing file; otherwise an unknown path gets
                // 404.
                ctx.Response.StatusCode = failure != 0 ? failure : 404;
            }
            ctx.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
