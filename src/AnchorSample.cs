/*
 * Holds one measurement: a rectangle, or a failure reason with an optional error message, plus the
 * source that supplied it; Of, Missing and Thrown build the three cases.
 */
namespace SelroTra.GTFOCombatPanel;


/// <summary>
/// One measurement of an anchor rectangle, or the reason it failed.
/// </summary>
public readonly struct AnchorSample
{
    public readonly LayoutRect Rect;
    public readonly AnchorSampleFailure Failure;
    public readonly string Error;
    public readonly AnchorElementSource Source;

    public AnchorSample(LayoutRect rect, AnchorSampleFailure failure, string error = null, AnchorElementSource source = AnchorElementSource.None)
    {
        Rect = rect;
        Failure = failure;
        Error = error;
        Source = source;
    }

    public static AnchorSample Of(LayoutRect rect, AnchorElementSource source = AnchorElementSource.None)
    {
        return new AnchorSample(rect, AnchorSampleFailure.None, null, source);
    }

    public static AnchorSample Missing(AnchorSampleFailure failure)
    {
        // The default rectangle has zero size, so even Missing(None) is not Measured.
        return new AnchorSample(default, failure);
    }

    public static AnchorSample Thrown(string error)
    {
        return new AnchorSample(default, AnchorSampleFailure.Unmeasurable, error);
    }

    public bool Measured
    {
        // Failure None with a zero-width or zero-height rectangle still counts as unmeasured;
        // AnchorSamplePolicy.Attempt then records it as Unmeasurable.
        get { return Failure == AnchorSampleFailure.None && Rect.Width > 0f && Rect.Height > 0f; }
    }
}
