namespace SelroTra.GTFOCombatPanel
{
    /// <summary>
    /// Merge rules between this client's own figures and synced snapshots. Exactness ranks absent,
    /// then estimated, then observed, and damage only moves up that order.
    /// </summary>
    public static class CombatMerge
    {
        // A host observation may fill a figure only locally unknown.
        static bool LocalExact(bool observed, bool estimated) => observed && !estimated;

        public static bool HostSuppliesDamage(bool hostObserved) => hostObserved;
        /// <summary>
        /// Exact local accuracy (observed and not estimated) always wins. Otherwise the host
        /// supplies it whenever it carries either flag, so an estimate can replace a local
        /// estimate.
        /// </summary>
        public static bool HostSuppliesAccuracy(bool localObserved, bool localEstimated, bool hostObserved, bool hostEstimated)
        {
            if (LocalExact(localObserved, localEstimated)) return false;
            return hostObserved || hostEstimated;
        }

        /// <summary>
        /// A host figure of 0 counts as unreported and keeps the local value; any nonzero host
        /// figure replaces it, even a smaller one. E.g. local 3, host 0 gives 3; local 3, host 2
        /// gives 2.
        /// </summary>
        public static long MergeCount(long local, long host) => host != 0 ? host : local;

        // Melee and scout kills ride their own flag groups and are not part of
        // this group.
        public static bool KillGroupReported(in SyncSnapshot snap) =>
            AnyFigure(snap.KillMinor,  snap.KillElite,  snap.KillBoss,
                      snap.SleepingMinorKills, snap.SleepingEliteKills, snap.SleepingBossKills,
                      snap.UnknownStateMinorKills, snap.UnknownStateEliteKills, snap.UnknownStateBossKills);

        /// <summary>
        /// Null or empty input gives false. Any nonzero figure counts, negative ones included.
        /// </summary>
        public static bool AnyFigure(params long[] figures)
        {
            if (figures == null) return false;
            foreach (long figure in figures) if (figure != 0) return true;
            return false;
        }

        // A host health observation is authoritative even when it is the valid
        // figure 0.
        public static double MergeAmount(double local, bool localObserved, double host, bool hostObserved) =>
            hostObserved && double.IsFinite(host) ? host :
            (double.IsFinite(local) ? local : 0.0);

        // ---- Building a complete team from the scan's own read-model ---------

        // Copy what the scan already holds for the local player.
        public static CombatPlayer Project(CombatPlayer local) => local == null ? null : local.Clone();

        // ---- Applying a member snapshot --------------------------------------

