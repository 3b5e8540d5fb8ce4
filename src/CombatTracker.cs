/*
 * Turns game hooks for fire, weapon rays, limb hits, damage, explosions, kills, revives, scans and
 * enemy spawns into per-player rows in Store. ObserveState drives the run: it hands rows to the
 * results screen on entering a result state, ticks sync, clears the per-run ledgers on a new
 * expedition, and runs Tick during InLevel calls. Fire and damage arrive in paired calls
 * (BeginFire/EndFire, Capture/RecordDamage, CaptureEwcDamage/CompleteEwcDamage), linked by
 * ActiveFire and by a DamageSample whose death scope CompleteDamage closes. Static maps keyed by
 * enemy pointer or player lookup connect the hooks, and one-shot flags limit each diagnostic log
 * to a single line.
 */
using System;
using System.Collections.Generic;
using Agents;
using Enemies;
using Gear;
using Player;
using SNetwork;

namespace SelroTra.GTFOCombatPanel
{
    internal static partial class CombatTracker
    {
        /// <summary>
        /// Per-player counter rows keyed by network lookup. ObservePlayer creates and refreshes
        /// them, RefreshRoster prunes lookups that no longer hold a slot, and ObserveState resets
        /// the whole store when a new expedition starts.
        /// </summary>
        internal static readonly CombatStatsStore Store = new CombatStatsStore();
        /// <summary>
        /// Decides from the state name whether a state change begins a new expedition. ObserveState
        /// clears the per-run state only when this says so; otherwise it only ticks.
        /// </summary>
        private static readonly ExpeditionLifecycle Lifecycle = new ExpeditionLifecycle();
        /// <summary>
        /// Rows shown on the success/failure screens. They are filled when a result state is first
        /// entered and again on every SettlementView read, and cleared only on an expedition reset.
        /// </summary>
        private static readonly SettlementRows ResultRows = new SettlementRows();
        /// <summary>
        /// Damage credited per enemy damage instance and per player, keyed by the enemy's pointer.
        /// DamageCredit reads it, and CompleteEwcDamage passes that reading in when working out how
        /// much of a health drop is still uncredited.
        /// </summary>
        private static readonly DamageCreditLedger EnemyCredits = new DamageCreditLedger();
        /// <summary>
        /// Remaining-health balance per enemy instance. It is used only when this machine measures
        /// its own blows, that is on a client whose host does not run the mod. Charge caps each
        /// credit against it and can withdraw an earlier estimate.
        /// </summary>
        private static readonly EnemyHealthBudget Budget = new EnemyHealthBudget();
        /// <summary>
        /// Last colour seen for each lookup, rewritten on every ObservePlayer call. PlayerColor
        /// falls back to white for a lookup that has never been observed.
        /// </summary>
        private static readonly Dictionary<ulong, ColorRecord> Colors = new Dictionary<ulong, ColorRecord>();
        // Fires a remote player made while no bullet weapon could be read, held
        // until one is wielded.
        private static readonly Dictionary<ulong, int> PendingRemoteShots = new Dictionary<ulong, int>();
        /// <summary>
        /// Pairs revive state updates (target, reviver, real time) with the later downed-state
        /// completion, so ConfirmRevive can name who revived whom.
        /// </summary>
        private static readonly ReviveAttributionLedger ReviveLedger = new ReviveAttributionLedger();
        /// <summary>
        /// The four gear slots RefreshRoster pre-creates weapon entries for. Only the first two,
        /// standard and special, also get seeded accuracy counters.
        /// </summary>
        internal static readonly InventorySlot[] GearSlots = new InventorySlot[]
{
            InventorySlot.GearStandard, InventorySlot.GearSpecial,
            InventorySlot.GearClass, InventorySlot.GearMelee,
        };

        /// <summary>
        /// Whether the previous ObserveState call was in a result state. This lets the settlement
        /// handoff run once, on the transition, instead of on every call while the results screen
        /// is up.
        /// </summary>
        private static bool _inResults;
        /// <summary>
        /// The innermost fire capture under way. Captures chain through Parent so EndFire restores
        /// the outer one. The ray and limb hooks add pellets and contacts into it only while it is
        /// set and exact.
        /// </summary>
        internal static FireCapture ActiveFire;
        /// <summary>
        /// When non-null, CaptureCore reassigns damage to this agent and the class slot, provided
        /// no player source is found or the source is the same player. The ray and limb hooks
        /// ignore bullets while it is set.
        /// </summary>
        internal static PlayerAgent ToolOwner;
        /// <summary>
        /// Window for crediting a blast to the last noted attack. Example: with an attack noted at
        /// game time 10.0, a blast at 12.5 is credited because 2.5 ≤ 3. A blast at 13.1 is dropped
        /// because 3.1 &gt; 3.
        /// </summary>
        private const float ExplosionAttributionSeconds = 3f;
        /// <summary>
        /// Lookup from the last NoteAttack call. It is the only attacker source for blasts that are
        /// not mine blasts.
        /// </summary>
        private static ulong _attackLookup;
        /// <summary>
        /// One-shot log flags. ObserveState re-arms only the revive, scan and bot-scan flags, so
        /// the others log once per process rather than once per expedition.
        /// </summary>
        private static bool _loggedExplosion;
        private static bool _loggedExplosionUnattributed;
        private static bool _loggedReviveState;
        private static bool _loggedReviveUnmatched;
        private static bool _loggedScan;
        private static bool _loggedDown;
        private static bool _loggedLone;
        private static bool _loggedAttackState;
        private static bool _loggedOutgoing;
        private static bool _loggedEwcDamage;
        private static bool _loggedWithdrawal;
        /// <summary>
        /// Innermost human scan capture on this thread. Captures chain through Previous, and being
        /// ThreadStatic keeps each thread's nesting separate.
        /// </summary>
        [ThreadStatic]
        private static HumanScanCapture _humanScan;

        /// <summary>
        /// Read-only value holding one player colour as the Colors dictionary's value.
        /// </summary>
        internal readonly struct ColorRecord
        {
            internal readonly UnityEngine.Color Color;
            internal ColorRecord(UnityEngine.Color color) { Color = color; }
        }

        /// <summary>
        /// Credit already booked to owner for this enemy damage instance, as accumulated by
        /// EnemyCredits.Add in the damage and explosion paths.
        /// </summary>
        internal static double DamageCredit(Dam_EnemyDamageBase enemy, ulong owner) =>
            EnemyCredits.Read(enemy.Pointer, owner);

        /// <summary>
        /// Pushes the current display rows and the sync generation into ResultRows and returns its
        /// list, so the results screen reads through the same update as the handoff in
        /// ObserveState.
        /// </summary>
        internal static System.Collections.Generic.List<CombatPlayer> SettlementView() =>
            ResultRows.Update(CombatSync.DisplayRows(), CombatSync.Generation);

        internal static UnityEngine.Color PlayerColor(ulong lookup) =>
            Colors.TryGetValue(lookup, out var record) ? record.Color : UnityEngine.Color.white;

        /// <summary>
        /// Squad enemy-damage total. A client returns the host's synced figure. The host sums each
        /// displayed row, clamping a negative row to zero: rows of 350, -5 and 120 give 470.
        /// </summary>
        internal static double? SquadEnemyDamage
        {
            get
            {
                if (!SNetwork.SNet.IsMaster) return CombatSync.SquadTotal;   // clients never see unmapped damage
                // EnemyDamage alone: SquadEnemyDamage documents itself as enemy damage,
                // but Total sums all four streams (SelfDamage, FriendlyFireDealt).
                var total = 0.0;
                foreach (var player in CombatSync.DisplayRows())
                {
                    total += Math.Max(0.0, player.Total.EnemyDamage);
                }
                return total;
            }
        }

        /// <summary>
        /// Called with each game state, and the order matters. The results handoff runs before the
        /// sync tick, and the bridges are initialised before any reset. The full reset runs only
        /// when Lifecycle reports a new expedition.
        /// </summary>
        internal static void ObserveState(eGameStateName state)
        {
            var inResults = state == eGameStateName.ExpeditionFail || state == eGameStateName.ExpeditionSuccess;
            // On the first call in a result state, scan tags are drained (only if the game still
            // reads InLevel) and the display rows are copied into ResultRows. A failure in the
            // copy is logged and does not stop the rest of the call.
            if (inResults && !_inResults)
            {
                if (GameStateManager.CurrentStateName == eGameStateName.InLevel) ScanTagPipeline.Drain();
                try { ResultRows.Update(CombatSync.DisplayRows(), CombatSync.Generation); }
                catch (Exception ex) { LogImpact("settlement handoff", ex); }
            }
            _inResults = inResults;
            CombatSync.Tick(state, UnityEngine.Time.realtimeSinceStartup);
            EwcProjectileBridge.EnsureInitialized();
            EwcDamageBridge.EnsureInitialized();
            // With no reset due, an InLevel state runs Tick and any other state simply returns,
            // leaving every counter as it was.
            if (!Lifecycle.ShouldReset(state.ToString()))
            {
                if (state == eGameStateName.InLevel) Tick();
                return;
            }
            // All per-expedition ledgers are cleared together, so no enemy pointer, attacker,
            // credit, spawn or scan session from the previous run carries into the next. Spawns
            // restarts with the current role and whether the level is still generating.
            EwcDamageBridge.Reset();
            Store.Reset();
            ToolStatsTracker.Reset();
            Colors.Clear();
            PendingRemoteShots.Clear();
            ActiveFire = null;
            ResultRows.Clear();
            EnemyCredits.Clear();
            Budget.Clear();
            LastAttacker.Clear();
            LastDamageKind.Clear();
            Deaths.Clear();
            PendingEnemySpawns.Clear();
            Alive.Clear();
            ScanLedger.Clear();
            ScanSquad.Clear();
            Spawns.Begin(SNet.IsMaster, state == eGameStateName.Generating);
            SettlementSpawns.Reset();
            ScanTagPipeline.Reset();
            ScanRoundEstimates.Reset();
            ScanRoundComparison.Reset();
            ReviveLedger.Clear();
            InterruptedFrame.Clear();
            SupplyTracker.Reset();
            HealthLossPatches.Reset();
            EwcProjectileBridge.ResetExpedition();
            CombatSync.ResetExpedition();
            // The lone-survivor award can fire again in the new expedition, and the revive and
            // scan one-shot logs are re-armed.
            _loneSurvivorAwarded = false;
            _loggedBotAction = _loggedScanRepeat = _loggedBotScanUnresolved = _loggedBotScan = _loggedScan = false;
            _loggedBotScanUse = _loggedBotScanStart = false;
            _loggedReviveState = _loggedReviveUnmatched = false;
            Plugin.Logger.LogInfo("[DIAG] New expedition: counters reset; success/failure screens retain the final counters.");
        }

