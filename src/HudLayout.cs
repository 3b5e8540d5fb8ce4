using System;
using System.Collections.Generic;

namespace SelroTra.GTFOCombatPanel
{
    /// <summary>
    /// A drawn HUD obstacle: a row name, its measured extent, and whether
    /// it is drawn at all this apply.
    /// </summary>
    public readonly struct HudObstacle
    {
        /// <summary>The row name, for example "Interaction" or "PackTitle".</summary>
        public readonly string Name;
        /// <summary>
        /// Only meaningful when Measured is true; Unread leaves it at default.
        /// </summary>
        public readonly LayoutRect Rect;
        public readonly bool Drawn;
        public readonly bool Measured;
        /// <summary>
        /// A drawn, measured row with FullRow false still enters the band, but it makes the reading
        /// incomplete.
        /// </summary>
        public readonly bool FullRow;

        public HudObstacle(string name, LayoutRect rect, bool drawn, bool measured = true, bool fullRow = true)
        {
            Name = name;
            Rect = rect;
            Drawn = drawn;
            Measured = measured;
            FullRow = fullRow;
        }

        /// <summary>
        /// FullRow is true here, so an unread row is counted only as skipped and never as partial.
        /// </summary>
        public static HudObstacle Unread(string name, bool drawn)
        {
            return new HudObstacle(name, default, drawn, false, true);
        }

        public string Describe()
        {
            return Name + "=" + (Measured
                ? "(" + R(Rect.X) + "," + R(Rect.Y) + "," + R(Rect.Width) + "x" + R(Rect.Height) + ")"
                : "unread") + (Drawn ? string.Empty : "(hidden)");
        }

        /// <summary>
        /// Infinities also print as "NaN", so the text does not separate them from NaN.
        /// </summary>
        internal static string R(float value)
        {
            // Diagnostic strings only; culture does not matter for a rounded display value.
            return !float.IsFinite(value) ? "NaN" : value.ToString("0.##");
        }
    }

    /// <summary>
    /// The union of the drawn, measured inventory occupant rows this apply.
    /// Unmeasured rows do not contribute; every skipped row is counted for
    /// diagnostics.
    /// </summary>
    public readonly struct EquipmentBandReading
    {
        /// <summary>
        /// True only when at least one row went into Rect. An all-skipped reading is unmeasured but
        /// still carries its Skipped count.
        /// </summary>
        public readonly bool Measured;

        /// <summary>
        /// True iff at least one measured row was used and every drawn row read
        /// was measured, finite and a full row.
        /// </summary>
        public readonly bool Complete;
        public readonly LayoutRect Rect;
        public readonly int Used;
        public readonly int Skipped;

        public EquipmentBandReading(
            bool measured,
            bool complete,
            LayoutRect rect,
            int used,
            int skipped)
        {
            Measured = measured;
            Complete = complete;
            Rect = rect;
            Used = used;
            Skipped = skipped;
        }

        /// <summary>The band's diagnostic segment.</summary>
        public string Describe()
        {
            // Skipped is still reported so an all-skipped reading can be told apart from empty
            // input.
            if (!Measured)
            {
                return "band=none rows=0 skipped=" + Skipped;
            }
            return "band=(" + HudObstacle.R(Rect.X) + "," + HudObstacle.R(Rect.Y) + ","
                + HudObstacle.R(Rect.Width) + "x" + HudObstacle.R(Rect.Height) + ")"
                + " rows=" + Used + " skipped=" + Skipped
                + " complete=" + (Complete ? "yes" : "no");
        }

        /// <summary>
        /// Zero skipped, the same as the result for null input, empty input or an invalid screen
        /// size.
        /// </summary>
        public static readonly EquipmentBandReading None
            = new EquipmentBandReading(false, false, default, 0, 0);
    }

    /// <summary>
    /// Union of measured, drawn inventory occupant rectangles; the shared
    /// inventory-equipment band the impact placements must clear.
    /// </summary>
    public static class EquipmentBand
    {
        /// <summary>Only the first this many obstacles are read.</summary>
        public const int MaxObstacles = 12;