        // Applies a member's synced snapshot to the display. For the local player's
        // own snapshot, accuracy, support role and the once-credited tool, scan and
        // supply figures stay with the local pipeline.
        public static void ApplyRemote(CombatPlayer display, in SyncSnapshot snap,
                                       int primarySlot, int specialSlot, int classSlot, int meleeSlot, ulong localLookup)
        {
            if (display == null) return;
            // Ownership decides whether accuracy, support role, glue, scan, supply and health come
            // from the snapshot or stay local.
            bool own = snap.Owner == localLookup;

            // PlayerCombatStats is a class, so the restores below change display.Total itself.
            var total = display.Total;

            // Damage: accept only by explicit exactness order. A host can fill a
            // missing data point with an estimate; a same-or-lower source is never
            // "preferred" merely by being next in line.
            if (AcceptsDamage(total.EnemyDamageObserved, total.EnemyDamageEstimated,
                              snap.Has(SyncFlags.EnemyDamageObserved),
                              snap.Has(SyncFlags.EnemyDamageEstimated)))
                total.RestoreEnemyDamage(snap.EnemyDamage, snap.Has(SyncFlags.EnemyDamageObserved), snap.Has(SyncFlags.EnemyDamageEstimated));
            // Observed friendly fire is first-class data. Preserve explicit zero
            // instead of treating the valid figure as a missing field.
            if (AcceptsDamage(total.FriendlyFireObserved, total.FriendlyFireEstimated,
                              snap.Has(SyncFlags.FriendlyFireObserved),
                              snap.Has(SyncFlags.FriendlyFireEstimated)))
                total.RestoreFriendlyFireDamage(snap.FriendlyFire, snap.Has(SyncFlags.FriendlyFireObserved), snap.Has(SyncFlags.FriendlyFireEstimated));
            // A non-owner must never overwrite an exact local player's pipeline.
            // Estimated data only fills a gap.
            if (!own) MergeAccuracy(total, (long)snap.Shots, (long)snap.Hits, (long)snap.WeakHits,
                                     snap.Has(SyncFlags.AccuracyObserved), snap.Has(SyncFlags.AccuracyEstimated));
            // Sticky: a later snapshot without the flag never clears it.
            display.StatisticsAvailable = display.StatisticsAvailable || snap.Has(SyncFlags.StatisticsAvailable);
            // Only ever switches on; the own player's role comes from the local pipeline.
            if (!own) display.SupportRole = display.SupportRole || snap.Has(SyncFlags.SupportRole);

            var impact = display.Impact;
            // KillDetail is a group: kill kinds absent from a group snapshot mean none,
            // not unknown.
            if (KillGroupReported(snap))
            {
                // The whole group is overwritten, zeros included, so a kind missing from a
                // reported group drops to zero.
                impact.MinorKills  = snap.KillMinor;  impact.EliteKills  = snap.KillElite;  impact.BossKills = snap.KillBoss;
                impact.SleepingMinorKills = snap.SleepingMinorKills;
                impact.SleepingEliteKills = snap.SleepingEliteKills;
                impact.SleepingBossKills  = snap.SleepingBossKills;
                impact.UnknownStateMinorKills = snap.UnknownStateMinorKills;
                impact.UnknownStateEliteKills = snap.UnknownStateEliteKills;
                impact.UnknownStateBossKills  = snap.UnknownStateBossKills;
            }
            // Melee and Scout own flag groups; a group is restored when it is flagged
            // as observed or carries a kill of any state.
            if (snap.Has(SyncFlags.MeleeKillsObserved) || AnyFigure(snap.KillMelee, snap.SleepingMeleeKills, snap.UnknownStateMeleeKills))
            {
                // The observed bit is OR'ed in, so a later snapshot without the flag does not
                // clear it.
                impact.MeleeKills = snap.KillMelee; impact.MeleeKillsObserved |= snap.Has(SyncFlags.MeleeKillsObserved);
                impact.SleepingMeleeKills = snap.SleepingMeleeKills;
                impact.UnknownStateMeleeKills = snap.UnknownStateMeleeKills;
            }
            if (snap.Has(SyncFlags.ScoutKillsObserved) || AnyFigure(snap.KillScout, snap.SleepingScoutKills, snap.UnknownStateScoutKills))
            {
                impact.ScoutKills = snap.KillScout; impact.ScoutKillsObserved |= snap.Has(SyncFlags.ScoutKillsObserved);
                impact.SleepingScoutKills = snap.SleepingScoutKills;
                impact.UnknownStateScoutKills = snap.UnknownStateScoutKills;
            }
            if (snap.Has2(SyncFlags2.ScoutDamageObserved))
            {
                // A non-finite or non-positive figure is stored as 0 but still marked observed.
                // The estimated bit is replaced, not OR'ed.
                impact.ScoutDamage = double.IsFinite(snap.ScoutEnemyDamage) && snap.ScoutEnemyDamage > 0 ? snap.ScoutEnemyDamage : 0;
                impact.ScoutDamageObserved = true; impact.ScoutDamageEstimated = snap.Has2(SyncFlags2.ScoutDamageEstimated);
            }
            // Every count below keeps the local value when the snapshot carries 0.
            impact.Stagger       = MergeCount(impact.Stagger, snap.Stagger);
            impact.Revives       = MergeCount(impact.Revives, snap.Revives);
            long downs      = MergeCount(impact.Downs, snap.Downs);
            // The int fields saturate rather than wrap. E.g. a merged 3,000,000,000 is stored as
            // int.MaxValue.
            impact.Downs         = downs > int.MaxValue ? int.MaxValue : (int)downs;
            long loneSurvivor = MergeCount(impact.LoneSurvivor, snap.LoneSurvivor);
            impact.LoneSurvivor    = loneSurvivor > int.MaxValue ? int.MaxValue : (int)loneSurvivor;
            long friendlyFireDeaths = MergeCount(impact.FriendlyFireDeaths, snap.FriendlyFireDeaths);
            impact.FriendlyFireDeaths    = friendlyFireDeaths > int.MaxValue ? int.MaxValue : (int)friendlyFireDeaths;
            impact.SentryShots   = MergeCount(impact.SentryShots, snap.SentryShots);
            impact.SentryHits    = MergeCount(impact.SentryHits, snap.SentryHits);
            // Only a positive finite figure replaces local sentry damage; 0 or NaN keeps it.
            impact.SentryDamage  = float.IsFinite(snap.SentryDamage) && snap.SentryDamage > 0 ? snap.SentryDamage : impact.SentryDamage;
            impact.MineDeployments = MergeCount(impact.MineDeployments, snap.MineDeployments);
            impact.MinePickups   = MergeCount(impact.MinePickups, snap.MinePickups);
            impact.MineTriggers  = MergeCount(impact.MineTriggers, snap.MineTriggers);
            impact.MineDamage    = float.IsFinite(snap.MineDamage) && snap.MineDamage > 0 ? snap.MineDamage : impact.MineDamage;
            // Glue totals are counted by the owning client; the local player's own
            // figures are never replaced by the synced copy.
            if (!own && snap.GlueShots > 0)
            {
                // The three glue figures are replaced together so hits and glued enemies stay
                // paired with their shot count.
                impact.GlueShots = snap.GlueShots; impact.GlueHits = snap.GlueHits; impact.GluedEnemies = snap.GluedEnemies;
            }
            // Scans: a known scan figure stays authoritative and is not overwritten
            // by a remote one.
            if (!own && !impact.ScanUsesKnown)
            {
                impact.ScanUses = MergeCount(impact.ScanUses, snap.ScanUses);
                impact.ScanFirstMarks = MergeCount(impact.ScanFirstMarks, snap.ScanFirstMarks);
                impact.ScanMarks = MergeCount(impact.ScanMarks, snap.ScanMarks);
            }
            // Supply uses are cumulative totals counted by the owning client.
            if (!own && snap.SupplyUses != 0)
            {
                // Uses and efficiency sum travel together; replacing one alone would skew any
                // ratio taken from them.
                impact.SupplyUses = snap.SupplyUses; impact.SupplyEfficiencySum = snap.SupplyEfficiencySum;
            }
            // OR'ed even for the own snapshot, so the estimated mark can only switch on.
            impact.ScanEstimated |= snap.Has(SyncFlags.ScanEstimated);

            // Self-supply kind knowledge swaps together with its numerators: when
            // the counts change, the cached kinds no longer match and are reset.
            if (!own && snap.SelfSupplyUses != 0)
            {
                // Compared before the counts are overwritten below. E.g. cached 4 uses with known
                // kinds and a snapshot reporting 5 clears the tool and medical split.
                if (impact.SelfSupplyKindsKnown
                    && (impact.SelfSupplyUses != (long)snap.SelfSupplyUses
                        || impact.SelfAmmoUses != (long)snap.SelfAmmoUses))
                {
                    impact.SelfToolUses = 0;
                    impact.SelfMedicalUses = 0;
                    impact.SelfSupplyKindsKnown = false;
                    impact.SelfMedicalKnown = false;
                }
                impact.SelfSupplyUses = snap.SelfSupplyUses;
                impact.SelfAmmoUses = snap.SelfAmmoUses;
            }

            // The own player's health figure is only filled while still missing;
            // another member's figure replaces the local copy.
            if (own)
            {
                // For the own player a synced figure only fills a missing (zero or negative) local
                // value.
                if (impact.HealthLost <= 0 && snap.HealthLost > 0 && float.IsFinite(snap.HealthLost)) impact.HealthLost = snap.HealthLost;
            }
            else if (snap.HealthLost > 0 && float.IsFinite(snap.HealthLost)) impact.HealthLost = snap.HealthLost;

            // Primary and special slots share one merge path; nothing happens when the slot's
            // present flag is missing.
            MergeWeapon(display, snap, own, primarySlot, SyncFlags.PrimaryPresent, SyncFlags.PrimaryAccuracyObserved, SyncFlags.PrimaryAccuracyEstimated, SyncFlags.PrimaryDamageObserved, SyncFlags.PrimaryDamageEstimated, SyncFlags.PrimaryFriendlyFireObserved, SyncFlags.PrimaryFriendlyFireEstimated,
                        snap.PrimaryArchetypeId, snap.PrimaryGearCategory, snap.GetPrimaryName(),
                        snap.PrimaryShots, snap.PrimaryHits, snap.PrimaryWeakHits, snap.PrimaryEnemyDamage, snap.PrimaryFriendlyFire);
            MergeWeapon(display, snap, own, specialSlot, SyncFlags.SpecialPresent, SyncFlags.SpecialAccuracyObserved, SyncFlags.SpecialAccuracyEstimated, SyncFlags.SpecialDamageObserved, SyncFlags.SpecialDamageEstimated, SyncFlags.SpecialFriendlyFireObserved, SyncFlags.SpecialFriendlyFireEstimated,
                        snap.SpecialArchetypeId, snap.SpecialGearCategory, snap.GetSpecialName(),
                        snap.SpecialShots, snap.SpecialHits, snap.SpecialWeakHits, snap.SpecialEnemyDamage, snap.SpecialFriendlyFire);
            // The class slot carries identity only; no counters are merged for it.
            if (snap.Has(SyncFlags.ClassPresent))
                display.Weapon(classSlot, snap.ClassArchetypeId, snap.GetClassName(), authoritative: true);
            if (snap.Has(SyncFlags.MeleePresent))
            {
                // Only melee damage is merged here. Melee accuracy is never taken from the
                // snapshot.
                var w = display.Weapon(meleeSlot, snap.MeleeArchetypeId, snap.GetMeleeName(), authoritative: true);
            // KillMelee is group-gated and already restored with the other
            // impact kinds above.
            if (CombatMerge.AcceptsDamage(w.Counters.EnemyDamageObserved, w.Counters.EnemyDamageEstimated,
                        snap.Has(SyncFlags.MeleeDamageObserved), snap.Has(SyncFlags.MeleeDamageEstimated)))
                    w.Counters.RestoreEnemyDamage(snap.MeleeEnemyDamage, snap.Has(SyncFlags.MeleeDamageObserved), snap.Has(SyncFlags.MeleeDamageEstimated));
            }
        }

