/*
 * Fills an Avalonia ResourceDictionary with named resources: the string Light under ThemeVariant,
 * 85 entries whose values are built lazily by static builder methods, and five plain values added
 * at once. cvy fills a dictionary the caller already holds, while cvz creates a fresh one, passes
 * it to cvy and returns it, so cvz is the entry point when no instance exists yet. cvy first
 * builds a context that records the dictionary as its root and carries the service provider and a
 * base resource path. Every deferred entry captures that same context, so later lookups build
 * against it. After the last entry is added, the context's name scope is attached to the root
 * where possible and then completed.
 */
using System;
using Avalonia;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Styling;
using Avalonia.Data;
using Avalonia.Markup.Xaml.Styling;

namespace CompiledAvaloniaXaml {
    public partial class sa {
        /// <summary>
        /// Fills rootInstance in place and returns nothing. Entries already in the dictionary stay,
        /// and the capacity request counts them. The method is marked unsafe only because the
        /// builder methods are referenced through raw function pointers. nameScopeServiceProvider
        /// is kept inside the context that every deferred entry holds, so it is still in use after
        /// this method returns.
        /// </summary>
        public static unsafe void cvy(global::System.IServiceProvider nameScopeServiceProvider, global::Avalonia.Controls.ResourceDictionary rootInstance) {
            // One context is created here and shared by all 85 AddDeferred calls below rather than
            // one per entry. It combines the caller's services, a one-element array holding
            // sj.Singleton, and the avares path string recorded as the context's base URI.
            var __context = new XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary>(nameScopeServiceProvider, new object[] {sj.Singleton}, "avares://Norrebex.UI/Styles/ThemePaper.axaml");
            // Both root fields point at the dictionary being filled. A builder that asks the
            // context for its root therefore gets this same dictionary, not a new object.
            __context.RootObject = rootInstance;
            __context.IntermediateRoot = rootInstance;
            // __parentRootInstance is kept so the name-scope step at the end tests the original
            // root. __transformed0 and __inst are the same reference under other names. The cast
            // on the next line cannot fail, because the static type already matches.
            global::Avalonia.Controls.ResourceDictionary __parentRootInstance = rootInstance;
            global::Avalonia.Controls.ResourceDictionary __transformed0 = rootInstance;
            global::Avalonia.Controls.ResourceDictionary __inst = (global::Avalonia.Controls.ResourceDictionary)(__transformed0);
            // The type test passes for any non-null root, so in practice it only filters out null.
            // With a null rootInstance the capacity step is skipped and the first Add below throws
            // NullReferenceException.
            if (__inst is global::Avalonia.Controls.ResourceDictionary __inst_rd) {
                // 91 is the number of entries this method adds: 1 theme marker + 85 deferred
                // entries (Build_1 to Build_85) + 1 thickness + 4 shadow strings = 91. Adding
                // Count reserves room beyond what the dictionary already held; for example, 3
                // existing entries give a capacity of 94. The call only sizes storage, so a stale
                // count after new keys costs a regrowth, not an error.
                __inst_rd.EnsureCapacity(__inst_rd.Count + 91);
            }
            // The value is the string Light, not a ThemeVariant object. Code reading this key
            // receives a string and must compare or convert it itself.
            __inst.Add("ThemeVariant", "Light");
            // AddDeferred stores a factory instead of a value. The static builder's address is
            // cast to a function pointer taking an IServiceProvider and returning object, widened
            // to nint, and wrapped together with the shared context. The builder runs only when
            // the key is first looked up, so a failure inside a builder surfaces at that lookup,
            // not here. Keys and builders are paired purely by position: the Nth deferred key uses
            // Build_N.
            __inst.AddDeferred("BgPrimary", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_1, __context));
            __inst.AddDeferred("BgSecondary", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_2, __context));
            __inst.AddDeferred("BgTertiary", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_3, __context));
            __inst.AddDeferred("BgCard", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_4, __context));
            // BgOverlay and BgDark, the fifth and sixth deferred entries, take Build_5 and
            // Build_6. OverlayBackdrop further down is a separate key with its own builder,
            // Build_75, so changing one leaves the other as it is.
            __inst.AddDeferred("BgOverlay", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_5, __context));
            __inst.AddDeferred("BgDark", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_6, __context));
            // The Fg keys continue the running count: FgPrimary is the seventh deferred entry, so
            // it uses Build_7. Renaming a key keeps its builder. Swapping two lines swaps which
            // builder each key gets, because nothing but position links them.
            __inst.AddDeferred("FgPrimary", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_7, __context));
            __inst.AddDeferred("FgSecondary", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_8, __context));
            __inst.AddDeferred("FgTertiary", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_9, __context));
            __inst.AddDeferred("FgMuted", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_10, __context));
            __inst.AddDeferred("BorderDefault", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_11, __context));
            __inst.AddDeferred("BorderSubtle", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_12, __context));
            // AccentBlue through AccentBlueTint take Build_13 to Build_16. AccentBlueFg and
            // AccentBlueHover come much later as separate keys with their own builders, Build_57
            // and Build_58.
            __inst.AddDeferred("AccentBlue", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_13, __context));
            __inst.AddDeferred("AccentBlueDark", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_14, __context));
            __inst.AddDeferred("AccentBlueDarker", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_15, __context));
            __inst.AddDeferred("AccentBlueTint", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_16, __context));
            // Four colour names, White, Green, Orange and Red, each get six variants in blocks of
            // four: Bg uses Build_17 to 20, Border 21 to 24, Hover 25 to 28, Fg 29 to 32, FgSub 33
            // to 36 and Dot 37 to 40. Every block lists the colours in the order White, Green,
            // Orange, Red. The builder for a colour and variant is therefore the block start plus
            // 0, 1, 2 or 3; for example, NorrebexOrangeFg is 29 + 2 = Build_31.
            __inst.AddDeferred("NorrebexWhiteBg", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_17, __context));
            __inst.AddDeferred("NorrebexGreenBg", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_18, __context));
            __inst.AddDeferred("NorrebexOrangeBg", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_19, __context));
            __inst.AddDeferred("NorrebexRedBg", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_20, __context));
            __inst.AddDeferred("NorrebexWhiteBorder", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_21, __context));
            __inst.AddDeferred("NorrebexGreenBorder", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_22, __context));
            __inst.AddDeferred("NorrebexOrangeBorder", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_23, __context));
            __inst.AddDeferred("NorrebexRedBorder", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_24, __context));
            __inst.AddDeferred("NorrebexWhiteHover", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_25, __context));
            __inst.AddDeferred("NorrebexGreenHover", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_26, __context));
            __inst.AddDeferred("NorrebexOrangeHover", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_27, __context));
            __inst.AddDeferred("NorrebexRedHover", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_28, __context));
            __inst.AddDeferred("NorrebexWhiteFg", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_29, __context));
            __inst.AddDeferred("NorrebexGreenFg", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_30, __context));
            __inst.AddDeferred("NorrebexOrangeFg", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_31, __context));
            __inst.AddDeferred("NorrebexRedFg", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_32, __context));
            __inst.AddDeferred("NorrebexWhiteFgSub", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_33, __context));
            __inst.AddDeferred("NorrebexGreenFgSub", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_34, __context));
            __inst.AddDeferred("NorrebexOrangeFgSub", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_35, __context));
            __inst.AddDeferred("NorrebexRedFgSub", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_36, __context));
            __inst.AddDeferred("NorrebexWhiteDot", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_37, __context));
            __inst.AddDeferred("NorrebexGreenDot", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_38, __context));
            __inst.AddDeferred("NorrebexOrangeDot", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_39, __context));
            __inst.AddDeferred("NorrebexRedDot", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_40, __context));
            // The Bright dot variants exist only for Green, Orange and Red. White instead has
            // NorrebexWhiteDotMuted here and NorrebexWhiteDotFill further down. A key formed from
            // White plus DotBright therefore has no entry in this dictionary.
            __inst.AddDeferred("NorrebexGreenDotBright", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_41, __context));
            __inst.AddDeferred("NorrebexOrangeDotBright", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_42, __context));
            __inst.AddDeferred("NorrebexRedDotBright", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_43, __context));
            __inst.AddDeferred("NorrebexWhiteDotMuted", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_44, __context));
            // From here on the keys no longer follow the colour blocks, so each key's builder
            // number is just its running position; BgHover is the 45th deferred entry and uses
            // Build_45.
            __inst.AddDeferred("BgHover", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_45, __context));
            __inst.AddDeferred("ManualSaveBg", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_46, __context));
            __inst.AddDeferred("ManualSaveBorder", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_47, __context));
            __inst.AddDeferred("FgSuccess", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_48, __context));
            __inst.AddDeferred("KanbanColHeaderHasCards", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_49, __context));
            __inst.AddDeferred("KanbanColHeaderEmpty", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_50, __context));
            // BtnPositive and BtnSaveGreen each come as a base, Hover and Fg triple (Build_51 to
            // Build_56). BtnClose has Hover and HoverFg keys, but its base sits apart at Build_60,
            // with BtnArchiveBadge between them. BtnNeutral and BtnDanger have only a base key.
            __inst.AddDeferred("BtnPositive", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_51, __context));
            __inst.AddDeferred("BtnPositiveHover", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_52, __context));
            __inst.AddDeferred("BtnPositiveFg", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_53, __context));
            __inst.AddDeferred("BtnSaveGreen", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_54, __context));
            __inst.AddDeferred("BtnSaveGreenHover", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_55, __context));
            __inst.AddDeferred("BtnSaveGreenFg", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_56, __context));
            __inst.AddDeferred("AccentBlueFg", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_57, __context));
            __inst.AddDeferred("AccentBlueHover", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_58, __context));
            __inst.AddDeferred("BtnNeutral", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_59, __context));
            __inst.AddDeferred("BtnClose", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_60, __context));
            __inst.AddDeferred("BtnArchiveBadge", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_61, __context));
            __inst.AddDeferred("BtnCloseHover", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_62, __context));
            __inst.AddDeferred("BtnCloseHoverFg", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_63, __context));
            __inst.AddDeferred("BtnDanger", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_64, __context));
            // ButtonBg and ButtonBorder, ToolButtonBg and ToolButtonBorder, and SearchBg and
            // SearchBorder each pair a background key with a border key. The width of the button
            // border is not a deferred entry; it is the plain ButtonBorderThickness value added
            // below.
            __inst.AddDeferred("ButtonBg", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_65, __context));
            __inst.AddDeferred("ButtonBorder", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_66, __context));
            __inst.AddDeferred("ToolButtonBg", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_67, __context));
            __inst.AddDeferred("ToolButtonBorder", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_68, __context));
            __inst.AddDeferred("SearchBg", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_69, __context));
            __inst.AddDeferred("SearchBorder", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_70, __context));
            // TabBarBg and BottomBarBg are separate keys with separate builders, Build_71 and
            // Build_84, so changing one leaves the other untouched.
            __inst.AddDeferred("TabBarBg", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_71, __context));
            __inst.AddDeferred("SelectionBorder", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_72, __context));
            // This White dot key sits far from the other dot entries, at position 73, so it uses
            // Build_73. Moving it up into the dot block would shift every later position and need
            // every builder reference it passes renumbered.
            __inst.AddDeferred("NorrebexWhiteDotFill", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_73, __context));
            __inst.AddDeferred("RowDivider", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_74, __context));
            __inst.AddDeferred("OverlayBackdrop", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_75, __context));
            // Text variants exist only for Orange and Red. The Toolbar and ToolbarBorder variants
            // that follow exist only for Green, Orange and Red, so no White key of either kind is
            // defined here.
            __inst.AddDeferred("NorrebexOrangeText", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_76, __context));
            __inst.AddDeferred("NorrebexRedText", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_77, __context));
            __inst.AddDeferred("NorrebexGreenToolbar", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_78, __context));
            __inst.AddDeferred("NorrebexOrangeToolbar", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_79, __context));
            __inst.AddDeferred("NorrebexRedToolbar", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_80, __context));
            __inst.AddDeferred("NorrebexGreenToolbarBorder", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_81, __context));
            __inst.AddDeferred("NorrebexOrangeToolbarBorder", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_82, __context));
            __inst.AddDeferred("NorrebexRedToolbarBorder", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_83, __context));
            __inst.AddDeferred("BottomBarBg", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_84, __context));
            // DialogBg is the 85th and last deferred entry, matching the highest builder,
            // Build_85. A deferred key appended after it would need Build_86, and the 91 above
            // would need raising to keep the reserved capacity exact.
            __inst.AddDeferred("DialogBg", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_7.Build_85, __context));
            // The remaining five entries are stored at once rather than deferred, since they need
            // neither a builder nor the context. The Thickness struct, 1 on every side, is boxed
            // into the dictionary as its value.
            __inst.Add("ButtonBorderThickness", new global::Avalonia.Thickness(1, 1, 1, 1));
            // The shadow values are kept as raw strings, not parsed shadow objects, so whatever
            // reads these keys must convert them itself. Each entry is four numbers followed by a
            // colour.
            __inst.Add("ChromeShadow", "0 1 2 0 #0D3C2D14");
            // CardShadow packs two comma-separated entries into one string, while the other three
            // shadow keys hold a single entry each. A reader must handle both forms.
            __inst.Add("CardShadow", "0 1 2 0 #123C2D14, 0 1 3 0 #0A3C2D14");
            // DialogShadow and PopupShadow use the same layout as the chrome and card strings but
            // larger leading numbers. A consumer that parses one of these strings can parse all
            // four.
            __inst.Add("DialogShadow", "0 8 24 0 #2E3C2D14");
            __inst.Add("PopupShadow", "0 4 12 0 #243C2D14");
            // The name scope is attached only when the root is a StyledElement; otherwise the
            // scope is held by the context alone. This step comes after every Add, so the scope is
            // only attached once the dictionary is fully filled.
            if (__parentRootInstance is global::Avalonia.StyledElement __parentRootStyledElement) {
                global::Avalonia.Controls.NameScope.SetNameScope(__parentRootStyledElement, __context.AvaloniaNameScope);
            }
            // Completing the scope is the final step, after any attachment above. It runs whether
            // or not the root received the scope.
            __context.AvaloniaNameScope.Complete();
        }

        /// <summary>
        /// Creates a new empty dictionary and fills it through cvy with the given provider. The
        /// returned dictionary holds 91 entries, 85 of which have not yet built their values.
        /// Because the dictionary is created here, nothing else has added entries first, so the
        /// capacity reserved in cvy is exactly 91.
        /// </summary>
        public static global::Avalonia.Controls.ResourceDictionary cvz(global::System.IServiceProvider sp) {
            var rootInstance = new global::Avalonia.Controls.ResourceDictionary();
            cvy(sp, rootInstance);
            return rootInstance;
        }
    }
}
