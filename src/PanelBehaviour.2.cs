using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Core.Logging.Interpolation;
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;
using LogLevel = BepInEx.Logging.LogLevel;

namespace SelroTra.GTFOCombatPanel;

public sealed class PanelBehaviour : MonoBehaviour
{
    private const int MaxPlayers = 4;

    private const float SampleInterval = 0.25f;

    private bool _loggedError;
    private bool _loggedDraw;
    private bool _loggedAnchorFailure;
    private TableContent _content;
    private PanelGrid _grid;
    private LayoutRect _origin;
    /// <summary>
    /// -1 lets the first repaint pass the time check immediately.
    /// </summary>
    private float _refreshTime = -1f;
    /// <summary>
    /// NaN marks "no previous sample" for the settle comparison.
    /// </summary>
    private float _anchorLastX = float.NaN;
    private float _anchorLastY = float.NaN;

    /// <summary>
    /// Paces the flashlight measurement. The policy gives up for the level after
    /// twelve attempts and is re-armed on level entry and whenever the anchor is
    /// unlocked.
    /// </summary>
    private readonly AnchorSamplePolicy _anchorPolicy = new();
    private bool _anchorLocked;
    private bool _anchorUnavailable;
    private bool _anchorFallback;
    private float _anchorSettle;
    private float _anchorSampled;
    private int _anchorScreenWidth;
    private int _anchorScreenHeight;
    private LayoutRect _anchorRect;
    private bool _inLevel;

    /// <summary>
    /// Requests a fresh flashlight measurement on the next repaint.
    /// </summary>
    internal static bool _reanchorRequested;

    private bool _visible = true;

    /// <summary>
    /// Starts true so the first repaint builds a table without waiting for the timer.
    /// </summary>
    private static bool _pendingInvalidate = true;

    /// <summary>
    /// The visibility requested for the current page; a change forces a refresh.
    /// </summary>
    internal static bool ToggleState = true;

    private static bool _refreshedToggle = true;

    public PanelBehaviour(IntPtr pointer) : base(pointer)
    {
    }

    internal static void InvalidateLayout()
    {
        _pendingInvalidate = true;
        _reanchorRequested = true;
    }

    private void UnlockAnchor()
    {
        _anchorLocked = false;
        // Cleared too: a stale give-up and a stale fallback are statements about
        // the level that just changed, and the sampler is re-armed on its side.
        _anchorUnavailable = false;
        _anchorFallback = false;
        _anchorSettle = 0f;
        _anchorSampled = 0f;
        _anchorLastX = float.NaN;
        _anchorLastY = float.NaN;
        _anchorPolicy.Restart();
        _loggedAnchorFailure = false;
    }

