namespace SelroTra.GTFOCombatPanel;

/// <summary>
/// What one scanner recharge reading meant to <see cref="ScannerCooldownLedger"/>. Only Started
/// counts a scan use; Completed ends a session and Baseline anchors the first start without
/// counting it.
/// </summary>
public enum ScannerCooldownSignal
{
    Unavailable,
    Idle,
    Baseline,
    Started,
    Continuing,
    Completed,
}
