/*
 * Credits tool use to tracked players: sentry shots, hits and damage, glue hits and glued enemies,
 * mine deployments, pickups, triggers and blast damage, and friendly-fire downs. Game callbacks
 * pass native objects in, and everything is keyed by native Pointer in the shared Ledger,
 * SentryShots and FriendlyFire stores; an event reaches a CombatPlayer's Impact only after a
 * ledger accepts it. BeginSentry/EndSentry and BeginMineBlast/EndMineBlast save the previous
 * static values in a returned scope and restore them at End, so scopes must close in nesting
 * order. Reset returns all of this state to its start.
 */
using LevelGeneration;
using BepInEx.Core.Logging.Interpolation;
using AIGraph;
using Agents;
using Enemies;
using Player;
using SNetwork;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SelroTra.GTFOCombatPanel;

internal static partial class ToolStatsTracker
{
    /// <summary>
    /// Ownership and deduplication store for the glue, sentry-hit and mine events below; Reset
    /// clears it.
    /// </summary>
    private static readonly ToolImpactLedger Ledger = new();
    /// <summary>
    /// Count of mine diagnostic lines still allowed; LogMineDiagnostic decrements it and goes
    /// silent at zero, and Reset restores 32.
    /// </summary>
    private static int _mineDiagnosticBudget = 32;

    /// <summary>
    /// Rebinds a sentry from scratch: it unsubscribes any stored handler (failures ignored),
    /// forgets the sentry's shot counts and opens a new hit window, then subscribes a fresh
    /// handler. The dictionary entry is removed first because AttachSentry returns early while the
    /// pointer is still a key in SentryEvents.
    /// </summary>
    internal static void SetupSentry(SentryGunInstance_Firing_Bullets? sentry)
    {
        if (sentry == null) return;
        if (SentryEvents.Remove(sentry.Pointer, out var binding))
        {
            try { binding.Sentry.OnBulletFired -= binding.Handler; } catch { }
        }
        SentryShots.Forget(sentry.Pointer);
        Ledger.BeginSentryWindow(sentry.Pointer);
        AttachSentry(sentry);
    }

    /// <summary>
    /// Fetches the MineDeployerInstance on the explosion's object and registers it like a spawn; a
    /// null explosion passes null on.
    /// </summary>
    internal static void CreditMineCoreReady(MineDeployerInstance_Detonate_Explosive? explosion)
    {
        try { CreditMineInstanceSpawn(explosion?.GetComponent<MineDeployerInstance>()); }
        catch (Exception ex) { CombatTracker.LogToolError("mine core setup", ex); }
    }

    internal static void AttachSentry(SentryGunInstance_Firing_Bullets? sentry)
    {
        try
        {
            // At most one handler is bound per sentry pointer; the stored (sentry, action) pair is
            // what SetupSentry and Reset unsubscribe later.
            if (sentry == null || SentryEvents.ContainsKey(sentry.Pointer)) return;
            // IL2CPP cannot reliably remove an equal delegate created during a
            // later call; keep the exact Action used for `+=` until cleanup.
            Il2CppSystem.Action action = new System.Action(() => CreditSentryEvent(sentry));
            sentry.OnBulletFired += action;
            SentryEvents[sentry.Pointer] = (sentry, action);
        }
        catch (Exception ex) { CombatTracker.LogToolError("sentry event binding", ex); }
    }

    /// <summary>
    /// The returned scope captures the current ToolOwner and active sentry before they are
    /// replaced, so EndSentry can restore the outer values. A null sentry still gets a scope and
    /// sets ToolOwner to null.
    /// </summary>
    internal static SentryScope BeginSentry(SentryGunInstance_Firing_Bullets? sentry)
    {
        var scope = new SentryScope(CombatTracker.ToolOwner, _activeSentry);
        AttachSentry(sentry);
        // Deliberately empty replacement scopes preserve nesting and simply do
        // not credit enemies whose sentry could not be identified.
        if (sentry != null) Ledger.BeginSentryWindow(sentry.Pointer);
        _activeSentry = sentry;
        CombatTracker.ToolOwner = sentry?.m_core?.Owner;
        return scope;
    }