    private void Update()
    {
        Plugin.PollHotReload();
        try
        {
            eGameStateName state = GameStateManager.CurrentStateName;
            bool inLevel = state == eGameStateName.InLevel;
            // Only the transition into a level re-arms the anchor; staying in a level never resets
            // it.
            if (inLevel != _inLevel)
            {
                _inLevel = inLevel;
                if (inLevel)
                {
                    // Re-arm the measurement for the new level: a give-up or a
                    // fallback from the last one must not keep the panel off the
                    // flashlight in this one.
                    _anchorPolicy.Restart();
                    _anchorUnavailable = false;
                    _anchorFallback = false;
                    _loggedAnchorFailure = false;
                }
            }
            bool showState = inLevel ? Plugin.ShowPanel.Value : Plugin.ShowResultOverlay.Value && !ResultsDisplay.HiddenByPress;
            KeyCode toggle = Plugin.ToggleKey.Value;
            if (toggle != KeyCode.None && Input.GetKeyDown(toggle))
            {
                if (state == eGameStateName.ExpeditionSuccess || state == eGameStateName.ExpeditionFail)
                {
                    // On a result page the key hides a board that is requested shown and shows
                    // one that is not, for this screen only and without saving; a shown board is
                    // the forced fallback board, so it comes up whatever the page's measurement says.
                    bool requested = ResultTogglePolicy.RequestedShown(Plugin.ShowResultOverlay.Value, ResultsDisplay.HiddenByPress, ResultsDisplay.Forced);
                    showState = ResultTogglePolicy.Press(requested) == ResultBoardToggle.Show;
                    ResultsDisplay.HiddenByPress = !showState;
                    bool force = showState != ResultsDisplay.Forced ? ResultsDisplay.ToggleForcedFallback() : ResultsDisplay.Forced;
                    Plugin.Logger?.LogInfo(
                        $"[DIAG] F8 on a result page: force={(force ? "fallback-on" : "fallback-off")}; " +
                        $"state={state}, ShowResults={Plugin.ShowResults.Value}, " +
                        $"ShowResultOverlay={Plugin.ShowResultOverlay.Value}, " +
                        $"ShowImpactBoard={Plugin.ShowImpactBoard.Value}, " +
                        $"ToggleState={showState}; the key is handled here whether or not another action is " +
                        $"bound to it, and the board it asks for depends on no settled title, no settled " +
                        $"completion edge, no measured footer and no interaction proof.");
                }
                else
                {
                    showState = !showState;
                    Plugin.PersistToggle(showState);
                    Plugin.Logger?.LogInfo(
                        $"[DIAG] F8 visibility: state={state}, requested={showState}, " +
                        $"ShowPanel={Plugin.ShowPanel.Value}, " +
                        $"ShowResultOverlay={Plugin.ShowResultOverlay.Value}, " +
                        $"ShowResults={Plugin.ShowResults.Value}, " +
                        $"ShowImpactBoard={Plugin.ShowImpactBoard.Value}.");
                }
            }
            // The live table's visibility follows the persisted ShowPanel setting, while showState
            // can also reflect a result-page override.
            _visible = Plugin.ShowPanel.Value;
            ToggleState = showState;
            CombatTracker.ObserveState(state);
            if (inLevel)
            {
                CombatTracker.RefreshRoster();
            }
        }
        catch (Exception error)
        {
            LogOnce(error);
        }
    }

    private void OnGUI()
    {
        // Scroll events are handled before the repaint filter, because the wheel never arrives as
        // a Repaint event.
        if (ResultsZoomEvent()) return;
        // OnGUI runs once per IMGUI event, so layout and drawing happen only on Repaint to avoid
        // doing the work several times a frame.
        if (Event.current is null || Event.current.type != EventType.Repaint) return;

        try
        {
            // A resolution change moves the icon on screen, so it is treated like an explicit
            // request and unlocks the anchor.
            if (_reanchorRequested || _anchorScreenWidth != Screen.width || _anchorScreenHeight != Screen.height)
            {
                _reanchorRequested = false;
                UnlockAnchor();
                _anchorScreenWidth = Screen.width;
                _anchorScreenHeight = Screen.height;
            }
            // Refresh is throttled to once per SampleInterval unless something forces it, and the
            // anchor sampling inside it is paced by the same throttle.
            if (_pendingInvalidate || ToggleState != _refreshedToggle || Time.unscaledTime >= _refreshTime || ResultsDisplay.NeedsAttach())
            {
                _pendingInvalidate = false;
                _refreshedToggle = ToggleState;
                // This uses unscaled time, so pausing or slowing game time does not stall the
                // refresh.
                _refreshTime = Time.unscaledTime + SampleInterval;
                Refresh();
            }
            if (_grid is not null && _content is not null)
            {
                HudTable.Draw(_grid, _origin.X, _origin.Y, _content, 1f);
            }
            // After the mid-level panel, so a settlement board is drawn on top of it.
            ResultsDisplay.Draw();
        }
        catch (Exception error)
        {
            LogOnce(error);
        }
    }

