/*
 * Collects per-player combat statistics for the panel: shots and pellet accuracy, damage dealt
 * (including explosions and EWC weapons), kills, downs, revives, a lone-survivor mark and scanner
 * tags. Game hooks call paired methods such as BeginFire and EndFire, Capture and
 * RecordDamage/CompleteDamage, and BeginHumanScan and EndHumanScan, and these pass state through
 * shared static fields. The shared state includes the ActiveFire capture stack, ToolOwner, the
 * last noted attack (lookup, slot, time) and per-enemy attacker and death ledgers keyed by native
 * pointers. ObserveState is the driver: it freezes the results table on entering a results screen,
 * resets every ledger when Lifecycle reports a new expedition, and otherwise runs Tick while in
 * level. Each hook body catches its own exceptions and logs them through LogImpact, so a failed
 * read skips that event instead of breaking the game call.
 */
namespace SelroTra.GTFOCombatPanel;

using System;
using System.Collections.Generic;
using Enemies;
using GameData;
using Player;
using UnityEngine;

internal static partial class CombatTracker
{
    /// <summary>
    /// Player rows keyed by lookup; RefreshRoster prunes departed players and ObserveState resets
    /// it for each new expedition.
    /// </summary>
    internal static readonly CombatStatsStore Store = new();
    /// <summary>
    /// Decides from the game state name when a new expedition has begun and the counters must be
    /// cleared.
    /// </summary>
    private static readonly ExpeditionLifecycle Lifecycle = new();
    /// <summary>
    /// Result-screen rows, rebuilt from the synced display rows and generation when the results
    /// screen opens and whenever SettlementView is read.
    /// </summary>
    private static readonly SettlementRows ResultRows = new();
    /// <summary>
    /// Damage already credited per enemy damage pointer and player; DamageCredit reads it,
    /// CompleteEwcDamage and RecordExplosion add to it, and a spawn on a reused pointer resets that
    /// enemy's entry.
    /// </summary>
    private static readonly DamageCreditLedger EnemyCredits = new();
    /// <summary>
    /// Last colour seen for each lookup, refreshed on every ObservePlayer call.
    /// </summary>
    private static readonly Dictionary<ulong, ColorRecord> Colors = new();
    /// <summary>
    /// Remote shots read while the player held no resolvable gun, carried forward and added to the
    /// next sync that finds one.
    /// </summary>
    private static readonly Dictionary<ulong, int> PendingRemoteShots = new();
    /// <summary>
    /// Pairs replicated reviver states with later revive completions so a rescue is credited only
    /// to a reviver the game reported.
    /// </summary>
    private static readonly ReviveAttributionLedger ReviveLedger = new();
    /// <summary>
    /// The four gear slots that RefreshRoster gives a weapon row to up front.
    /// </summary>
    internal static readonly InventorySlot[] GearSlots = new[]
    {
        InventorySlot.GearStandard, InventorySlot.GearSpecial, InventorySlot.GearClass,
        InventorySlot.GearMelee
    };
    /// <summary>
    /// One entry per player and slot, combined into a single key, so the blind EWC shot is logged
    /// once per weapon.
    /// </summary>
    private static readonly HashSet<ulong> EwcBlindReported = new();
    /// <summary>
    /// A slot of -1 means no attack has been noted; NoteAttack sets it, and the explosion paths
    /// refuse to attribute while it is negative.
    /// </summary>
    private static int _attackSlot = -1;
    /// <summary>
    /// Starts at negative infinity so the age of the last attack (Time.time minus this) is infinite
    /// and outside the attribution window until NoteAttack runs.
    /// </summary>
    private static float _attackTime = float.NegativeInfinity;
    /// <summary>
    /// Last player to hit each enemy, keyed by the enemy damage pointer; the unscoped kill path
    /// reads it, and both a kill award and a new spawn on that pointer remove it.
    /// </summary>
    private static readonly Dictionary<IntPtr, ulong> LastAttacker = new();
    // The kind of the last hit each enemy took.
    private static readonly Dictionary<IntPtr, DamageKind> LastDamageKind = new();
    /// <summary>
    /// Per-hit death scopes, opened when damage is captured and closed by CompleteDamage, so a kill
    /// is credited to the hit that brought the health down.
    /// </summary>
    private static readonly EnemyDeathLedger Deaths = new();
    /// <summary>
    /// Pointers of enemy agents whose spawn reset has not yet run, because their damage data may
    /// not exist yet when they spawn.
    /// </summary>
    private static readonly HashSet<IntPtr> PendingEnemySpawns = new();
    /// <summary>
    /// Frame number recorded per enemy pointer; entries are removed when that pointer spawns again
    /// and when an expedition resets.
    /// </summary>
    private static readonly Dictionary<IntPtr, int> InterruptedFrame = new();
    /// <summary>
    /// Liveness of each lookup as of the previous Tick; a change from true to false credits a down.
    /// </summary>
    private static readonly Dictionary<ulong, bool> Alive = new();
    /// <summary>
    /// One ScanProbe per player lookup, created on demand by Ledger.
    /// </summary>
    private static readonly Dictionary<ulong, ScanProbe> ScanLedger = new();
    /// <summary>
    /// Shared by all probes, so an enemy first revealed by one player counts as a repeat for every
    /// other player's sweep.
    /// </summary>
    private static readonly ScanReveals ScanRevealed = new();
    // Distance to the nearest tracker-carrying bot seen by the last proximity search.
    private static float NearbyBotDistance = float.PositiveInfinity;

    // Which fire paths this build has actually been seen to drive.
    private static readonly HashSet<string> FireClassesSeen = new();

    /// <summary>
    /// Total damage already credited to this player on this enemy, looked up by the enemy's native
    /// pointer.
    /// </summary>
    internal static double DamageCredit(Dam_EnemyDamageBase enemy, ulong owner) =>
        EnemyCredits.Read(enemy.Pointer, owner);

    /// <summary>
    /// Refreshes the result rows from the current display rows and generation, then returns them.
    /// </summary>
    internal static List<CombatPlayer> SettlementView() =>
        ResultRows.Update(CombatSync.DisplayRows(), CombatSync.Generation);

    /// <summary>
    /// A player that ObservePlayer has never seen reads as white.
    /// </summary>
    internal static Color PlayerColor(ulong lookup) =>
        Colors.TryGetValue(lookup, out ColorRecord color) ? color.Color : Color.white;

    /// <summary>
    /// On a client this is the host's squad total as CombatSync holds it. On the master it is the
    /// sum of the rows' enemy damage with negatives floored at zero, so rows of 120, -5 and 30 give
    /// 150.
    /// </summary>
    internal static double? SquadEnemyDamage
    {
        get
        {
            if (!SNetwork.SNet.IsMaster) return CombatSync.SquadTotal;
            double total = 0;
            foreach (CombatPlayer player in CombatSync.DisplayRows())
                total += Math.Max(0, player.Total.EnemyDamage);
            return total;
        }
    }

    /// <summary>
    /// Holds a player's colour as the value stored in Colors.
    /// </summary>
    internal readonly struct ColorRecord
    {
        internal readonly Color Color;
        internal ColorRecord(Color color) { Color = color; }
    }

    /// <summary>
    /// Per-player scan state: Announced lets the scan probe log once, RemoteAnnounced lets the
    /// executed-tag log once, and Session follows tagging against the shared reveal set.
    /// </summary>
    private sealed class ScanProbe
    {
        public bool Announced;
        public bool RemoteAnnounced;
        public readonly ScanSession Session;
        public ScanProbe(ScanReveals reveals) { Session = new ScanSession(reveals); }
    }

    /// <summary>
    /// Called with the current game state. The order of steps is: freeze the results table, tick
    /// the sync layer, make sure both EWC bridges are initialised, then either reset for a new
    /// expedition or run Tick in level.
    /// </summary>
    internal static void ObserveState(eGameStateName state)
    {
        bool inResults = state == eGameStateName.Result_MissionSuccess || state == eGameStateName.Result_MissionFail;
        // Runs only on the transition into a results screen, not on every call made while it is
        // shown, because _inResults holds the previous call's answer.
        if (inResults && !_inResults)
        {
            // Freeze the table for the results screen; pending scan tags are drained first.
            if (GameStateManager.CurrentStateName == eGameStateName.InLevel) ScanTagPipeline.Drain();
            try { ResultRows.Update(CombatSync.DisplayRows(), CombatSync.Generation); }
            catch (Exception error) { LogImpact("settlement handoff", error); }
        }
        _inResults = inResults;
        // The sync layer ticks on every state with real time since startup, whether or not the
        // game is in level.
        CombatSync.Tick(state, UnityEngine.Time.realtimeSinceStartup);
        EwcProjectileBridge.EnsureInitialized();
        EwcDamageBridge.EnsureInitialized();
        // Lifecycle compares state names, so the enum is passed as its string.
        string name = state.ToString();
        if (Lifecycle.ShouldReset(name))
        {
            // Counters survive the success/failure screens and reset once when a new expedition begins.
            EwcDamageBridge.Reset();
            Store.Reset();
            ToolStatsTracker.Reset();
            Colors.Clear();
            PendingRemoteShots.Clear();
            // Drops any fire capture left open, so a stale Parent chain cannot carry into the new
            // expedition.
            ActiveFire = null;
            ResultRows.Clear();
            EnemyCredits.Clear();
            LastAttacker.Clear();
            LastDamageKind.Clear();
            Deaths.Clear();
            PendingEnemySpawns.Clear();
            Alive.Clear();
            ScanLedger.Clear();
            ScanRevealed.Clear();
            ScanTagPipeline.Reset();
            ReviveLedger.Clear();
            InterruptedFrame.Clear();
            SupplyTracker.Reset();
            HealthLossPatches.Reset();
            EwcProjectileBridge.ResetExpedition();
            CombatSync.ResetExpedition();
            // Re-arms these once-per-expedition flags and log lines for the new expedition.
            _loneSurvivorAwarded = false;
            _loggedReviveState = _loggedReviveUnmatched = false;
            _loggedScan = _loggedScanRepeat = false;
            _loggedBotScan = _loggedBotScanUnresolved = _loggedBotAction = false;
            Plugin.Logger.LogInfo("[DIAG] New expedition: counters reset; success/failure screens retain the final counters.");
        }
        else if (state == eGameStateName.InLevel) Tick();
    }

