namespace SelroTra.GTFOCombatPanel;

// The board has more than one reason to look at a result page in the same frame, so the
// pointer is read at most once per frame. It is keyed on the frame number rather than on a
// timestamp so that a repeated asking is exactly as deterministic as a single one.
public sealed class ResultPointerFrameCache {
    private const int NoFrame = int.MinValue;

    private int _frame = NoFrame;
    private int _samples;

    public int Frame => _frame;
    public int Samples => _samples;

    // Whether this frame's answer is already recorded, so the caller can skip the readers.
    public bool Sampled(int frame) => frame == _frame;

    // Reserves the frame for the caller to record. A frame already recorded is not reserved
    // again, which is what keeps "three questions in one frame cost one read" true.
    public bool Claim(int frame) {
        // A second claim in the same frame is refused. Samples therefore counts distinct frames,
        // not questions.
        if (frame == _frame) return false;
        _frame = frame;
        _samples++;
        return true;
    }

    /// <summary>
    /// After Forget, the next Claim succeeds even for the same frame number.
    /// </summary>
    public void Forget() => _frame = NoFrame;
}
