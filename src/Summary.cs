/*
 * Enums record how a results board was placed (deferred, strict or fallback), which element
 * bounded it, where its footer came from and why placement fell back.
 */
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SNetwork;
using ChainedPuzzles;
using GameData;

namespace SelroTra.GTFOCombatPanel {
    public enum ResultPlacementOutcome { Deferred, PlacedStrict, PlacedFallback }
    public enum ResultBoundSource {
        None,
        IconRow,
        LastTrustedIconRow,
        TitleAnchor,
        ScreenSafeArea,
        FooterControl,
        FooterText,
        /// <summary>
        /// FooterText is implicitly 6, then MeasuredControl 7, ScreenFoot 8, FooterTextControl 9
        /// and ScreenTopMargin 10, so numeric order differs from declaration order.
        /// </summary>
        FooterTextControl = 9,
        MeasuredControl = 7,
        ScreenFoot = 8,
        ScreenTopMargin = 10
    }
    public enum ResultFooterSource {
        None,
        NamedControl,
        InteractiveBand,
        ClientNoFooterSafeArea,
        BelowActions,
        ScreenSafeArea
    }
    public enum ResultBoardBandKind { None, BetweenAnchorAndActions, BelowActions }
    public enum ResultFallbackReason { None, BelowControls, ScreenSafeArea, OverlapsControls }
}