    /// <summary>
    /// Restores exactly what the matching BeginSentry saved; ending scopes out of order would leave
    /// the wrong owner and sentry active.
    /// </summary>
    internal static void EndSentry(SentryScope scope)
    {
        CombatTracker.ToolOwner = scope.PreviousOwner;
        _activeSentry = scope.PreviousSentry;
    }

    /// <summary>
    /// Succeeds only when a sentry scope is open, its pointer is non-zero and the current
    /// ToolOwner's player lookup equals owner. It then yields the turret pointer and its
    /// m_damageSearchID, the pair CreditSentryDamage deduplicates on.
    /// </summary>
    internal static bool TryCaptureSentry(ulong owner, out nint turret, out uint searchId)
    {
        turret = IntPtr.Zero;
        searchId = 0;
        if (_activeSentry == null || _activeSentry.Pointer == IntPtr.Zero || CombatTracker.ToolOwner?.Owner?.Lookup != owner) return false;
        turret = _activeSentry.Pointer;
        searchId = _activeSentry.m_damageSearchID;
        return true;
    }

    /// <summary>
    /// Scope for one FireBullet call; a null or zero-pointer sentry gets a default scope.
    /// SentryShots.BeginCall returns how many shots to credit now, and a positive count reaches
    /// CreditSentryShots.
    /// </summary>
    internal static SentryShotScope BeginSentryShot(SentryGunInstance_Firing_Bullets? sentry, bool doDamage)
    {
        try
        {
            if (sentry == null || sentry.Pointer == IntPtr.Zero) return default;
            SNet_Player? owner = null;
            // The && short-circuits, so TryTrackSentry runs only for damaging shots; otherwise
            // owner stays null and no hit window opens.
            bool tracked = doDamage && TryTrackSentry(sentry, out owner);
            if (tracked) Ledger.BeginSentryWindow(sentry.Pointer);
            long observed = SentryShots.BeginCall(sentry.Pointer, tracked, out var scope);
            if (observed > 0) CreditSentryShots(sentry, owner, observed, false);
            return scope;
        }
        catch (Exception ex) { CombatTracker.LogToolError("sentry shot scope", ex); return new SentryShotScope(); }
    }

    /// <summary>
    /// Returns the token to SentryShots; errors are logged rather than thrown into the caller.
    /// </summary>
    internal static void EndSentryShot(SentryShotScope scope)
    {
        try { SentryShots.EndCall(scope); }
        catch (Exception ex) { CombatTracker.LogToolError("sentry shot scope", ex); }
    }

    /// <summary>
    /// Target of the native OnBulletFired handler. SentryShots.ObserveEvent returns how many shots
    /// this notification adds, and only a positive count is credited.
    /// </summary>
    internal static void CreditSentryEvent(SentryGunInstance_Firing_Bullets? sentry)
    {
        try
        {
            if (!TryTrackSentry(sentry, out var owner)) return;
            long observed = SentryShots.ObserveEvent(sentry!.Pointer);
            if (observed > 0) CreditSentryShots(sentry, owner, observed, true);
        }
        catch (Exception ex) { CombatTracker.LogToolError("sentry event", ex); }
    }

    /// <summary>
    /// Accepts a sentry only on the master peer, with a non-zero pointer and an owning player
    /// (m_core.Owner.Owner) that ShouldTrack allows; owner is null whenever this returns false.
    /// </summary>
    private static bool TryTrackSentry(SentryGunInstance_Firing_Bullets? sentry, out SNet_Player? owner)
    {
        owner = null;
        if (sentry == null || sentry.Pointer == IntPtr.Zero || !SNet.IsMaster) return false;
        var lookup = sentry.m_core?.Owner?.Owner;
        if (lookup == null || !CombatTracker.ShouldTrack(lookup)) return false;
        owner = lookup;
        return true;
    }

