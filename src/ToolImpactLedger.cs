/*
 * Keeps the identity sets that decide whether a mine deployment, a sentry limb hit, a glue
 * projectile hit, a glued enemy or a glued door counts once. Native objects are keyed by their
 * nint address and owners by a ulong id, and a zero in either is treated as no identity and
 * ignored. Mines are anchored on the deployer pointer, with a core alias map so events arriving on
 * the detonator still resolve to their mine. Glue contacts and door applications are credited only
 * for a projectile registered through BeginGlueProjectile. Static helpers turn raw category and
 * flag reads into per-mine verdicts, and MineBlastAttribution picks an explosion's owner.
 */
namespace SelroTra.GTFOCombatPanel
{
    // Pure identity rules behind mine, sentry, and glue counters. The runtime API surface stays in
    // ToolStatsTracker.
    public sealed partial class ToolImpactLedger
    {
        /// <summary>
        /// Anchor mine pointer to owner id. Presence here is what lets ResolveMine accept a pointer
        /// directly.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<nint, ulong> _deployedMines =
            new System.Collections.Generic.Dictionary<nint, ulong>();
        /// <summary>
        /// DeployedMineCount reads this set, not _deployedMines, so a registered mine shows in the
        /// count only once it is added here.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<nint> _countedMines =
            new System.Collections.Generic.HashSet<nint>();
        /// <summary>
        /// Core pointer to anchor mine pointer. Several cores may point at one mine, so
        /// RemoveCoreAliases scans by value.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<nint, nint> _mineCoreAliases =
            new System.Collections.Generic.Dictionary<nint, nint>();
        /// <summary>
        /// Triggered mines, dropped together with the rest of a mine's state in ForgetMine.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<nint> _triggeredMines =
            new System.Collections.Generic.HashSet<nint>();
        /// <summary>
        /// Sentry hit identities. BeginSentryWindow drops only one turret's entries, so other
        /// turrets keep theirs.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<(nint turret, uint limb)> _sentryHits =
            new System.Collections.Generic.HashSet<(nint, uint)>();
        private readonly System.Collections.Generic.HashSet<(ulong owner, nint projectile)> _glueHits =
            new System.Collections.Generic.HashSet<(ulong, nint)>();
        /// <summary>
        /// Projectile to the owner given when it was fired. HasGlueProjectile checks are meant to
        /// match against this.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<nint, ulong> _glueProjectileOwners =
            new System.Collections.Generic.Dictionary<nint, ulong>();
        /// <summary>
        /// Fired projectiles not yet credited with a hit. TryGlueHit removes the entry, so a hit
        /// can succeed once per registration.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<(ulong owner, nint projectile)> _glueFired =
            new System.Collections.Generic.HashSet<(ulong, nint)>();
        /// <summary>
        /// Keyed by owner and enemy, not projectile, so a second projectile on the same enemy is
        /// not a new enemy. Only Clear empties it.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<(ulong owner, nint enemy)> _gluedEnemies =
            new System.Collections.Generic.HashSet<(ulong, nint)>();
        /// <summary>
        /// Door to the owner of the latest glue applied; a later projectile overwrites the owner.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<nint, ulong> _gluedDoors =
            new System.Collections.Generic.Dictionary<nint, ulong>();
        /// <summary>
        /// Makes one projectile count once per door, however many times AddGlue fires for it.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<(nint door, nint projectile)> _glueDoorApplications =
            new System.Collections.Generic.HashSet<(nint, nint)>();
        /// <summary>
        /// Door hit identities including a search id and frame. They are dropped per door in
        /// ForgetGlueDoor.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<(nint door, nint projectile, uint searchId, int frame)> _glueDoorHits =
            new System.Collections.Generic.HashSet<(nint, nint, uint, int)>();

        /// <summary>
        /// Three states read from a mine's consumable flag.
        /// </summary>
        public enum MineConsumableReading
        {
            // Not a valid native-object readback.
            Unreadable = 0,
            // Flag read as false.
            Equipment = 1,
            // Flag read as true.
            Consumable = 2,
        }

