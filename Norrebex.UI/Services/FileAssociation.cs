/*
 * Registers and removes a per-user Windows file association that ties the ".and" extension to the
 * Norrebex.Project ProgId, with all keys written beneath HKEY_CURRENT_USER. Register writes the
 * extension key, which names the ProgId, and the ProgId key, which holds the display name, icon
 * and open command. Unregister removes the ProgId tree and the extension's link to it. Both end by
 * telling the shell that associations changed.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Norrebex.UI.Services;

/// <summary>
/// classesKeyPath defaults to Software\Classes; any other path moves every key that Register and
/// Unregister touch, still under HKEY_CURRENT_USER.
/// </summary>
[SupportedOSPlatform("windows")]
[SuppressMessage("Interoperability", "CA1416:Validate platform compatibility",
    Justification = "Windows-only user-scoped file-type association; callers check OperatingSystem first.")]
internal sealed class FileAssociation(string classesKeyPath = FileAssociation.UserClasses)
{
    public const string UserClasses = @"Software\Classes";
    public const string ProgId = "Norrebex.Project";
    public const string TypeName = "Norrebex project";
    /// <summary>
    /// SHCNE_ASSOCCHANGED with SHCNF_IDLIST and zero item pointers tells Explorer to refresh its
    /// cached associations and icons.
    /// </summary>
    private const int SHCNE_ASSOCCHANGED = 0x08000000;
    private const uint SHCNF_IDLIST = 0;

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);

    /// <summary>
    /// For example, C:\App\norrebex.exe gives C:\App\Assets\Icons\norrebex_file_icon.ico.
    /// </summary>
    public static string IconPathNextTo(string exePath) =>
        Path.Combine(Path.GetDirectoryName(exePath)!, "Assets", "Icons", "norrebex_file_icon.ico");

    public void Register(string exePath, string iconPath)
    {
        using var root = Registry.CurrentUser.CreateSubKey(classesKeyPath)!;
        using (var ext = root.CreateSubKey(".and")!)
        {
            ext.SetValue("", ProgId);
            ext.SetValue("Content Type", "application/vnd.norrebex.project+zip");
            using var openWith = ext.CreateSubKey("OpenWithProgids")!;
            // A value named after the ProgId, with empty data of kind None, lists the ProgId among
            // the extension's Open With choices.
            openWith.SetValue(ProgId, Array.Empty<byte>(), RegistryValueKind.None);
        }
        using (var prog = root.CreateSubKey(ProgId)!)
        {
            prog.SetValue("", TypeName);
            prog.SetValue("FriendlyTypeName", TypeName);
            // The quotes keep an icon path with spaces as one path.
            using (var icon = prog.CreateSubKey("DefaultIcon")!) icon.SetValue("", $"\"{iconPath}\"");
            using var cmd = prog.CreateSubKey(@"shell\open\command")!;
            // The shell replaces %1 with the opened file's path. Quoting it and the exe path keeps
            // paths with spaces as single arguments.
            cmd.SetValue("", $"\"{exePath}\" \"%1\"");
        }
        NotifyShell();
    }

    public void Unregister()
    {
        using var root = Registry.CurrentUser.OpenSubKey(classesKeyPath, writable: true);
        // If the classes key is missing, it returns without notifying the shell.
        if (root is null) return;
        root.DeleteSubKeyTree(ProgId, throwOnMissingSubKey: false);
        using var ext = root.OpenSubKey(".and", writable: true);
        if (ext is not null)
        {
            using (var openWith = ext.OpenSubKey("OpenWithProgids", writable: true)) openWith?.DeleteValue(ProgId, throwOnMissingValue: false);
            // The extension key is deleted only while its default value still names this ProgId,
            // so a claim by another program stays.
            if (ext.GetValue("") as string == ProgId) root.DeleteSubKeyTree(".and");
        }
        NotifyShell();
    }

    private static void NotifyShell() => SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, 0, 0);
}
