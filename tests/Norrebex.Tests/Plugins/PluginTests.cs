/*
 * Each test builds the program's services over a TestData folder, copies the built test plugin
 * into the plugins directory and lets PluginHost discover and load it. It then checks the plugin's
 * effects through the services: the note it writes, the badge on its tab, and its data carried
 * through export and import. The last test serves a plugin zip and registry list from a local
 * RegistryServer and drives PluginManagerService through install, update check and uninstall.
 * Start copies without overwrite, so it can run only once per data folder.
 */
using System.IO.Compression;
using Norrebex.Core.Export;
using Norrebex.Core.Services;
using Norrebex.Plugins;
using Norrebex.Stubs.PluginRegistry;
using Norrebex.UI.Services;

namespace Norrebex.Tests.Plugins;

/// <summary>
/// The plugin host and manager with the test plugin (tests/Norrebex.Tests.Plugin), whose assembly
/// also holds a plugin that fails to start.
/// </summary>
public sealed class PluginTests
{
    const string Folder = "Norrebex.Tests.Plugin";
    static readonly string PluginDll = Path.Combine(AppContext.BaseDirectory, Folder + ".dll");

    /// <summary>The program's services over the data, with the test plugin installed and loaded.</summary>
    static (PluginHost Host, PluginAwareProjectService Projects) Start(TestData data)
    {
        // The plugin goes in a subfolder named after its assembly, inside the folder PluginHost
        // scans.
        var folder = Directory.CreateDirectory(Path.Combine(PluginHost.PluginsDirectory(data.Directory), Folder)).FullName;
        File.Copy(PluginDll, Path.Combine(folder, Folder + ".dll"));
        return Load(data);
    }

    /// <summary>The program's services over the data, with the plugins installed there loaded.</summary>
    static (PluginHost Host, PluginAwareProjectService Projects) Load(TestData data)
    {
        var bus = new NorrebexEventBus();
        // One event bus is shared by the project service and the host, so plugins receive the
        // events the services raise. The adapters give plugins access to projects and search.
        var projects = new PluginAwareProjectService(data.Db.MainConnection, data.Db.ArchiveConnection, bus, data.History);
        var search = new SearchService(data.Db.MainConnection, data.Db.ArchiveConnection, projects);
        var host = new PluginHost(data.Directory, bus, new ProjectOperationsAdapter(projects), new SearchOperationsAdapter(search));
        // Discovery runs with the "en" language code.
        host.DiscoverAndLoad("en");
        return (host, projects);
    }

    /// <summary>
    /// Expects exactly one tab provider and casts it to ITaskTabBadge; the cast fails if the
    /// provider does not implement it.
    /// </summary>
    static int? Badge(PluginHost host, int taskId) => ((ITaskTabBadge)Assert.Single(host.TabProviders).Provider).GetBadgeCount(taskId);

    [Fact]
    public void LoadedPlugin_GetsEventsAndTab_UntilShutdown_AndTheFailingOneIsSkipped()
    {
        using var data = new TestData();
        var (host, projects) = Start(data);
        var projectId = projects.CreateProject("🧩", "Alpha");

        var task = projects.CreateTask(projectId, "Watched");

        // The failing plugin registered a tab and subscribed to TaskCreated too; only the loaded
        // one's tab and note are there.
        Assert.Equal("test-plugin", Assert.Single(host.TabProviders).Provider.TabId);
        Assert.Equal("<p>Seen by the test plugin</p>", projects.GetTaskNotes(task));
        // The badge reads 1 after one creation; in the package test, a create and a rename give 2.
        Assert.Equal(1, Badge(host, task));

        // After ShutdownAll the plugin no longer reacts: its tab is gone and a newly created task
        // gets no note.
        host.ShutdownAll();
        var later = projects.CreateTask(projectId, "After shutdown");

        Assert.Empty(host.TabProviders);
        Assert.True(string.IsNullOrEmpty(projects.GetTaskNotes(later)));
    }