    /// <summary>
    /// A null player is never tracked; otherwise the answer comes from CanTrackOwner using the
    /// slot, whether this machine is master, and whether the player is local.
    /// </summary>
    internal static bool ShouldTrack(SNetwork.SNet_Player player)
    {
        return player != null && ReviveAttributionLedger.CanTrackOwner(player.IsInSlot, SNetwork.SNet.IsMaster, player.IsLocal);
    }

    /// <summary>
    /// Gets or creates the player's row and refreshes its slot, name and colour on every call, so
    /// each hook that calls it keeps the row current. The master also marks kill metrics as
    /// observed, because only the master credits kills (CreditKill returns at once elsewhere).
    /// </summary>
    internal static CombatPlayer ObservePlayer(SNetwork.SNet_Player owner)
    {
        CombatPlayer player = Store.GetOrCreate(owner.Lookup);
        if (SNetwork.SNet.IsMaster) player.Impact.MarkKillMetricsObserved();
        player.DisplaySlot = owner.PlayerSlotIndex();
        player.Name = CombatStatsFormatter.FullPlayerName(owner.GetName());
        Colors[owner.Lookup] = new(owner.PlayerColor);
        return player;
    }

    /// <summary>
    /// Brings the rows in line with the slotted players: it prunes rows of lookups no longer
    /// slotted, then makes sure every tracked player has a row and weapon rows.
    /// </summary>
    internal static void RefreshRoster()
    {
        if (SNetwork.SNet.Current == null || SNetwork.SNet.Slots == null || SNetwork.SNet.Slots.SlottedPlayers == null)
            return;
        Il2CppSystem.Collections.Generic.List<SNetwork.SNet_Player> roster = SNetwork.SNet.Slots.SlottedPlayers;
        HashSet<ulong> active = new();
        foreach (SNetwork.SNet_Player owner in roster)
            if (owner != null && owner.Lookup != 0) active.Add(owner.Lookup);
        // An empty roster returns before pruning, so a slot list that reads empty for a moment
        // does not wipe every row.
        if (active.Count == 0) return;
        int removed = Store.PruneExcept(active);
        // Rows of players who have left are dropped.
        if (removed > 0)
        {
            Plugin.Logger?.LogInfo($"[DIAG] roster rows pruned: removed={removed}; active={active.Count}; " +
                "departed lookups no longer occupy a slot.");
        }
        foreach (SNetwork.SNet_Player owner in roster)
        {
            if (owner == null) continue;
            // A player the host already sends a snapshot for is treated as authoritative, and its
            // rows are not seeded locally.
            bool authoritative = CombatSync.HasSnapshot(owner.Lookup);
            // A player the host already reports on is kept even when not tracked here.
            if (!ShouldTrack(owner) && !authoritative) continue;
            CombatPlayer player = ObservePlayer(owner);
            if (!authoritative)
            {
                // Seeds a zero accuracy observation so the row shows accuracy as observed before
                // any shot; the last flag is set only for a remote human.
                if (!player.Total.AccuracyObserved) player.Total.AddAccuracy(0, 0, 0, !owner.IsLocal && !owner.IsBot);
                // Resolves a row for each of the four gear slots so all of them exist, but seeds
                // accuracy only on the two gun slots.
                foreach (InventorySlot slot in GearSlots)
                {
                    WeaponCombatStats weapon = ResolveWeapon(player, owner, slot);
                    if ((slot == InventorySlot.GearStandard || slot == InventorySlot.GearSpecial) &&
                        !weapon.Counters.AccuracyObserved) weapon.Counters.AddAccuracy(0, 0, 0, !owner.IsLocal && !owner.IsBot);
                }
                WeaponCombatStats tool = ResolveWeapon(player, owner, InventorySlot.GearClass);
                // The support role is decided from the name of the class-slot tool.
                player.SupportRole = Plugin.IsSupportTool(tool.Name);
            }
        }
    }

    // A missing data block reads as category 0.
    internal static uint GearCategoryOf(ItemEquippable item)
    {
        // Any exception while reading the data block also returns 0.
        try { return item?.GearCategoryData?.persistentID ?? 0; }
        catch { return 0; }
    }

    // Named once per distinct (weapon class, EWC ownership) pair rather than once per shot.
    private static void ReportFireClass(Gear.BulletWeapon weapon, bool ewcOwned)
    {
        try
        {
            if (weapon == null) return;
            string name = weapon.GetType().Name;
            // A class name X gives the key X, or X|ewc when EWC owns the weapon, so one class can
            // be logged once for each ownership.
            string key = name + (ewcOwned ? "|ewc" : string.Empty);
            // HashSet.Add returns false on a duplicate key, which means this pair was already
            // logged.
            if (!FireClassesSeen.Add(key)) return;
            Plugin.Logger?.LogInfo($"[DIAG] firing window: class={name}, ewcOwned={(ewcOwned ? "true" : "false")}, " +
                $"weapon={(string.IsNullOrEmpty(weapon.ArchetypeName) ? weapon.PublicName : weapon.ArchetypeName)}" +
                (ewcOwned
                    ? "; EWC reports this one itself, so the panel takes its figures from EWC's streams"
                    : "; this build counts it here, from the rays the shot casts") + ".");
        }
        catch (Exception error) { LogImpact("fire class report", error); }
    }

    // No path left a number for this weapon. This is stated rather than papered over:
    // a row that falls back to a pellet count makes it read as having fired and landed
    // no pellet, which is a 0% hit rate. One line per weapon.
    private static void ReportEwcFallbackBlind(FireCapture capture)
    {
        try
        {
            if (capture?.Player == null || capture.Entry == null) return;
            // Packs lookup and slot into one key, so lookup 5 with slot 1 gives 81.
            if (!EwcBlindReported.Add(capture.Player.Lookup * 16 + (ulong)capture.Entry.Slot)) return;
            Plugin.Logger?.LogInfo($"[DIAG] EWC weapon fired without a ray this build can see: " +
                $"player={capture.Player.Name}, slot={capture.Entry.Slot}, weapon={capture.Entry.Name}; " +
                "EWC has never reported this weapon and the shot cast no ray here, so nothing is counted " +
                "rather than inventing a pellet count that would read as a 0% hit rate. The shot is still " +
                "recorded as the attack under way for the explosion that may follow it.");
        }
        catch (Exception error) { LogImpact("EWC blind shot", error); }
    }

    /// <summary>
    /// Opens a capture for one Fire call and makes it ActiveFire, so the ray and limb callbacks
    /// raised during the call add to its sample. It returns null for untracked owners, which
    /// EndFire ignores.
    /// </summary>
    internal static FireCapture BeginFire(Gear.BulletWeapon weapon)
    {
        SNetwork.SNet_Player owner = weapon?.Owner?.Owner;
        if (owner == null || !ShouldTrack(owner)) return null;
        bool ewcOwned = EwcBridge.IsEwcWeapon(weapon);
        ReportFireClass(weapon, ewcOwned);
        if (ActiveFire != null && ActiveFire.Weapon.Pointer == weapon.Pointer) return new FireCapture { IsRoot = false }; // Rifles call Fire in a loop.
        CombatPlayer player = ObservePlayer(owner);
        InventorySlot slot = weapon.ItemDataBlock.inventorySlot;
        // Parent keeps the capture that was active before, so nested fire of a different weapon
        // forms a stack that EndFire unwinds.
        FireCapture capture = new()
        {
            Parent = ActiveFire,
            Weapon = weapon,
            Player = player,
            Entry = ResolveWeapon(player, owner, slot, weapon),
            ClipBefore = weapon.m_clip,
            Exact = owner.IsLocal || (SNetwork.SNet.IsMaster && owner.IsBot),
        };
        // Marks EWC-owned weapons so EndFire records no native accuracy for them.
        capture.EwcFallback = ewcOwned;
        ActiveFire = capture;
        return capture;
    }

