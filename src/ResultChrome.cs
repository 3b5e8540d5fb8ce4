namespace SelroTra.GTFOCombatPanel;

/// <summary>Placement, hit testing and header planning for the result-screen toggle and its header band.</summary>
public static class ResultChromeLayout
{
    /// <summary>Minimum room, in ems of the header font, for the full title.</summary>
    public const float TitleMinGlyphs = 4f;

    /// <summary>True for a point inside the rectangle's half-open extent. A zero-area band contains nothing.</summary>
    public static bool Inside(LayoutRect rect, float x, float y)
    {
        // Half-open: a point on Right or Bottom lies outside, so two rects sharing an edge never
        // both claim it. NaN coordinates also fail.
        return rect.Width > 0f && rect.Height > 0f && x >= rect.X && x < rect.Right && y >= rect.Y && y < rect.Bottom;
    }

    /// <summary>The plate's band after the header grows it upward — the grid plus the header's own rows.</summary>
    public static LayoutRect BoardOf(LayoutRect grid, ResultChromeMetrics metrics)
    {
        // Example: a grid at Y 200 and height 300 with a 40 px header gives Y 160 and height 340.
        return new LayoutRect(grid.X, grid.Y - metrics.HeaderHeight, grid.Width, grid.Height + metrics.HeaderHeight);
    }

    /// <summary>The extra clearance the committed toggle keeps from other elements: 12 px at the metrics'
    /// scale, never less than 8.</summary>
    public static float CommitClearance(ResultChromeMetrics metrics)
    {
        // Zero, negative, NaN or infinite scales fall back to 1. Scale 2 gives 24 px; scale 0.5
        // gives 6, which is raised to 8.
        float scale = metrics.Scale > 0f && System.Single.IsFinite(metrics.Scale) ? metrics.Scale : 1f;
        float clearance = 12f * scale;
        return clearance < 8f ? 8f : clearance;
    }

    /// <summary>How much overlap is ignored when a placed toggle is re-measured: 8 px at the metrics' scale,
    /// never less than 6. <see cref="Conflicts"/> discounts this much.</summary>
    public static float ConflictTolerance(ResultChromeMetrics metrics)
    {
        // Scale 0.5 gives 4, which is raised to 6; scale 1.5 gives 12.
        float scale = metrics.Scale > 0f && System.Single.IsFinite(metrics.Scale) ? metrics.Scale : 1f;
        float tolerance = 8f * scale;
        return tolerance < 6f ? 6f : tolerance;
    }

    /// <summary>Places the toggle left of the measured anchor, its bottom edge level with the anchor's, stepping
    /// further left by one button width plus a gap when an obstacle is in the way. Returns the reason for the
    /// placement, or for the failure when nothing fits.</summary>
    public static bool TryToggle(
        LayoutRect anchor, System.Collections.Generic.IReadOnlyList<LayoutRect> obstacles,
        float screenWidth, float screenHeight, ResultChromeMetrics metrics,
        out LayoutRect rect, out string why, float clearance = 0f)
    {
        rect = default;
        why = string.Empty;
        // The comparisons are negated so that a NaN width or height also fails.
        if (!(anchor.Width > 0f && anchor.Height > 0f) || !System.Single.IsFinite(anchor.X) || !System.Single.IsFinite(anchor.Y))
        {
            why = "anchor-unmeasurable";
            return false;
        }

        metrics.ToggleBox(anchor.Height, out float width, out float height);
        if (!(width > 0f) || !(height > 0f) || !System.Single.IsFinite(screenWidth) || !System.Single.IsFinite(screenHeight))
        {
            why = "unmeasurable";
            return false;
        }

        // The bottom edges are aligned. An anchor with Bottom 120 and a 36 px button gives a top
        // of 84.
        float top = anchor.Bottom - height;
        // The fallback still keeps 8 px from the top edge: an anchor at Y 4 gives a top of 8. A
        // button taller than the anchor then reaches below the anchor's bottom.
        if (top < 8f)
        {
            // Too close to the top edge: start at the anchor's own top instead.
            top = System.Math.Max(8f, anchor.Y);
        }

        // Checked once for all candidates, because every candidate shares this top.
        if (top + height > screenHeight - 8f)
        {
            why = "off-screen-bottom";
            return false;
        }

        // A negative or non-finite clearance is treated as none.
        if (!System.Single.IsFinite(clearance) || clearance < 0f)
        {
            clearance = 0f;
        }

        // With ToggleGap 6 and clearance 12 the gap is 18. A 40 px button then steps by 58, so an
        // anchor at X 400 yields candidates at 342, 284 and 226.
        float gap = metrics.ToggleGap + clearance;
        float step = width + gap;
        // Candidate 0 sits just left of the anchor; 1 and 2 step further left by one width plus a gap.
        for (int k = 0; k < 3; k++)
        {
            float left = anchor.X - gap - width - step * k;
            // Each later candidate lies further left. Once one falls within 8 px of the left edge,
            // none after it can fit.
            if (left < 8f)
            {
                why = k == 0 ? "no-room-left" : "no-gap-left";
                break;
            }

            LayoutRect candidate = new(left, top, width, height);
            bool hit = false;
            if (obstacles is not null)
            {
                for (int i = 0; i < obstacles.Count; i++)
                {
                    LayoutRect other = obstacles[i];
                    // Zero-size obstacles are skipped, so unmeasured elements never block a
                    // placement.
                    if (other.Width > 0f && other.Height > 0f && candidate.Overlaps(other, gap))
                    {
                        hit = true;
                        break;
                    }
                }
            }

            if (hit)
            {
                // This remains the failure reason when all three candidates hit obstacles.
                why = "obstacle";
                continue;
            }

            rect = candidate;
            why = k == 0 ? "beside-anchor" : "stepped-aside";
            return true;
        }

        if (why.Length == 0)
        {
            why = "no-room";
        }

        return false;
    }

