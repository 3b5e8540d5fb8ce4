using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using CellMenu;
using HarmonyLib;
using Il2CppInterop.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SelroTra.GTFOCombatPanel;

internal static partial class ResultsDisplay
{
	private static void ReportBoardOverlap(string where, FooterControls controls, float top, float room, ResultFooterSource source)
	{
		if (!HeadingReports.Add("board-overlap-" + where))
		{
			return;
		}

		Plugin.Logger?.LogInfo(
			$"[DIAG] {where} board deferred: an interaction the scan can see now reaches the placed board (count={controls.Count},hidden={controls.Hidden},scanned={controls.ScannedCount},footerSource={source},{DescribeStrip(top, room)}); "
			+ "vanilla is restored and the board is measured again before it may return.");
	}

	internal static void BeginSuccessPage(CM_PageExpeditionSuccess page)
	{
		RestoreHidden();
		ResetPlacement();
		ForgetPage();
		HeadingReports.Clear();
		_completionState = null;
		Success = page;
		CompletionTargets.BeginPage();
	}

	internal static void BeginFailurePage(CM_PageExpeditionFail page)
	{
		RestoreHidden();
		ResetPlacement();
		ForgetPage();
		HeadingReports.Clear();
		Fail = page;
		FailureSequence.BeginPage(page == null ? IntPtr.Zero : page.Pointer);
		_holdPage = page == null ? IntPtr.Zero : page.Pointer;
	}

	internal static void FailureSequenceStarted(CM_PageExpeditionFail page, Il2CppSystem.Collections.IEnumerator sequence)
	{
		if (page == null || sequence == null)
		{
			return;
		}

		FailureSequence.BindSequence(page.Pointer, sequence.Pointer);
	}

	internal static void FailureSequenceFinished(CM_PageExpeditionFail page, IntPtr sequence)
	{
		if (page == null)
		{
			return;
		}

		FailureSequence.MarkFinished(page.Pointer, sequence);
	}

	private static bool CompletionReady(Component page)
	{
		if (page == null)
		{
			return false;
		}

		Readiness.Bind(page.Pointer);
		if (Readiness.Ready)
		{
			return true;
		}

		var completion = CompletionTargets.Ledger;
		var evidence = new CompletionEvidence(
			completion.Artwork > 0,
			completion.NamesReady,
			completion.Artwork > 0,
			completion.ArtworkReady,
			completion.Artwork > 0);
		var ready = Readiness.Observe(evidence);
		var state = $"completed={completion.Completed}/{completion.Count}, names={completion.Names}, artwork={completion.Artwork}, ready={ready}";
		if (state != _completionState)
		{
			_completionState = state;
			Plugin.Logger?.LogInfo($"[DIAG] success native reveal: {state}");
		}
		if (ready)
		{
			Plugin.Logger?.LogInfo("[DIAG] success board released after the game's sector BlinkIn routines completed; no timeout or alpha threshold bypass.");
		}

		return ready;
	}

