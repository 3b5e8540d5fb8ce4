/*
 * Overlays a synced snapshot row onto a display-side player record built by cloning the local one.
 * Damage figures are replaced only when the incoming figure ranks higher on exactness (absent 0,
 * estimated 1, observed 2). Accuracy is taken from the host only for other players' rows, and only
 * when the local figures are not exact observations. Most counts follow the rule that a nonzero
 * host value wins. When the row belongs to the local player, local accuracy, scan, supply, glue
 * and support-role data are kept. PreferClientOwned builds a single row from a host row with
 * client-owned fields taken from the client row.
 */
namespace SelroTra.GTFOCombatPanel
{
    public static class CombatMerge
    {
        private static bool LocalExact(bool observed, bool estimated)
        {
            return observed && !estimated;
        }

        public static bool HostSuppliesDamage(bool hostObserved)
        {
            return hostObserved;
        }

        /// <summary>
        /// Exact local accuracy is never replaced. Otherwise any host figure, observed or
        /// estimated, is taken; e.g. local observed but estimated, host estimated gives true.
        /// </summary>
        public static bool HostSuppliesAccuracy(bool localObserved, bool localEstimated, bool hostObserved, bool hostEstimated)
        {
            if (LocalExact(localObserved, localEstimated))
            {
                return false;
            }

            return hostObserved | hostEstimated;
        }

        /// <summary>
        /// Zero from the host means it has no figure: local 5 with host 0 gives 5, but local 5 with
        /// host 3 gives 3, even when the host value is lower.
        /// </summary>
        public static long MergeCount(long local, long host)
        {
            return host == 0L ? local : host;
        }

        /// <summary>
        /// The nine kill figures form one group, so a single nonzero figure makes ApplyRemote copy
        /// all nine, zeros included.
        /// </summary>
        public static bool KillGroupReported(in SyncSnapshot snap)
        {
            return AnyFigure(snap.KillMinor, snap.KillElite, snap.KillBoss,
                snap.SleepingMinorKills, snap.SleepingEliteKills, snap.SleepingBossKills,
                snap.UnknownStateMinorKills, snap.UnknownStateEliteKills, snap.UnknownStateBossKills);
        }

