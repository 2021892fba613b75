/*
 * Serves files from one local folder over HTTP on a loopback port picked at start. Start binds the
 * listener and runs an accept loop in the background. Each accepted request is handled on the
 * thread pool: its URL path is resolved beneath the folder and answered with 403, 404 or 200 plus
 * the file's bytes. Stop cancels the loop and stops the listener, and Dispose also releases both.
 */
using System.IO;
using System.Net;

namespace Norrebex.UI.Views;

sealed class EditorFileServer : IDisposable
{
    HttpListener? _listener;
    CancellationTokenSource? _cts;
    /// <summary>
    /// Read on each request, so SetFolder changes which folder later requests are served from.
    /// </summary>
    string _folderPath = string.Empty;

    internal int Port { get; private set; }

    internal void SetFolder(string folderPath) => _folderPath = folderPath;

    internal void Start()
    {
        _listener = new HttpListener();
        Port = FindFreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        _cts = new CancellationTokenSource();
        // Not awaited: Start returns at once while the loop runs until Stop.
        _ = ServeAsync(_cts.Token);
    }

    internal void Stop()
    {
        _cts?.Cancel();
        _listener?.Stop();
    }

    internal void Dispose() => DisposeCore();
    void IDisposable.Dispose() => DisposeCore();

    void DisposeCore()
    {
        Stop();
        _cts?.Dispose();
        _cts = null;
        ((IDisposable?)_listener)?.Dispose();
        // Nulled after release so a second dispose finds nothing left to release.
        _listener = null;
    }

    async Task ServeAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = await _listener!.GetContextAsync();
            }
            catch
            {
                // listener was stopped or the async accept faulted — either way
                // there is nothing left to serve
                break;
            }
            // A slow file read doesn't hold up the next accept; ct only prevents tasks that
            // haven't started yet.
            _ = Task.Run(() => HandleRequest(ctx), ct);
        }
    }

    void HandleRequest(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var resp = ctx.Response;

        try
        {
            var filePath = ResolveServedPath(_folderPath, req.Url!.AbsolutePath);
            if (filePath is null)
            {
                resp.StatusCode = 403;
                resp.Close();
                return;
            }
            if (!File.Exists(filePath))
            {
                resp.StatusCode = 404;
                resp.Close();
                return;
            }

            var mime = GetMimeType(filePath);
            // The whole file is read first so ContentLength64 can be set before any bytes are
            // written.
            var bytes = File.ReadAllBytes(filePath);

            resp.StatusCode = 200;
            resp.ContentType = mime;
            resp.ContentLength64 = bytes.Length;
            resp.OutputStream.Write(bytes, 0, bytes.Length);
        }
        catch
        {
            // The status may already have been sent by this point, so TrySetStatus tolerates that.
            TrySetStatus(resp, 500);
        }
        finally
        {
            // Runs after the early 403/404 returns too, ending every response.
            CloseQuietly(resp);
        }
    }

    // The response may already be committed (headers/status sent to the client) when the
    // 500/close fails; nothing safe left to do in that window.
    internal static void TrySetStatus(HttpListenerResponse resp, int status)
    {
        try { resp.StatusCode = status; }
        catch (InvalidOperationException) { }
    }

    internal static void CloseQuietly(HttpListenerResponse resp)
    {
        try { resp.Close(); }
        catch (InvalidOperationException) { }
    }

    // Resolves a request URL path to a file beneath root, or null when the (percent-decoded)
    // path escapes it. An unchecked Path.Combine(root, url) would let "../" climb
    // out of the served folder — HttpListener doesn't canonicalize that for us.
    internal static string? ResolveServedPath(string folderPath, string urlAbsolutePath)
    {
        // Example: with root /data/notes, "/%2E%2E/secret.txt" decodes to "../secret.txt",
        // resolves to /data/secret.txt, fails the prefix check and returns null.
        var relPath = Uri.UnescapeDataString(urlAbsolutePath).TrimStart('/');
        var root = Path.GetFullPath(folderPath);
        string filePath;
        try
        {
            filePath = Path.GetFullPath(Path.Combine(root, relPath.Replace('/', Path.DirectorySeparatorChar)));
        }
        catch (ArgumentException)
        {
            return null;
        }

        // Appending the separator stops a sibling such as /data/notes2 from passing as inside
        // /data/notes; a request for the root itself also fails and gets 403.
        var rootWithSep = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
        return filePath.StartsWith(rootWithSep, StringComparison.Ordinal) ? filePath : null;
    }

    internal static string GetMimeType(string path)
    {
        var mime = MimeTypeHelper.Guess(path);
        // Only HTML gets an explicit UTF-8 charset; other types pass through unchanged.
        return mime == "text/html" ? "text/html; charset=utf-8" : mime;
    }

    static int FindFreePort()
    {
        // Port 0 lets the OS choose a free loopback port, and the listener is stopped so
        // HttpListener can bind that port.
        using var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }
}