        /// <summary>
        /// Unions the drawn rows whose rects were measured, only the first
        /// <see cref="MaxObstacles"/> of them. A drawn row with no measured
        /// rect is skipped -- never a null region, never a guess -- and counted
        /// in the result. Malformed rects are ignored the same way.
        /// </summary>
        public static EquipmentBandReading Read(
            IReadOnlyList<HudObstacle> obstacles,
            float screenWidth,
            float screenHeight)
        {
            if (obstacles == null || obstacles.Count == 0)
            {
                return EquipmentBandReading.None;
            }
            if (!float.IsFinite(screenWidth) || !float.IsFinite(screenHeight)
                || screenWidth <= 0f || screenHeight <= 0f)
            {
                return EquipmentBandReading.None;
            }

            // These sentinels are always replaced, because a result is built from them only when
            // used > 0.
            float minX = float.MaxValue;
            float minY = float.MaxValue;
            float maxX = float.MinValue;
            float maxY = float.MinValue;
            int used = 0;
            int skipped = 0;
            bool complete = true;
            // Obstacles past MaxObstacles are neither used nor skipped, and they leave
            // completeness untouched.
            int count = Math.Min(obstacles.Count, MaxObstacles);
            for (int i = 0; i < count; i++)
            {
                HudObstacle obstacle = obstacles[i];
                // Hidden rows are ignored entirely: not used, not skipped, and no effect on
                // completeness.
                if (!obstacle.Drawn)
                {
                    continue;
                }
                if (!obstacle.Measured)
                {
                    skipped++;
                    complete = false;
                    continue;
                }
                if (!obstacle.FullRow)
                {
                    complete = false;
                }
                LayoutRect rect = obstacle.Rect;
                if (!float.IsFinite(rect.X) || !float.IsFinite(rect.Y)
                    || !float.IsFinite(rect.Width) || !float.IsFinite(rect.Height))
                {
                    skipped++;
                    complete = false;
                    continue;
                }
                // Rects of 1 px or less are skipped but, unlike unmeasured or non-finite rows, do
                // not make the reading incomplete.
                if (rect.Width <= 1f || rect.Height <= 1f)
                {
                    skipped++;
                    continue;
                }
                // Clipped to the screen. For example, X = -10 with width 50 becomes left 0 and
                // right 40.
                float left = Math.Max(0f, rect.X);
                float top = Math.Max(0f, rect.Y);
                float right = Math.Min(screenWidth, rect.Right);
                float bottom = Math.Min(screenHeight, rect.Bottom);
                // A row wholly off-screen is skipped without making the reading incomplete.
                if (right <= left || bottom <= top)
                {
                    skipped++;
                    continue;
                }
                if (left < minX) minX = left;
                if (top < minY) minY = top;
                if (right > maxX) maxX = right;
                if (bottom > maxY) maxY = bottom;
                used++;
            }

            // With nothing used the reading is unmeasured, even if no row made it incomplete.
            if (used == 0)
            {
                return new EquipmentBandReading(false, false, default, 0, skipped);
            }
            return new EquipmentBandReading(
                true,
                complete,
                new LayoutRect(minX, minY, maxX - minX, maxY - minY),
                used,
                skipped);
        }

        /// <summary>The smallest rect containing both.</summary>
        public static LayoutRect Union(LayoutRect a, LayoutRect b)
        {
            // No finiteness check is done here; a NaN coordinate carries into the result.
            float minX = Math.Min(a.X, b.X);
            float minY = Math.Min(a.Y, b.Y);
            return new LayoutRect(
                minX,
                minY,
                Math.Max(a.Right, b.Right) - minX,
                Math.Max(a.Bottom, b.Bottom) - minY);
        }
    }

    /// <summary>
    /// The screen-space rect the impact panel is put at, and which placement
    /// produced it.
    /// </summary>
    public readonly struct PanelPlacement
    {
        public readonly LayoutRect Rect;
        /// <summary>
        /// TryResolve and Proven treat the default Kind as "no placement chosen"; Name prints any
        /// unlisted value as "none".
        /// </summary>
        public readonly PanelPlacementKind Kind;

        /// <summary>
        /// Overlap area with the protected band, only meaningful for
        /// <see cref="PanelPlacementKind.LeastOverlap"/>; zero for the clear
        /// placements.
        /// </summary>
        public readonly float Overlap;

        public PanelPlacement(LayoutRect rect, PanelPlacementKind kind, float overlap)
        {
            Rect = rect;
            Kind = kind;
            Overlap = overlap;
        }

        public string Describe()
        {
            return "placement=" + Name(Kind) + " table="
                + "(" + HudObstacle.R(Rect.X) + "," + HudObstacle.R(Rect.Y) + ","
                + HudObstacle.R(Rect.Width) + "x" + HudObstacle.R(Rect.Height) + ")"
                + " overlap=" + HudObstacle.R(Overlap);
        }

        public static string Name(PanelPlacementKind kind)
        {
            switch (kind)
            {
                case PanelPlacementKind.BelowBand: return "below-band";
                case PanelPlacementKind.AboveBand: return "above-band";
                case PanelPlacementKind.BesideBand: return "beside-band";
                case PanelPlacementKind.LeastOverlap: return "least-overlap";
                default: return "none";
            }
        }
    }

