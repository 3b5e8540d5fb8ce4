namespace SelroTra.GTFOCombatPanel;

/// <summary>
/// A potentially lossy broadcast can miss Lobby and repeat the still-current InLevel state. One
/// repeat arms the next Generating without erasing anything; two start-state observations prove the
/// next expedition.
/// </summary>
public sealed class ExpeditionLifecycle
{
    private bool _armed;
    private bool _started;

    /// <summary>
    /// Generating resets unless an InLevel already armed it with no start yet; InLevel resets only
    /// when nothing armed it, e.g. missing Generating.
    /// </summary>
    public bool ShouldReset(string state)
    {
        if (state == "Generating")
        {
            if (_armed && !_started) return false;
            _armed = true;
            _started = false;
            return true;
        }

        if (state == "InLevel")
        {
            if (_started) return false;
            _started = true;
            if (_armed) return false;
            _armed = true; return true;
        }

        // Lobby disarms so the next Generating always resets.
        if (state == "Lobby" || state == "NoLobby")
        {
            _armed = false;
            _started = false;
        }
        return false;
    }
}
