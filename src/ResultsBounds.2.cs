using System;

namespace SelroTra.GTFOCombatPanel
{
    /// <summary>Why a trusted drawable band exists. It may be scalar reflection (<see cref="HudLayout"/>),
    /// Unity's skin-independent resolved icon bounds, or the panel's already-resolved title/footer anchors.
    /// None of these includes the reference screen's nine-patch footer chrome.</summary>
    public enum ResultBoundSource
    {
        None,
        IconRow,                  // observed ForceLayout + UIStateManager.LayoutInfo
        LastTrustedIconRow,       // the last positive observation; only while missing > 0, age < 2 s, and active==0
        TitleAnchor,              // resolved presenter title bottom (decorated, empty, or fallback anchor)
        FooterControl,            // Unity-owned continue button top, when its rect is observable
        FooterText,               // older presenters' Unity-owned string-row fallback
        FooterTextControl,        // typed SessionStats text-mode fallback
        MeasuredControl,          // a measured indicator (protein button) safety bound
        ScreenSafeArea,           // no trusted icon/title anchor; a lone footer still prevents a centered overlap
        ScreenFoot               // no descendant control was observable; footer clearance alone is safe
    }

    /// <summary>The one, screen-space band the icon and connection rows share on the reference session board.
    /// Every component is expressed in pixels of that panel's own height, so it scales with every screen (the
    /// floor and band together) and vanishes exactly when the reserved strips do. Pure, total, allocation-free;
    /// the presenters convert the two edges back to text-component units (1080 of those per panel height).</summary>
    public readonly struct ResultsBand
    {
        public readonly float Top;
        public readonly float Bottom;
        public readonly ResultBoundSource TopSource;
        public readonly ResultBoundSource BottomSource;
        public readonly bool Clamped; // true when the minimum band overrides conflicting bounds

        public ResultsBand(float top, float bottom, ResultBoundSource topSource,
                           ResultBoundSource bottomSource, bool clamped)
        {
            Top = top;
            Bottom = bottom;
            TopSource = topSource;
            BottomSource = bottomSource;
            Clamped = clamped;
        }

        public float Height => Bottom > Top ? Bottom - Top : 0f;
        public bool Fits => Height > 0f;

        public static ResultsBand None => default(ResultsBand);
    }

    public static class ResultsBounds
    {
        /// <summary>Reference panel height the clearance was designed against.</summary>
        public const float ReferenceHeight = 1080f;
        /// <summary>Design-space pixels between an anchor and the band, at the reference height.</summary>
        public const float ClearanceDesign = 16f;
        /// <summary>Pixels held clear at the top and bottom edges of the screen.</summary>
        public const float ScreenMargin = 8f;

        /// <summary>Smallest drawable band. It may overlap the footer under a severe conflict so the
        /// bottom row remains visible, but it never lets the panel overflow the screen.</summary>
        public const float MinimumBand = 48f;

        /// <summary>Fraction of the panel taken as measured headroom above the lower bound before any reading,
        /// so a failed read degrades gracefully instead of wedging the panel between its slots.</summary>
        public const float UnmeasuredTopFraction = 0.10f;

        /// <summary>Pixels of clearance for a panel this tall (16 at the reference height, never negative).</summary>
        public static float Clearance(float screenHeight)
        {
            // Non-finite or tiny heights (at most 10.8 pixels) fall back to the design clearance
            // instead of a near-zero one.
            if (!float.IsFinite(screenHeight) || screenHeight <= ReferenceHeight * 0.01f)
            {
                return ClearanceDesign;
            }
            // Example: a 2160-pixel panel gets 16 × 2 = 32 pixels of clearance.
            return ClearanceDesign * (screenHeight / ReferenceHeight);
        }

        /// <summary>Compatibility overload for older menu presenters: the footer text is treated as
        /// <see cref="ResultBoundSource.FooterText"/>.</summary>
        public static bool TryResolve(float screenHeight, float upperAnchor, ResultBoundSource upperSource,
                                      float footerControlTop, float footerTextTop, float measuredControlTop,
                                      out ResultsBand band)
            => TryResolve(screenHeight, upperAnchor, upperSource,
                          footerControlTop, footerTextTop, ResultBoundSource.FooterText,
                          measuredControlTop, out band);

