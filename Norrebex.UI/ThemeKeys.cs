/*
 * Supplies the string keys used to look up theme resources, one internal const field per key. Each
 * value comes from nameof on the field's own identifier, so the string is exactly the field name
 * and every use site is checked by the compiler. Because identifiers within one class must differ,
 * no two keys here can carry the same value. Renaming a field also changes the string it holds, so
 * any resource entry still using the old name stops matching until it is renamed too.
 */
namespace Norrebex.UI;

/// <summary>
/// Single source of truth for the COLOR theme resources used to brush
/// the app shell. Every key lives in two ResourceDictionary files:
///
///   - <c>Assets/Themes/Colors.axaml</c>        — dark theme values
///   - <c>Assets/Themes/Colors.Light.axaml</c>  — light theme values
///
/// Both files use the same key names.
/// </summary>
internal static class ThemeKeys
{
    // ── App-wide backgrounds / text ────────────────────────────────────
    internal const string BgPrimary = nameof(BgPrimary);
    /// <summary>
    /// Worked example: nameof(ThemeVariant) evaluates at compile time to the text "ThemeVariant",
    /// so this field and a hand-written "ThemeVariant" literal are the same lookup key.
    /// </summary>
    internal const string ThemeVariant = nameof(ThemeVariant);
    internal const string BgSecondary = nameof(BgSecondary);
    internal const string BgTertiary = nameof(BgTertiary);
    internal const string CardShadow = nameof(CardShadow);
    internal const string ChromeShadow = nameof(ChromeShadow);

    // ── Shared accent button surface ───────────────────────────────────
    internal const string NorrebexGreenFg = nameof(NorrebexGreenFg);
    internal const string NorrebexGreenFgSub = nameof(NorrebexGreenFgSub);
    /// <summary>
    /// These are compile-time constants, so besides runtime resource lookups they can also appear
    /// in switch cases and attribute arguments.
    /// </summary>
    internal const string NorrebexGreenBg = nameof(NorrebexGreenBg);
    internal const string NorrebexGreenBorder = nameof(NorrebexGreenBorder);
    internal const string NorrebexGreenHover = nameof(NorrebexGreenHover);

    // Toolbar buttons
    internal const string NorrebexGreenToolbar = nameof(NorrebexGreenToolbar);
    internal const string NorrebexGreenToolbarBorder = nameof(NorrebexGreenToolbarBorder);
    internal const string NorrebexOrangeToolbar = nameof(NorrebexOrangeToolbar);
    internal const string NorrebexOrangeToolbarBorder = nameof(NorrebexOrangeToolbarBorder);
    internal const string NorrebexRedToolbar = nameof(NorrebexRedToolbar);
    internal const string NorrebexRedToolbarBorder = nameof(NorrebexRedToolbarBorder);
    internal const string NorrebexWhiteBg = nameof(NorrebexWhiteBg);
    internal const string NorrebexWhiteBorder = nameof(NorrebexWhiteBorder);
    internal const string NorrebexWhiteHover = nameof(NorrebexWhiteHover);

    // Archive toggle (panel header pill)
    internal const string BtnArchiveBadge = nameof(BtnArchiveBadge);
    /// <summary>
    /// The section headings only group the source for readers. A key's place under a heading has no
    /// effect on its value or on lookup, which depends on the name alone.
    /// </summary>
    internal const string BtnClose = nameof(BtnClose);
    internal const string BtnPositive = nameof(BtnPositive);
    internal const string BtnSaveGreen = nameof(BtnSaveGreen);
    internal const string BtnCloseHover = nameof(BtnCloseHover);
    internal const string BtnCloseHoverFg = nameof(BtnCloseHoverFg);
    // Floating overlay chrome
    internal const string ManualSaveBorder = nameof(ManualSaveBorder);
    internal const string DialogBorder = nameof(DialogBorder);
    internal const string OverlayBackdrop = nameof(OverlayBackdrop);
    internal const string DialogBg = nameof(DialogBg);
    /// <summary>
    /// Keys are not in alphabetical order, so search by name before adding one. A repeated
    /// identifier is a compile error, which keeps two keys from colliding.
    /// </summary>
    internal const string BtnPositiveHover = nameof(BtnPositiveHover);
    internal const string BtnPositiveFg = nameof(BtnPositiveFg);
    internal const string NorrebexGreenDot = nameof(NorrebexGreenDot);
    internal const string NorrebexOrangeHover = nameof(NorrebexOrangeHover);
    internal const string BtnSaveGreenFg = nameof(BtnSaveGreenFg);
    internal const string BtnSaveGreenHover = nameof(BtnSaveGreenHover);
    internal const string NorrebexOrangeBg = nameof(NorrebexOrangeBg);
    internal const string NorrebexOrangeBorder = nameof(NorrebexOrangeBorder);
    internal const string NorrebexOrangeDot = nameof(NorrebexOrangeDot);
    internal const string NorrebexOrangeDotBright = nameof(NorrebexOrangeDotBright);

    // Shadows
    internal const string DialogShadow = nameof(DialogShadow);
    /// <summary>
    /// A constant holds only the key name. The kind of object stored under that name is decided by
    /// the resource dictionaries, not here.
    /// </summary>
    internal const string PopupShadow = nameof(PopupShadow);