	// Reads the success screen's layout once, for whoever places things on it.
	// `boardTop` is the board's own top edge in screen coordinates — where it is
	// drawn and where its input is seated — measured below every element of
	// the completion section that remains visible once the page is complete:
	//   m_sectorsWhiteBox — the mission artwork; an image a machine without its
	//     graphics resident leaves unmeasurable, left to the remaining readings;
	//   m_sectorHeader — the "mission complete" caption;
	//   m_sectorIconMain / Second / Third / AllCompleted — the medallion
	//     backdrops.
	// Below that deepest visible element the board takes the band down to the
	// page's actions.
	//
	// Shape-neutral: no sector count, icon-set id or symbol position is assumed,
	// and the region left where the bonuses were is simply not in use unless one
	// is actually shown.
	private static bool SuccessRegion(
		Component page,
		out ResultsSafeArea area,
		out bool buttonMeasured,
		out float buttonTop,
		out float buttonHeight,
		out FooterControls controls,
		out bool nativeFooterVisible,
		out ResultFooterSource footerSource,
		LayoutRect board = default,
		bool inspectBoard = false)
	{
		area = default;
		buttonMeasured = false;
		buttonTop = float.NaN;
		buttonHeight = float.NaN;
		controls = default;
		nativeFooterVisible = false;
		footerSource = ResultFooterSource.None;
		var success = page == null ? null : page.TryCast<CM_PageExpeditionSuccess>();
		if (success == null)
		{
			return false;
		}

		var completionBottom = float.NaN;
		var anchorSource = "none";
		var buttonBounds = new LayoutRect();
		var clientWall = new ResultsRegion.LobbyEdgeReading();
		try
		{
			var parts = new List<CompletionPart>(CompletionParts)
			{
				Read(success.m_sectorsWhiteBox),
				Read(success.m_sectorHeader),
				Read(success.m_sectorIconMain),
				Read(success.m_sectorIconSecond),
				Read(success.m_sectorIconThird),
				Read(success.m_sectorIconAllCompleted),
			};
			completionBottom = CompletionBounds.Deepest(parts, out var deepestIndex);
			anchorSource = deepestIndex >= 0 && deepestIndex < CompletionNames.Length ? CompletionNames[deepestIndex] : "none";
			// The game's own Leave Expedition command holds the only verified
			// lobby-client button layout. Its bounds pivot on the control point
			// and move during their show sequence; existence and visibility
			// belong to the action's own active state, so its visual alpha can
			// legitimately fade and return without making the page a no-button
			// success page.
			var actionActive = ButtonActive(success.m_btnLeaveExpedition);
			var actionShown = VisibleRect(success.m_btnLeaveExpedition, out var actionRender);
			var actionMeasured = TryScreenRect(success.m_btnLeaveExpedition, out buttonBounds);
			controls = ScanFooterControls(page, completionBottom, MessageGap, null, board, inspectBoard);
			var actionVisible = actionShown
				&& float.IsFinite(controls.BoardTop)
				&& actionRender.Y >= controls.BoardTop - 0.5f
				&& actionRender.Bottom > controls.BoardTop;
			var actionWallVisible = actionMeasured
				&& float.IsFinite(controls.BoardTop)
				&& buttonBounds.Y >= controls.BoardTop - 0.5f
				&& buttonBounds.Bottom > controls.BoardTop;
			clientWall = ResultsRegion.ResolveLobbyEdge(
				actionActive && (actionVisible || actionWallVisible),
				actionVisible,
				actionVisible ? actionRender.Y : float.NaN,
				actionWallVisible,
				actionWallVisible ? buttonBounds.Y : float.NaN,
				controls.FooterTop,
				Screen.height);
			// A lower measured interactive body (lobby clients can include the
			// native footer plus the page's own action) is the client's hard
			// strip boundary even when the action never reaches eligibility or
			// its display region extends outside the fixed page card.
			if (float.IsFinite(controls.FooterTop) && (!clientWall.Measured || controls.FooterTop < clientWall.Top))
			{
				clientWall = new ResultsRegion.LobbyEdgeReading(controls.FooterTop, ResultsRegion.LobbyEdgeSource.Band);
			}
			nativeFooterVisible = success.m_lobbyButtonVisible;
			if (actionVisible)
			{
				buttonBounds = actionRender;
			}
			buttonTop = clientWall.Top;
		}
		catch (Exception measureFailure)
		{
			// A frame that cannot even read the completion section must not fall
			// back on the screen height and place the board over it: the board is
			// simply re-read on the next frame, and the vanilla screen stays.
			if (HeadingReports.Add("success-region-error"))
			{
				Plugin.Logger?.LogWarning(
					"[DIAG] success region could not be read this frame, so the board is deferred rather than placed against a guess: "
					+ measureFailure.Message);
			}
			return false;
		}

		var measured = float.IsFinite(completionBottom);
		// Without a control to take the free band's top, the band runs down to
		// the lower margin: the space below an unbuttoned page's completion
		// section is otherwise not part of the page, and a board left beneath
		// a line a guessed control would also have covered is the same
		// dishonesty one control later. With a control to take its top, the
		// band is bounded above too, so no interaction behind the board can
		// collide with it either.
		buttonMeasured = clientWall.Measured;
		footerSource = ResultFooterProvenance.Of(clientWall);
		buttonTop = buttonMeasured ? buttonTop : float.NaN;
		buttonHeight = clientWall.FromButton && buttonBounds.Height > 0f
			? buttonBounds.Height
			: float.NaN;
		if (GuestClient())
		{
			// A guest's client-side page has no lobby action button, so its
			// native region is an invalid lower-left measurement while the
			// page remains fixed and centered. Retain the game's completion
			// anchor, but place the board inside that valid 16:9 page instead
			// of re-anchoring to the whole desktop/wide surface.
			area = measured && ResultsGuestPageGeometry.TryResolve(
				completionBottom,
				Screen.width,
				Screen.height,
				MessageGap,
				MinimumGuestStripHeight,
				out var guestArea)
				? guestArea
				: default;
			// If a lobby host ever gives this client page a lower interactive
			// action, do not cover it merely to reach the comparison threshold.
			if (area.Fits && float.IsFinite(controls.FooterTop)
				&& controls.FooterTop - MessageGap > area.Top)
			{
				var guestBottom = Math.Min(
					area.Bottom,
					controls.FooterTop - MessageGap);
				if (guestBottom > area.Top && guestBottom - area.Top >= MinimumGuestStripHeight)
				{
					area = new ResultsSafeArea(area.Top, guestBottom);
				}
			}
		}
		else
		{
			area = !buttonMeasured
				? !measured
					? default
					// No button yet: the band runs down to a small margin
					// above the bottom of the window.
					: new ResultsSafeArea(Math.Max(0f, completionBottom) + MessageGap, Screen.height - ResultsBounds.ScreenMargin)
				: ResultsRegion.Resolve(measured, completionBottom, buttonMeasured, buttonTop, Screen.height, MessageGap);
			// Every reading below is exclusive: a control the scan could not
			// test, however small the round wall it reports, is not clear
			// space. The board moves down past any it can see to the floor.
			if (area.Fits && float.IsFinite(controls.BoardTop))
			{
				area = new ResultsSafeArea(Math.Max(area.Top, controls.BoardTop), area.Bottom);
			}
			var available = area.Height;
			var innerTop = area.Top;
			var innerBottom = area.Bottom;
			// When even the top of the measured interactive footer cannot hold
			// the page's own board rows, the page cannot be honest in that
			// strip. Failing merely leaves the board above the control, so the
			// successful NO VALID MISSION result must use its second measured
			// band instead. Demand the page's own fit floor rather than a mere
			// "any body fits": a strip only a few pixels shy of the scaled floor
			// is no better placed than the anchored variable-height body.
			if (ResultPageRolePolicy.UsesBandBelowActions(Role(), available, _boardFloor, controls.BelowActions.Height))
			{
				area = new ResultsSafeArea(controls.BelowActions.Top, controls.BelowActions.Bottom);
				footerSource = ResultFooterSource.BelowActions;
				if (HeadingReports.Add("success-band-below-actions"))
				{
					Plugin.Logger?.LogInfo(
						$"[DIAG] success strip cannot hold the board's own floor: role={ResultPageRolePolicy.Name(Role())}, "
						+ $"strip=({innerTop:0}..{innerBottom:0}) is {available:0}px but the {ImpactBoard.RowCount(true)}-row board cannot be drawn under "
						+ $"{_boardFloor:0}px at any readable glyph size on a {Screen.height} window; "
						+ $"the page's measured actions are stepped around instead of ending the strip - {DescribeLobbyWall(clientWall)}, lobbyEdge={DescribeLobbyEdge(clientWall)} - "
						+ $"and the free band below them is offered to the fit: boardBand=({controls.BelowActions.Top:0}..{controls.BelowActions.Bottom:0}) is {controls.BelowActions.Height:0}px, footerSource=below-actions-band. "
						+ "Every control the scan measured is outside that band, so no interaction is covered.");
				}
			}
			else if (area.Fits && float.IsFinite(_boardFloor) && _boardFloor > 0f && available + 0.5f < _boardFloor
				&& HeadingReports.Add("success-band-unavailable"))
			{
				Plugin.Logger?.LogWarning(
					$"[DIAG] success board deferred: role={ResultPageRolePolicy.Name(Role())}, need={_boardFloor:0}px for the {ImpactBoard.RowCount(true)}-row board, "
					+ $"have={available:0}px in the strip ({innerTop:0}..{innerBottom:0}) above the page's own actions"
					+ (controls.BelowActions.Fits
						? $", and the free band below them ({controls.BelowActions.Top:0}..{controls.BelowActions.Bottom:0}) is only {controls.BelowActions.Height:0}px"
						: ", and the page's measured actions leave no free band below them")
					+ $", {DescribeLobbyWall(clientWall)}, lobbyEdge={DescribeLobbyEdge(clientWall)}, screen={Screen.width}x{Screen.height}; "
					+ "the vanilla result screen is kept rather than drawn over any control.");
			}
		}

		var iconRow = IconRowBottom(success);
		if (float.IsFinite(iconRow))
		{
			_iconRowBottom = iconRow;
		}

		var belowTextSource = FooterTextTop(success, out var textProvenance);
		var gameEdge = float.IsFinite(iconRow)
			? iconRow
			: _iconRowBottom;
		var gameEdgeSource = float.IsFinite(iconRow)
			? ResultBoundSource.IconRow
			: float.IsFinite(_iconRowBottom)
				? ResultBoundSource.LastTrustedIconRow
				: ResultBoundSource.FooterText;
		if (ResultsBounds.TryResolve(Screen.height, gameEdge, gameEdgeSource,
			buttonMeasured ? buttonTop : float.NaN, belowTextSource, textProvenance, controls.FooterTop,
			out var band))
		{
			ReportBand("success", band, iconRow, belowTextSource, _boardFloor);
			// A visible native footer already contributes its exact measured
			// top through the anchor above. The success probe may have found a
			// smaller fit below unrelated page content whose controls it could
			// not see; do not then shrink the action-clear strip.
			if (band.Fits && footerSource != ResultFooterSource.BelowActions)
			{
				var bandBottom = area.Fits ? Math.Min(band.Bottom, area.Bottom) : band.Bottom;
				if (!(bandBottom > band.Top))
				{
					bandBottom = band.Bottom;
				}
				area = new ResultsSafeArea(band.Top, bandBottom);
			}
		}

		if (!controls.ProvenEmpty || nativeFooterVisible)
		{
			// Restart any possible no-button stability debounce. A concurrent
			// real-footer frame can then neither count the old empty observation
			// nor measure the stale strip it would have returned.
			SuccessNoFooter.Forget();
		}

		if (HeadingReports.Add("success-region"))
		{
			Plugin.Logger?.LogInfo(
				$"[DIAG] success region: anchorSource={anchorSource}, completion={(measured ? completionBottom.ToString("0") : "unmeasurable")} (deepest visible part of the completion section, gap={MessageGap:0}px), {DescribeLobbyWall(clientWall)}, lobbyEdge={DescribeLobbyEdge(clientWall)}, "
				+ $"boardTop={(area.Fits ? area.Top.ToString("0") : "unmeasurable")}, room={(area.Fits ? area.Height.ToString("0") : "unmeasurable")}"
				+ $" of a {Screen.height} window, "
				+ $"boardBand={DescribeBand(footerSource)}, boardFloor={_boardFloor:0}, role={ResultPageRolePolicy.Name(Role())}; "
				+ "the strip is bounded by this page's own measured geometry - the completion section above and, below, the lobby button's upper edge or the free band under the page's measured actions - "
				+ "never by a hidden, transparent or off-page control, and it is measured from drawn geometry rather than inferred from the draw. "
				+ "All four players scale into whichever band is used, and the fit that decides whether the table is drawn into it reports its own line when it is not.");
		}
		ReportDowngradedControls("success", controls, area.Top, area.Height, footerSource);
		return measured;
	}