    /// <summary>
    /// Closes the root capture and turns its sample into accuracy. Non-root captures are ignored,
    /// so a looped Fire on one weapon reports once.
    /// </summary>
    internal static void EndFire(FireCapture capture, bool succeeded)
    {
        if (capture == null || !capture.IsRoot) return;
        // The stack is restored before the success check, so a failed or inexact Fire still
        // unwinds ActiveFire.
        ActiveFire = capture.Parent;
        if (!succeeded || !capture.Exact) return;
        // When the projectile ledger declines the native capture, hits are counted on another path
        // and only the attack is noted.
        if (!ProjectileAccuracyLedger.UseNativeCapture(capture.ProjectileObserved))
        {
            // The shot's landings are counted elsewhere; only the attack itself is noted here.
            NoteAttack(capture.Player.Lookup, capture.Entry.Slot);
            return;
        }
        // Fired counts the rays that started a pellet during the call.
        int fired = capture.Sample.Fired;
        int pellets = fired;
        bool estimated = false;
        // Example: the clip drops from 30 to 29 and no ray was seen. A shotgun with a bullet count
        // of 8 is recorded as 8 pellets, any other weapon as 1, and both are marked as estimates.
        if (pellets == 0 && capture.Weapon.m_clip < capture.ClipBefore)
        {
            // A projectile rifle salvo may not perform a hitscan Fire. Clip delta identifies
            // one discharge even though no ray exists for this build to capture. For an
            // EWC weapon, counting it as one pellet would read as a 0% hit rate.
            if (capture.EwcFallback)
            {
                NoteAttack(capture.Player.Lookup, capture.Entry.Slot);
                ReportEwcFallbackBlind(capture);
                return;
            }
            pellets = capture.Weapon.TryCast<Gear.Shotgun>() != null ||
                      capture.Weapon.TryCast<Gear.ShotgunSynced>() != null
                ? Math.Max(1, capture.Weapon.ArchetypeData.ShotgunBulletCount) : 1;
            estimated = true; // Count confirmed by clip change; hit evidence stays absent.
        }
        // No ray and no clip change means nothing was fired, so nothing is recorded.
        if (pellets == 0) return;
        // Enemy hits arrive through callbacks synchronously inside Fire, so the sample is
        // complete by the time this runs. The clamps only defend the hit, weakspot order.
        int hits = Math.Min(capture.Sample.Hits, pellets);
        int weakspots = Math.Min(capture.Sample.WeakspotHits, hits);
        // Read before recording so the diagnostic line appears on the row's first recorded shot.
        bool firstFire = capture.Entry.Counters.ShotsFired == 0;
        // An EWC weapon whose rays were seen still skips native accuracy but is noted as the
        // attack below.
        if (!capture.EwcFallback) capture.Player.RecordAccuracy(capture.Entry, pellets, hits, weakspots, estimated);
        // The shot is remembered as the latest attack, for any explosion that follows it.
        NoteAttack(capture.Player.Lookup, capture.Entry.Slot);
        if (firstFire)
        {
            Plugin.Logger?.LogInfo($"[DIAG] Fire captured: slot={capture.Entry.Slot}, weapon={capture.Entry.Name}" +
                $", class={capture.Weapon.GetType().Name}, fired={pellets}, rays={fired}, hit={hits}, weak={weakspots}" +
                $", ammoUsed={capture.ClipBefore - capture.Weapon.m_clip}" +
                (estimated ? ", no ray was seen so the row is an estimate" : string.Empty));
        }
    }

    // Each ray cast at full player range starts a pellet.
    internal static void OnWeaponRay(Weapon.WeaponHitData data)
    {
        // Counts only during an exact capture with no projectile observed and no tool acting, so
        // mines and sentries never add pellets to the held weapon.
        if (ActiveFire?.Exact != true ||
            ActiveFire.ProjectileObserved || ToolOwner != null || data == null) return;
        // Copies the ray's gear category onto the weapon row once, and only if the row has none
        // yet.
        if (data.gearCategoryId != 0 && ActiveFire.Entry?.GearCategoryId == 0)
            ActiveFire.Entry.GearCategoryId = data.gearCategoryId;
        // Shorter rays never count as pellets.
        if (data.maxRayDist >= 100f) ActiveFire.Sample.BeginPellet();
    }

    /// <summary>
    /// Adds an enemy contact to the active capture's sample, marked as a weakspot when the limb is
    /// one.
    /// </summary>
    internal static void OnEnemyLimbHit(Dam_EnemyDamageLimb limb, Agents.Agent source)
    {
        if (ActiveFire?.Exact != true ||
            ActiveFire.ProjectileObserved ||
            EwcProjectileBridge.InProjectileHit || ToolOwner != null || limb == null || source == null) return;
        // Only hits by the capture's own player count, so another agent's hit during the same call
        // does not raise this player's accuracy.
        if (source.TryCast<Player.PlayerAgent>()?.Owner?.Lookup != ActiveFire.Player.Lookup) return;
        // A limb callback is an enemy-specific contact even if the ray cast is suppressed.
        if (ActiveFire.Sample.Fired == 0) ActiveFire.Sample.BeginPellet();
        ActiveFire.Sample.Contact(limb.m_type == eLimbDamageType.Weakspot);
    }

    // Master only: a remote player's shots are read from its synced fire count.
    // A shotgun shot counts its pellets.
    internal static void OnRemoteSync(PlayerInventorySynced inventory)
    {
        Player.PlayerAgent agent = inventory?.Owner;
        SNetwork.SNet_Player owner = agent?.Owner;
        // Only the master reads remote fire counts, and only for remote humans; local players and
        // bots are counted exactly through BeginFire.
        if (owner == null || !SNetwork.SNet.IsMaster || owner.IsLocal || owner.IsBot) return;
        // A negative synced count is floored at zero.
        int shots = Math.Max(0, agent.Sync.FireCountSync);
        PendingRemoteShots.TryGetValue(owner.Lookup, out int pendingShots);
        // Example: 2 shots pending plus 3 synced gives 5.
        shots += pendingShots;
        if (shots == 0) return;
        InventorySlot slot = inventory.WieldedSlot;
        // With a non-gun slot wielded, the shots are kept for a later sync instead of being
        // credited to the wrong row.
        if (slot != InventorySlot.GearStandard && slot != InventorySlot.GearSpecial)
        { PendingRemoteShots[owner.Lookup] = shots; return; }
        Gear.BulletWeapon weapon = inventory.WieldedItem?.TryCast<Gear.BulletWeapon>();
        if (weapon == null) { PendingRemoteShots[owner.Lookup] = shots; return; }
        // The pending shots are consumed now that a gun can receive them.
        PendingRemoteShots.Remove(owner.Lookup);
        int pelletsPerShot = weapon.TryCast<Gear.ShotgunSynced>() != null
            ? Math.Max(1, weapon.ArchetypeData.ShotgunBulletCount) : 1;
        CombatPlayer player = ObservePlayer(owner);
        // Example: 5 shots from a synced shotgun with 8 pellets records 40 pellets, 0 hits and 0
        // weakspots as an estimate; the long cast keeps the product from overflowing an int.
        player.RecordAccuracy(ResolveWeapon(player, owner, slot, weapon), (long)shots * pelletsPerShot, 0, 0, true);
        // Noted as the latest attack so a blast that follows can be attributed to it.
        NoteAttack(owner.Lookup, (byte)slot);
    }

    /// <summary>
    /// On any failure the default sample is returned, whose null Player makes later steps skip it.
    /// </summary>
    internal static DamageSample Capture(Dam_SyncedDamageBase target, float health,
        Agents.pAgent source, DamageKind kind, uint gearCategoryId = 0)
    {
        try { return CaptureCore(target, health, source, kind, gearCategoryId); }
        catch (Exception error) { LogImpact("damage capture", error); return default; }
    }

    /// <summary>
    /// Starts a sample for damage that an EWC weapon applies itself. It records the attacker and
    /// opens a death scope from the enemy's current health; a slot outside the four gear slots gets
    /// no weapon row.
    /// </summary>
    internal static DamageSample CaptureEwcDamage(Dam_EnemyDamageBase target,
        Player.PlayerAgent source, int sourceSlot, DamageKind kind)
    {
        if (GameStateManager.CurrentStateName != eGameStateName.InLevel ||
            target?.Owner == null || !ShouldTrack(source?.Owner)) return default;
        CombatPlayer player = ObservePlayer(source.Owner);
        InventorySlot slot = (InventorySlot)(byte)sourceSlot;
        WeaponCombatStats weapon = slot == InventorySlot.GearStandard ||
            slot == InventorySlot.GearSpecial || slot == InventorySlot.GearClass ||
            slot == InventorySlot.GearMelee
            ? ResolveWeapon(player, source.Owner, slot) : null;
        RememberAttacker(target, source.Owner.Lookup, kind);
        return new(target.Health, player, weapon, false, kind, default, default,
            Deaths.Begin(target.Pointer, source.Owner.Lookup, kind, ReadSleeping(target), target.Health));
    }

    /// <summary>
    /// Credits what the EWC hit took off the enemy and has not been credited yet.
    /// DamageObservation.Uncredited works this out from health before and after, the amount
    /// recorded before, and the credit already on the enemy. The amount goes to the player's row,
    /// to EnemyCredits and, for scouts, to scout damage, and then the death scope is closed.
    /// </summary>
    internal static void CompleteEwcDamage(Dam_EnemyDamageBase target,
        DamageSample sample, double recordedBefore)
    {
        if (target == null || sample.Player == null) return;
        double owed = DamageObservation.Uncredited(sample.HealthBefore, target.Health,
            recordedBefore, DamageCredit(target, sample.Player.Lookup));
        if (owed > 0)
        {
            sample.Player.RecordDamage(sample.Weapon, owed, false, false);
            EnemyCredits.Add(target.Pointer, sample.Player.Lookup, owed);
            if (target.Owner != null && target.Owner.IsScout)
                sample.Player.Impact.AddScoutDamage(owed, false);
        }
        // A null error closes the death scope as a completed hit.
        CompleteDamage(target, sample, null);
    }

