using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx.Logging;
using CellMenu;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using Player;
using TMPro;
using UnityEngine;

namespace SelroTra.GTFOCombatPanel
{
    public sealed class PanelBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Il2CppInterop creates the managed wrapper of an injected behaviour through this pointer
        /// constructor, so it only forwards the native pointer to MonoBehaviour and sets up nothing
        /// else.
        /// </summary>
        public PanelBehaviour(IntPtr pointer) : base(pointer) { }

        /// <summary>
        /// Refresh orders display rows by DisplaySlot and keeps at most this many, so a fifth row
        /// is dropped from the table rather than drawn.
        /// </summary>
        private const int MaxPlayers = 4;
        /// <summary>
        /// Serves as the refresh throttle in OnGUI and as the time credited per anchor attempt.
        /// Settling for 1s therefore means four consecutive still samples, and the 6s sampling cap
        /// means 24 attempts.
        /// </summary>
        private const float SampleInterval = 0.25f;
        /// <summary>
        /// Both flags are set once and never cleared: only the first exception is logged, and only
        /// the first drawn table is described.
        /// </summary>
        private bool _loggedError;
        private bool _loggedDraw;
        /// <summary>
        /// The built table, its pixel grid and its top-left origin. Refresh sets content and grid
        /// to null before each rebuild, and OnGUI draws only when both are present.
        /// </summary>
        private TableContent _content;
        private PanelGrid _grid;
        private LayoutRect _origin;
        /// <summary>
        /// Locked means the anchor rectangle is held. Unavailable means the fast retries ran out.
        /// Fallback means at least one sample failed, which lets TryResolveOrigin stop waiting and
        /// place the table without an anchor.
        /// </summary>
        private bool _anchorLocked, _anchorUnavailable, _anchorFallback;
        /// <summary>
        /// Seconds credited per sample, not wall-clock time. The settle time grows only while
        /// consecutive samples stay within 2 px, and the sampled time grows on every attempt.
        /// </summary>
        private float  _anchorSettle, _anchorSampled;
        /// <summary>
        /// NaN marks "no previous sample". Any comparison with NaN is false, so the first sample
        /// after a reset is never counted as still.
        /// </summary>
        private float _anchorLastX = float.NaN, _anchorLastY = float.NaN;
        private readonly AnchorSourceTracker _anchorSource = new AnchorSourceTracker();
        private readonly EquipmentBandWatch _bandWatch = new EquipmentBandWatch();
        /// <summary>
        /// A capacity of 12 matches the cap on band rows in ReadEquipmentBand, which adds at most
        /// 12 obstacles per reading.
        /// </summary>
        private readonly List<HudObstacle> _obstacles = new List<HudObstacle>(12);
        private readonly HudAbsenceLedger _absence = new HudAbsenceLedger();
        /// <summary>
        /// A capacity of 13 holds the 12 possible measured obstacles plus the committed band
        /// rectangle that TryFallbackSpot appends.
        /// </summary>
        private readonly List<LayoutRect> _fallbackObstacles = new List<LayoutRect>(13);
        private const float BandInterval = 0.25f;
        /// <summary>
        /// Unscaled time of the next allowed band reading. Zero lets the first poll after a reset
        /// read at once.
        /// </summary>
        private float _nextBandRead;
        /// <summary>
        /// Describes the last band reading and every obstacle row. It is embedded in placement,
        /// fallback and refusal log lines, so those lines show the rows behind each decision.
        /// </summary>
        private string _bandRows = "band=not-read";
        /// <summary>
        /// The last placement line that was logged. ReportPlacement compares against it and writes
        /// only when the line changes.
        /// </summary>
        private string _placementNote;
        /// <summary>
        /// True while the table sits at the conservative spot. After that, TryResolveOrigin
        /// requires a run of complete band readings before the ladder may place the table again.
        /// </summary>
        private bool _fallbackSpotDrawn;
        /// <summary>
        /// The last measured anchor rectangle. Its right edge is the reference that
        /// TryAnchoredOrigin passes to HudPlacement with an 8 px gap.
        /// </summary>
        private LayoutRect _anchorRect;
        private readonly AnchorSamplePolicy _anchorPolicy = new AnchorSamplePolicy();
        /// <summary>
        /// Window size recorded when the anchor is unlocked or locked. OnGUI compares it with
        /// Screen each repaint, and a difference resets the whole anchor round.
        /// </summary>
        private int _anchorScreenWidth;
        private int _anchorScreenHeight;
        /// <summary>
        /// Static and written by every ReadAnchor call, including re-proofs. It holds the camera of
        /// the measurement that succeeded, which is null for a camera-less overlay projection.
        /// </summary>
        private static Camera _bandCamera;
        private static bool _bandCameraProved;
        private static bool _bandCameraManualCanvas;
        /// <summary>
        /// Sets both flags: on the next repaint OnGUI unlocks the anchor, then refreshes the table
        /// in the same pass.
        /// </summary>
        internal static void InvalidateLayout() { _pendingInvalidate = true; _reanchorRequested = true; }

        private void UnlockAnchor()
        {
            // Clears the lock itself as well as every sampling fact. After this, Refresh samples
            // the anchor again before any anchored placement is possible.
            _anchorLocked = _anchorUnavailable = _anchorFallback = false;
            _anchorSettle = _anchorSampled = 0f;
            _anchorLastX = _anchorLastY = float.NaN;
            _anchorPolicy.Restart();
            _loggedAnchorCamera = false;
            _anchorCameraNote = string.Empty;
            ForgetBackgroundFade();
            _loggedBackgroundFade = false;
            _anchorSource.Restart();
            // The band, its camera proof and the round's logged notes go too, because they were
            // measured against the anchor being discarded.
            ForgetBandRound();
            // Records the current size, so OnGUI's resize test does not fire again on the next
            // repaint for the same window.
            _anchorScreenWidth = Screen.width;
            _anchorScreenHeight = Screen.height;
        }

        private bool _inLevel;
        /// <summary>
        /// Static so that the static InvalidateLayout can reach it. OnGUI consumes it on the next
        /// repaint.
        /// </summary>
        internal static bool _reanchorRequested;

        // A few camera re-proofs are allowed per round; the count is reset with the round.
        private const int BandCameraReproofLimit = 8;
        /// <summary>
        /// Counts ReprooveBandCamera attempts in this round. Once it reaches the limit, no further
        /// anchor reads are made to recover a lost band camera until the round is reset.
        /// </summary>
        private int _bandCameraReproofs;

        // The band, the obstacles and the round's logged notes all describe one level's own HUD, on
        // one (width,height). A new level re-measures.
        private void ForgetBandRound()
        {
            // Clearing the static camera proof makes the next WatchEquipmentBand poll run
            // ReprooveBandCamera before it reads any rows.
            _bandWatch.Restart();
            _bandCamera = null;
            _bandCameraProved = false;
            _bandCameraManualCanvas = false;
            _nextBandRead = 0f;
            _bandRows = "band=not-read";
            _obstacles.Clear();
            _placementNote = null;
            _absence.Clear();
            _fallbackSpotDrawn = false;
            _bandCameraReproofs = 0;
            // A fresh round starts without credit, so a conservative spot from an earlier round
            // cannot be left on the strength of old readings.
            _bandCompleteStreak = 0;
        }

        // After a conservative place, this many consecutive complete readings are needed before the
        // automatic ladder may place the table again.
        private const int StableCompleteSamples = 2;
        /// <summary>
        /// Consecutive complete band readings. Any incomplete or empty reading resets it to zero in
        /// WatchEquipmentBand.
        /// </summary>
        private int _bandCompleteStreak;
        /// <summary>
        /// Rewritten every frame by Update from the configured or toggled state. OnGUI compares it
        /// with the static copy below to force a refresh when it flips.
        /// </summary>
        internal static bool ToggleState = true;
        private static bool _refreshedToggle = true;
        private bool _visible = true;
        /// <summary>
        /// A negative start time makes the first repaint's timer test pass, so a refresh happens
        /// immediately.
        /// </summary>
        private float _refreshTime = -1f;

        private void Update()
        {
            // Hot-reload polling runs outside the try, so its exceptions are not routed through
            // LogOnce.
            Plugin.PollHotReload();
            try
            {
                eGameStateName state = GameStateManager.CurrentStateName;
                bool inLevel = state == eGameStateName.InLevel;
                // Acts only on the transition. While the state stays the same, nothing measured is
                // dropped.
                if (inLevel != _inLevel)
                {
                    _inLevel = inLevel;
                    if (inLevel)
                    {
                        // A new level is a new HUD: every fact measured under the previous one is
                        // retired and the anchor is sampled again from the top.
                        _anchorPolicy.Restart();
                        // Unlike UnlockAnchor, entering a level leaves _anchorLocked and the
                        // recorded window size as they are. An anchor locked earlier keeps its
                        // place, and only the band camera and band are proved again.
                        _anchorUnavailable = _anchorFallback = false;
                        _loggedAnchorCamera = false;
                        _anchorCameraNote = string.Empty;
                        _anchorSettle = _anchorSampled = 0f;
                        _anchorLastX = _anchorLastY = float.NaN;
                        ForgetBackgroundFade();
                        _loggedBackgroundFade = false;
                        _anchorSource.Restart();
                        ForgetBandRound();
                    }
                }
                // Chooses the baseline from configuration: ShowPanel inside a level,
                // ShowResultOverlay on every other page. The key press below may invert it for
                // this frame.
                bool overlayState = inLevel ? Plugin.ShowPanel.Value : Plugin.ShowResultOverlay.Value;
                // KeyCode.None disables the toggle key entirely. GetKeyDown is true only on the
                // frame the key goes down, so holding it does not repeat.
                if (Plugin.ToggleKey.Value != KeyCode.None && Input.GetKeyDown(Plugin.ToggleKey.Value))
                {
                    // On a result page the key answers the board question, and nothing else.
                    if (state == eGameStateName.ExpeditionEnd || state == eGameStateName.AfterLevel)
                    {
                        // On result pages the key toggles the results board's forced fallback, and
                        // the returned state becomes the visibility. Nothing is persisted on this
                        // path.
                        bool forcedBoard = ResultsDisplay.ToggleForcedFallback();
                        overlayState = forcedBoard;
                        Plugin.Logger?.LogInfo($"[DIAG] F8 on a result page: board={(forcedBoard ? "shown" : "hidden")}; state={state}, " +
                            $"ShowResults={Plugin.ShowResults.Value}, ShowResultOverlay={Plugin.ShowResultOverlay.Value}, ShowImpactBoard={Plugin.ShowImpactBoard.Value}, " +
                            $"ToggleState={overlayState}; the answer was read from the board the page was really showing, and the show half " +
                            "depends on no settled title, no settled completion edge, no measured footer and no interaction proof.");
                    }
                    else
                    {
                        // Elsewhere the key inverts the current state and persists it through the
                        // plugin.
                        overlayState = !overlayState;
                        Plugin.PersistToggle(overlayState);
                        Plugin.Logger?.LogInfo($"[DIAG] F8 visibility: state={state}, requested={overlayState}, ShowPanel={Plugin.ShowPanel.Value}, ShowResultOverlay={Plugin.ShowResultOverlay.Value}, ShowResults={Plugin.ShowResults.Value}, ShowImpactBoard={Plugin.ShowImpactBoard.Value}.");
                    }
                }
                ResultsDisplay.PollChromeInput();
                ResultsDisplay.PollWheel();
                _visible = Plugin.ShowPanel.Value;
                // Published every frame, including frames without a key press, so OnGUI sees a
                // change on the frame it happens.
                ToggleState = overlayState;
                // Observed after the toggle, on the same frame.
                CombatTracker.ObserveState(state);
                if (inLevel) CombatTracker.RefreshRoster();
            }
            catch (Exception error) { LogOnce(error); }
        }

