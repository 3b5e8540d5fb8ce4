/*
 * Declares the panel's shared vocabulary, with no state and no running code. Enums name camera
 * sources, projection modes, canvas modes, anchor element sources, lookup and sampling outcomes,
 * bot scan signals, completion candidates, damage kinds and failure-band proof states. String
 * constants hold element ids and scene object names.
 */
namespace SelroTra.GTFOCombatPanel;

public enum AnchorCameraSource
{
    None,
    HudWorldCamera,
    CanvasWorldCamera,
    PageCamera,
    MainCamera,
    AllCameras,
    ElementCanvas,
    CellUiCamera
}

public enum AnchorProjection
{
    None,
    Camera,
    CameraLessOverlay,
    Rect
}

public static class AnchorElementNames
{
    public const string Flashlight = "flashlight";
    public const string BackgroundFade = "background-fade";
    public const string BackgroundFadeObject = "Background Fade";
    public const string FlashlightEnabledObject = "FlashLightIcon_:Enabled";
    public const string FlashlightDisabledObject = "FlashLightIcon_Disabled";
}

public enum AnchorElementSource
{
    None,
    Flashlight,
    BackgroundFade
}

public enum AnchorCanvasMode
{
    Unknown,
    Overlay,
    ScreenSpaceCamera,
    WorldSpace
}

public enum AnchorIconSprite
{
    /// <summary>
    /// Numbering starts at 1, so default(AnchorIconSprite) is 0 and matches neither named member;
    /// an unset value can be told apart from either sprite.
    /// </summary>
    Enabled = 1,
    Disabled = 2
}

public enum AnchorLookupOutcome
{
    None,
    Found,
    Missing,
    Unreadable
}

public enum AnchorSampleFailure
{
    None,
    NoCamera,
    NoIcon,
    Unmeasurable,
    NoProjection
}

public enum BotScanSignal
{
    Unavailable,
    Continuing,
    Started
}

public enum CompletionCandidateKind
{
    Missing,
    Hidden,
    Visible
}

internal enum DamageKind
{
    Unknown,
    Bullet,
    Melee,
    Fire,
    Push,
    Explosion
}

public enum FailureBandProofState
{
    Proven,
    ClientOwned,
    OverlapsControls,
    ScanIncomplete,
    ActiveControls,
    NativeFooterAbsent,
    BandNotPageMeasured
}
