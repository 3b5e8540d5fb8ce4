namespace SelroTra.GTFOCombatPanel;

// Treat the first positive completion proof as terminal within a page lifetime
// so a repeated refresh cannot make readiness flicker.
public sealed class CompletionReadiness
{
    nint _page;

    bool _ready;

    public nint Page => _page;

    public bool Ready => _ready;

    /// <summary>
    /// Returns true only when the page changes; rebinding the same page keeps readiness, so a
    /// refresh cannot reset it.
    /// </summary>
    public bool Bind(nint page)
    {
        if (page == _page)
        {
            return false;
        }

        _page = page;
        _ready = false;
        return true;
    }

    /// <summary>
    /// Once ready, later incomplete evidence is ignored until Bind or Forget.
    /// </summary>
    public bool Observe(CompletionEvidence evidence)
    {
        if (!_ready && evidence.Complete)
        {
            _ready = true;
        }

        return _ready;
    }

    public void Forget()
    {
        _page = nint.Zero;
        _ready = false;
    }
}