        /// <summary>
        /// A null or empty array gives false.
        /// </summary>
        public static bool AnyFigure(params long[] figures)
        {
            if (figures == null)
            {
                return false;
            }

            foreach (long figure in figures)
            {
                if (figure != 0L)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A finite observed host value wins; otherwise the local value is used, and a non-finite
        /// local value becomes 0.
        /// </summary>
        public static double MergeAmount(double local, bool localObserved, double host, bool hostObserved)
        {
            if (hostObserved && double.IsFinite(host))
            {
                return host;
            }

            return double.IsFinite(local) ? local : 0d;
        }

        public static CombatPlayer Project(CombatPlayer local)
        {
            return local?.Clone();
        }

        /// <summary>
        /// The owner test compares the snapshot owner with localLookup; own rows skip every field
        /// the local client measures itself.
        /// </summary>
        public static void ApplyRemote(CombatPlayer display, in SyncSnapshot snap, int primarySlot, int specialSlot, int classSlot, int meleeSlot, ulong localLookup)
        {
            if (display == null)
            {
                return;
            }

            bool own = snap.Owner == localLookup;
            PlayerCombatStats total = display.Total;

            if (AcceptsDamage(total.EnemyDamageObserved, total.EnemyDamageEstimated,
                    snap.Has(SyncFlags.EnemyDamageObserved), snap.Has(SyncFlags.EnemyDamageEstimated)))
            {
                total.RestoreEnemyDamage(snap.EnemyDamage, snap.Has(SyncFlags.EnemyDamageObserved), snap.Has(SyncFlags.EnemyDamageEstimated));
            }

            if (AcceptsDamage(total.FriendlyFireObserved, total.FriendlyFireEstimated,
                    snap.Has(SyncFlags.FriendlyFireObserved), snap.Has(SyncFlags.FriendlyFireEstimated)))
            {
                total.RestoreFriendlyFireDamage(snap.FriendlyFire, snap.Has(SyncFlags.FriendlyFireObserved), snap.Has(SyncFlags.FriendlyFireEstimated));
            }

            if (!own)
            {
                MergeAccuracy(total, (long)snap.Shots, (long)snap.Hits, (long)snap.WeakHits,
                    snap.Has(SyncFlags.AccuracyObserved), snap.Has(SyncFlags.AccuracyEstimated));
            }

            // The availability flag is only ever switched on here, never cleared.
            display.StatisticsAvailable = display.StatisticsAvailable || snap.Has(SyncFlags.StatisticsAvailable);
            if (!own)
            {
                display.SupportRole = display.SupportRole || snap.Has(SyncFlags.SupportRole);
            }

            ImpactCounters impact = display.Impact;
            if (KillGroupReported(in snap))
            {
                impact.MinorKills = snap.KillMinor;
                impact.EliteKills = snap.KillElite;
                impact.BossKills = snap.KillBoss;
                impact.SleepingMinorKills = snap.SleepingMinorKills;
                impact.SleepingEliteKills = snap.SleepingEliteKills;
                impact.SleepingBossKills = snap.SleepingBossKills;
                impact.UnknownStateMinorKills = snap.UnknownStateMinorKills;
                impact.UnknownStateEliteKills = snap.UnknownStateEliteKills;
                impact.UnknownStateBossKills = snap.UnknownStateBossKills;
            }

            // The melee group is copied when its observed flag is set or any of its figures is
            // nonzero; the observed mark stays set once set.
            if (snap.Has(SyncFlags.MeleeKillsObserved) || AnyFigure(snap.KillMelee, snap.SleepingMeleeKills, snap.UnknownStateMeleeKills))
            {
                impact.MeleeKills = snap.KillMelee;
                impact.MeleeKillsObserved = impact.MeleeKillsObserved || snap.Has(SyncFlags.MeleeKillsObserved);
                impact.SleepingMeleeKills = snap.SleepingMeleeKills;
                impact.UnknownStateMeleeKills = snap.UnknownStateMeleeKills;
            }

            if (snap.Has(SyncFlags.ScoutKillsObserved) || AnyFigure(snap.KillScout, snap.SleepingScoutKills, snap.UnknownStateScoutKills))
            {
                impact.ScoutKills = snap.KillScout;
                impact.ScoutKillsObserved = impact.ScoutKillsObserved || snap.Has(SyncFlags.ScoutKillsObserved);
                impact.SleepingScoutKills = snap.SleepingScoutKills;
                impact.UnknownStateScoutKills = snap.UnknownStateScoutKills;
            }

            // A non-finite or non-positive scout damage is stored as 0 but still marked observed.
            if (snap.Has2(SyncFlags2.ScoutDamageObserved))
            {
                impact.ScoutDamage = float.IsFinite(snap.ScoutEnemyDamage) && snap.ScoutEnemyDamage > 0f ? snap.ScoutEnemyDamage : 0f;
                impact.ScoutDamageObserved = true;
                impact.ScoutDamageEstimated = snap.Has2(SyncFlags2.ScoutDamageEstimated);
            }

            impact.Stagger = MergeCount(impact.Stagger, snap.Stagger);
            impact.Revives = MergeCount(impact.Revives, snap.Revives);
            long downs = MergeCount(impact.Downs, snap.Downs);
            // Downs, lone-survivor and friendly-fire-death totals are stored as int, so merged
            // values are clamped: 3,000,000,000 becomes 2,147,483,647.
            impact.Downs = downs > int.MaxValue ? int.MaxValue : (int)downs;
            long loneSurvivor = MergeCount(impact.LoneSurvivor, snap.LoneSurvivor);
            impact.LoneSurvivor = loneSurvivor > int.MaxValue ? int.MaxValue : (int)loneSurvivor;
            long friendlyFireDeaths = MergeCount(impact.FriendlyFireDeaths, snap.FriendlyFireDeaths);
            impact.FriendlyFireDeaths = friendlyFireDeaths > int.MaxValue ? int.MaxValue : (int)friendlyFireDeaths;

            impact.SentryShots = MergeCount(impact.SentryShots, snap.SentryShots);
            impact.SentryHits = MergeCount(impact.SentryHits, snap.SentryHits);
            // Sentry and mine damage are replaced only by a finite positive snapshot value;
            // otherwise the existing value stays.
            impact.SentryDamage = float.IsFinite(snap.SentryDamage) && snap.SentryDamage > 0f ? snap.SentryDamage : impact.SentryDamage;

            impact.MineDeployments = MergeCount(impact.MineDeployments, snap.MineDeployments);
            impact.MinePickups = MergeCount(impact.MinePickups, snap.MinePickups);
            impact.MineTriggers = MergeCount(impact.MineTriggers, snap.MineTriggers);
            impact.MineDamage = float.IsFinite(snap.MineDamage) && snap.MineDamage > 0f ? snap.MineDamage : impact.MineDamage;

            // Glue hits and glued enemies are copied together with shots, and only when shots are
            // nonzero.
            if (!own && snap.GlueShots > 0u)
            {
                impact.GlueShots = snap.GlueShots;
                impact.GlueHits = snap.GlueHits;
                impact.GluedEnemies = snap.GluedEnemies;
            }

            if (!own)
            {
                impact.ScanUses = MergeCount(impact.ScanUses, snap.ScanUses);
                impact.ScanFirstMarks = MergeCount(impact.ScanFirstMarks, snap.ScanFirstMarks);
                impact.ScanMarks = MergeCount(impact.ScanMarks, snap.ScanMarks);
            }

            if (!own && snap.SupplyUses != 0u)
            {
                impact.SupplyUses = snap.SupplyUses;
                impact.SupplyEfficiencySum = snap.SupplyEfficiencySum;
            }

            // The scan-estimated mark is or-ed in even for the local player's own row.
            impact.ScanEstimated |= snap.Has(SyncFlags.ScanEstimated);

            if (!own && snap.SelfSupplyUses != 0u)
            {
                impact.SelfSupplyUses = snap.SelfSupplyUses;
                impact.SelfAmmoUses = snap.SelfAmmoUses;
            }

            // For the own row, health lost is filled from the snapshot only when nothing was
            // recorded locally; for other players, any finite positive snapshot value overwrites
            // it.
            if (own)
            {
                if (impact.HealthLost <= 0d && snap.HealthLost > 0f && float.IsFinite(snap.HealthLost))
                {
                    impact.HealthLost = snap.HealthLost;
                }
            }
            else if (snap.HealthLost > 0f && float.IsFinite(snap.HealthLost))
            {
                impact.HealthLost = snap.HealthLost;
            }

            // Primary and special weapons pass their gear category; the class and melee slots
            // below pass 0.
            MergeWeapon(display, in snap, own, primarySlot,
                SyncFlags.PrimaryPresent, SyncFlags.PrimaryAccuracyObserved, SyncFlags.PrimaryAccuracyEstimated,
                SyncFlags.PrimaryDamageObserved, SyncFlags.PrimaryDamageEstimated,
                SyncFlags.PrimaryFriendlyFireObserved, SyncFlags.PrimaryFriendlyFireEstimated,
                snap.PrimaryArchetypeId, snap.PrimaryGearCategory, snap.GetPrimaryName(),
                snap.PrimaryShots, snap.PrimaryHits, snap.PrimaryWeakHits, snap.PrimaryEnemyDamage, snap.PrimaryFriendlyFire);

            MergeWeapon(display, in snap, own, specialSlot,
                SyncFlags.SpecialPresent, SyncFlags.SpecialAccuracyObserved, SyncFlags.SpecialAccuracyEstimated,
                SyncFlags.SpecialDamageObserved, SyncFlags.SpecialDamageEstimated,
                SyncFlags.SpecialFriendlyFireObserved, SyncFlags.SpecialFriendlyFireEstimated,
                snap.SpecialArchetypeId, snap.SpecialGearCategory, snap.GetSpecialName(),
                snap.SpecialShots, snap.SpecialHits, snap.SpecialWeakHits, snap.SpecialEnemyDamage, snap.SpecialFriendlyFire);

            if (snap.Has(SyncFlags.ClassPresent))
            {
                display.Weapon(classSlot, snap.ClassArchetypeId, snap.GetClassName(), 0u, true);
            }

            if (snap.Has(SyncFlags.MeleePresent))
            {
                WeaponCombatStats melee = display.Weapon(meleeSlot, snap.MeleeArchetypeId, snap.GetMeleeName(), 0u, true);
                if (AcceptsDamage(melee.Counters.EnemyDamageObserved, melee.Counters.EnemyDamageEstimated,
                        snap.Has(SyncFlags.MeleeDamageObserved), snap.Has(SyncFlags.MeleeDamageEstimated)))
                {
                    melee.Counters.RestoreEnemyDamage(snap.MeleeEnemyDamage, snap.Has(SyncFlags.MeleeDamageObserved), snap.Has(SyncFlags.MeleeDamageEstimated));
                }
            }
        }

        /// <summary>
        /// A null target or exact local accuracy leaves the counters unchanged.
        /// </summary>
        private static void MergeAccuracy(PlayerCombatStats target, long hostShots, long hostHits, long hostWeak, bool hostObserved, bool hostEstimated)
        {
            if (target == null)
            {
                return;
            }

            if (!HostSuppliesAccuracy(target.AccuracyObserved, target.AccuracyEstimated, hostObserved, hostEstimated))
            {
                return;
            }

            target.RestoreAccuracy(hostShots, hostHits, hostWeak, hostObserved, hostEstimated);
        }

        private static void MergeWeapon(CombatPlayer display, in SyncSnapshot snap, bool own, int slot,
            SyncFlags present, SyncFlags accuracyObserved, SyncFlags accuracyEstimated,
            SyncFlags damageObserved, SyncFlags damageEstimated, SyncFlags friendlyObserved, SyncFlags friendlyEstimated,
            uint archetypeId, uint gearCategoryId, string name, long shots, long hits, long weak, double damage, double friendly)
        {
            if (!snap.Has(present))
            {
                return;
            }

            WeaponCombatStats weapon = display.Weapon(slot, archetypeId, name, gearCategoryId, true);
            if (weapon == null)
            {
                return;
            }

            PlayerCombatStats counters = weapon.Counters;
            if (AcceptsDamage(counters.EnemyDamageObserved, counters.EnemyDamageEstimated, snap.Has(damageObserved), snap.Has(damageEstimated)))
            {
                counters.RestoreEnemyDamage(damage, snap.Has(damageObserved), snap.Has(damageEstimated));
            }

            if (AcceptsDamage(counters.FriendlyFireObserved, counters.FriendlyFireEstimated, snap.Has(friendlyObserved), snap.Has(friendlyEstimated)))
            {
                counters.RestoreFriendlyFireDamage(friendly, snap.Has(friendlyObserved), snap.Has(friendlyEstimated));
            }

            if (!own)
            {
                MergeAccuracy(counters, shots, hits, weak, snap.Has(accuracyObserved), snap.Has(accuracyEstimated));
            }
        }

        /// <summary>
        /// Strictly higher exactness is required: local estimated (1) against incoming observed (2)
        /// accepts, but observed against observed keeps local.
        /// </summary>
        private static bool AcceptsDamage(bool localPresent, bool localEstimated, bool incomingPresent, bool incomingEstimated)
        {
            return Exactness(incomingPresent, incomingEstimated) > Exactness(localPresent, localEstimated);
        }

        public static int Exactness(bool present, bool estimated)
        {
            if (!present)
            {
                return 0;
            }

            return estimated ? 1 : 2;
        }

        /// <summary>
        /// Starts from the host row and copies each client block only when the client reports it:
        /// accuracy when its observed flag is set, scan when any scan count is nonzero, and supply
        /// and self-supply when their use counts are nonzero.
        /// </summary>
        public static SyncSnapshot PreferClientOwned(in SyncSnapshot hostRow, in SyncSnapshot clientRow)
        {
            SyncSnapshot merged = hostRow;
            if (clientRow.Has(SyncFlags.AccuracyObserved))
            {
                merged.Shots = clientRow.Shots;
                merged.Hits = clientRow.Hits;
                merged.WeakHits = clientRow.WeakHits;
                // The merged row is marked observed, and its estimated mark follows the client
                // row, so a stale host estimate flag is replaced.
                merged.Set(SyncFlags.AccuracyObserved, true);
                merged.Set(SyncFlags.AccuracyEstimated, clientRow.Has(SyncFlags.AccuracyEstimated));
            }

            if (clientRow.ScanUses != 0u || clientRow.ScanFirstMarks != 0u || clientRow.ScanMarks != 0u)
            {
                merged.ScanUses = clientRow.ScanUses;
                merged.ScanFirstMarks = clientRow.ScanFirstMarks;
                merged.ScanMarks = clientRow.ScanMarks;
                merged.Set(SyncFlags.ScanEstimated, clientRow.Has(SyncFlags.ScanEstimated));
            }

            if (clientRow.SupplyUses != 0u)
            {
                merged.SupplyUses = clientRow.SupplyUses;
                merged.SupplyEfficiencySum = clientRow.SupplyEfficiencySum;
            }

            if (clientRow.SelfSupplyUses != 0u)
            {
                merged.SelfSupplyUses = clientRow.SelfSupplyUses;
                merged.SelfAmmoUses = clientRow.SelfAmmoUses;
            }

            return merged;
        }
    }
}
