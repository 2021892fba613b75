/*
 * On Windows, hooks the native window procedure of an Avalonia window so that whenever the window
 * becomes active, focus moves to a chosen control if it currently sits on a native host, a native
 * web view or nothing. The hook is installed once the window has a handle, either immediately or
 * on Opened, and Dispose removes it.
 */
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform;

namespace Norrebex.UI.Views;

/// <summary>
/// Keeps keyboard focus away from WebView2 while its window is activated.
/// </summary>
internal sealed class WebView2ActivationGuard : IDisposable
{
    private const uint WM_ACTIVATE = 0x0006;
    private const int WA_INACTIVE = 0;

    private delegate nint SubclassProc(
        nint hWnd,
        uint uMsg,
        nint wParam,
        nint lParam,
        nuint uIdSubclass,
        nuint dwRefData);

    private readonly Window _window;
    private readonly Control _safeFocus;
    /// <summary>
    /// Kept in a field so the delegate handed to native code is not garbage-collected while the
    /// subclass is still installed.
    /// </summary>
    private SubclassProc? _proc;
    private nint _hwnd;
    private const nuint SubclassId = 0xAD01;

    [DllImport("comctl32.dll")]
    private static extern bool SetWindowSubclass(
        nint hwnd,
        SubclassProc pfnSubclass,
        nuint uIdSubclass,
        nuint dwRefData);

    [DllImport("comctl32.dll")]
    private static extern bool RemoveWindowSubclass(nint hwnd, SubclassProc pfnSubclass, nuint uIdSubclass);

    [DllImport("comctl32.dll")]
    private static extern nint DefSubclassProc(nint hWnd, uint uMsg, nint wParam, nint lParam);

    public WebView2ActivationGuard(Window window, Control safeFocus)
    {
        // Off Windows nothing is stored or installed, and Dispose then does nothing because _hwnd
        // stays zero.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return;

        _window = window;
        _safeFocus = safeFocus;

        if (window.IsVisible)
            Install();
        else
            window.Opened += (_, _) => Install();
    }

    private void Install()
    {
        try
        {
            var handle = _window.TryGetPlatformHandle()?.Handle ?? nint.Zero;
            if (handle == nint.Zero)
                return;

            _hwnd = handle;
            _proc = WndProc;
            SetWindowSubclass(_hwnd, _proc, SubclassId, 0);
        }
        catch
        {
            // Windowed WebView2 remains usable; this is only activation hardening.
        }
    }

    private nint WndProc(
        nint hWnd,
        uint uMsg,
        nint wParam,
        nint lParam,
        nuint uIdSubclass,
        nuint dwRefData)
    {
        // The low word of wParam holds the activation state: 1 or 2 (activated by other means or
        // by a click) passes this check, while 0 (deactivation) is ignored.
        if (uMsg == WM_ACTIVATE && ((int)wParam.ToInt64() & 0xFFFF) != WA_INACTIVE)
        {
            var focused = _window.FocusManager?.GetFocusedElement();
            if (focused is NativeControlHost or NativeWebView || focused is null)
            {
                _safeFocus.Focus(NavigationMethod.Directional);
            }
        }

        // Every message, including WM_ACTIVATE, still goes on to default handling after any focus
        // change.
        return DefSubclassProc(hWnd, uMsg, wParam, lParam);
    }

    public void Dispose()
    {
        if (_hwnd != nint.Zero && _proc != null)
        {
            // Removal needs the same delegate and id that Install registered.
            try { RemoveWindowSubclass(_hwnd, _proc, SubclassId); } catch { }
            _hwnd = nint.Zero;
            _proc = null;
        }
    }
}
