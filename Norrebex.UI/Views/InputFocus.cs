using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Norrebex.UI.Views;

/// <summary>
/// Text-box focus, for "open and type" dialogs.
///
/// Avalonia's logical focus and Windows' native focus are two separate concerns.
/// The logical <c>Focus()</c> can resolve while native focus is still elsewhere, so
/// the box does not accept typing. <see cref="FocusNow(Avalonia.Controls.TextBox,InputCaret)"/>
/// therefore reasserts native focus to the control's own window after the logical
/// focus lands. <see cref="FocusNow"/> stays synchronous; only the
/// <c>Loaded</c>-timed <see cref="Focus"/>/<see cref="FocusFirstInput"/> wrappers
/// defer (the window may not be laid out yet when the dialog mounts).
///
/// The native calls are best-effort and Win32-only, declared on <c>user32.dll</c>
/// directly. All of it is a no-op off Windows or when no window handle is available.
/// </summary>
internal static class InputFocus
{
    [DllImport("user32.dll")]
    private static extern nint GetFocus();

    [DllImport("user32.dll")]
    private static extern nint SetFocus(nint hWnd);

    /// <summary>
    /// Focuses <paramref name="box"/> once layout has caught up — the usual case when
    /// the dialog that owns it has just been opened.
    /// </summary>
    internal static void Focus(TextBox box, InputCaret caret = InputCaret.End)
    {
        // Loaded priority runs after layout, when the box can actually accept focus.
        Dispatcher.UIThread.Post(() => FocusNow(box, caret), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Leaves an already-focused typing target untouched; otherwise focuses the first
    /// one.
    /// </summary>
    internal static void FocusFirstInput(Avalonia.Visual root,
        InputCaret caret = InputCaret.End)
    {
        // The focused element is read inside the deferred call, so it reflects focus after the
        // dialog has loaded, not at posting time.
        Dispatcher.UIThread.Post(
            () => FocusFirstInputNow(root, FocusedElement(root), caret),
            DispatcherPriority.Loaded);
    }

    /// <summary>The synchronous body of <see cref="FocusFirstInput"/>, kept internal for testing.</summary>
    internal static TextBox? FocusFirstInputNow(Avalonia.Visual root,
        IInputElement? focused, InputCaret caret = InputCaret.End)
    {
        // An already-focused box in the root keeps its caret and selection; only native focus is
        // re-asserted.
        if (focused is TextBox current && IsWithin(current, root) && IsTypingTarget(current))
        {
            ReclaimNativeFocus(current);
            return current;
        }

        TextBox? first = FindFirstTypingTarget(root);
        return first is not null && FocusNow(first, caret) ? first : null;
    }

    internal static IInputElement? FocusedElement(Avalonia.Visual visual)
        => TopLevel.GetTopLevel(visual)?.FocusManager?.GetFocusedElement();

    /// <summary>
    /// Focuses <paramref name="box"/> now <i>and in native focus</i>, and applies the
    /// caret. Returns false when the box cannot take focus (hidden, disabled, or
    /// attached to no focus manager.)
    /// </summary>
    internal static bool FocusNow(TextBox box, InputCaret caret = InputCaret.End)
    {
        if (!IsTypingTarget(box))
            return false;
        if (!box.Focus())
            return false;
        // Logical focus must land first. Native focus is then pulled to the window, and only then
        // is the caret placed.
        ReclaimNativeFocus(box);
        ApplyCaret(box, caret);
        return true;
    }

    /// <summary>
    /// Whether <paramref name="box"/> can take and keep the user's focus: focusable,
    /// enabled, editable, and visible and enabled through every ancestor.
    /// </summary>
    internal static bool IsTypingTarget(TextBox box)
        => box.Focusable
        && box.IsEffectivelyEnabled
        && !box.IsReadOnly
        && IsShownAndEnabled(box)
        && box.GetVisualAncestors().OfType<InputElement>().All(IsShownAndEnabled);

    // IsEnabled, not IsEffectivelyEnabled: this handles only the element's local
    // state — the whole chain is what IsTypingTarget checks.
    private static bool IsShownAndEnabled(InputElement element)
        => element.IsVisible && element.IsEnabled;

    internal static TextBox? FindFirstTypingTarget(Avalonia.Visual root)
    {
        // The root is checked on its own because GetVisualDescendants does not yield the root
        // itself.
        if (root is TextBox self && IsTypingTarget(self))
            return self;
        return root.GetVisualDescendants().OfType<TextBox>().FirstOrDefault(IsTypingTarget);
    }

    internal static void ApplyCaret(TextBox box, InputCaret caret)
    {
        // Null text is treated as empty, so the caret goes to index 0.
        int end = box.Text?.Length ?? 0;
        if (caret == InputCaret.SelectAll)
        {
            box.SelectAll();
            return;
        }
        // An existing selection is only preserved for End. SelectAll replaces it above.
        if (box.SelectionStart != box.SelectionEnd)
            return; // the user already has an active selection — leave it
        box.CaretIndex = end;
    }

    /// <summary>
    /// The root itself counts as within.
    /// </summary>
    private static bool IsWithin(Avalonia.Visual visual, Avalonia.Visual root)
        => ReferenceEquals(visual, root) || visual.GetVisualAncestors().Contains(root);

    /// <summary>
    /// Pulls OS focus to <paramref name="focusedControl"/>'s window if something else
    /// still holds it. Best-effort: a no-op off Windows, when the window is unknown,
    /// or when focus is already on it.
    /// </summary>
    private static void ReclaimNativeFocus(Avalonia.Visual focusedControl)
    {
        // The user32 entry points exist only on Windows. This guard keeps them from ever being
        // called elsewhere.
        if (!OperatingSystem.IsWindows())
            return;
        nint window = WindowHandle(focusedControl);
        if (NeedsReclaim(window, GetFocus()))
            SetFocus(window);
    }

    /// <summary>The control's top-level native window handle, or zero when unknowable.</summary>
    internal static nint WindowHandle(Avalonia.Visual visual)
    {
        nint? handle = TopLevel.GetTopLevel(visual)?.TryGetPlatformHandle()?.Handle;
        return handle ?? nint.Zero;
    }

    /// <summary>
    /// Whether native focus still needs pulling to the control's window — i.e. we
    /// know the window and focus currently lands somewhere else.
    /// </summary>
    internal static bool NeedsReclaim(nint window, nint osFocus)
        => window != nint.Zero && osFocus != window;
}