    /// <summary>
    /// The inventory-equipment placement order: below the complete measured
    /// band, above it, beside it on the left, then least-overlap selection.
    /// Pure float math over measured rectangles -- no Unity calls, no live
    /// objects.
    /// </summary>
    public static class HudPlacement
    {
        /// <summary>Gap to the measured band.</summary>
        public const float Gap = 8f;

        /// <summary>
        /// Edge slack for the on-screen predicate, above float drift.
        /// </summary>
        private const float EdgeTolerance = 0.5f;

        /// <summary>
        /// Resolves the preferred inventory-equipment placement. Returns false
        /// when the inputs cannot be placed by this order at all (the caller
        /// then falls through to the fallback examination).
        /// </summary>
        /// <param name="complete">
        /// True when the band reading is complete. Only a complete reading
        /// authorizes the placement below the band.
        /// </param>
        /// <param name="band">
        /// The union of the measured, drawn rows (screen-space, top-left
        /// origin).
        /// </param>
        /// <param name="width">Panel width.</param>
        /// <param name="height">Panel height.</param>
        /// <param name="rightEdge">
        /// Right edge of the target region; the screen width when not finite.
        /// </param>
        /// <param name="gap">
        /// The clearance kept from the protected band; <see cref="Gap"/> when
        /// not finite or negative.
        /// </param>
        /// <param name="screenWidth">Full OnGUI screen width.</param>
        /// <param name="screenHeight">Full OnGUI screen height.</param>
        /// <param name="placement">The chosen placement on success.</param>
        public static bool TryResolve(
            LayoutRect band,
            bool complete,
            float width,
            float height,
            float rightEdge,
            float gap,
            float screenWidth,
            float screenHeight,
            out PanelPlacement placement)
        {
            // Every false return leaves placement at its default.
            placement = default;
            if (!float.IsFinite(width) || !float.IsFinite(height) || width <= 0f || height <= 0f)
            {
                return false;
            }
            if (!float.IsFinite(screenWidth) || !float.IsFinite(screenHeight)
                || screenWidth <= 0f || screenHeight <= 0f)
            {
                return false;
            }
            if (width > screenWidth || height > screenHeight)
            {
                // A panel the window is too small to hold cannot be placed
                // on-window at all; the caller falls to the fallback
                // examination.
                return false;
            }
            if (!float.IsFinite(gap) || gap < 0f)
            {
                gap = HudPlacement.Gap;
            }
            // Only a non-finite rightEdge is replaced. A finite one past the screen is kept, and
            // OnWindow then rejects both column candidates.
            if (!float.IsFinite(rightEdge))
            {
                rightEdge = screenWidth;
            }

            // Placement 1 needs the complete measured band; placement 2 is
            // tried either way.
            float columnX = rightEdge - width;
            if (complete)
            {
                // For example, a band with Y 600 and height 200 ends at 800; with gap 8 the panel
                // starts at y 808.
                LayoutRect below = new LayoutRect(columnX, band.Bottom + gap, width, height);
                // Clear holds by construction here, so OnWindow is the real test. For example, a
                // 300 px panel at y 808 ends at 1108, which fails on a 1080 screen.
                if (OnWindow(below, screenWidth, screenHeight) && Clear(below, band, gap))
                {
                    placement = new PanelPlacement(below, PanelPlacementKind.BelowBand, 0f);
                    return true;
                }
            }

            // Tried even for an incomplete band. Using the figures above, y is 600 - 8 - 300 =
            // 292.
            LayoutRect above = new LayoutRect(columnX, band.Y - gap - height, width, height);
            if (OnWindow(above, screenWidth, screenHeight) && Clear(above, band, gap))
            {
                placement = new PanelPlacement(above, PanelPlacementKind.AboveBand, 0f);
                return true;
            }

            // Placement 3: left of the band, top-aligned with it.
            float besideX = band.X - gap - width;
            // TryBeside clamps only y. An x left of the screen edge is not moved, so OnWindow
            // rejects it.
            if (TryBeside(besideX, band.Y, width, height, band, gap, screenWidth, screenHeight,
                out placement))
            {
                return true;
            }
            // Then left of the band with its bottom edge aligned.
            if (TryBeside(besideX, band.Bottom - height, width, height, band, gap,
                screenWidth, screenHeight, out placement))
            {
                return true;
            }

            // Placement 4: the candidate with the least band overlap, clamped
            // to the window, ties resolved by taking the first examined --
            // below, above, beside left at the band top. A candidate covered
            // completely by the band is rejected.
            float best = float.MaxValue;
            PanelPlacement chosen = default;
            // Only three candidates are weighed here; the bottom-aligned beside spot is not among
            // them. Each is clamped into the window before its overlap is taken.
            Consider(new LayoutRect(columnX, band.Bottom + gap, width, height),
                band, screenWidth, screenHeight, ref best, ref chosen);
            Consider(new LayoutRect(columnX, band.Y - gap - height, width, height),
                band, screenWidth, screenHeight, ref best, ref chosen);
            Consider(new LayoutRect(besideX, band.Y, width, height),
                band, screenWidth, screenHeight, ref best, ref chosen);
            // Reached only when every candidate's overlap was non-finite.
            if (chosen.Kind == default(PanelPlacementKind))
            {
                return false;
            }
            // Overlap equal to the panel area means the band covers the panel completely. For
            // example, a 300x200 panel with overlap 60000 is rejected.
            if (chosen.Overlap >= width * height)
            {
                return false;
            }
            placement = chosen;
            return true;
        }

