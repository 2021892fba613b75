/*
 * Holds the monitor's bindable state (status text and colour, projects, open agent and status
 * windows, IsRunning) and owns the lifetime of the local NorrebexMcpServer. Start guards on
 * IsRunning, creates a cancellation source and calls StartMcpServer, which writes this process's
 * id to the registry pid file and starts the server on the global port. Stop clears IsRunning,
 * cancels and stops the server. Dispose runs Stop once and clears Instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Norrebex.UI
{
    public partial class NorrebexMonitorViewModel : ObservableObject
    {
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };
        private CancellationTokenSource? _cts;
        private NorrebexMcpServer? _mcpServer;
        private bool _isStarting;

        // MCP intake logging
        private volatile string _lastMcpClientName = "";
        private DateTimeOffset _lastMcpConnectTime = DateTimeOffset.MinValue;
        /// <summary>
        /// Each write also stamps _lastMcpConnectTime with the local time, so both fields change on
        /// every set. The name field is volatile, so a read on another thread sees the latest
        /// string.
        /// </summary>
        public string LastMcpClientName
        {
            get => _lastMcpClientName;
            set
            {
                _lastMcpClientName = value;
                _lastMcpConnectTime = DateTimeOffset.Now;
            }
        }

        [ObservableProperty] private string _statusText = "Stopped";
        [ObservableProperty] private string _statusColor = "#e8e6dc";  // White (default/stopped)
        [ObservableProperty] private ObservableCollection<ProjectInfo> _projects = new();
        [ObservableProperty] private ObservableCollection<ActiveJobWindow> _openAgentWindows = new();
        [ObservableProperty] private ObservableCollection<AvaloniaNorrebexWindow> _openStatusWindows = new();
        [ObservableProperty] private bool _isRunning;
        
        /// <summary>
        /// Closes only the first open window whose AgentPid matches; an unknown pid does nothing,
        /// and an exception from Close goes to Debug instead of propagating.
        /// </summary>
        public void CloseAgentWindow(long agentPid)
        {
            if (OpenAgentWindows == null) return;
            var window = OpenAgentWindows.FirstOrDefault(w => w.AgentPid == agentPid);
            if (window != null)
            {
                try { window.Close(); } catch (Exception ex) { Debug.WriteLine($"NorrebexMonitorViewModel error closing agent window: {ex.Message}"); }
            }
        }


    

        public void Start()
        {
            Console.WriteLine("DEBUG: VM Start() method entered.");
            // The IsRunning check keeps a second call from starting another server while one is
            // running.
            if (IsRunning) { Console.WriteLine("DEBUG: IsRunning is already true."); return; }
            IsRunning = true;
            _cts = new CancellationTokenSource();

            StartMcpServer();
        }

        public void Stop()
        {
            // IsRunning is cleared before the token is cancelled and the server stopped, so Start
            // can run again afterwards.
            IsRunning = false;
            _cts?.Cancel();
            StopMcpServer();
        }

        public void OpenStatusWindow()
        {
            // Launches whatever handler is registered for the status URI through the shell; a
            // failure only produces a Debug line.
            try { Process.Start(new ProcessStartInfo { FileName = "norrebex://status", UseShellExecute = true }); } catch (Exception ex) { Debug.WriteLine($"OpenStatusWindow error: {ex.Message}"); }
        }

        public void ClearActivity()
        {
            // No-op: activity log removed entirely
        }

        private void TriggerAgentStatusUpdate()
        {
            if (OpenStatusWindows == null) return;
            foreach (var win in OpenStatusWindows)
            {
                win.RefreshStatus();
            }
        }

        public void NotifyProjectAdded(ProjectInfo project)
        {
            // Registration only — no polling. Use poll_sleeves to trigger a sweep.
        }

        public void NotifyProjectRemoved(ProjectInfo project)
        {
            // Registration only — no polling.
        }

        public void NotifyProjectsReset()
        {
            // Registration only — no polling.
        }

        public void CloseAllAgentsForProject(ProjectInfo project)
        {
            // No-op in this version
        }

        private static readonly string[] _fallbackProjectRoots = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Norrebex", "update-2", "test-workspaces", "fixture"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Norrebex", "update-2", "all-windows", "build-workspace", "demo-project"),
        };

        private string FindAgentsJsonPath() => Norrebex.Core.NorrebexState.AgentsFile;

        public void LogEntry(ActivityLogEntry entry) { }

        private bool _disposed;

        public void Dispose()
        {
            // The _disposed flag makes any later call return at once, so Stop runs at most once
            // through Dispose.
            if (_disposed) return;
            _disposed = true;
            try { Stop(); } catch (Exception ex) { Debug.WriteLine($"NorrebexMonitorViewModel Dispose error: {ex.Message}"); }
            Instance = null;
            GC.SuppressFinalize(this);
        }

        public void StartMcpServer()
        {
            var port = NorrebexMcpServer.GlobalPort;
            var pidFile = CrossMarkDialog.NorrebexProcessRegistry.PidFile;
            var pidDir = Path.GetDirectoryName(pidFile)!;
            // The directory is created first because File.WriteAllText does not create missing
            // folders; the file is then overwritten with the current process id in decimal.
            Directory.CreateDirectory(pidDir);
            File.WriteAllText(pidFile, Environment.ProcessId.ToString());

            _mcpServer = new NorrebexMcpServer(port);
            // Start registers the localhost prefix and launches the accept loop; if registration
            // throws, IsRunning is not set here.
            _mcpServer.Start();
            IsRunning = true;
        }

        public void StopMcpServer()
        {
            // _isStarting is reset only when Stop returns normally; an exception skips it and is
            // written to the console.
            try { _mcpServer?.Stop(); _isStarting = false; } catch (Exception ex) { Console.WriteLine($"StopMcpServer error: {ex.Message}"); }
        }
    }
}
