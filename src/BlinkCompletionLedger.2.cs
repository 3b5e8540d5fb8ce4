/*
 * Tracks which targets still need a completed reveal routine, keyed by a nonzero id and split into
 * name targets and artwork targets. Require registers targets, Start binds the latest routine id
 * to a target and clears its done mark, and Finish marks it done only when the routine id matches.
 * A refused Require sets a sticky flag that keeps every readiness answer false until Clear.
 */
using System.Collections.Generic;
using System.Linq;

namespace SelroTra.GTFOCombatPanel
{
    public sealed class BlinkCompletionLedger
    {
        private bool _missing;

        public int Names => _targets.Values.Count(e => e.Name);

        public int Artwork => _targets.Values.Count(e => !e.Name);

        public int Completed => _targets.Values.Count(e => e.Done);

        public int Count => _targets.Count;

        /// <summary>
        /// True when there are no name targets, unless a Require was refused; ArtworkReady also
        /// needs at least one artwork target.
        /// </summary>
        public bool NamesReady => !_missing && _targets.Values.Where(e => e.Name).All(e => e.Done);

        public bool ArtworkReady => !_missing && Artwork > 0 && _targets.Values.Where(e => !e.Name).All(e => e.Done);

        public bool Ready => NamesReady && ArtworkReady;

        public void Require(long target, bool name)
        {
            // Once 64 distinct targets are held, new ids are refused, but ids already present are
            // still accepted.
            if (target == 0L || (_targets.Count >= 64 && !_targets.ContainsKey(target)))
            {
                _missing = true;
                return;
            }

            if (!_targets.TryGetValue(target, out Entry entry))
            {
                _targets[target] = entry = new Entry();
            }

            // The flag is or-ed, so a target required once as a name stays a name target.
            entry.Name |= name;
        }

        public void Start(long target, long routine)
        {
            if (routine == 0L || !_targets.TryGetValue(target, out Entry entry))
            {
                return;
            }

            entry.Routine = routine;
            entry.Done = false;
        }

        public void Finish(long target, long routine, bool naturallyRevealed)
        {
            // A finish from an older routine carries a different id and is ignored, so it cannot
            // settle a target that was restarted.
            if (routine == 0L || !_targets.TryGetValue(target, out Entry entry) || entry.Routine != routine)
            {
                return;
            }

            entry.Done = naturallyRevealed;
        }

        public void Clear()
        {
            _targets.Clear();
            _missing = false;
        }

        private readonly Dictionary<long, Entry> _targets = new Dictionary<long, Entry>();

        private sealed class Entry
        {
            public bool Name;
            public bool Done;
            public long Routine;
        }
    }
}