        /// <summary>
        /// True iff the band reading was complete and a placement was chosen.
        /// </summary>
        public static bool Proven(PanelPlacement placement, bool complete)
        {
            // Requires a complete reading even when the chosen placement did not depend on one
            // (above, beside or least-overlap).
            return complete
                && placement.Kind != default(PanelPlacementKind);
        }

        /// <summary>
        /// Placement beside the band: at &lt;paramref name="x"/&gt; and
        /// &lt;paramref name="y"/&gt; clamped into the window. Only an
        /// on-window rect that keeps the gap from the band is accepted.
        /// </summary>
        private static bool TryBeside(
            float x,
            float y,
            float width,
            float height,
            LayoutRect band,
            float gap,
            float screenWidth,
            float screenHeight,
            out PanelPlacement placement)
        {
            placement = default;
            LayoutRect rect = new LayoutRect(
                x,
                HudPlacement.Clamp(y, 0f, screenHeight - height),
                width,
                height);
            if (!OnWindow(rect, screenWidth, screenHeight) || !Clear(rect, band, gap))
            {
                return false;
            }
            placement = new PanelPlacement(rect, PanelPlacementKind.BesideBand, 0f);
            return true;
        }

        /// <summary>
        /// Folds one examined placement-4 candidate into the running
        /// least-overlap choice. Strictly less than gives the ties the order
        /// they are examined in.
        /// </summary>
        private static void Consider(
            LayoutRect candidate,
            LayoutRect band,
            float screenWidth,
            float screenHeight,
            ref float best,
            ref PanelPlacement chosen)
        {
            LayoutRect rect = HudPlacement.ClampInto(candidate, screenWidth, screenHeight);
            float overlap = HudPlacement.Area(rect, band);
            // Strict "greater or equal" makes an equal later candidate lose, so ties keep the
            // first one examined.
            if (!float.IsFinite(overlap) || overlap >= best)
            {
                return;
            }
            best = overlap;
            chosen = new PanelPlacement(rect, PanelPlacementKind.LeastOverlap, overlap);
        }

        /// <summary>
        /// True iff &lt;paramref name="rect"/&gt; is fully inside the window
        /// (within &lt;see cref="EdgeTolerance"/&gt;).
        /// </summary>
        public static bool OnWindow(LayoutRect rect, float screenWidth, float screenHeight)
        {
            // Tolerance example: X = -0.4 passes and -0.6 fails. A NaN Right or Bottom fails its
            // comparison, so it is rejected too.
            return float.IsFinite(rect.X) && float.IsFinite(rect.Y)
                && rect.X >= -EdgeTolerance
                && rect.Y >= -EdgeTolerance
                && rect.Right <= screenWidth + EdgeTolerance
                && rect.Bottom <= screenHeight + EdgeTolerance;
        }

        /// <summary>
        /// True iff &lt;paramref name="rect"/&gt; keeps &lt;paramref name="gap"/&gt;
        /// of clearance from &lt;paramref name="band"/&gt; horizontally or
        /// vertically.
        /// </summary>
        public static bool Clear(LayoutRect rect, LayoutRect band, float gap)
        {
            // Any one axis of separation is enough. With a band bottom of 800 and gap 8, y 808
            // clears the band and y 807 does not, unless another axis separates them.
            return rect.Y >= band.Bottom + gap
                || rect.Bottom <= band.Y - gap
                || rect.X >= band.Right + gap
                || rect.Right <= band.X - gap;
        }

