using Avalonia.VisualTree;
using Norrebex.Core.Services;
using Norrebex.UI.Services;

namespace Norrebex.UI.Views;

/// <summary>What a note save reports to the view showing the editor.</summary>
internal sealed class NoteSnapshotSavedEventArgs : EventArgs
{
    internal bool IsManualSave { get; init; }

    /// <summary>The saved task's name, for the status line.</summary>
    internal string? ChangeDescription { get; init; }
}

/// <summary>
/// The note editor: the editor page (Editor/editor.html) in a web view, served from the loopback
/// <see cref="EditorFileServer"/>. The host keeps which note is shown and pushes it to the page
/// whenever the page (re)loads; the page posts its bridge messages (<see cref="EditorBridgeMessage"/>).
/// Saves, flushes, images and the spell-check setting are handled here; every other message goes
/// to the task page through <see cref="HostMessage"/>.
/// </summary>
internal sealed class NoteEditorView : UserControl
{
    private const string PageName = "editor.html";
    private const string PageResource = "Norrebex.UI.Editor.editor.html";

    /// <summary>The page is written and the file server pointed at it once, by the first editor.</summary>
    private static bool _pageServed;

    private readonly AvaloniaWebViewHost _host;
    private readonly NativeWebView _webView;
    private readonly EditorFlushes _flushes = new();
    private string _parentType = "task";
    private int? _noteId;
    private string _html = "";
    private bool _readOnly;
    private NoteHistoryService? _history;
    private SettingsService? _settings;
    private ProjectService? _projects;

    /// <summary>The latest save; a flush answer waits for it, so "flushed" means "stored".</summary>
    private Task _lastSave = Task.CompletedTask;

    /// <summary>Bridge messages the task page acts on (link, open task, find, Markdown, history, drops...).</summary>
    internal event EventHandler<EditorBridgeMessage>? HostMessage;

    /// <summary>Raised once, when the page has first loaded.</summary>
    internal event EventHandler? EditorReady;

    internal event EventHandler<NoteSnapshotSavedEventArgs>? SnapshotSaved;

    internal bool IsReady { get; private set; }

    internal NoteEditorView()
    {
        ServePage();
        _host = new AvaloniaWebViewHost(App.EditorServerPort);
        _webView = _host.AsControl();
        _webView.Background = AppTheme.Brush("BgPrimary");
        Content = _webView;
        _host.NavigationCompleted += OnPageLoaded;
        _host.NavigationFailed += (_, _) => AppPaths.Log("The note editor page failed to load", _webView.Source);
        _host.MessageReceived += (_, raw) => _ = HandleMessageAsync(raw);
        // On X11 a file dragged from the desktop is dropped on the window, never on the page in the
        // native web view, so the drop is taken here and passed on as the page would.
        FileDropZone.Attach(this, paths =>
        {
            if (!_readOnly && _noteId is int id)
                HostMessage?.Invoke(this, new EditorBridgeMessage(EditorBridgeMessageKind.FilesDropped, NoteId: id, Files: TaskFileDrop.ReadPaths(paths)));
        });
        // Source rather than Navigate: the web view loads it again if it is re-created after a move.
        if (App.EditorServerPort > 0)
            _webView.Source = new Uri($"http://127.0.0.1:{App.EditorServerPort}/{PageName}");
    }

    /// <summary>
    /// Writes the shipped page into <see cref="AppPaths.EditorDirectory"/> (a newer program brings
    /// a newer page) and points the file server there.
    /// </summary>
    private static void ServePage()
    {
        if (_pageServed)
            return;
        _pageServed = true;
        try
        {
            using var stream = typeof(NoteEditorView).Assembly.GetManifestResourceStream(PageResource)!;
            using var reader = new StreamReader(stream);
            Directory.CreateDirectory(AppPaths.EditorDirectory);
            File.WriteAllText(Path.Combine(AppPaths.EditorDirectory, PageName), NoteEditorLogic.BuildPage(reader.ReadToEnd()));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A page left from an earlier start is still served.
            AppPaths.Log("Writing the note editor page failed", ex);
        }
        App.EditorFileServer?.SetFolder(AppPaths.EditorDirectory);
    }

    /// <summary>The note's HTML from its stored form (editor JSON or plain HTML), e.g. a snapshot's.</summary>
    internal static string ExtractHtml(string? stored) => TaskCompareLogic.ExtractRawNotesHtml(stored);

