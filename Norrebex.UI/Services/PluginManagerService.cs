using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;

namespace Norrebex.UI.Services;

/// <summary>
/// Installs, updates and uninstalls plugins from the plugin registry: a JSON list of
/// <see cref="PluginRegistryEntry"/> at an address the user sets (environment variable
/// <see cref="RegistryVariable"/>, else the first line of <see cref="RegistrySettingFile"/> in the
/// data folder). Plugins are only loaded at start-up, so every change here needs a restart.
/// </summary>
internal sealed class PluginManagerService
{
    internal const string RegistryVariable = "NORREBEX_PLUGIN_REGISTRY";
    internal const string RegistrySettingFile = "plugin-registry.url";
    /// <summary>The entry a plugin was installed from, kept in the plugin's folder.</summary>
    internal const string RecordFile = "plugin.json";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(2) };
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

    private readonly string _dataDir;

    public PluginManagerService(string dataDir)
    {
        _dataDir = dataDir;
        PluginsDirectory = PluginHost.PluginsDirectory(dataDir);
    }

    internal string PluginsDirectory { get; }

    /// <summary>True once a plugin was installed, updated or uninstalled since the program started.</summary>
    internal bool RestartRequired { get; private set; }

    /// <summary>The program's version, against which <see cref="PluginRegistryEntry.MinHostVersion"/> is checked.</summary>
    internal static Version HostVersion { get; } = typeof(App).Assembly.GetName().Version ?? new Version(0, 0);

    /// <summary>The registry's address, or null when none is set.</summary>
    internal Uri? RegistryAddress
    {
        get
        {
            var value = Environment.GetEnvironmentVariable(RegistryVariable);
            var file = Path.Combine(_dataDir, RegistrySettingFile);
            if (string.IsNullOrWhiteSpace(value) && File.Exists(file))
                value = File.ReadLines(file).FirstOrDefault();
            return Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var uri) ? uri : null;
        }
    }

    /// <summary>The registry's entries; throws when no registry is set or it can't be read.</summary>
    internal async Task<IReadOnlyList<PluginRegistryEntry>> GetRegistryAsync(CancellationToken cancel = default)
    {
        var address = RegistryAddress ?? throw new InvalidOperationException(
            $"No plugin registry is set ({RegistryVariable} or {RegistrySettingFile}).");
        await using var body = await Http.GetStreamAsync(address, cancel);
        var entries = await JsonSerializer.DeserializeAsync<List<PluginRegistryEntry>>(body, Json, cancel) ?? [];
        return [.. entries.Where(e => IsValidDll(e.Dll))];
    }

    /// <summary>The installed plugins, as recorded when they were installed.</summary>
    internal IReadOnlyList<PluginRegistryEntry> GetInstalled()
    {
        if (!Directory.Exists(PluginsDirectory)) return [];
        return [.. Directory.GetDirectories(PluginsDirectory)
            .Select(folder => Path.Combine(folder, RecordFile))
            .Where(File.Exists)
            .Select(ReadRecord)
            .OfType<PluginRegistryEntry>()];
    }

    /// <summary>
    /// Installed plugins the registry has a newer version of. Empty when nothing is installed or no
    /// registry is set; a registry that can't be read throws (<see cref="UpdateNotice"/> logs it).
    /// </summary>
    internal async Task<IReadOnlyList<PluginRegistryEntry>> GetAvailableUpdatesAsync(CancellationToken cancel = default)
    {
        var installed = GetInstalled();
        if (installed.Count == 0 || RegistryAddress is null) return [];
        var registry = await GetRegistryAsync(cancel);
        return [.. registry.Where(e => HostSupports(e)
            && installed.Any(i => string.Equals(i.Folder, e.Folder, StringComparison.OrdinalIgnoreCase) && IsNewer(e.Version, i.Version)))];
    }

    /// <summary>True when <paramref name="candidate"/> is a later version than <paramref name="current"/>.</summary>
    internal static bool IsNewer(string candidate, string current)
    {
        if (Version.TryParse(candidate, out var a) && Version.TryParse(current, out var b))
            return a > b;
        // Versions that aren't dotted numbers can only be told apart, not ordered.
        return !string.Equals(candidate, current, StringComparison.OrdinalIgnoreCase);
    }

    internal static bool HostSupports(PluginRegistryEntry entry) =>
        string.IsNullOrWhiteSpace(entry.MinHostVersion)
        || !Version.TryParse(entry.MinHostVersion, out var needed)
        || HostVersion >= needed;

    /// <summary>
    /// Downloads the entry's plugin and puts it into its folder, replacing an installed version.
    /// The new files are gathered beside the plugins and moved in only once complete, so a failed
    /// download leaves the installed version as it was.
    /// </summary>
    internal async Task InstallAsync(PluginRegistryEntry entry, Action<PluginInstallPhase, double>? progress = null,
        CancellationToken cancel = default)
    {
        if (!IsValidDll(entry.Dll)) throw new InvalidDataException($"Bad plugin assembly name \"{entry.Dll}\".");
        var registry = RegistryAddress ?? throw new InvalidOperationException("No plugin registry is set.");
        var source = new Uri(registry, entry.Url);
        Directory.CreateDirectory(PluginsDirectory);
        var work = Path.Combine(PluginsDirectory, "." + entry.Folder + "-" + Guid.NewGuid().ToString("N"));
        var download = work + ".download";
        try
        {
            progress?.Invoke(PluginInstallPhase.Downloading, 0);
            await DownloadAsync(source, download, p => progress?.Invoke(PluginInstallPhase.Downloading, p), cancel);

            progress?.Invoke(PluginInstallPhase.Installing, 0);
            var dllName = entry.Dll[(entry.Folder.Length + 1)..];
            if (IsZip(download))
                ZipFile.ExtractToDirectory(download, work);
            else
            {
                Directory.CreateDirectory(work);
                File.Copy(download, Path.Combine(work, dllName));
            }
            if (!File.Exists(Path.Combine(work, dllName)))
                throw new InvalidDataException($"The download holds no {dllName}.");
            await File.WriteAllTextAsync(Path.Combine(work, RecordFile), JsonSerializer.Serialize(entry, Json), cancel);

            var target = Path.Combine(PluginsDirectory, entry.Folder);
            if (Directory.Exists(target)) Directory.Delete(target, recursive: true);
            Directory.Move(work, target);
            RestartRequired = true;
            progress?.Invoke(PluginInstallPhase.Installing, 1);
        }
        finally
        {
            if (File.Exists(download)) File.Delete(download);
            if (Directory.Exists(work)) Directory.Delete(work, recursive: true);
        }
    }

    /// <summary>Deletes the plugin's folder; the running copy stays loaded until the restart.</summary>
    internal void Uninstall(PluginRegistryEntry entry)
    {
        if (!IsValidDll(entry.Dll)) throw new InvalidDataException($"Bad plugin assembly name \"{entry.Dll}\".");
        var folder = Path.Combine(PluginsDirectory, entry.Folder);
        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        RestartRequired = true;
    }

    /// <summary>"Folder/File.dll", each part a plain name, so nothing lands outside the plugins folder.</summary>
    private static bool IsValidDll(string? dll)
    {
        var parts = (dll ?? "").Split('/');
        return parts.Length == 2
            && parts.All(p => p.Length > 0 && p.Trim('.').Length > 0 && p.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && p.IndexOfAny(['\\', '/', ':']) < 0)
            && !parts[0].StartsWith('.')
            && parts[1].EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
    }

    private static PluginRegistryEntry? ReadRecord(string path)
    {
        try { return JsonSerializer.Deserialize<PluginRegistryEntry>(File.ReadAllText(path), Json); }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            AppPaths.Log($"Plugin record {path} could not be read", ex);
            return null;
        }
    }

    private static async Task DownloadAsync(Uri source, string path, Action<double> progress, CancellationToken cancel)
    {
        using var response = await Http.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, cancel);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength;
        await using var input = await response.Content.ReadAsStreamAsync(cancel);
        await using var output = File.Create(path);
        var buffer = new byte[81920];
        long done = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, cancel)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), cancel);
            done += read;
            if (total > 0) progress((double)done / total.Value);
        }
    }

    private static bool IsZip(string path)
    {
        using var file = File.OpenRead(path);
        Span<byte> head = stackalloc byte[4];
        return file.Read(head) == 4 && head[0] == (byte)'P' && head[1] == (byte)'K' && head[2] == 3 && head[3] == 4;
    }
}