    /// <summary>
    /// Resolves the player, weapon row, gear category and death scope for one incoming damage event
    /// before the game applies it.
    /// </summary>
    private static DamageSample CaptureCore(Dam_SyncedDamageBase target, float health,
        Agents.pAgent source, DamageKind kind, uint gearCategoryId = 0)
    {
        Agents.Agent sourceAgent = null;
        if (source.TryGet(out Agents.Agent resolved)) sourceAgent = resolved;
        Player.PlayerAgent agent = sourceAgent?.TryCast<Player.PlayerAgent>();
        SNetwork.SNet_Player owner = agent?.Owner;
        // A tool's owner, when one is set, stands in for the damage source.
        Player.PlayerAgent mineOwner = ToolOwner;
        // A set ToolOwner replaces the source when the damage has no player source or comes from
        // that same player, so mine or tool damage goes to its owner.
        if (mineOwner?.Owner != null && (owner == null || mineOwner.Owner.Lookup == owner.Lookup))
        { agent = mineOwner; owner = mineOwner.Owner; }
        // A source that resolves to no player gives a null owner, which ShouldTrack rejects, so
        // the default sample is returned.
        if (!ShouldTrack(owner)) return default;
        CombatPlayer player = ObservePlayer(owner);
        Dam_EnemyDamageBase enemy = target == null ? null : target.TryCast<Dam_EnemyDamageBase>();
        if (enemy != null) RememberAttacker(enemy, owner.Lookup, kind);
        // Melee and push hits are credited under the melee row.
        bool estimateCategory = !ToolStatsTracker.TryCaptureSentry(owner.Lookup, out IntPtr sentrySource, out uint sentryCategory)
            && !owner.IsLocal && !owner.IsBot;
        // Melee and push go to the melee slot; otherwise the wielded slot is used, or 0 when the
        // inventory is missing.
        InventorySlot slot = kind == DamageKind.Melee || kind == DamageKind.Push
            ? InventorySlot.GearMelee : (InventorySlot)(byte)(agent.Inventory?.WieldedSlot ?? 0);
        WeaponCombatStats weapon;
        // Damage attributed through ToolOwner goes to the class slot.
        if (mineOwner?.Owner != null && owner.Lookup == mineOwner.Owner.Lookup)
            slot = InventorySlot.GearClass;
        // The weapon being fired is preferred over the wielded row.
        weapon = ActiveFire?.Player?.Lookup == owner.Lookup && slot != InventorySlot.GearClass
            ? ActiveFire.Entry
            : ResolveWeapon(player, owner, slot);
        // MatchDamage may pick another row by gear category. A death scope is opened only for an
        // enemy that has an owner agent.
        return new(health, player, CombatPlayer.MatchDamage(player, weapon, gearCategoryId),
            estimateCategory, kind,
            sentrySource, sentryCategory,
            enemy?.Owner != null ? Deaths.Begin(enemy.Pointer, owner.Lookup, kind, ReadSleeping(enemy), health) : null);
    }

    internal static void RecordDamage(Dam_SyncedDamageBase target, DamageSample sample,
        pBulletDamageData? bullet = null)
    {
        try { RecordDamageCore(target, sample, bullet); }
        catch (Exception error) { LogImpact("damage record", error); }
    }

    /// <summary>
    /// Returns NaN when the limb or its base is missing or unreadable; NoteLocalOutgoing rejects a
    /// non-finite health.
    /// </summary>
    internal static float LimbHealth(Dam_EnemyDamageLimb limb)
    {
        try { return limb == null || limb.m_base == null ? float.NaN : limb.m_base.Health; }
        catch (Exception) { return float.NaN; }
    }

    /// <summary>
    /// Estimates the damage of a local player's own blow on a client whose host does not run the
    /// panel, and records it against that player's weapon row.
    /// </summary>
    internal static void NoteLocalOutgoing(Dam_EnemyDamageLimb limb, Agents.Agent source,
        float healthBefore, DamageKind kind, uint gearCategoryId = 0, float dam = 0)
    {
        try
        {
            // A host that runs this mod credits the blow it applied with the health the
            // enemy actually lost. This fallback is only for the machine that applies
            // the blow and never reads the enemy's health back.
            if (SNetwork.SNet.IsMaster || CombatSync.HostRunsMod) return;
            if (limb == null || limb.m_base == null || !float.IsFinite(healthBefore)) return;
            Player.PlayerAgent agent = source == null ? null : source.TryCast<Player.PlayerAgent>();
            SNetwork.SNet_Player owner = agent?.Owner;
            // Only the local player's own blows are measured here.
            if (owner == null || !owner.IsLocal || !ShouldTrack(owner)) return;
            // Health is floored at zero before the loss is worked out.
            float limbAfter = Math.Max(0f, limb.m_base.Health);
            // The amount follows the rule the log below describes, so a limb going from 50 to 30
            // gives 20.
            float estimated = (float)LocalOutgoingRule.Amount(healthBefore, limbAfter, dam);
            if (!float.IsFinite(estimated) || estimated <= 0) return;
            CombatPlayer player = ObservePlayer(owner);
            // Melee goes to the melee slot; otherwise the wielded slot is used, or the standard
            // slot when the inventory is missing.
            InventorySlot slot = kind == DamageKind.Melee ? InventorySlot.GearMelee
                : agent.Inventory != null ? agent.Inventory.WieldedSlot : InventorySlot.GearStandard;
            WeaponCombatStats entry = ResolveWeapon(player, owner, slot);
            RememberAttacker(limb.m_base, owner.Lookup, kind);
            // The last argument marks the figure as an estimate.
            player.RecordDamage(CombatPlayer.MatchDamage(player, entry, gearCategoryId), estimated, false, true);
            if (limb.m_base.Owner != null && limb.m_base.Owner.IsScout)
                player.Impact.AddScoutDamage(estimated, true);
            if (!_loggedOutgoing)
            {
                _loggedOutgoing = true;
                Plugin.Logger?.LogInfo("[DIAG] local damage fallback: this machine is a client whose host runs no panel " +
                    $"of its own, so a blow it deals itself has to be measured here - {estimated:0.0} damage on " +
                    $"{entry?.Name ?? "unknown weapon"}, from healthBefore={healthBefore:0.0}, healthAfter={limbAfter:0.0}, " +
                    $"dam={dam:0.0} - because the game never sends a machine its own damage back. The health the enemy " +
                    "lost across the call is used whenever it moved; when it did not, the figure the weapon carried in is " +
                    "used instead and capped by the health the limb had left. Either way the figure is marked as an " +
                    "estimate, and a host that does run this mod replaces it with the blow it applied.");
            }
        }
        catch (Exception error) { LogImpact("local outgoing damage", error); }
    }

    /// <summary>
    /// Records who attacked last, with which slot and when; a lookup of 0 or a negative slot is
    /// ignored. The explosion paths give this attack ExplosionAttributionSeconds to be matched.
    /// </summary>
    internal static void NoteAttack(ulong lookup, int slot)
    {
        if (lookup == 0 || slot < 0) return;
        _attackLookup = lookup;
        _attackSlot = slot;
        _attackTime = UnityEngine.Time.time;
    }

    /// <summary>
    /// Starts a sample for blast damage. The owner of an active mine blast is used; otherwise the
    /// last noted attack is used if it is recent. For example, an attack at 10 s is matched by a
    /// blast at 12.5 s but not by one at 13.5 s.
    /// </summary>
    internal static DamageSample CaptureExplosion(Dam_SyncedDamageBase target)
    {
        float health = target == null ? float.NaN : target.Health;
        Dam_EnemyDamageBase enemy = target?.TryCast<Dam_EnemyDamageBase>();
        bool mineBlast = ToolStatsTracker.IsMineBlastActive;
        ulong lookup = mineBlast ? ToolStatsTracker.ActiveMineBlastOwner : _attackLookup;
        bool attributed = mineBlast || UnityEngine.Time.time - _attackTime <= ExplosionAttributionSeconds;
        EnemyDeathLedger.Scope death = null;
        // A death scope is opened only on the master, for an owned enemy, when the attacker has a
        // row.
        if (attributed && enemy?.Owner != null && Store.TryGet(lookup, out CombatPlayer attacker) && SNetwork.SNet.IsMaster)
        {
            RememberAttacker(enemy, lookup, DamageKind.Explosion);
            death = Deaths.Begin(enemy.Pointer, lookup, DamageKind.Explosion, ReadSleeping(enemy), health);
        }
        // The sample carries no player or weapon; RecordExplosion re-derives the owner from the
        // blast or the last attack.
        return new(health, default, default, false, DamageKind.Explosion, 0, 0, death);
    }

