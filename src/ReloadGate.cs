using System;

namespace SelroTra.GTFOCombatPanel;

// Debounces reload requests: an armed gate fires once, only after the delay has passed.
public sealed class ReloadGate {
    public const int DebounceMilliseconds = 300;

    private long _dueTicks;
    private volatile bool _armed;

    public bool Armed => _armed;

    public void Arm(long nowTicks) {
        // Each Arm pushes the due time back. With Arm at t and again at t+200 ms, the gate fires
        // once at t+500 ms.
        _dueTicks = nowTicks + DebounceMilliseconds * TimeSpan.TicksPerMillisecond;
        _armed = true;
    }

    public bool Consume(long nowTicks) {
        if (!_armed) return false;
        if (nowTicks < _dueTicks) return false;
        _armed = false;
        return true;
    }
}