        /// <summary>
        /// A null player is never tracked. Otherwise the decision from slot membership, host role
        /// and locality is delegated to ReviveAttributionLedger.CanTrackOwner.
        /// </summary>
        internal static bool ShouldTrack(SNet_Player player) =>
            player != null && ReviveAttributionLedger.CanTrackOwner(player.IsInSlot, SNet.IsMaster, player.IsLocal);

        /// <summary>
        /// Gets or creates the row and rewrites slot, name and colour on every call, so they follow
        /// the live player. On the host it also marks kill metrics as observed. Most crediting
        /// hooks go through here before booking anything.
        /// </summary>
        internal static CombatPlayer ObservePlayer(SNet_Player owner)
        {
            var player = Store.GetOrCreate(owner.Lookup);
            if (SNet.IsMaster) player.Impact.MarkKillMetricsObserved();
            player.DisplaySlot = owner.PlayerSlotIndex();
            player.Name = CombatStatsFormatter.FullPlayerName(owner.GetName());
            Colors[owner.Lookup] = new ColorRecord(owner.PlayerColor);
            return player;
        }

        /// <summary>
        /// Aligns Store with the slotted players. First it prunes rows whose lookups hold no slot.
        /// Then, for each player that is trackable or has a host snapshot, it refreshes identity
        /// and, when there is no snapshot, seeds accuracy counters and weapon entries.
        /// </summary>
        internal static void RefreshRoster()
        {
            if (SNet.Current == null || SNet.Slots == null || SNet.Slots.SlottedPlayers == null) return;
            var slotted = SNet.Slots.SlottedPlayers;
            var active = new HashSet<ulong>();
            foreach (var slottedPlayer in slotted)
            {
                if (slottedPlayer != null && slottedPlayer.Lookup != 0ul) active.Add(slottedPlayer.Lookup);
            }
            // With no non-zero lookup found, it returns before pruning, so an empty slot list
            // never deletes every row.
            if (active.Count == 0) return;
            var removed = Store.PruneExcept(active);
            if (removed > 0)
            {
                Plugin.Logger?.LogInfo(
                    $"[DIAG] roster rows pruned: removed={removed}; active={active.Count}; departed lookups no longer occupy a slot.");
            }
            foreach (var owner in slotted)
            {
                if (owner == null) continue;
                var hasSnapshot = CombatSync.HasSnapshot(owner.Lookup);
                // A player the local rules would not track still gets a row when the host has sent
                // a snapshot for it. Such rows take their figures from the snapshot, so the
                // seeding below is skipped for them.
                if (!ShouldTrack(owner) && !hasSnapshot) continue;
                var player = ObservePlayer(owner);
                if (hasSnapshot) continue;
                // Zero accuracy is seeded as estimated only for remote humans. Local players and
                // bots are the owners whose shots can be measured exactly.
                var estimated = !owner.IsLocal && !owner.IsBot;
                // Zero shots are added only when accuracy has not yet been observed, so an
                // existing count is never disturbed.
                if (!player.Total.AccuracyObserved) player.Total.AddAccuracy(0L, 0L, 0L, estimated);
                foreach (var slot in GearSlots)
                {
                    var entry = ResolveWeapon(player, owner, slot, null, 0u);
                    // Only the two bullet slots carry accuracy; class and melee entries are
                    // created without it.
                    if ((slot == InventorySlot.GearStandard || slot == InventorySlot.GearSpecial) && !entry.Counters.AccuracyObserved)
                        entry.Counters.AddAccuracy(0L, 0L, 0L, estimated);
                }
                // The class-slot entry is resolved to read its name, which decides whether the row
                // is flagged as a support role.
                var tool = ResolveWeapon(player, owner, InventorySlot.GearClass, null, 0u);
                player.SupportRole = Plugin.IsSupportTool(tool.Name);
            }
        }

        /// <summary>
        /// A slot of -1 and a time of negative infinity mean no attack has been noted.
        /// RecordExplosion's age test then fails, because time minus negative infinity is infinite.
        /// </summary>
        private static int _attackSlot = -1;
        private static float _attackTime = float.NegativeInfinity;
        /// <summary>
        /// Last player to damage each enemy damage instance. The unscoped kill path awards the kill
        /// to this attacker, and AwardKill removes the entry once a kill is paid.
        /// </summary>
        private static readonly Dictionary<nint, ulong> LastAttacker = new Dictionary<nint, ulong>();
        private static readonly Dictionary<nint, DamageKind> LastDamageKind = new Dictionary<nint, DamageKind>();
        /// <summary>
        /// Death scopes per enemy instance. A death is claimed either through the scope a damage
        /// call opened or through TryClaimUnscoped on the kill hooks, but not both.
        /// </summary>
        private static readonly EnemyDeathLedger Deaths = new EnemyDeathLedger();
        /// <summary>
        /// Agent pointers of spawned enemies not yet linked to their damage instance. The first
        /// damage or kill that sees the agent resets state left under that damage pointer.
        /// </summary>
        private static readonly PendingSpawns PendingEnemySpawns = new PendingSpawns();
        /// <summary>
        /// Per-enemy frame record, cleared with the enemy's other state on spawn and on expedition
        /// reset.
        /// </summary>
        private static readonly Dictionary<nint, int> InterruptedFrame = new Dictionary<nint, int>();

        /// <summary>
        /// Last m_alive reading per player, so Tick credits a down only on a true-to-false edge. A
        /// player first seen already down is not credited.
        /// </summary>
        private static readonly Dictionary<ulong, bool> Alive = new Dictionary<ulong, bool>();
        /// <summary>
        /// Scan probe per human or bot lookup, created lazily by Ledger and cleared on expedition
        /// reset.
        /// </summary>
        private static readonly Dictionary<ulong, ScanProbe> ScanLedger = new Dictionary<ulong, ScanProbe>();
        private static readonly SquadScanLedger ScanSquad = new SquadScanLedger();
        private static readonly SquadSpawnLedger Spawns = new SquadSpawnLedger();
        /// <summary>
        /// Closest scanner-carrying bot distance from the latest BotOwnerNear call, shown when a
        /// bot tag cannot be attributed.
        /// </summary>
        private static float NearbyBotDistance = float.PositiveInfinity;
        /// <summary>
        /// Weapon-class keys already logged by ReportFireClass. ObserveState never clears it, so
        /// each key logs once per process.
        /// </summary>
        private static readonly HashSet<string> FireClassesSeen = new HashSet<string>();
        private static bool _loneSurvivorAwarded;
        private static bool _loggedStagger;

        private static bool _loggedKill;

        /// <summary>
        /// Logs once which weapon class fired and whether this code or EWC counts it. Errors go to
        /// LogImpact, so a diagnostic failure never interrupts firing.
        /// </summary>
        private static void ReportFireClass(BulletWeapon weapon, bool ewcOwned)
        {
            try
            {
                if (weapon == null) return;
                var className = weapon.GetType().Name;
                // Example: a Shotgun owned by EWC keys as "Shotgun|ewc", distinct from plain
                // "Shotgun", so both cases log.
                var key = className + (ewcOwned ? "|ewc" : string.Empty);
                if (!FireClassesSeen.Add(key)) return;   // once per weapon class & EWC-ownership pair per run
                Plugin.Logger.LogInfo(
                    $"[DIAG] firing window: class={className}, ewcOwned={ewcOwned.ToString().ToLowerInvariant()}, " +
                    $"weapon={(string.IsNullOrEmpty(weapon.ArchetypeName) ? weapon.PublicName : weapon.ArchetypeName)}" +
                    (ewcOwned ? "; EWC reports this one itself, so the panel takes its figures from EWC's streams" :
                                "; this build counts it here, from the rays the shot casts") + ".");
            }
            catch (Exception ex) { LogImpact("fire class report", ex); }
        }

        // The game's GearCategoryData block for what is held. pHitData ships this very
        // id to every client, so the host can tell same-slot tools apart — the thermic
        // from the infection analyser both sit in the special slot. 0 for tools, which
        // are not GearCategoryData.
        internal static uint GearCategoryOf(ItemEquippable item)
        {
            // A null item, a null block or a failed read all yield 0, the same value a tool gives.
            try { var block = item?.GearCategoryData; return block == null ? 0u : block.persistentID; }
            catch { return 0u; }
        }

        // Player and slot pairs whose blind EWC shot has already been reported.
        private static readonly HashSet<ulong> EwcBlindReported = new HashSet<ulong>();

        private static void ReportEwcFallbackBlind(FireCapture capture)
        {
            try
            {
                // The key packs lookup and slot as lookup*16+slot: lookup 5 with slot 1 gives 81.
                // Each pair logs once because HashSet.Add returns false on a repeat.
                if (capture?.Player == null || capture.Entry == null ||
                    !EwcBlindReported.Add(capture.Player.Lookup * 16ul + (ulong)capture.Entry.Slot))
                    return;   // once per player and weapon slot
                Plugin.Logger.LogInfo(
                    $"[DIAG] EWC weapon fired without a ray this build can see: player={capture.Player.Name}, " +
                    $"slot={capture.Entry.Slot}, weapon={capture.Entry.Name}; EWC has never reported " +
                    "this weapon and the shot cast no ray here, so nothing is counted rather than " +
                    "inventing a pellet count that would read as a 0% hit rate. The shot is still " +
                    "recorded as the attack under way for the explosion that may follow it.");
            }
            catch (Exception ex) { LogImpact("EWC blind shot", ex); }
        }

        /// <summary>
        /// Opens a fire capture for a tracked owner's bullet weapon and makes it ActiveFire.
        /// Untracked owners get null, which EndFire ignores. A re-entry for the same weapon gets a
        /// non-root capture, so only the outermost call records.
        /// </summary>
        internal static FireCapture BeginFire(BulletWeapon weapon)
        {
            if ((weapon?.Owner?.Owner) == null || !ShouldTrack(weapon.Owner.Owner)) return null;
            var ewcOwned = false;
            ReportFireClass(weapon, ewcOwned);   // a tool is a different class, and reports nothing
            if (ActiveFire != null && ActiveFire.Weapon.Pointer == weapon.Pointer)
            {
                // Burst/automatic firing re-enters ShootBullet inside one owner method.
                return new FireCapture { IsRoot = false }; // transparent, gives nothing back
            }

            var owner = weapon.Owner.Owner;
            var player = ObservePlayer(owner);
            // ClipBefore lets EndFire recognise a shot that spent ammo but produced no counted
            // ray.
            var slot = weapon.ItemDataBlock.inventorySlot;
            var capture = new FireCapture
            {
                Parent = ActiveFire,
                Weapon = weapon,
                Player = player,
                Entry = ResolveWeapon(player, owner, slot, weapon, 0u),
                ClipBefore = weapon.m_clip,
            };
            // Real shots run on the owner only; the host is exact for bots and local.
            capture.Exact = owner.IsLocal || (SNet.IsMaster && owner.IsBot);
            capture.EwcFallback = ewcOwned;   // EWC's mirror may take over rather than adding on top
            // Assigned after Parent captured the previous ActiveFire, so EndFire can unwind a
            // capture for another weapon opened inside this one.
            ActiveFire = capture;
            return capture;
        }

