namespace SelroTra.GTFOCombatPanel;

/// <summary>
/// Whether a band's camera counts as alive. An unreadable camera never does. A camera
/// reported enabled and active does. Otherwise it counts as alive only when it has been
/// proved, the manual canvas has been proved, and it is active in the hierarchy.
/// </summary>
public static class BandCameraLiveness
{
    public static bool Alive(bool proved, bool manualCanvasProved, bool enabledAndActive, bool activeInHierarchy, bool readable)
    {
        // Readability is tested first, so an unreadable camera is never alive, even when reported
        // enabled and active.
        if (!readable)
            return false;
        if (enabledAndActive)
            return true;
        return proved && manualCanvasProved && activeInHierarchy;
    }
}