    /// <summary>
    /// Takes the mouse wheel on a result page while the pointer is over the
    /// settlement board and changes that page's own font scale. Elsewhere the
    /// wheel passes through and changes nothing.
    /// </summary>
    [HideFromIl2Cpp]
    private static bool ResultsZoomEvent()
    {
        Event current = Event.current;
        if (current is null || current.type != EventType.ScrollWheel) return false;
        try
        {
            eGameStateName state = GameStateManager.CurrentStateName;
            bool settlement = state == eGameStateName.ExpeditionSuccess;
            if (!settlement && state != eGameStateName.ExpeditionFail) return false;
            // The wheel is taken only when both the delta and the pointer position pass. Otherwise
            // the event is left unused for the game.
            if (!ResultsZoom.Accepts(current.delta.y)) return false;
            if (!ResultsDisplay.ZoomAt(current.mousePosition, settlement, Time.frameCount)) return false;
            // The one page it was turned over, so the other keeps its own size.
            ResultPageKind page = ResultsZoom.Page(settlement);
            float size = ResultsZoom.Next(
                Plugin.ResultFontScale(settlement), current.delta.y);
            if (Plugin.PersistResultFontScale(page, size))
            {
                Plugin.Logger?.LogInfo(
                    $"[DIAG] settlement board wheel: the {page.ToString().ToLowerInvariant()} page's own font " +
                    $"scale is now {size:0.##}, and the board is rebuilt at that scale inside the strip " +
                    $"this page measured - the button below it is never covered.");
            }
            // Using the event stops other IMGUI handlers from also reacting to this scroll.
            current.Use();
            return true;
        }
        catch (Exception error) { LogWheelOnce(error); return false; }
    }

    /// <summary>
    /// This is static, so one warning covers every instance for the whole session.
    /// </summary>
    private static bool _loggedWheel;

    [HideFromIl2Cpp]
    private static void LogWheelOnce(Exception error)
    {
        if (_loggedWheel) return;
        _loggedWheel = true;
        Plugin.Logger?.LogWarning("[DIAG] the settlement board could not take the mouse wheel and keeps its size: " + error.Message);
    }

    [HideFromIl2Cpp]
    private void Refresh()
    {
        // Both are cleared first, so every early return below leaves nothing to draw from a stale
        // table.
        _grid = null;
        _content = null;
        // Settlement drawing needs no player HUD.
        eGameStateName state = GameStateManager.CurrentStateName;
        ResultsDisplay.Refresh(state);
        // ResultsDisplay.Refresh runs before this guard, so result pages refresh even when the
        // live table is hidden.
        if (state != eGameStateName.InLevel || !_visible || !Plugin.ShowPanel.Value) return;
        PlayerGuiLayer layer = GuiManager.Current?.m_playerLayer;
        if (layer is null || !layer.IsVisible() || layer.Inventory?.m_iconDisplay == null) return;
        if (Plugin.AnchorToFlashlight.Value && !_anchorLocked && !_anchorUnavailable)
        {
            SampleAnchor(layer, Time.unscaledTime);
        }

        List<PanelColumn> columns = Columns();
        List<CombatPlayer> players = CombatSync.DisplayRows()
            .OrderBy(player => player.DisplaySlot)
            .Take(MaxPlayers)
            .ToList();
        _content = BuildTable(columns, players);
        // The same measurement decides the display-scale layout and the screen
        // clamp, so neither can disagree about the width being drawn.
        _grid = HudTable.BuildGrid(_content, FontSize(), Plugin.Density, Screen.width, Screen.height, 6);
        if (_grid is null)
        {
            // The content is dropped together with the grid, because Draw requires both.
            _content = null;
            return;
        }

        if (!TryResolveOrigin(_grid, out LayoutRect origin))
        {
            // No position yet: the flashlight has not been measured. Retried on
            // the next refresh.
            _grid = null;
            _content = null;
            return;
        }
        _origin = origin;

        if (!_loggedDraw)
        {
            _loggedDraw = true;
            Plugin.Logger.LogInfo(
                $"[DIAG] table {_content.ColumnCount} columns x {_content.Rows} rows, " +
                $"{_grid.Width:0}x{_grid.Height:0} px at ({origin.X:0},{origin.Y:0}) of a " +
                $"{Screen.width}x{Screen.height} window, font {_grid.FontPixels:0}px, " +
                $"density={_grid.Density.Name}, anchor=" +
                $"{(_anchorLocked ? "flashlight icon" : "config PositionX/PositionY")}, " +
                $"columns={string.Join("+", columns)}; drawn by IMGUI in screen space, so nothing in the game can move it.");
        }
    }

