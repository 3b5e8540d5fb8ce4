using System;

namespace SelroTra.GTFOCombatPanel
{
    /// <summary>A debounce deadline for a burst of reloads.
    /// <para>Each call to <see cref="Arm"/> sets the deadline <see cref="DebounceMilliseconds"/> after the
    /// given instant, so a burst settles before <see cref="Consume"/> reports it once.</para></summary>
    public sealed class ReloadGate
    {
        public const int DebounceMilliseconds = 300;

        private long _dueTicks;
        private volatile bool _armed;

        public bool Armed => _armed;

        public void Arm(long nowTicks)
        {
            // Example: armed at tick 0, the deadline is 300 × 10,000 = 3,000,000 ticks; arming
            // again during a burst pushes it later.
            _dueTicks = nowTicks + (long)DebounceMilliseconds * TimeSpan.TicksPerMillisecond;
            _armed = true;
        }

        /// <summary>True exactly once for each armed burst: when the debounce has elapsed.</summary>
        public bool Consume(long nowTicks)
        {
            if (!_armed || nowTicks < _dueTicks)
            {
                return false;
            }

            // Clearing the flag makes later calls false until Arm runs again.
            _armed = false;
            return true;
        }
    }
}