        public static bool TryResolve(float screenHeight, float upperAnchor, ResultBoundSource upperSource,
                                      float footerControlTop, float footerTextTop,
                                      ResultBoundSource footerTextSource, float measuredControlTop,
                                      out ResultsBand band)
        {
            band = ResultsBand.None;
            // A screen no taller than the design clearance has no room for any band.
            if (!float.IsFinite(screenHeight) || screenHeight <= ClearanceDesign)
            {
                return false;
            }

            // The upper bound keeps sight of the header and of the block above the panel; the lower bound keeps
            // every text row clear of the footer and any measured control. Measured positions only ever
            // *lower* the bottom, so a trusted icon anchor remains a hard upper bound.
            float clearance = Clearance(screenHeight);
            float lowerLimit = screenHeight - ScreenMargin;
            // The negated test also rejects NaN.
            if (!(lowerLimit > ScreenMargin))
            {
                return false;
            }

            ResultBoundSource topSource = upperSource == ResultBoundSource.None ?
                ResultBoundSource.ScreenSafeArea : upperSource;
            float band_top;
            // An anchor at or below the screen bottom, or non-finite, counts as unmeasured.
            if (float.IsFinite(upperAnchor) && upperAnchor < screenHeight)
            {
                band_top = Math.Max(0f, upperAnchor) + clearance;
            }
            else
            {
                // Example: with no anchor on a 1080 panel the top sits at 108.
                band_top = screenHeight * UnmeasuredTopFraction;
                topSource = ResultBoundSource.ScreenSafeArea;
            }
            if (!float.IsFinite(band_top))
            {
                band_top = ScreenMargin;
                topSource = ResultBoundSource.ScreenSafeArea;
            }
            if (band_top < 0f)
            {
                band_top = 0f;
            }
            // Keeps the top from starting below the lowest drawable edge.
            if (band_top > lowerLimit)
            {
                band_top = lowerLimit;
            }

            float band_bottom = lowerLimit;
            ResultBoundSource bottomSource = ResultBoundSource.ScreenFoot;
            // Each finite bottom candidate can only lower the bottom; the lowest one and its
            // source win.
            if (float.IsFinite(measuredControlTop))
            {
                float desired = measuredControlTop - clearance;
                if (desired < band_bottom)
                {
                    band_bottom = desired;
                    bottomSource = ResultBoundSource.MeasuredControl;
                }
            }
            if (float.IsFinite(footerControlTop))
            {
                float desired = footerControlTop - clearance;
                if (desired < band_bottom)
                {
                    band_bottom = desired;
                    bottomSource = ResultBoundSource.FooterControl;
                }
            }
            if (float.IsFinite(footerTextTop))
            {
                float desired = footerTextTop - clearance;
                if (desired < band_bottom)
                {
                    band_bottom = desired;
                    // A caller passing None still gets a named footer-text source.
                    bottomSource = footerTextSource == ResultBoundSource.None ?
                        ResultBoundSource.FooterText : footerTextSource;
                }
            }
            if (!float.IsFinite(band_bottom))
            {
                band_bottom = lowerLimit;
                bottomSource = ResultBoundSource.ScreenFoot;
            }
            if (band_bottom > lowerLimit)
            {
                band_bottom = lowerLimit;
            }
            // A very high footer cannot push the bottom above the screen margin.
            if (band_bottom < ScreenMargin)
            {
                band_bottom = ScreenMargin;
            }

            bool clamped = false;
            // Example: top 600 and bottom 620 on a 1080 panel moves the top to 572, giving exactly
            // 48 pixels.
            if (band_bottom - band_top < MinimumBand)
            {
                // Protect the lower text row before indicators/footer chrome: the top edge gives way so the
                // band keeps its minimum height.
                band_top = Math.Max(ScreenMargin, band_bottom - MinimumBand);
                clamped = true;
            }

            band = new ResultsBand(band_top, band_bottom, topSource, bottomSource, clamped);
            // False only when the band ends up with no height.
            return band.Height > 0f;
        }

        // Stable names for the telemetry log and its tests.
        public static string Name(ResultBoundSource source)
        {
            // FooterTextControl maps to its own name; an unknown value reads "none".
            switch (source)
            {
                case ResultBoundSource.IconRow: return "icon-row";
                case ResultBoundSource.LastTrustedIconRow: return "icon-row-last-trusted";
                case ResultBoundSource.TitleAnchor: return "title-anchor";
                case ResultBoundSource.ScreenSafeArea: return "screen-safe-area";
                case ResultBoundSource.FooterControl: return "footer-control";
                case ResultBoundSource.FooterText: return "footer-text";
                case ResultBoundSource.FooterTextControl: return "footer-text-control";
                case ResultBoundSource.MeasuredControl: return "measured-control";
                case ResultBoundSource.ScreenFoot: return "screen-foot";
                default: return "none";
            }
        }
    }
}
