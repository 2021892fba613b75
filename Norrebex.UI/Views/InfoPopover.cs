using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Norrebex.UI.Views;

/// <summary>
/// A transient anchored panel showing the full description behind a short label.
/// One instance at a time: opening a new popover closes the open one rather than
/// stacking surfaces.
///
/// Dismissal is mouse-natural — light dismiss, so a stray click elsewhere just
/// closes it — and ESC is an accelerator, never the only way out.
/// </summary>
internal sealed class InfoPopover
{
    private const double FallbackMaxContentHeight = 400;

    private static InfoPopover? s_open;

    private readonly ScrollViewer _scroll;
    private readonly TextBlock _title;
    private TopLevel? _topLevel;

    /// <summary>The open popover, if any.</summary>
    internal static InfoPopover? Current => s_open;

    internal Popup Popup { get; }
    internal Control Anchor { get; }
    internal bool IsOpen => ReferenceEquals(s_open, this);

    private InfoPopover(Control anchor, TopLevel? window, string title,
        Control content, string? footerLabel, Action? footer)
    {
        Anchor = anchor;

        _title = new TextBlock
        {
            Text = title,
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Foreground = AppTheme.Brush("FgPrimary"),
            Margin = new Thickness(12, 10, 12, 6),
        };

        _scroll = new ScrollViewer
        {
            Content = content,
            MaxHeight = MaxContentHeight(window),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(6, 0, 6, 6),
        };

        DockPanel layout = new()
        {
            LastChildFill = true,
        };
        DockPanel.SetDock(_title, Dock.Top);
        layout.Children.Add(_title);

        if (footerLabel is not null && footer is not null)
        {
            Button link = CreateLink(footerLabel, tooltip: null, () =>
            {
                // Closing before the footer action runs lets that action open another popover
                // without this one then closing it.
                Close();
                footer();
            });
            Border footerBar = new()
            {
                BorderBrush = AppTheme.Brush("BorderSubtle"),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(12, 7),
                Child = link,
            };
            DockPanel.SetDock(footerBar, Dock.Bottom);
            layout.Children.Add(footerBar);
        }

        // The scroll viewer is added last so LastChildFill gives it the space left between the top
        // title and the bottom footer.
        layout.Children.Add(_scroll);

        Border card = new()
        {
            MinWidth = 240,
            MaxWidth = 420,
            Background = AppTheme.Brush("DialogBg"),
            BorderBrush = AppTheme.Brush("DialogBorder"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = layout,
        };
        // This is a second route for Escape, for key presses that reach the card itself rather
        // than tunnelling through the owning window.
        card.KeyDown += (_, e) => OnKeyDown(e);

        Popup = new Popup
        {
            PlacementTarget = anchor,
            Placement = PlacementMode.BottomEdgeAlignedRight,
            IsLightDismissEnabled = true,
            Child = card,
        };
        // Light dismiss closes the popup without calling Close, so this is the path that clears
        // s_open and removes the window handler in that case.
        Popup.Closed += OnPopupClosed;
    }

    /// <summary>
    /// Closes whatever is open and opens a new popover on <paramref name="anchor"/> —
    /// one at a time by design.
    /// </summary>
    internal static InfoPopover Open(Control anchor, string title, Control content,
        string? footerLabel = null, Action? footer = null)
    {
        // Closing first keeps one popover at a time. Its Forget also detaches the old Escape
        // handler, so that window stops routing keys to a stale instance.
        s_open?.Close();

        TopLevel? window = TopLevel.GetTopLevel(anchor);
        InfoPopover popover = new(anchor, window, title, content, footerLabel, footer);
        // The new instance is registered before the popup opens, so IsOpen already holds when the
        // first key or Closed event arrives.
        s_open = popover;
        popover.ListenForEsc(window);
        ((ISetLogicalParent)popover.Popup).SetParent(anchor);
        popover.Popup.Open();
        return popover;
    }

    /// <summary>
    /// Closes the open popover if it is anchored on <paramref name="anchor"/> — the
    /// toggle behaviour of a popover opened from a click target.
    /// </summary>
    internal static bool CloseIfOpenOn(Control anchor)
    {
        InfoPopover? open = s_open;
        // An open popover on a different anchor stays open and this returns false, so the caller
        // can go on to open its own.
        if (open is null || open.Anchor != anchor)
            return false;
        open.Close();
        return true;
    }

    /// <summary>Retargets the panel's title and content in place.</summary>
    internal void Update(string title, Control content)
    {
        _title.Text = title;
        _scroll.Content = content;
    }

    internal void Close()
    {
        // The instance is forgotten before the popup closes, so IsOpen is already false when
        // Closed fires.
        Forget();
        Popup.Close();
    }

    internal string Title => _title.Text!;
    internal object? Content => _scroll.Content;
    internal double MaxContentHeightValue => _scroll.MaxHeight;

    private void Forget()
    {
        // Forget runs twice per close: once from Close and again from the Closed event. The
        // reference check means an older instance's late pass never clears a newer popover.
        if (ReferenceEquals(s_open, this))
            s_open = null;
        _topLevel?.RemoveHandler(InputElement.KeyDownEvent, OnWindowKeyDown);
        // Nulling the window makes the second Forget pass a no-op.
        _topLevel = null;
    }

    /// <summary>
    /// ESC is picked up at the window in the tunnel phase, ahead of control-level handlers.
    /// </summary>
    private void ListenForEsc(TopLevel? window)
    {
        _topLevel = window;
        // The tunnel phase reaches this handler before the focused control sees the key, so a text
        // box cannot swallow Escape first.
        window?.AddHandler(InputElement.KeyDownEvent, OnWindowKeyDown,
            RoutingStrategies.Tunnel);
    }

    private void OnPopupClosed(object? sender, EventArgs e) => Forget();

    private void OnWindowKeyDown(object? sender, KeyEventArgs e) => OnKeyDown(e);

    private void OnKeyDown(KeyEventArgs e)
    {
        // Only the open instance consumes Escape. Once closed, the key is left unhandled for other
        // handlers.
        if (e.Key != Key.Escape || !IsOpen)
            return;
        e.Handled = true;
        Close();
    }

    /// <summary>
    /// Half the owning window's client height, so a long description scrolls inside the
    /// panel rather than leaving the window. Falls back to <see cref="FallbackMaxContentHeight"/>
    /// when there is no window.
    /// </summary>
    internal static double MaxContentHeight(TopLevel? window)
        => window is not null ? window.ClientSize.Height / 2 : FallbackMaxContentHeight;

    /// <summary>
    /// Styles a button as a text link: accent colour, underline on hover, no chrome.
    /// </summary>
    internal static Button CreateLink(string text, string? tooltip, Action onClick)
    {
        TextBlock label = new()
        {
            Text = text,
            FontSize = 12,
            Foreground = AppTheme.Brush("AccentBlue"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Button button = new()
        {
            Classes = { "btn-flat" },
            Content = label,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        if (tooltip is not null)
            ToolTip.SetTip(button, tooltip);

        button.PointerEntered += (_, _) => label.TextDecorations = TextDecorations.Underline;
        button.PointerExited += (_, _) => label.TextDecorations = null;
        button.Click += (_, e) =>
        {
            // The click is marked handled so it does not bubble on to click handlers of containers
            // around the link.
            e.Handled = true;
            onClick();
        };
        return button;
    }
}
