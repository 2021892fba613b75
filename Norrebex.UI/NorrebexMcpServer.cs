/*
 * Runs a small HTTP server on localhost that lets local agent tools query and drive the app
 * through JSON requests. Start registers the port with HttpListener and starts an accept loop that
 * hands every request to Handle on the thread pool; Stop cancels the loop and closes the listener.
 * Handle trims the path, refuses requests that carry an Origin header, then walks a fixed chain of
 * path and method checks where each branch writes exactly one reply through Json, which also
 * closes the response. Reads and writes of the app's project and agent collections are marshalled
 * to the Avalonia UI thread, while job, bug and orchestrator calls go straight to Norrebex.Core.
 * Any exception escaping a branch becomes a 500 reply.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace Norrebex.UI
{
    public partial class NorrebexMcpServer
    {
        /// <summary>
        /// Created by Start and null before it, so calling Stop first has no effect on the
        /// listener.
        /// </summary>
        private HttpListener? _listener;
        /// <summary>
        /// Cancelled by Stop; the accept loop checks it before each wait for a request.
        /// </summary>
        private CancellationTokenSource? _cts;
        private readonly int _port;
        /// <summary>
        /// Holds the accept-loop task that Start launches.
        /// </summary>
        private Task? _listenTask;

        public NorrebexMcpServer(int port)
        {
            _port = port;
        }

        public void Start()
        {
            _cts = new CancellationTokenSource();
            _listener = new HttpListener();
            // Only the localhost host name is registered, with the trailing slash HttpListener
            // prefixes require. Start throws if the prefix cannot be registered, for example when
            // another listener holds the port, and the loop is then never launched.
            _listener.Prefixes.Add($"http://localhost:{_port}/");
            _listener.Start();
            // The loop runs on the thread pool, so Start returns as soon as the listener is up.
            _listenTask = Task.Run(() => ListenAsync(_cts.Token));
        }

        public void Stop()
        {
            // Cancelling and then stopping the listener makes the pending GetContextAsync fail;
            // the loop catches that, finds the token cancelled or IsListening false, and exits.
            _cts?.Cancel();
            _listener?.Stop();
            _listener?.Close();
        }

        private async Task ListenAsync(CancellationToken ct)
        {
            // The loop keeps going until cancellation or until the listener stops listening. A
            // failed accept is logged and the loop waits again, so one bad connection never ends
            // the server.
            while (!ct.IsCancellationRequested && _listener?.IsListening == true)
            {
                try
                {
                    var ctx = await _listener.GetContextAsync();
                    // Each request gets its own task and is not awaited, so a slow handler never
                    // blocks the accept loop and requests can run in parallel; the token only
                    // prevents tasks that have not started yet.
                    _ = Task.Run(() => Handle(ctx), ct);
                }
                catch (Exception ex) { Debug.WriteLine($"McpServer listen loop error: {ex.Message}"); }
            }
        }

        private async Task Handle(HttpListenerContext ctx)
        {
            var resp = ctx.Response;
            // Keep-alive is off, so every connection serves exactly one request and then closes.
            resp.KeepAlive = false;
            try
            {
                // Trailing slashes are trimmed, so /status/ routes like /status, and a bare /
                // becomes the empty path, which the status branch accepts. A missing Url also
                // gives the empty path.
                var path = ctx.Request.Url?.AbsolutePath?.TrimEnd('/') ?? "";
                var method = ctx.Request.HttpMethod;
                // A browser names the page behind every cross-site request in Origin; the agents'
                // tools send none, so a request a web page makes is refused.
                if (!string.IsNullOrEmpty(ctx.Request.Headers["Origin"]))
                {
                    resp.StatusCode = 403;
                    Json(resp, new { error = "requests from web pages are refused" });
                    return;
                }

                // Picks the workspace folder in this order: NORREBEX_WORKSPACES_DIR, then a
                // workspaces folder under NORREBEX_DATA_DIR, then one under the per-user
                // application-data default. The folder is created on every call, and
                // CreateDirectory does nothing when it already exists.
                static string GetWorkspaceDir()
                {
                    var configured = Environment.GetEnvironmentVariable("NORREBEX_WORKSPACES_DIR");
                    if (!string.IsNullOrWhiteSpace(configured))
                    {
                        if (configured.StartsWith("~", StringComparison.Ordinal))
                        {
                            var home = Environment.GetEnvironmentVariable("HOME") ?? "";
                            // A leading tilde is replaced by HOME: with HOME /home/u, ~/ws becomes
                            // /home/u/ws. With HOME unset the result is the relative path ws.
                            configured = Path.Combine(home, configured.TrimStart('~').TrimStart('/', '\\'));
                        }

                        Directory.CreateDirectory(configured);
                        return configured;
                    }

                    var dataRoot = Environment.GetEnvironmentVariable("NORREBEX_DATA_DIR");
                    if (string.IsNullOrWhiteSpace(dataRoot))
                    {
                        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                        dataRoot = Path.Combine(appData, "Norrebex", "update-2");
                    }

                    // When the data root resolves to the app's own base directory, the folder is
                    // test-workspaces instead of workspaces, so runs from the build folder get a
                    // folder of their own.
                    var workspaceRoot = Path.GetFullPath(dataRoot) == Path.GetFullPath(AppContext.BaseDirectory)
                        ? Path.Combine(dataRoot, "test-workspaces")
                        : Path.Combine(dataRoot, "workspaces");

                    Directory.CreateDirectory(workspaceRoot);
                    return workspaceRoot;
                }

                // Accepts an enum member name in any letter case first, then three hyphenated
                // aliases compared in lower case; any other text, and null, returns false.
                static bool TryParseAgentType(string? type, out AgentType agentType)
                {
                    if (Enum.TryParse<AgentType>(type, true, out agentType))
                        return true;

                    agentType = type?.ToLowerInvariant() switch
                    {
                        "claude-code" => AgentType.Claude,
                        "codex-cli" => AgentType.Codex,
                        "cursor-cli" => AgentType.CursorAgent,
                        _ => default
                    };
                    // An unmatched alias leaves the enum default, which counts as failure; a null
                    // type always fails because the first parse cannot succeed on null either.
                    return type is not null && agentType != default;
                }

                // GET /status — return app status and loaded projects
                if (path == "" || path == "/status")
                {
                    // The three values start at zero and false and are kept when App is null or
                    // the UI-thread query throws, so /status still answers.
                    var statusProjectCount = 0;
                    var statusGreen = false;
                    var statusYellow = false;
                    try
                    {
                        if (App == null)
                        {
                            // leave defaults
                        }
                        else
                        {
                            // The project list is bound to the UI, so it is read on the UI thread;
                            // awaiting the dispatcher also ensures all three locals are assigned
                            // before the reply is built.
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                statusProjectCount = App.Projects.Count;
                                // Colour strings are compared exactly, so only the lower-case
                                // words green and yellow set the flags, and one match of each is
                                // enough.
                                foreach (var p in App.Projects)
                                    if (p.StatusColor == "green") statusGreen = true;
                                    else if (p.StatusColor == "yellow") statusYellow = true;
                            });
                        }
                    }
                    catch (Exception ex) { Debug.WriteLine($"McpServer status query error: {ex.Message}"); }
                    // The orchestrator status is read outside the inner try, so a failure here
                    // goes to the outer 500 reply. A missing status key is reported as stopped.
                    var masterStatus = Norrebex.Core.GetStatus();
                    masterStatus.TryGetValue("status", out var masterStatusText);
                    Json(resp, new {
                        status = "running",
                        port = _port,
                        projectCount = statusProjectCount,
                        hasGreen = statusGreen,
                        hasYellow = statusYellow,
                        masterStatus,
                        runtimeMasterStatus = masterStatusText ?? "stopped"
                    });
                    return;
                }

                // This route, like /status, /master/start, /master/stop and /terminal/aliases,
                // matches on path alone, so any HTTP method is accepted.
                if (path == "/master/status")
                {
                    Json(resp, Norrebex.Core.GetStatus());
                    return;
                }

                if (path == "/master/start")
                {
                    // This route reads a body, and ReadBody must parse it as JSON, so a request
                    // with no body ends in the 500 reply.
                    var body = await ReadBody(ctx);
                    var explicitRoots = TryGetStringArray(body, "workspaceRoots");
                    int? port = 18080;
                    // The port stays 18080 unless port is a JSON number that fits an int; a string
                    // such as "9000" is ignored.
                    if (body.TryGetProperty("port", out var portEl) && portEl.ValueKind == JsonValueKind.Number && portEl.TryGetInt32(out var parsedPort))
                        port = parsedPort;
                    // An empty or absent workspaceRoots list falls back to the single folder
                    // GetWorkspaceDir returns.
                    var roots = explicitRoots.Length > 0
                        ? explicitRoots
                        : new[] { GetWorkspaceDir() };
                    Json(resp, new
                    {
                        ok = true,
                        status = Norrebex.Core.StartMasterOrchestrator(roots, port)
                    });
                    return;
                }

                if (path == "/master/stop")
                {
                    Json(resp, new
                    {
                        ok = true,
                        status = Norrebex.Core.StopMasterOrchestrator()
                    });
                    return;
                }

                // GET /projects — return list of projects with name, path, status
                if (path == "/projects" && method == "GET")
                {
                    if (App == null)
                    {
                        Json(resp, Array.Empty<object>());
                        return;
                    }
                    var list = new System.Collections.Generic.List<object>();
                    // The snapshot is taken on the UI thread, and the list is serialized only
                    // after the dispatcher call has completed.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        foreach (var p in App.Projects)
                        {
                            list.Add(new
                            {
                                name = p.FolderName,
                                path = p.ProjectPath,
                                status = p.StatusText,
                                color = p.StatusColor
                            });
                        }
                    });
                    Json(resp, list);
                    return;
                }

                // POST /logs/start-watch — start log file streaming
                if (path == "/logs/start-watch" && method == "POST")
                {
                    var body = await ReadBody(ctx);
                    var logPath = body.TryGetProperty("logFilePath", out var lv) ? lv.GetString() : null;
                    if (string.IsNullOrEmpty(logPath))
                    {
                        resp.StatusCode = 400;
                        Json(resp, new { error = "logFilePath is required" });
                        return;
                    }
                    int? tailBytes = null;
                    // tailBytes is optional, but a value that is not an int32 number makes
                    // GetInt32 throw, and the request ends in the 500 reply.
                    if (body.TryGetProperty("tailBytes", out var tb))
                        tailBytes = tb.GetInt32();
                    // With App null nothing is started, yet the reply still reports watching.
                    App?.StartLogWatch(logPath, tailBytes);
                    Json(resp, new { ok = true, status = "watching", logFilePath = logPath });
                    return;
                }

                // POST /logs/stop-watch — stop log file streaming
                if (path == "/logs/stop-watch" && method == "POST")
                {
                    App?.StopLogWatch();
                    Json(resp, new { ok = true, status = "stopped" });
                    return;
                }

                // GET /agents — list all agents
                if (path == "/agents" && method == "GET")
                {
                    if (App == null)
                    {
                        Json(resp, Array.Empty<object>());
                        return;
                    }
                    var list = new System.Collections.Generic.List<object>();
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        // Agents are flattened across all projects, and each entry carries its
                        // project's folder name.
                        foreach (var p in App.Projects)
                        foreach (var ag in p.Agents)
                            list.Add(new
                            {
                                projectName = p.FolderName,
                                id = ag.Id,
                                displayName = ag.DisplayName,
                                status = ag.StatusText,
                                color = ag.StatusColor
                            });
                    });
                    Json(resp, list);
                    return;
                }

                // POST /agents/launch — launch new agent
                if (path == "/agents/launch" && method == "POST")
                {
                    var body = await ReadBody(ctx);
                    var projectPath = body.TryGetProperty("projectPath", out var pp) ? pp.GetString() : null;
                    var prompt = body.TryGetProperty("prompt", out var pr) ? pr.GetString() : null;
                    var agentTypeStr = body.TryGetProperty("agentType", out var at) ? at.GetString() : null;
                    var shellStr = body.TryGetProperty("shell", out var sh) ? sh.GetString() : null;

                    // projectPath must be non-empty and agentType must parse. A missing agentType
                    // reads as null and is refused with 400, unlike /project/create, which falls
                    // back to a default type.
                    if (string.IsNullOrEmpty(projectPath))
                    {
                        resp.StatusCode = 400;
                        Json(resp, new { error = "projectPath is required" });
                        return;
                    }
                    if (!TryParseAgentType(agentTypeStr, out var agentType))
                    {
                        resp.StatusCode = 400;
                        Json(resp, new { error = $"Invalid agentType: {agentTypeStr}" });
                        return;
                    }

                    // The object LaunchAgentHelper returns is sent back unchanged as the reply.
                    var result = await LaunchAgentHelper(projectPath, agentType, shellStr, prompt);
                    Json(resp, result);
                    return;
                }

                if (path == "/project/create" && method == "POST")
                {
                    var body = await ReadBody(ctx);
                    var projectName = body.TryGetProperty("projectName", out var pn) ? pn.GetString() : null;
                    var agentTypeStr = body.TryGetProperty("agentType", out var at) ? at.GetString() : null;
                    var shellStr = body.TryGetProperty("shell", out var sh) ? sh.GetString() : null;
                    var prompt = body.TryGetProperty("prompt", out var pr) ? pr.GetString() : null;

                    if (string.IsNullOrWhiteSpace(projectName))
                    {
                        resp.StatusCode = 400;
                        Json(resp, new { error = "projectName is required" });
                        return;
                    }

                    // A missing or unknown agentType falls back to the default type instead of
                    // failing with 400.
                    if (!TryParseAgentType(agentTypeStr, out var agentType))
                        agentType = AgentType.Claude;

                    var workspaceRoot = GetWorkspaceDir();
                    // Characters invalid in file names are removed and the result is trimmed, so '
                    // a/b ' becomes 'ab'. A name made only of such characters ends up empty and
                    // gets the 400 below.
                    var safeProjectName = string.Concat(projectName.Trim().Where(c => !Path.GetInvalidFileNameChars().Contains(c))).Trim();
                    if (string.IsNullOrWhiteSpace(safeProjectName))
                    {
                        resp.StatusCode = 400;
                        Json(resp, new { error = "projectName must contain at least one valid folder character" });
                        return;
                    }

                    var projectPath = Path.Combine(workspaceRoot, safeProjectName);
                    var resolvedShell = AgentCore.ParseShell(shellStr);

                    // Detect who is calling for telemetry
                    var uaHeader = ctx.Request.Headers["User-Agent"];
                    var remoteEndpoint = ctx.Request.RemoteEndPoint?.ToString();
                    // The caller is recorded from User-Agent when present, otherwise as MCP/ plus
                    // the remote endpoint, otherwise as MCP/unknown. This happens before the
                    // existence check, so requests refused with 409 are recorded too.
                    if (uaHeader != null)
                        LastMcpClientName = uaHeader;
                    else if (remoteEndpoint != null)
                        LastMcpClientName = $"MCP/{remoteEndpoint}";
                    else
                        LastMcpClientName = "MCP/unknown";

                    // An existing folder is answered with 409 and left untouched; only a new
                    // folder is created.
                    if (Directory.Exists(projectPath))
                    {
                        resp.StatusCode = 409;
                        Json(resp, new
                        {
                            error = "Workspace folder already exists.",
                            projectPath
                        });
                        return;
                    }

                    Directory.CreateDirectory(projectPath);

                    Json(resp, new
                    {
                        ok = true,
                        projectName = safeProjectName,
                        projectPath,
                        workspaceRoot,
                        createdOrUpdated = true
                    });
                    return;
                }

                // POST /agents/terminate — terminate agent
                if (path == "/agents/terminate" && method == "POST")
                {
                    var body = await ReadBody(ctx);
                    var agentId = body.TryGetProperty("agentId", out var ai) ? ai.GetString() : null;
                    if (string.IsNullOrEmpty(agentId))
                    {
                        resp.StatusCode = 400;
                        Json(resp, new { error = "agentId is required" });
                        return;
                    }
                    // agentId must be a non-empty string, and the helper's result object becomes
                    // the reply as is.
                    var result = await TerminateAgentHelper(agentId);
                    Json(resp, result);
                    return;
                }

                // POST /agents/close — close agent without confirmation
                if (path == "/agents/close" && method == "POST")
                {
                    var body = await ReadBody(ctx);
                    var agentId = body.TryGetProperty("agentId", out var ai) ? ai.GetString() : null;
                    if (string.IsNullOrEmpty(agentId))
                    {
                        resp.StatusCode = 400;
                        Json(resp, new { error = "agentId is required" });
                        return;
                    }
                    // Same request shape as terminate, but routed to CloseAgentHelper.
                    var result = await CloseAgentHelper(agentId);
                    Json(resp, result);
                    return;
                }

                // POST /agents/focus — focus agent terminal window
                if (path == "/agents/focus" && method == "POST")
                {
                    var body = await ReadBody(ctx);
                    var agentId = body.TryGetProperty("agentId", out var ai) ? ai.GetString() : null;
                    if (string.IsNullOrEmpty(agentId))
                    {
                        resp.StatusCode = 400;
                        Json(resp, new { error = "agentId is required" });
                        return;
                    }
                    var result = await FocusAgentHelper(agentId);
                    Json(resp, result);
                    return;
                }

                if (path == "/agent/resume" && method == "POST")
                {
                    var body = await ReadBody(ctx);
                    var sessionId = body.TryGetProperty("sessionId", out var si) ? si.GetString() : null;
                    var projectPath = body.TryGetProperty("projectPath", out var pp) ? pp.GetString() : null;
                    var agentTypeStr = body.TryGetProperty("agentType", out var at) ? at.GetString() : null;
                    var shellStr = body.TryGetProperty("shell", out var sh) ? sh.GetString() : null;

                    // Either sessionId or projectPath is enough; only a request missing both is
                    // refused.
                    if (string.IsNullOrEmpty(sessionId) && string.IsNullOrEmpty(projectPath))
                    {
                        resp.StatusCode = 400;
                        Json(resp, new { error = "sessionId or projectPath is required" });
                        return;
                    }
                        // A missing or unknown agentType falls back to the default type instead of
                        // a 400, unlike /agents/launch.
                        if (!TryParseAgentType(agentTypeStr, out var agentType))
                        {
                            agentType = AgentType.Claude;
                        }

                        // Build resume prompt per agent type
                        string? resumePrompt = null;
                        // Only two agent types get a resume prompt; every other type passes null
                        // to ResumeAgentHelper.
                        switch (agentType)
                        {
                            case AgentType.Gemini:
                                resumePrompt = "/chat resume latest";
                                break;
                            case AgentType.Opencode:
                                // opencode has no CLI resume flag — retrieve session name from live agent info
                                if (App != null && App.IsRunning && App.Projects != null)
                                {
                                    try
                                    {
                                        // The live agent is looked up on the UI thread as the
                                        // first agent, in any project, whose SessionId equals
                                        // sessionId or whose ProjectPath equals projectPath. A
                                        // blank SessionName leaves the prompt null, and a lookup
                                        // failure is only written to Debug.
                                        var sessionInfo = await Dispatcher.UIThread.InvokeAsync(() => App.Projects.SelectMany(p => p.Agents).FirstOrDefault(a => a.SessionId == sessionId || a.ProjectPath == projectPath));
                                        if (sessionInfo != null && !string.IsNullOrWhiteSpace(sessionInfo.SessionName))
                                        {
                                            resumePrompt = $"/sessions {sessionInfo.SessionName}";
                                        }
                                    }
                                    catch (Exception ex) { Debug.WriteLine($"McpServer opencode session retrieval error: {ex.Message}"); }
                                }
                                break;
                        }

                        // A missing sessionId is passed as the empty string, so ResumeAgentHelper
                        // never receives null for it.
                        var result = await ResumeAgentHelper(sessionId ?? string.Empty, projectPath, agentType, shellStr, resumePrompt);
                        Json(resp, result);
                        return;
                    }

                // POST /agents/create — create new agent terminal with specified name
                if (path == "/agents/create" && method == "POST")
                {
                    var body = await ReadBody(ctx);
                    var projectPath = body.TryGetProperty("projectPath", out var pp) ? pp.GetString() : null;
                    var agentName = body.TryGetProperty("agentName", out var an) ? an.GetString() : null;
                    var agentTypeStr = body.TryGetProperty("agentType", out var at) ? at.GetString() : null;
                    var shellStr = body.TryGetProperty("shell", out var sh) ? sh.GetString() : null;

                    if (string.IsNullOrEmpty(projectPath))
                    {
                        resp.StatusCode = 400;
                        Json(resp, new { error = "projectPath is required" });
                        return;
                    }
                    if (string.IsNullOrEmpty(agentName))
                    {
                        resp.StatusCode = 400;
                        Json(resp, new { error = "agentName is required" });
                        return;
                    }
                    if (!TryParseAgentType(agentTypeStr, out var agentType))
                    {
                        resp.StatusCode = 400;
                        Json(resp, new { error = $"Invalid agentType: {agentTypeStr}" });
                        return;
                    }

                    // Build launch prompt with /rename inserted after settle delay
                    string? launchPrompt = null;
                    // An agent name such as worker-1 yields the launch prompt /rename worker-1.
                    if (!string.IsNullOrWhiteSpace(agentName))
                    {
                        launchPrompt = $"/rename {agentName}";
                    }
                    else
                    {
                        launchPrompt = App != null ? App.DefaultCommand?.ToString() ?? "/rename" :
                            Norrebex.Core.DefaultLaunchCommands.GetDefaultPrompt(agentType);
                    }

                    var result = await LaunchAgentHelper(projectPath, agentType, shellStr, launchPrompt);
                    Json(resp, result);
                    return;
                }

                if (path == "/jobs/create" && method == "POST")
                {
                    var body = await ReadBody(ctx);
                    var projectPath = body.TryGetProperty("projectPath", out var pp) ? pp.GetString() : null;
                    var title = body.TryGetProperty("title", out var t) ? t.GetString() : null;
                    var description = body.TryGetProperty("description", out var d) ? d.GetString() : null;
                    var workerType = body.TryGetProperty("workerType", out var wt) ? wt.GetString() : null;
                    // priority defaults to 0 when it is absent, not a number, or outside the int
                    // range.
                    var priority = body.TryGetProperty("priority", out var pr) && pr.ValueKind == JsonValueKind.Number && pr.TryGetInt32(out var p) ? p : 0;

                    // A whitespace-only projectPath or title counts as missing.
                    if (string.IsNullOrWhiteSpace(projectPath) || string.IsNullOrWhiteSpace(title))
                    {
                        resp.StatusCode = 400;
                        Json(resp, new { error = "projectPath and title are required" });
                        return;
                    }

                    var job = Norrebex.Core.CreateJob(new Norrebex.Core.NewJob
                    {
                        ProjectPath = projectPath,
                        Title = title,
                        Description = description,
                        WorkerType = workerType,
                        Priority = priority,
                    });
                    Json(resp, new { ok = true, job });
                    return;
                }

                if (path == "/jobs" && method == "GET")
                {
                    Json(resp, Norrebex.Core.ListJobs());
                    return;
                }

                // Matches /jobs/<guid> only: the path must split into exactly two segments and the
                // second must parse as a GUID. Anything else, such as /jobs/abc, falls through to
                // the remaining routes.
                if (path.StartsWith("/jobs/", StringComparison.Ordinal) && method == "GET")
                {
                    var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 2 && parts[0] == "jobs" && Guid.TryParse(parts[1], out var jobId))
                    {
                        Json(resp, Norrebex.Core.GetJob(jobId));
                        return;
                    }
                }

                if (path == "/jobs/claim" && method == "POST")
                {
                    var body = await ReadBody(ctx);
                    // worker defaults to norrebex-local when absent, and a JSON null is defaulted
                    // again in the ClaimJob call below.
                    var worker = body.TryGetProperty("worker", out var w) ? w.GetString() : "norrebex-local";
                    var projectPath = body.TryGetProperty("projectPath", out var pp) ? pp.GetString() : null;
                    var jobIdString = body.TryGetProperty("jobId", out var jid) ? jid.GetString() : null;
                    // A jobId string that is not a GUID makes Guid.Parse throw, and the outer
                    // catch answers it with 500 rather than 400.
                    var jobId = string.IsNullOrWhiteSpace(jobIdString) ? (Guid?)null : Guid.Parse(jobIdString);
                    // The lease defaults to 900 seconds unless an int number is given.
                    var leaseSeconds = body.TryGetProperty("leaseSeconds", out var ls) && ls.ValueKind == JsonValueKind.Number && ls.TryGetInt32(out var lease) ? lease : 900;
                    Json(resp, new { ok = true, job = Norrebex.Core.ClaimJob(worker ?? "norrebex-local", projectPath, jobId, leaseSeconds) });
                    return;
                }

                if (path == "/jobs/update" && method == "POST")
                {
                    var body = await ReadBody(ctx);
                    // jobId must be present and parse as a GUID, otherwise 400; a non-string jobId
                    // makes GetString throw and ends in the 500 reply.
                    if (!body.TryGetProperty("jobId", out var jid) || !Guid.TryParse(jid.GetString(), out var jobId))
                    {
                        resp.StatusCode = 400;
                        Json(resp, new { error = "jobId is required" });
                        return;
                    }

                    var title = body.TryGetProperty("title", out var t) ? t.GetString() : null;
                    var description = body.TryGetProperty("description", out var d) ? d.GetString() : null;
                    var workerType = body.TryGetProperty("workerType", out var wt) ? wt.GetString() : null;
                    // priority is null, not 0, when absent or non-numeric, so UpdateJob receives
                    // the difference between a value not given and an explicit 0.
                    int? priority = body.TryGetProperty("priority", out var pr) && pr.ValueKind == JsonValueKind.Number && pr.TryGetInt32(out var p) ? p : null;

                    Json(resp, new { ok = true, job = Norrebex.Core.UpdateJob(jobId, title, description, workerType, priority) });
                    return;
                }

                if (path == "/jobs/complete" && method == "POST")
                {
                    var body = await ReadBody(ctx);
                    if (!body.TryGetProperty("jobId", out var jid) || !Guid.TryParse(jid.GetString(), out var jobId))
                    {
                        resp.StatusCode = 400;
                        Json(resp, new { error = "jobId is required" });
                        return;
                    }

                    var summary = body.TryGetProperty("summary", out var s) ? s.GetString() : null;
                    var evidenceUri = body.TryGetProperty("evidenceUri", out var e) ? e.GetString() : null;
                    // Only non-blank string items are kept: ["a", 3, " ", "b"] gives ["a", "b"]. A
                    // missing or non-array findings value gives an empty array.
                    string[] findings = body.TryGetProperty("findings", out var f) && f.ValueKind == JsonValueKind.Array
                        ? f.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).Where(x => !string.IsNullOrWhiteSpace(x)).ToArray()
                        : Array.Empty<string>();
                    Json(resp, new { ok = true, job = Norrebex.Core.CompleteJob(jobId, summary, evidenceUri, findings) });
                    return;
                }

                if (path == "/jobs/release" && method == "POST")
                {
                    var body = await ReadBody(ctx);
                    if (!body.TryGetProperty("jobId", out var jid) || !Guid.TryParse(jid.GetString(), out var jobId))
                    {
                        resp.StatusCode = 400;
                        Json(resp, new { error = "jobId is required" });
                        return;
                    }

                    Json(resp, new { ok = true, reason = Norrebex.Core.ReleaseJob(jobId) });
                    return;
                }

                if (path == "/stats" && method == "GET")
                {
                    Json(resp, Norrebex.Core.GetStats());
                    return;
                }

                if (path == "/bugs/log" && method == "POST")
                {
                    var body = await ReadBody(ctx);
                    var title = body.TryGetProperty("title", out var t) ? t.GetString() : null;
                    var reporter = body.TryGetProperty("reporter", out var r) ? r.GetString() : "unknown";
                    var expectedOut = body.TryGetProperty("expectedOutput", out var eo) ? eo.GetString() : null;
                    var actualOut = body.TryGetProperty("actualOutput", out var ao) ? ao.GetString() : null;
                    var screenCallUri = body.TryGetProperty("screenCallUri", out var sc) ? sc.GetString() : null;

                    if (string.IsNullOrWhiteSpace(title))
                    {
                        resp.StatusCode = 400;
                        Json(resp, new { error = "title is required" });
                        return;
                    }

                    // reporter defaults to unknown, and every bug is filed under the fixed source
                    // name norrebex-ui.
                    var bug = Norrebex.Core.LogBug("norrebex-ui", title, reporter, expectedOut, actualOut, screenCallUri);
                    Json(resp, new { ok = true, bug });
                    return;
                }

                if (path == "/bugs/resolve" && method == "POST")
                {
                    var body = await ReadBody(ctx);
                    // bugId must be present and parse as a GUID, otherwise 400.
                    if (!body.TryGetProperty("bugId", out var bidEl) || !Guid.TryParse(bidEl.GetString(), out var bugId))
                    {
                        resp.StatusCode = 400;
                        Json(resp, new { error = "bugId is required" });
                        return;
                    }

                    var resEvidenceUri = body.TryGetProperty("resolutionEvidenceUri", out var re) ? re.GetString() : null;
                    var keyLesson = body.TryGetProperty("keyLesson", out var kl) ? kl.GetString() : null;

                    Json(resp, new { ok = true, bug = Norrebex.Core.ResolveBug(bugId, resEvidenceUri, keyLesson) });
                    return;
                }

                if (path == "/bugs" && method == "GET")
                {
                    Json(resp, Norrebex.Core.ListBugs());
                    return;
                }

                // POST /stamp — Camera stamp: capture full screen, apply red X + date timestamp
                if (path == "/stamp" && method == "POST")
                {
                    string result;
                    // Every outcome is answered with ok true. A missing file, an image for the
                    // wrong architecture or any other failure only changes the text in result.
                    try
                    {
                        var stamper = new NorrebexCameraStamper();
                        result = stamper.Describe();
                    }
                    catch (FileNotFoundException ex)
                    {
                        result = $"Failed to load DLL: {ex.FileName}. Is Norrebex.dll built? Run: dev.cmd build && dotnet build native/norrebex-camera/Norrebex.csproj -c Release";
                    }
                    catch (BadImageFormatException ex)
                    {
                        result = $"Failed to load DLL: {ex.FileName}. Architecture mismatch (32-bit vs 64-bit). System is x64, DLL is x86. Run: dotnet build native/norrebex-camera/Norrebex.csproj -c Release from Developer PowerShell for VS 2022.";
                    }
                    catch (Exception ex)
                    {
                        result = $"Error: {ex.Message}";
                    }
                    Json(resp, new { ok = true, result });
                    return;
                }

                // POST /camera/capture-url — Camera capture from URL (WebView2 BlankShot)
                if (path == "/camera/capture-url" && method == "POST")
                {
                    var body = await ReadBody(ctx);
                    var url = body.TryGetProperty("url", out var u) ? u.GetString() : null;
                    // maxWidth and maxHeight stay null unless given as numbers, and timeoutSeconds
                    // defaults to 30. A number that is not an int32 makes GetInt32 throw and ends
                    // in the 500 reply.
                    int? maxWidth = body.TryGetProperty("maxWidth", out var mw) && mw.ValueKind == JsonValueKind.Number ? mw.GetInt32() : null;
                    int? maxHeight = body.TryGetProperty("maxHeight", out var mh) && mh.ValueKind == JsonValueKind.Number ? mh.GetInt32() : null;
                    int timeoutSeconds = body.TryGetProperty("timeoutSeconds", out var ts) && ts.ValueKind == JsonValueKind.Number ? ts.GetInt32() : 30;

                    if (string.IsNullOrWhiteSpace(url))
                    {
                        resp.StatusCode = 400;
                        Json(resp, new { error = "url is required" });
                        return;
                    }

                    string? result;
                    try
                    {
                        result = await NorrebexCameraStamper.CaptureUrlScreenshotAsync(url, maxWidth, maxHeight, timeoutSeconds);
                    }
                    catch (Exception ex)
                    {
                        resp.StatusCode = 500;
                        Json(resp, new { error = ex.Message });
                        return;
                    }

                    // A null result without an exception is also reported as 500.
                    if (result == null)
                    {
                        resp.StatusCode = 500;
                        Json(resp, new { error = "Failed to capture screenshot from URL" });
                        return;
                    }

                    Json(resp, new { ok = true, result });
                    return;
                }

                // POST /camera/stamp-image — Camera stamp: receive full-screen image, apply red X + date timestamp
                if (path == "/camera/stamp-image" && method == "POST")
                {
                    var body = await ReadBody(ctx);
                    var imageBase64 = body.TryGetProperty("image", out var imgEl) ? imgEl.GetString() : null;
                    var date = body.TryGetProperty("date", out var dtEl) ? dtEl.GetString() : null;

                    if (string.IsNullOrWhiteSpace(imageBase64))
                    {
                        resp.StatusCode = 400;
                        Json(resp, new { error = "image (base64 PNG) is required" });
                        return;
                    }

                    string? stampedBase64 = null;
                    string? error = null;

                    try
                    {
                        // Base64 that cannot be decoded throws inside the try. It becomes a 500
                        // reply with errorCode 1 and the exception message, just like a null
                        // result from StampFromImage.
                        var imageData = Convert.FromBase64String(imageBase64);
                        var stamped = NorrebexCameraStamper.StampFromImage(imageData, NorrebexCameraStamper.Settings);
                        if (stamped != null)
                        {
                            stampedBase64 = Convert.ToBase64String(stamped);
                        }
                        else
                        {
                            error = "Failed to apply stamp to image";
                        }
                    }
                    catch (Exception ex)
                    {
                        error = ex.Message;
                    }

                    if (stampedBase64 == null)
                    {
                        resp.StatusCode = 500;
                        Json(resp, new { error, errorCode = 1 });
                        return;
                    }

                    // date is echoed back unchecked, and stampOffset is read from the stamper's
                    // current settings.
                    Json(resp, new
                    {
                        ok = true,
                        data = new
                        {
                            stampedImage = stampedBase64,
                            stampedDate = date,
                            stampOffset = new { x = NorrebexCameraStamper.Settings.CrossMarginRight, y = NorrebexCameraStamper.Settings.CrossMarginBottom },
                            imageSize = new { width = 1200, height = 900 }
                        },
                        errorCode = 0
                    });
                    return;
                }

                // GET /terminal/aliases — Returns all registered terminal path aliases
                if (path == "/terminal/aliases")
                {
                    var aliases = GetTerminalAliases();
                    Json(resp, new { ok = true, data = aliases });
                    return;
                }

                // ============================
                // Wave 8A: /projects/bulk-stamp
                // ============================
                if (path == "/projects/bulk-stamp" && method == "POST")
                {
                    var body = await ReadBody(ctx);
                    // projectPaths must be a JSON array; any other value type makes EnumerateArray
                    // throw and ends in the 500 reply. Null and blank items are dropped before
                    // counting.
                    var projectPaths = body.TryGetProperty("projectPaths", out var pp) ? pp.EnumerateArray().Select(x => x.GetString()).Where(x => !string.IsNullOrWhiteSpace(x)).ToArray() : null;
                    if (projectPaths == null || projectPaths.Length == 0)
                    {
                        resp.StatusCode = 400;
                        Json(resp, new { error = "projectPaths (array) is required" });
                        return;
                    }
                    var results = await StampProjectsBatchAsync(projectPaths);
                    // total counts the paths left after blanks are dropped, and stamped is the
                    // size of the list StampProjectsBatchAsync returned.
                    Json(resp, new { ok = true, data = new { total = projectPaths.Length, stamped = results.Count, results } });
                    return;
                }

                // =============================
                // Wave 8A: /projects/git-status
                // =============================
                if (path == "/projects/git-status" && method == "POST")
                {
                    var body = await ReadBody(ctx);

                    // project-repo phase removed in master wave 2 — return stub
                    resp.StatusCode = 200;
                    Json(resp, new { ok = true, data = Array.Empty<object>() });
                    return;
                }

                // =============================
                // Wave 8A: /projects/codex-exec
                // =============================
                if (path == "/projects/codex-exec" && method == "POST")
                {
                    var body = await ReadBody(ctx);
                    var projectPaths = body.TryGetProperty("projectPaths", out var pp) ? pp.EnumerateArray().Select(x => x.GetString()).Where(x => !string.IsNullOrWhiteSpace(x)).ToArray() : null;
                    var prompt = body.TryGetProperty("prompt", out var pr) ? pr.GetString() : null;
                    // Up to 4 workers are used by default here, against 1 for /projects/do-work; a
                    // missing prompt is sent as the empty string.
                    int maxWorkers = body.TryGetProperty("maxWorkers", out var mw) && mw.ValueKind == JsonValueKind.Number ? mw.GetInt32() : 4;
                    var shell = body.TryGetProperty("shell", out var sh) ? sh.GetString() : null;
                    var model = body.TryGetProperty("model", out var md) ? md.GetString() : null;

                    if (projectPaths == null || projectPaths.Length == 0)
                    {
                        resp.StatusCode = 400;
                        Json(resp, new { error = "projectPaths (array) is required" });
                        return;
                    }

                    var agentType = shell == "codex" ? AgentType.Codex : AgentType.Codex;
                    var results = await ExecBatchAsync(projectPaths, prompt ?? "", agentType, model, maxWorkers);
                    Json(resp, new { ok = true, data = results });
                    return;
                }

                // ==========================
                // Wave 8A: /projects/do-work
                // ==========================
                if (path == "/projects/do-work" && method == "POST")
                {
                    var body = await ReadBody(ctx);
                    var projectPaths = body.TryGetProperty("projectPaths", out var pp) ? pp.EnumerateArray().Select(x => x.GetString()).Where(x => !string.IsNullOrWhiteSpace(x)).ToArray() : null;
                    var prompt = body.TryGetProperty("prompt", out var pr) ? pr.GetString() : null;
                    var model = body.TryGetProperty("model", out var md) ? md.GetString() : null;
                    // maxWorkers defaults to 1 here, so without a value the paths are handed to
                    // ExecBatchAsync with a single worker.
                    int maxWorkers = body.TryGetProperty("maxWorkers", out var mw) && mw.ValueKind == JsonValueKind.Number ? mw.GetInt32() : 1;

                    if (projectPaths == null || projectPaths.Length == 0)
                    {
                        resp.StatusCode = 400;
                        Json(resp, new { error = "projectPaths (array) is required" });
                        return;
                    }

                    // do-work defaults to gpt-5.3-codex via Codex if no model specified
                    var doWorkModel = model ?? "gpt-5.3-codex";
                    var results = await ExecBatchAsync(projectPaths, prompt ?? "", AgentType.Codex, doWorkModel, maxWorkers);
                    Json(resp, new { ok = true, data = results });
                    return;
                }

                if (path == "/mcp/process" && method == "POST")
                {
                    var body = await ReadBody(ctx);
                    var clientName = body.TryGetProperty("clientName", out var cn) ? cn.GetString() ?? "UnknownMCP" : "UnknownMCP";
                    // pid defaults to 0; a pid value that is not an int32 number makes GetInt32
                    // throw and ends in the 500 reply.
                    int pid = body.TryGetProperty("pid", out var pid0) ? pid0.GetInt32() : 0;

                    if (App != null)
                    {
                        // On the UI thread, every project whose folder name equals clientName gets
                        // one new mcp-client agent for this pid, unless an agent there already
                        // matches it through Is. The reply is ok even when App is null or nothing
                        // matched.
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            var list = App.Projects.ToList();
                            foreach (var p in list)
                            {
                                if (p.FolderName == clientName && !p.Agents.Any(a => a.Is(pid)))
                                {
                                    p.Agents.Add(new AgentInfo(pid, p.ProjectPath, "mcp-client", "mcp_client", p.FolderName));
                                }
                            }
                        });
                    }

                    Json(resp, new { ok = true });
                    return;
                }

                if (path == "/mcp/agent/capture" && method == "POST")
                {
                    var body = await ReadBody(ctx);
                    var clientName = body.TryGetProperty("clientName", out var cn) ? cn.GetString() ?? "UnknownMCP" : "UnknownMCP";
                    var name = body.TryGetProperty("name", out var n) ? n.GetString() : null;
                    var sessionId = body.TryGetProperty("sessionId", out var si) ? si.GetString() : null;

                    if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(sessionId))
                    {
                        resp.StatusCode = 400;
                        Json(resp, new { error = "name and sessionId are required" });
                        return;
                    }

                    if (App != null)
                    {
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            var list = App.Projects.ToList();
                            foreach (var p in list)
                            {
                                if (p.FolderName == clientName)
                                {
                                    // An agent is matched by display name or session name. A match
                                    // gets the new session id and name; otherwise a new agent with
                                    // pid 0 is added under that name.
                                    var agent = System.Linq.Enumerable.FirstOrDefault(p.Agents, a => a.DisplayName == name || (a.SessionName == name));
                                    if (agent != null)
                                    {
                                        agent.SessionId = sessionId;
                                        agent.SessionName = name;
                                    }
                                    else
                                    {
                                        p.Agents.Add(new AgentInfo(0, p.ProjectPath, sessionId, "mcp_client", name));
                                    }
                                }
                            }
                        });
                    }

                    Json(resp, new { ok = true });
                    return;
                }

                if (path == "/mcp/agent/lifecycle" && method == "POST")
                {
                    var body = await ReadBody(ctx);
                    var clientName = body.TryGetProperty("clientName", out var cn) ? cn.GetString() ?? "UnknownMCP" : "UnknownMCP";
                    var agentName = body.TryGetProperty("agentName", out var an) ? an.GetString() : null;
                    var action = body.TryGetProperty("action", out var ac) ? ac.GetString() : null;
                    var commandText = body.TryGetProperty("commandText", out var ct) ? ct.GetString() : null;

                    if (App != null)
                    {
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            var list = App.Projects.ToList();
                            foreach (var p in list)
                            {
                                if (p.FolderName == clientName)
                                {
                                    // spawn adds an agent only if none has the name; close and
                                    // kill remove every agent with it; sleep and wake set
                                    // IsStopped; command runs a slash command. Any other action
                                    // changes nothing but is still answered ok.
                                    if (action == "spawn")
                                    {
                                        if (!p.Agents.Any(a => a.DisplayName == agentName || a.SessionName == agentName))
                                        {
                                            p.Agents.Add(new AgentInfo(0, p.ProjectPath, "mcp-agent", "mcp_agent", agentName));
                                        }
                                    }
                                    else if (action == "close" || action == "kill")
                                    {
                                        var toRemove = p.Agents.Where(a => a.DisplayName == agentName || a.SessionName == agentName).ToList();
                                        foreach (var a in toRemove) p.Agents.Remove(a);
                                    }
                                    else if (action == "sleep")
                                    {
                                        // Mark agent as stopped/sleeping
                                        var agent = p.Agents.FirstOrDefault(a => a.DisplayName == agentName || a.SessionName == agentName);
                                        if (agent != null) agent.IsStopped = true;
                                    }
                                    else if (action == "wake")
                                    {
                                        // Mark agent as running/awake
                                        var agent = p.Agents.FirstOrDefault(a => a.DisplayName == agentName || a.SessionName == agentName);
                                        if (agent != null) agent.IsStopped = false;
                                    }
                                    else if (action == "command" && !string.IsNullOrWhiteSpace(commandText))
                                    {
                                        // A leading slash is added when missing, so camera and
                                        // /camera both select the branch below.
                                        var cmdToRun = commandText.StartsWith("/") ? commandText : "/" + commandText;

                                        if (cmdToRun == "/camera")
                                        {
                                            // Snap blank screenshot to agent work folder, copy path to clipboard, fire URI handler
                                            var repoFolder = p.ProjectPath;
                                            // The timestamp uses local time in the form
                                            // yyyy-MM-dd_HHmmss, giving file names like
                                            // blank_<timestamp>.png in the project folder.
                                            var ts = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
                                            var filename = $"blank_{ts}.png";
                                            var filepath = Path.Combine(repoFolder, filename);
                                            try { System.IO.File.WriteAllText(filepath, "BLANK SCREENSHOT CAPTURE — action/camera"); } catch (Exception ex) { Debug.WriteLine($"Norrebex.UI /camera file write error: {ex.Message}"); }
                                            // Clipboard.SetText runs even when the file write
                                            // failed, so the path is copied either way.
                                            Clipboard.SetText(filepath);
                                            try { Process.Start(new ProcessStartInfo { FileName = "norrebex://blank", UseShellExecute = true }); } catch (Exception ex) { Debug.WriteLine($"Norrebex.UI /camera URI handler error: {ex.Message}"); }
                                        }
                                        else if (cmdToRun == "/caftaray")
                                        {
                                            // Claude Code fires its own URI now - forward to CAFTARAY
                                            var ts = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
                                            try
                                            {
                                                Process.Start(new ProcessStartInfo { FileName = "norrebex://caftaray", UseShellExecute = true });
                                                // The clipboard is set only after the handler launch
                                                // succeeds; a launch failure skips it.
                                                Clipboard.SetText($"caftaray_{ts}");
                                            }
                                            catch (Exception ex) { Debug.WriteLine($"Norrebex.UI /caftaray URI handler error: {ex.Message}"); }
                                        }
                                        else
                                        {
                                            // Any other command is handed to the monitor's
                                            // LogEntry as an activity entry tagged McpServer,
                                            // provided App and the monitor instance are not null.
                                            var orchestrator = App != null ? NorrebexMonitorViewModel.Instance : null;
                                            orchestrator?.LogEntry(new ActivityLogEntry
                                            {
                                                ActionType = "command",
                                                Summary = $"Run {cmdToRun}",
                                                Target = p.FolderName,
                                                Command = cmdToRun,
                                                Source = "McpServer"
                                            });
                                        }
                                    }
                                }
                            }
                        });
                    }

                    Json(resp, new { ok = true });
                    return;
                }

                if (path == "/mcp/job/fanout" && method == "POST")
                {
                    var body = await ReadBody(ctx);
                    var projectPath = body.TryGetProperty("projectPath", out var pp) ? pp.GetString() : null;
                    var agentName = body.TryGetProperty("agentName", out var an) ? an.GetString() : null;
                    var command = body.TryGetProperty("command", out var cmd) ? cmd.GetString() : null;

                    if (string.IsNullOrWhiteSpace(projectPath) || string.IsNullOrWhiteSpace(command))
                    {
                        resp.StatusCode = 400;
                        Json(resp, new { error = "projectPath and command are required" });
                        return;
                    }

                    // Same slash rule as the lifecycle route: run becomes /run.
                    var cmdToRun = command.StartsWith("/") ? command : "/" + command;
                    var orchestrator = App != null ? NorrebexMonitorViewModel.Instance : null;
                    orchestrator?.LogEntry(new ActivityLogEntry
                    {
                        ActionType = "fanout-job-dispatch",
                        Summary = $"Run {cmdToRun} fan-out",
                        Target = agentName ?? projectPath,
                        Command = cmdToRun,
                        Source = "McpServer"
                    });

                    // Directly broadcast to local agent windows on this machine to decouple test environment from cxdb polling requirements
                    var successful = 1;
                    // successful starts at 1 and drops to 0 only if the broadcast throws, so ok
                    // reports whether BroadcastToAgentsByProjectPath returned without an
                    // exception.
                    try
                    {
                        Norrebex.Core.BroadcastToAgentsByProjectPath(new[] { projectPath }, cmdToRun);
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"[Norrebex fan-out] Broadcast failed: {ex.Message}");
                        successful = 0;
                    }
                    Json(resp, new { ok = successful > 0, successfulSleeves = successful });
                    return;
                }

                // ==========================
                // Wave 8A: /projects/progress
                // ==========================
                if (path == "/projects/progress" && method == "POST")
                {
                    var body = await ReadBody(ctx);
                    var projectPath = body.TryGetProperty("projectPath", out var pp) ? pp.GetString() : null;
                    if (string.IsNullOrWhiteSpace(projectPath))
                    {
                        resp.StatusCode = 400;
                        Json(resp, new { error = "projectPath is required" });
                        return;
                    }

                    // Every PNG under NorrebexCameraStamper.ReportCallsBase is counted, in all
                    // subfolders; projectPath is only checked for presence and echoed in the
                    // reply.
                    var files = Directory.Exists(NorrebexCameraStamper.ReportCallsBase)
                        ? Directory.GetFiles(NorrebexCameraStamper.ReportCallsBase, "*.png", SearchOption.AllDirectories)
                        : Array.Empty<string>();

                    var recent = files.Where(f =>
                    {
                        var fn = Path.GetFileNameWithoutExtension(f);
                        // A file is kept when its name, split on hyphens and underscores, has at
                        // least two parts and ends in img or have. shot_01-img is kept; img alone
                        // has one part and is dropped.
                        var parts = fn.Split('-', '_');
                        return parts.Length >= 2 && (parts[^1] == "img" || parts[^1] == "have");
                    }).OrderByDescending(f => File.GetLastWriteTimeUtc(f)).ToArray();

                    // Files are sorted newest first by UTC write time, so latest is the most
                    // recent match and its folder name becomes lineStamp. With no match these and
                    // latestCallPath are null, and the name and time fields are empty strings.
                    var latest = recent.FirstOrDefault();
                    var sessionDir = latest != null ? Path.GetDirectoryName(latest) : null;
                    var lineStamp = sessionDir is null ? null : new DirectoryInfo(sessionDir).Name;

                    Json(resp, new
                    {
                        ok = true,
                        data = new
                        {
                            projectPath,
                            sessionPath = sessionDir,
                            lineStamp,
                            total = files.Length,
                            recentCallCount = recent.Length,
                            latestCall = latest is null ? "" : Path.GetFileName(latest),
                            latestCallPath = latest,
                            latestCallUtc = latest is null ? "" : File.GetLastWriteTimeUtc(latest).ToString("o")
                        }
                    });
                    return;
                }

                // ==========================
                // Wave 8A: /projects/cancel
                // ==========================
                if (path == "/projects/cancel" && method == "POST")
                {
                    var body = await ReadBody(ctx);

                    // project-repo phase removed in master wave 2 — return stub
                    resp.StatusCode = 200;
                    Json(resp, new { ok = true, data = new { canceled = false, reason = "cancel not implemented in master wave 2" } });
                    return;
                }

                // Any path the project-context helper recognises is handled here. A null means no
                // such route, and the request goes on to the 404 reply.
                var projectContextHostPath = TryGetProjectContextHostPath(path);
                if (projectContextHostPath != null)
                {
                    var host = App;
                    if (host == null)
                    {
                        resp.StatusCode = 503;
                        Json(resp, new { error = "App not ready" });
                        return;
                    }

                    Guid? requestedProjectId = null;
                    // For GET the projectId comes from the query string, and a malformed value is
                    // ignored as if it were absent.
                    if (string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase))
                    {
                        if (ctx.Request.QueryString["projectId"] is string requestedIdText &&
                            Guid.TryParse(requestedIdText, out var parsedProjectId))
                        {
                            requestedProjectId = parsedProjectId;
                        }
                    }

                    JsonElement? projectContextBody = null;
                    // Other methods must send a JSON body. A projectId property there must be a
                    // GUID string, otherwise 400, while an absent one leaves the id unset.
                    if (!string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase))
                    {
                        projectContextBody = await ReadBody(ctx);
                        if (projectContextBody.Value.TryGetProperty("projectId", out var projectIdRaw))
                        {
                            if (projectIdRaw.ValueKind != JsonValueKind.String ||
                                !Guid.TryParse(projectIdRaw.GetString(), out var parsedProjectId))
                            {
                                resp.StatusCode = 400;
                                Json(resp, new { error = "projectId must be a valid GUID::" });
                                return;
                            }

                            requestedProjectId = parsedProjectId;
                        }
                    }

                    // ResolveProjectContextRequest picks the target project and id before anything
                    // runs on the UI thread, and its failure status and error are returned
                    // unchanged.
                    var resolution = ResolveProjectContextRequest(
                        host,
                        method,
                        projectContextHostPath,
                        requestedProjectId);
                    if (!resolution.IsSuccess)
                    {
                        resp.StatusCode = resolution.StatusCode;
                        Json(resp, new { error = resolution.Error });
                        return;
                    }

                    var (targetProject, requestProjectId) = resolution.Value;
                    // The handler runs on the UI thread through InvokeOnUIThread and receives a
                    // null body for GET requests.
                    var handlerResult = await InvokeOnUIThread(() => HandleProjectContextRequestAsync(
                        host,
                        method,
                        projectContextHostPath,
                        targetProject,
                        requestProjectId,
                        projectContextBody));
                    if (!handlerResult.IsSuccess)
                    {
                        resp.StatusCode = handlerResult.StatusCode;
                        Json(resp, new { error = handlerResult.Error });
                        return;
                    }

                    Json(resp, handlerResult.Value);
                    return;
                }

                // Reached by unknown paths and by known paths sent with the wrong method, for
                // example GET /agents/launch.
                resp.StatusCode = 404;
                Json(resp, new { error = "Unknown endpoint" });
            }
            catch (Exception ex)
            {
                // The error body is written directly, without Json's indentation, and carries only
                // the exception message.
                resp.StatusCode = 500;
                Debug.WriteLine($"Norrebex.UI root run failed: {ex.Message}");
                var body = JsonSerializer.Serialize(new { error = ex.Message });
                var bytes = System.Text.Encoding.UTF8.GetBytes(body);
                resp.ContentType = "application/json";
                resp.ContentLength64 = bytes.Length;
                await resp.OutputStream.WriteAsync(bytes);
                resp.Close();
            }
        }

        /// <summary>
        /// Reads the whole request body as text and returns its root element. An empty or invalid
        /// body makes JsonDocument.Parse throw, and TryGetProperty on the result throws if the root
        /// is not an object; both end in the 500 reply.
        /// </summary>
        private static async Task<JsonElement> ReadBody(HttpListenerContext ctx)
        {
            using var sr = new StreamReader(ctx.Request.InputStream);
            var body = await sr.ReadToEndAsync();
            return JsonDocument.Parse(body).RootElement;
        }

        /// <summary>
        /// Serializes data as indented UTF-8 JSON, sets the length from the byte count and closes
        /// the response, so it must be the last write for a request; every branch returns straight
        /// after calling it.
        /// </summary>
        private static void Json(HttpListenerResponse resp, object data)
        {
            resp.ContentType = "application/json";
            var body = System.Text.Json.JsonSerializer.Serialize(data, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            var bytes = System.Text.Encoding.UTF8.GetBytes(body);
            // ContentLength64 is set before writing, because HttpListener needs the length before
            // any body bytes are sent.
            resp.ContentLength64 = bytes.Length;
            resp.OutputStream.Write(bytes, 0, bytes.Length);
            resp.Close();
        }
    }
}