        /// <summary>Overlap area of two rects, 0 when they are disjoint.</summary>
        public static float Area(LayoutRect rect, LayoutRect band)
        {
            float left = Math.Max(rect.X, band.X);
            float top = Math.Max(rect.Y, band.Y);
            float right = Math.Min(rect.Right, band.Right);
            float bottom = Math.Min(rect.Bottom, band.Bottom);
            float width = right - left;
            float height = bottom - top;
            // Touching edges give zero width, so the overlap is 0. A NaN edge fails the comparison
            // and also gives 0.
            return width > 0f && height > 0f ? width * height : 0f;
        }

        /// <summary>Clamps an origin so the whole rect lands inside the window.</summary>
        public static LayoutRect ClampInto(LayoutRect rect, float screenWidth, float screenHeight)
        {
            // Max(0, ...) keeps the range valid when the rect is wider than the window; the origin
            // then lands at 0.
            float x = HudPlacement.Clamp(
                rect.X,
                0f,
                Math.Max(0f, screenWidth - rect.Width));
            float y = HudPlacement.Clamp(
                rect.Y,
                0f,
                Math.Max(0f, screenHeight - rect.Height));
            return new LayoutRect(x, y, rect.Width, rect.Height);
        }

        private static float Clamp(float value, float low, float high)
        {
            // Both NaN and positive infinity go to low, not high.
            if (!float.IsFinite(value))
            {
                return low;
            }
            return value < low ? low : (value > high ? high : value);
        }
    }

    /// <summary>
    /// Measured-rect stabilization for the inventory equipment band. This type
    /// keeps a committed measured rect until two consecutive agreeing shrink
    /// samples arrive, while adopting expansions immediately.
    /// </summary>
    public sealed class EquipmentBandWatch
    {
        /// <summary>Samples must land within this many pixels of the prior candidate.</summary>
        public const float Hysteresis = 2f;

        /// <summary>Consecutive agreeing shrink samples required before committing one.</summary>
        public const int ShrinkSamples = 2;

        private bool _has;
        private LayoutRect _committed;
        private bool _complete;
        private LayoutRect _candidate;
        /// <summary>
        /// _candidate and _agree only describe a pending shrink. Every non-shrink path resets them.
        /// </summary>
        private int _agree;

        /// <summary>True once a measured reading was committed.</summary>
        public bool Has
        {
            get { return _has; }
        }

        /// <summary>The committed (stable) measured rect for placement.</summary>
        public LayoutRect Committed
        {
            get { return _committed; }
        }

        /// <summary>
        /// The committed band's own completeness verdict, carried so the
        /// fallback line does not have to re-derive it.
        /// </summary>
        public bool Complete
        {
            get { return _complete; }
        }

        /// <summary>Forgets the committed band (new impact event).</summary>
        public void Restart()
        {
            _has = false;
            _committed = default;
            _complete = false;
            _candidate = default;
            _agree = 0;
        }

        /// <summary>
        /// Folds one sample into the committed band. Returns true when the
        /// committed rect changed (caller should re-place).
        /// </summary>
        public bool Observe(EquipmentBandReading reading)
        {
            // An unmeasured reading keeps the committed rect but drops its completeness.
            if (!reading.Measured)
            {
                _complete = false;
                return false;
            }

            LayoutRect sample = reading.Rect;
            // The first measured reading is committed at once, with no agreement needed.
            if (!_has)
            {
                _has = true;
                _committed = sample;
                _complete = reading.Complete;
                _candidate = default;
                _agree = 0;
                return true;
            }

            // Grew is checked before Shrank. A sample that grows one edge while shrinking another
            // is merged as growth.
            if (Grew(sample, _committed))
            {
                // Keep the union rather than replacing the committed band with
                // a partial sample.
                _committed = Union(_committed, sample);
                // Growth can only keep or lose completeness. It is regained through a same-extent
                // sample or a committed shrink.
                _complete = _complete && reading.Complete;
                _candidate = default;
                _agree = 0;
                return true;
            }
            // Shrank ignores the top edge. A sample whose top only moved down lands here, and
            // the committed rect keeps its old top.
            if (!Shrank(sample, _committed))
            {
                // Same extent; completeness may still improve.
                _complete = reading.Complete;
                _candidate = default;
                _agree = 0;
                return false;
            }

            // An incomplete shrink sample clears completeness; the next
            // agreeing samples commit their own verdict.
            _complete = _complete && reading.Complete;

            // Strict shrink: need stable repeats.
            if (_agree > 0 && Within(_candidate, sample))
            {
                _agree++;
            }
            else
            {
                _candidate = sample;
                _agree = 1;
            }
            // With ShrinkSamples 2, the first shrink sample only becomes the candidate and the
            // second agreeing sample commits.
            if (_agree < ShrinkSamples)
            {
                return false;
            }

            // Commits the latest sample, not the first candidate, and takes that sample's own
            // completeness.
            _committed = sample;
            _complete = reading.Complete;
            _candidate = default;
            _agree = 0;
            return true;
        }

