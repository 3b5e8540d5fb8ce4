using System.Collections.Generic;

namespace SelroTra.GTFOCombatPanel
{
    // One shot's contact results so far: one slot per pellet, each recording
    // whether it hit and whether any of its contacts was a weakspot. A pellet hit
    // more than once still counts as one hit.
    public sealed class ShotSample
    {
        /// <summary>
        /// Pellet index to "any contact was a weakspot".
        /// </summary>
        readonly Dictionary<int, bool> _hits = new();
        /// <summary>
        /// -1 until the first BeginPellet; contacts before that are ignored.
        /// </summary>
        int _pellet = -1;
        public bool Blind;

        // Pellets begun so far.
        public int Fired { get; private set; }

        // Pellet slots that hit at least once.
        public int Hits => _hits.Count;

        // Weakspot contacts, deduplicated one slot at a time.
        public int WeakspotHits
        {
            get
            {
                int n = 0;
                foreach (var weak in _hits.Values) if (weak) n++;
                return n;
            }
        }

        // Called once per trace/pellet; directs subsequent Contact calls to the correct bucket.
        public void BeginPellet() { _pellet = Fired++; }
        /// <summary>
        /// The weakspot bit is OR'ed, so one weak contact sticks. E.g. a body then a weak contact
        /// on pellet 0 gives 1 hit and 1 weakspot hit.
        /// </summary>
        public void Contact(bool weakspot)
        {
            if (_pellet < 0) return;
            _hits.TryGetValue(_pellet, out bool w);
            _hits[_pellet] = w || weakspot;
        }
    }
}