    internal static void RecordExplosion(Dam_SyncedDamageBase target, float healthBefore)
    {
        try
        {
            if (target == null) return;
            // Health after the blast is floored at zero, so 40 before and -5 after gives 40 dealt.
            float dealt = Math.Max(0, healthBefore - Math.Max(0, target.Health));
            // A NaN health fails IsFinite, and a result of zero or less means no loss.
            if (!float.IsFinite(dealt) || dealt <= 0) return;
            // Static mesh/door health receivers are hit by the same synchronous blast but are
            // not players or enemies, so their loss never reaches a player's damage row.
            if (target.TryCast<Dam_StaticEnemyDamage>() != null) return;
            // An enemy damage receiver without an owner is a shared container whose loss the
            // wrapping limb already credits.
            Dam_EnemyDamageBase owningEnemy = target.TryCast<Dam_EnemyDamageBase>();
            if (owningEnemy != null && owningEnemy.Owner == null) return;
            // Only enemies and players are credited.
            if (owningEnemy == null && target.TryCast<Dam_PlayerDamageBase>() == null) return;
            // A client's blast on an enemy, like its other blows, is sent by a host that runs this mod.
            if (owningEnemy != null && !SNetwork.SNet.IsMaster && CombatSync.HostRunsMod) return;
            bool mineBlast = ToolStatsTracker.IsMineBlastActive;
            ulong mineOwner = ToolStatsTracker.ActiveMineBlastOwner;
            // A mine with no owner is left unassigned rather than credited to the latest attacker.
            if (mineBlast && mineOwner == 0)
            {
                if (!_loggedExplosionUnattributed)
                {
                    _loggedExplosionUnattributed = true;
                    Plugin.Logger.LogInfo("[DIAG] mine explosive damage had no core owner or tracked " +
                        "equipment identity; it was left unassigned and the recent-attacker fallback was suppressed.");
                }
                return;
            }
            // A mine blast is credited to its owner's class slot; any other blast goes to the last
            // noted attack.
            ulong lookup = mineBlast ? mineOwner : _attackLookup;
            int slot = mineBlast ? (int)InventorySlot.GearClass : _attackSlot;
            // Example: with the last attack 4 s ago, the blast is outside the 3 s window and is
            // dropped.
            if (!mineBlast && (slot < 0 || UnityEngine.Time.time - _attackTime > ExplosionAttributionSeconds))
            {
                if (!_loggedExplosionUnattributed)
                {
                    _loggedExplosionUnattributed = true;
                    Plugin.Logger?.LogInfo($"[DIAG] explosive damage of {dealt:0.0} arrived with no " +
                        $"attack in the last {ExplosionAttributionSeconds:0}s to attribute it to, so it is " +
                        "left out rather than credited to the wrong player; the game's explosion payload " +
                        "names no owner, and a weapon whose blast follows its own shot is the case this is for.");
                }
                return;
            }
            if (!Store.TryGet(lookup, out CombatPlayer player) || player == null) return;
            if (!SNetwork.SNet.TryGetPlayer(lookup, out SNetwork.SNet_Player owner) || owner == null) return;
            Dam_PlayerDamageBase hitPlayer = target.TryCast<Dam_PlayerDamageBase>();
            ulong targetLookup = hitPlayer?.Owner?.Owner?.Lookup ?? 0;
            // A player hit is reported to the tool tracker before the self-hit check below, so it
            // sees self-damage as well.
            if (hitPlayer != null) ToolStatsTracker.ObserveFriendlyDamage(lookup, targetLookup);
            // Damage to oneself is not friendly fire.
            if (hitPlayer != null && targetLookup == lookup) return;
            // A mine blast that is not equipment gets no weapon row.
            WeaponCombatStats weapon = mineBlast && !ToolStatsTracker.IsEquipmentMineBlast ? null
                : ResolveWeapon(player, owner, (InventorySlot)(byte)slot);
            // A player target gives a null enemy, which RememberAttacker returns on at once.
            RememberAttacker(owningEnemy, lookup, DamageKind.Explosion);
            player.RecordDamage(weapon, dealt, hitPlayer != null, false);
            // Adds to the per-enemy credit that DamageCredit reads.
            if (owningEnemy != null) EnemyCredits.Add(owningEnemy.Pointer, player.Lookup, dealt);
            if (owningEnemy != null && owningEnemy.Owner != null && owningEnemy.Owner.IsScout)
                player.Impact.AddScoutDamage(dealt, false);
            if (owningEnemy != null && mineBlast && ToolStatsTracker.IsEquipmentMineBlast)
                ToolStatsTracker.CreditMineDamage(lookup, dealt);
            if (!_loggedExplosion)
            {
                _loggedExplosion = true;
                Plugin.Logger?.LogInfo($"[DIAG] explosive damage measured: {dealt:0.0} credited to {player.Name} on " +
                    $"{weapon?.Name}, source={(mineBlast ? "mine-core-owner" : "recent attack")}, " +
                    $"equipmentMine={ToolStatsTracker.IsEquipmentMineBlast}.");
            }
        }
        catch (Exception error) { LogImpact("explosion", error); }
    }

    /// <summary>
    /// An EWC shot is noted like any other attack, for explosion attribution.
    /// </summary>
    internal static void NoteEwcShot(ulong lookup, int slot) =>
        NoteAttack(lookup, slot);

    /// <summary>
    /// Records EWC damage reported by the bridge as an estimate, for a client whose host does not
    /// run the panel.
    /// </summary>
    internal static void NoteEwcDamage(ulong lookup, int slot, float amount)
    {
        try
        {
            // A host that runs this mod credits EWC damage from the hit the bridge read
            // itself, which is exact. This stream only keeps a client whose host runs
            // nothing estimate, and counting both would count the same hit twice.
            if (CombatSync.HostRunsMod) return;
            // The check !(amount > 0) also rejects NaN.
            if (lookup == 0 || !(amount > 0) || !float.IsFinite(amount)) return;
            if (!Store.TryGet(lookup, out CombatPlayer player) || player == null) return;
            if (!SNetwork.SNet.TryGetPlayer(lookup, out SNetwork.SNet_Player owner) || owner == null) return;
            WeaponCombatStats weapon = ResolveWeapon(player, owner, (InventorySlot)(byte)slot);
            player.RecordDamage(weapon, amount, false, true);
            if (!_loggedEwcDamage)
            {
                _loggedEwcDamage = true;
                Plugin.Logger?.LogInfo($"[DIAG] EWC damage stream credited: {amount:0.0} on {weapon?.Name} " +
                    "for a weapon whose damage does not travel the game's bullet path; it is marked as an " +
                    "estimate and a host that runs this mod outranks it.");
            }
        }
        catch (Exception error) { LogImpact("EWC damage stream", error); }
    }

    /// <summary>
    /// Returns the Unity frame count, or -1 if it cannot be read.
    /// </summary>
    private static int FrameNumber()
    {
        try { return UnityEngine.Time.frameCount; } catch { return -1; }
    }

    // A push is credited as a light stagger.
    internal static void CreditPushInterrupt(Dam_EnemyDamageBase enemy, Agents.pAgent source)
    {
        try
        {
            if (enemy == null || !source.TryGet(out Agents.Agent sourceAgent)) return;
            CreditStagger(enemy, 0, sourceAgent, ES_HitreactType.FRONT, true);
        }
        catch (Exception error) { LogImpact("push interrupt", error); }
    }

    /// <summary>
    /// FRONT is light, HEAVY is heavy, DEATH and BACK_SHOT are lethal, and any other react is none.
    /// </summary>
    private static StaggerKind KindOf(ES_HitreactType hitreact)
    {
        if (hitreact == ES_HitreactType.FRONT) return StaggerKind.Light;
        if (hitreact == ES_HitreactType.HEAVY) return StaggerKind.Heavy;
        if (hitreact == ES_HitreactType.DEATH || hitreact == ES_HitreactType.BACK_SHOT) return StaggerKind.Lethal;
        return StaggerKind.None;
    }

    // Reads the enemy's remaining health; a non-finite or unreadable value reads as zero.
    internal static float ReadHealth(Dam_EnemyDamageBase enemy)
    {
        try
        {
            float health = enemy.Health;
            return float.IsFinite(health) ? health : 0f;
        }
        catch { return 0f; }
    }

    /// <summary>
    /// The pending spawn is resolved first so state left by a reused pointer is cleared before this
    /// hit is recorded. An Unknown cause keeps the previously stored kind.
    /// </summary>
    private static void RememberAttacker(Dam_EnemyDamageBase enemy, ulong lookup, DamageKind cause)
    {
        if (enemy == null || enemy.Pointer == IntPtr.Zero || lookup == 0) return;
        ResolvePendingEnemySpawn(enemy);
        LastAttacker[enemy.Pointer] = lookup;
        if (cause != DamageKind.Unknown) LastDamageKind[enemy.Pointer] = cause;
    }

    /// <summary>
    /// True while the enemy is attacking or charging an attack. It is false and logs once when
    /// locomotion is missing, and false after logging if the read throws.
    /// </summary>
    private static bool IsAttackUnderWay(Dam_EnemyDamageBase enemy)
    {
        try
        {
            EnemyLocomotion locomotion = enemy.Owner != null ? enemy.Owner.Locomotion : null;
            if (locomotion == null)
            {
                if (!_loggedAttackState)
                {
                    _loggedAttackState = true;
                    Plugin.Logger.LogInfo("[DIAG] the enemy's locomotion could not be read, so no " +
                        "hit react is credited as a stagger; the row stays empty rather than counting " +
                        "hits that interrupted nothing.");
                }
                return false;
            }
            return locomotion.IsAttacking() || locomotion.IsChargingAttack();
        }
        catch (Exception error)
        {
            LogImpact("attack state", error);
            return false;
        }
    }