        private static bool Grew(LayoutRect measured, LayoutRect committed)
        {
            return measured.Bottom > committed.Bottom + Hysteresis
                || measured.Y < committed.Y - Hysteresis
                || measured.X < committed.X - Hysteresis
                || measured.Right > committed.Right + Hysteresis;
        }

        private static bool Shrank(LayoutRect measured, LayoutRect committed)
        {
            return measured.Bottom < committed.Bottom - Hysteresis
                || measured.X > committed.X + Hysteresis
                || measured.Right < committed.Right - Hysteresis;
        }

        private static bool Within(LayoutRect a, LayoutRect b)
        {
            return Math.Abs(a.X - b.X) <= Hysteresis
                && Math.Abs(a.Y - b.Y) <= Hysteresis
                && Math.Abs(a.Width - b.Width) <= Hysteresis
                && Math.Abs(a.Height - b.Height) <= Hysteresis;
        }

        private static LayoutRect Union(LayoutRect a, LayoutRect b)
        {
            float x = Math.Min(a.X, b.X);
            float y = Math.Min(a.Y, b.Y);
            return new LayoutRect(
                x,
                y,
                Math.Max(a.Right, b.Right) - x,
                Math.Max(a.Bottom, b.Bottom) - y);
        }
    }

    /// <summary>
    /// Checks whether the panel's existing fallback anchor clears the
    /// inventory-equipment band.
    /// </summary>
    public static class HudFallback
    {
        /// <summary>
        /// Returns true iff the fallback rect avoids the equipment band.
        /// </summary>
        /// <param name="fallback">The fallback rect.</param>
        /// <param name="columnMeasured">
        /// True when the column was measured; false means there is nothing to
        /// test against the band.
        /// </param>
        /// <param name="band">
        /// The union of the measured, drawn inventory-equipment rows; ignored
        /// when <paramref name="columnMeasured"/> is false.
        /// </param>
        /// <param name="overlap">
        /// The overlap area with the band when it was computed; zero otherwise.
        /// </param>
        /// <returns>
        /// True when the panel may draw at its existing fallback anchor; false
        /// when a measured column overlaps the equipment band, or when a
        /// measured column is incomplete.
        /// </returns>
        public static bool Clear(LayoutRect fallback, bool columnMeasured, LayoutRect band, out float overlap)
        {
            // This overload treats a measured column as complete.
            return Clear(fallback, columnMeasured, columnMeasured, band, out overlap);
        }

        public static bool Clear(
            LayoutRect fallback,
            bool columnMeasured,
            bool columnComplete,
            LayoutRect band,
            out float overlap)
        {
            overlap = 0f;
            if (!columnMeasured)
            {
                // Nothing to test, so the fallback passes with zero overlap.
                return true;
            }
            if (!columnComplete)
            {
                // Returns false with overlap still zero. Zero overlap therefore does not mean
                // clear on this path.
                return false;
            }

            if (!float.IsFinite(fallback.Width) || !float.IsFinite(fallback.Height))
            {
                // A fallback of non-finite size passes with zero overlap.
                return true;
            }
            // X and Y are not checked; a NaN edge makes Area return 0, which passes.
            overlap = HudPlacement.Area(fallback, band);
            return overlap <= 0f;
        }
    }

    /// <summary>
    /// Finds a spot for the panel in the right column that overlaps no
    /// measured obstacle: the preferred row, below the measured rows, above
    /// them, then rows from the top margin down; otherwise the least-covered
    /// of those candidates. Pure float math over measured rectangles, no
    /// Unity call.
    /// </summary>
    public static class HudFallbackSpot
    {
        /// <summary>The fixed 24 px margin.</summary>
        public const float Margin = 24f;

        /// <summary>The fixed 8 px clearance.</summary>
        public const float Gap = 8f;