        /// <summary>
        /// Restores the parent capture first, even for a failed or inexact shot, so ActiveFire
        /// never keeps pointing at a finished capture. Only a successful, exact capture goes on to
        /// count accuracy.
        /// </summary>
        internal static void EndFire(FireCapture capture, bool succeeded)
        {
            if (capture == null || !capture.IsRoot) return;
            ActiveFire = capture.Parent;
            if (!succeeded || !capture.Exact) return;

            // When UseNativeCapture declines (decided from whether a projectile was seen), no
            // accuracy is recorded here. Only the attack is noted, for explosion attribution.
            if (!ProjectileAccuracyLedger.UseNativeCapture(capture.ProjectileObserved))
            {
                NoteAttack(capture.Player.Lookup, capture.Entry.Slot);
                return;
            }

            var fired = capture.Sample.Fired;
            var estimated = false;
            // A shot with no sampled ray but a shrunken clip is treated as fired without rays and
            // is counted by estimate.
            if (fired == 0 && capture.Weapon.m_clip < capture.ClipBefore)
            {
                if (capture.EwcFallback)
                {
                    // EWC owns this weapon's shots and none of its rays form a
                    // gameplay pellet this code understands, which is exactly
                    // how it reports itself too. Letting the hit-scan fallback
                    // count ammunition here would invent pellets — a scope,
                    // beam or burst weapon's hit rate forced to 0%. Mark the
                    // shot as the run's attack (for explosions that may follow
                    // it) and let EWC's own per-weapon entry and damage rows
                    // carry the row.
                    NoteAttack(capture.Player.Lookup, capture.Entry.Slot);
                    ReportEwcFallbackBlind(capture);
                    return;
                }
                // Shotgun classes count their configured pellet count and anything else counts 1.
                // A shotgun whose archetype reports 0 pellets still counts 1 because of the Max.
                fired = capture.Weapon.TryCast<Shotgun>() != null || capture.Weapon.TryCast<ShotgunSynced>() != null
                    ? System.Math.Max(1, capture.Weapon.ArchetypeData.ShotgunBulletCount)
                    : 1;
                estimated = true;   // an empty clip to a ray-less shot (crossbow etc.) is an estimate, not the native count
            }

            if (fired == 0) return;
            // Hits are capped at shots fired, and weakspot hits at hits, so repeated contacts
            // cannot push accuracy past 100%. Example: fired 8, hits 10, weak 12 records 8 fired,
            // 8 hit, 8 weak.
            var hit = Math.Min(capture.Sample.Hits, fired);
            var weakspot = Math.Min(capture.Sample.WeakspotHits, hit);
            // Read before recording, so the first-capture log fires only on the entry's first
            // counted shot.
            var first = capture.Entry.Counters.ShotsFired == 0;
            if (!capture.EwcFallback)
            {
                capture.Player.RecordAccuracy(capture.Entry, fired, hit, weakspot, estimated);
            }
            NoteAttack(capture.Player.Lookup, capture.Entry.Slot);
            if (first)
            {
                Plugin.Logger.LogInfo(
                    $"[DIAG] Fire captured: slot={capture.Entry.Slot}, weapon={capture.Entry.Name}, " +
                    $"class={capture.Weapon.GetType().Name}, fired={fired}, rays={capture.Sample.Fired}, hit={hit}, " +
                    $"weak={weakspot}, ammoUsed={capture.ClipBefore - capture.Weapon.m_clip}" +
                    (estimated ? ", no ray was seen so the row is an estimate" : string.Empty));
            }
        }

        // A gameplay ray is a real shot, even when it misses; short spread rays are not.
        internal static void OnWeaponRay(Weapon.WeaponHitData data)
        {
            // A pellet counts only for an exact, non-projectile capture with no tool active. The
            // gear category id is copied onto an unlabelled entry before the range filter, so even
            // a short ray can label it.
            if (ActiveFire == null || !ActiveFire.Exact || ActiveFire.ProjectileObserved || ToolOwner != null || data == null) return;
            if (data.gearCategoryId != 0u && ActiveFire.Entry != null && ActiveFire.Entry.GearCategoryId == 0u) ActiveFire.Entry.GearCategoryId = data.gearCategoryId;
            if (data.maxRayDist < 100f) return;   // spread and OBB rays
            ActiveFire.Sample.BeginPellet();
        }


        /// <summary>
        /// Records a contact for the active shot when the limb was hit by the capture's own player,
        /// skipping projectile and EWC projectile hits. With no ray sampled yet it opens a pellet
        /// first, so a hit is never recorded against zero shots.
        /// </summary>
        internal static void OnEnemyLimbHit(Dam_EnemyDamageLimb limb, Agent source)
        {
            if (ActiveFire == null || !ActiveFire.Exact || ActiveFire.ProjectileObserved || EwcProjectileBridge.InProjectileHit || ToolOwner != null || limb == null || source == null) return;
            // Enemy-vs-enemy friendly fire is a valid target collision without
            // being a hit by this player's current fire.
            var sourcePlayer = source.TryCast<PlayerAgent>()?.Owner?.Lookup;
            // A non-player source yields a null lookup, which never equals the shooter's lookup,
            // so the method returns.
            if (!(sourcePlayer == ActiveFire.Player.Lookup)) return;
            if (ActiveFire.Sample.Fired == 0) ActiveFire.Sample.BeginPellet();
            ActiveFire.Sample.Contact(limb.m_type == eLimbDamageType.Weakspot);
        }

        // A remote shot leaves no damage receiver on the host, so its fire count is
        // taken from the synced inventory instead and marked as an estimate.
        internal static void OnRemoteSync(PlayerInventorySynced inventory)
        {
            var owner = inventory?.Owner?.Owner;
            if (owner == null || !SNet.IsMaster || owner.IsLocal || owner.IsBot) return;
            // The synced fire count is clamped at zero and added to shots held from earlier syncs.
            // Example: 3 held while a tool was out plus 2 now gives 5 once a bullet weapon is
            // wielded.
            var fireCount = Math.Max(0, inventory.Owner.Sync.FireCountSync);
            PendingRemoteShots.TryGetValue(owner.Lookup, out var pending);
            fireCount += pending;
            if (fireCount == 0) return;
            // Held shots are booked to whichever bullet weapon is wielded when they are finally
            // applied.
            var slot = inventory.WieldedSlot;
            if (slot != InventorySlot.GearStandard && slot != InventorySlot.GearSpecial)
            {
                PendingRemoteShots[owner.Lookup] = fireCount;   // melee, tool or nothing: not a bullet count
                return;
            }
            var weapon = inventory.WieldedItem?.TryCast<BulletWeapon>();
            if (weapon == null)
            {
                PendingRemoteShots[owner.Lookup] = fireCount;   // retry once the weapon arrives
                return;
            }
            PendingRemoteShots.Remove(owner.Lookup);
            // Only the synced shotgun class multiplies by pellets. Example: 5 shots of an 8-pellet
            // shotgun record 40 fired and 0 hits, flagged as estimated.
            var pellets = weapon.TryCast<ShotgunSynced>() != null
                ? Math.Max(1, weapon.ArchetypeData.ShotgunBulletCount)
                : 1;
            var player = ObservePlayer(owner);
            var entry = ResolveWeapon(player, owner, slot, weapon, 0u);
            player.RecordAccuracy(entry, fireCount * (long)pellets, 0, 0, true);
            NoteAttack(owner.Lookup, (int)slot);
        }

        /// <summary>
        /// Pre-damage half of the ordinary damage pair. Any exception is logged and a default
        /// sample is returned in place of the normal one.
        /// </summary>
        internal static DamageSample Capture(Dam_SyncedDamageBase target, float health, pAgent source, DamageKind kind, uint gearCategoryId = 0u)
        {
            try { return CaptureCore(target, health, source, kind, gearCategoryId); }
            catch (Exception ex)
            {
                LogImpact("damage capture", ex);
                return default;
            }
        }

        /// <summary>
        /// Pre-damage half for EWC damage. It resolves the entry from the reported slot (null
        /// outside the four gear slots), remembers the attacker, and opens a death scope at the
        /// current health. Only InLevel and tracked sources qualify.
        /// </summary>
        internal static DamageSample CaptureEwcDamage(Dam_EnemyDamageBase target, PlayerAgent source, int sourceSlot, DamageKind kind)
        {
            if (GameStateManager.CurrentStateName != eGameStateName.InLevel || target?.Owner == null || !ShouldTrack(source?.Owner))
                return default;
            var player = ObservePlayer(source.Owner);
            // The int slot is narrowed through byte before becoming an InventorySlot.
            var slot = (InventorySlot)(byte)sourceSlot;
            var entry = slot == InventorySlot.GearStandard || slot == InventorySlot.GearSpecial ||
                        slot == InventorySlot.GearClass || slot == InventorySlot.GearMelee
                ? ResolveWeapon(player, source.Owner, slot, null, 0u)
                : null;
            RememberAttacker(target, source.Owner.Lookup, kind);
            var healthBefore = target.Health;
            var scope = Deaths.Begin(target.Pointer, source.Owner.Lookup, kind, ReadSleeping(target), target.Health);
            return new DamageSample(healthBefore, player, entry, false, kind, 0, 0u, scope);
        }