    /// <summary>
    /// Resolves a pending spawn first, then credits by the damage pointer using max health and the
    /// scout flag.
    /// </summary>
    internal static void CreditKill(Dam_EnemyDamageBase enemy)
    {
        try
        {
            if (enemy == null) return;
            Enemies.EnemyAgent agent = enemy.Owner;
            ResolvePendingEnemySpawn(enemy);
            CreditKill(enemy.Pointer, enemy.HealthMax, agent != null && agent.IsScout);
        }
        catch (Exception error) { LogImpact("kill", error); }
    }

    /// <summary>
    /// Uses the damage pointer when the agent has damage data, so the key matches what
    /// RememberAttacker stored.
    /// </summary>
    internal static void CreditKill(Enemies.EnemyAgent agent)
    {
        try
        {
            if (agent == null) return;
            Dam_EnemyDamageBase damage = agent.Damage;
            if (damage != null) { ResolvePendingEnemySpawn(damage); CreditKill(damage.Pointer, damage.HealthMax, agent.IsScout); }
            // An agent without damage data is keyed by its own pointer.
            else CreditKill(agent.Pointer, 0, agent.IsScout);
        }
        catch (Exception error) { LogImpact("kill", error); }
    }

    /// <summary>
    /// The master-only path for deaths that no damage scope saw. It is skipped while a scope is
    /// receiving that enemy, and it needs a recorded attacker and the ledger's permission to claim
    /// the death, so a death is not awarded twice.
    /// </summary>
    private static void CreditKill(nint enemy, float healthMax, bool isScout)
    {
        if (enemy == IntPtr.Zero || !SNetwork.SNet.IsMaster) return;
        if (Deaths.IsReceiving(enemy)) return;
        if (!LastAttacker.TryGetValue(enemy, out ulong attacker) || !Deaths.TryClaimUnscoped(enemy)) return;
        AwardKill(enemy, attacker, healthMax, isScout, DamageKind.Unknown, null);
    }

    /// <summary>
    /// Removes the enemy's attacker entries before crediting, so a later call on the same pointer
    /// finds no attacker. Tiers use the configured health thresholds, or 120 and 1000 when the
    /// settings are missing.
    /// </summary>
    private static void AwardKill(IntPtr enemy, ulong attacker, float healthMax, bool isScout,
        DamageKind cause, bool? sleeping)
    {
        LastAttacker.Remove(enemy);
        LastDamageKind.Remove(enemy);
        if (!Store.TryGet(attacker, out CombatPlayer player)) return;
        double minor = Plugin.KillMinorMaxHealth?.Value ?? 120d;
        double elite = Plugin.KillEliteMaxHealth?.Value ?? 1000d;
        KillTier tier = KillClassifier.Classify(healthMax, minor, elite);
        KillClassifier.Credit(player.Impact, tier, cause, isScout, sleeping);
        if (!_loggedKill)
        {
            _loggedKill = true;
            Plugin.Logger?.LogInfo($"[DIAG] kill credited: {player.Name} took down a {tier} enemy " +
                $"(cause={cause}, scout={isScout}, healthMax={healthMax:0}, thresholds {minor:0}/{elite:0}).");
        }
    }

    /// <summary>
    /// Closes a death scope after the game applied the damage. The kill is awarded only when the
    /// ledger reports this hit as the death and this machine is master.
    /// </summary>
    internal static void CompleteDamage(Dam_SyncedDamageBase target, DamageSample sample, Exception error)
    {
        EnemyDeathLedger.Scope death = sample.DeathScope;
        if (death == null || death.Closed) return;
        try
        {
            Dam_EnemyDamageBase enemy = target?.TryCast<Dam_EnemyDamageBase>();
            float after = target == null ? float.NaN : target.Health;
            if (Deaths.Complete(death, after, error == null) && enemy != null && SNetwork.SNet.IsMaster)
                AwardKill(death.Enemy, death.Attacker, enemy.HealthMax, enemy.Owner != null && enemy.Owner.IsScout,
                    death.Cause, death.Sleeping);
        }
        catch (Exception error2) { Deaths.Complete(death, float.NaN, false); LogImpact("death scope", error2); }
    }

    /// <summary>
    /// Marks a newly spawned agent. Its reset runs now if damage data exists, or else on its first
    /// hit or kill.
    /// </summary>
    internal static void ObserveEnemySpawn(Enemies.EnemyAgent agent)
    {
        try
        {
            if (agent == null) return;
            // The spawn is resolved as soon as its damage data exists, here or on its first hit.
            PendingEnemySpawns.Add(agent.Pointer);
            if (agent.Damage != null) ResolvePendingEnemySpawn(agent.Damage);
        }
        catch (Exception error) { LogImpact("enemy spawn", error); }
    }

    private static void ResolvePendingEnemySpawn(Dam_EnemyDamageBase damage)
    {
        // Pending entries are keyed by the agent pointer while the resets use the damage pointer;
        // Remove returning false makes the reset run once per spawn.
        if (damage?.Owner == null || !PendingEnemySpawns.Remove(damage.Owner.Pointer)) return;
        nint pointer = damage.Pointer;
        Deaths.Spawn(pointer);
        EnemyCredits.Spawn(pointer);
        LastAttacker.Remove(pointer);
        LastDamageKind.Remove(pointer);
        InterruptedFrame.Remove(pointer);
    }

    // Whether the enemy is asleep, or null where its state is unreadable or it is leaving play.
    private static bool? ReadSleeping(Dam_EnemyDamageBase enemy)
    {
        try
        {
            // The scout witness is refreshed on every read, before locomotion is checked.
            ScoutWitness.Refresh(enemy);
            EnemyLocomotion locomotion = enemy?.Owner?.Locomotion;
            if (locomotion == null) return null;
            switch (locomotion.CurrentStateEnum)
            {
                case ES_StateEnum.Dead:
                case ES_StateEnum.Despawn:
                case ES_StateEnum.PickUp:
                case ES_StateEnum.BirthExplosion:
                    return null;
            }
            return locomotion.CurrentStateEnum == ES_StateEnum.Sleeping;
        }
        catch { return null; }
    }

    /// <summary>
    /// Records a replicated revive state between two players so ConfirmRevive can find the reviver
    /// later.
    /// </summary>
    internal static void ObserveReviveState(Interact_Revive.pPlayerReviveState state)
    {
        try
        {
            if (!state.TargetPlayer.TryGet(out Player.PlayerAgent target) ||
                target == null || target.Owner == null ||
                !state.SourcePlayer.TryGet(out Player.PlayerAgent reviver) ||
                reviver == null || reviver.Owner == null)
            {
                if (!_loggedReviveState)
                {
                    _loggedReviveState = true;
                    Plugin.Logger.LogWarning("[DIAG] revive source/target state could not resolve " +
                        "to slotted PlayerAgents; rescue attribution remains unknown.");
                }
                return;
            }
            SNetwork.SNet_Player owner = target.Owner;
            SNetwork.SNet_Player reviverOwner = reviver.Owner;
            // Only a tracked reviver is recorded.
            if (!ShouldTrack(reviverOwner)) return;
            double now = UnityEngine.Time.realtimeSinceStartup;
            // The state is logged only when the ledger accepts it.
            if (!ReviveLedger.Observe(owner.Lookup, reviverOwner.Lookup, state.State, now)) return;
            Plugin.Logger.LogInfo($"[DIAG] revive state observed: target={owner.GetName()}; " +
                $"reviver={reviverOwner.GetName()}; active={state.State};");
        }
        catch (Exception error) { LogImpact("revive-state", error); }
    }

    /// <summary>
    /// Credits a completed revive to the reviver the ledger matched for this target and time, and
    /// never to a guessed player.
    /// </summary>
    internal static void ConfirmRevive(PLOC_Downed downed)
    {
        try
        {
            SNetwork.SNet_Player owner = downed?.m_owner?.Owner;
            if (owner == null || !owner.IsInSlot) return;
            if (!ReviveLedger.TryTakeSuccessfulRevive(
                owner.Lookup, UnityEngine.Time.realtimeSinceStartup, out ulong reviverLookup))
            {
                if (!_loggedReviveUnmatched)
                {
                    _loggedReviveUnmatched = true;
                    Plugin.Logger.LogWarning($"[DIAG] successful revive completion observed for target=" +
                        $"{owner.GetName()}, but no matching replicated reviver state was available; " +
                        "not assigning the credit to a guessed player.");
                }
                return;
            }
            if (!SNetwork.SNet.TryGetPlayer(reviverLookup, out SNetwork.SNet_Player reviverOwner) ||
                !ShouldTrack(reviverOwner))
            {
                Plugin.Logger.LogWarning($"[DIAG] successful revive target={owner.GetName()} had an " +
                    $"untracked reviver lookup={reviverLookup}; no rescue credit assigned.");
                return;
            }
            // ObservePlayer refreshes the reviver's row before the credit is added.
            CombatPlayer reviver = ObservePlayer(reviverOwner);
            reviver.Impact.CreditRevive();
            Plugin.Logger.LogInfo($"[DIAG] revive credited: reviver={reviver.Name}; target={owner.GetName()}; " +
                $"total={reviver.Impact.Revives}; source=reviver-state+PLOC_Downed.OnPlayerRevived.");
        }
        catch (Exception error) { LogImpact("revive-complete", error); }
    }