        // One mine's full identity, as each observable input reports it independently. Keeping the
        // inputs beside the verdict means a dump can show exactly which one disagreed.
        public readonly struct MineInstanceEvidence
        {
            public readonly bool FaceReadable;
            public readonly MineConsumableReading Consumption;
            // True when the mine has a real gear category and the equipped slot's category is
            // either unknown or that same category.
            public readonly bool SlotToolMatchesMine;
            /// <summary>
            /// Counted is true when the slot matches and the reading is not Consumable, so an
            /// Unreadable flag still counts.
            /// </summary>
            public readonly bool Counted;
            /// <summary>
            /// CarriedIn is true only for a Consumable reading.
            /// </summary>
            public readonly bool CarriedIn;

            public MineInstanceEvidence(
                bool faceReadable,
                MineConsumableReading consumption,
                bool slotToolMatchesMine,
                bool counted,
                bool carriedIn)
            {
                FaceReadable = faceReadable;
                Consumption = consumption;
                SlotToolMatchesMine = slotToolMatchesMine;
                Counted = counted;
                CarriedIn = carriedIn;
            }
        }

        /// <summary>
        /// Counts mines added to _countedMines, not every registered deployment.
        /// </summary>
        public int DeployedMineCount => _countedMines.Count;
        public int SentryHitIdentityCount => _sentryHits.Count;
        public int GlueHitIdentityCount => _glueHits.Count;
        public int GluedEnemyCount => _gluedEnemies.Count;
        public int GluedDoorCount => _gluedDoors.Count;
        public int GlueDoorHitIdentityCount => _glueDoorHits.Count;

        /// <summary>
        /// Unlike MineBelongsToSlot, this requires a known equipped category. For example, (false,
        /// 0, 5) gives false here, while MineBelongsToSlot(0, 5) gives true.
        /// </summary>
        public static bool IsEquipmentMine(bool isConsumable, uint equippedGearCategory, uint mineGearCategory)
        {
            return !isConsumable && equippedGearCategory != 0 && mineGearCategory == equippedGearCategory;
        }

        /// <summary>
        /// Per-mine slot verdict. Requires a real category on the mine, since 0 means the read
        /// failed and the counter must never invent attribution from a failed read.
        /// </summary>
        public static bool MineBelongsToSlot(uint equippedGearCategory, uint mineGearCategory)
        {
            // Example: equipped 0 and mine 4 gives true; equipped 3 and mine 4 gives false;
            // equipped 3 and mine 0 gives false.
            return mineGearCategory != 0
                && (equippedGearCategory == 0 || equippedGearCategory == mineGearCategory);
        }

        /// <summary>
        /// Combines the slot verdict with the flag reading. Trace: faceReadable false, equipped 0,
        /// mine 7 gives Unreadable, slot true, counted true, carriedIn false. With a readable true
        /// flag it gives Consumable, counted false, carriedIn true.
        /// </summary>
        public static MineInstanceEvidence DescribeInstance(
            bool faceReadable,
            bool faceConsumable,
            uint equippedGearCategory,
            uint mineGearCategory)
        {
            bool slot = MineBelongsToSlot(equippedGearCategory, mineGearCategory);
            MineConsumableReading reading = !faceReadable
                ? MineConsumableReading.Unreadable
                : faceConsumable ? MineConsumableReading.Consumable : MineConsumableReading.Equipment;
            // Only a confirmed consumable reading blocks counting. An unreadable flag defers to
            // the slot verdict.
            bool counted = reading != MineConsumableReading.Consumable && slot;
            bool carriedIn = reading == MineConsumableReading.Consumable;
            return new MineInstanceEvidence(faceReadable, reading, slot, counted, carriedIn);
        }

        /// <summary>
        /// Text for dumps. The discard arm also covers Unreadable and any undefined enum value.
        /// </summary>
        public static string Name(MineConsumableReading reading)
        {
            return reading switch
            {
                MineConsumableReading.Consumable => "true",
                MineConsumableReading.Equipment => "false",
                _ => "unreadable",
            };
        }