	private static string DescribeLobbyEdge(ResultsRegion.LobbyEdgeReading wall) => wall.Source switch
	{
		ResultsRegion.LobbyEdgeSource.Pressable => "pressable",
		ResultsRegion.LobbyEdgeSource.Layout => "layout",
		ResultsRegion.LobbyEdgeSource.Band => "band",
		_ => "unmeasurable",
	};

	private static string DescribeLobbyWall(ResultsRegion.LobbyEdgeReading wall)
		=> ResultFooterProvenance.LobbyWall(wall);

	private static string DescribeStrip(float top, float room)
		=> (room > 0f && float.IsFinite(top) && float.IsFinite(room))
			? "top=" + top.ToString("0") + ", room=" + room.ToString("0")
			: "top=unmeasurable, room=unmeasurable";

	private static string DescribeBand(ResultFooterSource source) => source switch
	{
		ResultFooterSource.BelowActions => "below-actions-band",
		ResultFooterSource.ClientNoFooterSafeArea => "client-fixed-page-geometry",
		ResultFooterSource.NamedControl => "anchor-to-named-button",
		ResultFooterSource.InteractiveBand => "anchor-to-measured-band",
		_ => "unresolved",
	};

	// One completion element's readings. The level is the element's own
	// hierarchy alone; the bounds and layers are this element and every
	// descendant together, because the mission title is a child of the artwork
	// and because an element's visible layers only ever fall inside its own
	// subtree.
	private static CompletionPart Read(Component element)
	{
		if (element == null)
		{
			return CompletionPart.Missing;
		}

		bool active;
		try
		{
			active = element.gameObject.activeInHierarchy;
		}
		catch
		{
			return CompletionPart.Missing;
		}

		var containerAlpha = ControlAlpha(element);
		var ownBottom = TryScreenRect(element, out var containerRect) ? containerRect.Bottom : float.NaN;
		var visualBottom = float.NaN;
		try
		{
			var renderers = element.GetComponentsInChildren<Renderer>(true);
			if (renderers != null)
			{
				foreach (var renderer in renderers)
				{
					if (renderer != null && renderer.enabled && renderer.gameObject.activeInHierarchy && TryScreenRect(renderer, out var rect))
					{
						visualBottom = ResultsRegion.LowestBottom(rect.Bottom, visualBottom);
					}
				}
			}
		}
		catch
		{
		}

		return new CompletionPart(true, active, containerAlpha, ownBottom, visualBottom);
	}