        /// <summary>
        /// Post-damage half for EWC damage: credits the part of the health drop that is not yet
        /// credited and ends by closing the death scope through CompleteDamage. It returns early
        /// without closing anything when the target or the sample's player is null.
        /// </summary>
        internal static void CompleteEwcDamage(Dam_EnemyDamageBase target, DamageSample sample, double recordedBefore)
        {
            if (target == null || sample.Player == null) return;
            // Local measurement applies only to a client whose host does not run the mod. The
            // pending spawn is consumed first, so a new enemy's budget and credits start fresh
            // before being charged.
            var measuresLocally = !SNet.IsMaster && !CombatSync.HostRunsMod;
            if (measuresLocally) ConsumePendingSpawn(target);
            var healthAfter = target.Health;
            // DamageObservation.Uncredited reconciles the health drop across the call against the
            // credit recorded before the call and the credit recorded now.
            var uncredited = DamageObservation.Uncredited(sample.HealthBefore, healthAfter, recordedBefore, DamageCredit(target, sample.Player.Lookup));
            var measured = LocalOutgoingRule.Measured(sample.HealthBefore, healthAfter);
            var isScout = target.Owner != null && target.Owner.IsScout;
            var credit = uncredited;
            var withdrawn = 0.0;
            // On a measuring client, Budget.Charge may lower the credit to what the enemy's
            // balance supports and reports any earlier estimate it takes back in withdrawn.
            if (measuresLocally)
            {
                credit = Budget.Charge(target.Pointer, OwnerPointer(target), sample.Player, sample.Weapon, isScout,
                    sample.HealthBefore, healthAfter, uncredited, measured, out withdrawn);
            }
            if (withdrawn > 0.0 && !_loggedWithdrawal)
            {
                _loggedWithdrawal = true;
                Plugin.Logger.LogInfo(
                    $"[DIAG] EWC damage estimate withdrawn: {withdrawn:0.0} for player={sample.Player.Name} on " +
                    $"{sample.Weapon?.Name ?? "unknown weapon"}, because this enemy really read {sample.HealthBefore:0.0} -> " +
                    $"{healthAfter:0.0}; the residual this event is worth ({credit:0.0}) and the " +
                    $"{Budget.Remaining(target.Pointer):0.0} left are measured, not the older estimate.");
            }
            // Only a positive credit is booked: to the player's row, to the per-enemy ledger and,
            // for a scout, to scout damage.
            if (credit > 0.0)
            {
                sample.Player.RecordDamage(sample.Weapon, credit, false, false);
                EnemyCredits.Add(target.Pointer, sample.Player.Lookup, credit);
                if (isScout) sample.Player.Impact.AddScoutDamage(credit, false);
            }
            CompleteDamage(target, sample, null);
        }

        /// <summary>
        /// Finds the attacking player from the source agent, letting an active tool owner take over
        /// when there is no player source or it is the same player. The slot is then melee for
        /// melee and push, class for tool damage, and the wielded slot otherwise.
        /// </summary>
        private static DamageSample CaptureCore(Dam_SyncedDamageBase target, float health, pAgent source, DamageKind kind, uint gearCategoryId = 0u)
        {
            Agent attacker = null;
            if (source.TryGet(out var agent)) attacker = agent;
            var playerAgent = attacker == null ? null : attacker.TryCast<PlayerAgent>();
            var owner = playerAgent?.Owner;
            var tool = ToolOwner;
            if (tool?.Owner != null && (owner == null || tool.Owner.Lookup == owner.Lookup))
            {
                playerAgent = tool;
                owner = tool.Owner;
            }
            if (!ShouldTrack(owner)) return default;
            var player = ObservePlayer(owner);
            var enemy = target == null ? null : target.TryCast<Dam_EnemyDamageBase>();
            if (enemy != null) RememberAttacker(enemy, owner.Lookup, kind);
            // Damage is an estimate only for a remote human with no sentry capture under way. A
            // sentry capture also supplies the sentry values carried in the sample.
            var estimated = !ToolStatsTracker.TryCaptureSentry(owner.Lookup, out var sentry, out var sentryId) && !owner.IsLocal && !owner.IsBot;
            InventorySlot slot;
            if (kind == DamageKind.Melee || kind == DamageKind.Push) slot = InventorySlot.GearMelee;
            else slot = playerAgent.Inventory == null ? InventorySlot.None : playerAgent.Inventory.WieldedSlot;
            if (tool?.Owner?.Lookup == owner.Lookup) slot = InventorySlot.GearClass;
            // During this player's own shot, the capture's entry is used, so damage lands on the
            // firing weapon even if the wielded slot changed. Class-slot damage always resolves
            // afresh.
            var entry = ActiveFire?.Player?.Lookup == owner.Lookup && slot != InventorySlot.GearClass
                ? ActiveFire.Entry
                : ResolveWeapon(player, owner, slot, null, 0u);
            // MatchDamage may swap the entry for one matching the gear category id. A death scope
            // is opened only for an enemy that has an owner agent.
            return new DamageSample(health, player, CombatPlayer.MatchDamage(player, entry, gearCategoryId), estimated, kind, sentry, sentryId,
                enemy?.Owner != null ? Deaths.Begin(enemy.Pointer, owner.Lookup, kind, ReadSleeping(enemy), health) : null);
        }

        /// <summary>
        /// Post-damage half of the ordinary pair; any exception is logged and swallowed so the
        /// game's damage call is unaffected.
        /// </summary>
        internal static void RecordDamage(Dam_SyncedDamageBase target, DamageSample sample, pBulletDamageData? bullet = null)
        {
            try { RecordDamageCore(target, sample, bullet); }
            catch (Exception ex) { LogImpact("damage record", ex); }
        }

        /// <summary>
        /// NaN marks unreadable health, letting callers tell it apart from a real 0.
        /// </summary>
        internal static float LimbHealth(Dam_EnemyDamageLimb limb)
        {
            try { return limb == null || limb.m_base == null ? float.NaN : limb.m_base.Health; }
            catch (Exception) { return float.NaN; }
        }

        /// <summary>
        /// Zero when the enemy or its owner is missing or cannot be read.
        /// </summary>
        private static nint OwnerPointer(Dam_EnemyDamageBase enemy)
        {
            try { return enemy == null || enemy.Owner == null ? IntPtr.Zero : enemy.Owner.Pointer; }
            catch (Exception) { return IntPtr.Zero; }
        }

        /// <summary>
        /// Client fallback for a client whose host does not run the mod: it credits only the local
        /// player's own blows. The credit is the health lost across the call or, if health did not
        /// move, the carried dam value, charged against the enemy's budget.
        /// </summary>
        internal static void NoteLocalOutgoing(Dam_EnemyDamageLimb limb, Agent source, float healthBefore, DamageKind kind, uint gearCategoryId = 0u, float dam = 0f)
        {
            try
            {
                if (SNet.IsMaster || CombatSync.HostRunsMod) return;
                if (limb == null || limb.m_base == null || !float.IsFinite(healthBefore)) return;
                var playerAgent = source == null ? null : source.TryCast<PlayerAgent>();
                var owner = playerAgent == null ? null : playerAgent.Owner;
                if (owner == null || !owner.IsLocal || !ShouldTrack(owner)) return;
                ConsumePendingSpawn(limb.m_base);
                // The new health is floored at 0, so overkill does not inflate the drop: 30 to -12
                // reads as a 30 drop.
                var healthAfter = Math.Max(0f, limb.m_base.Health);
                var player = ObservePlayer(owner);
                // Melee uses the melee slot; with no inventory readable, the standard slot is
                // assumed.
                var slot = kind == DamageKind.Melee
                    ? InventorySlot.GearMelee
                    : playerAgent.Inventory != null ? playerAgent.Inventory.WieldedSlot : InventorySlot.GearStandard;
                var wielded = ResolveWeapon(player, owner, slot, null, 0u);
                var entry = CombatPlayer.MatchDamage(player, wielded, gearCategoryId);
                var isScout = limb.m_base.Owner != null && limb.m_base.Owner.IsScout;
                var measured = LocalOutgoingRule.Measured(healthBefore, healthAfter);
                var credit = Budget.Charge(limb.m_base.Pointer, OwnerPointer(limb.m_base), player, entry, isScout, healthBefore, healthAfter,
                    LocalOutgoingRule.Amount(healthBefore, healthAfter, dam), measured, out var withdrawn);
                if (withdrawn > 0.0 && !_loggedWithdrawal)
                {
                    _loggedWithdrawal = true;
                    Plugin.Logger.LogInfo(
                        $"[DIAG] local damage estimate withdrawn: {withdrawn:0.0} on {wielded?.Name ?? "unknown weapon"} for player={player.Name}, " +
                        $"because this enemy really read {healthBefore:0.0} -> {healthAfter:0.0} and that reading cannot support it; " +
                        $"this blow is worth {credit:0.0} and {Budget.Remaining(limb.m_base.Pointer):0.0} is what the enemy has left. " +
                        "Only estimates this machine made itself are taken back - a credit it measured across a call is confirmed and stays, " +
                        "and a health change it did not cause is never booked here in either direction.");
                }
                // A zero, negative or non-finite credit from the budget is not booked, and the
                // attacker is remembered only once a real credit exists.
                if (!double.IsFinite(credit) || credit <= 0.0) return;
                RememberAttacker(limb.m_base, owner.Lookup, kind);
                player.RecordDamage(entry, credit, false, true);
                if (isScout) player.Impact.AddScoutDamage(credit, true);
                if (!_loggedOutgoing)
                {
                    _loggedOutgoing = true;
                    Plugin.Logger.LogInfo(
                        "[DIAG] local damage fallback: this machine is a client that has received no usable host data for this run " +
                        "(the host has not answered on this build's protocol, so it is not the authority this machine is reading), " +
                        $"so a blow it deals itself has to be measured here - {credit:0.0} damage on {wielded?.Name ?? "unknown weapon"}, " +
                        $"from healthBefore={healthBefore:0.0}, healthAfter={healthAfter:0.0}, dam={dam:0.0}, out of the one balance " +
                        $"this enemy instance has left ({Budget.Remaining(limb.m_base.Pointer):0.0} after this blow) - because the game " +
                        "never sends a machine its own damage back. The health the enemy lost across the call is used whenever it moved; " +
                        "when it did not, the figure the weapon carried in is used instead. Either way the figure is capped by that enemy's " +
                        "own remaining health, shared by all its limbs and weapons and never by its maximum health: a lower health this " +
                        "machine later reads is a sync change it did not cause, it only lowers the balance and is never credited here, " +
                        "while a lagging higher snapshot never hands spent budget back. A reading that really moved is the one thing that " +
                        "can also take an estimate back - see the withdrawal line. The figure is marked as an estimate, and a host that " +
                        "does answer this build's protocol replaces it with the blow it applied.");
                }
            }
            catch (Exception ex) { LogImpact("local outgoing damage", ex); }
        }

        /// <summary>
        /// Records the latest attack for blast attribution using game time. Lookup 0 or a negative
        /// slot is ignored, so an unknown attacker never overwrites the last valid one.
        /// </summary>
        internal static void NoteAttack(ulong lookup, int slot)
        {
            if (lookup == 0ul || slot < 0) return;
            _attackLookup = lookup;
            _attackSlot = slot;
            _attackTime = UnityEngine.Time.time;
        }