    /// <summary>
    /// Adds observed shots one call at a time; for example, observed 3 calls CreditSentryShot three
    /// times. The first credit per turret pointer also writes one diagnostic saying whether the
    /// native event or a damaging FireBullet produced it.
    /// </summary>
    private static void CreditSentryShots(SentryGunInstance_Firing_Bullets sentry, SNet_Player? owner,
        long observed, bool nativeEvent)
    {
        var impact = CombatTracker.ObservePlayer(owner!).Impact;
        for (long i = 0; i < observed; i++) impact.CreditSentryShot();
        if (SentryFirstShotReported.Add(sentry.Pointer))
            Plugin.Logger?.LogInfo($"[DIAG] sentry firing counted: turret={sentry.Pointer}, " +
                $"source={(nativeEvent ? "native event without FireBullet scope" : "FireBullet with doDamage")}, " +
                $"searchId={sentry.m_damageSearchID}; each FireBullet call owns its own scope token and its " +
                "native notification is paired to it, so a stream that drops out no longer swallows the other.");
    }

    /// <summary>
    /// Null players, zero turrets and non-finite or non-positive damage are dropped. When
    /// Ledger.TrySentryHit refuses a repeated (turret, searchId) pair, only damage is added, and
    /// each turret logs that case once. For example, two events with searchId 7 and damage 10 then
    /// 5 give one hit and 15 damage.
    /// </summary>
    internal static void CreditSentryDamage(CombatPlayer? player, nint turret, uint searchId, double damage)
    {
        if (player == null || turret == IntPtr.Zero || !double.IsFinite(damage) || damage <= 0) return;
        // Damage is additive either way; only the hit count is deduplicated.
        if (Ledger.TrySentryHit(turret, searchId)) player.Impact.CreditSentryHit();
        else if (SentryRepeatReported.Add(turret))
            Plugin.Logger?.LogInfo($"[DIAG] sentry damage deduplicated: turret={turret}, searchId={searchId}, damage={damage:0.0}; an identical " +
                "(turret, searchId) pair already counted as a hit, so this one adds damage but not a hit. " +
                "If the game reuses one search id per target rather than per bullet, this is what compresses hits.");
        player.Impact.AddSentryDamage(damage);
    }

    internal static void CreditGlueContact(Dam_EnemyDamageBase enemy, GlueGunProjectile projectile)
    {
        try
        {
            // Both the enemy's owner and the projectile's owning player must exist before anything
            // is recorded.
            if (enemy?.Owner == null || projectile?.m_owner?.Owner == null) return;
            var owner = projectile.m_owner.Owner;
            if (!CombatTracker.ShouldTrack(owner)) return;
            // The contact result separately reports a new hit for the projectile and a newly glued
            // enemy; ObservePlayer runs only when at least one is true.
            var contact = Ledger.RecordGlueContact(owner.Lookup, projectile.Pointer, enemy.Owner.Pointer);
            if (!contact.Hit && !contact.NewEnemy) return;
            var player = CombatTracker.ObservePlayer(owner);
            if (contact.Hit) player.Impact.CreditGlueHit();
            if (contact.NewEnemy) player.Impact.CreditGluedEnemy();
        }
        catch (Exception ex) { CombatTracker.LogToolError("glue contact", ex); }
    }

    /// <summary>
    /// Registers the door blade under this projectile and owner and stops if the ledger refuses.
    /// Otherwise Ledger.TryGlueHit decides whether the projectile's hit still counts. The owner
    /// stored here is the one CaptureGlueDoorHit later looks up.
    /// </summary>
    internal static void CreditGlueDoorApplication(LG_WeakDoorBladeDamage? blade, GlueGunProjectile? projectile)
    {
        try
        {
            var owner = projectile?.m_owner?.Owner;
            if (blade == null || !CombatTracker.ShouldTrack(owner)) return;
            if (!Ledger.TryRegisterGlueDoor(blade.Pointer, projectile!.Pointer, owner!.Lookup)) return;
            var player = CombatTracker.ObservePlayer(owner);
            if (Ledger.TryGlueHit(owner.Lookup, projectile.Pointer)) player.Impact.CreditGlueHit();
        }
        catch (Exception ex) { CombatTracker.LogToolError("glue door application", ex); }
    }

    /// <summary>
    /// Like the next two wrappers, a null object is passed on as IntPtr.Zero and errors are only
    /// logged.
    /// </summary>
    internal static void ForgetGlueDoor(LG_WeakDoorBladeDamage? blade)
    {
        try { Ledger.ForgetGlueDoor(blade?.Pointer ?? IntPtr.Zero); }
        catch (Exception ex) { CombatTracker.LogToolError("glue door clear", ex); }
    }