    [Fact]
    public void PluginData_TravelsInThePackage()
    {
        using var source = new TestData();
        var (sourceHost, projects) = Start(source);
        var projectId = projects.CreateProject("🧩", "Alpha");
        var task = projects.CreateTask(projectId, "Counted");
        projects.RenameTask(task, "Counted twice", null);
        var path = Path.Combine(source.Directory, "alpha.and");
        // The exporter and the importer are given the host's project porters, which carry the
        // plugin's data in and out of the package.
        new ProjectExporter(source.Db.MainConnection, source.Db.ArchiveConnection, source.Db.ProfilesConnection, source.History,
            "Norrebex test", [.. sourceHost.ProjectPorters]).Export(projectId, archived: false, path);

        using var target = new TestData();
        // The target has its own copy of the plugin, so its porters read that data back. The count
        // of 2 from the source arrives with the copied task, and no extension issues are reported.
        var (targetHost, targetProjects) = Start(target);
        var imported = new ProjectImporter(target.Db.MainConnection, target.Db.ProfilesConnection, target.History,
            [.. targetHost.ProjectPorters]).ImportAsNew(path);

        var copy = Assert.Single(targetProjects.GetTasksForProject(imported.ProjectId));
        Assert.Equal(2, Badge(targetHost, copy.Id));
        Assert.Empty(imported.ExtensionIssues);
    }

    [Fact]
    public async Task Manager_InstallsFromTheRegistry_ReportsUpdates_AndUninstalls()
    {
        using var data = new TestData();
        var served = Directory.CreateDirectory(Path.Combine(data.Directory, "registry")).FullName;
        using (var zip = ZipFile.Open(Path.Combine(served, "test.zip"), ZipArchiveMode.Create))
            zip.CreateEntryFromFile(PluginDll, Folder + ".dll");
        // VERSION is filled in per step: 1.0.0 is served and installed, then the list is rewritten
        // with 1.1.0 so the update check finds a newer version.
        const string Entry = """[{"name":"Test plugin","version":"VERSION","dll":"Norrebex.Tests.Plugin/Norrebex.Tests.Plugin.dll","url":"test.zip"}]""";
        File.WriteAllText(Path.Combine(served, "registry.json"), Entry.Replace("VERSION", "1.0.0"));
        using var registry = new RegistryServer(served);
        registry.Start();
        // The manager takes the registry URL from this settings file in the data folder.
        File.WriteAllText(Path.Combine(data.Directory, PluginManagerService.RegistrySettingFile), registry.Address + "registry.json");
        var manager = new PluginManagerService(data.Directory);
        var phases = new List<PluginInstallPhase>();

        await manager.InstallAsync(Assert.Single(await manager.GetRegistryAsync()), (phase, _) => phases.Add(phase));
        File.WriteAllText(Path.Combine(served, "registry.json"), Entry.Replace("VERSION", "1.1.0"));

        // Distinct collapses repeated progress reports, so the phases must arrive in this order,
        // Downloading before Installing.
        Assert.Equal([PluginInstallPhase.Downloading, PluginInstallPhase.Installing], phases.Distinct());
        Assert.Equal("1.0.0", Assert.Single(manager.GetInstalled()).Version);
        Assert.Equal("1.1.0", Assert.Single(await manager.GetAvailableUpdatesAsync()).Version);
        // The install sets RestartRequired, and loading new services afterwards picks up the
        // installed plugin.
        Assert.True(manager.RestartRequired);
        var (host, _) = Load(data);
        Assert.Single(host.TabProviders);
        host.ShutdownAll();

        // The host was shut down before the plugin's folder is removed.
        manager.Uninstall(manager.GetInstalled()[0]);

        Assert.Empty(manager.GetInstalled());
        Assert.False(Directory.Exists(Path.Combine(manager.PluginsDirectory, Folder)));
    }
}