        /// <summary>
        /// Replaces the figures outright instead of adding. RestoreAccuracy clamps hits to shots
        /// and weakspot hits to hits.
        /// </summary>
        static void MergeAccuracy(PlayerCombatStats target, long hostShots, long hostHits, long hostWeak,
                                  bool hostObserved, bool hostEstimated)
        {
            if (target == null) return;
            if (!HostSuppliesAccuracy(target.AccuracyObserved, target.AccuracyEstimated,
                                      hostObserved, hostEstimated)) return;
            target.RestoreAccuracy(hostShots, hostHits, hostWeak, hostObserved, hostEstimated);
        }

        static void MergeWeapon(CombatPlayer display, in SyncSnapshot snap, bool own, int slot,
                                SyncFlags present, SyncFlags accuracyObserved, SyncFlags accuracyEstimated, SyncFlags damageObserved, SyncFlags damageEstimated,
                                SyncFlags friendlyObserved, SyncFlags friendlyEstimated,
                                uint archetypeId, uint gearCategoryId, string name, long shots, long hits, long weak, double damage, double friendly)
        {
            // An absent slot is never created, so a snapshot cannot add a weapon row that it does
            // not flag.
            if (!snap.Has(present)) return;
            var w = display.Weapon(slot, archetypeId, name, gearCategoryId, authoritative: true);
            // When Weapon yields no row, the slot's figures are dropped.
            if (w == null) return;
            var counters = w.Counters;
            // Apply the same explicit exactness rule to damage. Estimated damage
            // only improves a previously empty field.
            if (AcceptsDamage(counters.EnemyDamageObserved, counters.EnemyDamageEstimated,
                              snap.Has(damageObserved), snap.Has(damageEstimated)))
                counters.RestoreEnemyDamage(damage, snap.Has(damageObserved), snap.Has(damageEstimated));
            if (AcceptsDamage(counters.FriendlyFireObserved, counters.FriendlyFireEstimated,
                              snap.Has(friendlyObserved), snap.Has(friendlyEstimated)))
                counters.RestoreFriendlyFireDamage(friendly, snap.Has(friendlyObserved), snap.Has(friendlyEstimated));
            // Same rule as the player total: the own player's weapon accuracy stays local.
            if (!own) MergeAccuracy(counters, shots, hits, weak, snap.Has(accuracyObserved), snap.Has(accuracyEstimated));
        }

