/*
 * Bindable monitor state and the lifetime of the local MCP server, plus a Win32 helper that finds
 * a project's top-level window and a Unix-seconds extension on DateTime. Start, guarded by
 * IsRunning, creates a cancellation source and calls StartMcpServer. StartMcpServer stops any
 * existing server, writes the current process id to the registry pid file and starts a new
 * NorrebexMcpServer on the global port. Stop clears IsRunning, cancels and stops the server, and
 * Dispose runs Stop once and clears Instance. FindNorrebexWindow walks every top-level window with
 * EnumWindows and matches on title and executable path.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Text.Json;
using Norrebex.Core;
using Norrebex.Plugins;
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
        /// Reading returns the last name written, empty until the first write; every write also
        /// records the time it happened.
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
            // A repeated call returns at once, leaving the running server and the existing
            // cancellation source in place.
            if (IsRunning) { Console.WriteLine("DEBUG: IsRunning is already true."); return; }
            IsRunning = true;
            _cts = new CancellationTokenSource();

            StartMcpServer();
        }

        public void Stop()
        {
            IsRunning = false;
            _cts?.Cancel();
            StopMcpServer();
        }

        public void OpenStatusWindow()
        {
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

        /// <summary>
        /// Same loop as TriggerAgentStatusUpdate, but public: it asks every open status window to
        /// refresh and does nothing when the collection is null.
        /// </summary>
        public void TriggerAgentStatusUpdateForOpenWindows()
        {
            if (OpenStatusWindows == null) return;
            foreach (var win in OpenStatusWindows)
            {
                win.RefreshStatus();
            }
        }

        public void NotifyProjectAdded(ProjectInfo project)
        {
            // Global change bus only — no periodic polling. Per-project change triggered by registry, intake, spawn, close events.
        }

        public void NotifyProjectRemoved(ProjectInfo project)
        {
            // Global change bus only — no periodic polling.
        }

        public void NotifyProjectsReset()
        {
            // Global change bus only — no periodic polling.
        }

        public void CloseAllAgentsForProject(ProjectInfo project)
        {
            // No-op in this version
        }

        private static readonly string[] _fallbackProjectRoots = new[]
        {
            Path.Combine(Norrebex.Core.PathConfiguration.NorrebexRoot, "111"),
            Path.Combine(Norrebex.Core.PathConfiguration.NorrebexRoot, "test-workspaces"),
            Path.Combine(Norrebex.Core.PathConfiguration.NorrebexRoot, "150"),
        };

        private string FindAgentsJsonPath() => Norrebex.Core.NorrebexState.AgentsFile;

        public void LogEntry(ActivityLogEntry entry) { }

        private bool _disposed;

        /// <summary>
        /// Dispose is idempotent through _disposed, and an exception from Stop is written to Debug
        /// so that Instance is still cleared.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try { Stop(); } catch (Exception ex) { Debug.WriteLine($"NorrebexMonitorViewModel Dispose error: {ex.Message}"); }
            Instance = null;
            GC.SuppressFinalize(this);
        }

        public void StartMcpServer()
        {
            // The assembly version is read only when DiagnosticLog is enabled; a missing version
            // prints as unknown.
            if (Norrebex.UI.DiagnosticLog.Enabled) {
                var version = typeof(App).Assembly.GetName().Version?.ToString() ?? "unknown";
                Norrebex.UI.DiagnosticLog.Log("DEBUG", "McpServer", $"Server entry (Norrebex v{version})");
            }
            // Any earlier server is stopped before being replaced, so its listener releases the
            // localhost prefix that the new one registers on the same port. A failure there is
            // written to the console, and the restart goes on.
            if (_mcpServer != null)
            {
                try { _mcpServer.Stop(); } catch (Exception ex) { Console.WriteLine($"StartMcpServer stop error: {ex.Message}"); }
            }
            var port = NorrebexMcpServer.GlobalPort;
            var pidFile = CrossMarkDialog.NorrebexProcessRegistry.PidFile;
            var pidDir = Path.GetDirectoryName(pidFile)!;
            Directory.CreateDirectory(pidDir);
            // The pid file's folder is created above because File.WriteAllText does not create
            // directories; the file is overwritten with this process's id.
            File.WriteAllText(pidFile, Environment.ProcessId.ToString());

            _mcpServer = new NorrebexMcpServer(port);
            _mcpServer.Start();
            IsRunning = true;
        }

        public void StopMcpServer()
        {
            // _isStarting is reset only when Stop returns normally; an exception skips that reset.
            try { _mcpServer?.Stop(); _isStarting = false; } catch (Exception ex) { Console.WriteLine($"StopMcpServer error: {ex.Message}"); }
        }
    }

    static partial class Win32
    {
        /// <summary>
        /// Windows message identifiers and related values, with the numbers the Windows API defines
        /// for them.
        /// </summary>
        public const uint WM_KEYDOWN = 0x0100;
        public const uint WM_KEYUP = 0x0101;
        public const uint WM_SETFOCUS = 0x0007;
        public const uint WM_ACTIVATE = 0x0006;
        public const uint WM_MOUSEACTIVATE = 0x0021;
        public const uint WM_SETCURSOR = 0x0020;
        public const uint WM_MOUSEMOVE = 0x0200;
        public const uint WM_LBUTTONDOWN = 0x0201;
        public const uint WM_LBUTTONUP = 0x0202;
        public const uint MA_ACTIVATE = 1;
        public const uint WA_ACTIVE = 1;
        public const int MOUSE_DELAY_MS = 120;
        public const int FOCUS_DELAY_MS = 160;

        public const int GWL_STYLE = -16;
        public const int GWL_EXSTYLE = -20;
        /// <summary>
        /// 0x80000000 is above int.MaxValue, so the bit pattern only fits in an int through an
        /// unchecked cast, which makes it negative.
        /// </summary>
        public const int WS_POPUP = unchecked((int)0x80000000);
        public const int WS_MINIMIZEBOX = 0x00020000;
        public const int WS_MAXIMIZEBOX = 0x00010000;
        public const int WS_THICKFRAME = 0x00040000;
        public const int WS_VISIBLE = 0x08000000;

        /// <summary>
        /// Returns the first top-level window whose title contains " - Norrebex" and whose owning
        /// process runs an executable under projectPath, or IntPtr.Zero when none matches.
        /// </summary>
        public static IntPtr FindNorrebexWindow(string projectPath)
        {
            IntPtr result = IntPtr.Zero;
            EnumWindows((h, _) =>
            {
                // The title buffer holds 256 characters, so a marker placed beyond that in a
                // longer title is not seen.
                var sb = new System.Text.StringBuilder(256);
                _ = GetWindowText(h, sb, sb.Capacity);
                if (sb.ToString().Contains(" - Norrebex"))
                {
                    uint procId; GetWindowThreadProcessId(h, out procId);
                    try
                    {
                        // A process that has exited since its window was listed throws here.
                        using var proc = System.Diagnostics.Process.GetProcessById((int)procId);
                        var candidate = proc.MainModule?.FileName;
                        // Matching is a case-insensitive prefix test on the full executable path,
                        // so projectPath C:\work matches C:\WORK\bin\app.exe. A MainModule that
                        // cannot be read is caught and skipped.
                        if (candidate != null && candidate.StartsWith(projectPath, StringComparison.OrdinalIgnoreCase))
                        {
                            result = h;
                            // Returning false stops EnumWindows at the first match; returning true
                            // moves on to the next window.
                            return false;
                        }
                    }
                    catch (Exception ex) { Debug.WriteLine($"Win32 module access failed: {ex.Message}"); }
                }
                return true;
            }, IntPtr.Zero);
            return result;
        }

        // ==================== Wave 8A: Batch Operations ====================
        // Following the batch-op pattern from unattended-dev/batch-op.mjs
        // Exposed as HTTP endpoints, not CLI commands — UI layer only

        static readonly string StampBase = @"O:\1mod-camera-button\test-evidence";

        static readonly string[] CodexDirs = new[]
        {
            @"O:\150-codex-mod",
            @"O:\111-prime-mod",
            @"O:\141-unattended-dev",
        };

        static readonly string[] ReportCallsDirs = new[]
        {
            @"O:\111-prime-mod\test-evidence\report-calls",
            @"O:\150-codex-mod\test-evidence\report-calls",
            @"O:\1mod-camera-button\test-evidence\report-calls",
        };
    }

    static class DateTimeExt
    {
        /// <summary>
        /// Subtracts the epoch start with no time-zone conversion and truncates through the int
        /// cast, so a value 90.7 seconds after that start gives 90.
        /// </summary>
        public static int ToUnixTimeSeconds(this DateTime dt) => (int)(dt - new DateTime(1970, 1, 1)).TotalSeconds;
    }
}