    /// <summary>
    /// One row per player plus the header. Only the player-name cell is coloured,
    /// with that player's colour; the header and the number cells stay white.
    /// </summary>
    [HideFromIl2Cpp]
    private static TableContent BuildTable(IReadOnlyList<PanelColumn> columns, IReadOnlyList<CombatPlayer> players)
    {
        // Row 0 is the header; player rows start at 1.
        int rows = players.Count + 1;
        string[][][] text = new string[rows][][];
        Color[,] colors = new Color[rows, columns.Count];
        text[0] = new string[columns.Count][];
        for (int column = 0; column < columns.Count; column++)
        {
            text[0][column] = CombatStrings.HeaderFields(columns[column]);
            colors[0, column] = Color.white;
        }
        double? squadTotal = CombatTracker.SquadEnemyDamage;
        for (int row = 0; row < players.Count; row++)
        {
            text[row + 1] = new string[columns.Count][];
            for (int column = 0; column < columns.Count; column++)
            {
                // Column 0 is always the name cell, whatever PanelColumn it holds; the other
                // columns are formatted against the squad total.
                text[row + 1][column] = column == 0
                    ? new[] { CombatStatsFormatter.FullPlayerName(players[row].Name) }
                    : CombatStatsFormatter.Fields(players[row].Total, columns[column], squadTotal);
                colors[row + 1, column] = column == 0
                    ? CombatTracker.PlayerColor(players[row].Lookup)
                    : Color.white;
            }
        }

        return new TableContent
        {
            Columns = columns.ToArray(),
            Text = text,
            Colors = colors,
        };
    }

    /// <summary>
    /// Measures the flashlight icon's world bounds through the camera that renders
    /// the HUD, and keeps sampling until the rect stops moving. The anchor is only
    /// declared settled once consecutive samples agree within two pixels for a
    /// second, and never later than six seconds of sampling. Until then
    /// <see cref="Refresh"/> keeps sampling and draws nothing rather than guessing.
    /// </summary>
    [HideFromIl2Cpp]
    private void SampleAnchor(PlayerGuiLayer layer, float now)
    {
        if (!_anchorPolicy.Due(now)) return;
        // This counts one interval per due attempt, including failed ones. After 24 attempts the 6
        // s cap below forces a lock once a measurement succeeds.
        _anchorSampled += SampleInterval;
        AnchorSample sample = _anchorPolicy.Attempt(now, () => ReadAnchor(layer), out bool finalAttempt);
        if (!sample.Measured)
        {
            AnchorSampleFailure failure = _anchorPolicy.LastFailure;
            if (!_loggedAnchorFailure)
            {
                _loggedAnchorFailure = true;
                string detail = string.IsNullOrEmpty(sample.Error) ? string.Empty : ", the read itself threw: " + sample.Error;
                Plugin.Logger.LogWarning(
                    $"[DIAG] the flashlight anchor could not be measured yet ({AnchorSamplePolicy.Describe(failure)}{detail}, attempt {_anchorPolicy.Attempts} of {AnchorSamplePolicy.Budget}); the table uses PositionX/PositionY meanwhile and the measurement is retried in {AnchorSamplePolicy.DelayAfter(_anchorPolicy.Failures):0.##}s, {System.Math.Max(0, AnchorSamplePolicy.Budget - _anchorPolicy.Failures)} retry(s) left.");
            }
            // A failed measurement lets the table use the configured position.
            _anchorFallback = true;
            if (finalAttempt)
            {
                _anchorUnavailable = true;
                Plugin.Logger.LogWarning(
                    $"[DIAG] the flashlight anchor was given up on for this level after {_anchorPolicy.Attempts} attempt(s) and {_anchorPolicy.Waited:0.#}s of waiting ({AnchorSamplePolicy.Describe(_anchorPolicy.LastFailure)}); the table keeps the configured PositionX/PositionY. A new level, a configuration reload or a resolution change measures it again.");
            }
            return;
        }

        LayoutRect rect = sample.Rect;
        // NaN means there is no previous sample, so the first measurement after an unlock never
        // counts as settled. A sample counts only if both x and y moved less than 2 px.
        bool settled = !float.IsNaN(_anchorLastX)
            && System.Math.Abs(rect.X - _anchorLastX) < 2f && System.Math.Abs(rect.Y - _anchorLastY) < 2f;
        // Any larger move resets the run. Four consecutive agreeing samples at 0.25 s each reach
        // the 1 s needed to lock.
        _anchorSettle = settled ? _anchorSettle + SampleInterval : 0f;
        _anchorLastX = rect.X;
        _anchorLastY = rect.Y;
        _anchorRect = rect;
        // The cap locks whatever the latest successful sample was, even if it is still moving.
        if (_anchorSettle >= 1f || _anchorSampled >= 6f)
        {
            // Settled, or the cap was reached: the latest measurement is locked
            // rather than chasing a flashlight icon this plugin does not own.
            _anchorLocked = true;
            _anchorFallback = false;
            // The lock is stamped with the current size, so the next size change seen in OnGUI
            // unlocks it and measures again.
            _anchorScreenWidth = Screen.width;
            _anchorScreenHeight = Screen.height;
            Plugin.Logger.LogInfo(
                $"[DIAG] flashlight anchor locked after {_anchorSampled:0.00}s at ({rect.X:0},{rect.Y:0}) " +
                $"size {rect.Width:0}x{rect.Height:0} screen px, sampled through the HUD's own camera; the table " +
                "is positioned relative to this and then held.");
        }
    }

