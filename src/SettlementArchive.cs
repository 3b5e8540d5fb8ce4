using System;

namespace SelroTra.GTFOCombatPanel;

/// <summary>
/// Write-once per result page.  The same page may be refreshed if the row content
/// changed; a new page or run always earns one new archive attempt.
/// </summary>
internal sealed class SettlementArchive
{
    private nint _page;
    private uint _run;
    private bool _written;
    private string? _content;

    /// <summary>True if nothing has been written yet for this page and run, so a new file is due.</summary>
    internal bool ShouldWrite(nint page, uint run)
    {
        // A failed write never reaches MarkWritten, so the same page and run try again next time.
        return !_written || _page != page || _run != run;
    }

    /// <summary>True if this exact page/run already wrote rows that must be refreshed now.</summary>
    internal bool ShouldRefresh(nint page, uint run, string? content)
    {
        // Always false before the first MarkWritten and for any other page or run. A null and a
        // non-null content count as different.
        return _written && _page == page && _run == run
            && !string.Equals(_content, content, StringComparison.Ordinal);
    }

    internal void MarkWritten(nint page, uint run, string? content = null)
    {
        _page = page;
        _run = run;
        _written = true;
        _content = content;
    }

    internal void Forget()
    {
        _page = IntPtr.Zero;
        _run = 0;
        _written = false;
        _content = null;
    }
}