    /// <summary>
    /// Which note the editor edits. Call <see cref="SetContent"/> after it; an edit of the note
    /// shown before is saved under that note's id by the page.
    /// </summary>
    internal void Initialize(string parentType, int id, NoteHistoryService history, SettingsService settings, ProjectService? projects = null)
    {
        _parentType = parentType;
        _noteId = id;
        _history = history;
        _settings = settings;
        _projects = projects;
    }

    /// <summary>Shows a stored note (sanitized: the page may speak to the host).</summary>
    internal void SetContent(string? storedNotes)
    {
        _html = SafeHtmlSanitizer.SanitizeNoteHtml(ExtractHtml(storedNotes));
        _ = PushContentAsync();
    }

    internal void FocusEditor()
    {
        _webView.Focus();
        _ = RunAsync(NoteEditorLogic.Call("focus"));
    }

    internal Task SetReadOnlyAsync(bool readOnly)
    {
        _readOnly = readOnly;
        return RunAsync(NoteEditorLogic.Call("setReadOnly", readOnly));
    }

    /// <summary>
    /// Asks the page to save what it holds now and waits until that save is stored. False when
    /// the page did not answer within <paramref name="timeout"/>.
    /// </summary>
    internal async Task<bool> FlushPendingSaveAsync(TimeSpan timeout)
    {
        // A page not loaded, or showing no note, holds nothing to save.
        if (!IsReady || _noteId is null)
            return true;
        var (token, done) = _flushes.Begin();
        await RunAsync(NoteEditorLogic.Call("flush", token));
        if (await Task.WhenAny(done, Task.Delay(timeout)) == done)
            return true;
        _flushes.Abandon(token);
        return false;
    }

    internal Task FindAsync(string query, bool matchCase, bool wholeWord, bool regex)
        => RunAsync(NoteEditorLogic.Call("find", query, matchCase, wholeWord, regex));

    internal Task FindStepAsync(int direction) => RunAsync(NoteEditorLogic.Call("findStep", direction));

    internal Task ReplaceAllAsync(string query, string replacement, bool matchCase, bool wholeWord, bool regex)
        => RunAsync(NoteEditorLogic.Call("replaceAll", query, replacement, matchCase, wholeWord, regex));

    internal Task ClearFindAsync() => RunAsync(NoteEditorLogic.Call("clearFind"));

    /// <summary>Puts a task link where the caret (or the selection) was when the link was asked for.</summary>
    internal Task InsertTaskLinkAsync(TaskLinkResult link)
        => RunAsync(NoteEditorLogic.Call("insertTaskLink", link.TaskId, link.ProjectId, link.TaskName));

    /// <summary>Adds HTML (an imported Markdown file, say) at the end of the note; it is saved like an edit.</summary>
    internal Task AppendHtmlAsync(string html)
        => RunAsync(NoteEditorLogic.Call("appendHtml", SafeHtmlSanitizer.SanitizeNoteHtml(html)));

    /// <summary>
    /// One message from the page, as the web view host delivers it (on the UI thread, in order).
    /// </summary>
    internal async Task HandleMessageAsync(string raw)
    {
        if (!EditorBridgeMessage.TryParse(raw, out var message) || message is null)
            return;
        try
        {
            switch (message.Kind)
            {
                case EditorBridgeMessageKind.AutoSave:
                case EditorBridgeMessageKind.ManualSave:
                    _lastSave = SaveAsync(message);
                    await _lastSave;
                    break;
                case EditorBridgeMessageKind.Flushed:
                    // The page posts its save before the answer, so _lastSave is that save.
                    await _lastSave;
                    _flushes.Complete(message.Id);
                    break;
                case EditorBridgeMessageKind.FetchImage:
                    await AnswerImageAsync(message);
                    break;
                case EditorBridgeMessageKind.SpellChanged:
                    SaveSpellCheck(message.Lang ?? "off");
                    break;
                default:
                    HostMessage?.Invoke(this, message);
                    break;
            }
        }
        catch (Exception ex)
        {
            AppPaths.Log($"The note editor's {message.Kind} message failed", ex);
        }
    }