        /// <summary>
        /// Pre-damage half for blasts. A mine blast names its owner; otherwise the last attack
        /// within 3 s does. A death scope opens only on the host, for an enemy whose attacker
        /// already has a row. The sample carries no player, since RecordExplosion derives the
        /// attacker again.
        /// </summary>
        internal static DamageSample CaptureExplosion(Dam_SyncedDamageBase target)
        {
            var health = target == null ? float.NaN : target.Health;
            var enemy = target?.TryCast<Dam_EnemyDamageBase>();
            var attacker = ToolStatsTracker.IsMineBlastActive ? ToolStatsTracker.ActiveMineBlastOwner : _attackLookup;
            var attributed = ToolStatsTracker.IsMineBlastActive || UnityEngine.Time.time - _attackTime <= ExplosionAttributionSeconds;
            EnemyDeathLedger.Scope scope = null;
            if (attributed && enemy?.Owner != null && Store.TryGet(attacker, out _) && SNet.IsMaster)
            {
                RememberAttacker(enemy, attacker, DamageKind.Explosion);
                scope = Deaths.Begin(enemy.Pointer, attacker, DamageKind.Explosion, ReadSleeping(enemy), health);
            }
            return new DamageSample(health, null, null, false, DamageKind.Explosion, 0, 0u, scope);
        }

        /// <summary>
        /// Credits the measured blast damage to the mine owner or the recent attacker. Static enemy
        /// receivers, ownerless enemies and targets that are neither enemy nor player are skipped.
        /// A player victim books friendly fire unless it hit itself.
        /// </summary>
        internal static void RecordExplosion(Dam_SyncedDamageBase target, float healthBefore)
        {
            try
            {
                if (target == null) return;
                // Only the new health is floored at 0: 40 to -10 gives 40, while a rise in health
                // gives 0 and returns.
                var amount = Math.Max(0f, healthBefore - Math.Max(0f, target.Health));
                if (!float.IsFinite(amount) || amount <= 0f) return;
                if (target.TryCast<Dam_StaticEnemyDamage>() != null) return;
                var enemy = target.TryCast<Dam_EnemyDamageBase>();
                if (enemy != null && enemy.Owner == null) return;
                if (enemy == null && target.TryCast<Dam_PlayerDamageBase>() == null) return;
                // A client's blast on an enemy, like its other blows, is sent by a host that runs this mod.
                if (enemy != null && !SNet.IsMaster && CombatSync.HostRunsMod) return;
                var mineBlast = ToolStatsTracker.IsMineBlastActive;
                var mineOwner = ToolStatsTracker.ActiveMineBlastOwner;
                // A mine blast without an owner is dropped outright instead of falling back to the
                // last attacker.
                if (mineBlast && mineOwner == 0ul)
                {
                    if (!_loggedExplosionUnattributed)
                    {
                        _loggedExplosionUnattributed = true;
                        Plugin.Logger.LogInfo(
                            "[DIAG] mine explosive damage had no core owner or tracked equipment identity; it was left unassigned " +
                            "and the recent-attacker fallback was suppressed.");
                    }
                    return;
                }
                var lookup = mineBlast ? mineOwner : _attackLookup;
                var slot = mineBlast ? (int)InventorySlot.GearClass : _attackSlot;
                if (!mineBlast && !(slot >= 0 && UnityEngine.Time.time - _attackTime <= ExplosionAttributionSeconds))
                {
                    if (!_loggedExplosionUnattributed)
                    {
                        _loggedExplosionUnattributed = true;
                        Plugin.Logger.LogInfo(
                            $"[DIAG] explosive damage of {amount:0.0} arrived with no attack in the last {ExplosionAttributionSeconds:0}s " +
                            "to attribute it to, so it is left out rather than credited to the wrong player; the game's explosion " +
                            "payload names no owner, and a weapon whose blast follows its own shot is the case this is for.");
                    }
                    return;
                }
                // The attacker needs both an existing row and a live network player, since
                // ResolveWeapon needs the owner.
                if (!Store.TryGet(lookup, out var player) || player == null) return;
                if (!SNet.TryGetPlayer(lookup, out var owner) || owner == null) return;
                var victim = target.TryCast<Dam_PlayerDamageBase>();
                var victimLookup = victim?.Owner?.Owner?.Lookup ?? 0ul;
                // Friendly damage is reported to the tool tracker before the self-damage check, so
                // that tracker also sees self-hits.
                if (victim != null) ToolStatsTracker.ObserveFriendlyDamage(lookup, victimLookup);
                // Damage to oneself is not friendly fire.
                if (victim != null && victimLookup == lookup) return;
                // A mine blast that is not an equipment mine is booked with a null entry;
                // otherwise the entry comes from the attack slot, or the class slot for mines.
                var entry = mineBlast && !ToolStatsTracker.IsEquipmentMineBlast
                    ? null
                    : ResolveWeapon(player, owner, (InventorySlot)(byte)slot, null, 0u);
                // For a player victim, enemy is null and RememberAttacker returns at once.
                RememberAttacker(enemy, lookup, DamageKind.Explosion);
                player.RecordDamage(entry, amount, victim != null, false);
                if (enemy != null) EnemyCredits.Add(enemy.Pointer, player.Lookup, amount);
                if (enemy != null && enemy.Owner != null && enemy.Owner.IsScout) player.Impact.AddScoutDamage(amount, false);
                if (enemy != null && mineBlast && ToolStatsTracker.IsEquipmentMineBlast) ToolStatsTracker.CreditMineDamage(lookup, amount);
                if (!_loggedExplosion)
                {
                    _loggedExplosion = true;
                    Plugin.Logger.LogInfo(
                        $"[DIAG] explosive damage measured: {amount:0.0} credited to {player.Name} on {entry?.Name}, " +
                        $"source={(mineBlast ? "mine-core-owner" : "recent attack")}, equipmentMine={ToolStatsTracker.IsEquipmentMineBlast}.");
                }
            }
            catch (Exception ex) { LogImpact("explosion", ex); }
        }

        /// <summary>
        /// EWC shots feed the same attack record as ordinary fire, so a blast that follows one can
        /// be attributed.
        /// </summary>
        internal static void NoteEwcShot(ulong lookup, int slot) => NoteAttack(lookup, slot);

        /// <summary>
        /// Books an EWC damage amount as an estimate only when no modded host is present. The
        /// amount must be positive and finite, and the player must already have a row.
        /// </summary>
        internal static void NoteEwcDamage(ulong lookup, int slot, float amount)
        {
            try
            {
                if (CombatSync.HostRunsMod) return;
                if (lookup == 0ul || !(amount > 0f) || !float.IsFinite(amount)) return;
                if (!Store.TryGet(lookup, out var player) || player == null) return;
                if (!SNet.TryGetPlayer(lookup, out var owner) || owner == null) return;
                var entry = ResolveWeapon(player, owner, (InventorySlot)(byte)slot, null, 0u);
                player.RecordDamage(entry, amount, false, true);
                if (!_loggedEwcDamage)
                {
                    _loggedEwcDamage = true;
                    Plugin.Logger.LogInfo(
                        $"[DIAG] EWC damage stream credited: {amount:0.0} on {entry?.Name} for a weapon whose damage does not " +
                        "travel the game's bullet path; it is marked as an estimate and a host that runs this mod outranks it.");
                }
            }
            catch (Exception ex) { LogImpact("EWC damage stream", ex); }
        }

        /// <summary>
        /// Spawn figure for the panel, computed by Spawns for the current role.
        /// </summary>
        internal static SpawnTotal SpawnTotal => Spawns.Total(SNet.IsMaster);

        /// <summary>
        /// Returns -1 when the frame count cannot be read.
        /// </summary>
        private static int FrameNumber()
        {
            try { return UnityEngine.Time.frameCount; }
            catch { return -1; }
        }

        /// <summary>
        /// Treats a push as a light hit react with zero damage, passing true as CreditStagger's
        /// last argument.
        /// </summary>
        internal static void CreditPushInterrupt(Dam_EnemyDamageBase enemy, pAgent source)
        {
            try
            {
                if (enemy == null || !source.TryGet(out var agent)) return;
                CreditStagger(enemy, 0f, agent, ES_HitreactType.Light, true);
            }
            catch (Exception ex) { LogImpact("push interrupt", ex); }
        }

        /// <summary>
        /// Light and Heavy map to their stagger kinds, both death reacts map to Lethal, and any
        /// other react maps to None.
        /// </summary>
        private static StaggerKind KindOf(ES_HitreactType hitreact)
        {
            if (hitreact == ES_HitreactType.Light) return StaggerKind.Light;
            if (hitreact == ES_HitreactType.Heavy) return StaggerKind.Heavy;
            if (hitreact == ES_HitreactType.ToDeath || hitreact == ES_HitreactType.ToDeathFast) return StaggerKind.Lethal;
            return StaggerKind.None;
        }

        /// <summary>
        /// Non-finite or unreadable health reads as 0.
        /// </summary>
        internal static float ReadHealth(Dam_EnemyDamageBase enemy)
        {
            try
            {
                var health = enemy.Health;
                return float.IsFinite(health) ? health : 0f;
            }
            catch { return 0f; }
        }

        /// <summary>
        /// Resolves a pending spawn first, so the attacker is written over fresh state. A default
        /// cause leaves the previously recorded cause in place.
        /// </summary>
        private static void RememberAttacker(Dam_EnemyDamageBase enemy, ulong lookup, DamageKind cause)
        {
            if (enemy == null || enemy.Pointer == IntPtr.Zero || lookup == 0ul) return;
            ResolvePendingEnemySpawn(enemy);
            LastAttacker[enemy.Pointer] = lookup;
            if (cause != default) LastDamageKind[enemy.Pointer] = cause;
        }

        /// <summary>
        /// True while the enemy is attacking or charging an attack. Unreadable locomotion or any
        /// error reads as false, so nothing is credited as an interrupt.
        /// </summary>
        private static bool IsAttackUnderWay(Dam_EnemyDamageBase enemy)
        {
            try
            {
                var locomotion = enemy.Owner != null ? enemy.Owner.Locomotion : null;
                if (locomotion == null)
                {
                    if (!_loggedAttackState)
                    {
                        _loggedAttackState = true;
                        Plugin.Logger.LogInfo(
                            "[DIAG] the enemy's locomotion could not be read, so no hit react is credited as a stagger; " +
                            "the row stays empty rather than counting hits that interrupted nothing.");
                    }
                    return false;
                }
                return locomotion.IsAttacking() || locomotion.IsChargingAttack();
            }
            catch (Exception ex)
            {
                LogImpact("attack state", ex);
                return false;
            }
        }

        /// <summary>
        /// Kill hook entry from a damage base: resolves a pending spawn, then passes the pointer,
        /// max health and scout flag to the pointer overload.
        /// </summary>
        internal static void CreditKill(Dam_EnemyDamageBase enemy)
        {
            try
            {
                if (enemy == null) return;
                var agent = enemy.Owner;
                ResolvePendingEnemySpawn(enemy);
                CreditKill(enemy.Pointer, enemy.HealthMax, agent != null && agent.IsScout);
            }
            catch (Exception ex) { LogImpact("kill", ex); }
        }