        private static bool _pendingInvalidate = true;
        /// <summary>
        /// IMGUI calls OnGUI for layout and input events as well. Only Repaint passes, so the
        /// refresh and the draw happen once per rendered frame.
        /// </summary>
        private void OnGUI()
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            try
            {
                // First, before any of this frame's reads: a resolution change leaves every proof,
                // position, anchor and band measurement describing a window that no longer exists.
                if (_reanchorRequested || _anchorScreenWidth != Screen.width || _anchorScreenHeight != Screen.height)
                {
                    _reanchorRequested = false;
                    UnlockAnchor();
                }
                // A refresh happens on an explicit invalidation, a toggle change, the
                // quarter-second timer in unscaled time (so a paused time scale does not stop it),
                // or when the results display asks to attach.
                if (_pendingInvalidate || ToggleState != _refreshedToggle || Time.unscaledTime >= _refreshTime
                    || ResultsDisplay.NeedsAttach())
                {
                    _pendingInvalidate = false;
                    _refreshedToggle = ToggleState;
                    // The timer restarts from now rather than from the previous deadline, so a
                    // late frame does not cause back-to-back refreshes.
                    _refreshTime = Time.unscaledTime + SampleInterval;
                    Refresh();
                }
                if (_grid != null && _content != null)
                {
                    // The table is drawn every repaint at the origin chosen at the last refresh,
                    // with a draw scale of 1.
                    HudTable.Draw(_grid, _origin.X, _origin.Y, _content, 1f);
                }
                // The results display draws whether or not a table exists, because it is also
                // shown outside levels.
                ResultsDisplay.Draw();
            }
            catch (Exception error) { LogOnce(error); }
        }

        private static bool _loggedAnchorCamera;
        private static string _anchorCameraNote = string.Empty;

        [HideFromIl2Cpp]
        private void Refresh()
        {
            // Clearing first means every early return below leaves no table to draw until a later
            // refresh succeeds.
            _grid = null; _content = null;
            eGameStateName stateName = GameStateManager.CurrentStateName;
            // The results display is refreshed for every state, before the in-level checks can
            // return.
            ResultsDisplay.Refresh(stateName);
            if (stateName != eGameStateName.InLevel || !_visible || !Plugin.ShowPanel.Value)
            {
                return;
            }
            PlayerGuiLayer layer = GuiManager.Current?.m_playerLayer;
            // The HUD layer must exist, be visible and carry an icon display. Otherwise the table
            // stays hidden this refresh.
            if (layer == null || !layer.IsVisible() || layer.Inventory?.m_iconDisplay == null) return;
            // Before the lock the anchor is sampled; after it the band is watched. Both can run in
            // one refresh when this sample is the one that locks.
            if (Plugin.AnchorToFlashlight.Value && !_anchorLocked)
            {
                SampleAnchor(layer, Time.unscaledTime);
            }
            if (Plugin.AnchorToFlashlight.Value && _anchorLocked)
            {
                WatchEquipmentBand(layer, Time.unscaledTime);
            }
            List<PanelColumn> columns = Columns();
            // Rows are ordered by display slot and truncated, for example slots 2, 0, 3, 1, 4
            // become rows 0, 1, 2, 3.
            List<CombatPlayer> rows = CombatSync.DisplayRows().OrderBy(p => p.DisplaySlot).Take(MaxPlayers).ToList();
            _content = BuildTable(columns, rows);
            _grid = HudTable.BuildGrid(_content, FontSize(), Plugin.Density, Screen.width, Screen.height, 6);
            // A null grid also drops the content, so OnGUI draws nothing.
            if (_grid == null) { _content = null; return; }
            // A false answer means the placement is deferred or still waiting for proof, so
            // nothing is drawn this refresh rather than being drawn at an unproven place.
            if (!TryResolveOrigin(_grid, out LayoutRect origin))
            {
                _grid = null; _content = null; _origin = default; return;
            }
            _origin = origin;
            // Logged once for the life of this component. The anchor label prefers the
            // conservative spot, then a lock, then the configured position.
            if (!_loggedDraw)
            {
                _loggedDraw = true;
                string anchorReason = _fallbackSpotDrawn
                    ? "conservative place (no proven rung)"
                    : _anchorLocked
                        ? $"flashlight icon"
                        : $"config PositionX/PositionY";
                Plugin.Logger.LogInfo($"[DIAG] table {_content.ColumnCount} columns x {_content.Rows} rows, {_grid.Width:0}x{_grid.Height:0} px at ({origin.X:0},{origin.Y:0}) of a {Screen.width}x{Screen.height} window, font {_grid.FontPixels:0}px, density={_grid.Density.Name}, anchor={anchorReason}, columns={string.Join("+", columns)}; drawn by IMGUI in screen space, so nothing in the game can move it.");
            }
        }

        // One header row, then one row per player; the first column carries the player's name in
        // the player's colour.
        [HideFromIl2Cpp]
        private static TableContent BuildTable(IReadOnlyList<PanelColumn> columns, IReadOnlyList<CombatPlayer> players)
        {
            // One header row plus one row per player, for example three players give four rows.
            // Each cell holds an array of strings, so the text is indexed by row, column and
            // field.
            int rowCount = players.Count + 1;
            string[][][] text = new string[rowCount][][];
            Color[,] colors = new Color[rowCount, columns.Count];
            text[0] = new string[columns.Count][];
            for (int column = 0; column < columns.Count; column++)
            {
                text[0][column] = CombatStrings.HeaderFields(columns[column]);
                colors[0, column] = Color.white;
            }
            // Read once, so every player's fields are computed against the same squad total. A
            // null value is passed through unchanged.
            double? squadDamage = CombatTracker.SquadEnemyDamage;
            for (int player = 0; player < players.Count; player++)
            {
                text[player + 1] = new string[columns.Count][];
                for (int column = 0; column < columns.Count; column++)
                {
                    // The first column always holds the player's name, whatever column type is
                    // first. The header row still asks HeaderFields for that first column's
                    // header.
                    text[player + 1][column] = column == 0
                        ? new[] { CombatStatsFormatter.FullPlayerName(players[player].Name) }
                        : CombatStatsFormatter.Fields(players[player].Total, columns[column], squadDamage);
                    // Only name cells take the player's colour. Every other cell, and every header
                    // cell, is white.
                    colors[player + 1, column] = column == 0 ? CombatTracker.PlayerColor(players[player].Lookup) : Color.white;
                }
            }
            return new TableContent { Columns = columns.ToArray(), Text = text, Colors = colors };
        }

        // Retries the flashlight anchor on the policy's schedule and locks it once the measured
        // rectangle has settled, or after enough sampling time.
        [HideFromIl2Cpp]
        private void SampleAnchor(PlayerGuiLayer layer, float now)
        {
            // The policy decides when the next attempt is due. Each due attempt adds a quarter
            // second of sampling credit, whether it measures or not.
            if (!_anchorPolicy.Due(now)) return;
            _anchorSampled += SampleInterval;
            // The policy runs ReadAnchor through the delegate and counts the outcome. It sets
            // exhausted once the fast retries are used up.
            AnchorSample sample = _anchorPolicy.Attempt(now, () => ReadAnchor(layer), out bool exhausted);
            if (!sample.Measured)
            {
                AnchorSampleFailure failure = _anchorPolicy.LastFailure;
                // Failure reports follow the policy's own throttle. A warning level is used only
                // when the read itself threw, otherwise the line is informational.
                if (_anchorPolicy.DueToReport)
                {
                    if (_anchorPolicy.FreshWarning)
                    {
                        string thrown = string.IsNullOrEmpty(sample.Error) ? string.Empty : ", the read itself threw: " + sample.Error;
                        string cameraNote = string.IsNullOrEmpty(_anchorCameraNote) ? string.Empty : ", " + _anchorCameraNote;
                        string triedFade = _backgroundFadeLookup.Describe();
                        string message = $"[DIAG] the flashlight anchor could not be measured yet ({AnchorSamplePolicy.Describe(failure)}{thrown}{cameraNote}, attempt {_anchorPolicy.Attempts} of 12, triedBackgroundFade={triedFade}); automatic HUD placement waits for proof and the measurement is retried in {AnchorSamplePolicy.DelayAfter(_anchorPolicy.Failures):0.##}s, {Math.Max(0, 12 - _anchorPolicy.Failures)} retry(s) left.";
                        if (string.IsNullOrEmpty(sample.Error)) Plugin.Logger.LogInfo(message);
                        else Plugin.Logger.LogWarning(message);
                    }
                    _anchorPolicy.Reported();
                }
                // Any failed sample lets TryResolveOrigin leave its waiting state and place the
                // table without an anchor, which in automatic mode leads to the conservative spot.
                _anchorFallback = true;
                // Exhaustion only marks the anchor as unavailable. Sampling still continues
                // whenever the policy reports another attempt due.
                if (exhausted)
                {
                    _anchorUnavailable = true;
                    string cameraNote = string.IsNullOrEmpty(_anchorCameraNote) ? string.Empty : ", " + _anchorCameraNote;
                    Plugin.Logger.LogInfo($"[DIAG] the flashlight anchor fast retries ended after {_anchorPolicy.Attempts} attempt(s) and {_anchorPolicy.Waited:0.#}s of waiting ({AnchorSamplePolicy.Describe(_anchorPolicy.LastFailure)}{cameraNote}, triedBackgroundFade={_backgroundFadeLookup.Describe()}); automatic HUD placement still waits for proof. The HUD is checked every 2s for late geometry; a new level, a configuration reload or a resolution change starts a full round again.");
                    _anchorPolicy.Reported();
                }
                return;
            }
            // A measured sample after exhaustion restarts the settle and sampling accounting, so
            // the long failure period does not count toward the 6s cap.
            if (_anchorUnavailable)
            {
                _anchorUnavailable = false;
                _anchorSampled = 0f;
                _anchorSettle = 0f;
                _anchorLastX = _anchorLastY = float.NaN;
                _anchorSource.Restart();
            }
            LayoutRect rect = sample.Rect;
            // A true answer from the source tracker restarts settling, so a rectangle read from
            // another element is not treated as still relative to the previous one.
            if (_anchorSource.Observe(sample.Source))
            {
                _anchorSettle = 0f;
                _anchorLastX = _anchorLastY = float.NaN;
            }
            // Still means within 2 px on both axes of the previous sample. For example (100,200)
            // then (101.5,200.5) is still and adds 0.25s, while a 3 px jump resets the settle time
            // to zero.
            bool still = !float.IsNaN(_anchorLastX) && Mathf.Abs(rect.X - _anchorLastX) < 2f && Mathf.Abs(rect.Y - _anchorLastY) < 2f;
            _anchorSettle = still ? _anchorSettle + SampleInterval : 0f;
            _anchorLastX = rect.X;
            _anchorLastY = rect.Y;
            _anchorRect = rect;
            // With a first unsettled sample and four still ones after it, the settle time reaches
            // 1.0 on the fifth sample. Otherwise the lock comes after 24 credited attempts, even
            // if the rectangle still moves.
            if (_anchorSettle >= 1f || _anchorSampled >= 6f)
            {
                _anchorLocked = true;
                _anchorFallback = false;
                // The lock records the window size it was measured in. A later size change unlocks
                // it through OnGUI.
                _anchorScreenWidth = Screen.width;
                _anchorScreenHeight = Screen.height;
                string through = _anchorCameraNote.Length > 0 ? _anchorCameraNote : "the HUD's own camera";
                Plugin.Logger.LogInfo($"[DIAG] flashlight anchor locked after {_anchorPolicy.Attempts} sample(s) and {_anchorSampled:0.00}s of sampling time (not wall clock: the retry delays between samples are not counted) at ({rect.X:0},{rect.Y:0}) size {rect.Width:0}x{rect.Height:0} screen px, anchor={AnchorSourceLadder.Name(sample.Source)}, measuredFrom={AnchorSourceLadder.GeometryName(sample.Source)}, sampled through {through}; the table is positioned relative to this and then held.");
            }
        }

        // Measures the flashlight icon row first and the same row's Background Fade second, and
        // remembers the camera that answered for the equipment band.
        [HideFromIl2Cpp]
        private static AnchorSample ReadAnchor(PlayerGuiLayer layer)
        {
            // The note is cleared before measuring, so a failed read does not keep describing the
            // camera of an earlier success.
            _anchorCameraNote = string.Empty;
            SpriteRenderer icon = null;
            RectTransform row = null;
            AnchorIconSprite drawn = AnchorIconSprite.Enabled;
            try
            {
                PUI_InventoryIconDisplay display = layer != null && layer.Inventory != null ? layer.Inventory.m_iconDisplay : null;
                PUI_InventoryIconDisplay.SpriteStatusIcon flashlight = display != null ? display.FlashLightIcon : null;
                if (flashlight != null)
                {
                    // The Enabled sprite is measured when it exists, otherwise the Disabled one.
                    // Which of the two is actually drawn is read separately and reported only.
                    icon = flashlight.Enabled != null ? flashlight.Enabled : flashlight.Disabled;
                    bool enabledDrawn = false, disabledDrawn = false;
                    try { enabledDrawn = flashlight.Enabled != null && flashlight.Enabled.enabled; }
                    catch { enabledDrawn = false; }
                    try { disabledDrawn = flashlight.Disabled != null && flashlight.Disabled.enabled; }
                    catch { disabledDrawn = false; }
                    drawn = AnchorFlashlightIcon.Drawn(enabledDrawn, disabledDrawn);
                }
                if (display != null)
                {
                    row = display.m_rectTrans;
                    // Prefers the display's stored RectTransform and falls back to casting its
                    // transform. A failed cast leaves the row null, and the icon row then has no
                    // layout geometry.
                    if (row == null) row = display.transform.TryCast<RectTransform>();
                }
            }
            catch
            {
                icon = null;
                row = null;
            }
            Canvas canvas = null;
            // The layer canvas may be null. Mode and camera lookups then fall back to the layer's
            // own render-mode property and to other candidates.
            try { canvas = layer != null && layer.GuiLayerBase != null ? layer.GuiLayerBase.m_layerCanvas : null; }
            catch { canvas = null; }
            RectTransform fade = BackgroundFade(layer);
            Renderer fadeRenderer = BackgroundFadeRenderer(layer);
            CellUiRead cellUi = CellUiRead.Read(layer);
            // Each element's own root canvas is found independently. The icon's canvas decides the
            // shared mode when it has one, otherwise the fade renderer's canvas does.
            Canvas iconCanvas = RootCanvas(AncestorCanvas(icon));
            Canvas rowCanvas = RootCanvas(AncestorCanvas(fadeRenderer));
            AnchorCanvasMode mode = CanvasMode(layer, canvas, iconCanvas != null ? iconCanvas : rowCanvas);
            List<AnchorCameraCandidate> candidates = new List<AnchorCameraCandidate>(8);
            // Fills two lists that stay index-aligned, so a candidate index chosen by the ladder
            // also selects the camera.
            List<Camera> cameras = Candidates(layer, canvas, candidates, icon, fadeRenderer);
            // The icon row is measured by its layout rectangle (true), and the Background Fade by
            // its renderer geometry (false).
            AnchorElementMeasurement iconMeasure = MeasureElement(icon, cameras, candidates, mode, row, true, iconCanvas, cellUi);
            AnchorElementMeasurement fadeMeasure = MeasureElement(fadeRenderer, cameras, candidates, mode, fade, false, rowCanvas, cellUi);
            AnchorElementSource source = AnchorSourceLadder.First(iconMeasure.Measured, fadeMeasure.Measured);
            // The first measured element wins, with the icon preferred. With neither measured, the
            // present element supplies the diagnostics.
            AnchorElementMeasurement chosen = iconMeasure.Measured ? iconMeasure
                : fadeMeasure.Measured ? fadeMeasure
                : iconMeasure.Present ? iconMeasure : fadeMeasure;
            bool measured = iconMeasure.Measured || fadeMeasure.Measured;
            // The band statics follow this read: a success stores its projecting camera as proved,
            // and a failure clears the proof. This is why a failed re-proof also leaves the band
            // unprojected.
            _bandCamera = measured ? chosen.Camera : null;
            _bandCameraProved = measured;
            // A manual canvas is a Rect projection granted without any ladder source. Band
            // liveness checks treat such a camera differently.
            _bandCameraManualCanvas = measured && chosen.Choice.Projection == AnchorProjection.Rect && chosen.Choice.Source == AnchorCameraSource.None;
            _anchorCameraNote = AnchorCameraChoice.Describe(chosen.Choice, chosen.Measured);
            bool targetTexture = false;
            try
            {
                // The index is range-checked, because an unusable choice carries an index outside
                // the candidate list.
                if (chosen.Choice.Index >= 0 && chosen.Choice.Index < candidates.Count) targetTexture = candidates[chosen.Choice.Index].TargetTexture;
            }
            catch { targetTexture = false; }
            int iconLayer = iconMeasure.Layer >= 0 ? iconMeasure.Layer : fadeMeasure.Layer;
            // ReportCamera writes its line only once per round, whichever branch returns below.
            ReportCamera(chosen.Choice, candidates, candidates.Count, mode, iconLayer, canvas, layer, source, measured,
                Facts("flashlight", iconMeasure, row, drawn), Facts("background-fade", fadeMeasure, fade, drawn),
                targetTexture, iconMeasure, fadeMeasure, cameras, candidates, iconCanvas, rowCanvas);
            // With neither element present, the failure is NoIcon. A present but unmeasured
            // element gives its own failure, and a failure of None is turned into Unmeasurable, so
            // a missing sample always carries a reason.
            if (!iconMeasure.Present && !fadeMeasure.Present) return AnchorSample.Missing(AnchorSampleFailure.NoIcon);
            if (iconMeasure.Measured) return AnchorSample.Of(iconMeasure.Rect, AnchorElementSource.Flashlight);
            if (fadeMeasure.Measured)
            {
                // The fallback to the Background Fade is explained once per round, with the icon's
                // reason when the icon existed.
                if (!_loggedBackgroundFade)
                {
                    _loggedBackgroundFade = true;
                    string why = iconMeasure.Present
                        ? AnchorSamplePolicy.Describe(iconMeasure.Failure) + ", " + AnchorCameraChoice.Describe(iconMeasure.Choice, iconMeasure.Measured)
                        : "the icon row's layout rectangle could not be read at all";
                    Plugin.Logger?.LogInfo($"[DIAG] the anchor could not be measured from the icon row ({why}); anchoring on the same HUD " +
                        $"row's Background Fade at ({fadeMeasure.Rect.X:0},{fadeMeasure.Rect.Y:0}) size {fadeMeasure.Rect.Width:0}x{fadeMeasure.Rect.Height:0} screen px, " +
                        $"source={AnchorSourceLadder.Name(AnchorElementSource.BackgroundFade)}, measuredFrom={AnchorSourceLadder.GeometryName(AnchorElementSource.BackgroundFade)} - this is the row's background SpriteRenderer, not the icon row's layout rectangle, and " +
                        "PositionX/PositionY/OffsetX/OffsetY keep the meaning they always had.");
                }
                return AnchorSample.Of(fadeMeasure.Rect, AnchorElementSource.BackgroundFade);
            }
            AnchorSampleFailure failure = iconMeasure.Present ? iconMeasure.Failure : fadeMeasure.Failure;
            return AnchorSample.Missing(failure == AnchorSampleFailure.None ? AnchorSampleFailure.Unmeasurable : failure);
        }

        // Picks a projection for one element through the camera ladder, then measures its screen
        // rectangle by that projection.
        [HideFromIl2Cpp]
        private static AnchorElementMeasurement MeasureElement(Renderer renderer, List<Camera> cameras, List<AnchorCameraCandidate> candidates, AnchorCanvasMode mode, RectTransform element, bool layoutIsGeometry, Canvas elementCanvas, CellUiRead cellUi)
        {
            // A missing renderer returns before the CellUI facts are taken, so this measurement is
            // marked not observed, which the diagnostics keep apart from "absent".
            if (renderer == null)
            {
                return new AnchorElementMeasurement(false, -1, false, AnchorCameraChoice.Unusable("this HUD has no such renderer"), false, default, AnchorSampleFailure.NoIcon, "rect=none", default, false, null);
            }
            int elementLayer = -1;
            bool canvasDrawn = false;
            try
            {
                // The layer and CanvasRenderer presence feed the ladder. If either read throws,
                // the layer becomes -1 and no CanvasRenderer is assumed.
                elementLayer = renderer.gameObject.layer;
                canvasDrawn = renderer.gameObject.GetComponent<CanvasRenderer>() != null;
            }
            catch
            {
                elementLayer = -1;
                canvasDrawn = false;
            }
            // The element's own canvas decides its mode when one exists, otherwise the mode shared
            // across the HUD is used.
            AnchorCanvasMode elementMode = AnchorElementCanvasPolicy.Mode(elementCanvas != null, CanvasModeOf(elementCanvas), mode);
            AnchorManualCanvasFacts manual = cellUi.Facts(element, elementLayer);
            AnchorCameraChoice choice = AnchorCameraLadder.Select(candidates, elementLayer, elementMode, canvasDrawn, element != null, out _);
            // The HUD's own manual canvas is offered only when the ladder found nothing and the
            // policy authorizes it from this element's facts.
            if (!choice.Usable && AnchorElementCanvasPolicy.ManualAuthorized(elementCanvas != null, manual))
            {
                choice = AnchorCameraChoice.ManualCanvas();
            }
            if (!choice.Usable)
            {
                string why = elementCanvas == null && manual.CanvasPresent
                    ? "the ladder answered no projection, and this HUD's own manual canvas could not be shown to answer in this window's pixels either: " + AnchorManualCanvasPolicy.Refusal(manual)
                    : "the ladder answered no projection";
                // Present but unprojectable: the element exists, so the failure is NoProjection
                // rather than NoIcon, and the note records that no measurement was attempted.
                return new AnchorElementMeasurement(true, elementLayer, canvasDrawn, choice, false, default, AnchorSampleFailure.NoProjection,
                    GeometryNote(element, null, default, "not-attempted", why), manual, true, null);
            }
            LayoutRect rect = default;
            AnchorScreenRect raw = default;
            bool measured = false;
            Camera projectCamera = null;
            string refusal = null;
            // For a camera projection, the icon row uses its layout corners. The fade tries its
            // world bounds first and its sprite quad second, both through the chosen camera.
            if (choice.Projection == AnchorProjection.Camera && choice.Index >= 0 && choice.Index < cameras.Count)
            {
                Camera camera = cameras[choice.Index];
                projectCamera = camera;
                if (layoutIsGeometry) measured = TryScreenRectFromLayout(element, camera, out rect, out raw, out refusal);
                else measured = TryScreenRect(renderer, camera, out rect, out raw) || TryScreenRectFromSprite(renderer, camera, out rect, out raw);
            }
            // The camera-less path is tried only when the choice is the overlay projection, and
            // only if nothing above has measured.
            if (!measured && choice.Projection == AnchorProjection.CameraLessOverlay)
            {
                measured = TryScreenRectWithoutCamera(renderer, out rect);
            }
            if (!measured && choice.Projection == AnchorProjection.Rect)
            {
                Camera canvasCamera = null;
                bool hasCamera = false;
                try
                {
                    if (elementCanvas != null)
                    {
                        // The canvas camera is read guarded. A missing canvas or a failed read
                        // leaves no camera for the policy to pass on.
                        canvasCamera = elementCanvas.worldCamera;
                        hasCamera = canvasCamera != null;
                    }
                }
                catch
                {
                    canvasCamera = null;
                    hasCamera = false;
                }
                AnchorElementCanvasPolicy.CameraOrigin origin = AnchorElementCanvasPolicy.Project(elementCanvas != null, elementMode, hasCamera, CameraAlive(canvasCamera), CameraWindowCamera(canvasCamera), manual);
                Camera camera = AnchorElementCanvasPolicy.PassesCamera(origin) ? canvasCamera : null;
                // An authorized manual canvas replaces the canvas camera with the CellUI camera
                // read for this attempt.
                if (origin == AnchorElementCanvasPolicy.CameraOrigin.ManualCanvas) camera = cellUi.Camera;
                projectCamera = camera;
                // A refusal is recorded when no legitimate camera exists for the mode or the
                // policy's origin cannot project. In that case measured stays false and the note
                // explains why.
                if (!AnchorCanvasProjection.CameraLegitimate(camera != null, elementMode) || !AnchorElementCanvasPolicy.CanProject(origin))
                {
                    refusal = origin == AnchorElementCanvasPolicy.CameraOrigin.ManualCanvasRefused
                        ? "the element has no ancestor Canvas, and this HUD's own manual canvas could not be shown to answer in this window's pixels either: " + AnchorManualCanvasPolicy.Refusal(manual)
                        : "the element's canvas is " + AnchorCameraModeName(elementMode) + " (mode from " + AnchorElementCanvasPolicy.SourceName(elementCanvas != null) + ", camera: " + AnchorElementCanvasPolicy.Name(origin) + "), so there is nothing that may project its rectangle: a null camera is only the identity projection inside a real screen-space overlay canvas, and a screen-space-camera canvas needs its own live window camera";
                }
                else if (layoutIsGeometry)
                {
                    measured = TryScreenRectFromLayout(element, camera, out rect, out raw, out refusal);
                }
                else
                {
                    // In this branch the fade uses only its sprite quad. The world-bounds path is
                    // tried only when the ladder picks a camera.
                    measured = TryScreenRectFromSprite(renderer, camera, out rect, out raw);
                }
            }
            string geometry = GeometryNote(element, projectCamera, raw, measured ? "ok" : "refused", refusal);
            if (!measured)
            {
                // A refused projection still reports the element as present, along with the choice
                // that was tried, so the failure is Unmeasurable rather than NoProjection.
                return new AnchorElementMeasurement(true, elementLayer, canvasDrawn, choice, false, default, AnchorSampleFailure.Unmeasurable, geometry, manual, true, null);
            }
            // The projecting camera goes back to ReadAnchor, which stores it for the band reads.
            // It is null for the camera-less overlay path.
            return new AnchorElementMeasurement(true, elementLayer, canvasDrawn, choice, true, rect, AnchorSampleFailure.None, geometry, manual, true, projectCamera);
        }

        /// <summary>
        /// Builds a diagnostic of the declared rectangle, pivot and world position, plus the
        /// projecting camera, the raw screen rectangle, the gate result and any reason. An
        /// unreadable transform appears as rect=unreadable.
        /// </summary>
        [HideFromIl2Cpp]
        private static string GeometryNote(RectTransform element, Camera camera, AnchorScreenRect raw, string gate, string why)
        {
            string measuredFrom = "rect=none";
            if (element != null)
            {
                try
                {
                    Rect declared = element.rect;
                    Vector2 pivot = element.pivot;
                    Vector3 position = element.position;
                    measuredFrom = "rect=(" + Number(declared.xMin) + "," + Number(declared.yMin) + "," + Number(declared.width) + "," + Number(declared.height)
                        + "),pivot=(" + Number(pivot.x) + "," + Number(pivot.y)
                        + "),position=(" + Number(position.x) + "," + Number(position.y) + "," + Number(position.z) + ")";
                }
                catch { measuredFrom = "rect=unreadable"; }
            }
            string cameraName = camera == null ? "none" : string.IsNullOrEmpty(camera.name) ? "unnamed" : camera.name;
            return "measuredFrom=" + measuredFrom + ",projectCamera=" + cameraName + ",screen=" + raw.Describe() + ",gate=" + gate
                + (string.IsNullOrEmpty(why) ? string.Empty : "(" + why + ")");
        }

        /// <summary>
        /// Formats with at most two decimals, for example 1.5 gives "1.5" and 4 gives "4", and
        /// spells out NaN and infinities instead of passing them to ToString.
        /// </summary>
        [HideFromIl2Cpp]
        private static string Number(float value)
        {
            if (float.IsNaN(value)) return "NaN";
            if (float.IsInfinity(value)) return value > 0f ? "+inf" : "-inf";
            return value.ToString("0.##");
        }

        // Projects the element's declared layout rectangle into window pixels, through the camera
        // or, with no camera, through the overlay identity projection.
        [HideFromIl2Cpp]
        private static bool TryScreenRectFromLayout(RectTransform element, Camera camera, out LayoutRect rect, out AnchorScreenRect raw, out string why)
        {
            // Every out value is set before any early return, so callers can ignore the result and
            // the reason on failure.
            rect = default;
            raw = default;
            why = null;
            if (element == null)
            {
                why = "the element carries no RectTransform";
                return false;
            }
            Rect declared;
            try { declared = element.rect; }
            catch
            {
                why = "RectTransform.rect threw";
                return false;
            }
            // A NaN or infinite declared rectangle is refused before any corner is transformed.
            if (!float.IsFinite(declared.xMin) || !float.IsFinite(declared.xMax) || !float.IsFinite(declared.yMin) || !float.IsFinite(declared.yMax))
            {
                why = "the declared rect is not a number";
                return false;
            }
            List<float> xs = new List<float>(4);
            List<float> ys = new List<float>(4);
            // Bit 0 of the corner picks xMin or xMax and bit 1 picks yMin or yMax. Corners 0 to 3
            // are therefore (xMin,yMin), (xMax,yMin), (xMin,yMax) and (xMax,yMax).
            for (int corner = 0; corner < 4; corner++)
            {
                Vector3 world = element.TransformPoint(new Vector3((corner & 1) == 0 ? declared.xMin : declared.xMax, (corner & 2) == 0 ? declared.yMin : declared.yMax, 0f));
                Vector2 screen = ProjectPoint(camera, world);
                if (!float.IsFinite(screen.x) || !float.IsFinite(screen.y))
                {
                    why = "a projected corner is not a number";
                    return false;
                }
                xs.Add(screen.x);
                // Unity screen points count y from the bottom and IMGUI counts from the top. For
                // example y 1000 in a 1080-pixel window becomes 80.
                ys.Add((float)Screen.height - screen.y);
            }
            // The four projected corners become one window rectangle through the shared projection
            // helper. A refusal there gets a generic reason if none was set.
            bool accepted = AnchorRectProjection.TryFromCorners(xs, ys, Screen.width, Screen.height, out rect, out raw);
            if (!accepted && string.IsNullOrEmpty(why)) why = "ScreenBounds refused the rectangle";
            return accepted;
        }

        /// <summary>
        /// A null camera goes to RectTransformUtility, whose camera-less conversion is the identity
        /// used for screen-space overlay canvases. A real camera uses its own world-to-screen
        /// projection, and depth is dropped.
        /// </summary>
        [HideFromIl2Cpp]
        private static Vector2 ProjectPoint(Camera camera, Vector3 world)
        {
            if (camera == null) return RectTransformUtility.WorldToScreenPoint(null, world);
            Vector3 screen = camera.WorldToScreenPoint(world);
            return new Vector2(screen.x, screen.y);
        }

        /// <summary>
        /// Collects the diagnostic facts of one element: active state, declared layout, and
        /// renderer bounds in world units. The renderer read has its own guard, so a missing
        /// renderer only leaves the bounds as NaN.
        /// </summary>
        [HideFromIl2Cpp]
        private static AnchorElementFacts Facts(string name, AnchorElementMeasurement measurement, RectTransform element, AnchorIconSprite drawn)
        {
            bool active = false, hasRectTransform = false;
            float width = float.NaN, height = float.NaN;
            string layout = "none";
            try
            {
                if (element != null)
                {
                    active = element.gameObject.activeInHierarchy;
                    hasRectTransform = true;
                    Rect declared = element.rect;
                    Vector2 pivot = element.pivot;
                    layout = "(" + Number(declared.xMin) + "," + Number(declared.yMin) + "," + Number(declared.width) + "," + Number(declared.height) + ")/pivot(" + Number(pivot.x) + "," + Number(pivot.y) + ")";
                }
                Renderer renderer = null;
                try { renderer = element != null ? element.GetComponent<Renderer>() : null; }
                catch { renderer = null; }
                if (renderer != null)
                {
                    Bounds bounds = renderer.bounds;
                    width = bounds.size.x;
                    height = bounds.size.y;
                }
            }
            catch
            {
                // A failure outside the renderer read blanks every fact together, and the layout
                // is reported as unreadable.
                active = false;
                hasRectTransform = false;
                width = height = float.NaN;
                layout = "unreadable";
            }
            return new AnchorElementFacts(name, measurement.Present, measurement.Layer, measurement.CanvasDrawn, hasRectTransform, active, width, height, layout, drawn);
        }

        // The Background Fade under the same icon display. The walk is cached per icon display,
        // and a miss is retried on the lookup's own schedule.
        private static RectTransform BackgroundFade(PlayerGuiLayer layer)
        {
            // ReadAnchor calls this twice per attempt, once directly and once through
            // BackgroundFadeRenderer. The lookup's Due answer for the same root and frame decides
            // whether the second call walks again.
            Transform root = null;
            try { root = layer != null && layer.Inventory != null && layer.Inventory.m_iconDisplay != null ? layer.Inventory.m_iconDisplay.transform : null; }
            catch { root = null; }
            // Without an icon display there is nothing to search, so the cache is dropped and the
            // next display starts fresh.
            if (root == null) { ForgetBackgroundFade(); return null; }
            // A recorded hit whose object now compares null is forgotten, so the walk runs again
            // rather than returning a dead object.
            if (_backgroundFade == null && _backgroundFadeLookup.Hit) _backgroundFadeLookup.Forget();
            // When no walk is due, the cached value is returned. It can be null when the last walk
            // was a miss.
            if (!_backgroundFadeLookup.Due(root, Time.frameCount)) return _backgroundFade;
            _backgroundFade = null;
            bool authoritative = false;
            try
            {
                // The walk includes inactive children, so a Background Fade that is currently
                // hidden is still found.
                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<RectTransform> all = root.GetComponentsInChildren<RectTransform>(true);
                // A walk counts as authoritative only once the search itself returned. A thrown
                // walk is recorded as non-authoritative and is not remembered as a miss.
                authoritative = true;
                if (all != null)
                {
                    for (int i = 0; i < all.Length; i++)
                    {
                        RectTransform candidate = all[i];
                        // The first child whose name matches is taken, in the order the hierarchy
                        // search returns them.
                        if (candidate == null || !AnchorElementMatch.IsBackgroundFade(candidate.name)) continue;
                        _backgroundFade = candidate;
                        break;
                    }
                }
            }
            catch (Exception error)
            {
                _backgroundFade = null; authoritative = false;
                if (!_loggedBackgroundFadeLookupError)
                {
                    _loggedBackgroundFadeLookupError = true;
                    Plugin.Logger?.LogWarning("[DIAG] the same HUD row's Background Fade could not be looked up - the walk of the icon display threw: " + error.Message + ". The exact flashlight icon is still measured on every attempt, the cache does not remember this as a miss, and the walk is retried on the anchor's own schedule.");
                }
            }
            _backgroundFadeLookup.Record(root, _backgroundFade != null, authoritative);
            return _backgroundFade;
        }

        // The Background Fade's renderer, or null.
        [HideFromIl2Cpp]
        private static Renderer BackgroundFadeRenderer(PlayerGuiLayer layer)
        {
            // Shares the cached lookup, then asks the fade for its Renderer. A failed component
            // read gives null, just like a missing fade.
            RectTransform fade = BackgroundFade(layer);
            if (fade == null) return null;
            try { return fade.GetComponent<Renderer>(); }
            catch { return null; }
        }

        /// <summary>
        /// Static cache of the found fade, shared by every call in a round. UnlockAnchor and level
        /// entry clear it through ForgetBackgroundFade.
        /// </summary>
        private static RectTransform _backgroundFade;
        private static readonly AnchorElementLookup _backgroundFadeLookup = new AnchorElementLookup();
        /// <summary>
        /// Ensures the fallback to the Background Fade is explained once per round. It is reset by
        /// unlock and by level entry.
        /// </summary>
        private static bool _loggedBackgroundFade;
        // Whether the lookup failure has already been logged, so it stays one line per level.
        private static bool _loggedBackgroundFadeLookupError;

        // Drops the cached Background Fade; the next walk restarts from nothing.
        [HideFromIl2Cpp]
        private static void ForgetBackgroundFade()
        {
            _backgroundFade = null;
            _backgroundFadeLookup.Forget();
            // Clearing the error flag lets a new round log its own lookup failure once.
            _loggedBackgroundFadeLookupError = false;
        }

        // The layer's canvas mode, from its canvas component or else the layer's own
        // CanvasRenderMode, combined with the element's own canvas when that can be read.
        [HideFromIl2Cpp]
        private static AnchorCanvasMode CanvasMode(PlayerGuiLayer layer, Canvas canvas, Canvas elementCanvas)
        {
            AnchorCanvasMode layer_mode = AnchorCanvasMode.Unknown;
            // The layer's canvas component is read first. Its render mode is trusted only if the
            // read succeeds.
            try { if (canvas != null) layer_mode = ModeOf(canvas.renderMode); }
            catch { }
            if (layer_mode == AnchorCanvasMode.Unknown)
            {
                // When the canvas gives nothing, the layer's own render-mode property is used. A
                // failure there leaves Unknown.
                try { if (layer != null) layer_mode = ModeOf(layer.CanvasRenderMode); } catch { }
            }
            AnchorCanvasMode element_mode = AnchorCanvasMode.Unknown;
            bool element_read = false;
            try { if (elementCanvas != null) { element_mode = ModeOf(elementCanvas.renderMode); element_read = true; } }
            catch { element_read = false; }
            // The policy combines the layer mode with the element canvas mode, but only when that
            // element mode was actually read.
            return AnchorElementCanvasPolicy.Mode(element_read, element_mode, layer_mode);
        }

        // The RenderMode a canvas actually declares, with no fallback; Unknown when it cannot be read.
        [HideFromIl2Cpp]
        private static AnchorCanvasMode CanvasModeOf(Canvas canvas)
        {
            if (canvas == null) return AnchorCanvasMode.Unknown;
            try { return ModeOf(canvas.renderMode); }
            catch { return AnchorCanvasMode.Unknown; }
        }

        // Liveness of a camera by its own two flags.
        [HideFromIl2Cpp]
        private static bool CameraAlive(Camera camera)
        {
            if (camera == null) return false;
            // Both flags must be true. isActiveAndEnabled also requires the camera's GameObject to
            // be active in the hierarchy.
            try { return camera.enabled && camera.isActiveAndEnabled; }
            catch { return false; }
        }

        // A camera that draws into a RenderTexture cannot be the screen projection.
        [HideFromIl2Cpp]
        private static bool CameraWindowCamera(Camera camera)
        {
            if (camera == null) return false;
            // A camera with no target texture renders to the window. A failed read counts as not a
            // window camera.
            try { return camera.targetTexture == null; }
            catch { return false; }
        }

        // The root canvas above a canvas, or the canvas itself when no root can be read.
        [HideFromIl2Cpp]
        private static Canvas RootCanvas(Canvas canvas)
        {
            if (canvas == null) return null;
            try
            {
                // A root canvas is returned as it is. Otherwise its rootCanvas is used, or the
                // canvas itself if that reads null or throws.
                if (canvas.isRootCanvas) return canvas;
                Canvas root = canvas.rootCanvas;
                return root != null ? root : canvas;
            }
            catch { return canvas; }
        }

        /// <summary>
        /// Maps Unity's RenderMode onto the anchor's own mode enum. Any value outside the three
        /// known modes becomes Unknown.
        /// </summary>
        [HideFromIl2Cpp]
        private static AnchorCanvasMode ModeOf(RenderMode mode)
        {
            switch (mode)
            {
                case RenderMode.ScreenSpaceOverlay: return AnchorCanvasMode.Overlay;
                case RenderMode.ScreenSpaceCamera: return AnchorCanvasMode.ScreenSpaceCamera;
                case RenderMode.WorldSpace: return AnchorCanvasMode.WorldSpace;
                default: return AnchorCanvasMode.Unknown;
            }
        }

        // Deduplicated candidate list in deterministic ladder order. The camera is added before its
        // snapshot, so the two lists stay index-aligned.
        [HideFromIl2Cpp]
        private static List<Camera> Candidates(PlayerGuiLayer layer, Canvas canvas, List<AnchorCameraCandidate> candidates, SpriteRenderer sprite, Renderer background)
        {
            // The ladder order is: HUD world camera, CellUI camera, layer canvas camera, element
            // canvas camera, page camera, main camera, then every listed camera. A getter that
            // throws just adds no candidate.
            List<Camera> cameras = new List<Camera>(8);
            Camera first_person = null;
            try
            {
                first_person = layer != null && layer.GuiLayerBase != null ? layer.GuiLayerBase.GetWorldCamera() : null;
            }
            catch { first_person = null; }
            Add(cameras, candidates, AnchorCameraSource.HudWorldCamera, first_person);
            Camera ui_camera = null;
            try
            {
                ui_camera = layer != null
                    && layer.GuiLayerBase != null
                    && layer.GuiLayerBase.m_cellUICanvas != null
                    ? layer.GuiLayerBase.m_cellUICanvas.m_UICamera
                    : null;
            }
            catch
            {
                ui_camera = null;
            }
            Add(cameras, candidates, AnchorCameraSource.CellUiCamera, ui_camera);
            Camera canvas_world = null;
            try { canvas_world = canvas != null ? canvas.worldCamera : null; } catch { canvas_world = null; }
            Add(cameras, candidates, AnchorCameraSource.CanvasWorldCamera, canvas_world);
            Camera element_canvas = null;
            try { element_canvas = ElementCanvasCamera(sprite, background); } catch { element_canvas = null; }
            Add(cameras, candidates, AnchorCameraSource.ElementCanvas, element_canvas);
            Camera page = null;
            try { page = CM_PageBase.Camera; } catch { page = null; }
            Add(cameras, candidates, AnchorCameraSource.PageCamera, page);
            Camera main = null;
            try { main = Camera.main; } catch { main = null; }
            // Because Add skips duplicates, a camera reachable from several sources keeps the
            // earliest one. For example, a main camera that is also the HUD world camera appears
            // once, tagged HudWorldCamera.
            Add(cameras, candidates, AnchorCameraSource.MainCamera, main);
            try
            {
                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Camera> all = Camera.allCameras;
                if (all != null)
                {
                    // Camera.allCameras supplies the remaining cameras under a single source tag,
                    // after every named source.
                    for (int index = 0; index < all.Length; index++) Add(cameras, candidates, AnchorCameraSource.AllCameras, all[index]);
                }
            }
            catch { }
            return cameras;
        }

        // Null and already-present cameras contribute nothing. Every surviving entry is
        // snapshotted in parallel - source, liveness, culling mask, sorting depth and whether it
        // renders into a RenderTexture.
        [HideFromIl2Cpp]
        private static void Add(List<Camera> cameras, List<AnchorCameraCandidate> candidates, AnchorCameraSource source, Camera camera)
        {
            if (camera == null) return;
            // A camera whose pointer reads as 0 skips the duplicate check, so it is always
            // appended.
            long pointer = PointerOf(camera);
            if (pointer != 0L)
            {
                for (int index = 0; index < cameras.Count; index++)
                {
                    if (AnchorCameraIdentity.Same(PointerOf(cameras[index]), pointer)) return;
                }
            }
            bool alive;
            try { alive = camera.enabled && camera.isActiveAndEnabled; }
            catch { alive = false; }
            int mask = 0, depth = 0;
            bool targets_texture = false;
            // If any of these reads throws, the mask is 0, which leaves that candidate rendering
            // no layer, and the texture flag is false. The depth is rounded to the nearest
            // integer.
            try { mask = camera.cullingMask; depth = Mathf.RoundToInt(camera.depth); targets_texture = camera.targetTexture != null; }
            catch { mask = 0; targets_texture = false; }
            cameras.Add(camera);
            candidates.Add(new AnchorCameraCandidate(source, alive, mask, depth, targets_texture));
        }

        // Native object pointer, or 0 when the camera cannot report one (already destroyed).
        [HideFromIl2Cpp]
        private static long PointerOf(Camera camera)
        {
            if (camera == null) return 0L;
            try { IntPtr pointer = camera.Pointer; return pointer.ToInt64(); }
            catch { return 0L; }
        }

        // Parallel to the candidate list, for the shared index-to-camera mapper.
        [HideFromIl2Cpp]
        private static long[] PointersOf(List<Camera> cameras)
        {
            // Each entry is the pointer of the camera at the same index, or 0 where it cannot be
            // read.
            if (cameras == null) return new long[0];
            long[] pointers = new long[cameras.Count];
            for (int index = 0; index < cameras.Count; index++) pointers[index] = PointerOf(cameras[index]);
            return pointers;
        }

        // The camera owning whichever icon element actually carries a Canvas: the SpriteRenderer
        // first, then the Background Fade renderer.
        [HideFromIl2Cpp]
        private static Camera ElementCanvasCamera(SpriteRenderer icon, Renderer row)
        {
            Camera from_icon = AncestorCanvasWorldCamera(icon);
            if (from_icon != null) return from_icon;
            return AncestorCanvasWorldCamera(row);
        }

        /// <summary>
        /// Takes the root above the element's nearest canvas, so the camera reported is the one the
        /// root canvas declares.
        /// </summary>
        [HideFromIl2Cpp]
        private static Camera AncestorCanvasWorldCamera(Component element)
        {
            Canvas canvas = RootCanvas(AncestorCanvas(element));
            if (canvas == null) return null;
            try { return canvas.worldCamera; }
            catch { return null; }
        }

        // The nearest Canvas on the element's own ancestor chain.
        [HideFromIl2Cpp]
        private static Canvas AncestorCanvas(Component element)
        {
            Transform cursor = null;
            try { cursor = element != null ? element.transform : null; }
            catch { cursor = null; }
            int depth = 0;
            // The walk starts at the element's own transform and inspects at most 32 transforms,
            // ending early when a parent read throws.
            while (cursor != null && depth++ < 32)
            {
                Canvas canvas = null;
                try { canvas = cursor.GetComponent<Canvas>(); }
                catch { canvas = null; }
                if (canvas != null) return canvas;
                try { cursor = cursor.parent; }
                catch { cursor = null; }
            }
            return null;
        }

        // One diagnostic line per round, describing every camera and canvas the ladder considered.
        [HideFromIl2Cpp]
        private static void ReportCamera(AnchorCameraChoice choice, List<AnchorCameraCandidate> candidates, int inspected, AnchorCanvasMode mode, int iconLayer, Canvas canvas, PlayerGuiLayer layer, AnchorElementSource source, bool measured, AnchorElementFacts flashlight, AnchorElementFacts background, bool targetTexture, AnchorElementMeasurement icon, AnchorElementMeasurement row, List<Camera> cameras, List<AnchorCameraCandidate> offered, Canvas iconCanvas, Canvas rowCanvas)
        {
            // The flag is set before the logger check, so the line counts as reported for this
            // round even when no logger exists.
            if (_loggedAnchorCamera) return;
            _loggedAnchorCamera = true;
            string worldCamera = "none";
            try
            {
                if (canvas != null && canvas.worldCamera != null)
                {
                    worldCamera = string.IsNullOrEmpty(canvas.worldCamera.name) ? "unnamed" : canvas.worldCamera.name;
                }
            }
            catch { worldCamera = "unreadable"; }
            ManualLogSource logger = Plugin.Logger;
            if (logger == null) return;
            // Fixed explanatory text appended to the end of every camera line, so each line can be
            // read alone.
            const string explanation = "`anchorSource=` names the rectangle the table is *using*: a camera whose culling mask really contains the element's layer (and which does not render into a RenderTexture) - `anchorSource=camera` - or the element's own RectTransform layout rectangle projected into window pixels - `anchorSource=canvas-geometry` - and `anchorSource=config` when neither answered, in which case the table keeps PositionX/PositionY. `authorization=` is the rule *this attempt* was granted, and it carries `(refused)` when that rule did not produce a rectangle: an authorization is not an answer. `each=` is every camera the ladder was offered, with its own source, liveness, culling mask, whether that mask contains the icon's layer, depth and RenderTexture fact - the facts a count cannot name. `cellUiMaskProof=no` used to mix three questions into one word (was the CellUI camera offered, was it alive, did its mask contain the layer); the fields in its parentheses now answer them apart, and `flashlightElementCanvas=`/`background-fadeElementCanvas=` are the real `Canvas` components above each element - the only objects that can authorize a camera-less (`screen-space overlay`) projection, which `canvasRenderMode=` above cannot decide because `GuiLayerBase.m_layerCanvas` is null for this HUD's whole life and that field then comes from `GuiLayerBase.CanvasRenderMode`, an enum on the layer. `iconCanvasRenderer=false` is not a fault: both of this build's anchors are the prefab's own SpriteRenderers and carry no CanvasRenderer, which is why that fact no longer gates anything. `measuredFrom=` says what rectangle was measured - the icon row's PUI_InventoryIconDisplay layout rectangle, the row's Background Fade SpriteRenderer geometry, or the configured position - and the row is never called the flashlight icon. `flashlightManualCanvas=`/`background-fadeManualCanvas=` are this game's own compositor, read per element and per attempt: this in-level HUD carries no uGUI `Canvas` at all, and `GuiLayerBase.m_cellUICanvas` is a `UI_Canvas` whose `m_UICamera` renders the whole HUD into a texture whose pixel size is printed as `target=` (and, for the whole HUD, as `cellUiCameraPixel=` beside the canvas' declared `cellUiPixel=`). A projection is authorized from that chain only when the element really lives under the canvas' root, that camera draws the element's layer, the camera fills the texture, the texture is the window's pixel size and the canvas is laid out for that same size - and `origin=refused(<fact>)` names the one fact that was missing when it is not. That equality makes the two pixel grids the same grid; it is not by itself a proof that the final composite has no offset or flip, which only a real run can show. `enabled=no` on that camera is not a fault: a manual canvas is rendered on demand, so its own liveness is never the question. `not-observed` says the chain was never read on this attempt - a missing renderer returns before it - and is not the same answer as `absent`, which is a HUD whose `m_cellUICanvas` really is null.";
            string renderModeSource = AnchorElementCanvasPolicy.SourceName(iconCanvas != null || rowCanvas != null);
            // One line joins the mode, layer, CellUI, canvas, ladder, manual-canvas and
            // element-canvas facts, both geometry notes and the chosen provenance.
            logger.LogInfo($"[DIAG] flashlight anchor camera: canvasRenderMode={AnchorCameraModeName(mode)}, renderModeSource={renderModeSource}, iconLayer={iconLayer}, "
                + $"canvasWorldCamera={worldCamera}, {CellUiDiagnostic(layer, iconLayer, cameras, offered)}, {CanvasDiagnostic(layer, canvas, flashlight, background, choice, measured)}, {AnchorCameraLadder.Inspect(candidates)}, {AnchorCameraLadder.Detail(candidates, iconLayer)}, inspected={inspected}, "
                + $"{ManualCanvasDiagnostic("flashlight", icon.Manual, icon.ManualObserved)}, {ManualCanvasDiagnostic("background-fade", row.Manual, row.ManualObserved)}, {ElementCanvasDiagnostic("flashlight", iconCanvas)}, {ElementCanvasDiagnostic("background-fade", rowCanvas)}, "
                + $"iconSource={AnchorSourceLadder.Name(source)}, measuredFrom={AnchorSourceLadder.GeometryName(source)}, "
                + $"anchorSource={AnchorCameraChoice.Provenance(choice.Projection, measured)}, authorization={AnchorCameraChoice.Authorization(choice.Projection, measured)}, "
                + $"cameraTargetTexture={(targetTexture ? "Set" : "none")}, {AnchorCameraChoice.Describe(choice, measured)}. "
                + $"IconElement: {icon.Geometry}. RowElement: {row.Geometry}. "
                + explanation);
        }

        // The CellUI canvas and its camera, and whether that camera was offered, is alive and
        // renders the icon's layer - each answered apart.
        [HideFromIl2Cpp]
        private static string CellUiDiagnostic(PlayerGuiLayer layer, int elementLayer, List<Camera> cameras, List<AnchorCameraCandidate> candidates)
        {
            // Each canvas and camera fact is read in its own guard, so one unreadable field does
            // not blank the others.
            string cell_canvas = "none";
            try { cell_canvas = layer != null && layer.GuiLayerBase != null && layer.GuiLayerBase.m_cellUICanvas != null ? "present" : "none"; }
            catch { cell_canvas = "unreadable"; }
            Camera camera = null;
            try { camera = layer != null && layer.GuiLayerBase != null && layer.GuiLayerBase.m_cellUICanvas != null ? layer.GuiLayerBase.m_cellUICanvas.m_UICamera : null; }
            catch { camera = null; }
            string cell_camera = camera == null ? "none" : string.IsNullOrEmpty(camera.name) ? "unnamed" : camera.name;
            bool proof = false, offered = false, alive = false, mask_match = false, targets = false;
            int mask = 0;
            long pointer = PointerOf(camera);
            if (camera != null && cameras != null && candidates != null)
            {
                // Finds this camera among the offered candidates by its CellUi source and native
                // pointer. If it was never offered, every derived fact stays false.
                int index = AnchorCameraIdentity.IndexOf(candidates, PointersOf(cameras), AnchorCameraSource.CellUiCamera, pointer);
                if (index >= 0)
                {
                    offered = true;
                    alive = candidates[index].Alive;
                    mask = candidates[index].CullingMask;
                    mask_match = AnchorCameraLadder.Renders(mask, elementLayer);
                    targets = candidates[index].TargetTexture;
                    // The proof needs both liveness and a mask that covers the element's layer. An
                    // offered camera that fails either still reports each fact separately.
                    proof = alive && mask_match;
                }
            }
            string enabled_state = "unreadable";
            string hierarchy_state = "unreadable";
            try { enabled_state = camera != null && camera.enabled ? "yes" : "no"; } catch { enabled_state = "unreadable"; }
            try { hierarchy_state = camera != null && camera.gameObject.activeInHierarchy ? "yes" : "no"; } catch { hierarchy_state = "unreadable"; }
            // The mask is printed as eight hex digits, for example -1 becomes FFFFFFFF.
            string diag = "offered=" + (offered ? "yes" : "no") + ",alive=" + (alive ? "yes" : "no") + ",enabled=" + enabled_state + ",activeInHierarchy=" + hierarchy_state + ",mask=0x" + mask.ToString("X8") + ",rendersLayer=" + (mask_match ? "yes" : "no") + ",texture=" + (targets ? "yes" : "no");
            return "cellUiCanvas=" + cell_canvas + ",cellUiCamera=" + cell_camera + ",cellUiMaskProof=" + (proof ? "yes" : "no") + "(" + diag + ")," + CellUiCanvasGeometry(layer);
        }

        // The CellUI canvas' pixel size, its declared rectangle and its camera's pixel size, printed
        // as read; nothing here asserts they are equal.
        [HideFromIl2Cpp]
        private static string CellUiCanvasGeometry(PlayerGuiLayer layer)
        {
            float texture_width = float.NaN, texture_height = float.NaN;
            string texture_rect = "none", target = "none";
            try
            {
                UI_Canvas canvas = layer != null && layer.GuiLayerBase != null ? layer.GuiLayerBase.m_cellUICanvas : null;
                // Without a CellUI canvas, all three facts are reported as none rather than
                // unreadable.
                if (canvas == null) return "cellUiPixel=none,cellUiRect=none,cellUiCameraPixel=none";
                texture_width = canvas.m_pixelWidth;
                texture_height = canvas.m_pixelHeight;
                RectTransform rect = canvas.m_rectTransform;
                if (rect != null)
                {
                    Rect declared = rect.rect;
                    texture_rect = "(" + Number(declared.xMin) + "," + Number(declared.yMin) + "," + Number(declared.width) + "," + Number(declared.height) + ")";
                }
                Camera camera = canvas.m_UICamera;
                if (camera != null) target = camera.pixelWidth + "x" + camera.pixelHeight;
            }
            catch
            {
                return "cellUiPixel=unreadable,cellUiRect=unreadable,cellUiCameraPixel=unreadable";
            }
            // Pixel sizes print with one decimal, for example 1920x1080. A non-finite value makes
            // the pair unreadable.
            string pixel = float.IsFinite(texture_width) && float.IsFinite(texture_height) ? texture_width.ToString("0.#") + "x" + texture_height.ToString("0.#") : "unreadable";
            return "cellUiPixel=" + pixel + ",cellUiRect=" + texture_rect + ",cellUiCameraPixel=" + target;
        }

        // The manual canvas's own answer for one element; 'not-observed' is not the same finding
        // as 'absent'.
        [HideFromIl2Cpp]
        private static string ManualCanvasDiagnostic(string element, AnchorManualCanvasFacts facts, bool observed)
        {
            return element + "ManualCanvas=" + AnchorManualCanvasPolicy.Field(observed, facts);
        }

        // The layer's canvas component, its render mode, the layer's own render mode property and
        // scaler, and both elements' facts.
        [HideFromIl2Cpp]
        private static string CanvasDiagnostic(PlayerGuiLayer layer, Canvas canvas, AnchorElementFacts flashlight, AnchorElementFacts background, AnchorCameraChoice choice, bool measured)
        {
            string owner = null;
            // Each fact is read in its own guard, so a throwing canvas read still leaves the layer
            // and scaler facts.
            try { owner = canvas == null ? "none" : "present"; } catch { owner = "unreadable"; }
            string mode = null;
            try { mode = canvas != null ? canvas.renderMode.ToString() : "not-read"; } catch { mode = "unreadable"; }
            string layer_mode = null;
            try { layer_mode = layer != null ? layer.CanvasRenderMode.ToString() : "not-read"; } catch { layer_mode = "unreadable"; }
            string scaler = null;
            try { scaler = layer != null && layer.GuiLayerBase != null && layer.GuiLayerBase.m_canvasScaler != null ? "present" : "none"; } catch { scaler = "unreadable"; }
            return "layerCanvas=" + owner
                + ",layerCanvasRenderMode=" + mode
                + ",layerCanvasRenderModeProperty=" + layer_mode
                + ",layerCanvasScaler=" + scaler
                + ",iconHasRectTransform=" + (flashlight.HasRectTransform ? "true" : "false")
                + ",iconCanvasRenderer=" + (flashlight.CanvasDrawn ? "true" : "false") + "(not a gate: no CanvasRenderer is what this prefab has)"
                + ",authorization=" + AnchorCameraChoice.Authorization(choice.Projection, measured)
                + "," + flashlight.Describe()
                + "," + background.Describe();
        }

        // What the element's own root canvas declares: name, render mode, world camera, whether
        // it is a root canvas, and its pixel rectangle.
        [HideFromIl2Cpp]
        private static string ElementCanvasDiagnostic(string element, Canvas canvas)
        {
            string prefix = element + "ElementCanvas=";
            // A missing element canvas is reported as "missing". For a present one, each property
            // is read independently.
            if (canvas == null) return prefix + "missing";
            string found = "unnamed", mode = "unreadable", camera = "none", root = "unreadable", rect = "unreadable";
            try { found = string.IsNullOrEmpty(canvas.name) ? "unnamed" : canvas.name; } catch { found = "unreadable"; }
            try { mode = canvas.renderMode.ToString(); } catch { mode = "unreadable"; }
            try { Camera world = canvas.worldCamera; camera = world == null ? "none" : string.IsNullOrEmpty(world.name) ? "unnamed" : world.name; } catch { camera = "unreadable"; }
            try { root = canvas.isRootCanvas ? "yes" : "no"; } catch { root = "unreadable"; }
            try { Rect pixel = canvas.pixelRect; rect = "(" + Number(pixel.xMin) + "," + Number(pixel.yMin) + "," + Number(pixel.width) + "," + Number(pixel.height) + ")"; } catch { rect = "unreadable"; }
            return prefix + "found(" + found + "),renderMode=" + mode + ",worldCamera=" + camera + ",isRoot=" + root + ",pixelRect=" + rect;
        }

        /// <summary>
        /// Gives the hyphenated mode names used in the diagnostic and refusal text.
        /// </summary>
        [HideFromIl2Cpp]
        private static string AnchorCameraModeName(AnchorCanvasMode mode)
        {
            switch (mode)
            {
                case AnchorCanvasMode.Overlay: return "screen-space-overlay";
                case AnchorCanvasMode.ScreenSpaceCamera: return "screen-space-camera";
                case AnchorCanvasMode.WorldSpace: return "world-space";
                default: return "unknown";
            }
        }

        // Projects the renderer's world bounds through the camera.
        [HideFromIl2Cpp]
        private static bool TryScreenRect(Renderer renderer, Camera camera, out LayoutRect rect, out AnchorScreenRect raw)
        {
            // Needs both a renderer and a camera. Without a camera, this path cannot measure at
            // all.
            rect = default;
            raw = default;
            if (renderer == null || camera == null) return false;
            Bounds bounds = renderer.bounds;
            List<float> xs = new List<float>(8);
            List<float> ys = new List<float>(8);
            // Bits 0, 1 and 2 of the corner pick the sign on x, y and z, so the eight corners
            // cover the whole box. For example corner 5 is center plus (+x,-y,+z) extents.
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 point = bounds.center + Vector3.Scale(bounds.extents, new Vector3(
                    (corner & 1) == 0 ? -1f : 1f,
                    (corner & 2) == 0 ? -1f : 1f,
                    (corner & 4) == 0 ? -1f : 1f));
                Vector3 screen = camera.WorldToScreenPoint(point);
                // A negative z puts that corner behind the camera. One such corner, or a
                // non-finite one, abandons the whole rectangle.
                if (screen.z < 0f || !float.IsFinite(screen.x) || !float.IsFinite(screen.y)) return false;
                xs.Add(screen.x);
                ys.Add((float)Screen.height - screen.y);
            }
            return AnchorRectProjection.TryFromCorners(xs, ys, Screen.width, Screen.height, out rect, out raw);
        }

        // Projects the SpriteRenderer's sprite quad, placed by its own transform, through the
        // camera. Every corner must lie in front of the camera.
        [HideFromIl2Cpp]
        private static bool TryScreenRectFromSprite(Renderer source, Camera camera, out LayoutRect rect, out AnchorScreenRect raw)
        {
            rect = default;
            raw = default;
            if (source == null || camera == null) return false;
            SpriteRenderer sprite = null;
            // A renderer that is not a SpriteRenderer, or a cast that throws, ends the attempt.
            try { sprite = source.TryCast<SpriteRenderer>(); } catch { return false; }
            if (sprite == null) return false;
            Sprite bounds_sprite = null;
            Vector2 size = default;
            bool flip_x = false, flip_y = false;
            Bounds local = default;
            try
            {
                bounds_sprite = sprite.sprite;
                size = sprite.size;
                flip_x = sprite.flipX;
                flip_y = sprite.flipY;
            }
            catch { return false; }
            if (bounds_sprite == null) return false;
            try { local = bounds_sprite.bounds; }
            catch { return false; }
            float pivot_x = 0.5f, pivot_y = 0.5f;
            if (local.size.x > 0f) pivot_x = (local.center.x - local.min.x) / local.size.x;
            if (local.size.y > 0f) pivot_y = (local.center.y - local.min.y) / local.size.y;
            // sprite.size is used when positive, otherwise the sprite's own bounds size, so a zero
            // draw size falls back to the asset's extent.
            float width = size.x > 0f ? size.x : local.size.x;
            float height = size.y > 0f ? size.y : local.size.y;
            AnchorQuad quad = AnchorSpriteQuad.FromSprite(width, height, pivot_x, pivot_y, flip_x, flip_y);
            // The quad helper may refuse these dimensions, and then nothing is measured.
            if (!quad.Valid) return false;
            List<float> xs = new List<float>(4);
            List<float> ys = new List<float>(4);
            Transform local_transform = null;
            try { local_transform = sprite.transform; }
            catch { return false; }
            if (local_transform == null) return false;
            for (int corner = 0; corner < 4; corner++)
            {
                // The same two-bit corner scheme as the layout path, applied to the quad's local
                // extents before the sprite's transform places them in the world.
                Vector3 local_point = new Vector3((corner & 1) == 0 ? quad.MinX : quad.MaxX, (corner & 2) == 0 ? quad.MinY : quad.MaxY, 0f);
                Vector3 world = local_transform.TransformPoint(local_point);
                Vector3 screen = camera.WorldToScreenPoint(world);
                if (screen.z < 0f || !float.IsFinite(screen.x) || !float.IsFinite(screen.y)) return false;
                xs.Add(screen.x);
                ys.Add((float)Screen.height - screen.y);
            }
            return AnchorRectProjection.TryFromCorners(xs, ys, Screen.width, Screen.height, out rect, out raw);
        }

        // A camera-less projection of the renderer's RectTransform, used only for a screen-space
        // overlay canvas.
        [HideFromIl2Cpp]
        private static bool TryScreenRectWithoutCamera(Renderer renderer, out LayoutRect rect)
        {
            rect = default;
            RectTransform rect_transform = null;
            // Only a renderer whose transform is a RectTransform can be projected without a
            // camera.
            try { rect_transform = renderer != null ? renderer.transform.TryCast<RectTransform>() : null; } catch { rect_transform = null; }
            if (rect_transform == null) return false;
            Rect r = rect_transform.rect;
            List<float> xs = new List<float>(4);
            List<float> ys = new List<float>(4);
            for (int corner = 0; corner < 4; corner++)
            {
                Vector3 local = new Vector3((corner & 1) == 0 ? r.xMin : r.xMax, (corner & 2) == 0 ? r.yMin : r.yMax, 0f);
                Vector3 world = rect_transform.TransformPoint(local);
                // A null camera gives the overlay identity, so world x and y are read directly as
                // window pixels before the flip.
                Vector2 screen = RectTransformUtility.WorldToScreenPoint(null, world);
                if (!float.IsFinite(screen.x) || !float.IsFinite(screen.y)) return false;
                xs.Add(screen.x);
                ys.Add((float)Screen.height - screen.y);
            }
            return ScreenBounds.TryFromCorners(xs, ys, Screen.width, Screen.height, out rect);
        }

        // Every column by default when none is configured.
        [HideFromIl2Cpp]
        private static List<PanelColumn> Columns()
        {
            // A non-empty configured list wins. Otherwise all five column groups are composed.
            return Plugin.VisibleColumns.Count > 0
                ? Plugin.VisibleColumns
                : PanelColumns.Compose(true, true, true, true, true);
        }

        // The anchored place when the ladder proves one, else the configured position; a
        // configured position that covers the measured column is replaced by a conservative spot.
        [HideFromIl2Cpp]
        private bool TryResolveOrigin(PanelGrid grid, out LayoutRect origin)
        {
            origin = default;
            float x = 0f, y = 0f;
            bool automatic = Plugin.AnchorToFlashlight.Value;
            // Anchored placement needs automatic mode and a locked anchor. Manual mode goes
            // straight to the configured position.
            bool anchored = automatic && _anchorLocked;
            // The ladder is allowed when the table is not at the conservative spot, or after two
            // complete readings in a row. For example, with the spot drawn and a streak of 1, the
            // table stays off the ladder.
            bool ladderTrusted = !_fallbackSpotDrawn || _bandCompleteStreak >= StableCompleteSamples;
            if (!(anchored && ladderTrusted && TryAnchoredOrigin(grid, out x, out y)))
            {
                // In automatic mode before the lock, the table waits, drawing nothing, until some
                // sample fails or the retries run out. That gives a short window with no table at
                // all.
                if (!anchored && automatic && !_anchorUnavailable && !_anchorFallback) return false;
                float positionX = Plugin.PositionX.Value;
                float positionY = Plugin.PositionY.Value;
                // Zero or positive positions are fractions from the left. Negative ones measure
                // from the right edge. In a 1920-pixel window with a 400 px table, -0.05 gives
                // 1920 - 400 - 96 = 1424, and 0.1 gives 192, before OffsetX is added.
                x = (positionX < 0f ? Screen.width - grid.Width + positionX * Screen.width : positionX * Screen.width) + Plugin.OffsetX.Value;
                y = (positionY < 0f ? Screen.height - grid.Height + positionY * Screen.height : positionY * Screen.height) + Plugin.OffsetY.Value;
            }
            // Clamping keeps the whole table inside the window. When the table is wider than the
            // window, the upper bound of 0 pins it to the left edge.
            x = Mathf.Clamp(x, 0f, Mathf.Max(0f, Screen.width - grid.Width));
            y = Mathf.Clamp(y, 0f, Mathf.Max(0f, Screen.height - grid.Height));
            float refused = 0f;
            LayoutRect placed = new LayoutRect(x, y, grid.Width, grid.Height);
            // Manual mode is always clear. Automatic mode, anchored or not, needs the ladder
            // allowed, a complete committed band, and HudFallback.Clear, which also reports how
            // much the rejected rectangle covers.
            bool clear = !automatic
                || (ladderTrusted && _bandWatch.Has && _bandWatch.Complete
                    && HudFallback.Clear(placed, _bandWatch.Has, _bandWatch.Complete, _bandWatch.Committed, out refused));
            if (!clear)
            {
                // A blocked placement moves to a right-aligned spot near the same y. If none is
                // found, the place is deferred and false tells Refresh to draw nothing.
                if (!TryFallbackSpot(grid, y, out LayoutRect spot, out string reason, out float overlap))
                {
                    DeferFallback(placed, refused, _bandWatch.Complete);
                    return false;
                }
                // The spot flag makes the next polls require a run of complete readings before
                // anchored placement can win again.
                _fallbackSpotDrawn = true;
                ReportFallbackSpot(spot, reason, overlap, refused);
                origin = spot;
                return true;
            }
            // Any clear placement, anchored or configured, ends the conservative state.
            _fallbackSpotDrawn = false;
            origin = placed;
            return true;
        }

        // A right-aligned spot clear of every measured row and of the committed band.
        [HideFromIl2Cpp]
        private bool TryFallbackSpot(PanelGrid grid, float preferredY, out LayoutRect spot, out string reason, out float overlap)
        {
            // Rebuilt on every call from the current band reading, so rows measured in earlier
            // polls are never kept as obstacles.
            _fallbackObstacles.Clear();
            for (int index = 0; index < _obstacles.Count; index++)
            {
                HudObstacle obstacle = _obstacles[index];
                // Rows that are not drawn or not measured are skipped, as are rectangles of 1 px
                // or less and rectangles with non-finite coordinates.
                if (!obstacle.Drawn || !obstacle.Measured) continue;
                LayoutRect rect = obstacle.Rect;
                if (rect.Width > 1f && rect.Height > 1f && float.IsFinite(rect.X) && float.IsFinite(rect.Y)) _fallbackObstacles.Add(rect);
            }
            // The committed band is avoided only while the window still has the size recorded at
            // the anchor lock or unlock, because the band was measured in that window.
            if (_bandWatch.Has && _anchorScreenWidth == Screen.width && _anchorScreenHeight == Screen.height)
            {
                LayoutRect band = _bandWatch.Committed;
                if (band.Width > 1f && band.Height > 1f && float.IsFinite(band.X) && float.IsFinite(band.Y)) _fallbackObstacles.Add(band);
            }
            return HudFallbackSpot.TryResolve(preferredY, _fallbackObstacles, grid.Width, grid.Height, Screen.width, Screen.height, out spot, out reason, out overlap);
        }

        /// <summary>
        /// The ledger claims one key per distinct reason, so each kind of conservative spot is
        /// described once per round, not on every poll.
        /// </summary>
        [HideFromIl2Cpp]
        private void ReportFallbackSpot(LayoutRect spot, string reason, float overlap, float refusedOverlap)
        {
            if (!_absence.Claim(HudAbsence.Spot(reason))) return;
            // The margin printed is the one the spot helper computes for this table and window.
            float margin = HudFallbackSpot.EffectiveMargin(spot.Width, spot.Height, Screen.width, Screen.height);
            string detail = "conservative=" + reason
                + " spot=(" + spot.X.ToString("0") + "," + spot.Y.ToString("0") + "," + spot.Width.ToString("0") + "x" + spot.Height.ToString("0") + ")"
                + " covers=" + overlap.ToString("0")
                + " window=" + Screen.width + "x" + Screen.height
                + " margin=" + margin.ToString("0.##")
                + " clearOf=" + _fallbackObstacles.Count + " known row(s)"
                + " refusedCovers=" + refusedOverlap.ToString("0");
            Plugin.Logger?.LogInfo("[DIAG] no rung of the automatic ladder was proven this poll, so the table is drawn at a conservative place (" + detail + "): " + _bandRows
                + "; every candidate is right-aligned to the window's own right margin - the equipment column's side of the screen and the edge a proven rung keeps - and clears every row and retained band this reading knows of. It claims no rung, no proof and no anchor, and the area it covers is printed beside it rather than hidden. The configured PositionX/PositionY is only used when a complete reading clears it; the automatic ladder places the table again after "
                + StableCompleteSamples + " consecutive complete readings. One line per distinct candidate per round, and never one per poll.");
        }

        /// <summary>
        /// Logged once per round for each kind of deferral, overlap or incomplete column, whichever
        /// the reading's completeness selects.
        /// </summary>
        [HideFromIl2Cpp]
        private void DeferFallback(LayoutRect fallback, float overlap, bool complete)
        {
            string coverage = complete
                ? "covers=" + overlap.ToString("0") + " of the measured column"
                : "column-incomplete (the rows this build could not project are drawn where this reading cannot place them)";
            string detail = "fallbackCovers=" + overlap.ToString("0") + " fallbackComplete=" + (complete ? "yes" : "no") + " " + coverage
                + " fallback=(" + fallback.X.ToString("0") + "," + fallback.Y.ToString("0") + "," + fallback.Width.ToString("0") + "x" + fallback.Height.ToString("0") + ") " + _bandRows;
            if (!_absence.Claim(complete ? "defer:overlap" : "defer:incomplete")) return;
            Plugin.Logger?.LogInfo("[DIAG] the table's configured position is not drawn this poll (" + detail + "): a measured column with no proven free place is not the same thing as a HUD nobody could measure, and the configured position is not a safe answer on this page. It comes back on the next poll as soon as the column is proven whole, shrinks, or the window leaves room; the manual mode (AnchorToFlashlight=false) is untouched.");
        }

        /// <summary>
        /// Both outputs start at zero. A false return makes TryResolveOrigin fall back to the
        /// configured position, which then has to pass the clear test.
        /// </summary>
        [HideFromIl2Cpp]
        private bool TryAnchoredOrigin(PanelGrid grid, out float x, out float y)
        {
            x = 0f;
            y = 0f;
            // With no band reading yet, no anchored place exists. The explanation is logged once
            // per round under its own key.
            if (!_bandWatch.Has)
            {
                if (_absence.Claim("anchor:unmeasured"))
                {
                    Plugin.Logger?.LogInfo("[DIAG] the equipment column could not be measured, so the table has no proven place beside it: " + _bandRows + "; the automatic mode therefore does not draw the configured PositionX/PositionY - on the recorded pages that rectangle sits on the equipment column's own x range, and the rows this build cannot project are drawn there - and is drawn at the window's right conservative place instead (1.19.49), reported on its own line. The manual mode still uses the configured position exactly as before. The column is read again on every poll while the anchor stays locked, and a configuration reload or a resolution change starts a new round.");
                }
                return false;
            }
            // Placement is measured from the anchor rectangle's right edge with an 8 px gap. The
            // place must also be proven against the band's completeness, otherwise one of two
            // reasons is logged once.
            if (!HudPlacement.TryResolve(_bandWatch.Committed, _bandWatch.Complete, grid.Width, grid.Height, _anchorRect.Right, 8f, Screen.width, Screen.height, out PanelPlacement placement)
                || !HudPlacement.Proven(placement, _bandWatch.Complete))
            {
                if (!_bandWatch.Complete)
                {
                    if (_absence.Claim("anchor:partial"))
                    {
                        Plugin.Logger?.LogInfo($"[DIAG] the equipment column was measured only in part on this {Screen.width}x{Screen.height} " +
                            $"window ({_bandRows}), so the {grid.Width:0}x{grid.Height:0} table has no proven place beside it: the rows " +
                            "this build could not project are drawn somewhere this reading does not describe, so 'below', 'above' and 'beside' the band would each be measured from an edge it has not proved - and the configured PositionX/PositionY is inside that same column on this page. No rung is claimed here, so the table is drawn at the conservative place instead (right-aligned to the window's own right margin and clear of every row this reading really measured), reported on its own line; the column is re-read on every poll while the anchor stays locked, and the first reading that proves the whole column places the table by the automatic ladder again by itself.");
                    }
                    return false;
                }
                if (_absence.Claim("anchor:no-free-place"))
                {
                    Plugin.Logger?.LogInfo($"[DIAG] no free place beside the equipment column on a {Screen.width}x{Screen.height} " +
                        $"window for a {grid.Width:0}x{grid.Height:0} table: {_bandRows}, complete={(_bandWatch.Complete ? "yes" : "no")}; " +
                        "below, above and beside the column all fail or cover the whole table, so no rung is claimed and the table is drawn at the window's right conservative place instead - right-aligned to the window's own right margin, never the configured PositionX/PositionY - which is reported on its own line as conservative and never as a proof, and the automatic ladder places the table again only after " +
                        StableCompleteSamples + " consecutive complete readings.");
                }
                return false;
            }
            // Offsets apply on top of the proven place. If the offset table leaves the window or
            // overlaps the band, the unoffset place, clamped to the window, is used instead. For
            // example, 1500 plus OffsetX 50 gives 1550, and that is kept only while it stays clear
            // of the band.
            x = placement.Rect.X + Plugin.OffsetX.Value;
            y = placement.Rect.Y + Plugin.OffsetY.Value;
            LayoutRect placed = HudPlacement.ClampInto(new LayoutRect(x, y, grid.Width, grid.Height), Screen.width, Screen.height);
            bool offsetKept = HudPlacement.OnWindow(placed, Screen.width, Screen.height) && HudPlacement.Area(placed, _bandWatch.Committed) <= 0f;
            if (!offsetKept) placed = HudPlacement.ClampInto(placement.Rect, Screen.width, Screen.height);
            x = placed.X;
            y = placed.Y;
            ReportPlacement(placement, grid, placed, offsetKept);
            return true;
        }

        // Logged only when the placement line differs from the last one.
        [HideFromIl2Cpp]
        private void ReportPlacement(PanelPlacement placement, PanelGrid grid, LayoutRect placed, bool offsetKept)
        {
            string note = $"{placement.Describe()} final=({placed.X:0.##},{placed.Y:0.##},{placed.Width:0.##}x{placed.Height:0.##}) "
                + $"offsetKept={(offsetKept ? "yes" : "no")} gap=8 screen={Screen.width}x{Screen.height} "
                + $"tablePixels={grid.Width:0}x{grid.Height:0} "
                + $"anchorRow=({_anchorRect.X:0},{_anchorRect.Y:0},{_anchorRect.Width:0}x{_anchorRect.Height:0}) "
                + _bandRows
                + "; the rung is " + PanelPlacement.Name(placement.Kind)
                + " of a column this reading proved whole, so every row the vanilla HUD draws in that column stays visible.";
            // An identical line is skipped, so a steady table logs its placement once, and again
            // only when something changes.
            if (note == _placementNote) return;
            _placementNote = note;
            Plugin.Logger?.LogInfo("[DIAG] " + note);
        }

        private static int FontSize()
        {
            // The font scales with window height relative to 1080, clamped to between 0.6 and 2.5.
            // For example, at 1440 a configured 14 with density factor 1 gives 14 × 1.333 = 18.67,
            // rounded to 19, and never less than 6.
            float scale = Mathf.Clamp(Screen.height / 1080f, 0.6f, 2.5f);
            return Mathf.Max(6, Mathf.RoundToInt(Plugin.FontSize.Value * Plugin.Density.Font * scale));
        }

        /// <summary>
        /// Exposes the same computed size to other code, so shared text matches the table's font.
        /// </summary>
        internal static int FontSizeForSharing => FontSize();

        [HideFromIl2Cpp]
        private static bool BandCameraAlive(Camera camera)
        {
            // A null band camera means the camera-less overlay projection, which needs no camera,
            // so it counts as alive.
            if (camera == null) return true;
            try
            {
                GameObject owner = camera.gameObject;
                return BandCameraLiveness.Alive(_bandCameraProved, _bandCameraManualCanvas, camera.isActiveAndEnabled, owner != null && owner.activeInHierarchy, true);
            }
            catch
            {
                // If reading the camera throws, the liveness policy decides with every observed
                // flag false.
                return BandCameraLiveness.Alive(_bandCameraProved, _bandCameraManualCanvas, false, false, false);
            }
        }

        // Reads the equipment column on its own cadence while the anchor is locked, reproving the
        // camera first when it is no longer alive.
        [HideFromIl2Cpp]
        private void WatchEquipmentBand(PlayerGuiLayer layer, float now)
        {
            // A non-finite clock never passes, and otherwise a reading is taken at most every
            // quarter second.
            if (!float.IsFinite(now) || now < _nextBandRead) return;
            _nextBandRead = now + BandInterval;
            // A band camera that is missing or no longer alive is re-proved by an anchor read
            // before this poll's rows are projected.
            if (!_bandCameraProved || !BandCameraAlive(_bandCamera)) ReprooveBandCamera(layer);
            EquipmentBandReading reading = ReadEquipmentBand(layer);
            _bandRows = Rows(reading);
            _bandWatch.Observe(reading);
            // Consecutive complete readings are counted here. A single incomplete or empty reading
            // resets the count, and with it the way back to the ladder.
            if (_bandWatch.Has && _bandWatch.Complete)
            {
                _bandCompleteStreak++;
                return;
            }
            _bandCompleteStreak = 0;
        }

        [HideFromIl2Cpp]
        private void ReprooveBandCamera(PlayerGuiLayer layer)
        {
            // At most eight re-proofs per round, after which the band stays unprojected until a
            // new round.
            if (_bandCameraReproofs >= BandCameraReproofLimit) return;
            _bandCameraReproofs++;
            // ReadAnchor is called only for its effect on the static band camera. The sample is
            // discarded, so the locked anchor keeps its rectangle.
            try { ReadAnchor(layer); }
            catch { }
            if (!_bandCameraProved) return;
            string through = string.IsNullOrEmpty(_anchorCameraNote) ? "the HUD's own camera" : _anchorCameraNote;
            Plugin.Logger?.LogInfo("[DIAG] the equipment column has a proved camera again: it was measured on this level's own HUD (" + through + ") after the previous level's round was dropped, attempt " + _bandCameraReproofs + " of " + BandCameraReproofLimit + ". The column is read through it from this poll on, and the locked anchor keeps the place it had - the reset drops the camera and the band, never the anchor.");
        }

        // The flashlight row and every inventory slot row, measured through the proved camera;
        // rows that cannot be measured are listed as unread.
        [HideFromIl2Cpp]
        private EquipmentBandReading ReadEquipmentBand(PlayerGuiLayer layer)
        {
            // Rebuilt from scratch on every reading. The obstacle list is shared with
            // TryFallbackSpot and with the row text.
            _obstacles.Clear();
            Camera camera = _bandCamera;
            // Rows are projected only through a proved, live camera. Otherwise each row that
            // exists is listed as unread.
            bool cameraLive = _bandCameraProved && BandCameraAlive(_bandCamera);
            RectTransform iconRow = null;
            try
            {
                PUI_InventoryIconDisplay display = layer != null && layer.Inventory != null ? layer.Inventory.m_iconDisplay : null;
                if (display != null) iconRow = display.m_rectTrans != null ? display.m_rectTrans : display.transform.TryCast<RectTransform>();
            }
            catch { iconRow = null; }
            if (iconRow != null)
            {
                LayoutRect iconRect = default;
                bool read = false;
                try
                {
                    if (cameraLive) read = TryScreenRectFromLayout(iconRow, camera, out iconRect, out _, out _);
                }
                catch { read = false; }
                // The flashlight row is always listed when its transform exists: as a measured
                // obstacle, or as unread when projection fails.
                if (read) _obstacles.Add(new HudObstacle("flashlight", iconRect, true, true, true));
                else _obstacles.Add(HudObstacle.Unread("flashlight", true));
            }
            try
            {
                PUI_Inventory inventory = layer != null ? layer.Inventory : null;
                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<InventorySlot> order = inventory != null ? inventory.m_slotGUIOrder : null;
                Il2CppSystem.Collections.Generic.Dictionary<InventorySlot, PUI_InventoryItem> slots = inventory != null ? inventory.m_inventorySlots : null;
                int total = 0, named = 0;
                try { total = slots != null ? slots.Count : 0; }
                catch { total = 0; }
                if (order != null && slots != null)
                {
                    int count = order.Length;
                    // All entries share one cap of 12. For example, after the flashlight row at
                    // most 11 slot rows are read, even if the order lists more.
                    int room = 12 - _obstacles.Count;
                    if (count > room) count = room;
                    for (int index = 0; index < count; index++)
                    {
                        string label = "slot#" + index;
                        bool visible = true;
                        try
                        {
                            InventorySlot slot = order[index];
                            label = "slot:" + slot;
                            // Slots missing from the dictionary are skipped without an entry. The
                            // continue stays inside the guard.
                            if (!slots.TryGetValue(slot, out PUI_InventoryItem item) || item == null) continue;
                            named++;
                            try { visible = item.IsVisible; }
                            catch { visible = true; }
                            // A rectangle measured from the name text alone is flagged differently
                            // from row evidence through the last argument.
                            if (cameraLive && TryRowRect(item, camera, out LayoutRect rowRect, out string evidence))
                            {
                                _obstacles.Add(new HudObstacle(label + evidence, rowRect, visible, true, evidence != "(name-text)"));
                            }
                            else if (visible)
                            {
                                _obstacles.Add(HudObstacle.Unread(label, true));
                            }
                        }
                        catch
                        {
                            // If a slot throws part-way, it is still listed as unread when it was
                            // visible. If visibility was never read, it counts as visible.
                            if (visible) _obstacles.Add(HudObstacle.Unread(label, true));
                        }
                    }
                }
                // Dictionary entries not reached through the order list become unread
                // placeholders. For example, 6 slots with 4 named add unnamed0 and unnamed1, still
                // within the cap of 12.
                for (int missing = named; missing < total; missing++)
                {
                    if (_obstacles.Count >= 12) break;
                    _obstacles.Add(HudObstacle.Unread("slot:unnamed" + (missing - named), true));
                }
            }
            catch
            {
                // Any failure in the inventory walk discards the whole reading as None, although
                // the flashlight entry may already be in the list.
                return EquipmentBandReading.None;
            }
            return EquipmentBand.Read(_obstacles, Screen.width, Screen.height);
        }

        /// <summary>
        /// Joins the reading's own description and each obstacle's description with commas. This is
        /// the text embedded in placement and fallback logs.
        /// </summary>
        [HideFromIl2Cpp]
        private string Rows(EquipmentBandReading reading)
        {
            StringBuilder text = new StringBuilder(192);
            text.Append(reading.Describe()).Append(" rows:");
            for (int index = 0; index < _obstacles.Count; index++)
            {
                if (index > 0) text.Append(',');
                text.Append(_obstacles[index].Describe());
            }
            return text.ToString();
        }

        // A slot row's rectangle from its own layout, its drawn name text, or both united.
        [HideFromIl2Cpp]
        private static bool TryRowRect(PUI_InventoryItem item, Camera camera, out LayoutRect rect, out string evidence)
        {
            // The row's layout and its drawn name text are each projected separately. Whichever of
            // them measures supplies the evidence label.
            rect = default;
            evidence = null;
            if (item == null) return false;
            LayoutRect rowRect = default;
            bool rowRead = false;
            try
            {
                RectTransform row = item.m_rectTrans != null ? item.m_rectTrans : item.transform.TryCast<RectTransform>();
                if (row != null) rowRead = TryScreenRectFromLayout(row, camera, out rowRect, out _, out _);
            }
            catch { rowRead = false; }
            LayoutRect nameRect = default;
            bool nameRead = false;
            try
            {
                RectTransform name = NativeItemName(item);
                if (name != null) nameRead = TryScreenRectFromLayout(name, camera, out nameRect, out _, out _);
            }
            catch { nameRead = false; }
            if (rowRead && nameRead)
            {
                // When both measure, their union becomes the rectangle, so the text that extends
                // past its row is covered too.
                rect = EquipmentBand.Union(rowRect, nameRect);
                evidence = "(row+name-text)";
                return true;
            }
            if (rowRead)
            {
                rect = rowRect;
                evidence = "(row-rect)";
                return true;
            }
            if (nameRead)
            {
                rect = nameRect;
                evidence = "(name-text)";
                return true;
            }
            return false;
        }

        // The item's archetype name text that is actually drawn: the selected one first, then the slim one.
        [HideFromIl2Cpp]
        private static RectTransform NativeItemName(PUI_InventoryItem item)
        {
            // Each name field is read in its own guard. Only a text whose GameObject is active in
            // the hierarchy is used.
            TextMeshPro selected = null;
            TextMeshPro slim = null;
            try { selected = item.m_selected_archetypeName; }
            catch { selected = null; }
            try { slim = item.m_slim_archetypeName; }
            catch { slim = null; }
            if (Drawn(selected)) return RectOf(selected);
            if (Drawn(slim)) return RectOf(slim);
            return null;
        }

        /// <summary>
        /// Drawn here means the GameObject is active in the hierarchy. The text's own enabled state
        /// is not checked.
        /// </summary>
        [HideFromIl2Cpp]
        private static bool Drawn(TextMeshPro text)
        {
            if (text == null) return false;
            try { return text.gameObject != null && text.gameObject.activeInHierarchy; }
            catch { return false; }
        }

        /// <summary>
        /// Returns the transform as a RectTransform, or null when the cast fails or throws.
        /// </summary>
        [HideFromIl2Cpp]
        private static RectTransform RectOf(TextMeshPro text)
        {
            try { return text.transform.TryCast<RectTransform>(); }
            catch { return null; }
        }

        /// <summary>
        /// Only the first exception of this component's life is logged. Every later one is
        /// swallowed without a line.
        /// </summary>
        [HideFromIl2Cpp]
        private void LogOnce(Exception error)
        {
            if (_loggedError) return;
            _loggedError = true;
            Plugin.Logger?.LogError("Panel failed: " + error?.ToString());
        }

        /// <summary>
        /// Present means the element's renderer existed. Measured means a rectangle was projected.
        /// Camera is the projecting camera, and it is null for camera-less or failed projections.
        /// </summary>
        private readonly struct AnchorElementMeasurement
        {
            public readonly bool Present;
            public readonly int Layer;
            public readonly bool CanvasDrawn;
            public readonly AnchorCameraChoice Choice;
            public readonly bool Measured;
            public readonly LayoutRect Rect;
            public readonly AnchorSampleFailure Failure;
            public readonly string Geometry;
            public readonly AnchorManualCanvasFacts Manual;
            public readonly bool ManualObserved;
            public readonly Camera Camera;

            public AnchorElementMeasurement(bool present, int layer, bool canvasDrawn, AnchorCameraChoice choice, bool measured, LayoutRect rect, AnchorSampleFailure failure, string geometry = null, AnchorManualCanvasFacts manual = default, bool manualObserved = false, Camera camera = null)
            {
                Present = present;
                Layer = layer;
                CanvasDrawn = canvasDrawn;
                Choice = choice;
                Measured = measured;
                Rect = rect;
                Failure = failure;
                Geometry = geometry;
                Manual = manual;
                ManualObserved = manualObserved;
                Camera = camera;
            }
        }

        // The HUD's CellUI canvas and its camera, read once per attempt.
        private readonly struct CellUiRead
        {
            /// <summary>
            /// CanvasPresent false is the default value, which Read returns when the HUD has no
            /// CellUI canvas.
            /// </summary>
            public readonly bool CanvasPresent;
            public readonly Camera Camera;
            public readonly RectTransform Root;
            public readonly float PixelWidth;
            public readonly float PixelHeight;
            public readonly int Mask;
            public readonly int PixelWidthOfCamera;
            public readonly int PixelHeightOfCamera;
            public readonly float ViewportX;
            public readonly float ViewportY;
            public readonly float ViewportWidth;
            public readonly float ViewportHeight;
            public readonly bool CameraEnabled;
            public readonly bool CameraActive;
            public readonly bool CameraOrthographic;
            public readonly float CameraOrthographicSize;

            private CellUiRead(bool canvasPresent, Camera camera, RectTransform root, float pixelWidth, float pixelHeight, int mask, int cameraPixelWidth, int cameraPixelHeight, float viewportX, float viewportY, float viewportWidth, float viewportHeight, bool cameraEnabled, bool cameraActive, bool cameraOrthographic, float cameraOrthographicSize)
            {
                CanvasPresent = canvasPresent;
                Camera = camera;
                Root = root;
                PixelWidth = pixelWidth;
                PixelHeight = pixelHeight;
                Mask = mask;
                PixelWidthOfCamera = cameraPixelWidth;
                PixelHeightOfCamera = cameraPixelHeight;
                ViewportX = viewportX;
                ViewportY = viewportY;
                ViewportWidth = viewportWidth;
                ViewportHeight = viewportHeight;
                CameraEnabled = cameraEnabled;
                CameraActive = cameraActive;
                CameraOrthographic = cameraOrthographic;
                CameraOrthographicSize = cameraOrthographicSize;
            }

            /// <summary>
            /// Each group of fields is read in its own guard. A failure leaves NaN sizes, zero
            /// pixel sizes, or false flags instead of losing the whole snapshot.
            /// </summary>
            public static CellUiRead Read(PlayerGuiLayer layer)
            {
                UI_Canvas canvas = null;
                try { canvas = layer != null && layer.GuiLayerBase != null ? layer.GuiLayerBase.m_cellUICanvas : null; }
                catch { canvas = null; }
                if (canvas == null) return default;
                Camera camera = null;
                RectTransform root = null;
                float pixelWidth = float.NaN, pixelHeight = float.NaN;
                try { camera = canvas.m_UICamera; }
                catch { camera = null; }
                try { root = canvas.m_rectTransform; }
                catch { root = null; }
                try
                {
                    pixelWidth = canvas.m_pixelWidth;
                    pixelHeight = canvas.m_pixelHeight;
                }
                catch
                {
                    pixelWidth = pixelHeight = float.NaN;
                }
                int mask = 0, cameraWidth = 0, cameraHeight = 0;
                float viewportX = float.NaN, viewportY = float.NaN, viewportWidth = float.NaN, viewportHeight = float.NaN;
                bool enabled = false, active = false, orthographic = false;
                float orthographicSize = float.NaN;
                if (camera != null)
                {
                    // Mask, pixel size and viewport are read together, so a failure part-way
                    // blanks all of them as a group.
                    try
                    {
                        mask = camera.cullingMask;
                        cameraWidth = camera.pixelWidth;
                        cameraHeight = camera.pixelHeight;
                        Rect viewport = camera.rect;
                        viewportX = viewport.x;
                        viewportY = viewport.y;
                        viewportWidth = viewport.width;
                        viewportHeight = viewport.height;
                    }
                    catch
                    {
                        mask = cameraWidth = cameraHeight = 0;
                        viewportX = viewportY = viewportWidth = viewportHeight = float.NaN;
                    }
                    try { enabled = camera.enabled; }
                    catch { enabled = false; }
                    try { active = camera.gameObject.activeInHierarchy; }
                    catch { active = false; }
                    try
                    {
                        orthographic = camera.orthographic;
                        orthographicSize = camera.orthographicSize;
                    }
                    catch
                    {
                        orthographic = false;
                        orthographicSize = float.NaN;
                    }
                }
                return new CellUiRead(true, camera, root, pixelWidth, pixelHeight, mask, cameraWidth, cameraHeight, viewportX, viewportY, viewportWidth, viewportHeight, enabled, active, orthographic, orthographicSize);
            }

            /// <summary>
            /// Without a canvas the facts are None. Otherwise the element must be a child of the
            /// canvas root, and the camera's mask must cover the layer. The current window size is
            /// captured at the time of the call.
            /// </summary>
            public AnchorManualCanvasFacts Facts(RectTransform element, int layer)
            {
                if (!CanvasPresent) return AnchorManualCanvasFacts.None;
                bool underRoot = false;
                try { underRoot = element != null && Root != null && element.IsChildOf(Root); }
                catch { underRoot = false; }
                bool renders = Camera != null && AnchorCameraLadder.Renders(Mask, layer);
                return new AnchorManualCanvasFacts(CanvasPresent, Camera != null, underRoot, layer, renders, Mask, PixelWidthOfCamera, PixelHeightOfCamera, PixelWidth, PixelHeight, Screen.width, Screen.height, ViewportX, ViewportY, ViewportWidth, ViewportHeight, CameraEnabled, CameraActive, CameraOrthographic, CameraOrthographicSize);
            }
        }

        // The facts one element contributes to the diagnostic line.
        private readonly struct AnchorElementFacts
        {
            private readonly string _name;
            private readonly bool _present;
            private readonly bool _canvasDrawn;
            private readonly bool _hasRectTransform;
            private readonly bool _active;
            private readonly int _layer;
            private readonly float _width;
            private readonly float _height;
            private readonly string _layout;
            private readonly AnchorIconSprite _drawn;

            public AnchorElementFacts(string name, bool present, int layer, bool canvasDrawn, bool hasRectTransform, bool active, float width, float height, string layout = "none", AnchorIconSprite drawn = AnchorIconSprite.Enabled)
            {
                // An empty name becomes "element", and a null layout becomes "none", so Describe
                // never prints a blank field.
                _name = string.IsNullOrEmpty(name) ? "element" : name;
                _present = present;
                _layer = layer;
                _canvasDrawn = canvasDrawn;
                _hasRectTransform = hasRectTransform;
                _active = active;
                _width = width;
                _height = height;
                _layout = layout ?? "none";
                _drawn = drawn;
            }

            public bool HasRectTransform => _hasRectTransform;

            public bool CanvasDrawn => _canvasDrawn;

            /// <summary>
            /// Non-finite bounds print as unmeasurable. The drawn-sprite field is added only for
            /// the element named flashlight.
            /// </summary>
            public string Describe()
            {
                string bounds = float.IsFinite(_width) && float.IsFinite(_height) ? _width.ToString("0.#") + "x" + _height.ToString("0.#") : "unmeasurable";
                string sprite = string.Equals(_name, "flashlight", StringComparison.Ordinal) ? "," + _name + "DrawnSprite=" + AnchorFlashlightIcon.Name(_drawn) : string.Empty;
                return _name + "=" + (_present ? "found" : "missing")
                    + "," + _name + "Layer=" + _layer
                    + "," + _name + "CanvasRenderer=" + (_canvasDrawn ? "true" : "false")
                    + "," + _name + "RectTransform=" + (_hasRectTransform ? "true" : "false")
                    + "," + _name + "Active=" + (_active ? "true" : "false")
                    + "," + _name + "Rect=" + _layout
                    + "," + _name + "Bounds=" + bounds
                    + sprite;
            }
        }
    }
}
