using System;
using UnityEngine;

namespace SelroTra.GTFOCombatPanel;

internal static partial class ResultsDisplay
{
    /// <summary>The toggle key hid the board on this result screen; leaving the screen clears it.</summary>
    internal static bool HiddenByPress;

    /// <summary>
    /// Called on every panel refresh with the game state. On a result page it takes the live page,
    /// places the board while it is not placed (at the retry cadence), measures a placed page again
    /// when its anchors became readable or moved, and otherwise refreshes the board's data. Off a
    /// result page it puts back whatever the board moved.
    /// </summary>
    internal static void Refresh(eGameStateName state)
    {
        try
        {
            bool succeeded = state == eGameStateName.ExpeditionSuccess;
            if (!succeeded && state != eGameStateName.ExpeditionFail)
            {
                LeaveResults();
                return;
            }

            Component page = succeeded ? Success : Fail;
            if (!PageActive(page))
            {
                // The page of this state is not up, so nothing held for an earlier page may stay.
                if (_page != null)
                {
                    RestoreHidden();
                    ResetPlacement();
                    ClearHit();
                }
                return;
            }

            // Switched off: Draw puts back what was moved, and the page is not measured.
            if (!ResultVisibility.Shows(Plugin.ShowResults == null || Plugin.ShowResults.Value,
                    true,
                    Plugin.ShowImpactBoard == null || Plugin.ShowImpactBoard.Value,
                    PanelBehaviour.ToggleState) && !Forced)
                return;

            // Another page object, or the other outcome, starts from a fresh placement.
            if (_page != null && (_page.Pointer != page.Pointer || _succeeded != succeeded))
            {
                RestoreHidden();
                ResetPlacement();
            }
            _page = page;
            _succeeded = succeeded;

            if (_placed && _placedSucceeded == succeeded && _grid != null && _content != null)
            {
                // Once its page's own anchors are readable or have moved, every edge settles again,
                // so the board measured against the old ones is taken down until it is placed again
                // (drawn, it would be deferred and the page's once-only re-measure given back). A
                // roster that changed shape is placed again with the board kept up.
                if (FallbackRecoveryDue(succeeded, page))
                {
                    _grid = null;
                    _content = null;
                    _placed = false;
                }
                else if (!RefreshBoardData(page, succeeded))
                    _placed = false;
                else
                    return;
            }

            if (!Retry.Due(Time.frameCount)) return;
            Prepare(page, succeeded);
        }
        catch (Exception error)
        {
            // A page torn down under the measurement is released; a live page is taken again on a
            // later refresh.
            if (!_loggedError)
            {
                _loggedError = true;
                Plugin.Logger?.LogWarning("[DIAG] the result board could not be refreshed, so the vanilla result page is kept: " + error.Message);
            }
            RestoreHidden();
            ResetPlacement();
            ClearHit();
        }
    }

    /// <summary>
    /// Leaving the result screen puts every moved block back and drops the placement; F8's forced
    /// board belongs to the screen it was pressed on.
    /// </summary>
    private static void LeaveResults()
    {
        HiddenByPress = false;
        if (_page == null && !Forced && !_appliedAny && Hidden.Count == 0) return;
        RestoreHidden();
        ResetPlacement();
        ClearHit();
        Forced = false;
    }
}