    internal static void ForgetGlueProjectile(GlueGunProjectile? projectile)
    {
        try { Ledger.ForgetGlueProjectile(projectile?.Pointer ?? IntPtr.Zero); }
        catch (Exception ex) { CombatTracker.LogToolError("glue projectile cleanup", ex); }
    }

    internal static void ForgetGluedEnemy(EnemyAgent? enemy)
    {
        try { Ledger.ForgetGluedEnemy(enemy?.Pointer ?? IntPtr.Zero); }
        catch (Exception ex) { CombatTracker.LogToolError("glued enemy pointer reuse", ex); }
    }

    /// <summary>
    /// Builds a sample only when the attacker casts to EnemyAgent and the blade still holds glue.
    /// The ledger must also know who glued that blade. The sample holds the blade, the enemy, the
    /// blade's TempSearchID, the current frame and the gluer's lookup; any miss returns default,
    /// which CreditGlueDoorHit skips.
    /// </summary>
    internal static GlueDoorHitSample CaptureGlueDoorHit(LG_WeakDoorBladeDamage? blade, Agent? source)
    {
        try
        {
            var enemy = source != null ? source.TryCast<EnemyAgent>() : null;
            // Written as !(volume > 0) so a NaN volume is rejected along with zero and negative
            // values.
            if (blade == null || enemy == null || !(blade.GetAttachedGlueVolume() > 0)) return default;
            nint bladePtr = blade.Pointer;
            if (!Ledger.TryGetGlueDoorOwner(bladePtr, out ulong owner)) return default;
            return new GlueDoorHitSample(bladePtr, enemy.Pointer, blade.TempSearchID, Time.frameCount, owner);
        }
        catch (Exception ex) { CombatTracker.LogToolError("glued door hit capture", ex); return default; }
    }

    internal static void CreditGlueDoorHit(GlueDoorHitSample sample)
    {
        // The result of TryGlueDoorHit is ignored; invalid or default samples never reach the
        // ledger.
        try { if (sample.IsValid) Ledger.TryGlueDoorHit(sample.Door, sample.Attacker, sample.SearchId, sample.Frame); }
        catch (Exception ex) { CombatTracker.LogToolError("glued door hit", ex); }
    }

    /// <summary>
    /// Spawn callback for a placed mine. Ownership prefers the placing agent's player and falls
    /// back to the detonation core's owner. Each early exit writes a budgeted diagnostic instead of
    /// throwing.
    /// </summary>
    internal static void CreditMineDeployment(MineDeployerFirstPerson? deployer, ISyncedItem? item, PlayerAgent? sourceAgent)
    {
        try
        {
            if (deployer == null || item == null)
            { LogMineDiagnostic($"mine spawn callback missing argument: deployer={deployer != null}; item={item != null}"); return; }
            var mine = item.TryCast<MineDeployerInstance>();
            if (mine == null) { LogMineDiagnostic("mine spawn callback item is not MineDeployerInstance"); return; }
            // Native detonation core, not the possibly absent carrier Item.Owner.
            var core = mine.m_detonationComp?.TryCast<MineDeployerInstance_Detonate_Explosive>()?.m_core;
            var sourceOwner = sourceAgent?.Owner;
            var coreOwner = core?.Owner?.Owner;
            // A consumable deployer's mine is registered as carried in, so TryDeployMine receives
            // true for it.
            bool countsAsDeployment = !deployer.m_isConsumable;
            var owner = sourceOwner ?? coreOwner;
            if (owner == null)
            {
                LogMineDiagnostic($"mine placement callback has no owner: sourceAgent={sourceAgent != null}; item={mine.Pointer}");
                return;
            }
            if (!CombatTracker.ShouldTrack(owner))
            { LogMineDiagnostic($"mine placement callback not tracked on this peer: owner={owner.Lookup}; master={SNet.IsMaster}; local={owner.IsLocal}"); return; }
            RegisterMine(mine, core?.Pointer ?? IntPtr.Zero, owner, "spawn callback", sourceOwner, coreOwner, countsAsDeployment);
        }
        catch (Exception ex) { CombatTracker.LogToolError("mine deployment callback", ex); }
    }