    // ---- the button's states ----

    /// <summary>Pure per-state colours — <see cref="ResultChromeVisual.Idle"/> is the committed window,
    /// <see cref="ResultChromeVisual.Hover"/> the cursor over it, <see cref="ResultChromeVisual.Pressed"/>
    /// the held mouse.</summary>
    public static void Visuals(ResultChromeVisual state, out ResultInk fill, out ResultInk ink)
    {
        switch (state)
        {
            case ResultChromeVisual.Hover:
                fill = ResultChromeTheme.AccentHover;
                ink = ResultChromeTheme.Accent;
                return;
            case ResultChromeVisual.Pressed:
                fill = ResultChromeTheme.AccentPressed;
                ink = ResultChromeTheme.Accent;
                return;
            // Every other state, including any unlisted value, gets the idle colours.
            default:
                fill = ResultChromeTheme.AccentIdle;
                ink = ResultChromeTheme.Ivory;
                return;
        }
    }

    // ---- input ----

    /// <summary>Which visual state the cursor puts the committed toggle in. Only a fresh rect under a valid
    /// pointer lights up; a press that began inside shows as pressed.</summary>
    public static ResultChromeVisual Visual(
        ResultChromeInputGate gate, LayoutRect rect, bool rectFresh, bool pointerValid, float pointerX, float pointerY)
    {
        if (!rectFresh || !pointerValid)
        {
            return ResultChromeVisual.Idle;
        }

        if (!Inside(rect, pointerX, pointerY))
        {
            return ResultChromeVisual.Idle;
        }

        // PressInside needs the button still down. A quick click that ended within one poll shows
        // as hover, not pressed.
        return gate is not null && gate.PressInside ? ResultChromeVisual.Pressed : ResultChromeVisual.Hover;
    }

    // ---- result header ----

    /// <summary>The board header band's layout: the band, its top rule, the title, the key hint, an optional
    /// figure after the title and the toggle when it lies on the band.</summary>
    public struct ResultChromeHeaderPlan
    {
        public LayoutRect Band;
        public LayoutRect Rule;
        public LayoutRect Title;
        public LayoutRect Hint;
        public LayoutRect Figure;

        /// <summary>The toggle's rect; valid only when <see cref="HasToggle"/>.</summary>
        public LayoutRect Toggle;
        public bool HasTitle;
        public bool HasHint;
        public bool HasFigure;
        public bool HasToggle;
        public string TitleLabel;
        public string FigureLabel;
        public string Yield;
        public bool Drawn => Band.Width > 0f && Band.Height > 0f;

        /// <summary>Band plus rect inventory for the diagnostics log: each rect as (x, y, w×h); "none" marks
        /// anything that was not placed.</summary>
        public string Describe()
        {
            return "band=" + RectText(Band) + ", rule=" + RectText(Rule) + ", title=" + RectText(Title)
                 + ", hint=" + RectText(Hint) + ", figure=" + RectText(Figure)
                 + ", yielded=" + (string.IsNullOrEmpty(Yield) ? "none" : Yield);
        }

        private static string RectText(LayoutRect rect)
        {
            // A rect with zero or negative size prints "none", even when it was assigned.
            return rect.Width > 0f && rect.Height > 0f
                ? "(" + rect.X.ToString("0") + "," + rect.Y.ToString("0") + "," + rect.Width.ToString("0")
                  + "x" + rect.Height.ToString("0") + ")"
                : "none";
        }
    }

    /// <summary>Approximate text advance in ems: ideographs and kana 1.0, space 0.30, everything else 0.56.</summary>
    public static float TextEm(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return 0f;
        }