    // Surface keys
    internal const string BgCard = nameof(BgCard);
    internal const string BgOverlay = nameof(BgOverlay);
    internal const string BgHover = nameof(BgHover);
    internal const string BgDark = nameof(BgDark);

    // Border keys
    internal const string BorderDefault = nameof(BorderDefault);
    internal const string BorderSubtle = nameof(BorderSubtle);

    // Button surface keys
    internal const string ButtonBg = nameof(ButtonBg);
    internal const string ButtonBorder = nameof(ButtonBorder);
    internal const string MenuBg = nameof(MenuBg);
    internal const string MenuBorder = nameof(MenuBorder);
    /// <summary>
    /// A lookup with this key returns whatever object the dictionaries store under that name, and
    /// nothing in this class constrains its type.
    /// </summary>
    internal const string ButtonBorderThickness = nameof(ButtonBorderThickness);

    // Text keys
    internal const string FgPrimary = nameof(FgPrimary);
    internal const string FgSecondary = nameof(FgSecondary);
    internal const string FgTertiary = nameof(FgTertiary);
    internal const string FgMuted = nameof(FgMuted);
    internal const string FgSuccess = nameof(FgSuccess);

    // Accent blue keys
    internal const string AccentBlue = nameof(AccentBlue);
    internal const string AccentBlueDark = nameof(AccentBlueDark);
    internal const string AccentBlueDarker = nameof(AccentBlueDarker);
    internal const string AccentBlueFg = nameof(AccentBlueFg);
    internal const string AccentBlueHover = nameof(AccentBlueHover);
    internal const string AccentBlueTint = nameof(AccentBlueTint);

    // Kanban status header keys
    internal const string KanbanColHeaderEmpty = nameof(KanbanColHeaderEmpty);
    /// <summary>
    /// The two header states use separate keys, so code that chooses between them selects one of
    /// two strings. Both names must be defined for either state to be styled.
    /// </summary>
    internal const string KanbanColHeaderHasCards = nameof(KanbanColHeaderHasCards);
    // Focus keys
    internal const string FocusBorder = nameof(FocusBorder);
    internal const string FocusRingShadow = nameof(FocusRingShadow);

    // Norrebex state bg/fg pairs
    internal const string NorrebexRedBg = nameof(NorrebexRedBg);
    internal const string NorrebexRedBorder = nameof(NorrebexRedBorder);
    internal const string NorrebexRedDot = nameof(NorrebexRedDot);
    internal const string NorrebexRedDotBright = nameof(NorrebexRedDotBright);
    internal const string NorrebexRedFg = nameof(NorrebexRedFg);
    internal const string NorrebexRedFgSub = nameof(NorrebexRedFgSub);
    internal const string NorrebexRedText = nameof(NorrebexRedText);
    internal const string NorrebexOrangeFg = nameof(NorrebexOrangeFg);
    internal const string NorrebexOrangeFgSub = nameof(NorrebexOrangeFgSub);
    internal const string NorrebexOrangeText = nameof(NorrebexOrangeText);
    internal const string NorrebexWhiteFg = nameof(NorrebexWhiteFg);
    internal const string NorrebexWhiteFgSub = nameof(NorrebexWhiteFgSub);
    internal const string NorrebexWhiteDot = nameof(NorrebexWhiteDot);
    /// <summary>
    /// The Dot, DotFill and DotMuted variants are independent keys. Adding another shade means a
    /// new constant here plus matching entries, under the identical name, in both theme files.
    /// </summary>
    internal const string NorrebexWhiteDotFill = nameof(NorrebexWhiteDotFill);
    // Norrebex board row hover bg
    internal const string NorrebexRedHover = nameof(NorrebexRedHover);

    // Bottom status bar
    internal const string BottomBarBg = nameof(BottomBarBg);

    // Neutral button
    internal const string BtnNeutral = nameof(BtnNeutral);

    // Active nav + action button
    internal const string TabBarBg = nameof(TabBarBg);
    /// <summary>
    /// Key names are case-sensitive strings. A dictionary entry spelled with different casing will
    /// not match this constant.
    /// </summary>
    internal const string SelectionBorder = nameof(SelectionBorder);

    // Action button surface keys
    internal const string ToolButtonBg = nameof(ToolButtonBg);
    internal const string ToolButtonBorder = nameof(ToolButtonBorder);
    internal const string ManualSaveBg = nameof(ManualSaveBg);
    internal const string NorrebexWhiteDotMuted = nameof(NorrebexWhiteDotMuted);
    internal const string NorrebexGreenDotBright = nameof(NorrebexGreenDotBright);

    // Search field keys
    internal const string SearchBg = nameof(SearchBg);
    internal const string SearchBorder = nameof(SearchBorder);

    // Row dividers
    internal const string RowDivider = nameof(RowDivider);
    internal const string RowDividerShadow = nameof(RowDividerShadow);
    /// <summary>
    /// When adding a key, keep the nameof pattern. A typed literal could drift away from the
    /// identifier without any compile error, while nameof keeps the two identical.
    /// </summary>
    internal const string BtnDanger = nameof(BtnDanger);
}