    /// <summary>
    /// Only logs the caller's owner lookup (0 when absent), the consumable flag and the gear
    /// category, while the diagnostic budget lasts.
    /// </summary>
    internal static void ReportMinePlaceAction(MineDeployerFirstPerson? deployer)
    {
        try
        {
            if (deployer == null) return;
            var owner = deployer.Owner?.Owner;
            LogMineDiagnostic($"MineDeployerFirstPerson.PlaceMine called: owner={owner?.Lookup ?? 0}; " +
                $"consumable={deployer.m_isConsumable}; toolCategory={CombatTracker.GearCategoryOf(deployer)}");
        }
        catch (Exception ex) { CombatTracker.LogToolError("mine placement action", ex); }
    }

    /// <summary>
    /// Ledger state is read before TryDeployMine changes it, so the log can show whether this
    /// pointer already had an owner and was already counted. The player's deployment count rises
    /// only when TryDeployMine returns true.
    /// </summary>
    private static bool RegisterMine(MineDeployerInstance mine, nint corePointer, SNet_Player owner, string source,
        SNet_Player? sourceOwner, SNet_Player? coreOwner, bool countsAsDeployment = true)
    {
        bool repeat = Ledger.TryGetMineOwner(mine.Pointer, out ulong previousOwner);
        bool previouslyCounted = Ledger.IsCountedMine(mine.Pointer);
        bool counted = Ledger.TryDeployMine(mine.Pointer, corePointer, owner.Lookup, !countsAsDeployment);
        if (counted) CombatTracker.ObservePlayer(owner).Impact.CreditMineDeployment();
        LogMineDiagnostic($"mine placement: source={source}; counted={counted}; decided={countsAsDeployment}; repeat={repeat}; wasCounted={previouslyCounted}; ledgerOwner={(repeat ? previousOwner.ToString() : "unattributed")}; owner={owner.Lookup}; sourceOwner={sourceOwner?.Lookup ?? 0}; coreOwner={coreOwner?.Lookup ?? 0}; " +
            $"item={mine.Pointer}; core={(corePointer == IntPtr.Zero ? "missing" : corePointer.ToString())}; samePointer={corePointer == mine.Pointer}; " +
            $"carriedIn={!countsAsDeployment}");
        return counted;
    }

    internal static void CreditMinePickup(MineDeployerInstance? mine)
    {
        try
        {
            // The owner recorded in the ledger is credited, not whoever picks the mine up;
            // TryPlayer can add that player from SNet if the store lacks it.
            if (mine == null || !Ledger.TryRecoverMine(mine.Pointer, out ulong owner)) return;
            if (TryPlayer(owner, out var player)) player.Impact.CreditMinePickup();
        }
        catch (Exception ex) { CombatTracker.LogToolError("mine recovery", ex); }
    }

    internal static void CreditMineTrigger(MineDeployerInstance? mine)
    {
        try
        {
            // Native detonation can be the first time this World state object id
            // is used locally. Register + deploy before consuming the trigger.
            if (mine != null) CreditMineInstanceSpawn(mine);
            // The trigger and a Mine attack are credited to the ledger owner only after
            // TryTriggerMine accepts this item pointer.
            if (mine == null || !Ledger.TryTriggerMine(mine.Pointer, out ulong owner)) return;
            if (!TryPlayer(owner, out var player)) return;
            player.Impact.CreditMineTrigger();
            CombatTracker.NoteAttack(owner, (int)GearCategory.Mine);
        }
        catch (Exception ex) { CombatTracker.LogToolError("mine trigger", ex); }
    }