    /// <summary>
    /// The flashlight icon's bounds in unclamped screen pixels, or the reason they
    /// could not be measured. Every sample reads the icon fresh.
    /// </summary>
    [HideFromIl2Cpp]
    private static AnchorSample ReadAnchor(PlayerGuiLayer layer)
    {
        Camera camera = null;
        try
        {
            // A throw while reading the camera is reported as NoCamera rather than leaving the
            // sample.
            camera = layer != null && layer.GuiLayerBase != null ? layer.GuiLayerBase.GetWorldCamera() : null;
        }
        catch { camera = null; }
        SpriteRenderer icon = null;
        try
        {
            PUI_InventoryIconDisplay.SpriteStatusIcon flashlight = layer != null && layer.Inventory != null && layer.Inventory.m_iconDisplay != null
                ? layer.Inventory.m_iconDisplay.FlashLightIcon
                : null;
            // The enabled-state sprite is preferred and the disabled one is measured when it is
            // missing; both are taken to share the icon's place.
            if (flashlight is not null) icon = flashlight.Enabled != null ? flashlight.Enabled : flashlight.Disabled;
        }
        catch { icon = null; }
        if (camera == null) return AnchorSample.Missing(AnchorSampleFailure.NoCamera);
        if (icon == null) return AnchorSample.Missing(AnchorSampleFailure.NoIcon);
        return TryScreenRect(icon, camera, out LayoutRect rect)
            ? AnchorSample.Of(rect)
            : AnchorSample.Missing(AnchorSampleFailure.Unmeasurable);
    }

