// Stand-in for the plugin registry server, which can't be had here. Usage:
//   dotnet run --project stubs/PluginRegistry -- <folder> [port]
// and point Norrebex at it with NORREBEX_PLUGIN_REGISTRY=http://127.0.0.1:<port>/registry.json.
using Norrebex.Stubs.PluginRegistry;

if (args.Length == 0 || !Directory.Exists(args[0]))
{
    Console.Error.WriteLine("Usage: PluginRegistry <folder> [port]");
    return 1;
}

using var server = new RegistryServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 0);
server.Start();
Console.WriteLine($"Plugin registry stand-in serving {Path.GetFullPath(args[0])} at {server.Address} (Ctrl+C stops it)");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
