/*
 * Classifies where the lower wall reading on the results page came from and formats it as a short
 * diagnostic string.
 */
namespace SelroTra.GTFOCombatPanel;

public static class ResultFooterProvenance
{
    public static ResultFooterSource Of(ResultsRegion.LobbyEdgeReading wall)
    {
        // A button reading wins over a measured band, and an unmeasured reading without a button
        // maps to None.
        return wall.FromButton
            ? ResultFooterSource.NamedControl
            : wall.Measured ? ResultFooterSource.InteractiveBand : ResultFooterSource.None;
    }

    public static string LobbyWall(ResultsRegion.LobbyEdgeReading wall)
    {
        return LobbyWall(Of(wall), wall.Top, wall.Measured);
    }

    public static string LobbyWall(ResultFooterSource source, float top, bool measured)
    {
        // Rounds to whole units: a measured band at 812.4 gives lobbyEdgeValue=812,source=band,
        // and an unmeasured or non-finite top prints unmeasurable.
        return source == ResultFooterSource.NamedControl
            ? "lobbyButton=" + top.ToString("0")
            : "lobbyEdgeValue=" + (measured && float.IsFinite(top) ? top.ToString("0") : "unmeasurable")
                + ",source=" + WallSource(source);
    }

    static string WallSource(ResultFooterSource source)
    {
        // Any source without its own label, including None and NamedControl, falls back to "none".
        return source == ResultFooterSource.InteractiveBand
            ? "band"
            : source == ResultFooterSource.BelowActions
                ? "below-actions-band"
                : source == ResultFooterSource.ClientNoFooterSafeArea
                    ? "client-fixed-page-geometry"
                    : source == ResultFooterSource.ScreenSafeArea
                        ? "fail-open-screen-safe-area"
                        : "none";
    }
}
