namespace SelroTra.GTFOCombatPanel;

public static class ResultLateControlPolicy {
    // True when the board's bounds have left the band it was placed in: its top above
    // the band's top, or its bottom below a measured band bottom.
    public static bool MustMove(float boardTop, float boardBottom,
        float bandTop, float bandBottom, float tolerance = 0.5f) {
        if (!float.IsFinite(boardTop) || !float.IsFinite(boardBottom)) return false;
        // A non-finite or negative tolerance falls back to 0.5 px.
        if (!float.IsFinite(tolerance) || tolerance < 0f) tolerance = 0.5f;
        if (float.IsFinite(bandTop) && boardTop < bandTop - tolerance) return true;
        // A band bottom that is unmeasured, zero or negative is not a limit, so only the top is
        // checked.
        if (!float.IsFinite(bandBottom) || bandBottom <= 0f) return false;
        return boardBottom > bandBottom + tolerance;
    }
}