        public bool TryDeployMine(nint mine, ulong owner, bool isConsumable)
        {
            // Overload for callers with no core pointer; it passes zero for the core.
            return TryDeployMine(mine, System.IntPtr.Zero, owner, isConsumable);
        }

        /// <summary>
        /// A zero pointer or one that resolves to no known mine is a no-op.
        /// </summary>
        public void ForgetMine(nint mineOrCore)
        {
            if (mineOrCore == System.IntPtr.Zero)
            {
                return;
            }

            // The destroy can deliver the inner detonator (`Core`) rather than the deployer that
            // was registered. Resolve through the alias map first so a core-side destroy finds
            // its mine instead of silently missing it.
            nint anchored = ResolveMine(mineOrCore);
            if (anchored == System.IntPtr.Zero)
            {
                return;
            }

            // Removal uses the resolved anchor, because every mine set is keyed by anchor and not
            // by core.
            _deployedMines.Remove(anchored);
            _countedMines.Remove(anchored);
            _triggeredMines.Remove(anchored);
            RemoveCoreAliases(anchored);
        }

        /// <summary>
        /// Returns the anchor or zero. A direct anchor match is checked before the alias map.
        /// </summary>
        private nint ResolveMine(nint mineOrCore)
        {
            if (mineOrCore == System.IntPtr.Zero)
            {
                return System.IntPtr.Zero;
            }

            // The anchor pointer itself, when the registered deployer (or a deploy-only
            // registration's core anchor) is what the event arrived as.
            if (_deployedMines.ContainsKey(mineOrCore))
            {
                return mineOrCore;
            }

            return _mineCoreAliases.TryGetValue(mineOrCore, out nint anchor) ? anchor : System.IntPtr.Zero;
        }

        /// <summary>
        /// Collects the matching keys first and removes them after the scan, so the dictionary is
        /// not changed while it is enumerated. Every alias of the mine is dropped.
        /// </summary>
        private void RemoveCoreAliases(nint mine)
        {
            var stale = new System.Collections.Generic.List<nint>();
            foreach (var pair in _mineCoreAliases)
            {
                if (pair.Value == mine)
                {
                    stale.Add(pair.Key);
                }
            }

            for (int i = 0; i < stale.Count; i++)
            {
                _mineCoreAliases.Remove(stale[i]);
            }
        }

        // Sentry hitscan bursts can damage several distinct body limbs in one frame. The
        // identity is the turret plus the limb, so the next burst can count again.
        public void BeginSentryWindow(nint turret)
        {
            // Clearing this turret's limb identities lets limbs hit in an earlier burst count
            // again.
            _sentryHits.RemoveWhere(hit => hit.turret == turret);
        }

        /// <summary>
        /// A zero owner or projectile registers nothing, so later contacts for it are not credited.
        /// </summary>
        public void BeginGlueProjectile(ulong owner, nint projectile)
        {
            if (owner == 0ul || projectile == System.IntPtr.Zero)
            {
                return;
            }

            // Forgetting first means a reused projectile pointer starts fresh, without old hits or
            // door applications carried over.
            ForgetGlueProjectile(projectile);
            _glueProjectileOwners[projectile] = owner;
            _glueFired.Add((owner, projectile));
        }

        /// <summary>
        /// Example: projectile P touches enemy E1 and then E2. The first call gives (true, true).
        /// The second gives (false, true), because the fired entry was already consumed. The
        /// default return means both are false.
        /// </summary>
        public GlueContactCredit RecordGlueContact(ulong owner, nint projectile, nint enemy)
        {
            if (enemy == System.IntPtr.Zero || !HasGlueProjectile(owner, projectile))
            {
                return default;
            }

            // The hit and the enemy credit are evaluated separately, so a repeat projectile can
            // still credit a new enemy.
            bool hit = TryGlueHit(owner, projectile);
            bool newEnemy = _gluedEnemies.Add((owner, enemy));
            return new GlueContactCredit(hit, newEnemy);
        }