    internal static MineBlastScope BeginMineBlast(MineDeployerInstance_Detonate_Explosive? explosion)
    {
        var scope = new MineBlastScope(_activeMineBlastOwner, _activeMineBlast, _activeEquipmentMineBlast);
        // The scope is marked active with owner 0 and no equipment flag before any lookup, so an
        // exception below still leaves a defined blast state until EndMineBlast.
        _activeMineBlast = true; _activeMineBlastOwner = 0; _activeEquipmentMineBlast = false;
        try
        {
            var mine = explosion?.GetComponent<MineDeployerInstance>();
            if (mine != null) CreditMineInstanceSpawn(mine);   // late native detonations can appear at an instance we missed
            var core = explosion?.m_core;
            if (core == null)
            {
                // The released mine can detonate after its carrier deployer
                // has disposed its core. The item pointer was registered during
                // spawn, so this does not fall back to the player's recent last
                // attacker or credit that older shot as a mine trigger.
                if (mine != null && Ledger.TryGetMineOwner(mine.Pointer, out ulong instanceOwner))
                {
                    // Without a core, the item pointer alone supplies the owner, the equipment
                    // flag and the trigger key.
                    _activeMineBlastOwner = instanceOwner;
                    _activeEquipmentMineBlast = Ledger.IsCountedMine(mine.Pointer);
                    if (Ledger.TryTriggerMine(mine.Pointer, out ulong occForCore) && TryPlayer(occForCore, out var coreLess))
                    {
                        coreLess.Impact.CreditMineTrigger();
                    }
                }
                else
                    LogMineDiagnostic("mine blast has no core or registered placer; recent-attacker fallback suppressed");
                return scope;
            }
            // The core pointer is tried first, then the item pointer; tracked is true when either
            // has a ledger owner.
            bool tracked = Ledger.TryGetMineOwner(core.Pointer, out ulong ledgerOwner)
                || (mine != null && Ledger.TryGetMineOwner(mine.Pointer, out ledgerOwner));
            bool counted = tracked && (Ledger.IsCountedMine(core.Pointer) || (mine != null && Ledger.IsCountedMine(mine.Pointer)));
            ulong coreOwner = core.Owner?.Owner?.Lookup ?? 0UL;
            // Untracked blasts fall back to the core's live owner, which may be 0; for example, a
            // core with no ledger entry and owner lookup 5 resolves to 5 with equipment false.
            _activeMineBlastOwner = tracked ? ledgerOwner : coreOwner;
            _activeEquipmentMineBlast = counted;
            // The trigger key is the item pointer when present, the same key CreditMineTrigger
            // passes to TryTriggerMine; only counted mines get a trigger credit here.
            nint key = mine != null ? mine.Pointer : core.Pointer;
            if (counted && Ledger.TryTriggerMine(key, out ulong occForLedger) && TryPlayer(occForLedger, out var owner)) owner.Impact.CreditMineTrigger();
            LogMineDiagnostic($"mine blast owner: core={core.Pointer}; coreOwner={coreOwner}; ledgerOwner={ledgerOwner}; resolved={_activeMineBlastOwner}; equipment={counted}; tracked={tracked}");
        }
        catch (Exception ex) { CombatTracker.LogToolError("mine blast attribution", ex); }
        return scope;
    }

    /// <summary>
    /// Restores all three blast fields; until then ActiveMineBlastOwner, IsMineBlastActive and
    /// IsEquipmentMineBlast describe the innermost open blast.
    /// </summary>
    internal static void EndMineBlast(MineBlastScope scope)
    {
        _activeMineBlastOwner = scope.PreviousOwner;
        _activeMineBlast = scope.PreviousMineBlast;
        _activeEquipmentMineBlast = scope.PreviousEquipmentMineBlast;
    }

    internal static ulong ActiveMineBlastOwner => _activeMineBlastOwner;
    internal static bool IsMineBlastActive => _activeMineBlast;
    internal static bool IsEquipmentMineBlast => _activeEquipmentMineBlast;

    internal static void ForgetMine(MineDeployerInstance? mine)
    {
        if (mine != null) Ledger.ForgetMine(mine.Pointer);
    }

    /// <summary>
    /// Needs a non-zero owner and positive damage, so NaN fails too; TryPlayer can add a player
    /// that the store does not yet hold.
    /// </summary>
    internal static void CreditMineDamage(ulong ownerLookup, double damage)
    {
        if (ownerLookup != 0 && damage > 0 && TryPlayer(ownerLookup, out var player)) player.Impact.AddMineDamage(damage);
    }

    /// <summary>
    /// Each attacker/victim lookup pair is stamped with Time.time, which TryCreditFriendlyFireDown
    /// later measures against its window.
    /// </summary>
    internal static void ObserveFriendlyDamage(ulong attacker, ulong victim) =>
        FriendlyFire.ObserveDamage(attacker, victim, Time.time);