	private static CompletionPart Read(UnityEngine.GameObject host)
		=> host == null ? CompletionPart.Missing : Read(host.transform);

	private static float Top(Component element) => TryScreenRect(element, out var rect) ? rect.Y : float.NaN;

	// The drawn extent of an active control: the span of its enabled
	// renderers, or its own rect when none of them can be measured, kept only
	// when the button policy counts it as visible at its current alpha.
	private static bool VisibleRect(Component element, out LayoutRect rect)
	{
		rect = default;
		if (element == null)
		{
			return false;
		}

		bool active;
		try
		{
			active = element.gameObject.activeInHierarchy;
		}
		catch
		{
			return false;
		}
		if (!active)
		{
			return false;
		}

		var top = float.NaN;
		var bottom = float.NaN;
		try
		{
			var renderers = element.GetComponentsInChildren<Renderer>(true);
			if (renderers != null)
			{
				foreach (var renderer in renderers)
				{
					if (!(renderer == null || !renderer.enabled)
					    && TryScreenRect(renderer, out var box))
					{
						top = float.IsFinite(top) ? Math.Min(top, box.Y) : box.Y;
						bottom = float.IsFinite(bottom) ? Math.Max(bottom, box.Bottom) : box.Bottom;
					}
				}
			}
		}
		catch
		{
		}
		if (!float.IsFinite(top) && TryScreenRect(element, out var container))
		{
			top = container.Y;
			bottom = container.Bottom;
		}

		if (!float.IsFinite(top) || !float.IsFinite(bottom) || !ResultsButtonPolicy.Visible(
			active,
			ControlAlpha(element),
			top,
			bottom,
			Screen.width,
			Screen.height))
		{
			return false;
		}

		var left = 0f;
		var width = (float)Screen.width;
		if (TryScreenRect(element, out var ownRect)
			&& float.IsFinite(ownRect.X)
			&& float.IsFinite(ownRect.Width)
			&& ownRect.Width > 0f)
		{
			left = ownRect.X;
			width = ownRect.Width;
		}

		rect = new LayoutRect(left, top, width, Math.Max(0f, bottom - top));
		return true;
	}