    [HideFromIl2Cpp]
    private static bool TryScreenRect(Renderer renderer, Camera camera, out LayoutRect rect)
    {
        rect = default;
        Bounds bounds = renderer.bounds;
        float left = float.MaxValue; float top = float.MaxValue; float right = float.MinValue; float bottom = float.MinValue;
        for (int i = 0; i < 8; i++)
        {
            // The low three bits of i pick the sign on x, y and z, so the loop visits all eight
            // corners of the bounds box exactly once; for example, i = 5 gives (+1, -1, +1).
            Vector3 world = bounds.center + Vector3.Scale(bounds.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
            Vector3 screen = camera.WorldToScreenPoint(world);
            // A corner behind the camera (z < 0) or a non-finite projection makes the whole rect
            // unusable, so the sample is reported as unmeasurable instead of being built from
            // partial corners.
            if (screen.z < 0 || !float.IsFinite(screen.x) || !float.IsFinite(screen.y)) return false;
            // WorldToScreenPoint measures y up from the bottom, while IMGUI measures it down from
            // the top. After the flip, "top" holds the smaller value, which is the top edge on
            // screen, and "bottom" holds the lower edge.
            float flippedY = Screen.height - screen.y;
            left = Mathf.Min(left, screen.x); right = Mathf.Max(right, screen.x);
            top = Mathf.Min(top, flippedY); bottom = Mathf.Max(bottom, flippedY);
        }
        rect = new LayoutRect(left, top, right - left, bottom - top);
        // A rect of half a pixel or less in either direction is treated as a failed measurement,
        // which keeps a collapsed or hidden sprite from being locked as the anchor.
        return rect.Width > 0.5f && rect.Height > 0.5f;
    }

    [HideFromIl2Cpp]
    private static List<PanelColumn> Columns()
    {
        // An empty visible-column list falls back to every column rather than drawing an empty
        // table.
        return Plugin.VisibleColumns.Count > 0
            ? Plugin.VisibleColumns
            : PanelColumns.Compose(true, true, true, true, true);
    }

    /// <summary>
    /// Anchors the whole table so its flashlight-side edge sits
    /// <see cref="Plugin.OffsetX"/>/<see cref="Plugin.OffsetY"/> pixels either side of the
    /// flashlight icon, clamped on-screen. Stays unpositioned until the icon has
    /// been measured, so it is never drawn at a position nobody chose.
    /// </summary>
    [HideFromIl2Cpp]
    private bool TryResolveOrigin(PanelGrid grid, out LayoutRect origin)
    {
        origin = default;
        float x, y;
        if (Plugin.AnchorToFlashlight.Value && _anchorLocked)
        {
            // Anchored to the icon the player watches while holding the flashlight,
            // so both settings apply as offsets from there instead of being ignored.
            x = _anchorRect.Right - grid.Width + Plugin.OffsetX.Value;
            // The table hangs 8 px below the icon's lower edge, and its right edge lines up with
            // the icon's right edge before OffsetX is applied.
            y = _anchorRect.Bottom + 8f + Plugin.OffsetY.Value;
        }
        else if (Plugin.AnchorToFlashlight.Value && !_anchorUnavailable && !_anchorFallback)
        {
            // The anchor is wanted but still being sampled and has not failed yet. No origin is
            // returned, so nothing is drawn this refresh.
            return false;
        }
        else
        {
            float fractionX = Plugin.PositionX.Value;
            float fractionY = Plugin.PositionY.Value;
            // A negative fraction counts from the right or bottom edge. For example, fractionX = -0.05 on
            // a 1920 px screen with a 300 px grid gives 1920 - 300 - 96 = 1524.
            x = (fractionX < 0f ? Screen.width - grid.Width + fractionX * Screen.width : fractionX * Screen.width) + Plugin.OffsetX.Value;
            y = (fractionY < 0f ? Screen.height - grid.Height + fractionY * Screen.height : fractionY * Screen.height) + Plugin.OffsetY.Value;
        }
        // Max(0, ...) keeps the clamp range valid when the grid is larger than the screen; the
        // table then starts at 0.
        x = Mathf.Clamp(x, 0f, Mathf.Max(0, Screen.width - grid.Width));
        y = Mathf.Clamp(y, 0f, Mathf.Max(0, Screen.height - grid.Height));
        origin = new LayoutRect(x, y, grid.Width, grid.Height);
        return true;
    }

    private static int FontSize()
    {
        // Screen.height is the current window resolution, monitor-independent, so
        // this always tracks whatever resolution the game actually renders at.
        float scale = Mathf.Clamp(Screen.height / 1080f, 0.6f, 2.5f);
        return Mathf.Max(6, Mathf.RoundToInt(Plugin.FontSize.Value * Plugin.Density.Font * scale));
    }

    /// <summary>
    /// The live-table cell font size, for other IMGUI drawing that should match
    /// the table.
    /// </summary>
    internal static int FontSizeForSharing => FontSize();

    [HideFromIl2Cpp]
    private void LogOnce(Exception error)
    {
        // Only the first failure per instance is logged, so an error that repeats every frame does
        // not flood the log.
        if (_loggedError) return;
        _loggedError = true;
        Plugin.Logger?.LogError("Panel failed: " + error);
    }
}
