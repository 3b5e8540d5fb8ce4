/*
 * Works out, for each frame, the vertical strip on the expedition-success results page where the
 * combat board may be drawn, and logs how that strip was chosen. SuccessRegion reads the five
 * completion banners through Read to find their deepest edge. It measures the leave-expedition
 * button and the footer controls to fix a lower wall, then builds the strip one way for guest
 * clients and another for the host. It may move the strip to the free band below the page's
 * actions and narrows it to a resolved band. Fields such as _drawnFloorCompletion, _boardFloor and
 * _iconRowBottom carry readings from one call to the next. The remaining helpers measure
 * visibility and alpha, describe readings for the logs, and mark board divider rows.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using CellMenu;
using UnityEngine;
using UnityEngine.UI;

namespace SelroTra.GTFOCombatPanel;

internal static partial class ResultsDisplay
{
    /// <summary>
    /// Returns false when the page is not a CM_PageExpeditionSuccess or a reading throws. Otherwise
    /// it returns whether the completion edge was measured, so a true result does not by itself
    /// mean the strip fits. board and inspectBoard are only passed on to ScanFooterControls.
    /// </summary>
    private static bool SuccessRegion(
        Component page,
        out ResultsSafeArea area,
        out bool buttonMeasured,
        out float buttonTop,
        out float buttonHeight,
        out FooterControls controls,
        out bool nativeFooterVisible,
        out ResultFooterSource footerSource,
        out ResultsBand pageBand,
        LayoutRect board = default,
        bool inspectBoard = false)
    {
        // Every out value is set before any early return, so a false result leaves NaN, None or
        // default values that callers can test with float.IsFinite or Fits.
        pageBand = ResultsBand.None;
        area = default(ResultsSafeArea);
        buttonMeasured = false;
        buttonTop = float.NaN;
        buttonHeight = float.NaN;
        controls = default(FooterControls);
        nativeFooterVisible = false;
        footerSource = ResultFooterSource.None;
        // TryCast is the Il2Cpp-aware cast; it yields null for any other page type, which ends the
        // call with false.
        CM_PageExpeditionSuccess s = page != null ? page.TryCast<CM_PageExpeditionSuccess>() : null;
        if (s == null) return false;
        float iconBottom = float.NaN;
        float footer = float.NaN;
        float deepest = float.NaN;
        string anchor = "none";
        LayoutRect buttonRect = default;
        ResultsRegion.LobbyEdgeReading wall = default;
        LayoutColumn board_col = LayoutColumn.None;
        try
        {
            // The index that Placed and Deepest return is looked up in CompletionNames, so this
            // order decides which name a chosen index reports.
            List<CompletionPart> drawn = new(5) { Read(s.m_sectorHeader), Read(s.m_sectorIconMain),
                Read(s.m_sectorIconSecond), Read(s.m_sectorIconThird), Read(s.m_sectorIconAllCompleted) };
            bool contentSettled = ContentSettled;
            // Placed also reports, through _finalUndrawn, how many parts were taken from their
            // laid-out rectangle because they had not drawn yet; the summary log prints that
            // count.
            iconBottom = CompletionFinalBounds.Placed(drawn, RevealFinished, contentSettled, out int finalIndex, out _finalUndrawn);
            // The deepest edge any part has drawn into, sampled every frame:
            // the board's top follows it whenever it lies below the placed edge.
            {
                // _drawnFloorCompletion is refreshed every frame, including when it is NaN,
                // because ResultSuccessBandAnchor reads it later in this call.
                float drawnFloor = CompletionFinalBounds.DrawnFloor(drawn);
                _drawnFloorCompletion = drawnFloor;
                // The drawn floor wins only when the placed edge is unmeasured or the floor lies
                // more than half a pixel deeper. A placed edge of 400 with a floor of 400.3 keeps
                // 400, while a floor of 412 moves the edge to 412.
                if (float.IsFinite(drawnFloor) && (!float.IsFinite(iconBottom) || drawnFloor > iconBottom + 0.5f))
                {
                    iconBottom = drawnFloor;
                    anchor += ", drawn floor";
                }
            }
            ReportCompletionParts(drawn, iconBottom, finalIndex, contentSettled);
            // The deterministic anchor: the deepest bottom edge among every
            // shown banner.
            deepest = CompletionBounds.Deepest(drawn, out int laidOutIndex);
            // The final-layout index is used whenever iconBottom is finite, even when the drawn
            // floor replaced its value above; otherwise the deepest laid-out part names the
            // anchor.
            int chosen = float.IsFinite(iconBottom) ? finalIndex : laidOutIndex;
            anchor = chosen >= 0 && chosen < CompletionNames.Length ? CompletionNames[chosen] : "none";
            // The suffix marks frames where the final layout picked a different banner than the
            // deepest laid-out one.
            if (chosen == finalIndex && chosen != laidOutIndex && float.IsFinite(iconBottom))
                anchor += ", final edge";
            // The leave button is read three ways: whether it is active, the rectangle its visible
            // artwork covers, and its own container rectangle.
            bool button = ButtonActive(s.m_btnLeaveExpedition);
            bool lobbyVisible = VisibleRect(s.m_btnLeaveExpedition, out LayoutRect lobbyRect);
            bool nativeMeasured = TryScreenRect(s.m_btnLeaveExpedition, out buttonRect);
            board_col = BoardColumn();
            controls = ScanFooterControls(page, iconBottom, MessageGap, null, board, inspectBoard, board_col);
            // A button reading counts as overlapping the board only when its top is at or below
            // BoardTop, within half a pixel, and its bottom passes it. With BoardTop 600, a button
            // at 599.7..660 counts, but one at 580..620 does not, because its top lies above.
            bool lobbyOverlapsChildBoard = lobbyVisible && float.IsFinite(controls.BoardTop)
                && lobbyRect.Y >= controls.BoardTop - 0.5f && lobbyRect.Bottom > controls.BoardTop;
            bool nativeOverlapsChildBoard = nativeMeasured && float.IsFinite(controls.BoardTop)
                && buttonRect.Y >= controls.BoardTop - 0.5f && buttonRect.Bottom > controls.BoardTop;
            // Each button top is passed only when that reading overlaps; otherwise it is passed as
            // NaN, so a non-overlapping reading cannot set the edge.
            wall = ResultsRegion.ResolveLobbyEdge(button && (lobbyOverlapsChildBoard || nativeOverlapsChildBoard),
                lobbyOverlapsChildBoard,
                lobbyOverlapsChildBoard ? lobbyRect.Y : float.NaN,
                nativeOverlapsChildBoard,
                nativeOverlapsChildBoard ? buttonRect.Y : float.NaN,
                controls.FooterTop, Screen.height);
            // A higher footer child (smaller Y) takes over the wall. For example, a wall at 700
            // with FooterTop 650 becomes 650 from the Band source, and an unmeasured wall is
            // replaced outright.
            if (float.IsFinite(controls.FooterTop) && (!wall.Measured || controls.FooterTop < wall.Top))
            {
                // A native button can be hidden while a footer child still
                // owns its rendered pixels. Those pixels are a positive
                // measured wall even when the native control is not active or
                // visible.
                wall = new ResultsRegion.LobbyEdgeReading(controls.FooterTop, ResultsRegion.LobbyEdgeSource.Band);
            }
            nativeFooterVisible = s.m_lobbyButtonVisible;
            // When the visible artwork overlaps, its rectangle replaces the container rectangle,
            // so buttonHeight below reports the artwork's height.
            if (lobbyOverlapsChildBoard)
            {
                buttonRect = lobbyRect;
            }
            footer = wall.Top;
        }
        catch (Exception error)
        {
            // HeadingReports.Add gates the warning so that it is written only when the key is
            // newly accepted. The false return makes the caller defer the board for this frame.
            if (HeadingReports.Add("success-region-error"))
                Plugin.Logger?.LogWarning("[DIAG] success region could not be read this frame, so the board is deferred rather than placed against a guess: " + error.Message);
            return false;
        }

        bool measured = float.IsFinite(iconBottom);
        buttonMeasured = wall.Measured;
        footerSource = ResultFooterProvenance.Of(wall);
        // buttonTop is published only for a measured wall, and buttonHeight only when that wall
        // came from a button with a positive height.
        buttonTop = buttonMeasured ? footer : float.NaN;
        buttonHeight = wall.FromButton && buttonRect.Height > 0f ? buttonRect.Height : float.NaN;
        // Guests get a fixed page geometry derived from the completion edge and the window size.
        // It is then shortened so it ends MessageGap above FooterTop, but only if at least
        // MinimumGuestStripHeight remains. For instance, an area of 300..900 with FooterTop 820
        // ends at 820 minus MessageGap.
        if (GuestClient())
        {
            area = measured && ResultsGuestPageGeometry.TryResolve(iconBottom, Screen.width, Screen.height,
                MessageGap, MinimumGuestStripHeight, out ResultsSafeArea geometry)
                ? geometry
                : default(ResultsSafeArea);
            if (area.Fits && float.IsFinite(controls.FooterTop) && controls.FooterTop - MessageGap > area.Top)
            {
                float guestBottom = Math.Min(area.Bottom, controls.FooterTop - MessageGap);
                if (guestBottom > area.Top && guestBottom - area.Top >= MinimumGuestStripHeight)
                    area = new ResultsSafeArea(area.Top, guestBottom);
            }
        }
        else
        {
            // With no wall, the host strip runs from the completion edge plus MessageGap (edge
            // clamped at 0) to 8px above the window bottom; an edge of 350 on a 1080 window ends
            // the strip at 1072. With a wall, ResultsRegion.Resolve decides. An unmeasured edge
            // without a wall leaves a strip that does not fit.
            area = !buttonMeasured
                ? measured
                    ? new ResultsSafeArea(Math.Max(0f, iconBottom) + MessageGap, Screen.height - 8f)
                    : default(ResultsSafeArea)
                : ResultsRegion.Resolve(measured, iconBottom, true, buttonTop,
                    Screen.height, MessageGap);
            // The strip's top is pushed down to the board top the scan found, never raised above
            // the current top.
            if (area.Fits && float.IsFinite(controls.BoardTop))
                area = new ResultsSafeArea(Math.Max(area.Top, controls.BoardTop), area.Bottom);
            float room = area.Height;
            float stripTop = area.Top;
            float stripBottom = area.Bottom;
            float floorRowEm = HudTable.RowEm(6);
            // floorRows is the row count after the kill tiers are split or not for this room at
            // the current density. drawable is the height those rows need at their shortest grid,
            // or the held floor when the strip does not fit.
            int floorRows = ImpactBoard.RowCount(ImpactBoard.SplitKillTiersFor(room,
                ResultsBandFit.EmPerGlyphPixel(Plugin.Density, floorRowEm)));
            float drawable = area.Fits
                ? ResultsFontGrowth.DrawableBoardHeight(floorRows, floorRowEm, Plugin.Density, room)
                : _boardFloor;
            bool drawableKnown = drawable > 0f && float.IsFinite(drawable);
            float need = drawableKnown ? drawable : _boardFloor;
            // _boardFloor only ratchets down here, to the smallest positive drawable height seen;
            // other frames read the lowered value.
            if (drawableKnown && drawable < _boardFloor)
                _boardFloor = drawable;
            // Once the below-actions band is taken, footerSource is BelowActions; the band
            // narrowing and host comparison below both check this and leave the area alone.
            if (ResultPageRolePolicy.UsesBandBelowActions(Role(), room, need, controls.BelowActions.Height))
            {
                area = new ResultsSafeArea(controls.BelowActions.Top, controls.BelowActions.Bottom);
                footerSource = ResultFooterSource.BelowActions;
                if (HeadingReports.Add("success-band-below-actions"))
                {
                    Plugin.Logger?.LogInfo(
                        $"[DIAG] success strip cannot hold the board's own floor: role={ResultPageRolePolicy.Name(Role())}, "
                        + $"strip=({stripTop:0}..{stripBottom:0}) is {room:0}px but the {floorRows}-row board cannot be drawn under {_boardFloor:0}px at its shortest drawable grid on a {Screen.height} window; "
                        + $"the page's measured actions are stepped around instead of ending the strip - {DescribeLobbyWall(wall)}, lobbyEdge={DescribeLobbyEdge(wall)} - "
                        + $"and the free band below them is offered to the fit: boardBand=({controls.BelowActions.Top:0}..{controls.BelowActions.Bottom:0}) is {controls.BelowActions.Height:0}px, footerSource=below-actions-band. "
                        + "Every control the scan measured is outside that band, so no interaction is covered.");
                }
            }
            else if (area.Fits && float.IsFinite(_boardFloor) && _boardFloor > 0f && room + 0.5f < _boardFloor
                && HeadingReports.Add("success-band-unavailable"))
            {
                ManualLogSource log = Plugin.Logger;
                if (log != null)
                {
                    string need_ = $"[DIAG] success board deferred: role={ResultPageRolePolicy.Name(Role())}, need={_boardFloor:0}px for the {ImpactBoard.RowCount(true)}-row board at its shortest drawable grid (readable floor {_readableFloor:0}px), "
                        + $"have={room:0}px in the strip ({stripTop:0}..{stripBottom:0}) above the page's own actions";
                    string below = !controls.BelowActions.Fits
                        ? ", and the page's measured actions leave no free band below them"
                        : $", and the free band below them ({controls.BelowActions.Top:0}..{controls.BelowActions.Bottom:0}) is only {controls.BelowActions.Height:0}px";
                    log.LogWarning(need_ + below
                        + $", {DescribeLobbyWall(wall)}, lobbyEdge={DescribeLobbyEdge(wall)}, screen={Screen.width}x{Screen.height}; the vanilla result screen is kept rather than drawn over any control.");
                }
            }
        }

        // The icon-row bottom is held in _iconRowBottom only when finite, so a frame that cannot
        // measure it falls back to the last good value.
        float iconRowBottom = IconRowBottom(s, RevealFinished, ContentSettled);
        bool iconRowMeasured = float.IsFinite(iconRowBottom);
        if (iconRowMeasured)
            _iconRowBottom = iconRowBottom;
        float textTop = FooterTextTop(s, out ResultBoundSource topSource);
        float sectionBottom;
        ResultBoundSource sectionSource;
        // When no anchor resolves, the held icon row is used, and its source becomes HeldIconRow
        // or Unmeasurable depending on whether one was ever held.
        if (ResultSuccessBandAnchor.Resolve(iconRowMeasured, iconRowBottom, _drawnFloorCompletion,
            out float anchoredBottom, out bool hangsFromDrawnFloor))
        {
            sectionBottom = anchoredBottom;
            sectionSource = ResultBoundSource.IconRow;
            if (hangsFromDrawnFloor)
                anchor += ", band hangs from the drawn floor";
        }
        else
        {
            sectionBottom = _iconRowBottom;
            sectionSource = float.IsFinite(_iconRowBottom) ? ResultBoundSource.HeldIconRow : ResultBoundSource.Unmeasurable;
        }
        // The wall's top is offered only when the wall was measured; FooterTop and the footer
        // text's top are passed alongside it.
        if (ResultsBounds.TryResolve(Screen.height, sectionBottom, sectionSource,
            buttonMeasured ? buttonTop : float.NaN, textTop, topSource, controls.FooterTop, out ResultsBand band))
        {
            pageBand = band;
            ReportBand("success", band, sectionBottom, textTop, _boardFloor);
            if (band.Fits && footerSource != ResultFooterSource.BelowActions)
            {
                // The band's bottom is clipped to the strip when the strip fits. The negated
                // comparison also catches NaN and falls back to the band's own bottom when
                // clipping leaves no height. A band of 400..900 with a strip of 380..850 becomes
                // 400..850, but with a strip of 380..390 the 390 is not below 400, so 400..900 is
                // kept.
                float bandBottom = area.Fits ? Math.Min(band.Bottom, area.Bottom) : band.Bottom;
                if (!(bandBottom > band.Top))
                    bandBottom = band.Bottom;
                area = new ResultsSafeArea(band.Top, bandBottom);
            }
        }

        // Only the host weighs the below-actions band again here, and only when that band is more
        // than half a pixel taller than the current strip.
        if (Role() == ResultPageRole.Host && footerSource != ResultFooterSource.BelowActions && area.Fits
            && controls.BelowActions.Fits && controls.BelowActions.Height > area.Height + 0.5f)
        {
            float glyph = ResultAutoBoardContract.TargetGlyphPixels(Screen.height);
            // The row height comes from the glyph size the window targets, the density and a
            // factor of 1.5; PrefersBelow then counts how many of the table's rows each band holds
            // at that height.
            float rowHeight = ResultsBandFit.RowHeight(glyph, Plugin.Density, 1.5f);
            int tableRows = ImpactBoard.RowCount(true);
            float aboveTop = area.Top;
            float aboveBottom = area.Bottom;
            float aboveRoom = area.Height;
            if (ResultSuccessBandChoice.PrefersBelow(aboveRoom, controls.BelowActions.Height, tableRows, ChromeHeader(),
                rowHeight, out int aboveRows, out int belowRows))
            {
                area = new ResultsSafeArea(controls.BelowActions.Top, controls.BelowActions.Bottom);
                footerSource = ResultFooterSource.BelowActions;
                if (HeadingReports.Add("success-band-below-for-whole-table"))
                {
                    Plugin.Logger?.LogInfo(
                        $"[DIAG] success strip cannot show the whole table: the strip above the page's actions ({aboveTop:0}..{aboveBottom:0} is {aboveRoom:0}px, {aboveRows} of {tableRows} rows at the {glyph:0}px glyph this window aims at) is shorter than the free band below them "
                        + $"({controls.BelowActions.Top:0}..{controls.BelowActions.Bottom:0} is {controls.BelowActions.Height:0}px, {belowRows} of {tableRows} rows), so the board stands there instead - the same table at the same "
                        + $"glyph, more of it on the page, and every control the scan measured stays outside that band. role={ResultPageRolePolicy.Name(Role())}, screen={Screen.width}x{Screen.height}.");
                }
            }
        }

        // The non-short-circuit | evaluates both sides. The remembered no-footer state is
        // forgotten whenever the scan did not prove the footer empty or the page says its lobby
        // button is visible.
        if (!controls.ProvenEmpty | nativeFooterVisible)
            SuccessNoFooter.Forget();
        // A null or empty wall name is logged as none.
        string wallControl = controls.Wall != null && controls.Wall.Length > 0 ? controls.Wall : "none";
        if (HeadingReports.Add("success-region"))
        {
            ManualLogSource log = Plugin.Logger;
            if (log != null)
            {
                log.LogInfo(
                    $"[DIAG] success region: anchorSource={anchor}, completion={(measured ? iconBottom.ToString("0") : "unmeasurable")} (deepest part of the completion section's final layout - the pixels a part draws, or its own laid-out rectangle while it has not drawn yet (laidOutParts={_finalUndrawn}), drawnEdge={(float.IsFinite(deepest) ? deepest.ToString("0") : "none")}, gap={MessageGap:0}px), {DescribeLobbyWall(wall)}, lobbyEdge={DescribeLobbyEdge(wall)}, "
                    + (area.Fits ? $"boardTop={area.Top:0}, room={area.Height:0}" : "boardTop=unmeasurable, room=unmeasurable")
                    + $" of a {Screen.height} window, "
                    + $"boardBand={DescribeBand(_holdValid ? _holdStrip.FooterSource : footerSource)}, boardFloor={_boardFloor:0}, "
                    + (float.IsFinite(_drawnFloorCompletion) ? $"drawnFloor={_drawnFloorCompletion:0}, " : "drawnFloor=none, ")
                    + (board_col.Known ? $"boardColumn=({board_col.Left:0}..{board_col.Right:0}), " : "boardColumn=unmeasurable, ")
                    + $"besideColumn={controls.BeyondColumn}, wallControl={wallControl}, role={ResultPageRolePolicy.Name(Role())}; "
                    + "the strip is bounded by this page's own final-layout geometry - the completion section's laid-out parts above and, below, the lobby button's upper edge or the free band under the page's measured actions - never by a hidden, transparent or off-page control, and never by how much of the section has drawn. All four players scale into whichever band is used, and the fit that decides whether the table is drawn into it reports its own line when it is not.");
            }
        }
        // ReportDowngradedControls gets the final strip, after every replacement above, so its
        // report matches what is returned.
        ReportDowngradedControls("success", controls, area.Top, area.Height, footerSource);
        return measured;
    }
    /// <summary>
    /// Any source other than the three listed, including an unset reading, is described as
    /// unmeasurable.
    /// </summary>
    static string DescribeLobbyEdge(ResultsRegion.LobbyEdgeReading wall) => wall.Source switch
    {
        ResultsRegion.LobbyEdgeSource.Pressable => "pressable",
        ResultsRegion.LobbyEdgeSource.Layout => "layout",
        ResultsRegion.LobbyEdgeSource.Band => "band",
        _ => "unmeasurable",
    };
    static string DescribeLobbyWall(ResultsRegion.LobbyEdgeReading wall) =>
        ResultFooterProvenance.LobbyWall(wall);
    /// <summary>
    /// Only a finite top with a positive finite room is printed; every other case shares one
    /// unmeasurable text.
    /// </summary>
    static string DescribeStrip(float top, float room) => room > 0f && float.IsFinite(top) && float.IsFinite(room)
        ? $"top={top:0}, room={room:0}" : "top=unmeasurable, room=unmeasurable";
    static string DescribeBand(ResultFooterSource source) => source switch
    {
        ResultFooterSource.BelowActions => "below-actions-band",
        ResultFooterSource.ClientNoFooterSafeArea => "client-fixed-page-geometry",
        ResultFooterSource.NamedControl => "anchor-to-named-button",
        ResultFooterSource.InteractiveBand => "anchor-to-measured-band",
        _ => "unresolved",
    };
    /// <summary>
    /// Reads one completion banner into a CompletionPart. It returns Missing for null, or when
    /// activeInHierarchy throws. Otherwise it gathers whether the part is scheduled, its compound
    /// alpha, its own laid-out bottom and the deepest bottom among its visible visuals. It also
    /// counts visuals that are measured, hidden or unmeasurable.
    /// </summary>
    private static CompletionPart Read(Component element)
    {
        if (element == null) return CompletionPart.Missing;
        bool active;
        try { active = element.gameObject.activeInHierarchy; } catch { return CompletionPart.Missing; }
        bool scheduled = false;
        // The ledger is keyed by the native object pointer; any failure leaves scheduled false
        // instead of dropping the part.
        try { scheduled = CompletionTargets.Ledger.IsScheduled(element.gameObject.Pointer.ToInt64()); } catch { }
        float channel = ControlAlpha(element);
        float laidOut = TryScreenRect(element, out LayoutRect rect) ? rect.Bottom : float.NaN;
        float shown = float.NaN;
        bool readable = false;
        int visualCount = 0, hiddenVisuals = 0, unmeasuredVisuals = 0;
        try
        {
            // Every renderer, graphic and text under the part counts; a text
            // graphic is measured once, through its own text rectangle.
            Il2CppArrayBase<Renderer> renderers = element.GetComponentsInChildren<Renderer>(true);
            if (renderers != null)
            {
                foreach (Renderer visual in renderers)
                {
                    CompletionCandidateKind kind = CompletionCandidatePolicy.Classify(
                        visual != null, visual != null && visual.gameObject.activeInHierarchy,
                        visual != null && visual.enabled, visual != null ? ControlAlpha(visual) : float.NaN);
                    if (kind == CompletionCandidateKind.Ignore) continue;
                    if (kind == CompletionCandidateKind.Hidden) { hiddenVisuals++; continue; }
                    if (TryScreenRect(visual, out LayoutRect bounds))
                    {
                        // Each measured bottom is folded into shown through LowestBottom, starting
                        // from NaN until the first measured visual.
                        shown = ResultsRegion.LowestBottom(bounds.Bottom, shown);
                        visualCount++;
                    }
                    else unmeasuredVisuals++;
                }
            }
            Il2CppArrayBase<Graphic> graphics = element.GetComponentsInChildren<Graphic>(true);
            if (graphics != null)
            {
                foreach (Graphic graphic in graphics)
                {
                    CompletionCandidateKind kind = CompletionCandidatePolicy.Classify(
                        graphic != null, graphic != null && graphic.gameObject.activeInHierarchy,
                        graphic != null && graphic.enabled, graphic != null && float.IsFinite(graphic.color.a) ? graphic.color.a : float.NaN);
                    if (kind == CompletionCandidateKind.Ignore) continue;
                    if (kind == CompletionCandidateKind.Hidden) { hiddenVisuals++; continue; }
                    // Text graphics are counted here but skipped for bounds, because the text loop
                    // below measures them through their text rectangle instead of the graphic's
                    // own.
                    if (graphic is TMPro.TMP_Text)
                    {
                        visualCount++;
                        continue;
                    }
                    if (TryScreenRect(graphic, out LayoutRect bounds))
                    {
                        shown = ResultsRegion.LowestBottom(bounds.Bottom, shown);
                        visualCount++;
                    }
                    else unmeasuredVisuals++;
                }
            }
            Il2CppArrayBase<TMPro.TMP_Text> texts = element.GetComponentsInChildren<TMPro.TMP_Text>(true);
            if (texts != null)
            {
                foreach (TMPro.TMP_Text text in texts)
                {
                    CompletionCandidateKind kind = CompletionCandidatePolicy.Classify(
                        text != null, text != null && text.gameObject.activeInHierarchy,
                        text != null && text.enabled, text != null ? ControlAlpha(text) : float.NaN);
                    if (kind == CompletionCandidateKind.Ignore) continue;
                    if (kind == CompletionCandidateKind.Hidden) { hiddenVisuals++; continue; }
                    if (TryTextRect(text, out LayoutRect bounds))
                    {
                        shown = ResultsRegion.LowestBottom(bounds.Bottom, shown);
                        visualCount++;
                    }
                    else unmeasuredVisuals++;
                }
            }
            // readable turns true only after all three loops finish; an exception keeps whatever
            // counts and edge were gathered but marks the part unreadable.
            readable = true;
        }
        catch { readable = false; }
        return new CompletionPart(true, active, channel, laidOut, shown, scheduled, readable,
            hiddenVisuals, unmeasuredVisuals, visualCount);
    }

    /// <summary>
    /// A GameObject is read through its transform, so both overloads share the same checks.
    /// </summary>
    private static CompletionPart Read(GameObject host) =>
        host == null ? CompletionPart.Missing : Read(host.transform);

    /// <summary>
    /// Screen-space top of the element's own rectangle, or NaN when it cannot be measured.
    /// </summary>
    private static float Top(Component element) =>
        TryScreenRect(element, out LayoutRect rect) ? rect.Y : float.NaN;
    /// <summary>
    /// Gives the on-screen rectangle of a control's visible artwork. It returns false when the
    /// control is null or inactive, when nothing can be measured, or when
    /// ResultsButtonPolicy.Visible rejects the alpha or the screen position.
    /// </summary>
    private static bool VisibleRect(Component element, out LayoutRect rect)
    {
        rect = default;
        if (element == null) return false;
        bool active;
        try { active = element.gameObject.activeInHierarchy; } catch { return false; }
        if (!active) return false;
        float top = float.NaN, bottom = float.NaN;
        try
        {
            Il2CppArrayBase<Renderer> renderers = element.GetComponentsInChildren<Renderer>(true);
            if (renderers != null)
            {
                foreach (Renderer renderer in renderers)
                {
                    // Only the renderer's enabled flag is checked here; the child's own active
                    // state is not.
                    if (renderer == null || !renderer.enabled) continue;
                    if (!TryScreenRect(renderer, out LayoutRect bounds)) continue;
                    // The vertical extent is the union of all measured renderers: renderers at
                    // 500..540 and 520..560 give 500..560.
                    top = float.IsFinite(top) ? Math.Min(top, bounds.Y) : bounds.Y;
                    bottom = float.IsFinite(bottom) ? Math.Max(bottom, bounds.Bottom) : bounds.Bottom;
                }
            }
        }
        catch { }
        // With no measurable renderer, the container's own rectangle stands in for the artwork.
        if (!float.IsFinite(top) && TryScreenRect(element, out LayoutRect container))
        {
            top = container.Y;
            bottom = container.Bottom;
        }
        if (!float.IsFinite(top) || !float.IsFinite(bottom)) return false;
        if (!ResultsButtonPolicy.Visible(active, ControlAlpha(element), top, bottom, Screen.width, Screen.height)) return false;
        float left = 0f;
        float width = Screen.width;
        // Horizontal extent comes from the container when its width is finite and positive;
        // otherwise the rectangle spans the full window width.
        if (TryScreenRect(element, out LayoutRect laidOut) && float.IsFinite(laidOut.X)
            && float.IsFinite(laidOut.Width) && laidOut.Width > 0f)
        {
            left = laidOut.X;
            width = laidOut.Width;
        }
        rect = new LayoutRect(left, top, width, Math.Max(0f, bottom - top));
        return true;
    }
    /// <summary>
    /// Top of the visible rectangle, or NaN when VisibleRect rejects the control.
    /// </summary>
    private static float VisibleTop(Component element) => VisibleRect(element, out LayoutRect rect) ? rect.Y : float.NaN;

    /// <summary>
    /// Returns the effective alpha in 0..1. It multiplies every CanvasGroup alpha from the element
    /// up through its ancestors by the highest alpha among the graphics under it. A parent group at
    /// 0.5 with graphics at 0.2 and 0.8 gives 0.5 × 0.8 = 0.4. A null element, or any exception,
    /// yields 1.
    /// </summary>
    private static float ControlAlpha(Component element)
    {
        if (element == null) return 1f;
        float alpha = 1f;
        try
        {
            // Every channel compounds: a hidden CanvasGroup ancestor and a
            // transparent graphic under it hide a control just as fully as one
            // channel alone does.
            Transform current = element.transform;
            // The guard stops the walk after 32 transforms, whatever the hierarchy depth.
            for (int guard = 0; current != null && guard++ < 32; current = current.parent)
            {
                CanvasGroup group = current.GetComponent<CanvasGroup>();
                if (group != null && float.IsFinite(group.alpha))
                    alpha *= Mathf.Clamp01(group.alpha);
            }
            float graphicAlpha = float.NaN;
            foreach (Graphic graphic in element.GetComponentsInChildren<Graphic>(true))
            {
                if (graphic == null || !float.IsFinite(graphic.color.a)) continue;
                graphicAlpha = float.IsFinite(graphicAlpha) ? Math.Max(graphicAlpha, graphic.color.a) : graphic.color.a;
            }
            // With no finite graphic alpha, only the CanvasGroup product applies.
            if (float.IsFinite(graphicAlpha))
                alpha *= Mathf.Clamp01(graphicAlpha);
            return Mathf.Clamp01(alpha);
        }
        catch { return 1f; }
    }

    /// <summary>
    /// Builds a diagnostic text showing the container's rectangle next to the union of its enabled
    /// renderers and how many were measured. A failed enumeration is named by its exception type
    /// instead of breaking the text.
    /// </summary>
    private static string DescribeButton(Component element)
    {
        if (element == null) return "missing";
        var sb = new StringBuilder();
        sb.Append(TryScreenRect(element, out LayoutRect container) ? $"container={container.Y:0}..{container.Bottom:0}" : "container=unreadable");
        try
        {
            // This readout takes the union of its renderers' screen
            // rectangles: the artwork the player sees under a named
            // container, separating the case where the artwork is nested
            // above the container from one where it extends past it.
            Il2CppArrayBase<Renderer> renderers = element.GetComponentsInChildren<Renderer>(true);
            if (renderers != null)
            {
                float top = float.NaN, bottom = float.NaN;
                int measured = 0;
                foreach (Renderer renderer in renderers)
                {
                    if (renderer == null || !renderer.enabled) continue;
                    if (!TryScreenRect(renderer, out LayoutRect rect)) continue;
                    measured++;
                    top = float.IsFinite(top) ? Math.Min(top, rect.Y) : rect.Y;
                    bottom = float.IsFinite(bottom) ? Math.Max(bottom, rect.Bottom) : rect.Bottom;
                }
                sb.Append(measured == 0 ? "; visuals=none" : $"; visuals={top:0}..{bottom:0} of {measured}");
            }
        }
        catch (Exception error) { sb.Append("; visuals failed: " + error.GetType().Name); }
        return sb.ToString();
    }

    /// <summary>
    /// GameObject form of Top; NaN for a null host.
    /// </summary>
    private static float Top(GameObject host) => host != null ? Top(host.transform) : float.NaN;

    /// <summary>
    /// Flags each row whose kind is Separator, then also forces rows 4, 8 and 11 when they exist. A
    /// 10-row board gets 4 and 8 marked, and 11 is skipped.
    /// </summary>
    private static bool[] Dividers(ImpactBoardLayout board)
    {
        bool[] dividers = new bool[board.Rows];
        for (int i = 0; i < board.Rows; i++) dividers[i] = board.Kinds[i] == ImpactRowKind.Separator;
        Mark(dividers, 4);
        Mark(dividers, 8);
        Mark(dividers, 11);
        return dividers;
    }

    private static void Mark(bool[] dividers, int row)
    {
        // Row 0 and any row past the end are never forced, so a short board cannot cause an index
        // error.
        if (row > 0 && row < dividers.Length) dividers[row] = true;
    }
}