    /// <summary>
    /// Runs each in-level frame: it credits downs from liveness changes, awards the lone survivor
    /// on the master, then observes scans.
    /// </summary>
    internal static void Tick()
    {
        try
        {
        Il2CppSystem.Collections.Generic.List<Player.PlayerAgent> agents = PlayerManager.PlayerAgentsInLevel;
        if (agents == null) return;
        int alive = 0;
        CombatPlayer lastAlive = null;
        foreach (Player.PlayerAgent agent in agents)
        {
            if (agent == null) continue;
            SNetwork.SNet_Player owner = agent.Owner;
            if (!ShouldTrack(owner)) continue;
            CombatPlayer player = ObservePlayer(owner);
            bool now;
            // If m_alive cannot be read, the agent is skipped and its last known liveness is kept.
            try { now = agent.m_alive; } catch { continue; }
            // A down is credited only on a change from true to false after a previous observation;
            // the first sighting only stores the value.
            if (Alive.TryGetValue(player.Lookup, out bool was) && was && !now)
            {
                player.Impact.CreditDown();
                // The tool tracker decides whether a teammate's friendly fire caused the down; if
                // so, that teammate gets a friendly-fire death.
                if (ToolStatsTracker.TryCreditFriendlyFireDown(player.Lookup, was, now, out ulong attacker) &&
                    Store.TryGet(attacker, out CombatPlayer attackerPlayer))
                    attackerPlayer.Impact.CreditFriendlyFireDeath();
                if (!_loggedDown)
                {
                    _loggedDown = true;
                    Plugin.Logger?.LogInfo($"[DIAG] down credited: {player.Name} went down " +
                        "(m_alive true -> false).");
                }
            }
            Alive[player.Lookup] = now;
            if (now) { alive++; lastAlive = player; }
        }
        // Master knows everyone's liveness (remote players included); suppressed with
        // only one player tracked, where last player standing would credit every run.
        if (SNetwork.SNet.IsMaster && alive == 1 && !_loneSurvivorAwarded && Store.Players != null)
        {
            // Example: four rows with one player alive awards that player once per expedition,
            // guarded by _loneSurvivorAwarded.
            int tracked = 0;
            foreach (CombatPlayer _ in Store.Players) tracked++;
            if (tracked >= 2 && lastAlive != null)
            {
                _loneSurvivorAwarded = true;
                lastAlive.Impact.MarkLoneSurvivor();
                if (!_loggedLone)
                {
                    _loggedLone = true;
                    Plugin.Logger?.LogInfo($"[DIAG] lone survivor credited: {lastAlive.Name} was " +
                        "the last one standing.");
                }
            }
        }
        ObserveScans();
        }
        catch (Exception error) { LogImpact("tick", error); }
    }

    // One scan probe per player.
    private static ScanProbe Ledger(SNetwork.SNet_Player owner)
    {
        if (!ScanLedger.TryGetValue(owner.Lookup, out ScanProbe probe))
        {
            probe = new ScanProbe(ScanRevealed);
            ScanLedger[owner.Lookup] = probe;
        }
        return probe;
    }

    /// <summary>
    /// Drains queued scan tags, then polls each tracked human's scanner. A player without a scanner
    /// is reported as not tagging.
    /// </summary>
    private static void ObserveScans()
    {
        ScanTagPipeline.Drain();
        if (SNetwork.SNet.Current == null || SNetwork.SNet.Slots?.SlottedPlayers == null)
            return;
        foreach (SNetwork.SNet_Player owner in SNetwork.SNet.Slots.SlottedPlayers)
        {
            if (!ShouldTrack(owner) || owner.IsBot) continue;
            Gear.EnemyScanner scanner = ResolveScanner(owner);
            if (scanner != null) ObserveHumanScan(scanner);
            else Ledger(owner).Session.ObserveTagging(false, null, false);
        }
    }

    /// <summary>
    /// Returns 0 when no human scan capture is open on this thread.
    /// </summary>
    internal static ulong ActiveHumanScanLookup => _humanScan?.Lookup ?? 0;

    /// <summary>
    /// One open human scan; Previous links to the capture that was open before, which forms a
    /// stack.
    /// </summary>
    internal sealed class HumanScanCapture
    {
        internal Gear.EnemyScanner Scanner;
        internal ulong Lookup;
        internal HumanScanCapture Previous;
    }

    /// <summary>
    /// Thread-static, so each thread keeps its own scan stack.
    /// </summary>
    [ThreadStatic] private static HumanScanCapture _humanScan;

    /// <summary>
    /// Opens a scan capture only for the local human player in level. The scanner is observed and
    /// its tagging state recorded before the capture is pushed.
    /// </summary>
    internal static HumanScanCapture BeginHumanScan(Gear.EnemyScanner scanner)
    {
        try
        {
            SNetwork.SNet_Player owner = scanner?.Owner?.Owner;
            if (!ShouldTrack(owner) || owner.IsBot || !owner.IsLocal ||
                GameStateManager.CurrentStateName != eGameStateName.InLevel) return null;
            ObserveHumanScan(scanner);
            Ledger(owner).Session.ObserveTagging(scanner.m_tagging, null, true);
            var capture = new HumanScanCapture { Scanner = scanner, Lookup = owner.Lookup, Previous = _humanScan };
            _humanScan = capture;
            return capture;
        }
        catch (Exception error) { LogImpact("scan begin", error); return null; }
    }

    internal static void EndHumanScan(HumanScanCapture capture, Exception error)
    {
        if (capture == null) return;
        // The scanner is observed again only when the scan finished without error.
        try { if (error == null) ObserveHumanScan(capture.Scanner); }
        catch (Exception ending) { LogImpact("scan end", ending); }
        finally { if (ReferenceEquals(_humanScan, capture)) _humanScan = capture.Previous; }
    }

    // Credits a tag the game executed for a player's scan.
    internal static void CreditExecutedScanTag(Enemies.EnemyAgent enemy, ulong lookup, bool estimated)
    {
        if (GameStateManager.CurrentStateName != eGameStateName.InLevel ||
            enemy == null || !enemy.IsTagged) return;
        Il2CppSystem.Collections.Generic.List<SNetwork.SNet_Player> roster = SNetwork.SNet.Slots?.SlottedPlayers;
        if (roster == null) return;
        foreach (SNetwork.SNet_Player owner in roster)
        {
            if (!ShouldTrack(owner) || owner.IsBot || owner.Lookup != lookup) continue;
            CombatPlayer player = ObservePlayer(owner);
            ScanProbe probe = Ledger(owner);
            long beforeMarks = player.Impact.ScanMarks;
            // Opens a confirm window, then confirms the enemy as tagged by a human for this
            // player's row.
            probe.Session.BeginConfirmWindow();
            probe.Session.ObserveConfirmed(enemy.GetInstanceID(), player.Impact, true, false);
            // A remote player's tag is an estimate.
            estimated |= !owner.IsLocal;
            player.Impact.ScanEstimated |= estimated;
            // Logs once per probe, and only when this call actually raised the player's marks.
            if (player.Impact.ScanMarks > beforeMarks && !probe.RemoteAnnounced)
            {
                probe.RemoteAnnounced = true;
                Plugin.Logger?.LogInfo($"[DIAG] scan execution confirmed: owner={lookup}; first={player.Impact.ScanFirstMarks}; marks={player.Impact.ScanMarks}; estimated={estimated}; source=native tag request/execution.");
            }
            // At most one roster entry matches the lookup, so the loop ends there.
            return;
        }
    }

    /// <summary>
    /// Polls one human's scanner, counts a new use when tagging starts, and logs the first probe
    /// and the first credited use.
    /// </summary>
    internal static void ObserveHumanScan(Gear.EnemyScanner scanner)
    {
        try
        {
            if (GameStateManager.CurrentStateName != eGameStateName.InLevel || scanner == null) return;
            SNetwork.SNet_Player owner = scanner.Owner?.Owner;
            if (!ShouldTrack(owner) || owner.IsBot) return;
            ScanProbe probe = Ledger(owner);
            CombatPlayer player = ObservePlayer(owner);
            bool newUse = probe.Session.ObserveTagging(scanner.m_tagging, player.Impact, false);
            // One diagnostic line per player documents the game's own detection lists and
            // proves which player owns this instance, nothing more.
            if (!probe.Announced && (scanner.m_tagging || ListCount(scanner.m_enemiesDetected) > 0))
            {
                probe.Announced = true;
                Plugin.Logger?.LogInfo($"[DIAG] scan probe: {player.Name} tagging={scanner.m_tagging}" +
                    $", detected={ListCount(scanner.m_enemiesDetected)}, taggable={ListCount(scanner.m_taggableEnemies)}" +
                    "; instance owner, tag-attempt ledger.");
            }
            if (newUse && !_loggedScan)
            {
                _loggedScan = true;
                Plugin.Logger?.LogInfo($"[DIAG] scan attempt credited: {player.Name}; uses={player.Impact.ScanUses}, first marks={player.Impact.ScanFirstMarks}.");
            }
        }
        catch (Exception error) { LogImpact("human scan", error); }
    }