        /// <summary>
        /// How many right-column rows are examined.
        /// </summary>
        public const int ScanRows = 16;

        /// <summary>
        /// The margin, reduced so the panel still fits the screen; zero for
        /// non-finite input.
        /// </summary>
        public static float EffectiveMargin(
            float width,
            float height,
            float screenWidth,
            float screenHeight)
        {
            if (!float.IsFinite(width)
                || !float.IsFinite(height)
                || !float.IsFinite(screenWidth)
                || !float.IsFinite(screenHeight))
            {
                return 0f;
            }
            // For example, a 300x1060 panel on 1920x1080 gives (1080 - 1060) / 2 = 10, so the
            // margin is 10 rather than 24.
            float margin = Math.Min(
                Margin,
                Math.Min((screenWidth - width) * 0.5f, (screenHeight - height) * 0.5f));
            return margin > 0f ? margin : 0f;
        }

        /// <summary>
        /// Resolves the fallback spot. The reason is "right-row",
        /// "below-measured", "above-measured", "right-column" or
        /// "least-overlap" on success, and "none" otherwise.
        /// </summary>
        /// <param name="measured">
        /// Drawn obstacles whose rects were measured, screen space. Null or
        /// empty means nothing to overlap.
        /// </param>
        public static bool TryResolve(
            float preferredY,
            IReadOnlyList<LayoutRect> measured,
            float width,
            float height,
            float screenWidth,
            float screenHeight,
            out LayoutRect rect,
            out string reason,
            out float overlap)
        {
            rect = default;
            reason = "none";
            overlap = 0f;

            if (!float.IsFinite(width) || !float.IsFinite(height) || width <= 0f || height <= 0f)
            {
                return false;
            }
            if (!float.IsFinite(screenWidth) || !float.IsFinite(screenHeight)
                || screenWidth <= 0f || screenHeight <= 0f)
            {
                return false;
            }
            if (width > screenWidth || height > screenHeight)
            {
                return false;
            }

            float margin = EffectiveMargin(width, height, screenWidth, screenHeight);
            // The x that right-aligns the panel inside the margin. For example, 1920 - 300 - 24 =
            // 1596.
            float horizontalRange = Math.Max(0f, screenWidth - width - margin);
            float minimum = margin;
            // Kept at least minimum so the clamp range [minimum, verticalRange] is never inverted.
            // For example, 1080 - 200 - 24 = 856.
            float verticalRange = Math.Max(minimum, screenHeight - height - margin);

            float rowX = horizontalRange;

            // The row at the right edge on the configured y, examined first.
            LayoutRect fallback = new LayoutRect(rowX, Clamp(preferredY, minimum, verticalRange), width, height);
            if (ClearOf(fallback, measured))
            {
                rect = fallback;
                reason = "right-row";
                return true;
            }

            // Below every measured row, then above them, in the same column.
            float measuredBottom = BottomOf(measured);
            float measuredTop = TopOf(measured);
            if (float.IsFinite(measuredBottom))
            {
                LayoutRect belowMeasured = new LayoutRect(
                    rowX,
                    Clamp(measuredBottom + Gap, minimum, verticalRange),
                    width,
                    height);
                if (ClearOf(belowMeasured, measured))
                {
                    rect = belowMeasured;
                    reason = "below-measured";
                    return true;
                }
            }
            if (float.IsFinite(measuredTop))
            {
                LayoutRect aboveMeasured = new LayoutRect(
                    rowX,
                    Clamp(measuredTop - Gap - height, minimum, verticalRange),
                    width,
                    height);
                if (ClearOf(aboveMeasured, measured))
                {
                    rect = aboveMeasured;
                    reason = "above-measured";
                    return true;
                }
            }

            // The right-column rows from the top margin downwards.
            float pitch = height + Gap;
            for (int row = 0; row < ScanRows; row++)
            {
                float y = minimum + row * pitch;
                if (y > verticalRange)
                {
                    break;
                }
                LayoutRect candidate = new LayoutRect(rowX, y, width, height);
                if (ClearOf(candidate, measured))
                {
                    rect = candidate;
                    reason = "right-column";
                    return true;
                }
            }

            // The least-covered of every candidate above, ties keeping the
            // order they were examined in.
            float best = float.MaxValue;
            LayoutRect chosen = default;
            Consider(fallback, measured, ref best, ref chosen);
            if (float.IsFinite(measuredBottom))
            {
                Consider(new LayoutRect(rowX, Clamp(measuredBottom + Gap, minimum, verticalRange), width, height),
                    measured, ref best, ref chosen);
            }
            if (float.IsFinite(measuredTop))
            {
                Consider(new LayoutRect(rowX, Clamp(measuredTop - Gap - height, minimum, verticalRange), width, height),
                    measured, ref best, ref chosen);
            }
            for (int row = 0; row < ScanRows; row++)
            {
                float y = minimum + row * pitch;
                if (y > verticalRange)
                {
                    break;
                }
                Consider(new LayoutRect(rowX, y, width, height), measured, ref best, ref chosen);
            }

            // The fallback candidate is always weighed, so this is reached only when every
            // coverage came out non-finite.
            if (best == float.MaxValue)
            {
                return false;
            }

            rect = chosen;
            overlap = best;
            reason = "least-overlap";
            return true;
        }

