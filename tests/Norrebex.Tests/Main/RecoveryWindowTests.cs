using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Dapper;
using Norrebex.Database;
using Norrebex.UI.Services;
using Norrebex.UI.Views;

namespace Norrebex.Tests.Main;

/// <summary>
/// What a start finds left by the runs before it: the backups and flag of a failed start, and
/// the socket file of a package channel that was not closed.
/// </summary>
public sealed class RecoveryWindowTests
{
    /// <summary>
    /// Holds the work posted to it instead of running it, so the test runs the restore's
    /// continuation itself and drops the restart and exit that come after it.
    /// </summary>
    sealed class HeldContext : SynchronizationContext
    {
        public readonly Queue<(SendOrPostCallback Callback, object? State)> Posted = new();

        public override void Post(SendOrPostCallback d, object? state)
        {
            lock (Posted) Posted.Enqueue((d, state));
        }
    }

    [AvaloniaFact]
    public void RecoveryWindow_ListsTheBackupAndRestoresIt()
    {
        using var data = new TestData();
        BackupService.BackupIfVersionChanged(data.Directory, data.Db.SettingsConnection, "1.0.0");
        var projectId = data.Projects.CreateProject("📁", "Backed up");
        data.Db.MainConnection.Execute("PRAGMA wal_checkpoint(TRUNCATE)");
        BackupService.BackupIfVersionChanged(data.Directory, data.Db.SettingsConnection, "1.1.0");
        data.Projects.UpdateProject(projectId, "📁", "Changed since", null);
        data.Db.Dispose();
        BackupService.WriteStartupFailedFlag(data.Directory, "Startup was interrupted.");

        var window = new RecoveryWindow(data.Directory, "Startup was interrupted.");
        window.Show();
        var item = Assert.IsType<ListBoxItem>(Assert.Single(window.SlotList.Items));
        Assert.Equal("Version 1.0.0", ((TextBlock)((StackPanel)item.Content!).Children[0]).Text);

        var ui = SynchronizationContext.Current;
        var held = new HeldContext();
        SynchronizationContext.SetSynchronizationContext(held);
        try
        {
            window.BtnRestore.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            var until = DateTime.UtcNow.AddSeconds(30);
            while (held.Posted.Count == 0)
            {
                Assert.True(DateTime.UtcNow < until, "timed out");
                Thread.Sleep(10);
            }
            var (callback, state) = held.Posted.Dequeue();
            callback(state);
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(ui);
        }

        Assert.Equal("Restored. Restarting…", window.StatusLabel.Text);
        Assert.False(BackupService.StartupFailedFlagExists(data.Directory));
        using (var restored = new DatabaseService(data.Directory))
            Assert.Equal("Backed up",
                restored.MainConnection.ExecuteScalar<string>("SELECT name FROM Projects WHERE id=@projectId", new { projectId }));
        window.Close();
    }

    [Fact]
    public async Task PackageChannel_ListensDespiteTheSocketFileOfAnEarlierRun()
    {
        Assert.SkipWhen(OperatingSystem.IsWindows(), "The pipe is a socket file only off Windows.");
        var name = "norrebex-test-" + Guid.NewGuid().ToString("N")[..8];
        // What a run that ended without closing its channel leaves behind: its pipe's socket file,
        // with no one listening on it. The socket stays open, as closing it would remove the file.
        using var stale = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        stale.Bind(new UnixDomainSocketEndPoint(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + name)));
        using var cancel = new CancellationTokenSource();
        var received = new TaskCompletionSource<string>();

        var listening = PackageOpenChannel.ListenAsync(name, path => received.TrySetResult(path), cancel.Token);

        Assert.True(PackageOpenChannel.TrySend(name, "/tmp/handed.and", TimeSpan.FromSeconds(10)));
        Assert.Equal("/tmp/handed.and", await received.Task.WaitAsync(TimeSpan.FromSeconds(10), TestContext.Current.CancellationToken));
        cancel.Cancel();
        await listening;
    }
}
