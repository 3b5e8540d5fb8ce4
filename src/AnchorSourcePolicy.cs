namespace SelroTra.GTFOCombatPanel;

// Order is the authority policy. Flashlight outranks every background element.
public static class AnchorSourceLadder
{
    /// <summary>
    /// The flashlight wins whenever it is measured, even if the background is also measured. When
    /// neither is measured, the result is None.
    /// </summary>
    public static AnchorElementSource First(bool flashlightMeasured, bool backgroundMeasured)
        => flashlightMeasured ? AnchorElementSource.Flashlight
            : backgroundMeasured ? AnchorElementSource.BackgroundFade
            : AnchorElementSource.None;

    // A transition between two real sources restarts the settle.
    public static bool RestartsSettle(AnchorElementSource previous, AnchorElementSource current)
        => previous != current && previous != AnchorElementSource.None
            && current != AnchorElementSource.None;

    /// <summary>
    /// None and any unlisted value fall back to "config", matching Provenance's fallback for an
    /// unmeasured position.
    /// </summary>
    public static string Name(AnchorElementSource source) => source switch
    {
        AnchorElementSource.Flashlight => "flashlight",
        AnchorElementSource.BackgroundFade => "background-fade",
        _ => "config",
    };

    public static string GeometryName(AnchorElementSource source) => source switch
    {
        AnchorElementSource.Flashlight =>
            "the icon row's PUI_InventoryIconDisplay layout rectangle",
        AnchorElementSource.BackgroundFade =>
            "the row's Background Fade SpriteRenderer geometry",
        _ => "the configured PositionX/PositionY",
    };
}

public static class AnchorElementMatch
{
    /// <summary>
    /// Exact, case-sensitive match on the GameObject name. No trimming is done.
    /// </summary>
    public static bool IsBackgroundFade(string objectName)
        => string.Equals(objectName, "Background Fade", System.StringComparison.Ordinal);
}

public static class AnchorFlashlightIcon
{
    // The disabled sprite is measured only when its renderer is on and the enabled one is not.
    public static AnchorIconSprite Drawn(bool enabledRendererOn, bool disabledRendererOn) =>
        !enabledRendererOn && disabledRendererOn ? AnchorIconSprite.Disabled : AnchorIconSprite.Enabled;

    // The fallback is reachable only when the enabled renderer is missing.
    public static bool FallbackReachable(bool enabledRendererPresent) => !enabledRendererPresent;

    /// <summary>
    /// Any value other than Disabled names the enabled sprite.
    /// </summary>
    public static string Name(AnchorIconSprite sprite) => sprite == AnchorIconSprite.Disabled
        ? "FlashLightIcon_Disabled" : "FlashLightIcon_:Enabled";
}
