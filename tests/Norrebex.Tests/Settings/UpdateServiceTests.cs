/*
 * Drives UpdateService through FakeManager, an IUpdateManager whose check result comes from a
 * scripted delegate, so no real update feed is reached. The first test follows check, then
 * download, then apply, and proves the same UpdateInfo object reaches the manager at each step.
 * The second shows that a null check result leaves nothing pending and makes a download throw. The
 * third shows that a failing check reaches a direct caller but makes UpdateNotice.CheckAsync
 * return false.
 */
using Avalonia.Headless.XUnit;
using Norrebex.UI.Services;
using Velopack;

namespace Norrebex.Tests.Settings;

/// <summary>UpdateService's check, download and apply paths over a scripted IUpdateManager.</summary>
public sealed class UpdateServiceTests
{
    /// <summary>
    /// Records what the service hands to download and apply, so tests can assert on the exact
    /// objects. The check delegate decides the result on every call.
    /// </summary>
    sealed class FakeManager(Func<UpdateInfo?> check) : IUpdateManager
    {
        public UpdateInfo? Downloaded, Applied;
        public bool IsInstalled => true;
        /// <summary>
        /// The null-forgiving operator lets a test script "no update" as null. A throwing delegate
        /// throws straight out of this non-async method rather than returning a faulted task.
        /// </summary>
        public Task<UpdateInfo> CheckForUpdatesAsync() => Task.FromResult(check()!);
        public Task DownloadUpdatesAsync(UpdateInfo info, Action<int> progress)
        {
            Downloaded = info;
            // Both progress reports fire synchronously, so the caller's list is complete as soon
            // as the returned task is awaited.
            progress(50);
            progress(100);
            return Task.CompletedTask;
        }
        public void ApplyUpdatesAndRestart(UpdateInfo info) => Applied = info;
    }

    /// <summary>
    /// Only the asset's version matters to these tests; the other constructor arguments are fixed
    /// filler.
    /// </summary>
    static UpdateInfo Release(string version) =>
        new(new VelopackAsset { Version = SemanticVersion.Parse(version) }, false, null!, []);

    [Fact]
    public async Task AnAvailableUpdate_IsKept_Downloaded_AndApplied()
    {
        var release = Release("2.1.0");
        var manager = new FakeManager(() => release);
        var service = new UpdateService(manager, "https://feed.test/");

        Assert.True(await service.CheckForUpdatesAsync());
        // The pending version string is the parsed SemanticVersion printed back, here "2.1.0".
        Assert.Equal((true, "2.1.0"), (service.HasPendingUpdate, service.PendingVersionString));

        var progress = new List<int>();
        await service.DownloadUpdateAsync(progress.Add);
        service.ApplyUpdateAndRestart();
        Assert.Equal([50, 100], progress);
        // Assert.Same checks reference identity: the service passes on the very UpdateInfo the
        // check returned.
        Assert.Same(release, manager.Downloaded);
        Assert.Same(release, manager.Applied);
    }

    [Fact]
    public async Task NoUpdate_LeavesNothingPending_AndNothingToDownload()
    {
        // The fake ignores the feed, so an empty string serves.
        var service = new UpdateService(new FakeManager(() => null), "");

        Assert.False(await service.CheckForUpdatesAsync());
        Assert.False(service.HasPendingUpdate);
        // With nothing pending, a download is refused with InvalidOperationException rather than
        // doing nothing.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.DownloadUpdateAsync(_ => { }));
    }

    /// <summary>Headless, so the failure is logged into the test App's data folder.</summary>
    [AvaloniaFact]
    public async Task AFailedCheck_ReachesTheDialog_ButNotTheStartupNotice()
    {
        var service = new UpdateService(new FakeManager(() => throw new HttpRequestException("feed down")), "");
        // A fresh temporary directory gives the notice a plugin service over an empty folder.
        var plugins = new PluginManagerService(Directory.CreateTempSubdirectory("norrebex-plugins").FullName);

        await Assert.ThrowsAsync<HttpRequestException>(service.CheckForUpdatesAsync);
        // The same failure is absorbed by UpdateNotice, which reports false instead of throwing.
        Assert.False(await UpdateNotice.CheckAsync(service, plugins));
    }
}