        /// <summary>
        /// True iff &lt;paramref name="rect"/&gt; overlaps none of the
        /// measured obstacles. An empty/null list (nothing measured) counts
        /// as clear. Delegates to HudPlacement.Area as the single source of
        /// the overlap rule.
        /// </summary>
        private static bool ClearOf(LayoutRect rect, IReadOnlyList<LayoutRect> measured)
        {
            if (measured == null)
            {
                return true;
            }
            for (int i = 0; i < measured.Count; i++)
            {
                LayoutRect obstacle = measured[i];
                // Obstacles are not clipped to the screen here, unlike in EquipmentBand.Read.
                if (Usable(obstacle) && HudPlacement.Area(rect, obstacle) > 0f)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The total overlap area of &lt;paramref name="rect"/&gt; with
        /// &lt;paramref name="measured"/&gt;, used for the least-overlap
        /// choice inside <see cref="TryResolve"/>. Same
        /// <see cref="HudPlacement.Area"/> rule as every other overlap
        /// measurement.
        /// </summary>
        private static float Coverage(LayoutRect rect, IReadOnlyList<LayoutRect> measured)
        {
            if (measured == null)
            {
                return 0f;
            }
            float total = 0f;
            for (int i = 0; i < measured.Count; i++)
            {
                LayoutRect obstacle = measured[i];
                if (Usable(obstacle))
                {
                    // Overlaps are summed per obstacle, so an area shared by two obstacles counts
                    // twice.
                    total += HudPlacement.Area(rect, obstacle);
                }
            }
            return total;
        }

        private static void Consider(
            LayoutRect candidate,
            IReadOnlyList<LayoutRect> measured,
            ref float best,
            ref LayoutRect chosen)
        {
            float overlap = Coverage(candidate, measured);
            if (!float.IsFinite(overlap) || overlap >= best)
            {
                return;
            }
            best = overlap;
            chosen = candidate;
        }

        private static float TopOf(IReadOnlyList<LayoutRect> measured)
        {
            float bestY = float.NaN;
            if (measured == null)
            {
                return bestY;
            }
            for (int i = 0; i < measured.Count; i++)
            {
                LayoutRect obstacle = measured[i];
                // The first usable obstacle seeds bestY, because NaN is not finite.
                if (Usable(obstacle) && (float.IsFinite(bestY) is false || obstacle.Y < bestY))
                {
                    bestY = obstacle.Y;
                }
            }
            return bestY;
        }

        /// <summary>
        /// The lowest bottom edge among the usable measured rows, NaN when
        /// the list is empty or nothing in it could be measured.
        /// </summary>
        private static float BottomOf(IReadOnlyList<LayoutRect> measured)
        {
            float bestY = float.NaN;
            if (measured == null)
            {
                return bestY;
            }
            for (int i = 0; i < measured.Count; i++)
            {
                LayoutRect obstacle = measured[i];
                if (Usable(obstacle) && (float.IsFinite(bestY) is false || obstacle.Bottom > bestY))
                {
                    bestY = obstacle.Bottom;
                }
            }
            return bestY;
        }

        private static bool Usable(LayoutRect rect)
        {
            // The >1 px rule matches the one EquipmentBand.Read uses to skip thin rects.
            return float.IsFinite(rect.X)
                && float.IsFinite(rect.Y)
                && float.IsFinite(rect.Width)
                && float.IsFinite(rect.Height)
                && rect.Width > 1f
                && rect.Height > 1f;
        }

        /// <summary>
        /// Clamps &lt;paramref name="value"/&gt; into [low, high]. NaN and
        /// infinities fall through to <paramref name="low"/>.
        /// </summary>
        private static float Clamp(float value, float low, float high)
        {
            if (!float.IsFinite(value))
            {
                return low;
            }
            return value < low ? low : (value > high ? high : value);
        }
    }
}