        /// <summary>
        /// Short-circuit order matters: the fired entry is removed only for a known projectile.
        /// After that, calls return false until BeginGlueProjectile runs again.
        /// </summary>
        public bool TryGlueHit(ulong owner, nint projectile)
        {
            return HasGlueProjectile(owner, projectile)
                && _glueFired.Remove((owner, projectile))
                && _glueHits.Add((owner, projectile));
        }

        /// <summary>
        /// Leaves _gluedEnemies, _gluedDoors and _glueDoorHits intact, so those counts survive the
        /// projectile's destruction.
        /// </summary>
        public void ForgetGlueProjectile(nint projectile)
        {
            if (projectile == System.IntPtr.Zero)
            {
                return;
            }

            _glueProjectileOwners.Remove(projectile);
            _glueHits.RemoveWhere(hit => hit.projectile == projectile);
            _glueFired.RemoveWhere(hit => hit.projectile == projectile);
            _glueDoorApplications.RemoveWhere(hit => hit.projectile == projectile);
        }

        /// <summary>
        /// A repeat of the same projectile on the same door returns false. A different projectile
        /// succeeds and becomes the door's owner.
        /// </summary>
        public bool TryRegisterGlueDoor(nint door, nint projectile, ulong owner)
        {
            if (door == System.IntPtr.Zero || !HasGlueProjectile(owner, projectile)
                || !_glueDoorApplications.Add((door, projectile)))
            {
                return false;
            }

            _gluedDoors[door] = owner;
            return true;
        }

        /// <summary>
        /// Drops the door together with its applications and hit identities, so GluedDoorCount
        /// falls by one for a tracked door.
        /// </summary>
        public void ForgetGlueDoor(nint door)
        {
            if (door == System.IntPtr.Zero)
            {
                return;
            }

            _gluedDoors.Remove(door);
            _glueDoorApplications.RemoveWhere(identity => identity.door == door);
            _glueDoorHits.RemoveWhere(identity => identity.door == door);
        }

        /// <summary>
        /// Resets every set and map, so every count property returns to zero.
        /// </summary>
        public void Clear()
        {
            _deployedMines.Clear();
            _countedMines.Clear();
            _mineCoreAliases.Clear();
            _triggeredMines.Clear();
            _sentryHits.Clear();
            _glueHits.Clear();
            _glueProjectileOwners.Clear();
            _glueFired.Clear();
            _gluedEnemies.Clear();
            _gluedDoors.Clear();
            _glueDoorApplications.Clear();
            _glueDoorHits.Clear();
        }
    }

    /// <summary>
    /// Result of RecordGlueContact. The default value, with both flags false, means nothing is
    /// credited.
    /// </summary>
    public readonly struct GlueContactCredit
    {
        public readonly bool Hit;
        public readonly bool NewEnemy;

        public GlueContactCredit(bool hit, bool newEnemy)
        {
            Hit = hit;
            NewEnemy = newEnemy;
        }
    }

    public readonly struct MineBlastAttribution
    {
        public readonly ulong OwnerLookup;
        public readonly bool IsTrackedEquipmentMine;
        public readonly bool SuppressRecentAttackFallback;

        public MineBlastAttribution(ulong ownerLookup, bool trackedEquipmentMine, bool suppressRecentAttackFallback)
        {
            OwnerLookup = ownerLookup;
            IsTrackedEquipmentMine = trackedEquipmentMine;
            SuppressRecentAttackFallback = suppressRecentAttackFallback;
        }

        /// <summary>
        /// A non-mine blast gives owner 0 with neither flag set. For a mine blast, the tracked
        /// owner wins: Resolve(true, 7, 42) gives (7, true, true), while Resolve(true, 0, 42) gives
        /// (42, false, true).
        /// </summary>
        public static MineBlastAttribution Resolve(bool isMineBlast, ulong trackedEquipmentOwner, ulong coreOwner)
        {
            if (!isMineBlast)
            {
                return new MineBlastAttribution(0, false, false);
            }

            bool tracked = trackedEquipmentOwner != 0;
            // The fallback is suppressed for every mine blast, even when both owners are zero.
            return new MineBlastAttribution(tracked ? trackedEquipmentOwner : coreOwner, tracked, true);
        }
    }
}
