namespace SelroTra.GTFOCombatPanel
{
    /// <summary>
    /// The taxonomy for an impact table that was not drawn, and the capacity of
    /// the per-run ledger that scopes the diagnostic to it.
    /// </summary>
    /// <remarks>
    /// The known keys are the anchor and defer keys below and the spot keys
    /// built from <see cref="SpotPrefix"/> and <see cref="SpotReasons"/>;
    /// nothing else is known.
    /// </remarks>
    public static class HudAbsence
    {
        /// <summary>The visible anchor resolver measured no usable region this apply.</summary>
        public const string AnchorUnmeasured = "anchor:unmeasured";

        /// <summary>The resolver used part of the region, with the remainder unknown.</summary>
        public const string AnchorPartial = "anchor:partial";

        /// <summary>The anchor was measured but sits between two occupied rows.</summary>
        public const string AnchorNoFreePlace = "anchor:no-free-place";

        /// <summary>Inventory equipment occupants overlapped the preferred impact placement.</summary>
        public const string DeferOverlap = "defer:overlap";

        /// <summary>
        /// Inventory equipment rows could not all be measured, so the fallback
        /// was deferred rather than cleared.
        /// </summary>
        public const string DeferIncomplete = "defer:incomplete";

        /// <summary>
        /// The fallback spot prefix; the known reasons are <see cref="SpotReasons"/>.
        /// </summary>
        public const string SpotPrefix = "spot:";

        /// <summary>The relative suffix of each spot diagnostic; SpotPrefix carries the family.</summary>
        public static readonly string[] SpotReasons = { "right-row", "below-measured", "above-measured", "right-column", "least-overlap" };

        /// <summary>
        /// The spot diagnostic for one fallback placement, or &lt;c&gt;null&lt;/c&gt;
        /// for an empty reason.
        /// </summary>
        public static string Spot(string reason)
        {
            // Spot does not check the reason against SpotReasons; IsKnown and Claim do that.
            // Returning null for an empty reason keeps a bare "spot:" from being produced.
            return string.IsNullOrEmpty(reason) ? null : SpotPrefix + reason;
        }

        /// <summary>True only for one of the five fallback placement reasons.</summary>
        public static bool IsSpotReason(string reason)
        {
            if (string.IsNullOrEmpty(reason))
            {
                return false;
            }
            for (int i = 0; i < SpotReasons.Length; i++)
            {
                // The comparison is ordinal and case-sensitive, so "Right-Row" is not a spot
                // reason.
                if (string.Equals(SpotReasons[i], reason, System.StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True only for the closed absence key set above. An empty or unknown
        /// key is not known.
        /// </summary>
        public static bool IsKnown(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }
            if (string.Equals(key, AnchorUnmeasured, System.StringComparison.Ordinal))
            {
                return true;
            }
            if (string.Equals(key, AnchorPartial, System.StringComparison.Ordinal))
            {
                return true;
            }
            if (string.Equals(key, AnchorNoFreePlace, System.StringComparison.Ordinal))
            {
                return true;
            }
            if (string.Equals(key, DeferOverlap, System.StringComparison.Ordinal))
            {
                return true;
            }
            if (string.Equals(key, DeferIncomplete, System.StringComparison.Ordinal))
            {
                return true;
            }
            // After the five fixed keys, only the spot family remains. A key must carry the exact
            // prefix and a listed suffix.
            if (!key.StartsWith(SpotPrefix, System.StringComparison.Ordinal))
            {
                return false;
            }
            // A bare "spot:" leaves an empty suffix, which IsSpotReason rejects.
            return IsSpotReason(key.Substring(SpotPrefix.Length));
        }

        /// <summary>
        /// At most this many distinct absence reasons are written in one run.
        /// </summary>
        public const int Capacity = 10;
    }

    /// <summary>
    /// The per-run set of distinct, known absence reasons already written,
    /// bounded by <see cref="HudAbsence.Capacity"/> (ten). Scoped to the level
    /// lifetime and cleared at level cleanup with the per-level counters.
    /// </summary>
    /// <remarks>
    /// A Claim that returns true is the single move that authorizes one
    /// "diagnostic: absence=" line; false means the key is unknown, already
    /// claimed this run, or the count is already at capacity, and emits
    /// nothing.
    /// </remarks>
    public sealed class HudAbsenceLedger
    {
        /// <summary>How many distinct reasons this run has already written.</summary>
        public int Count
        {
            get { return _claimed.Count; }
        }

        /// <summary>True once anything has been written this run.</summary>
        public bool Any
        {
            get { return _claimed.Count > 0; }
        }

        /// <summary>
        /// Forgets every claim, so each level carries its own first absence of
        /// each kind.
        /// </summary>
        public void Clear()
        {
            if (_claimed.Count > 0)
            {
                _claimed.Clear();
            }
        }

        /// <summary>
        /// Records &lt;paramref name="key"/&gt; as claimed iff it is a known key,
        /// not already claimed this run, and the count is below capacity. Only
        /// a true return authorizes the line.
        /// </summary>
        public bool Claim(string key)
        {
            // Unknown keys are rejected first, so they never take a capacity slot.
            if (!HudAbsence.IsKnown(key))
            {
                return false;
            }
            // Duplicates are rejected before the capacity check, so a repeat returns false even
            // when the ledger is below capacity.
            if (_claimed.Contains(key))
            {
                return false;
            }
            // The known set is 5 fixed keys plus 5 spot keys, which is exactly Capacity (10). This
            // limit only bites if more known keys are added.
            if (_claimed.Count >= HudAbsence.Capacity)
            {
                return false;
            }
            _claimed.Add(key);
            return true;
        }

        /// <summary>
        /// Presized to Capacity, and Claim never adds past it, so the list never grows.
        /// </summary>
        private readonly System.Collections.Generic.List<string> _claimed = new System.Collections.Generic.List<string>(HudAbsence.Capacity);
    }
}
