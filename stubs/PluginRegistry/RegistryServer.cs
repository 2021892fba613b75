// Stand-in for the plugin registry server, which can't be had here: it serves the files of one
// folder (the registry list, e.g. registry.json, and the plugin files it names) over HTTP on
// 127.0.0.1 only.
using System.Net;
using System.Net.Sockets;

namespace Norrebex.Stubs.PluginRegistry;

/// <summary>Serves the files of <c>folder</c> at <see cref="Address"/> until disposed.</summary>
public sealed class RegistryServer : IDisposable
{
    private readonly string _root;
    private readonly HttpListener _listener = new();

    /// <param name="port">0 takes a free port.</param>
    public RegistryServer(string folder, int port = 0)
    {
        _root = Path.GetFullPath(folder);
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Address = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(Address.ToString());
    }

    public Uri Address { get; }

    public void Start()
    {
        _listener.Start();
        _ = ServeAsync();
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Serve(context));
        }
    }

    private void Serve(HttpListenerContext context)
    {
        using var response = context.Response;
        var path = Path.GetFullPath(Path.Combine(_root, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/')));
        if (!path.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(path))
        {
            response.StatusCode = 404;
            return;
        }
        var bytes = File.ReadAllBytes(path);
        response.ContentType = path.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "application/json" : "application/octet-stream";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
    }
}