        // Damage only upgrades: absent (0) < estimated (1) < observed (2). An
        // equal figure from a lower-trust source must never displace it.
        static bool AcceptsDamage(bool localPresent, bool localEstimated, bool incomingPresent, bool incomingEstimated) =>
            Exactness(incomingPresent, incomingEstimated) > Exactness(localPresent, localEstimated);

        /// <summary>
        /// E.g. present and estimated gives 1, present and not estimated gives 2. An estimated flag
        /// without the present flag ranks 0, so such a figure is never accepted.
        /// </summary>
        public static int Exactness(bool present, bool estimated) => present ? (estimated ? 1 : 2) : 0;

        // ---- Routing: combine a host-derived row with the client's own push ---
        // The client's own push supplies accuracy, scan and supply usage where it
        // carries them; everything else stays with the host-derived row.
        public static SyncSnapshot PreferClientOwned(in SyncSnapshot hostRow, in SyncSnapshot clientRow)
        {
            // Everything not overridden below stays as the host reported it.
            var r = hostRow;
            // Client accuracy is taken only when flagged observed. The observed bit is forced on
            // and the estimated bit follows the client.
            if (clientRow.Has(SyncFlags.AccuracyObserved))
            {
                r.Shots = clientRow.Shots; r.Hits = clientRow.Hits; r.WeakHits = clientRow.WeakHits;
                r.Set(SyncFlags.AccuracyObserved, true);
                r.Set(SyncFlags.AccuracyEstimated, clientRow.Has(SyncFlags.AccuracyEstimated));
            }
            // A nonzero scan figure moves all three scan counts and their estimated mark across as
            // one block.
            if (clientRow.ScanUses != 0 || clientRow.ScanFirstMarks != 0 || clientRow.ScanMarks != 0)
            {
                r.ScanUses = clientRow.ScanUses; r.ScanFirstMarks = clientRow.ScanFirstMarks; r.ScanMarks = clientRow.ScanMarks;
                r.Set(SyncFlags.ScanEstimated, clientRow.Has(SyncFlags.ScanEstimated));
            }
            // Zero means the client did not carry supply usage, so the host's figures stay.
            if (clientRow.SupplyUses != 0)
            {
                r.SupplyUses = clientRow.SupplyUses; r.SupplyEfficiencySum = clientRow.SupplyEfficiencySum;
            }
            if (clientRow.SelfSupplyUses != 0)
            {
                r.SelfSupplyUses = clientRow.SelfSupplyUses; r.SelfAmmoUses = clientRow.SelfAmmoUses;
            }
            return r;
        }
    }
}
