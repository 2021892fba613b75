// Stand-in for the Lucide.Avalonia package, which is not served here.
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
