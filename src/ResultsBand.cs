namespace SelroTra.GTFOCombatPanel;

// A vertical band of the results page and where each of its edges came from.
public readonly struct ResultsBand {
    public readonly float Top;
    public readonly float Bottom;
    public readonly ResultBoundSource TopSource;
    public readonly ResultBoundSource BottomSource;
    public readonly bool Clamped;

    public ResultsBand(float top, float bottom, ResultBoundSource topSource,
        ResultBoundSource bottomSource, bool clamped) {
        Top = top;
        Bottom = bottom;
        TopSource = topSource;
        BottomSource = bottomSource;
        Clamped = clamped;
    }

    /// <summary>
    /// An inverted band, or one with a NaN edge, has height 0 because the comparison fails.
    /// </summary>
    public float Height => Bottom > Top ? Bottom - Top : 0f;

    // True when there is a real band to centre against rather than a pair of figures.
    public bool Fits => Height > 0f;

    /// <summary>
    /// The default band has both edges at 0, so Fits is false.
    /// </summary>
    public static ResultsBand None => default;
}