    private async Task SaveAsync(EditorBridgeMessage message)
    {
        var history = _history ?? App.NoteHistoryService;
        if (history is null)
            return;
        var manual = message.Kind == EditorBridgeMessageKind.ManualSave;
        var projects = _projects ?? App.ProjectService;
        // The page names the note it was showing, so a save landing after a task switch still
        // goes to its own note.
        var saved = await NoteSaveLogic.SaveAsync(_parentType, message.NoteId, NoteEditorLogic.NoteJson(message.Content!),
            manual, manual ? Language.NoteChangeManualSave : null, projects, history, AppPaths.Log);
        if (!saved)
            return;
        if (message.NoteId == _noteId)
            _html = message.Content!;

        var name = _parentType == "task" && projects is not null && message.NoteId is int id
            ? projects.GetTaskNames([id]).GetValueOrDefault(id)
            : null;
        SnapshotSaved?.Invoke(this, new NoteSnapshotSavedEventArgs { IsManualSave = manual, ChangeDescription = name });
        if (MainWindow.Instance is { } window)
        {
            window.SaveStatusText.Text = SaveStatusLogic.ToolbarText(
                this.FindAncestorOfType<TaskDetailView>() is not null, SaveStatusLogic.Describe(manual, name));
            // The status line starts hidden (MainWindow.axaml); a save is what shows it.
            window.SaveStatusText.IsVisible = window.SaveStatusText.Text.Length > 0;
        }
    }

    private async Task AnswerImageAsync(EditorBridgeMessage message)
    {
        var history = _history ?? App.NoteHistoryService;
        if (history is null || NoteEditorLogic.ImageDataUrl(history, message.Url!) is not { } dataUrl)
            return;
        await RunAsync(NoteEditorLogic.Call("imageFetched", message.Id, dataUrl));
    }

    private void SaveSpellCheck(string lang)
    {
        if ((_settings ?? App.SettingsService) is not { } service)
            return;
        var settings = service.Load();
        settings.SpellCheckLang = lang;
        service.Save(settings);
    }

    private async void OnPageLoaded(object? sender, EventArgs e)
    {
        var first = !IsReady;
        IsReady = true;
        await PushContentAsync();
        if (first)
            EditorReady?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Strings, theme and spell check go along with every note, so a language, theme or setting
    /// changed since shows on the next note. So does whether a host takes the page's
    /// <see cref="HostMessage"/>s: without one (the full-screen window) the page offers none of the
    /// tools that need it.
    /// </summary>
    private async Task PushContentAsync()
    {
        if (!IsReady)
            return;
        try
        {
            var spell = (_settings ?? App.SettingsService)?.Load().SpellCheckLang ?? "off";
            await RunAsync(NoteEditorLogic.Call("setup", NoteEditorLogic.PageStrings(), ThemeVariables(), spell, HostMessage is not null));
            if (_noteId is int id)
                await RunAsync(NoteEditorLogic.Call("setContent", id, _html, _readOnly));
        }
        catch (Exception ex)
        {
            AppPaths.Log("Showing a note in the editor failed", ex);
        }
    }

    /// <summary>The page's CSS variables from the current theme.</summary>
    private static Dictionary<string, string> ThemeVariables()
    {
        // Highlights are the status colours, see-through so the text stays readable on any theme.
        static string Tint(string key)
        {
            var c = AppTheme.Color(key);
            return $"rgba({c.R},{c.G},{c.B},0.35)";
        }
        return new Dictionary<string, string>
        {
            ["bg"] = TaskCompareView.CssColor("BgPrimary"),
            ["fg"] = TaskCompareView.CssColor("FgPrimary"),
            ["muted"] = TaskCompareView.CssColor("FgMuted"),
            ["border"] = TaskCompareView.CssColor("BorderSubtle"),
            ["bar"] = TaskCompareView.CssColor("BgSecondary"),
            ["card"] = TaskCompareView.CssColor("BgCard"),
            ["hover"] = TaskCompareView.CssColor("BgHover"),
            ["accent"] = TaskCompareView.CssColor("AccentBlue"),
            ["accent-fg"] = TaskCompareView.CssColor("AccentBlueFg"),
            ["accent-tint"] = Tint("AccentBlue"),
            ["file-drop-color"] = TaskCompareView.CssColor("AccentBlue"),
            ["hl-yellow"] = Tint("NorrebexOrangeDot"),
            ["hl-pink"] = Tint("NorrebexRedDot"),
            ["hl-green"] = Tint("NorrebexGreenDot"),
        };
    }

    /// <summary>
    /// Runs a script on the page. Before the page has loaded there is nothing to run it on (the
    /// state is pushed on load instead); a page being reloaded throws, which is logged and dropped.
    /// </summary>
    private async Task RunAsync(string script)
    {
        if (!IsReady)
            return;
        try
        {
            await _host.ExecuteScriptAsync(script);
        }
        catch (Exception ex)
        {
            AppPaths.Log("A note editor script failed", ex);
        }
    }
}