        /// <summary>
        /// Kill hook entry from an agent. Without a damage component it keys on the agent pointer
        /// with max health 0.
        /// </summary>
        internal static void CreditKill(EnemyAgent agent)
        {
            try
            {
                if (agent == null) return;
                var damage = agent.Damage;
                if (damage != null)
                {
                    ResolvePendingEnemySpawn(damage);
                    CreditKill(damage.Pointer, damage.HealthMax, agent.IsScout);
                }
                else
                {
                    CreditKill(agent.Pointer, 0f, agent.IsScout);
                }
            }
            catch (Exception ex) { LogImpact("kill", ex); }
        }

        /// <summary>
        /// Unscoped kill, host only. It is skipped while a damage scope is receiving for this
        /// enemy, so the scoped path awards that death. It needs a remembered attacker and a
        /// successful unscoped claim, and its cause is Unknown.
        /// </summary>
        private static void CreditKill(nint enemy, float healthMax, bool isScout)
        {
            if (enemy == IntPtr.Zero || !SNet.IsMaster) return;
            if (Deaths.IsReceiving(enemy)) return;
            if (!LastAttacker.TryGetValue(enemy, out var attacker) || !Deaths.TryClaimUnscoped(enemy)) return;
            AwardKill(enemy, attacker, healthMax, isScout, DamageKind.Unknown, null);
        }

        /// <summary>
        /// Clears the enemy's attacker and cause first, so a later kill hook for the same pointer
        /// finds no attacker. It then classifies by max health and credits the tier. An attacker
        /// without a row gets nothing.
        /// </summary>
        private static void AwardKill(nint enemy, ulong attacker, float healthMax, bool isScout, DamageKind cause, bool? sleeping)
        {
            LastAttacker.Remove(enemy);
            LastDamageKind.Remove(enemy);
            if (!Store.TryGet(attacker, out var player)) return;
            // The scoring file's thresholds win; when it and the config entries are missing, 120 and
            // 1000 are used as the size thresholds.
            var minorMax = Plugin.Scoring != null ? Plugin.Scoring.KillMinorMaxHealth : Plugin.KillMinorMaxHealth != null ? Plugin.KillMinorMaxHealth.Value : KillClassifier.DefaultMinorMaxHealth;
            var eliteMax = Plugin.Scoring != null ? Plugin.Scoring.KillEliteMaxHealth : Plugin.KillEliteMaxHealth != null ? Plugin.KillEliteMaxHealth.Value : KillClassifier.DefaultEliteMaxHealth;
            var tier = KillClassifier.Classify(healthMax, minorMax, eliteMax);
            KillClassifier.Credit(player.Impact, tier, cause, isScout, sleeping);
            if (!_loggedKill)
            {
                _loggedKill = true;
                Plugin.Logger.LogInfo(
                    $"[DIAG] kill credited: {player.Name} took down a {tier} enemy (cause={cause}, scout={isScout}, " +
                    $"healthMax={healthMax:0}, thresholds {minorMax:0}/{eliteMax:0}).");
            }
        }

        /// <summary>
        /// Closes a sample's death scope. When Deaths.Complete, given the current health and
        /// whether the damage call succeeded, reports a death, the host awards the kill with the
        /// scope's attacker, cause and sleep state. If that fails, the scope is still closed as
        /// unsuccessful.
        /// </summary>
        internal static void CompleteDamage(Dam_SyncedDamageBase target, DamageSample sample, Exception error)
        {
            var scope = sample.DeathScope;
            if (scope == null || scope.Closed) return;
            try
            {
                var enemy = target?.TryCast<Dam_EnemyDamageBase>();
                if (Deaths.Complete(scope, target == null ? float.NaN : target.Health, error == null) && enemy != null && SNet.IsMaster)
                {
                    AwardKill(scope.Enemy, scope.Attacker, enemy.HealthMax, enemy.Owner != null && enemy.Owner.IsScout, scope.Cause, scope.Sleeping);
                }
            }
            catch (Exception ex)
            {
                Deaths.Complete(scope, float.NaN, false);
                LogImpact("death scope", ex);
            }
        }

        /// <summary>
        /// Marks the agent pending and resolves it at once if its damage component exists. The
        /// spawn count sits in its own try, so a failure in one part does not skip the other, and
        /// an unreadable instance id counts as 0.
        /// </summary>
        internal static void ObserveEnemySpawn(EnemyAgent agent)
        {
            try
            {
                if (agent == null) return;
                PendingEnemySpawns.Add(agent.Pointer);   // Dying opens it
                if (agent.Damage != null) ResolvePendingEnemySpawn(agent.Damage);
            }
            catch (Exception ex) { LogImpact("enemy spawn", ex); }
            try
            {
                int instanceId = 0;
                try { instanceId = agent.GetInstanceID(); }
                catch (Exception idEx) { LogImpact("enemy spawn identity", idEx); }
                Spawns.Observe(SNet.IsMaster, instanceId);
            }
            catch (Exception ex) { LogImpact("enemy spawn figure", ex); }
        }

        /// <summary>
        /// Resets per-enemy state for a damage instance only when Take reports its agent as
        /// pending.
        /// </summary>
        private static void ResolvePendingEnemySpawn(Dam_EnemyDamageBase damage)
        {
            var owner = damage?.Owner;
            if (owner == null || !PendingEnemySpawns.Take(owner.Pointer)) return;
            ResetDamageInstance(damage.Pointer);
        }

        /// <summary>
        /// Same spawn check, used by the client measurement paths before they charge the budget.
        /// </summary>
        private static void ConsumePendingSpawn(Dam_EnemyDamageBase damage)
        {
            var owner = damage?.Owner;
            if (owner == null || !PendingEnemySpawns.Take(owner.Pointer)) return;
            ResetDamageInstance(damage.Pointer);
        }

        /// <summary>
        /// Drops the death, credit, budget, attacker, cause and frame records under this damage
        /// pointer, so the enemy now behind it starts from zero.
        /// </summary>
        private static void ResetDamageInstance(IntPtr pointer)
        {
            Deaths.Spawn(pointer);
            EnemyCredits.Spawn(pointer);
            Budget.Spawn(pointer);
            LastAttacker.Remove(pointer);
            LastDamageKind.Remove(pointer);
            InterruptedFrame.Remove(pointer);
        }

        // True while the enemy's locomotion reads as hibernating; null where its state
        // cannot tell.
        private static bool? ReadSleeping(Dam_EnemyDamageBase enemy)
        {
            try
            {
                // The scout witness is refreshed on every read, before the state is examined.
                ScoutWitness.Refresh(enemy);
                var locomotion = enemy?.Owner?.Locomotion;
                if (locomotion == null) return null;
                switch (locomotion.CurrentStateEnum)
                {
                    // States that say nothing about sleep give null. Any other state counts as
                    // asleep only when it is Hibernate.
                    case ES_StateEnum.None:
                    case ES_StateEnum.Dead:
                    case ES_StateEnum.ScoutDetection:
                    case ES_StateEnum.ScoutScream: return null;
                }
                return locomotion.CurrentStateEnum == ES_StateEnum.Hibernate;
            }
            catch
            {
                return null;
            }
        }

        // Skips are logged so a hook the game's method shapes have outgrown is
        // visible rather than just reporting every stat mysteriously at zero.
        internal static void LogToolError(string what, Exception error) => LogImpact("tool " + what, error);

        /// <summary>
        /// Warns with the hook name and the exception message only; no stack trace is logged.
        /// </summary>
        private static void LogImpact(string what, Exception error)
        {
            Plugin.Logger?.LogWarning("[DIAG] " + what + " hook could not read its input and was skipped: " + error.Message);
        }


        // Tracks the revive state freshly at each host transition rather than caching
        // a reference to the (expedition-scoped) state struct across them.
        internal static void ObserveReviveState(Interact_Revive.pPlayerReviveState state)
        {
            try
            {
                // Both the target and the source must resolve to agents with owners. The
                // unresolved case logs once per expedition.
                if (!state.TargetPlayer.TryGet(out var targetAgent) || targetAgent?.Owner == null ||
                    !state.SourcePlayer.TryGet(out var sourceAgent) || sourceAgent?.Owner == null)
                {
                    if (!_loggedReviveState)
                    {
                        _loggedReviveState = true;
                        Plugin.Logger.LogWarning(
                            "[DIAG] revive source/target state could not resolve to slotted PlayerAgents; " +
                            "rescue attribution remains unknown.");
                    }
                    return;
                }

                var target = targetAgent.Owner;
                var reviver = sourceAgent.Owner;
                // Both players must be slotted. The ledger records revives by revivers this
                // machine does not track too; only the log is limited to tracked revivers.
                if (!target.IsInSlot || !reviver.IsInSlot) return;

                // Real time since startup, the same clock ConfirmRevive passes when taking the
                // match, so both sides are comparable.
                var timestamp = UnityEngine.Time.realtimeSinceStartup;
                if (!ReviveLedger.Observe(target.Lookup, reviver.Lookup, state.State, timestamp)) return;
                if (ShouldTrack(reviver))
                {
                    Plugin.Logger.LogInfo(
                        $"[DIAG] revive state observed: target={target.GetName()}; reviver={reviver.GetName()}; active={state.State};");
                }
            }
            catch (Exception ex) { LogImpact("revive-state", ex); }
        }

        /// <summary>
        /// Completion half of a revive. It takes the reviver matched to this target at this time
        /// and credits one revive. With no match nothing is guessed, and a reviver not tracked here
        /// gets nothing.
        /// </summary>
        internal static void ConfirmRevive(PLOC_Downed downed)
        {
            try
            {
                var target = downed?.m_owner?.Owner;
                if (target == null || !target.IsInSlot) return;

                if (!ReviveLedger.TryTakeSuccessfulRevive(target.Lookup, UnityEngine.Time.realtimeSinceStartup, out var reviverLookup))
                {
                    if (!_loggedReviveUnmatched)
                    {
                        _loggedReviveUnmatched = true;
                        // SetHealth occurs on both paths. Which run's state matched
                        // depends on the row: host rows use reviver state, client rows
                        // host snapshots. A mismatch would explain missing credits.
                        bool host = SNet.IsMaster;
                        string note =
                            $"[DIAG] successful revive completion observed for target={target.GetName()}, " +
                            $"but no matching replicated reviver state was available; not assigning the " +
                            $"credit to a guessed player. " +
                            $"role={(host ? "host" : "client")}; " +
                            $"reviverStateRecordedLocally=false; " +
                            $"rowOwner={(host ? "this-machine" : "host-snapshot")}; " +
                            $"reviverReadableLocally=false: Interact_Revive keeps no source field and " +
                            $"pSetHealthData carries health only; " +
                            $"creditPath=" + (host ? "reviver-state" : "host snapshot Revives") + ".";
                        if (host) Plugin.Logger.LogWarning(note);
                        else Plugin.Logger.LogInfo(note);
                    }
                    return;
                }
                if (!SNet.TryGetPlayer(reviverLookup, out var reviver) || !ShouldTrack(reviver)) return;

                var player = ObservePlayer(reviver);
                player.Impact.CreditRevive();
                Plugin.Logger.LogInfo(
                    $"[DIAG] revive credited: reviver={player.Name}; target={target.GetName()}; " +
                    $"total={player.Impact.Revives}; source=reviver-state+PLOC_Downed.OnPlayerRevived.");
            }
            catch (Exception ex) { LogImpact("revive-complete", ex); }
        }