    // The bot whose own scan action is under way; the proximity search below is the fallback.
    [ThreadStatic] private static SNetwork.SNet_Player _botScanning;

    /// <summary>
    /// Remembers the bot whose scan action is starting; on failure it is cleared so CreditBotScan
    /// falls back to proximity.
    /// </summary>
    internal static void BeginBotScanAction(Player.PlayerBotActionUseEnemyScanner action)
    {
        try
        {
            _botScanning = action?.m_agent != null ? action.m_agent.Owner : null;
            if (ShouldTrack(_botScanning) && !_loggedBotAction)
            {
                _loggedBotAction = true;
                Plugin.Logger.LogInfo("[DIAG] bot scan action observed: the tagging bot is read from " +
                    "its own scan action instance, so bot scans no longer depend on a proximity guess.");
            }
        }
        catch (Exception error) { _botScanning = null; LogImpact("bot scan action", error); }
    }

    /// <summary>
    /// Ends the bot's tag session, if it has a probe, and clears the acting bot.
    /// </summary>
    internal static void EndBotScanAction()
    {
        if (_botScanning != null && ScanLedger.TryGetValue(_botScanning.Lookup, out ScanProbe probe))
            probe.Session.EndBotTag();
        _botScanning = null;
    }

    // A bot's scan is credited to the bot whose scan action is under way, or else to the
    // only tracker-carrying bot within a metre of the scan start.
    internal static void CreditBotScan(UnityEngine.Vector3 centre,
        Il2CppSystem.Collections.Generic.List<Enemies.EnemyAgent> found)
    {
        try
        {
            // Bot scans are credited only by the master, in level, with a found list.
            if (!SNetwork.SNet.IsMaster || GameStateManager.CurrentStateName != eGameStateName.InLevel ||
                found == null) return;
            // The acting bot's own scan action, when the action hook saw one, is exact.
            SNetwork.SNet_Player owner = ShouldTrack(_botScanning) ? _botScanning : BotOwnerNear(centre);
            if (owner == null)
            {
                if (!_loggedBotScanUnresolved)
                {
                    _loggedBotScanUnresolved = true;
                    string distance = float.IsFinite(NearbyBotDistance) ? $"{NearbyBotDistance:0.0} m" : "no readable distance";
                    Plugin.Logger?.LogInfo($"[DIAG] bot tag observed but its owner could not be resolved: the " +
                        $"scan action owner was unreadable and the proximity fallback matched {NearbyBotCandidates} " +
                        $"tracker-carrying bot(s) within a metre (closest {distance}); the scan stays unavailable " +
                        "rather than being assigned to a human.");
                }
                return;
            }
            ScanProbe probe = Ledger(owner);
            CombatPlayer player = ObservePlayer(owner);
            // Starts a bot tag with the current time and the scanner's tag duration; the result is
            // true when this counts as a new use.
            bool tagged = probe.Session.BeginBotTag(UnityEngine.Time.time, Gear.EnemyScanner.s_tagDuration, player.Impact);
            // Every swept enemy is confirmed for the bot, and those already revealed are counted
            // as repeats.
            int repeats = MarkEnemies(found, probe.Session, player.Impact, true);
            LogScanRepeats(player, repeats);
            if (tagged && !_loggedBotScan)
            {
                _loggedBotScan = true;
                Plugin.Logger?.LogInfo($"[DIAG] bot tag credited: {player.Name}; uses={player.Impact.ScanUses}, first marks={player.Impact.ScanFirstMarks}; the owner came from the bot's own scan action.");
            }
        }
        catch (Exception error) { LogImpact("bot scan", error); }
    }

    /// <summary>
    /// Finds the single tracker-carrying bot within one metre of the scan start. The closest
    /// distance is kept even beyond a metre for the log, and a second bot within range returns
    /// null. For example, bots at 0.4 m and 0.8 m give null, while 0.4 m and 3 m give the first.
    /// </summary>
    private static SNetwork.SNet_Player BotOwnerNear(UnityEngine.Vector3 centre)
    {
        // Reset on each search so the unresolved log reports this search only.
        NearbyBotCandidates = 0;
        NearbyBotDistance = float.PositiveInfinity;
        try
        {
            Il2CppSystem.Collections.Generic.List<Player.PlayerAgent> agents = Player.PlayerManager.PlayerAgentsInLevel;
            if (agents == null) return null;
            SNetwork.SNet_Player unique = null;
            foreach (Player.PlayerAgent agent in agents)
            {
                if (agent == null) continue;
                SNetwork.SNet_Player owner = agent.Owner;
                if (!ShouldTrack(owner) || !owner.IsBot || ResolveScanner(owner) == null) continue;
                float distance = Vector3.Distance(agent.transform.position, centre);
                if (distance < NearbyBotDistance) NearbyBotDistance = distance;
                if (distance > 1.0f) continue; // Within a metre of the scan start is unambiguous.
                NearbyBotCandidates++;
                if (unique != null) return null; // Ambiguous: never guess an owner.
                unique = owner;
            }
            return unique;
        }
        catch (Exception error) { LogImpact("bot proximity", error); return null; }
    }

    private static int ListCount(Il2CppSystem.Collections.Generic.List<Enemies.EnemyAgent> enemies)
    {
        return enemies?.Count ?? 0;
    }

    // Marks each swept enemy and returns how many of them had already been revealed.
    private static int MarkEnemies(
        Il2CppSystem.Collections.Generic.List<Enemies.EnemyAgent> enemies, ScanSession session,
        ImpactCounters counters, bool bot)
    {
        if (enemies == null) return 0;
        int repeats = 0;
        for (int index = 0; index < enemies.Count; index++)
        {
            Enemies.EnemyAgent enemy = enemies[index];
            if (enemy == null) continue;
            int id = enemy.GetInstanceID();
            // A first reveal goes into the shared set, so a later sweep of the same enemy by
            // anyone returns Repeat.
            ScanMark outcome = session.ObserveConfirmed(id, counters, enemy.IsTagged, bot);
            if (outcome == ScanMark.Repeat) repeats++;
            else if (outcome == ScanMark.First) ScanRevealed.Reveal(id);
        }
        return repeats;
    }

    /// <summary>
    /// Logs once, the first time a sweep has any repeats.
    /// </summary>
    private static void LogScanRepeats(CombatPlayer player, int repeats)
    {
        if (repeats <= 0 || _loggedScanRepeat) return;
        _loggedScanRepeat = true;
        Plugin.Logger?.LogInfo($"[DIAG] scan repeats suppressed: {repeats} of {player.Name}'s " +
            "swept enemies were already revealed, so they are not first marks for anyone, including " +
            "the sweeper who revealed them first.");
    }

    /// <summary>
    /// Static receivers and enemy damage bases without an owner, the same cases RecordExplosion
    /// skips.
    /// </summary>
    internal static bool IsUncreditedReceiver(Dam_SyncedDamageBase receiver) =>
        receiver.TryCast<Dam_StaticEnemyDamage>() != null ||
        receiver.TryCast<Dam_EnemyDamageBase>() is { Owner: null };

    /// <summary>
    /// Whether the previous ObserveState call was on a results screen.
    /// </summary>
    private static bool _inResults;
    /// <summary>
    /// How many bots the last proximity search found within a metre.
    /// </summary>
    private static int NearbyBotCandidates;
    /// <summary>
    /// Lookup of the last noted attack; 0 until NoteAttack runs.
    /// </summary>
    private static ulong _attackLookup;
    private static bool _loggedExplosion;
    private static bool _loggedExplosionUnattributed;
    /// <summary>
    /// Set once the lone survivor is awarded, so the award happens at most once per expedition.
    /// </summary>
    private static bool _loneSurvivorAwarded;
    private static bool _loggedStagger, _loggedKill, _loggedReviveState, _loggedReviveUnmatched;
    private static bool _loggedScan, _loggedScanRepeat, _loggedDown, _loggedLone, _loggedAttackState;
    private static bool _loggedBotScan, _loggedBotScanUnresolved, _loggedBotAction, _loggedOutgoing;
    private static bool _loggedEwcDamage;
    /// <summary>
    /// Top of the fire capture stack; the ray and limb callbacks add to it while it is set.
    /// </summary>
    internal static FireCapture ActiveFire;
    /// <summary>
    /// While set, damage is credited to this player's class slot, and ray and limb callbacks are
    /// ignored.
    /// </summary>
    internal static Player.PlayerAgent ToolOwner;
    private const float ExplosionAttributionSeconds = 3; // Generous for the mine trigger delay.

    /// <summary>
    /// Prefixes the name with "tool " so tool hook failures are told apart in the log.
    /// </summary>
    internal static void LogToolError(string what, Exception error)
    {
        LogImpact("tool " + what, error);
    }

    /// <summary>
    /// Logs only the exception message as a warning; the caller has already skipped its work.
    /// </summary>
    private static void LogImpact(string what, Exception error)
    {
        // Each hook is isolated; the warning names which one failed.
        Plugin.Logger?.LogWarning($"[DIAG] {what} hook could not read its input and was skipped: {error.Message}");
    }
}
