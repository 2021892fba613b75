namespace Norrebex.UI.Views;

/// <summary>
/// Discriminator for the parsed WebView postMessages coming out of the
/// editor pages, so the message names live in one place.
/// </summary>
internal enum EditorBridgeMessageKind
{
    /// <summary>Editor autosave tick.</summary>
    AutoSave,

    /// <summary>Editor manual save.</summary>
    ManualSave,

    /// <summary>Editor image request — host fetches the bytes and echoes back.</summary>
    FetchImage,

    /// <summary>Editor "Link task…" — host opens the picker.</summary>
    LinkTaskRequest,

    /// <summary>Editor clicked a task link — host navigates.</summary>
    OpenTask,

    /// <summary>Editor "Export to Markdown" action.</summary>
    ExportMarkdown,

    /// <summary>Editor "Import from Markdown" action.</summary>
    ImportMarkdownRequest,

    /// <summary>Editor search match count push.</summary>
    MatchCount,

    /// <summary>Editor content has loaded.</summary>
    ContentLoaded,

    /// <summary>Host opens the inline find overlay.</summary>
    OpenInlineSearch,

    /// <summary>Host opens the inline find/replace overlay.</summary>
    OpenInlineReplace,

    /// <summary>Host opens the cross-task finder.</summary>
    OpenTaskSearch,

    /// <summary>Host opens the New Item overlay.</summary>
    OpenNewItem,

    /// <summary>Host toggles the history sidebar.</summary>
    ToggleHistory,

    /// <summary>Spell checking was toggled.</summary>
    SpellChanged,

    /// <summary>Editor finished flushing its content to the host.</summary>
    Flushed,

    /// <summary>One or more files were dropped onto the editor.</summary>
    FilesDropped,

    /// <summary>A key typed over the page while the host's find bar has the keyboard.</summary>
    RelayedKey,
}