        /// <summary>
        /// Runs on InLevel state calls. It refreshes each tracked player and credits downs on alive
        /// edges, plus a friendly-fire death to whoever the tool tracker blames. It awards the lone
        /// survivor once on the host, then polls scans.
        /// </summary>
        internal static void Tick()
        {
            try
            {
                Spawns.NoteRole(SNet.IsMaster);
                var agents = PlayerManager.PlayerAgentsInLevel;
                if (agents == null) return;
                int alive = 0;
                CombatPlayer lastAlive = null;
                foreach (var agent in agents)
                {
                    if (agent == null) continue;
                    var owner = agent.Owner;
                    if (!ShouldTrack(owner)) continue;
                    var player = ObservePlayer(owner);

                    bool currentlyAlive;
                    // An unreadable alive flag skips the player without updating Alive, so the
                    // previous reading stands.
                    try { currentlyAlive = agent.m_alive; }
                    catch { continue; }

                    if (Alive.TryGetValue(player.Lookup, out var wasAlive) && wasAlive && !currentlyAlive)
                    {
                        player.Impact.CreditDown();
                        if (ToolStatsTracker.TryCreditFriendlyFireDown(
                                player.Lookup, wasAlive, currentlyAlive, out var responsibleLookup) &&
                            Store.TryGet(responsibleLookup, out var responsible))
                        {
                            responsible.Impact.CreditFriendlyFireDeath();
                        }
                        if (!_loggedDown)
                        {
                            _loggedDown = true;
                            Plugin.Logger.LogInfo($"[DIAG] down credited: {player.Name} went down (m_alive true -> false).");
                        }
                    }
                    Alive[player.Lookup] = currentlyAlive;
                    if (currentlyAlive) { alive++; lastAlive = player; }
                }

                // Lone survivor on a team of at least 2 (not a solo run), host only.
                if (SNet.IsMaster && alive == 1 && !_loneSurvivorAwarded && Store.Players != null)
                {
                    // Counts rows in Store, not the players now alive. Example: 4 rows with one
                    // player alive award that player; a solo run with 1 row never qualifies.
                    int total = 0;
                    foreach (var _ in Store.Players) total++;
                    if (total >= 2 && lastAlive != null)
                    {
                        _loneSurvivorAwarded = true;
                        lastAlive.Impact.MarkLoneSurvivor();
                        if (!_loggedLone)
                        {
                            _loggedLone = true;
                            Plugin.Logger.LogInfo($"[DIAG] lone survivor credited: {lastAlive.Name} was the last one standing.");
                        }
                    }
                }

                ObserveScans();
            }
            catch (Exception ex)
            {
                LogImpact("tick", ex);
            }
        }

        /// <summary>
        /// Scan session for one player, with flags that let each of three announcements log once.
        /// </summary>
        private sealed class ScanProbe
        {
            public bool Announced;
            public bool RemoteAnnounced;
            public bool EstimateAnnounced;
            public readonly ScanSession Session;
            public ScanProbe(ScanSession session) { Session = session; }
        }

        /// <summary>
        /// Creates the probe on first use around the squad ledger's session for that lookup.
        /// </summary>
        private static ScanProbe Ledger(SNetwork.SNet_Player owner)
        {
            if (!ScanLedger.TryGetValue(owner.Lookup, out var record))
            {
                record = new ScanProbe(ScanSquad.For(owner.Lookup));
                ScanLedger[owner.Lookup] = record;
            }
            return record;
        }

        /// <summary>
        /// Drains queued tags, then for each tracked human polls their scanner, or tells the
        /// session they are not tagging when no scanner resolves. Bots are skipped here.
        /// </summary>
        private static void ObserveScans()
        {
            ScanTagPipeline.Drain();
            if (SNet.Current == null || SNet.Slots?.SlottedPlayers == null) return;
            foreach (var owner in SNet.Slots.SlottedPlayers)
            {
                if (!ShouldTrack(owner) || owner.IsBot) continue;
                var scanner = ResolveScanner(owner);
                if (scanner != null) ObserveHumanScan(scanner);
                else Ledger(owner).Session.ObserveTagging(false, null, false);
            }
        }

        /// <summary>
        /// Lookup of the human scan under way on this thread, 0 when there is none.
        /// </summary>
        internal static ulong ActiveHumanScanLookup => _humanScan?.Lookup ?? 0ul;

        /// <summary>
        /// Only a tracked local human in level opens a capture. The scanner is polled and its
        /// tagging pushed to the session before the capture goes on the thread's stack.
        /// </summary>
        internal static HumanScanCapture BeginHumanScan(EnemyScanner scanner)
        {
            try
            {
                var owner = scanner?.Owner?.Owner;
                if (!ShouldTrack(owner) || owner.IsBot || !owner.IsLocal || GameStateManager.CurrentStateName != eGameStateName.InLevel)
                    return null;
                ObserveHumanScan(scanner);
                Ledger(owner).Session.ObserveTagging(scanner.m_tagging, null, true);
                var capture = new HumanScanCapture { Scanner = scanner, Lookup = owner.Lookup, Previous = _humanScan };
                _humanScan = capture;
                return capture;
            }
            catch (Exception ex)
            {
                LogImpact("scan begin", ex);
                return null;
            }
        }

        /// <summary>
        /// Polls again only if the scan call succeeded. It pops the capture in finally when it is
        /// still on top, so an exception cannot leave it stacked.
        /// </summary>
        internal static void EndHumanScan(HumanScanCapture capture, Exception error)
        {
            if (capture == null) return;
            try
            {
                if (error == null) ObserveHumanScan(capture.Scanner);
            }
            catch (Exception ex) { LogImpact("scan end", ex); }
            finally
            {
                if (_humanScan == capture) _humanScan = capture.Previous;
            }
        }

        /// <summary>
        /// Credits a tag the game executed to the human with this lookup, provided the game is
        /// InLevel and the enemy is still tagged. It opens a confirm window, records the mark and
        /// feeds round estimation, logging the first estimate and first added mark per probe.
        /// </summary>
        internal static void CreditExecutedScanTag(
            Enemies.EnemyAgent enemy,
            ulong lookup,
            bool estimated,
            double receivedAt)
        {
            if (GameStateManager.CurrentStateName != eGameStateName.InLevel || enemy == null || !enemy.IsTagged) return;
            var list = SNet.Slots?.SlottedPlayers;
            if (list == null) return;
            foreach (var owner in list)
            {
                if (!ShouldTrack(owner) || owner.IsBot || owner.Lookup != lookup) continue;
                var player = ObservePlayer(owner);
                var probe = Ledger(owner);
                var marksBefore = player.Impact.ScanMarks;
                probe.Session.BeginConfirmWindow();
                var result = probe.Session.ObserveConfirmed(enemy.GetInstanceID(), player.Impact, true, false);
                // A remote owner always makes the credit an estimate, and once set on the counters
                // the flag stays set.
                estimated |= !owner.IsLocal;
                player.Impact.ScanEstimated |= estimated;
                if (ScanRoundEstimates.CreditConfirmed(
                        SNet.IsMaster,
                        owner.IsLocal,
                        owner.IsBot,
                        lookup,
                        result,
                        receivedAt) &&
                    ScanRoundEstimates.TryRounds(lookup, out var roundEstimate) &&
                    !probe.EstimateAnnounced)
                {
                    probe.EstimateAnnounced = true;
                    Plugin.Logger?.LogInfo(
                        $"[DIAG] scan rounds estimated: {player.Name}; estimate={roundEstimate}; measured=" +
                        (player.Impact.ScanUsesKnown
                            ? player.Impact.ScanUses.ToString()
                            : "—") +
                        "; one round is one short cluster of that player's confirmed marks, never the native activation count.");
                }
                if (player.Impact.ScanMarks > marksBefore && !probe.RemoteAnnounced)
                {
                    probe.RemoteAnnounced = true;
                    Plugin.Logger?.LogInfo(
                        $"[DIAG] scan execution confirmed: owner={lookup}; first=" +
                        $"{player.Impact.ScanFirstMarks}; marks={player.Impact.ScanMarks}; estimated={estimated}; " +
                        $"source=native tag request/execution.");
                }
                break;
            }
        }

        /// <summary>
        /// Reads the recharge flag and the start time separately, so a readable flag still reaches
        /// the session when the start is unreadable. The start counts only when finite.
        /// </summary>
        internal static void ObserveCooldown(EnemyScanner scanner, ScanSession session, ImpactCounters counters)
        {
            if (scanner == null || session == null) return;
            var hasRecharging = false;
            var recharging = false;
            var hasStart = false;
            var start = float.NaN;
            try
            {
                recharging = scanner.m_recharging;
                hasRecharging = true;
            }
            catch (Exception ex) { LogImpact("scanner recharging", ex); }
            if (hasRecharging)
            {
                try
                {
                    start = scanner.m_rechargeStartTime;
                    hasStart = float.IsFinite(start);
                }
                catch (Exception ex) { LogImpact("scanner recharge start", ex); }
            }
            session.ObserveRecharge(hasRecharging, recharging, hasStart, start, counters);
        }