    internal static void ClearFriendlyDamage(ulong victim) => FriendlyFire.ForgetVictim(victim);

    internal static bool TryCreditFriendlyFireDown(ulong victim, bool aliveBefore, bool aliveAfter, out ulong attacker)
    {
        // Take before deciding: a victim's death closes their own pending
        // window whether or not this edge turns out to be creditable.
        if (!FriendlyFire.TryTake(victim, Time.time, FriendlyFireAttributionSeconds, out attacker)) return false;
        // Credits only when TryTake found a pending attacker inside the window and
        // FriendlyFireRule accepts this alive-before/alive-after edge.
        return FriendlyFireRule.ShouldCreditDeath(attacker, victim, aliveBefore, aliveAfter);
    }

    /// <summary>
    /// Returns every static to its start state and unsubscribes every native handler, ignoring
    /// failures. It also restores the diagnostic budget and clears ToolOwner. A scope still open
    /// when Reset runs will put back its saved values at its End call.
    /// </summary>
    internal static void Reset()
    {
        Ledger.Clear();
        foreach (var binding in SentryEvents.Values)
        {
            try { binding.Sentry.OnBulletFired -= binding.Handler; } catch { }
        }
        SentryEvents.Clear();
        SentryShots.Clear();
        SentryFirstShotReported.Clear();
        SentryRepeatReported.Clear();
        _glueShotReported = false;
        _activeSentry = null;
        _activeMineBlastOwner = 0; _activeMineBlast = false; _activeEquipmentMineBlast = false;
        _mineDiagnosticBudget = 32;
        FriendlyFire.Clear();
        CombatTracker.ToolOwner = null;
    }

    /// <summary>
    /// At most 32 mine diagnostics are written between resets; later messages are dropped silently.
    /// </summary>
    private static void LogMineDiagnostic(string message)
    {
        if (_mineDiagnosticBudget <= 0) return;
        _mineDiagnosticBudget--;
        Plugin.Logger?.LogInfo($"[DIAG] {message}");
    }

    /// <summary>
    /// Checks the store first; if the lookup is absent, asks SNet for the player and, when tracked,
    /// observes it so it enters the store. Otherwise returns false with a null player.
    /// </summary>
    private static bool TryPlayer(ulong lookup, out CombatPlayer? player)
    {
        if (CombatTracker.Store.TryGet(lookup, out player) && player != null) return true;
        if (SNet.TryGetPlayer(lookup, out var sourcePlayer) && CombatTracker.ShouldTrack(sourcePlayer))
        {
            player = CombatTracker.ObservePlayer(sourcePlayer);
            return player != null;
        }
        player = null;
        return false;
    }

    /// <summary>
    /// Innermost sentry opened by BeginSentry, read by TryCaptureSentry.
    /// </summary>
    private static SentryGunInstance_Firing_Bullets? _activeSentry;
    /// <summary>
    /// Blast owner and flags for the innermost open mine blast, saved in MineBlastScope and
    /// restored by EndMineBlast.
    /// </summary>
    private static ulong _activeMineBlastOwner;
    private static bool _activeMineBlast;
    private static bool _activeEquipmentMineBlast;
    private static bool _glueShotReported;
    /// <summary>
    /// Window in seconds passed to FriendlyFire.TryTake.
    /// </summary>
    private const double FriendlyFireAttributionSeconds = 3d;

    private static readonly SentryShotLedger SentryShots = new();
    /// <summary>
    /// Keyed by native pointer; holds the exact Action subscribed to each sentry so it can be
    /// unsubscribed later.
    /// </summary>
    private static readonly Dictionary<nint, (SentryGunInstance_Firing_Bullets Sentry, Il2CppSystem.Action Handler)> SentryEvents = new();
    /// <summary>
    /// One-time log guards per turret: repeated-hit deduplication here, first counted shot below.
    /// </summary>
    private static readonly HashSet<nint> SentryRepeatReported = new();
    private static readonly HashSet<nint> SentryFirstShotReported = new();

    private static readonly FriendlyFireAttributionLedger FriendlyFire = new();

}
