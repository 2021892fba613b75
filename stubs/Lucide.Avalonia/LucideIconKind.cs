// Stand-in for the Lucide.Avalonia package: the served one (0.2.29) is made for Avalonia 11 and
// has no LucideIconKind.Trash2 or LayoutKanban, which the code names.
namespace Lucide.Avalonia;

/// <summary>
/// The icon names Norrebex asks for, in XAML (<c>Kind="..."</c>) and in code. The stand-in draws the
/// same placeholder for each, so the names only have to exist.
/// </summary>
public enum LucideIconKind
{
    ArrowDown,
    ArrowLeft,
    ArrowRight,
    ArrowUp,
    ChevronDown,
    ChevronUp,
    File,
    FileArchive,
    FileCode,
    FileHeadphone,
    FileImage,
    FilePlay,
    FileSpreadsheet,
    FileText,
    Folder,
    FolderOpen,
    GitBranch,
    GitCompareArrows,
    Kanban,
    LayoutKanban,
    LetterText,
    ListTodo,
    LoaderCircle,
    Maximize,
    Paperclip,
    Plus,
    RefreshCw,
    Rows3,
    Search,
    Settings,
    Trash2,
    X,
}