	private static float VisibleTop(Component element) => VisibleRect(element, out var rect) ? rect.Y : float.NaN;

	// The element's combined alpha: every CanvasGroup up its parent chain,
	// times the most opaque Graphic beneath it.
	private static float ControlAlpha(Component element)
	{
		if (element == null)
		{
			return 1f;
		}
		var alpha = 1f;
		try
		{
			var current = element.transform;
			var depth = 0;
			while (current != null && depth++ < 32)
			{
				var group = current.GetComponent<CanvasGroup>();
				if (group != null && float.IsFinite(group.alpha))
				{
					alpha *= Mathf.Clamp01(group.alpha);
				}
				current = current.parent;
			}
			var visual = float.NaN;
			var graphics = element.GetComponentsInChildren<Graphic>(true);
			if (graphics != null)
			{
				foreach (var graphic in graphics)
				{
					if (graphic != null && float.IsFinite(graphic.color.a))
					{
						visual = float.IsFinite(visual) ? Math.Max(visual, graphic.color.a) : graphic.color.a;
					}
				}
			}
			if (float.IsFinite(visual))
			{
				alpha *= Mathf.Clamp01(visual);
			}
			return Mathf.Clamp01(alpha);
		}
		catch
		{
			return 1f;
		}
	}

	private static string DescribeButton(Component element)
	{
		if (element == null)
		{
			return "missing";
		}

		var sb = new StringBuilder();
		sb.Append(TryScreenRect(element, out var container)
			? $"container={container.Y:0}..{container.Bottom:0}"
			: "container=unreadable");
		try
		{
			var renderers = element.GetComponentsInChildren<Renderer>(true);
			if (renderers != null)
			{
				var top = float.NaN;
				var bottom = float.NaN;
				var visibleRenderers = 0;
				foreach (var renderer in renderers)
				{
					if (renderer == null || !renderer.enabled || !TryScreenRect(renderer, out var rect))
					{
						continue;
					}
					visibleRenderers++;
					top = float.IsFinite(top) ? Math.Min(top, rect.Y) : rect.Y;
					bottom = float.IsFinite(bottom) ? Math.Max(bottom, rect.Bottom) : rect.Bottom;
				}
				sb.Append(visibleRenderers == 0
					? "; visuals=none"
					: $"; visuals={top:0}..{bottom:0} of {visibleRenderers}");
			}
		}
		catch (Exception visualFailure)
		{
			sb.Append("; visuals failed: " + visualFailure.GetType().Name);
		}
		return sb.ToString();
	}

	private static float Top(GameObject host)
		=> host == null ? float.NaN : Top(host.transform);

	// Which rows read as an empty divider before they are filled: the separator
	// rows and the board's fixed divider rows.
	private static bool[] Dividers(ImpactBoardLayout board)
	{
		var dividers = new bool[board.Rows];
		for (var row = 0; row < board.Rows; row++)
		{
			dividers[row] = board.Kinds[row] == ImpactRowKind.Separator;
		}
		Mark(dividers, 4);
		Mark(dividers, 8);
		Mark(dividers, 11);
		return dividers;
	}

	private static void Mark(bool[] dividers, int row)
	{
		if (row > 0 && row < dividers.Length)
		{
			dividers[row] = true;
		}
	}
}