        /// <summary>
        /// Pushes a tracked human's tagging and cooldown state into their session. The probe log
        /// waits until the scanner is tagging or has detections.
        /// </summary>
        internal static void ObserveHumanScan(EnemyScanner scanner)
        {
            try
            {
                if (GameStateManager.CurrentStateName != eGameStateName.InLevel || scanner == null) return;
                var owner = scanner.Owner?.Owner;
                if (!ShouldTrack(owner) || owner.IsBot) return;
                var probe = Ledger(owner);
                var player = ObservePlayer(owner);
                probe.Session.ObserveTagging(scanner.m_tagging, player.Impact, false);
                ObserveCooldown(scanner, probe.Session, player.Impact);
                if (!probe.Announced &&
                    (scanner.m_tagging || ListCount(scanner.m_enemiesDetected) > 0))
                {
                    probe.Announced = true;
                    Plugin.Logger.LogInfo(
                        $"[DIAG] scan probe: {player.Name} tagging={scanner.m_tagging}, " +
                        $"detected={ListCount(scanner.m_enemiesDetected)}, taggable={ListCount(scanner.m_taggableEnemies)}; " +
                        "the cooldown session is the activation source, tag windows are not.");
                }
                if (!_loggedScan && probe.Session.CooldownObservable)
                {
                    _loggedScan = true;
                    Plugin.Logger.LogInfo(
                        $"[DIAG] scan cooldown observed: {player.Name}; activations={probe.Session.CooldownActivations}, " +
                        $"completions={probe.Session.CooldownCompletions}, repeats={probe.Session.CooldownRepeats}, " +
                        $"unusable={probe.Session.CooldownUnusable}; first marks=" +
                        $"{player.Impact.ScanFirstMarks}.");
                }
            }
            catch (Exception ex) { LogImpact("human scan", ex); }
        }

        /// <summary>
        /// Stack frame for nested human scans; EndHumanScan restores Previous.
        /// </summary>
        internal sealed class HumanScanCapture
        {
            internal EnemyScanner Scanner;
            internal ulong Lookup;
            internal HumanScanCapture Previous;
        }

        // The bot scan action under way on this thread, with the owner it names.
        internal sealed class BotScanScope
        {
            internal SNetwork.SNet_Player Owner;
            internal bool StartKnown;
            internal float Start;
            internal BotScanScope Previous;
        }
        /// <summary>
        /// Top of this thread's bot scan action stack; CreditBotScan reads it to name the bot.
        /// </summary>
        [ThreadStatic]
        private static BotScanScope _botScan;

        // Read by name from the bot's own scan action.
        private const string BotScanStartMember = "m_scanStartTime";
        /// <summary>
        /// Number of bots within a metre found by the latest proximity search, reported when a bot
        /// tag has no owner.
        /// </summary>
        private static int NearbyBotCandidates;
        private static bool _loggedBotScan;
        private static bool _loggedBotScanUnresolved;
        private static bool _loggedBotAction;
        private static bool _loggedScanRepeat;
        private static bool _loggedBotScanUse;   // one use credited to a bot
        private static bool _loggedBotScanStart; // a tag with no scan start to count

        /// <summary>
        /// Pushes the scope before reading anything, so EndBotScanAction can always pop it. The
        /// scan start is read only for a tracked bot. On error the scope stays pushed with no
        /// owner.
        /// </summary>
        internal static BotScanScope BeginBotScanAction(PlayerBotActionUseEnemyScanner action)
        {
            var scope = new BotScanScope { Previous = _botScan };
            _botScan = scope;
            try
            {
                scope.Owner = action != null && action.m_agent != null ? action.m_agent.Owner : null;
                if (ShouldTrack(scope.Owner) && scope.Owner.IsBot)
                {
                    scope.StartKnown = ReadBotScanStart(action, out scope.Start);
                }
                if (ShouldTrack(scope.Owner) && !_loggedBotAction)
                {
                    _loggedBotAction = true;
                    Plugin.Logger.LogInfo(
                        "[DIAG] bot scan action observed: the tagging bot is read from its own scan action instance, " +
                        "so bot scans no longer depend on a proximity guess.");
                }
                return scope;
            }
            catch (Exception ex)
            {
                scope.Owner = null;
                scope.StartKnown = false;
                LogImpact("bot scan action", ex);
                return scope;
            }
        }

        /// <summary>
        /// Ends the bot's tag window in its session when a probe exists, then pops the scope only
        /// if it is still on top.
        /// </summary>
        internal static void EndBotScanAction(BotScanScope scope)
        {
            try
            {
                if (scope?.Owner != null && ScanLedger.TryGetValue(scope.Owner.Lookup, out var probe))
                {
                    probe.Session.EndBotTag();
                }
            }
            catch (Exception ex) { LogImpact("bot scan end", ex); }
            finally
            {
                if (scope != null && _botScan == scope) _botScan = scope.Previous;
            }
        }

        /// <summary>
        /// Reads the start time by member name. Only a finite float counts; otherwise the result is
        /// NaN and false.
        /// </summary>
        private static bool ReadBotScanStart(object action, out float start)
        {
            start = float.NaN;
            if (action == null) return false;
            try
            {
                if (OptionalProjectileEvents.Read(action, BotScanStartMember) is float value && float.IsFinite(value))
                {
                    start = value;
                    return true;
                }
            }
            catch (Exception ex) { LogImpact("bot scan start", ex); }
            return false;
        }

        /// <summary>
        /// Host-only bot tag credit. The owner is the bot of the enclosing scan action, or else the
        /// single scanner-carrying bot within a metre of the scan centre; with no owner nothing is
        /// credited. A use is counted only when the action's start was readable.
        /// </summary>
        internal static void CreditBotScan(UnityEngine.Vector3 centre, Il2CppSystem.Collections.Generic.List<EnemyAgent> found)
        {
            try
            {
                if (!SNet.IsMaster || GameStateManager.CurrentStateName != eGameStateName.InLevel || found == null) return;
                var scope = _botScan;
                var fromAction = ShouldTrack(scope?.Owner) && scope.Owner.IsBot;
                var owner = fromAction ? scope.Owner : BotOwnerNear(centre);
                if (owner == null)
                {
                    if (!_loggedBotScanUnresolved)
                    {
                        _loggedBotScanUnresolved = true;
                        var closest = float.IsFinite(NearbyBotDistance) ? $"{NearbyBotDistance:0.0} m" : "no readable distance";
                        Plugin.Logger.LogInfo(
                            "[DIAG] bot tag observed but its owner could not be resolved: the scan action owner was unreadable " +
                            $"and the proximity fallback matched {NearbyBotCandidates} tracker-carrying bot(s) within a metre " +
                            $"(closest {closest}); the scan stays unavailable rather than being assigned to a human.");
                    }
                    return;
                }
                // Pending tags are drained before this sweep's marks are recorded.
                ScanTagPipeline.Drain();
                var probe = Ledger(owner);
                var player = ObservePlayer(owner);
                var tagStarted = probe.Session.BeginBotTag(UnityEngine.Time.time, EnemyScanner.s_tagDuration, player.Impact);
                LogScanRepeats(player, MarkEnemies(found, probe.Session, player.Impact, true));
                var start = fromAction ? scope.Start : float.NaN;
                var startKnown = fromAction && scope.StartKnown;
                if (probe.Session.ObserveBotScan(startKnown, start, player.Impact) == BotScanSignal.Started && !_loggedBotScanUse)
                {
                    _loggedBotScanUse = true;
                    Plugin.Logger.LogInfo(
                        $"[DIAG] bot scan counted: {player.Name}; uses={player.Impact.ScanUses}; " +
                        $"source=the bot action's own scan start {start:0.###}s, one per scan.");
                }
                else if (fromAction && !startKnown && !_loggedBotScanStart)
                {
                    _loggedBotScanStart = true;
                    Plugin.Logger.LogInfo(
                        $"[DIAG] bot tag returned with no readable scan start: {player.Name}; its marks are kept and no use " +
                        "is counted, so the figure stays unknown instead of being estimated from a window.");
                }
                if (tagStarted && !_loggedBotScan)
                {
                    _loggedBotScan = true;
                    Plugin.Logger.LogInfo(
                        $"[DIAG] bot tag credited: {player.Name}; uses={player.Impact.ScanUses}, " +
                        $"first marks={player.Impact.ScanFirstMarks}; the owner came from the bot's own scan action.");
                }
            }
            catch (Exception ex) { LogImpact("bot scan", ex); }
        }

        /// <summary>
        /// Returns the only tracked, scanner-carrying bot within 1 m; a second one makes the result
        /// null as ambiguous. It also resets and records the log figures: bots at 0.4 m and 3 m
        /// give the first bot, count 1, closest 0.4.
        /// </summary>
        private static SNet_Player BotOwnerNear(UnityEngine.Vector3 centre)
        {
            NearbyBotCandidates = 0;
            NearbyBotDistance = float.PositiveInfinity;
            try
            {
                var agents = PlayerManager.PlayerAgentsInLevel;
                if (agents == null) return null;
                SNet_Player match = null;
                foreach (var agent in agents)
                {
                    if (agent == null) continue;
                    var owner = agent.Owner;
                    if (!ShouldTrack(owner) || !owner.IsBot || ResolveScanner(owner) == null) continue;
                    var distance = UnityEngine.Vector3.Distance(agent.transform.position, centre);
                    if (distance < NearbyBotDistance) NearbyBotDistance = distance;
                    if (distance > 1f) continue;
                    NearbyBotCandidates++;
                    if (match != null) return null;   // more than one bot that close: ambiguous
                    match = owner;
                }
                return match;
            }
            catch (Exception ex)
            {
                LogImpact("bot proximity", ex);
                return null;
            }
        }

        private static int ListCount(Il2CppSystem.Collections.Generic.List<EnemyAgent> enemies) =>
            enemies != null ? enemies.Count : 0;

        /// <summary>
        /// Records each non-null enemy as a confirmed mark and returns how many of them the session
        /// reported as repeats.
        /// </summary>
        private static int MarkEnemies(Il2CppSystem.Collections.Generic.List<EnemyAgent> enemies, ScanSession session, ImpactCounters counters, bool bot)
        {
            if (enemies == null) return 0;
            var repeats = 0;
            for (var i = 0; i < enemies.Count; i++)
            {
                var enemy = enemies[i];
                if (enemy == null) continue;
                if (session.ObserveConfirmed(enemy.GetInstanceID(), counters, enemy.IsTagged, bot) == ScanMark.Repeat) repeats++;
            }
            return repeats;
        }

        /// <summary>
        /// Logs only the first sweep that contained repeats.
        /// </summary>
        private static void LogScanRepeats(CombatPlayer player, int repeats)
        {
            if (repeats <= 0 || _loggedScanRepeat) return;
            _loggedScanRepeat = true;
            Plugin.Logger.LogInfo(
                $"[DIAG] scan repeats suppressed: {repeats} of {player.Name}'s swept enemies were already revealed, " +
                "so they are not first marks for anyone, including the sweeper who revealed them first.");
        }

        /// <summary>
        /// True for a static enemy receiver or an enemy damage base with no owner agent, the same
        /// receivers RecordExplosion skips.
        /// </summary>
        internal static bool IsInertEnemyReceiver(Dam_SyncedDamageBase receiver)
        {
            if (receiver.TryCast<Dam_StaticEnemyDamage>() != null) return true;
            var enemy = receiver.TryCast<Dam_EnemyDamageBase>();
            return enemy != null && enemy.Owner == null;
        }
    }
}
