/*
 * Supplies all user-facing text through static members that share one key-to-text dictionary. Load
 * must run first. It records the requested language and asks LoadStrings for a dictionary, taken
 * from a JSON file beside the executable or from an embedded resource. If that fails it tries
 * English, then settles on an empty dictionary, and stores the result in one assignment. Each
 * property then calls Get with its own key, and the parameterised members use that text as a
 * string.Format template. The two status switches pick among these properties, and EditorStrings
 * copies out the subset whose keys begin with "Editor".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace Norrebex.UI;

/// <summary>
/// Reads UI strings from <c>translations/{language}.json</c>. If the file is
/// missing or unreadable the embedded resource is used as fallback; if that
/// fails too, English is tried, and a missing key comes back in brackets.
/// </summary>
static class Language
{
    /// <summary>
    /// The live key-to-text table read by Get and EditorStrings. It starts empty, so any property
    /// read before Load returns its key in brackets, for example "[AppTitle]". Load replaces the
    /// whole reference rather than editing entries, so a reader holds either the old table or the
    /// new one.
    /// </summary>
    static Dictionary<string, string> _strings = new();
    /// <summary>
    /// Holds the language that was asked for, not the one that was actually loaded. After
    /// Load("fr") with no French file or resource, this still reads "fr" while the strings come
    /// from English or are empty.
    /// </summary>
    public static string CurrentLanguage { get; private set; } = "en";

    /// <summary>
    /// Loads a language and switches all later property reads to it. Text a caller read earlier is
    /// a plain string and keeps the old language. An exception that LoadStrings does not catch
    /// propagates out of here, and in that case CurrentLanguage has already been changed while
    /// _strings has not.
    /// </summary>
    public static void Load(string language = "en")
    {
        // Assigned before loading, so CurrentLanguage reflects the request even when both lookups
        // below return null.
        CurrentLanguage = language;
        // Fallback chain: the requested language, then "en", then an empty dictionary. Only a null
        // result moves to the next step. A language whose JSON is a valid but empty object ("{}")
        // deserializes to a non-null empty dictionary, so English is not tried and every property
        // shows its bracketed key. For Load("en") the English lookup simply runs twice when it
        // fails.
        _strings = LoadStrings(language) ?? LoadStrings("en") ?? new();
    }

    /// <summary>
    /// Returns a dictionary for one language, or null when neither source yields one. The language
    /// string is spliced unchanged into both the file path and the resource name, so "fr" is looked
    /// up as translations/fr.json and as the manifest resource "Norrebex.UI.Strings.fr.json".
    /// </summary>
    static Dictionary<string, string>? LoadStrings(string language)
    {
        // File copy alongside the exe
        var exeDir = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
        // ProcessPath can be null, and GetDirectoryName returns null for a root or null path. In
        // either case the app base directory is used as the folder holding translations.
        var filePath = Path.Combine(exeDir, "translations", $"{language}.json");
        // File.Exists returns false rather than throwing for a missing file, a directory, or a
        // path the process cannot see. Each of those goes straight to the embedded lookup.
        if (File.Exists(filePath))
        {
            try
            {
                // A successful parse returns at once, so the embedded resource is consulted only
                // when the file is absent or one of the three caught exceptions occurs. The JSON
                // must be one object whose values are all strings. An array, an empty file, or a
                // numeric value raises JsonException and falls through to the embedded copy.
                return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(filePath));
            }
            catch (IOException) { /* fall through to embedded */ }
            catch (JsonException) { /* fall through to embedded */ }
            catch (UnauthorizedAccessException) { /* fall through to embedded */ }
        }

        // Resources are read from the assembly containing this class, which is where the Strings
        // JSON files must be embedded for the lookup below to find them.
        var assembly = Assembly.GetExecutingAssembly();
        // Manifest names are built from the default namespace and folder, so this assumes the JSON
        // files sit under a Strings folder of the Norrebex.UI project. Moving or renaming them makes
        // this lookup return null without any error.
        var resourceName = $"Norrebex.UI.Strings.{language}.json";
        // The stream is disposed when the method returns. The StreamReader created inside it is
        // disposed at the end of the try block.
        using var stream = assembly.GetManifestResourceStream(resourceName);
        // A null stream means no resource has that exact, case-sensitive name. Execution then
        // skips to the null return without raising an error.
        if (stream != null)
        {
            try
            {
                using var reader = new StreamReader(stream);
                // The same string-to-string shape rules apply as for the file copy. A malformed
                // embedded JSON ends in null, which makes Load move on to English.
                return JsonSerializer.Deserialize<Dictionary<string, string>>(reader.ReadToEnd());
            }
            catch (IOException) { /* unreadable embedded resource */ }
            catch (JsonException) { /* malformed embedded resource */ }
        }

        // Reached when the file is absent or failed and the resource is missing or failed. Load
        // treats this null as the signal to try the next fallback.
        return null;
    }

    /// <summary>
    /// Lookup uses the dictionary's default comparer, which is ordinal and case-sensitive, so
    /// "appTitle" in a JSON file will not match the key "AppTitle". A miss returns the key in
    /// square brackets instead of throwing, which makes gaps in a translation visible on screen: a
    /// file lacking "BtnSave" shows "[BtnSave]".
    /// </summary>
    static string Get(string key) => _strings.TryGetValue(key, out var v) ? v : $"[{key}]";

    /// <summary>
    /// Each property repeats the lookup on every read instead of caching. A change of language
    /// through Load therefore shows up the next time a screen reads the property.
    /// </summary>
    public static string AppTitle => Get("AppTitle");
    public static string NewProject => Get("NewProject");
    public static string SearchPlaceholder => Get("SearchPlaceholder");
    public static string SortLastUpdatedDesc => Get("SortLastUpdatedDesc");
    public static string SortLastUpdatedAsc => Get("SortLastUpdatedAsc");
    public static string SortCreatedDesc => Get("SortCreatedDesc");
    public static string SortCreatedAsc => Get("SortCreatedAsc");
    public static string SortManual => Get("SortManual");
    public static string ViewDetailTooltip => Get("ViewDetailTooltip");
    public static string ViewIconTooltip => Get("ViewIconTooltip");
    public static string ViewTitleTooltip => Get("ViewTitleTooltip");
    public static string TooltipBack => Get("TooltipBack");
    public static string TooltipForward => Get("TooltipForward");
    public static string TooltipSetStatus => Get("TooltipSetStatus");
    public static string TooltipFullscreen => Get("TooltipFullscreen");
    public static string TooltipSearchTask => Get("TooltipSearchTask");
    public static string TooltipArchiveView => Get("TooltipArchiveView");
    public static string TooltipNewProject => Get("TooltipNewProject");
    public static string TooltipPreferences => Get("TooltipPreferences");
    public static string TooltipPreferencesUpdate => Get("TooltipPreferencesUpdate");

    /// <summary>
    /// The archive group mixes plain labels with formatted ones. The formatted members expect the
    /// caller to supply an already rendered date string.
    /// </summary>
    public static string ArchiveView => Get("ArchiveView");
    public static string ArchivedProjects => Get("ArchivedProjects");
    /// <summary>
    /// Every parameterised member here follows this pattern: the translated text is the template
    /// and the argument fills {0}. With a template "Archived on {0}" and argument "x", the result
    /// is "Archived on x". If the key is missing, the template is "[ArchivedOn]", which has no
    /// placeholder, so the argument is dropped and the bracketed key is returned.
    /// </summary>
    public static string ArchivedOn(string date) => string.Format(Get("ArchivedOn"), date);
    public static string LastUpdated(string date) => string.Format(Get("LastUpdated"), date);

    /// <summary>
    /// The project create and edit dialog labels. LabelDesc and LabelDescription are separate keys,
    /// and each must exist in the JSON to avoid a bracketed result.
    /// </summary>
    public static string CreateNewProject => Get("CreateNewProject");
    public static string EditProject => Get("EditProject");
    public static string LabelEmoji => Get("LabelEmoji");
    public static string LabelName => Get("LabelName");
    public static string LabelDesc => Get("LabelDesc");
    public static string LabelDescription => Get("LabelDescription");
    public static string LabelLastModified => Get("LabelLastModified");
    public static string ProjectNamePlaceholder => Get("ProjectNamePlaceholder");
    public static string ProjectDescPlaceholder => Get("ProjectDescPlaceholder");
    /// <summary>
    /// Taken from the loaded language at the moment it is read. A name stored from it keeps the
    /// language that was active then.
    /// </summary>
    public static string DefaultTaskName => Get("DefaultTaskName");

    public static string EditTask => Get("EditTask");
    public static string Archive => Get("Archive");
    public static string DeleteProject => Get("DeleteProject");
    public static string DeleteTask => Get("DeleteTask");
    /// <summary>
    /// Confirmation texts are plain lookups without arguments, so any item name must be shown by
    /// the caller separately from these strings.
    /// </summary>
    public static string ConfirmArchive => Get("ConfirmArchive");
    public static string ProjectBusySyncing => Get("ProjectBusySyncing");
    public static string ConfirmDelete => Get("ConfirmDelete");
    public static string ConfirmDeleteLastTask => Get("ConfirmDeleteLastTask");

    /// <summary>
    /// Button captions. BtnSaveCtrlS is its own key, so the shortcut text lives in the translation
    /// rather than being appended here.
    /// </summary>
    public static string BtnCreate => Get("BtnCreate");
    public static string BtnSave => Get("BtnSave");
    public static string BtnSaveCtrlS => Get("BtnSaveCtrlS");
    public static string BtnCancel => Get("BtnCancel");
    public static string BtnClose => Get("BtnClose");
    public static string BtnRestore => Get("BtnRestore");
    public static string BtnDelete => Get("BtnDelete");

    /// <summary>
    /// These two keys begin with "Editor", so EditorStrings includes them in the copy it hands out
    /// along with the highlight and context-menu keys further down.
    /// </summary>
    public static string EditorLoading => Get("EditorLoading");
    public static string EditorUnavailable => Get("EditorUnavailable");

    /// <summary>
    /// Tab captions. TabKanban and TabCompare appear later in the class but are looked up the same
    /// way.
    /// </summary>
    public static string TabNotes => Get("TabNotes");
    public static string TabTasks => Get("TabTasks");
    public static string TabFiles => Get("TabFiles");
    public static string TabTodoList => Get("TabTodoList");
    public static string AttachFile => Get("AttachFile");
    public static string NoAttachments => Get("NoAttachments");

    public static string TodoListEmpty => Get("TodoListEmpty");
    public static string TodoListMoveUp => Get("TodoListMoveUp");
    public static string TodoListMoveDown => Get("TodoListMoveDown");
    public static string TodoListDeleteItem => Get("TodoListDeleteItem");
    public static string TodoListHasNotes => Get("TodoListHasNotes");
    public static string AddItemPlaceholder => Get("AddItemPlaceholder");
    public static string NoteHistory => Get("NoteHistory");
    public static string NoteHistoryEmpty => Get("NoteHistoryEmpty");
    public static string NoteHistoryAutoSave => Get("NoteHistoryAutoSave");
    public static string NoteHistorySavedBadge => Get("NoteHistorySavedBadge");
    public static string NoteHistoryComputingDiff => Get("NoteHistoryComputingDiff");
    public static string NoteHistoryDiffTooLarge => Get("NoteHistoryDiffTooLarge");
    public static string NoteHistorySelectVersionPrompt => Get("NoteHistorySelectVersionPrompt");
    /// <summary>
    /// Although the name contains "Editor", the key starts with "NoteEditor", and the ordinal
    /// prefix test in EditorStrings excludes it. The description is inserted at {0} by the
    /// translation's template.
    /// </summary>
    public static string NoteEditorSavedManually(string desc) => string.Format(Get("NoteEditorSavedManually"), desc);
    public static string NoteEditorAutoSaved(string desc) => string.Format(Get("NoteEditorAutoSaved"), desc);
    public static string NoteEditorFullscreenAutoSaved => Get("NoteEditorFullscreenAutoSaved");
    public static string NoteEditorFullscreenManuallySaved(string desc) => string.Format(Get("NoteEditorFullscreenManuallySaved"), desc);
    public static string NoteEditorFullscreenHint => Get("NoteEditorFullscreenHint");
    public static string NoteChangeInitial => Get("NoteChangeInitial");
    public static string NoteChangeLargeAddition => Get("NoteChangeLargeAddition");
    public static string NoteChangeLargeDeletion => Get("NoteChangeLargeDeletion");
    public static string NoteChangeMinorEdit => Get("NoteChangeMinorEdit");
    public static string NoteChangeSmallChange => Get("NoteChangeSmallChange");
    public static string NoteChangeManualSave => Get("NoteChangeManualSave");
    public static string NoteChangeMdSync => Get("NoteChangeMdSync");
    public static string MdSyncNoFiles => Get("MdSyncNoFiles");
    /// <summary>
    /// Integer arguments go through string.Format with the current culture. A template like "{0} up
    /// to date" given 3 yields "3 up to date". A template that refers to {1} here would throw
    /// FormatException, because only one argument is passed.
    /// </summary>
    public static string MdSyncUpToDate(int n) => string.Format(Get("MdSyncUpToDate"), n);
    public static string MdSyncCreated(int n) => string.Format(Get("MdSyncCreated"), n);
    public static string DropOnlyMdFiles => Get("DropOnlyMdFiles");
    public static string DropTasksCreated(int n) => string.Format(Get("DropTasksCreated"), n);
    public static string DropFilesSkipped(int n) => string.Format(Get("DropFilesSkipped"), n);
    /// <summary>
    /// Drop and sync feedback. The file name is inserted as given, so any braces it contains are
    /// harmless: only the template is parsed for placeholders.
    /// </summary>
    public static string NoteChangeMdDrop(string fileName) => string.Format(Get("NoteChangeMdDrop"), fileName);
    public static string DropNoteFilled(string fileName) => string.Format(Get("DropNoteFilled"), fileName);
    public static string DropSubtasksCreated(int n) => string.Format(Get("DropSubtasksCreated"), n);
    public static string DropFilesAttached(int n) => string.Format(Get("DropFilesAttached"), n);
    public static string DropNothingAdded => Get("DropNothingAdded");
    public static string MdSyncUpdated(int n) => string.Format(Get("MdSyncUpdated"), n);
    public static string MdSyncUnchanged(int n) => string.Format(Get("MdSyncUnchanged"), n);

    /// <summary>
    /// Type names and folder menu texts, all plain lookups.
    /// </summary>
    public static string TypeTask => Get("TypeTask");
    public static string TypeProject => Get("TypeProject");
    public static string TypeFolder => Get("TypeFolder");
    public static string MenuMoveToFolder => Get("MenuMoveToFolder");
    public static string MenuRemoveFromFolder => Get("MenuRemoveFromFolder");
    public static string MenuMoveOutOfFolder => Get("MenuMoveOutOfFolder");
    public static string MenuRenameFolder => Get("MenuRenameFolder");
    public static string MenuUngroupFolder => Get("MenuUngroupFolder");
    public static string MoveToFolderTitle => Get("MoveToFolderTitle");
    public static string MoveToFolderLabel => Get("MoveToFolderLabel");
    public static string NewFolderOption => Get("NewFolderOption");
    public static string NewFolderNameLabel => Get("NewFolderNameLabel");
    public static string CreateInLabel => Get("CreateInLabel");
    public static string ListRootOption => Get("ListRootOption");
    public static string BtnMove => Get("BtnMove");
    public static string RenameFolderTitle => Get("RenameFolderTitle");

    /// <summary>
    /// The empty-result text is a separate key from the counted one, so the caller chooses which
    /// one to show.
    /// </summary>
    public static string SearchNoResults => Get("SearchNoResults");
    /// <summary>
    /// The template receives the count at {0} and the query at {1}. A translation may reorder them,
    /// for example placing "{1}" before "{0}", but must not use an index above 1.
    /// </summary>
    public static string SearchResultCount(int n, string q) => string.Format(Get("SearchResultCount"), n, q);
    public static string SearchContextTask(string project, string date) => string.Format(Get("SearchContextTask"), project, date);
    public static string TaskPickerSearch => Get("TaskPickerSearch");
    public static string TaskPickerLinkBtn => Get("TaskPickerLinkBtn");

    // ---- Preferences / Settings -------------------------------------------
    public static string PrefLanguageLabel => Get("PrefLanguageLabel");
    /// <summary>
    /// Preference labels. Theme names are translated keys too, so a new theme needs a key in every
    /// language file or it shows bracketed.
    /// </summary>
    public static string PrefThemeLabel => Get("PrefThemeLabel");
    public static string PrefThemeDark => Get("PrefThemeDark");
    public static string PrefThemeLight => Get("PrefThemeLight");
    public static string PrefThemeNord => Get("PrefThemeNord");
    public static string PrefThemeSolarized => Get("PrefThemeSolarized");
    public static string PrefThemeDracula => Get("PrefThemeDracula");
    public static string PrefThemePaper => Get("PrefThemePaper");
    public static string PrefThemeNordLight => Get("PrefThemeNordLight");
    public static string PrefThemeSolarizedLight => Get("PrefThemeSolarizedLight");
    public static string PrefThemeAlucard => Get("PrefThemeAlucard");
    /// <summary>
    /// Language names come from the loaded language, so with French loaded the English option is
    /// labelled by the French file's PrefLangEn text.
    /// </summary>
    public static string PrefLangEn => Get("PrefLangEn");
    public static string PrefLangFr => Get("PrefLangFr");
    public static string PrefRestartNote => Get("PrefRestartNote");
    public static string PrefSpellCheckLabel => Get("PrefSpellCheckLabel");
    public static string PrefSpellOff => Get("PrefSpellOff");
    public static string PrefSpellOn => Get("PrefSpellOn");
    public static string PrefFileIconsLabel => Get("PrefFileIconsLabel");
    public static string PrefFileIconsSystem => Get("PrefFileIconsSystem");
    public static string PrefFileIconsNorrebex => Get("PrefFileIconsNorrebex");
    public static string PrefUpdateLabel => Get("PrefUpdateLabel");
    public static string PrefCheckUpdate => Get("PrefCheckUpdate");
    /// <summary>
    /// The version string is inserted at {0}. Any literal brace that the translation needs must be
    /// doubled to survive string.Format.
    /// </summary>
    public static string PrefUpdateReady(string v) => string.Format(Get("PrefUpdateReady"), v);
    public static string ReleaseNotes => Get("ReleaseNotes");
    public static string PrefPluginsLabel => Get("PrefPluginsLabel");
    public static string PrefManagePlugins => Get("PrefManagePlugins");
    public static string PrefTabPreferences => Get("PrefTabPreferences");
    public static string PrefTabLibraries => Get("PrefTabLibraries");

    // ---- Update flow ------------------------------------------------------
    public static string UpdateChecking => Get("UpdateChecking");
    /// <summary>
    /// Update-flow status messages, with only UpdateAvailable taking an argument.
    /// </summary>
    public static string UpdateUpToDate => Get("UpdateUpToDate");
    public static string UpdateAvailable(string v) => string.Format(Get("UpdateAvailable"), v);
    public static string UpdateCheckFailed => Get("UpdateCheckFailed");
    public static string UpdateDownloading => Get("UpdateDownloading");
    public static string UpdateDownloadFailed => Get("UpdateDownloadFailed");
    public static string UpdateDownloadInstall => Get("UpdateDownloadInstall");
    public static string UpdateReadyToInstall => Get("UpdateReadyToInstall");
    public static string UpdateRestartNow => Get("UpdateRestartNow");
    public static string UpdateInstallFailed => Get("UpdateInstallFailed");
    public static string UpdateManualDownload => Get("UpdateManualDownload");

    // ---- Editor context menu / highlight ----------------------------------
    public static string EditorHighlight => Get("EditorHighlight");
    /// <summary>
    /// Every highlight and context-menu key in this group begins with "Editor", so EditorStrings
    /// passes all of them, together with EditorLoading and EditorUnavailable, in one copied
    /// dictionary.
    /// </summary>
    public static string EditorHlYellow => Get("EditorHlYellow");
    public static string EditorHlPink => Get("EditorHlPink");
    public static string EditorHlGreen => Get("EditorHlGreen");
    public static string EditorHlRemove => Get("EditorHlRemove");
    public static string EditorCtxRemoveHl => Get("EditorCtxRemoveHl");
    public static string EditorCtxLinkTask => Get("EditorCtxLinkTask");
    public static string EditorCtxUnlinkTask => Get("EditorCtxUnlinkTask");
    public static string EditorLinkOpenHint => Get("EditorLinkOpenHint");

    // ---- Kanban -----------------------------------------------------------
    public static string KanbanManageProfilesTitle => Get("KanbanManageProfilesTitle");
    /// <summary>
    /// Kanban board texts follow. These keys begin with "Kanban", not "Editor", so none of them are
    /// in EditorStrings.
    /// </summary>
    public static string KanbanBoardMenuTooltip => Get("KanbanBoardMenuTooltip");
    public static string KanbanMenuEditProfile => Get("KanbanMenuEditProfile");
    public static string KanbanMenuManageProfiles => Get("KanbanMenuManageProfiles");
    public static string KanbanKpiThroughput => Get("KanbanKpiThroughput");
    public static string KanbanKpiAvgCycle => Get("KanbanKpiAvgCycle");
    public static string KanbanKpiSignal => Get("KanbanKpiSignal");
    public static string KanbanKpiFlowing => Get("KanbanKpiFlowing");
    /// <summary>
    /// The count is inserted at {0}. With a missing key, "[KanbanKpiStalled]" is returned and the
    /// number is lost.
    /// </summary>
    public static string KanbanKpiStalled(int n) => string.Format(Get("KanbanKpiStalled"), n);
    public static string KanbanNewCardPlaceholder => Get("KanbanNewCardPlaceholder");
    public static string KanbanDefinitionOfDone => Get("KanbanDefinitionOfDone");
    public static string KanbanAddSubtaskPlaceholder => Get("KanbanAddSubtaskPlaceholder");
    public static string KanbanSubtasksHeader(int n) => string.Format(Get("KanbanSubtasksHeader"), n);
    public static string KanbanEditProfileSteps => Get("KanbanEditProfileSteps");
    public static string KanbanReapplyTemplate => Get("KanbanReapplyTemplate");
    public static string KanbanDeleteCardTitle => Get("KanbanDeleteCardTitle");
    public static string KanbanDeleteCardConfirm(string name) => string.Format(Get("KanbanDeleteCardConfirm"), name);
    public static string KanbanReapplyTemplateTitle => Get("KanbanReapplyTemplateTitle");
    public static string KanbanReapplyTemplateConfirm(string profile) => string.Format(Get("KanbanReapplyTemplateConfirm"), profile);
    public static string KanbanReapplyBtn => Get("KanbanReapplyBtn");
    public static string KanbanBlockerReasonPlaceholder => Get("KanbanBlockerReasonPlaceholder");
    public static string KanbanBlockerNotePlaceholder => Get("KanbanBlockerNotePlaceholder");
    /// <summary>
    /// These four properties are the only targets of the NorrebexStatusLabel switch below. Any
    /// status other than NTR, Blocked or CalledOff reaches KanbanStateUndone through the switch's
    /// discard arm.
    /// </summary>
    public static string KanbanStateUndone => Get("KanbanStateUndone");
    public static string KanbanStateBlocked => Get("KanbanStateBlocked");
    public static string KanbanStateDone => Get("KanbanStateDone");
    public static string KanbanStateCanceled => Get("KanbanStateCanceled");
    /// The badge-style label for a card's state.
    public static string NorrebexStatusLabel(Norrebex.Core.Models.NorrebexStatus s) => s switch
    {
        Norrebex.Core.Models.NorrebexStatus.NTR => KanbanStateDone,
        Norrebex.Core.Models.NorrebexStatus.Blocked => KanbanStateBlocked,
        Norrebex.Core.Models.NorrebexStatus.CalledOff => KanbanStateCanceled,
        _ => KanbanStateUndone,
    };
    /// <summary>
    /// Profile management texts. The confirmation members insert the profile or card name at {0}.
    /// </summary>
    public static string KanbanDeleteProfileTooltip => Get("KanbanDeleteProfileTooltip");
    public static string KanbanDeleteProfileTitle => Get("KanbanDeleteProfileTitle");
    public static string KanbanDeleteProfileConfirm(string name) => string.Format(Get("KanbanDeleteProfileConfirm"), name);
    public static string KanbanUseProfile => Get("KanbanUseProfile");
    public static string KanbanEditStagesAndSteps => Get("KanbanEditStagesAndSteps");
    /// <summary>
    /// The step count goes through string.Format with a single argument, so a translation may use
    /// {0} only.
    /// </summary>
    public static string KanbanDodStepCount(int n) => string.Format(Get("KanbanDodStepCount"), n);
    public static string KanbanNewProfileName => Get("KanbanNewProfileName");
    public static string KanbanNewCategoryBoard(string cat) => string.Format(Get("KanbanNewCategoryBoard"), cat);
    public static string KanbanDodEditorSubtitle => Get("KanbanDodEditorSubtitle");
    public static string KanbanEditProfileTitle(string name) => string.Format(Get("KanbanEditProfileTitle"), name);
    public static string KanbanNewProfileEditorTitle(string name) => string.Format(Get("KanbanNewProfileEditorTitle"), name);
    public static string KanbanTabStages => Get("KanbanTabStages");
    public static string KanbanTabDod => Get("KanbanTabDod");
    public static string KanbanColStageName => Get("KanbanColStageName");
    public static string KanbanColWipLimit => Get("KanbanColWipLimit");
    public static string KanbanAddStage => Get("KanbanAddStage");
    public static string KanbanAddStep => Get("KanbanAddStep");
    public static string KanbanNewStageName => Get("KanbanNewStageName");
    public static string KanbanNewStepName => Get("KanbanNewStepName");
    public static string KanbanStageUnassigned => Get("KanbanStageUnassigned");
    public static string KanbanValidationUnassigned => Get("KanbanValidationUnassigned");
    public static string KanbanValidationNoStages => Get("KanbanValidationNoStages");
    public static string KanbanCardRenameTooltip => Get("KanbanCardRenameTooltip");
    /// <summary>
    /// The stage name fills {0} in the title, and the card name fills {0} in the subtitle on the
    /// next line.
    /// </summary>
    public static string KanbanAdvanceTitle(string stage) => string.Format(Get("KanbanAdvanceTitle"), stage);
    public static string KanbanAdvanceSubtitle(string name) => string.Format(Get("KanbanAdvanceSubtitle"), name);
    public static string KanbanAdvanceConfirmBtn => Get("KanbanAdvanceConfirmBtn");

    // ---- Plugin Manager ---------------------------------------------------
    public static string PluginManagerTitle => Get("PluginManagerTitle");
    /// <summary>
    /// Plugin manager texts. The version and error members each pass one string at {0}.
    /// </summary>
    public static string PluginManagerLoading => Get("PluginManagerLoading");
    public static string PluginManagerLoadFailed => Get("PluginManagerLoadFailed");
    public static string PluginManagerNoPlugins => Get("PluginManagerNoPlugins");
    public static string PluginManagerInstall => Get("PluginManagerInstall");
    public static string PluginManagerUpdate => Get("PluginManagerUpdate");
    public static string PluginManagerUpdateReady => Get("PluginManagerUpdateReady");
    public static string PluginManagerUpToDate => Get("PluginManagerUpToDate");
    public static string PluginManagerUninstall => Get("PluginManagerUninstall");
    public static string PluginManagerInstalling => Get("PluginManagerInstalling");
    public static string PluginManagerDownloading => Get("PluginManagerDownloading");
    public static string PluginManagerRestartRequired => Get("PluginManagerRestartRequired");
    public static string PluginManagerUninstallTitle => Get("PluginManagerUninstallTitle");
    /// <summary>
    /// The same version argument feeds two different templates, so the text chosen depends only on
    /// which member the caller invokes.
    /// </summary>
    public static string PluginManagerRequires(string v) => string.Format(Get("PluginManagerRequires"), v);
    public static string PluginManagerRequiresNewerHost(string v) => string.Format(Get("PluginManagerRequiresNewerHost"), v);
    public static string PluginManagerUninstallConfirm(string name) => string.Format(Get("PluginManagerUninstallConfirm"), name);
    public static string PluginManagerInstalledVersion(string v) => string.Format(Get("PluginManagerInstalledVersion"), v);
    public static string PluginManagerInstallFailed(string error) => string.Format(Get("PluginManagerInstallFailed"), error);
    public static string PluginManagerUninstallFailed(string error) => string.Format(Get("PluginManagerUninstallFailed"), error);
    public static string TabKanban => Get("TabKanban");
    public static string TabCompare => Get("TabCompare");
    public static string MenuCompareSelected => Get("MenuCompareSelected");
    /// <summary>
    /// The counted menu caption is separate from MenuCompareSelected, so translations can phrase
    /// the count freely at {0}.
    /// </summary>
    public static string MenuCompareSelectedCount(int n) => string.Format(Get("MenuCompareSelectedCount"), n);
    public static string MenuBranchIntoProject => Get("MenuBranchIntoProject");
    public static string MenuFollowedUp => Get("MenuFollowedUp");
    public static string MenuTaskProperties => Get("MenuTaskProperties");
    public static string MenuFollowedUpToday => Get("MenuFollowedUpToday");
    public static string MenuAddChildTask => Get("MenuAddChildTask");
    public static string BranchDialogTitle => Get("BranchDialogTitle");
    public static string BranchDialogHint => Get("BranchDialogHint");
    public static string BranchBtnCreate => Get("BranchBtnCreate");
    /// <summary>
    /// The origin name fills {0}. BranchOriginDeleted is a fixed text for when no origin can be
    /// named.
    /// </summary>
    public static string BranchedFromLine(string origin) => string.Format(Get("BranchedFromLine"), origin);
    public static string BranchOriginDeleted => Get("BranchOriginDeleted");
    public static string TooltipBranchedTo(string names) => string.Format(Get("TooltipBranchedTo"), names);
    public static string TooltipBranchedFrom => Get("TooltipBranchedFrom");
    public static string TooltipBranchTask => Get("TooltipBranchTask");
    public static string TooltipCompareTasks => Get("TooltipCompareTasks");
    public static string TooltipCloseCompare => Get("TooltipCloseCompare");
    public static string CompareLinkScroll => Get("CompareLinkScroll");
    public static string CompareAttachments => Get("CompareAttachments");
    public static string CompareSubtasks => Get("CompareSubtasks");
    public static string CompareNoNotes => Get("CompareNoNotes");
    public static string TaskFilterPlaceholder => Get("TaskFilterPlaceholder");
    public static string TaskFilterNoMatch => Get("TaskFilterNoMatch");
    public static string TooltipClearTaskFilter => Get("TooltipClearTaskFilter");

    /// <summary>
    /// Task list column and tooltip texts. The tooltip members receive already formatted values as
    /// strings.
    /// </summary>
    public static string TaskColumnCreated => Get("TaskColumnCreated");
    public static string TaskColumnModified => Get("TaskColumnModified");
    public static string TooltipSortByCreated => Get("TooltipSortByCreated");
    public static string TooltipSortByModified => Get("TooltipSortByModified");
    public static string TooltipTaskCreated(string value) => string.Format(Get("TooltipTaskCreated"), value);
    public static string TooltipTaskModified(string value) => string.Format(Get("TooltipTaskModified"), value);
    /// <summary>
    /// Attachment count for a tooltip, inserted at {0} as an integer under the current culture.
    /// </summary>
    public static string TooltipAttachedFiles(int n) => string.Format(Get("TooltipAttachedFiles"), n);
    public static string OpenFile => Get("OpenFile");
    public static string OpenFilesTab => Get("OpenFilesTab");
    public static string AttachmentOpenFailed => Get("AttachmentOpenFailed");

    public static string NotePopoverTitle => Get("NotePopoverTitle");
    public static string NoteLastEdited(string date) => string.Format(Get("NoteLastEdited"), date);
    public static string NoteNoText => Get("NoteNoText");
    public static string OpenNote => Get("OpenNote");
    public static string TooltipNoteLastEdited(string value) => string.Format(Get("TooltipNoteLastEdited"), value);
    public static string TooltipSignalBlocked => Get("TooltipSignalBlocked");
    public static string TooltipSignalCalledOff => Get("TooltipSignalCalledOff");

    /// <summary>
    /// Properties dialog texts. Singular and plural blocker labels are separate keys, so the caller
    /// picks one by count.
    /// </summary>
    public static string PropertiesTitle => Get("PropertiesTitle");
    public static string PropertiesTabCurrent => Get("PropertiesTabCurrent");
    public static string PropertiesTabHistory => Get("PropertiesTabHistory");
    public static string PropertiesBlockerOne => Get("PropertiesBlockerOne");
    /// <summary>
    /// Used for the many-blocker case. The count fills {0}, which lets a translation place it
    /// anywhere in the phrase.
    /// </summary>
    public static string PropertiesBlockerMany(int n) => string.Format(Get("PropertiesBlockerMany"), n);
    public static string PropertiesSinceAuto(string date) => string.Format(Get("PropertiesSinceAuto"), date);
    public static string PropertiesKeyFieldHint => Get("PropertiesKeyFieldHint");
    public static string PropertiesWaitingFor => Get("PropertiesWaitingFor");
    public static string PropertiesLastFollowedUp => Get("PropertiesLastFollowedUp");
    public static string PropertiesNotYet => Get("PropertiesNotYet");
    public static string PropertiesOptional => Get("PropertiesOptional");
    public static string PropertiesFollowedUpToday => Get("PropertiesFollowedUpToday");
    public static string PropertiesUnblocks => Get("PropertiesUnblocks");
    /// <summary>
    /// New-item dialog texts. NewItemUnder inserts the parent's name at {0}.
    /// </summary>
    public static string NewTask => Get("NewTask");
    public static string TooltipNewTask => Get("TooltipNewTask");
    public static string NewItemTitleTask => Get("NewItemTitleTask");
    public static string NewItemTitleTodo => Get("NewItemTitleTodo");
    public static string NewItemTitleKanban => Get("NewItemTitleKanban");
    public static string NewItemKindTask => Get("NewItemKindTask");
    public static string NewItemKindTodo => Get("NewItemKindTodo");
    public static string NewItemKindKanban => Get("NewItemKindKanban");
    public static string NewItemName => Get("NewItemName");
    public static string NewItemDescription => Get("NewItemDescription");
    public static string NewItemProfile => Get("NewItemProfile");
    public static string NewItemNoProfiles => Get("NewItemNoProfiles");
    public static string NewItemManageProfiles => Get("NewItemManageProfiles");
    public static string NewItemWhere => Get("NewItemWhere");
    public static string NewItemAtEnd => Get("NewItemAtEnd");
    public static string NewItemUnder(string value) => string.Format(Get("NewItemUnder"), value);
    public static string NewItemAddAnother => Get("NewItemAddAnother");
    public static string NewItemCreate => Get("NewItemCreate");
    public static string PropertiesUnblockedBy => Get("PropertiesUnblockedBy");
    public static string PropertiesFollowedUp => Get("PropertiesFollowedUp");
    public static string PropertiesWhyStopped => Get("PropertiesWhyStopped");
    public static string PropertiesSituation => Get("PropertiesSituation");
    public static string PropertiesWouldWorkIf => Get("PropertiesWouldWorkIf");
    public static string PropertiesRelatedTasks => Get("PropertiesRelatedTasks");
    public static string PropertiesNoLinks => Get("PropertiesNoLinks");
    public static string PropertiesAddLinksHint => Get("PropertiesAddLinksHint");
    public static string PropertiesNothingToFill => Get("PropertiesNothingToFill");
    public static string PropertiesCreated => Get("PropertiesCreated");
    public static string PropertiesModified => Get("PropertiesModified");
    public static string PropertiesProjects => Get("PropertiesProjects");
    public static string PropertiesEarlierNotRecorded => Get("PropertiesEarlierNotRecorded");
    public static string PropertiesSince(string date) => string.Format(Get("PropertiesSince"), date);
    /// <summary>
    /// These four State* properties are the only targets of the StateName switch below.
    /// </summary>
    public static string StateInitialized => Get("StateInitialized");
    public static string StateNtr => Get("StateNtr");
    public static string StateBlocked => Get("StateBlocked");
    public static string StateCalledOff => Get("StateCalledOff");
    public static string SetStatus => Get("SetStatus");
    /// <summary>
    /// Status picker texts in title and description pairs, keyed by colour. Each pair needs both
    /// keys present in the JSON.
    /// </summary>
    public static string StatusWhiteTitle => Get("StatusWhiteTitle");
    public static string StatusWhiteDesc => Get("StatusWhiteDesc");
    public static string StatusGreenTitle => Get("StatusGreenTitle");
    public static string StatusGreenDesc => Get("StatusGreenDesc");
    public static string StatusOrangeTitle => Get("StatusOrangeTitle");
    public static string StatusOrangeDesc => Get("StatusOrangeDesc");
    public static string StatusRedTitle => Get("StatusRedTitle");
    public static string StatusRedDesc => Get("StatusRedDesc");
    /// <summary>
    /// Same mapping as NorrebexStatusLabel but with the State* keys. Unlisted statuses read as
    /// initialized, so the two switches have to be kept in step when the enum grows.
    /// </summary>
    public static string StateName(Norrebex.Core.Models.NorrebexStatus s) => s switch
    {
        Norrebex.Core.Models.NorrebexStatus.NTR => StateNtr,
        Norrebex.Core.Models.NorrebexStatus.Blocked => StateBlocked,
        Norrebex.Core.Models.NorrebexStatus.CalledOff => StateCalledOff,
        _ => StateInitialized,
    };
    /// <summary>
    /// The day count is inserted at {0}. One day and under a day have separate keys, so choosing
    /// among the three is left to the caller.
    /// </summary>
    public static string DurationDays(int n) => string.Format(Get("DurationDays"), n);
    public static string DurationOneDay => Get("DurationOneDay");
    public static string DurationLessThanADay => Get("DurationLessThanADay");
    /// <summary>
    /// Wraps an already formatted duration string at {0}, so it can take the output of the members
    /// above.
    /// </summary>
    public static string DurationNow(string duration) => string.Format(Get("DurationNow"), duration);

    /// <summary>
    /// Find bar labels. None of these begin with "Editor", so they are not included in
    /// EditorStrings.
    /// </summary>
    public static string FindMatchCase => Get("FindMatchCase");
    public static string FindWholeWord => Get("FindWholeWord");
    public static string FindUseRegex => Get("FindUseRegex");
    public static string FindReplaceAll => Get("FindReplaceAll");
    public static string KanbanBoardNameLabel => Get("KanbanBoardNameLabel");
    /// <summary>
    /// The value fills {0} to build a default board name from the loaded language's template.
    /// </summary>
    public static string KanbanBoardDefaultName(string value) => string.Format(Get("KanbanBoardDefaultName"), value);
    public static string BtnOk => Get("BtnOk");
    public static string TooltipSyncMd => Get("TooltipSyncMd");
    public static string ExitFullscreen => Get("ExitFullscreen");
    /// <summary>
    /// The failure detail is inserted at {0} as given.
    /// </summary>
    public static string MdSyncFailed(string value) => string.Format(Get("MdSyncFailed"), value);
    public static string MdFoldersLabel => Get("MdFoldersLabel");
    public static string MdAddFolder => Get("MdAddFolder");
    public static string MdPickFolderTitle => Get("MdPickFolderTitle");
    public static string ExportMarkdownTitle => Get("ExportMarkdownTitle");
    public static string ImportMarkdownTitle => Get("ImportMarkdownTitle");
    public static string SearchArchivedLabel => Get("SearchArchivedLabel");

    /// <summary>
    /// Library descriptions for the about or libraries tab, all plain lookups.
    /// </summary>
    public static string LibNews => Get("LibNews");
    public static string LibNewsDesc => Get("LibNewsDesc");
    public static string LibSourceCode => Get("LibSourceCode");
    public static string LibSourceCodeDesc => Get("LibSourceCodeDesc");
    public static string LibDescAvalonia => Get("LibDescAvalonia");
    public static string LibDescWebView => Get("LibDescWebView");
    public static string LibDescMvvm => Get("LibDescMvvm");
    public static string LibDescSqlite => Get("LibDescSqlite");
    public static string LibDescDapper => Get("LibDescDapper");
    public static string LibDescLiteDb => Get("LibDescLiteDb");
    public static string LibDescMarkdig => Get("LibDescMarkdig");
    public static string LibDescVelopack => Get("LibDescVelopack");
    public static string LibDescLucide => Get("LibDescLucide");
    public static string LibDescDBus => Get("LibDescDBus");

    /// <summary>
    /// Card age takes an integer, while cycle time takes a preformatted string. Both are inserted
    /// at {0}.
    /// </summary>
    public static string KanbanAgeDays(int n) => string.Format(Get("KanbanAgeDays"), n);
    public static string KanbanCycleDays(string value) => string.Format(Get("KanbanCycleDays"), value);
    /// <summary>
    /// Preset board labels and descriptions, one key pair per preset.
    /// </summary>
    public static string KanbanPresetDevLabel => Get("KanbanPresetDevLabel");
    public static string KanbanPresetDevDesc => Get("KanbanPresetDevDesc");
    public static string KanbanPresetOpsLabel => Get("KanbanPresetOpsLabel");
    public static string KanbanPresetOpsDesc => Get("KanbanPresetOpsDesc");
    public static string KanbanPresetContentLabel => Get("KanbanPresetContentLabel");
    public static string KanbanPresetContentDesc => Get("KanbanPresetContentDesc");
    public static string KanbanPresetMgmtLabel => Get("KanbanPresetMgmtLabel");
    public static string KanbanPresetMgmtDesc => Get("KanbanPresetMgmtDesc");
    public static string KanbanPresetPersonalLabel => Get("KanbanPresetPersonalLabel");
    public static string KanbanPresetPersonalDesc => Get("KanbanPresetPersonalDesc");
    public static string KanbanPresetBlankLabel => Get("KanbanPresetBlankLabel");
    public static string KanbanPresetBlankDesc => Get("KanbanPresetBlankDesc");
    /// <summary>
    /// Stage names for the presets. Each is looked up when read, so stages built from them carry
    /// the language loaded at that time.
    /// </summary>
    public static string KanbanPresetStageBacklog => Get("KanbanPresetStageBacklog");
    public static string KanbanPresetStageReady => Get("KanbanPresetStageReady");
    public static string KanbanPresetStageInProgress => Get("KanbanPresetStageInProgress");
    public static string KanbanPresetStageReview => Get("KanbanPresetStageReview");
    public static string KanbanPresetStageDone => Get("KanbanPresetStageDone");
    public static string KanbanPresetStageDetected => Get("KanbanPresetStageDetected");
    public static string KanbanPresetStageInvestigating => Get("KanbanPresetStageInvestigating");
    public static string KanbanPresetStageMitigating => Get("KanbanPresetStageMitigating");
    public static string KanbanPresetStageResolved => Get("KanbanPresetStageResolved");
    public static string KanbanPresetStagePostMortem => Get("KanbanPresetStagePostMortem");
    public static string KanbanPresetStageIdea => Get("KanbanPresetStageIdea");
    public static string KanbanPresetStageOutline => Get("KanbanPresetStageOutline");
    public static string KanbanPresetStageDraft => Get("KanbanPresetStageDraft");
    public static string KanbanPresetStagePublished => Get("KanbanPresetStagePublished");
    public static string KanbanPresetStagePlanning => Get("KanbanPresetStagePlanning");
    public static string KanbanPresetStageInFlight => Get("KanbanPresetStageInFlight");
    public static string KanbanPresetStageBlocked => Get("KanbanPresetStageBlocked");
    public static string KanbanPresetStageClosed => Get("KanbanPresetStageClosed");
    public static string KanbanPresetStageToDo => Get("KanbanPresetStageToDo");
    public static string KanbanPresetStageDoing => Get("KanbanPresetStageDoing");
    /// <summary>
    /// Definition-of-done step texts, numbered per preset. A step index beyond the keys defined in
    /// the JSON shows bracketed.
    /// </summary>
    public static string KanbanPresetDevStep1 => Get("KanbanPresetDevStep1");
    public static string KanbanPresetDevStep2 => Get("KanbanPresetDevStep2");
    public static string KanbanPresetDevStep3 => Get("KanbanPresetDevStep3");
    public static string KanbanPresetDevStep4 => Get("KanbanPresetDevStep4");
    public static string KanbanPresetDevStep5 => Get("KanbanPresetDevStep5");
    public static string KanbanPresetDevStep6 => Get("KanbanPresetDevStep6");
    public static string KanbanPresetDevStep7 => Get("KanbanPresetDevStep7");
    public static string KanbanPresetDevStep8 => Get("KanbanPresetDevStep8");
    public static string KanbanPresetDevStep9 => Get("KanbanPresetDevStep9");
    public static string KanbanPresetOpsStep1 => Get("KanbanPresetOpsStep1");
    public static string KanbanPresetOpsStep2 => Get("KanbanPresetOpsStep2");
    public static string KanbanPresetOpsStep3 => Get("KanbanPresetOpsStep3");
    public static string KanbanPresetOpsStep4 => Get("KanbanPresetOpsStep4");
    public static string KanbanPresetOpsStep5 => Get("KanbanPresetOpsStep5");
    public static string KanbanPresetOpsStep6 => Get("KanbanPresetOpsStep6");
    public static string KanbanPresetOpsStep7 => Get("KanbanPresetOpsStep7");
    public static string KanbanPresetOpsStep8 => Get("KanbanPresetOpsStep8");
    public static string KanbanPresetOpsStep9 => Get("KanbanPresetOpsStep9");
    public static string KanbanPresetOpsStep10 => Get("KanbanPresetOpsStep10");
    public static string KanbanPresetContentStep1 => Get("KanbanPresetContentStep1");
    public static string KanbanPresetContentStep2 => Get("KanbanPresetContentStep2");
    public static string KanbanPresetContentStep3 => Get("KanbanPresetContentStep3");
    public static string KanbanPresetContentStep4 => Get("KanbanPresetContentStep4");
    public static string KanbanPresetContentStep5 => Get("KanbanPresetContentStep5");
    public static string KanbanPresetContentStep6 => Get("KanbanPresetContentStep6");
    public static string KanbanPresetContentStep7 => Get("KanbanPresetContentStep7");
    public static string KanbanPresetContentStep8 => Get("KanbanPresetContentStep8");
    public static string KanbanPresetContentStep9 => Get("KanbanPresetContentStep9");
    public static string KanbanPresetMgmtStep1 => Get("KanbanPresetMgmtStep1");
    public static string KanbanPresetMgmtStep2 => Get("KanbanPresetMgmtStep2");
    public static string KanbanPresetMgmtStep3 => Get("KanbanPresetMgmtStep3");
    public static string KanbanPresetMgmtStep4 => Get("KanbanPresetMgmtStep4");
    public static string KanbanPresetMgmtStep5 => Get("KanbanPresetMgmtStep5");
    public static string KanbanPresetMgmtStep6 => Get("KanbanPresetMgmtStep6");
    public static string KanbanPresetMgmtStep7 => Get("KanbanPresetMgmtStep7");
    public static string KanbanPresetMgmtStep8 => Get("KanbanPresetMgmtStep8");
    public static string KanbanPresetPersonalStep1 => Get("KanbanPresetPersonalStep1");
    public static string KanbanPresetPersonalStep2 => Get("KanbanPresetPersonalStep2");
    public static string KanbanPresetPersonalStep3 => Get("KanbanPresetPersonalStep3");

    /// <summary>
    /// Project export and import texts.
    /// </summary>
    public static string ExportProject => Get("ExportProject");
    public static string ImportProject => Get("ImportProject");
    public static string TooltipImportProject => Get("TooltipImportProject");
    public static string NorrebexProjectFileType => Get("NorrebexProjectFileType");
    public static string ExportProjectTitle => Get("ExportProjectTitle");
    public static string ImportProjectTitle => Get("ImportProjectTitle");
    public static string TransferExporting(string name) => string.Format(Get("TransferExporting"), name);
    public static string TransferImporting(string name) => string.Format(Get("TransferImporting"), name);
    public static string TransferUpdating(string name) => string.Format(Get("TransferUpdating"), name);
    public static string TransferPreparing => Get("TransferPreparing");
    /// <summary>
    /// Progress text with the completed count at {0} and the total at {1}. With a template
    /// "{0}/{1}" and arguments 4 and 10, the result is "4/10".
    /// </summary>
    public static string TransferTasks(int done, int total) => string.Format(Get("TransferTasks"), done, total);
    public static string TransferHistory => Get("TransferHistory");
    public static string TransferExtensions(int done, int total) => string.Format(Get("TransferExtensions"), done, total);
    public static string ExportDoneTitle => Get("ExportDoneTitle");
    /// <summary>
    /// Three arguments: name at {0}, path at {1}, size at {2}. The size arrives already formatted
    /// as a string.
    /// </summary>
    public static string ExportDone(string name, string path, string size) => string.Format(Get("ExportDone"), name, path, size);
    public static string ImportDoneTitle => Get("ImportDoneTitle");
    /// <summary>
    /// Name at {0}, then counts of tasks, attachments and snapshots at {1}, {2} and {3}.
    /// </summary>
    public static string ImportDone(string name, int tasks, int attachments, int snapshots)
        => string.Format(Get("ImportDone"), name, tasks, attachments, snapshots);
    public static string MergeDoneTitle => Get("MergeDoneTitle");
    /// <summary>
    /// Name at {0}, then added, updated and kept counts at {1}, {2} and {3}. A template may omit
    /// any of them, but must not refer to {4}.
    /// </summary>
    public static string MergeDone(string name, int added, int updated, int kept)
        => string.Format(Get("MergeDone"), name, added, updated, kept);
    public static string MergeHistoryFailed(string reason) => string.Format(Get("MergeHistoryFailed"), reason);
    public static string ExtensionMissing(string name) => string.Format(Get("ExtensionMissing"), name);
    public static string ExtensionOutdated(string name) => string.Format(Get("ExtensionOutdated"), name);
    public static string ExtensionFailed(string name, string reason) => string.Format(Get("ExtensionFailed"), name, reason);
    /// <summary>
    /// Counts at {0} to {2} and the preformatted size at {3}.
    /// </summary>
    public static string PreviewSummary(int tasks, int attachments, int snapshots, string size)
        => string.Format(Get("PreviewSummary"), tasks, attachments, snapshots, size);
    public static string PreviewExportedBy(string generator, string date) => string.Format(Get("PreviewExportedBy"), generator, date);
    public static string PreviewMatchUid(string name) => string.Format(Get("PreviewMatchUid"), name);
    public static string PreviewMatchName(string name) => string.Format(Get("PreviewMatchName"), name);
    public static string PreviewUpdateExplanation => Get("PreviewUpdateExplanation");
    public static string PreviewPluginsHeader => Get("PreviewPluginsHeader");
    public static string BtnUpdateProject(string name) => string.Format(Get("BtnUpdateProject"), name);
    public static string BtnImportAsNew => Get("BtnImportAsNew");
    public static string BtnImport => Get("BtnImport");
    public static string TransferFailedTitle => Get("TransferFailedTitle");
    public static string PackageNotNorrebex => Get("PackageNotNorrebex");
    /// <summary>
    /// Package and transfer error texts. The detail members insert their argument at {0}.
    /// </summary>
    public static string PackageDamaged(string detail) => string.Format(Get("PackageDamaged"), detail);
    public static string PackageTooLarge => Get("PackageTooLarge");
    public static string PackageNewer => Get("PackageNewer");
    public static string TransferError(string detail) => string.Format(Get("TransferError"), detail);
    /// <summary>
    /// The final plain lookup.
    /// </summary>
    public static string FileNotLocal => Get("FileNotLocal");

    /// Every loaded key that starts with "Editor", with its text, for the
    /// editor's own strings.
    public static IReadOnlyDictionary<string, string> EditorStrings()
        => _strings.Where(kv => kv.Key.StartsWith("Editor", System.StringComparison.Ordinal)).ToDictionary(kv => kv.Key, kv => kv.Value);
}