        float em = 0f;
        // Example: "AB C" is 0.56 + 0.56 + 0.30 + 0.56 = 1.98 em, about 40 px at a 20 px font.
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == ' ')
            {
                em += 0.30f;
            }
            else if (c >= '\u2E80')
            {
                // Every UTF-16 unit at or above U+2E80 counts as 1.0. That includes each half of a
                // surrogate pair, so a character outside the Basic Multilingual Plane counts 2.0.
                em += 1.0f;
            }
            else
            {
                em += 0.56f;
            }
        }

        return em;
    }

    /// <summary>True when the slot is usable, lies within the band horizontally (half a pixel of slack) and
    /// overlaps it vertically.</summary>
    public static bool OnBand(LayoutRect band, LayoutRect slot)
    {
        return ResultChromeSlot.Usable(slot) && slot.X >= band.X - 0.5f && slot.Right <= band.Right + 0.5f
               && slot.Y < band.Bottom && slot.Bottom > band.Y;
    }

    /// <summary>Picks the full title when it fits and the room holds <see cref="TitleMinGlyphs"/> ems, else the
    /// short title when that fits.</summary>
    public static bool TitleFits(float room, ResultChromeMetrics metrics, out string label, out float ink)
    {
        label = null;
        ink = 0f;
        // The comparisons are negated so that NaN room or font fails.
        if (!(room > 0f) || !(metrics.HeaderFont > 0f))
        {
            return false;
        }

        float fullInk = TextEm(ResultChromeTheme.TitleLabel) * metrics.HeaderFont;
        // The full title also needs at least TitleMinGlyphs ems of room, 80 px at a 20 px header
        // font, even when its own text is shorter. The short title has no such minimum.
        if (fullInk > 0f && fullInk <= room && room >= TitleMinGlyphs * metrics.HeaderFont)
        {
            label = ResultChromeTheme.TitleLabel;
            ink = fullInk;
            return true;
        }

        float shortInk = TextEm(ResultChromeTheme.ShortTitleLabel) * metrics.HeaderFont;
        if (shortInk > 0f && shortInk <= room)
        {
            label = ResultChromeTheme.ShortTitleLabel;
            ink = shortInk;
            return true;
        }

        return false;
    }

    /// <summary>True when the text's measured width at the given font fits the room.</summary>
    public static bool TextFits(string text, float fontPixels, float room, out float ink)
    {
        ink = 0f;
        if (string.IsNullOrEmpty(text) || !(fontPixels > 0f) || !(room > 0f))
        {
            return false;
        }

        float measured = TextEm(text) * fontPixels;
        if (!(measured > 0f) || measured > room)
        {
            return false;
        }

        ink = measured;
        return true;
    }

    /// <summary>Lays out the header band: a rule along its top, the key hint at the right, the title (full or
    /// short) at the left and an optional figure after the title, all left of the toggle when it lies on the
    /// band. Yield reports what did not fit.</summary>
    public static ResultChromeHeaderPlan PlanHeader(
        LayoutRect band, ResultChromeMetrics metrics, LayoutRect toggle, bool hasToggle, string figure = null)
    {
        // Band stays empty here, so Drawn is false and Yield is "no-band".
        ResultChromeHeaderPlan plan = new() { Yield = "no-band" };
        if (!ResultChromeSlot.Usable(band) || !(metrics.HeaderHeight > 0f))
        {
            return plan;
        }

        plan.Band = band;
        plan.Yield = "none";
        float pad = 5f;
        // The 2 px rule only appears when the band is taller than the rule plus one pad, which is
        // 7 px.
        if (band.Height > 2f + pad)
        {
            plan.Rule = new LayoutRect(band.X, band.Y, band.Width, 2f);
        }

        if (hasToggle && OnBand(band, toggle))
        {
            plan.Toggle = toggle;
            plan.HasToggle = true;
        }

        float right = band.Right - pad;
        if (plan.HasToggle)
        {
            // Example: a band from X 100 to 700 and a toggle at X 640 with a 6 px gap give a right
            // limit of min(695, 634) = 634.
            right = System.Math.Min(right, plan.Toggle.X - metrics.ToggleGap);
        }

        float left = band.X + pad;
        float room = right - left;
        // Text boxes span the band minus a pad above and below, at least 1 px; a 40 px band gives
        // 30.
        float tallFace = System.Math.Max(1f, band.Height - pad * 2f);
        if (!(room > 0f))
        {
            // Rule and toggle stay set, and Yield reports both texts as dropped.
            plan.Yield = "hint+title";
            return plan;
        }

        bool hintFits = true;
        float reserved = room;
        if (TextFits(ResultChromeTheme.KeyHintLabel, metrics.HeaderHintFont, room, out float hintInk))
        {
            // The hint is right-aligned against the right limit.
            plan.Hint = new LayoutRect(right - hintInk, band.Y + pad, hintInk, tallFace);
            plan.HasHint = plan.Hint.Width > 0f && plan.Hint.Height > 0f;
            if (plan.HasHint)
            {
                // hintFits is cleared once the hint is placed, so a "hint" entry in Yield marks a
                // hint that was not placed. When the hint is skipped, the title may use the whole
                // room.
                hintFits = false;
                // The title is measured against what is left after the hint and a 6 px gap.
                reserved = room - hintInk - 6f;
            }
        }

        bool going = false;
        bool short_ = false;
        if (TitleFits(reserved, metrics, out string label, out float titleInk))
        {
            plan.Title = new LayoutRect(left, band.Y + pad, titleInk, tallFace);
            plan.HasTitle = plan.Title.Width > 0f;
            plan.TitleLabel = plan.HasTitle ? label : null;
            going = plan.HasTitle && label == ResultChromeTheme.TitleLabel;
            short_ = plan.HasTitle && !going;
        }

        // Yield with no title: "hint+title" if the hint was not placed, else "title". With a
        // title: "hint" if the hint was not placed, else "short-title" or "none". The figure never
        // changes Yield.
        plan.Yield = !plan.HasTitle
            ? (hintFits ? "hint+title" : "title")
            : (hintFits ? "hint" : short_ ? "short-title" : "none");

        // The figure after the title yields rather than running up behind the key hint.
        if (!string.IsNullOrEmpty(figure) && plan.HasTitle)
        {
            // The figure starts 6 px after the title. It must end 6 px before the hint, or at the
            // right limit when there is no hint, and it uses the hint font.
            float gap = left + plan.Title.Width + 6f;
            float ceiling = (plan.HasHint ? plan.Hint.X - 6f : right) - gap;
            if (ceiling > 0f && TextFits(figure, metrics.HeaderHintFont, ceiling, out float figureInk))
            {
                plan.Figure = new LayoutRect(gap, band.Y + pad, figureInk, tallFace);
                plan.HasFigure = plan.Figure.Width > 0f && plan.Figure.Height > 0f;
                plan.FigureLabel = plan.HasFigure ? figure : null;
            }
        }

        return plan;
    }

    /// <summary>True when the plate is usable, stays 8 px above the screen's bottom and lies between the band's
    /// top and bottom, each test allowing the given slack.</summary>
    public static bool PlateInsideBand(LayoutRect plate, float bandTop, float bandBottom, float screenHeight,
        float slack = 0f)
    {
        if (!ResultChromeSlot.Usable(plate))
        {
            return false;
        }

        // A negative or non-finite slack is treated as 0.
        if (!System.Single.IsFinite(slack) || slack < 0f)
        {
            slack = 0f;
        }

        // Each bound is tested only when finite, and the screen test only when the height is
        // positive. Example: with a screen of 1080 and slack 2, a plate bottom beyond 1074 fails.
        if (System.Single.IsFinite(screenHeight) && screenHeight > 0f && plate.Bottom > screenHeight - 8f + slack)
        {
            return false;
        }

        if (System.Single.IsFinite(bandTop) && plate.Y < bandTop - slack)
        {
            return false;
        }

        if (System.Single.IsFinite(bandBottom) && plate.Bottom > bandBottom + slack)
        {
            return false;
        }

        return true;
    }

    /// <summary>Collision test: overlap on BOTH axes, each deeper than the tolerance. Sharing an
    /// edge — and up to <paramref name="tolerance"/> of noise — is not a collision, and neither is a
    /// native element that does not overlap at all.</summary>
    public static bool Conflicts(LayoutRect control, System.Collections.Generic.IReadOnlyList<LayoutRect> native,
        float tolerance = 0f)
    {
        if (!(control.Width > 0f && control.Height > 0f) || native is null)
        {
            return false;
        }

        if (!System.Single.IsFinite(tolerance) || tolerance < 0f)
        {
            tolerance = 0f;
        }

        for (int i = 0; i < native.Count; i++)
        {
            LayoutRect other = native[i];
            // Elements that do not overlap at all, or have no size, are skipped before any depth
            // is measured.
            if (!(other.Width > 0f && other.Height > 0f) || !control.Overlaps(other, 0f))
            {
                continue;
            }

            // Overlap depths: a control spanning 100..140 against another spanning 130..200 gives
            // dx 10. With tolerance 8, a 10 × 5 overlap is ignored and a 10 × 9 overlap conflicts.
            float dx = System.Math.Min(control.Right, other.Right) - System.Math.Max(control.X, other.X);
            float dy = System.Math.Min(control.Bottom, other.Bottom) - System.Math.Max(control.Y, other.Y);
            if (dx > tolerance && dy > tolerance)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>True when the live plate is unmeasurable or any of its position or size moved off the committed
    /// rect by more than <paramref name="tolerance"/>.</summary>
    public static bool PlateMoved(LayoutRect committed, LayoutRect live, float tolerance = 0.5f)
    {
        if (!System.Single.IsFinite(tolerance) || tolerance < 0f)
        {
            tolerance = 0.5f;
        }

        // An unmeasurable live plate always counts as moved; the committed rect is not checked.
        if (!(live.Width > 0f && live.Height > 0f))
        {
            return true;
        }

        // Example with tolerance 0.5: X moving from 100 to 100.4 stays put, while 100.6 counts as
        // moved.
        return System.Math.Abs(live.X - committed.X) > tolerance
            || System.Math.Abs(live.Y - committed.Y) > tolerance
            || System.Math.Abs(live.Width - committed.Width) > tolerance
            || System.Math.Abs(live.Height - committed.Height) > tolerance;
    }

    /// <summary>One result-screen chrome step: starts a new context when needed, commits the toggle once its
    /// anchor has settled, pauses, resumes or moves it aside on a native conflict, and reports the plate's
    /// header band.</summary>
    public static ResultChromeDecision Step(
        ResultChromeCommit commitment, ResultChromeSettle settle,
        ResultChromeMetrics metrics, ResultChromeProbe probe)
    {
        ResultChromeDecision decision = default;
        if (commitment is null || probe is null)
        {
            return decision;
        }

        decision.NewContext = commitment.Starts(probe.Page, probe.Succeeded, probe.ScreenWidth, probe.ScreenHeight, probe.Session);
        // Samples from the previous page or screen must not complete a settle on the new one.
        // Starts has already put the toggle back to Pending.
        if (decision.NewContext && settle is not null)
        {
            settle.Forget();
        }

        float probeScreenWidth = probe.ScreenWidth, probeScreenHeight = probe.ScreenHeight;
        ResultChromeSlot toggle = commitment.Toggle;
        if (toggle.Phase == ResultChromePhase.Pending)
        {
            // Losing the anchor drops the settle, so after it reappears a commit needs two fresh
            // agreeing samples.
            if (!probe.AnchorDrawn)
            {
                settle?.Forget();
                decision.ToggleWhy = "anchor=" + (probe.AnchorWhy ?? "no-anchor");
            }
            else if (settle is null || !settle.Observe(probe.Anchor, probe.Source, probe.Reveal))
            {
                // Observe answers true at the earliest on the second consecutive arrived sample,
                // so this branch always runs on the first one.
                decision.ToggleWhy = "anchor=" + (probe.AnchorWhy ?? "no-anchor")
                    + ", reveal=" + ResultChromeRevealName.Of(probe.Reveal)
                    + ", settle=" + (settle is null ? "unobserved" : settle.Describe());
            }
            else
            {
                // Every element the native screen draws, plus the live anchor and the plate.
                System.Collections.Generic.List<LayoutRect> obstacles = new((probe.Native?.Count ?? 0) + 2);
                if (probe.Native is not null)
                {
                    obstacles.AddRange(probe.Native);
                }

                obstacles.Add(probe.Anchor);
                if (probe.PlateDrawn)
                {
                    obstacles.Add(probe.Plate);
                }

                // At scale 1 the placement gap is ToggleGap plus 12 px.
                float clearance = CommitClearance(metrics);
                if (TryToggle(probe.Anchor, obstacles, probeScreenWidth, probeScreenHeight, metrics, out LayoutRect rect, out string why, clearance))
                {
                    decision.ToggleCommitted = toggle.Commit(rect, (probe.AnchorWhy ?? "anchor") + "/" + why);
                }
                else
                {
                    decision.ToggleWhy = "anchor=" + (probe.AnchorWhy ?? "no-anchor") + ", place=" + why;
                }
            }
        }

        // This also runs on the frame of the commit, because Commit leaves Pending.
        if (toggle.Held)
        {
            // A conflict only counts once ConflictFrames consecutive frames agree; overlap within the
            // tolerance is ignored.
            bool overlap = Conflicts(toggle.Rect, probe.Native, ConflictTolerance(metrics));
            // The frame is observed before ConflictStanding is read, so the third agreeing frame
            // acts on that same frame. Only native elements are tested here; the anchor and plate
            // that shaped the placement are not.
            toggle.ObserveConflict(overlap, probe.Frame);
            // Taken before any move-aside, so it names what the old rect overlapped. It lists
            // every touching element, including overlaps within the tolerance that Conflicts
            // ignores.
            string conflictingWith = overlap ? ResultChromeConflict.Describe(toggle.Rect, probe.Native) : null;
            if (toggle.ConflictStanding)
            {
                // Try a bounded move-aside against freshly gathered obstacles; otherwise suspend.
                System.Collections.Generic.List<LayoutRect> asideObstacles = new((probe.Native?.Count ?? 0) + 2);
                if (probe.Native is not null)
                {
                    asideObstacles.AddRange(probe.Native);
                }

                asideObstacles.Add(probe.Anchor);
                if (probe.PlateDrawn)
                {
                    asideObstacles.Add(probe.Plate);
                }

                bool moved;
                // Every move-aside reuses the same anchor, and only the obstacle list can differ.
                // A result within 1 px of the current spot counts as no move, so it falls through
                // to a suspension instead of spending a move on the same place.
                if (toggle.MayMoveAside
                    && TryToggle(probe.Anchor, asideObstacles, probeScreenWidth, probeScreenHeight, metrics, out LayoutRect moved2, out string movedWhy, CommitClearance(metrics))
                    && (System.Math.Abs(moved2.X - toggle.Rect.X) > 1f || System.Math.Abs(moved2.Y - toggle.Rect.Y) > 1f))
                {
                    moved = toggle.MoveAside(moved2, (probe.AnchorWhy ?? "anchor") + "/" + movedWhy + "/moved-aside");
                }
                else
                {
                    moved = false;
                }

                decision.ToggleMoved = moved;
                if (moved)
                {
                    decision.ToggleConflict = "moved-aside from " + conflictingWith;
                }
                else
                {
                    // Suspend only succeeds from Committed. On later frames of the same standing
                    // conflict this reports false while the toggle stays paused, and TogglePaused
                    // carries the state.
                    decision.ToggleSuspended = toggle.Suspend("native-conflict " + conflictingWith
                        + " frames=" + toggle.ConflictStreak);
                }
            }
            else if (toggle.ConflictCleared)
            {
                // Resume on a settled clearance at the unchanged placement.
                decision.ToggleResumed = toggle.Resume();
            }

            decision.TogglePaused = toggle.Phase == ResultChromePhase.Suspended;
            decision.ToggleFlicker = toggle.ConflictFlicker;

            // A move-aside keeps its "moved-aside from" message. Otherwise this reports the
            // current overlap, or null when there is none.
            if (!decision.ToggleMoved)
            {
                decision.ToggleConflict = conflictingWith;
            }

            // A suspended toggle stays Held but is not drawn; its rect is kept for Resume.
            if (toggle.Live)
            {
                decision.ToggleDrawn = true;
                decision.Toggle = toggle.Rect;
                decision.ToggleWhy = toggle.Why;
            }
        }
        else
        {
            // Set only while nothing has been committed in this context.
            decision.Pending = true;
        }

        // The header is reported only while the board is up and the plate is measured.
        if (probe.BoardUp && probe.PlateDrawn)
        {
            decision.Plate = probe.Plate;
            decision.Header = HeaderOf(decision.Plate, metrics);
            decision.HeaderDrawn = decision.Header.Width > 0f && decision.Header.Height > 0f;
        }

        return decision;
    }

    /// <summary>The board header band: the plate's top <c>ResultChromeMetrics.HeaderHeight</c> rows.</summary>
    public static LayoutRect HeaderOf(LayoutRect plate, ResultChromeMetrics metrics)
    {
        return new LayoutRect(plate.X, plate.Y, plate.Width, metrics.HeaderHeight);
    }
}

/// <summary>Click gate for the result-screen toggle: fires once on an armed press that began inside a fresh rect.</summary>
public sealed class ResultChromeInputGate
{
    private bool _armed;
    private bool _pressInside;
    private bool _down;

    public bool PressInside => _down && _pressInside;

    /// <summary>True while a press may fire.</summary>
    public bool Armed => _armed;

    public int Fires { get; private set; }

    public string LastWhy { get; private set; } = "idle";

    /// <summary>Forget all state; the gate re-arms once no button is held.</summary>
    public void Reset()
    {
        _armed = false;
        _pressInside = false;
        _down = false;
        LastWhy = "reset";
    }

    /// <summary>One poll of the button. Returns true on the one press that should fire: armed, on a fresh rect,
    /// and beginning inside it.</summary>
    public bool Fire(bool focused, bool rectFresh, bool inside, bool pressed, bool held, bool released)
    {
        // Losing focus clears everything. The gate re-arms on the first focused poll with no
        // button held.
        if (!focused)
        {
            Reset();
            LastWhy = "focus-lost";
            return false;
        }

        bool fired = false;
        if (pressed)
        {
            // quick means the press and its release both landed in this poll.
            bool quick = released && !held;
            // A press fires only when it begins inside a fresh rect while armed; firing happens on
            // the press, not the release. A press that began outside does not disarm.
            _pressInside = rectFresh && inside && _armed;
            _down = !quick;
            if (_pressInside)
            {
                fired = true;
                Fires++;
                // Stays disarmed until a release or a poll with nothing held, so holding the
                // button fires once.
                _armed = false;
                LastWhy = quick ? "click-quick" : "click";
            }
            else
            {
                LastWhy = !rectFresh ? "stale" : !inside ? "outside" : "not-armed";
            }

            if (quick)
            {
                // a press and its release can land between two polls; the full stroke counts as both
                _pressInside = false;
                _armed = true;
            }
        }
        else
        {
            _down = held;
        }

        if (released && !held)
        {
            _armed = true;
            _pressInside = false;
            _down = false;
            if (!pressed)
            {
                LastWhy = "release";
            }
        }
        else if (!pressed && !held)
        {
            // Re-arms on any idle poll, even when the release itself was never seen.
            _armed = true;
            if (!pressed)
            {
                LastWhy = "idle-armed";
            }
        }

        // A rect gone stale drops the pressed look even mid-hold; armed is left as it is.
        if (!rectFresh)
        {
            _pressInside = false;
            _down = false;
            if (!pressed)
            {
                LastWhy = "not-drawn";
            }
        }

        return fired;
    }

}

/// <summary>Freshness policy for the result-screen toggle's input.</summary>
public static class ResultChromeInputPolicy
{
    public const int FreshFrames = 6;

    /// <summary>True when a rect drawn at <paramref name="drawnFrame"/> is no more than
    /// <paramref name="window"/> frames old at <paramref name="frame"/>.</summary>
    public static bool Fresh(int drawnFrame, int frame, int window = FreshFrames)
    {
        // A negative drawn frame, or a current frame earlier than the drawn one, is stale.
        if (drawnFrame < 0 || frame < drawnFrame)
        {
            return false;
        }

        // Example: drawn at frame 100 with the default window of 6, the rect is fresh through 106
        // and stale at 107. A window of zero or less acts as 1.
        int span = window > 0 ? window : 1;
        return frame - drawnFrame <= span;
    }
}

/// <summary>Tracks whether a dismissal press hid the result chrome during the current settlement and so owes
/// a restore.</summary>
public sealed class ResultSettlementSession
{
    /// <summary>The result page the restore belongs to.</summary>
    private nint _page;

    /// <summary>True while the active settlement has lost its result chrome to a press and owes the restore.</summary>
    private bool _hiddenByPress;

    public nint Page => _page;

    public bool HiddenByPress => _hiddenByPress;

    public void MarkHidden() => _hiddenByPress = true;

    public void MarkShown() => _hiddenByPress = false;

    /// <summary>Takes the owed restore for the given page, releasing the hide. False when nothing was owed.</summary>
    public bool OweRestore(nint page)
    {
        if (!_hiddenByPress)
        {
            return false;
        }

        // The restore can be taken only once: a second call returns false until MarkHidden. _page
        // holds only the page of the last restore handed out.
        _hiddenByPress = false;
        _page = page;
        return true;
    }

    public void Forget()
    {
        _page = System.IntPtr.Zero;
        _hiddenByPress = false;
    }
}

/// <summary>Lifecycle of one result-screen chrome control: Pending until committed, then Committed or Suspended.
/// Only Pending accepts a commit. `Placements` counts commits and moves.</summary>
public sealed class ResultChromeSlot
{
    private ResultChromePhase _phase = ResultChromePhase.Pending;
    private LayoutRect _rect;
    private LayoutRect _plate;
    private string _why = string.Empty;
    private string _pause = string.Empty;
    private int _placements;
    private int _revisions;
    private int _suspensions;

    /// <summary>Move-asides a slot attempts before it stays paused.</summary>
    public const int ConflictMoves = 2;

    /// <summary>Consecutive agreeing frames needed before a conflict or a clearance counts.</summary>
    public const int ConflictFrames = 3;

    private int _conflictFrame = int.MinValue;
    private int _conflictStreak;
    private bool _conflictAnswer;
    private int _conflictMoves;

    public ResultChromePhase Phase => _phase;
    public LayoutRect Rect => _rect;

    /// <summary>The plate committed together with the rect.</summary>
    public LayoutRect Plate => _plate;

    public string Why => _why;
    public string Pause => _pause;
    public int Placements => _placements;
    public int Revisions => _revisions;
    public int Suspensions => _suspensions;

    /// <summary>True once the slot has left Pending (committed or suspended).</summary>
    public bool Held => _phase != ResultChromePhase.Pending;

    /// <summary>True only while committed (not suspended) at a usable rect.</summary>
    public bool Live => _phase == ResultChromePhase.Committed && Usable(_rect);

    /// <summary>The rect can position a control at all: nonzero size, all four coordinates finite.</summary>
    public static bool Usable(LayoutRect rect)
    {
        return rect.Width > 0f && rect.Height > 0f
            && System.Single.IsFinite(rect.X) && System.Single.IsFinite(rect.Y)
            && System.Single.IsFinite(rect.Width) && System.Single.IsFinite(rect.Height);
    }

    /// <summary>Pending -> Committed at a usable rect.</summary>
    public bool Commit(LayoutRect rect, string why)
    {
        // The plate is left empty.
        return Commit(rect, default, why);
    }

    public bool Commit(LayoutRect rect, LayoutRect plate, string why)
    {
        // Only Pending accepts a commit; a second commit returns false and keeps the first rect.
        if (_phase != ResultChromePhase.Pending || !Usable(rect))
        {
            return false;
        }

        _rect = rect;
        _plate = plate;
        _why = why ?? string.Empty;
        _pause = string.Empty;
        _phase = ResultChromePhase.Committed;
        _placements++;
        return true;
    }

    /// <summary>Commits when pending; otherwise replaces the rect and plate in place and recommits.</summary>
    public bool Revise(LayoutRect rect, LayoutRect plate, string why)
    {
        if (_phase == ResultChromePhase.Pending)
        {
            return Commit(rect, plate, why);
        }

        // Unlike Commit, a revision needs a plate with positive size. The conflict streak and move
        // count are kept.
        if (!Usable(rect) || !(plate.Width > 0f && plate.Height > 0f))
        {
            return false;
        }

        _rect = rect;
        _plate = plate;
        _why = why ?? string.Empty;
        _pause = string.Empty;
        _phase = ResultChromePhase.Committed;
        _revisions++;
        _placements++;
        return true;
    }

    /// <summary>Suspends a committed slot with its reason; anything else is untouched.</summary>
    public bool Suspend(string why)
    {
        if (_phase != ResultChromePhase.Committed)
        {
            return false;
        }

        _phase = ResultChromePhase.Suspended;
        _pause = why ?? string.Empty;
        _suspensions++;
        return true;
    }

    /// <summary>Resumes a suspended slot; false when nothing was suspended.</summary>
    public bool Resume()
    {
        if (_phase != ResultChromePhase.Suspended)
        {
            return false;
        }

        _phase = ResultChromePhase.Committed;
        _pause = string.Empty;
        return true;
    }

    /// <summary>True while fewer than <see cref="ConflictMoves"/> move-asides were made.</summary>
    public bool MayMoveAside => _conflictMoves < ConflictMoves;

    /// <summary>Moves the rect aside, bounded by <see cref="ConflictMoves"/>, and clears the conflict streak so
    /// the new placement earns its own verdict.</summary>
    public bool MoveAside(LayoutRect rect, string why)
    {
        if (_conflictMoves >= ConflictMoves)
        {
            return false;
        }

        if (!Usable(rect))
        {
            return false;
        }

        // This also brings a Suspended slot back to Committed; the plate is unchanged.
        _rect = rect;
        _why = why ?? string.Empty;
        _pause = string.Empty;
        _phase = ResultChromePhase.Committed;
        _revisions++;
        _placements++;
        _conflictMoves++;
        // Answer false and streak 0 mean the new spot needs ConflictFrames fresh frames before
        // either verdict. _conflictFrame is kept, so the next frame still counts as consecutive.
        _conflictAnswer = false;
        _conflictStreak = 0;
        return true;
    }

    /// <summary>Record one frame's conflict observation of this placement. The same frame twice is one
    /// observation; a skipped frame restarts the streak; a changed answer starts a new one.</summary>
    public void ObserveConflict(bool overlap, int frame)
    {
        // A negative frame skips the duplicate and gap checks. With the probe's unknown frame of
        // -1, every call counts as the next consecutive observation.
        if (frame >= 0)
        {
            if (frame == _conflictFrame)
            {
                return;
            }

            // _conflictFrame starts at int.MinValue, so the first real frame never continues a
            // streak.
            bool consecutive = _conflictFrame >= 0 && frame == _conflictFrame + 1;
            _conflictFrame = frame;
            if (!consecutive)
            {
                _conflictStreak = 0;
            }
        }

        // A streak only grows while the answer stays the same. A changed answer, or a streak just
        // cleared by a gap or a move-aside, starts over at one. Overlap on frames 10, 11 and 12
        // gives a streak of 3 and a standing conflict; if frame 14 follows 12, the streak restarts
        // at 1.
        if (_conflictStreak > 0 && _conflictAnswer == overlap)
        {
            _conflictStreak++;
        }
        else
        {
            _conflictAnswer = overlap;
            _conflictStreak = 1;
        }
    }

    /// <summary>True after `ConflictFrames` consecutive frames of overlap.</summary>
    public bool ConflictStanding => _conflictAnswer && _conflictStreak >= ConflictFrames;

    /// <summary>True after `ConflictFrames` consecutive frames with no overlap.</summary>
    public bool ConflictCleared => !_conflictAnswer && _conflictStreak >= ConflictFrames;

    /// <summary>True while an overlap is seen but the streak is still shorter than `ConflictFrames`.</summary>
    public bool ConflictFlicker => _conflictAnswer && _conflictStreak < ConflictFrames;

    public int ConflictStreak => _conflictStreak;

    /// <summary>Back to Pending with every counter and the conflict streak cleared.</summary>
    public void Forget()
    {
        _phase = ResultChromePhase.Pending;
        _rect = default;
        _plate = default;
        _why = _pause = string.Empty;
        _placements = _revisions = _suspensions = 0;
        _conflictFrame = int.MinValue;
        _conflictStreak = 0;
        _conflictAnswer = false;
        // A new context therefore gets ConflictMoves move-asides again.
        _conflictMoves = 0;
    }
}

/// <summary>A result context's committed chrome controls and their lifecycle.</summary>
public sealed class ResultChromeCommit
{
    private readonly ResultChromeSlot _toggle = new();
    private nint _page;
    private int _width, _height;
    private int _session;
    private bool _succeeded;
    private bool _started;
    // Diagnostics counters.
    private int _contexts;
    private int _relayouts;

    public ResultChromeSlot Toggle => _toggle;
    public nint Page => _page;
    public bool Started => _started;

    public int Contexts => _contexts;
    public int Relayouts => _relayouts;

    /// <summary>The toggle still wants its first anchor.</summary>
    public bool NeedsAnchor => _toggle.Phase == ResultChromePhase.Pending;

    /// <summary>Starts a fresh result context when page, outcome, screen or session changed (or when none was
    /// active) and clears the _toggle's state for a new commit opportunity. Returns whether a fresh context started.</summary>
    public bool Starts(nint page, bool succeeded, int width, int height, int session)
    {
        // A zero screen size or a null page is ignored without touching the current context.
        if (width <= 0 || height <= 0 || page == System.IntPtr.Zero)
        {
            return false;
        }

        // Any change of page, outcome, screen size or session starts a new context.
        if (_started && page == _page && succeeded == _succeeded && width == _width && height == _height
            && session == _session)
        {
            return false;
        }

        _page = page;
        _succeeded = succeeded;
        _width = width;
        _height = height;
        _session = session;
        _started = true;
        _contexts++;
        _toggle.Forget();
        return true;
    }

    public void Relayout() => _relayouts++;

    /// <summary>Clear the lifecycle and the context when the controls stop being placed.</summary>
    public void Forget()
    {
        // Contexts and Relayouts are kept across this.
        _toggle.Forget();
        _page = System.IntPtr.Zero;
        _width = _height = 0;
        _succeeded = false;
        _started = false;
        _session = 0;
    }
}

/// <summary>Commit-on-settle for the toggle. `Observe` feeds one anchor sample per frame and answers true once the
/// same anchor source is seen again within <see cref="TolerancePixels"/>; a moved anchor restarts the count.</summary>
public sealed class ResultChromeSettle
{
    /// <summary>Per-axis movement still counted as the same settled position.</summary>
    public const float TolerancePixels = 1.5f;

    public const float Arrived = 0.999f;

    private ResultChromeAnchor _source;
    private LayoutRect _last;
    private bool _have;
    private int _samples;
    private int _restarts;

    /// <summary>True once a sample has been taken since the last reset.</summary>
    public bool Have => _have;

    public int Samples => _samples;
    public int Restarts => _restarts;

    /// <summary>The reveal state of the last observed sample.</summary>
    public ResultChromeReveal LastReveal { get; private set; }

    /// <summary>Human-readable settle state for the diagnostics log.</summary>
    public string Describe()
    {
        return !_have ? "unobserved" : "moving(restarts=" + _restarts + ",samples=" + _samples + ",last=" + _source + ")";
    }

    /// <summary>Observe one frame's measured anchor reading. Returns true when the same anchor source was seen
    /// before and has not moved beyond the tolerance. An unusable anchor or an unfinished reveal resets the
    /// count.</summary>
    public bool Observe(LayoutRect anchor, ResultChromeAnchor source, ResultChromeReveal reveal)
    {
        // An unusable anchor or an anchor with no source resets the settle.
        if (!ResultChromeSlot.Usable(anchor) || source == ResultChromeAnchor.None)
        {
            Forget();
            return false;
        }

        if (reveal != ResultChromeReveal.Arrived)
        {
            Forget();
            // Set after Forget, which leaves LastReveal untouched.
            LastReveal = reveal;
            return false;
        }

        LastReveal = ResultChromeReveal.Arrived;
        // Compared with the previous sample, not the first. An anchor creeping 1 px per frame
        // keeps answering true.
        if (_have && _source == source && Near(anchor, _last))
        {
            _samples++;
            _last = anchor;
            return true;
        }

        // Counted only when a live sample is replaced, not after a reset. Forget leaves _restarts
        // alone, so the count spans resets.
        if (_have)
        {
            _restarts++;
        }

        _last = anchor;
        _source = source;
        _have = true;
        // The first sample of a source never settles; the earliest true comes on the next agreeing
        // frame.
        _samples = 1;
        return false;
    }

    /// <summary>All-edge comparison: width, height and BOTH position axes must each move by no more than
    /// <see cref="TolerancePixels"/> to count as the same sample.</summary>
    private static bool Near(LayoutRect first, LayoutRect second)
    {
        // Example: a width change of 2 px exceeds 1.5 and restarts the count.
        return System.Math.Abs(first.X - second.X) <= TolerancePixels && System.Math.Abs(first.Y - second.Y) <= TolerancePixels
            && System.Math.Abs(first.Width - second.Width) <= TolerancePixels && System.Math.Abs(first.Height - second.Height) <= TolerancePixels;
    }

    public void Forget()
    {
        _have = false;
        _samples = 0;
        _source = ResultChromeAnchor.None;
        _last = default;
    }
}

/// <summary>One result-chrome frame's observations — the input of <see cref="ResultChromeLayout.Step"/>.</summary>
public sealed class ResultChromeProbe
{
    public nint Page;
    public bool Succeeded;
    public int Session;

    /// <summary>The current frame; `-1` when unknown.</summary>
    public int Frame = -1;

    public int ScreenWidth = 1920;
    public int ScreenHeight = 1080;
    public bool BoardUp = true;
    public bool AnchorDrawn;
    public LayoutRect Anchor;
    public ResultChromeAnchor Source;
    public ResultChromeReveal Reveal;
    public string AnchorWhy = "no-anchor";
    public System.Collections.Generic.IReadOnlyList<LayoutRect> Native;
    public bool PlateDrawn;
    public LayoutRect Plate;

    /// <summary>Reset to the default frame before a new pass.</summary>
    public void Reset()
    {
        Page = System.IntPtr.Zero;
        Succeeded = false;
        Session = 0;
        ScreenWidth = 1920;
        ScreenHeight = 1080;
        Frame = -1;
        BoardUp = true;
        AnchorDrawn = false;
        Anchor = default;
        Source = ResultChromeAnchor.None;
        // Reveal resets to Arrived, so a pass that never reads the reveal is treated as revealed.
        Reveal = ResultChromeReveal.Arrived;
        AnchorWhy = "no-anchor";
        Native = null;
        PlateDrawn = false;
        Plate = default;
    }
}

/// <summary>Names for the chrome diagnostics' `reveal` fields.</summary>
public static class ResultChromeRevealName
{
    public static string Of(ResultChromeReveal reveal)
    {
        switch (reveal)
        {
            case ResultChromeReveal.Unreadable: return "alpha-unreadable";
            case ResultChromeReveal.Waiting: return "fading";
            // Arrived and any other value both map to "arrived".
            default: return "arrived";
        }
    }
}

/// <summary>Conflict witness: names each native element the control overlaps as its index and rect, so a
/// pause carries its finding instead of a bare "native-conflict".</summary>
public static class ResultChromeConflict
{
    public static string Describe(LayoutRect control, System.Collections.Generic.IReadOnlyList<LayoutRect> native)
    {
        if (native is null)
        {
            return "overlaps=none";
        }

        System.Text.StringBuilder builder = new(96);
        for (int i = 0; i < native.Count; i++)
        {
            LayoutRect other = native[i];
            // Unlike Conflicts, this also skips elements with non-finite positions.
            if (!(other.Width > 0f && other.Height > 0f)
                || !System.Single.IsFinite(other.X) || !System.Single.IsFinite(other.Y)
                || !control.Overlaps(other, 0f))
            {
                continue;
            }

            if (builder.Length > 0)
            {
                builder.Append(';');
            }

            // The index is the element's position in the same native list that Conflicts tested.
            builder.Append('#').Append(i).Append('(')
                   .Append(other.X.ToString("0")).Append(',').Append(other.Y.ToString("0")).Append(',')
                   .Append(other.Width.ToString("0")).Append('x').Append(other.Height.ToString("0")).Append(')');
        }

        return builder.Length == 0 ? "overlaps=none" : "overlaps=" + builder.ToString();
    }
}
