/*
 * Credits tool use to players for the combat stats: sentry shots, hits and damage; glue shots,
 * contacts and glued doors; mine deployments, pickups, triggers and blast damage; and recent
 * friendly damage used to credit a down. Callers bracket work with paired calls
 * (BeginSentry/EndSentry, BeginSentryShot/EndSentryShot, BeginMineBlast/EndMineBlast). The Begin
 * calls stash the prior static state in a returned scope, and the End calls restore it, so nested
 * scopes give back the outer state. Per-object facts such as owners, hit deduplication, counted
 * mines and glue doors live in one shared ToolImpactLedger addressed by native pointers. Sentry
 * bullet events are bound at most once per pointer and kept so they can be unsubscribed. Reset
 * clears all of it, and many entry points catch and log exceptions instead of letting them escape.
 */
using System;
using System.Collections.Generic;
using GameData;
using Gear;
using Il2CppInterop.Runtime.InteropTypes;
using Player;
using SNetwork;
using UnityEngine;

namespace SelroTra.GTFOCombatPanel;

internal static partial class ToolStatsTracker
{
    /// <summary>
    /// Sentry whose firing is in progress between BeginSentry and EndSentry; TryCaptureSentry reads
    /// it to tie damage to that turret.
    /// </summary>
    private static SentryGunInstance_Firing_Bullets? _activeSentry;
    /// <summary>
    /// Lookup of the player the running mine blast is credited to; 0 means no owner was resolved.
    /// </summary>
    private static ulong _activeMineBlastOwner;
    /// <summary>
    /// Stays true for the whole span from BeginMineBlast to EndMineBlast, even when no owner
    /// resolves.
    /// </summary>
    private static bool _activeMineBlast;
    /// <summary>
    /// True only when the blasting mine is one the ledger counted as a deployment rather than as
    /// carried in.
    /// </summary>
    private static bool _activeEquipmentMineBlast;
    /// <summary>
    /// Limits the glue-shot diagnostic to a single message until Reset.
    /// </summary>
    private static bool _glueShotReported;

    /// <summary>
    /// Rebinds a sentry from scratch. Any handler stored under this pointer is unsubscribed and
    /// dropped first, because AttachSentry skips pointers already present and would otherwise keep
    /// the old binding. Its pending shot state is then forgotten and a new ledger window opened
    /// before binding again.
    /// </summary>
    internal static void SetupSentry(SentryGunInstance_Firing_Bullets sentry)
    {
        if (sentry == null)
        {
            return;
        }
        if (SentryEvents.Remove(sentry.Pointer, out var previous))
        {
            // Unsubscribe failures are swallowed so the rebinding still goes ahead.
            try {previous.Sentry.OnBulletFired -= previous.Event;}
            catch {}
        }
        SentryShots.Forget(sentry.Pointer);
        Ledger.BeginSentryWindow(sentry.Pointer);
        AttachSentry(sentry);
    }

    internal static void CreditMineCoreReady(MineDeployerInstance_Detonate_Explosive? explosion)
    {
        // The mine instance is looked up on the same GameObject as the explosion component; a null
        // explosion passes null, which CreditMineInstanceSpawn ignores.
        try {CreditMineInstanceSpawn(explosion?.GetComponent<MineDeployerInstance>());}
        catch (Exception error) {CombatTracker.LogToolError("mine core setup", error);}
    }

    internal static void AttachSentry(SentryGunInstance_Firing_Bullets? sentry)
    {
        try
        {
            // One binding per pointer, so repeated calls never stack a second handler on the same
            // turret.
            if (sentry == null || SentryEvents.ContainsKey(sentry.Pointer))
            {
                return;
            }
            // The lambda is converted to an Il2Cpp delegate, and this exact object is stored so it
            // can later be removed with -=.
            Il2CppSystem.Action bulletFired = (Action)(() => CreditSentryEvent(sentry));
            sentry.OnBulletFired += bulletFired;
            SentryEvents[sentry.Pointer] = (sentry, bulletFired);
        }
        catch (Exception error) {CombatTracker.LogToolError("sentry event binding", error);}
    }

    /// <summary>
    /// Swaps the active sentry and ToolOwner to this turret and its core's owner for the span of
    /// its firing. The returned scope holds the prior values for EndSentry. A null sentry still
    /// clears both for the span.
    /// </summary>
    internal static SentryScope BeginSentry(SentryGunInstance_Firing_Bullets? sentry)
    {
        var previousOwner = CombatTracker.ToolOwner;
        var previousSentry = _activeSentry;
        AttachSentry(sentry);
        if (sentry != null)
        {
            Ledger.BeginSentryWindow(sentry.Pointer);
        }
        _activeSentry = sentry;
        CombatTracker.ToolOwner = sentry?.m_core?.Owner;
        return new SentryScope(previousOwner, previousSentry);
    }

    /// <summary>
    /// Takes the scope from the matching BeginSentry; restoring rather than clearing keeps an outer
    /// scope intact when scopes nest.
    /// </summary>
    internal static void EndSentry(SentryScope scope)
    {
        CombatTracker.ToolOwner = scope.PreviousOwner;
        _activeSentry = scope.PreviousSentry;
    }

    /// <summary>
    /// Succeeds only inside a sentry scope whose owner's lookup equals owner. The turret pointer
    /// and damage search id it returns are the pair that CreditSentryDamage takes.
    /// </summary>
    internal static bool TryCaptureSentry(ulong owner, out nint turret, out uint searchId)
    {
        if (_activeSentry == null || _activeSentry.Pointer == IntPtr.Zero ||
            CombatTracker.ToolOwner?.Owner?.Lookup != owner)
        {
            turret = IntPtr.Zero;
            searchId = 0;
            return false;
        }
        turret = _activeSentry.Pointer;
        searchId = _activeSentry.m_damageSearchID;
        return true;
    }

    /// <summary>
    /// Opens a per-call token in the shot ledger. Only a damaging shot from a trackable owner is
    /// marked tracked and opens a ledger window. Any count BeginCall reports back is credited here
    /// as the FireBullet source. A null or dead sentry, or any exception, yields a default scope.
    /// </summary>
    internal static SentryShotScope BeginSentryShot(
        SentryGunInstance_Firing_Bullets? sentry,
        bool doDamage)
    {
        try
        {
            if (sentry == null || sentry.Pointer == IntPtr.Zero)
            {
                return default;
            }
            SNet_Player? owner = null;
            bool tracked = doDamage && TryTrackSentry(sentry, out owner);
            if (tracked)
            {
                Ledger.BeginSentryWindow(sentry.Pointer);
            }
            long observed = SentryShots.BeginCall(sentry.Pointer, tracked, out var scope);
            if (observed > 0L)
            {
                CreditSentryShots(sentry, owner!, observed, false);
            }
            return scope;
        }
        catch (Exception error)
        {
            CombatTracker.LogToolError("sentry shot scope", error);
            return default;
        }
    }

    /// <summary>
    /// Pass the scope that BeginSentryShot returned.
    /// </summary>
    internal static void EndSentryShot(SentryShotScope scope)
    {
        try {SentryShots.EndCall(scope);}
        catch (Exception error) {CombatTracker.LogToolError("sentry shot scope", error);}
    }

    /// <summary>
    /// Handler that AttachSentry binds to the native bullet event; it credits only the count that
    /// SentryShots.ObserveEvent returns for this turret.
    /// </summary>
    internal static void CreditSentryEvent(SentryGunInstance_Firing_Bullets? sentry)
    {
        try
        {
            if (sentry == null || !TryTrackSentry(sentry, out var owner))
            {
                return;
            }
            long observed = SentryShots.ObserveEvent(sentry.Pointer);
            if (observed > 0L)
            {
                CreditSentryShots(sentry, owner, observed, true);
            }
        }
        catch (Exception error) {CombatTracker.LogToolError("sentry event", error);}
    }

    /// <summary>
    /// Shots are tracked only on the master and only for an owner that CombatTracker.ShouldTrack
    /// accepts. That owner is the player behind the sentry core's owning agent.
    /// </summary>
    private static bool TryTrackSentry(
        SentryGunInstance_Firing_Bullets sentry,
        out SNet_Player owner)
    {
        owner = null!;
        if (sentry == null || sentry.Pointer == IntPtr.Zero || !SNet.IsMaster)
        {
            return false;
        }
        var candidate = sentry.m_core?.Owner?.Owner;
        if (candidate == null || !CombatTracker.ShouldTrack(candidate))
        {
            return false;
        }
        owner = candidate;
        return true;
    }

    /// <summary>
    /// Credits one shot per observed count; for example, observed 3 adds three shots. The first
    /// credit for each turret also writes one diagnostic naming which path counted it.
    /// </summary>
    private static void CreditSentryShots(
        SentryGunInstance_Firing_Bullets sentry,
        SNet_Player owner,
        long observed,
        bool nativeEvent)
    {
        var impact = CombatTracker.ObservePlayer(owner).Impact;
        for (long index = 0; index < observed; index++)
        {
            impact.CreditSentryShot();
        }
        if (SentryFirstShotReported.Add(sentry.Pointer))
        {
            Plugin.Logger?.LogInfo(
                $"[DIAG] sentry firing counted: turret={sentry.Pointer}, source={(nativeEvent ? "native event without FireBullet scope" : "FireBullet with doDamage")}, searchId={sentry.m_damageSearchID}; each FireBullet call owns its own scope token and its native notification is paired to it, so a stream that drops out no longer swallows the other.");
        }
    }

    /// <summary>
    /// Valid damage is always added, but a hit is counted only when the ledger accepts the (turret,
    /// searchId) pair. For example, two reports of 20 with the same pair give one hit and 40
    /// damage.
    /// </summary>
    internal static void CreditSentryDamage(
        CombatPlayer? player,
        nint turret,
        uint searchId,
        double damage)
    {
        // A null player, a zero turret, and NaN, infinite, zero or negative damage are all
        // dropped.
        if (player == null || turret == IntPtr.Zero ||
            !double.IsFinite(damage) || damage <= 0.0)
        {
            return;
        }
        if (Ledger.TrySentryHit(turret, searchId))
        {
            player.Impact.CreditSentryHit();
        }
        else if (SentryRepeatReported.Add(turret))
        {
            // Repeated pairs log this only once per turret.
            Plugin.Logger?.LogInfo(
                $"[DIAG] sentry damage deduplicated: turret={turret}, searchId={searchId}, damage={damage:0.0}; an identical (turret, searchId) pair already counted as a hit, so this one adds damage but not a hit. If the game reuses one search id per target rather than per bullet, this is what compresses hits.");
        }
        player.Impact.AddSentryDamage(damage);
    }

    /// <summary>
    /// One glue shot per Fire. The projectile is registered to its shooter, so its first contact
    /// and the enemies and doors it glues are credited to them.
    /// </summary>
    internal static void CreditGlueProjectile(
        GlueGunProjectile? projectile,
        Player.PlayerAgent? owner)
    {
        try
        {
            // An explicit owner argument wins over the projectile's own m_owner.
            var shooter = (owner ?? projectile?.m_owner)?.Owner;
            if (projectile == null || projectile.Pointer == IntPtr.Zero ||
                !CombatTracker.ShouldTrack(shooter))
            {
                return;
            }
            // The projectile is registered under the shooter's lookup before the shot is counted.
            Ledger.BeginGlueProjectile(shooter!.Lookup, projectile.Pointer);
            var player = CombatTracker.ObservePlayer(shooter);
            player.Impact.CreditGlueShot();
            // Only the first glue shot after Reset is logged.
            if (!_glueShotReported)
            {
                _glueShotReported = true;
                Plugin.Logger?.LogInfo(
                    $"[DIAG] glue shot counted: player={player.Name}, projectile={projectile.Pointer}; its first enemy or door contact is its hit, and each enemy it glues counts once per player.");
            }
        }
        catch (Exception error) {CombatTracker.LogToolError("glue shot", error);}
    }

    /// <summary>
    /// Registers a mine no spawn callback named - one placed on another machine, or one whose
    /// callback was missed - under its core's owner. It is a deployment only when that owner's
    /// class tool is a mine deployer that is not consumable; otherwise it is kept as carried in, so
    /// its trigger and blast still find their owner. A mine already registered only gains its core
    /// as an alias.
    /// </summary>
    internal static void CreditMineInstanceSpawn(MineDeployerInstance? mine)
    {
        try
        {
            if (mine == null || mine.Pointer == IntPtr.Zero)
            {
                return;
            }
            // The core is reached through the detonation component cast to the explosive type, and
            // it may be null.
            var core = mine.m_detonationComp?.TryCast<
                MineDeployerInstance_Detonate_Explosive>()?.m_core;
            // For a mine already known, only the core is added as an alias under the known owner,
            // with the carried-in flag set so it is not counted again.
            if (Ledger.TryGetMineOwner(mine.Pointer, out ulong known))
            {
                if (core != null)
                {
                    Ledger.TryDeployMine(mine.Pointer, core.Pointer, known, true);
                }
                return;
            }
            var coreOwner = core?.Owner?.Owner;
            if (coreOwner == null)
            {
                LogMineDiagnostic(
                    $"mine instance has no core owner: item={mine.Pointer}; core={(core == null ? "missing" : core.Pointer.ToString())}");
                return;
            }
            if (!CombatTracker.ShouldTrack(coreOwner))
            {
                return;
            }
            // Deployment versus carried-in is judged from whatever item the owner holds in the
            // GearClass slot right now.
            var tool = CombatTracker.SlotItem(coreOwner, InventorySlot.GearClass)?.TryCast<MineDeployerFirstPerson>();
            // core is non-null here, since coreOwner was read through it.
            RegisterMine(
                mine,
                core!.Pointer,
                coreOwner,
                "instance spawn",
                null,
                coreOwner,
                tool != null && !tool.m_isConsumable);
        }
        catch (Exception error) {CombatTracker.LogToolError("mine instance spawn", error);}
    }

    internal static void CreditGlueContact(
        Dam_EnemyDamageBase? enemy,
        GlueGunProjectile? projectile)
    {
        try
        {
            // Both the enemy's agent and the projectile's shooter must exist.
            if (enemy?.Owner == null || projectile?.m_owner?.Owner == null)
            {
                return;
            }
            var owner = projectile.m_owner.Owner;
            if (!CombatTracker.ShouldTrack(owner))
            {
                return;
            }
            // The ledger reports Hit when this is the projectile's hit and NewEnemy when this
            // player has not glued this enemy before.
            var credit = Ledger.RecordGlueContact(
                owner.Lookup,
                projectile.Pointer,
                enemy.Owner.Pointer);
            // With neither flag set there is nothing to credit, and the player is not observed.
            if (!credit.Hit && !credit.NewEnemy)
            {
                return;
            }
            var player = CombatTracker.ObservePlayer(owner);
            // A single contact may credit both a hit and a glued enemy.
            if (credit.Hit)
            {
                player.Impact.CreditGlueHit();
            }
            if (credit.NewEnemy)
            {
                player.Impact.CreditGluedEnemy();
            }
        }
        catch (Exception error)
        {
            CombatTracker.LogToolError("glue contact", error);
        }
    }

    internal static void CreditGlueDoorApplication(
        LevelGeneration.LG_WeakDoorBladeDamage? blade,
        GlueGunProjectile? projectile)
    {
        try
        {
            var owner = projectile?.m_owner?.Owner;
            if (blade == null || !CombatTracker.ShouldTrack(owner))
            {
                return;
            }
            // Stops when the ledger declines to register this door blade for the projectile and
            // owner.
            if (!Ledger.TryRegisterGlueDoor(
                blade.Pointer,
                projectile!.Pointer,
                owner!.Lookup))
            {
                return;
            }
            var player = CombatTracker.ObservePlayer(owner);
            // A hit is credited only if the ledger grants one for this projectile.
            if (Ledger.TryGlueHit(owner.Lookup, projectile.Pointer))
            {
                player.Impact.CreditGlueHit();
            }
        }
        catch (Exception error)
        {
            CombatTracker.LogToolError("glue door application", error);
        }
    }

    internal static void ForgetGlueDoor(
        LevelGeneration.LG_WeakDoorBladeDamage? blade)
    {
        // A null blade is passed as IntPtr.Zero and left for the ledger to handle; the two Forget
        // methods below do the same.
        try {Ledger.ForgetGlueDoor(blade?.Pointer ?? IntPtr.Zero);}
        catch (Exception error) {CombatTracker.LogToolError("glue door clear", error);}
    }

    internal static void ForgetGlueProjectile(GlueGunProjectile? projectile)
    {
        try {Ledger.ForgetGlueProjectile(projectile?.Pointer ?? IntPtr.Zero);}
        catch (Exception error)
        {CombatTracker.LogToolError("glue projectile cleanup", error);}
    }

    internal static void ForgetGluedEnemy(Enemies.EnemyAgent? enemy)
    {
        try {Ledger.ForgetGluedEnemy(enemy?.Pointer ?? IntPtr.Zero);}
        catch (Exception error) {CombatTracker.LogToolError("glued enemy pointer reuse", error);}
    }

    /// <summary>
    /// Samples an enemy striking a glued door. The source must be an EnemyAgent, the blade's glue
    /// volume must be above 0, and the door must have a registered glue owner. The frame count and
    /// the blade's TempSearchID go into the sample so that CreditGlueDoorHit can hand them to the
    /// ledger in a later call. Anything else returns a default sample.
    /// </summary>
    internal static GlueDoorHitSample CaptureGlueDoorHit(
        LevelGeneration.LG_WeakDoorBladeDamage? blade,
        Agents.Agent? source)
    {
        try
        {
            var attacker = source?.TryCast<Enemies.EnemyAgent>();
            if (blade == null || attacker == null ||
                blade.GetAttachedGlueVolume() <= 0f)
            {
                return default;
            }
            var door = blade.Pointer;
            if (!Ledger.TryGetGlueDoorOwner(door, out var owner))
            {
                return default;
            }
            return new GlueDoorHitSample(
                door,
                attacker.Pointer,
                blade.TempSearchID,
                Time.frameCount,
                owner);
        }
        catch (Exception error)
        {
            CombatTracker.LogToolError("glued door hit capture", error);
            return default;
        }
    }

    internal static void CreditGlueDoorHit(GlueDoorHitSample sample)
    {
        try
        {
            // Default samples from a rejected or failed capture are skipped.
            if (sample.IsValid)
            {
                Ledger.TryGlueDoorHit(
                    sample.Door,
                    sample.Attacker,
                    sample.SearchId,
                    sample.Frame);
            }
        }
        catch (Exception error) {CombatTracker.LogToolError("glued door hit", error);}
    }

    /// <summary>
    /// Handles the spawn callback for a placed mine. The placing agent's player wins over the core
    /// owner, and only a non-consumable deployer counts as a deployment. Each early exit writes a
    /// diagnostic, subject to the budget.
    /// </summary>
    internal static void CreditMineDeployment(
        MineDeployerFirstPerson? deployer,
        ISyncedItem? item,
        Player.PlayerAgent? sourceAgent)
    {
        try
        {
            if (deployer == null || item == null)
            {
                LogMineDiagnostic(
                    $"mine spawn callback missing argument: deployer={deployer != null}; item={item != null}");
                return;
            }
            var mine = item.TryCast<MineDeployerInstance>();
            if (mine == null)
            {
                LogMineDiagnostic("mine spawn callback item is not MineDeployerInstance");
                return;
            }
            var explosion = mine.m_detonationComp?.TryCast<
                MineDeployerInstance_Detonate_Explosive>();
            var core = explosion?.m_core;
            var placer = sourceAgent?.Owner;
            var coreOwner = core?.Owner?.Owner;
            bool countsAsDeployment = !deployer.m_isConsumable;
            var owner = placer ?? coreOwner;
            if (owner == null)
            {
                LogMineDiagnostic(
                    $"mine placement callback has no owner: sourceAgent={sourceAgent != null}; item={mine.Pointer}");
                return;
            }
            if (!CombatTracker.ShouldTrack(owner))
            {
                LogMineDiagnostic(
                    $"mine placement callback not tracked on this peer: owner={owner.Lookup}; master={SNet.IsMaster}; local={owner.IsLocal}");
                return;
            }
            RegisterMine(
                mine,
                core?.Pointer ?? IntPtr.Zero,
                owner,
                "spawn callback",
                placer,
                coreOwner,
                countsAsDeployment);
        }
        catch (Exception error)
        {
            CombatTracker.LogToolError("mine deployment callback", error);
        }
    }

    /// <summary>
    /// Writes a diagnostic only; it credits nothing.
    /// </summary>
    internal static void ReportMinePlaceAction(MineDeployerFirstPerson? deployer)
    {
        try
        {
            if (deployer == null)
            {
                return;
            }
            var owner = deployer.Owner?.Owner;
            LogMineDiagnostic(
                $"MineDeployerFirstPerson.PlaceMine called: owner={owner?.Lookup ?? 0}; consumable={deployer.m_isConsumable}; toolCategory={CombatTracker.GearCategoryOf(deployer)}");
        }
        catch (Exception error) {CombatTracker.LogToolError("mine placement action", error);}
    }

    /// <summary>
    /// The ledger receives carried-in as the inverse of countsAsDeployment. The deployment count
    /// rises only when the ledger reports the mine as counted, and the outcome is logged either
    /// way.
    /// </summary>
    private static bool RegisterMine(
        MineDeployerInstance mine,
        nint corePointer,
        SNet_Player owner,
        string source,
        SNet_Player? sourceOwner,
        SNet_Player? coreOwner,
        bool countsAsDeployment = true)
    {
        bool counted = Ledger.TryDeployMine(
            mine.Pointer,
            corePointer,
            owner.Lookup,
            !countsAsDeployment);
        if (counted)
        {
            CombatTracker.ObservePlayer(owner).Impact.CreditMineDeployment();
        }
        LogMineDiagnostic(
            $"mine placement: source={source}; counted={counted}; owner={owner.Lookup}; sourceOwner={sourceOwner?.Lookup ?? 0}; coreOwner={coreOwner?.Lookup ?? 0}; item={mine.Pointer}; core={(corePointer == IntPtr.Zero ? "missing" : corePointer.ToString())}; carriedIn={!countsAsDeployment}");
        return counted;
    }

    /// <summary>
    /// Credits the pickup to whichever owner the ledger returns for this mine. TryPlayer may create
    /// the player's entry from the network list.
    /// </summary>
    internal static void CreditMinePickup(MineDeployerInstance? mine)
    {
        try
        {
            if (mine == null || !Ledger.TryRecoverMine(mine.Pointer,
                out ulong owner))
            {
                return;
            }
            if (TryPlayer(owner, out var player))
            {
                player.Impact.CreditMinePickup();
            }
        }
        catch (Exception error) {CombatTracker.LogToolError("mine recovery", error);}
    }

    internal static void CreditMineTrigger(MineDeployerInstance? mine)
    {
        try
        {
            // Registering the mine first lets one whose spawn went unrecorded still find its owner
            // before the trigger lookup.
            if (mine != null)
            {
                CreditMineInstanceSpawn(mine);
            }
            if (mine == null || !Ledger.TryTriggerMine(mine.Pointer,
                out ulong owner))
            {
                return;
            }
            if (!TryPlayer(owner, out var player))
            {
                return;
            }
            player.Impact.CreditMineTrigger();
            // A trigger also records the owner as an attacker, with the class slot passed to
            // NoteAttack.
            CombatTracker.NoteAttack(owner, (int)InventorySlot.GearClass);
        }
        catch (Exception error) {CombatTracker.LogToolError("mine trigger", error);}
    }

    /// <summary>
    /// Saves the three blast fields, marks a blast active with no owner, then resolves the owner.
    /// Without a core, only a registered instance supplies an owner. With a core, the core key is
    /// tried before the mine key, and an unmapped blast falls back to the core owner's lookup and
    /// is not counted as equipment. For example, with the core unmapped and the mine mapped to 7
    /// and counted: owner 7, equipment true, trigger credited on the mine key.
    /// </summary>
    internal static MineBlastScope BeginMineBlast(
        MineDeployerInstance_Detonate_Explosive? explosion)
    {
        var scope = new MineBlastScope(
            _activeMineBlastOwner,
            _activeMineBlast,
            _activeEquipmentMineBlast);
        // These are set before the try, so the blast stays marked active even if resolution
        // throws; EndMineBlast undoes them.
        _activeMineBlast = true;
        _activeMineBlastOwner = 0;
        _activeEquipmentMineBlast = false;
        try
        {
            var mine = explosion?.GetComponent<MineDeployerInstance>();
            if (mine != null)
            {
                CreditMineInstanceSpawn(mine);
            }
            var core = explosion?.m_core;
            if (core == null)
            {
                if (mine != null && Ledger.TryGetMineOwner(mine.Pointer, out ulong instanceOwner))
                {
                    _activeMineBlastOwner = instanceOwner;
                    _activeEquipmentMineBlast = Ledger.IsCountedMine(mine.Pointer);
                    if (Ledger.TryTriggerMine(mine.Pointer, out ulong instanceTriggered) &&
                        TryPlayer(instanceTriggered, out var instancePlayer))
                    {
                        instancePlayer.Impact.CreditMineTrigger();
                    }
                }
                else
                {
                    LogMineDiagnostic("mine blast has no core or registered placer; recent-attacker fallback suppressed");
                }
                // This early return still hands back the saved scope.
                return scope;
            }
            bool hasMapping = Ledger.TryGetMineOwner(core.Pointer, out ulong ledgerOwner);
            if (!hasMapping && mine != null)
            {
                hasMapping = Ledger.TryGetMineOwner(mine.Pointer, out ledgerOwner);
            }
            // The blast counts as equipment when it is mapped and either its core key or its
            // instance key is a counted mine.
            bool counted = hasMapping && (
                Ledger.IsCountedMine(core.Pointer) ||
                mine != null && Ledger.IsCountedMine(mine.Pointer));
            _activeMineBlastOwner = hasMapping ? ledgerOwner : core.Owner?.Owner?.Lookup ?? 0;
            _activeEquipmentMineBlast = counted;
            // The trigger is keyed by the instance when one exists, otherwise by the core.
            var key = mine?.Pointer ?? core.Pointer;
            if (counted && Ledger.TryTriggerMine(key, out ulong triggered) &&
                TryPlayer(triggered, out var player))
            {
                player.Impact.CreditMineTrigger();
            }
            LogMineDiagnostic($"mine blast owner: core={core.Pointer}; coreOwner={core.Owner?.Owner?.Lookup ?? 0}; ledgerOwner={ledgerOwner}; resolved={_activeMineBlastOwner}; equipment={_activeEquipmentMineBlast}; tracked={hasMapping}");
        }
        catch (Exception error) {CombatTracker.LogToolError("mine blast attribution", error);}
        return scope;
    }

    /// <summary>
    /// Restores the state saved by the matching BeginMineBlast.
    /// </summary>
    internal static void EndMineBlast(MineBlastScope scope)
    {
        _activeMineBlastOwner = scope.PreviousOwner;
        _activeMineBlast = scope.PreviousMineBlast;
        _activeEquipmentMineBlast = scope.PreviousEquipmentMineBlast;
    }

    /// <summary>
    /// Meant to be read while a blast scope is open; 0 when no owner resolved.
    /// </summary>
    internal static ulong ActiveMineBlastOwner
    {
        get {return _activeMineBlastOwner;}
    }

    internal static bool IsMineBlastActive
    {
        get {return _activeMineBlast;}
    }

    internal static bool IsEquipmentMineBlast
    {
        get {return _activeEquipmentMineBlast;}
    }

    internal static void ForgetMine(MineDeployerInstance? mine)
    {
        if (mine != null)
        {
            Ledger.ForgetMine(mine.Pointer);
        }
    }

    internal static void CreditMineDamage(ulong ownerLookup, double damage)
    {
        // Lookup 0, which BeginMineBlast uses for no owner, is ignored, as is non-positive damage.
        if (ownerLookup != 0 && damage > 0.0 &&
            TryPlayer(ownerLookup, out var player))
        {
            player.Impact.AddMineDamage(damage);
        }
    }

    internal static void ObserveFriendlyDamage(ulong attacker, ulong victim)
    {
        // Stamps the damage with Time.time so that a later down can be checked against the
        // attribution window.
        FriendlyFire.ObserveDamage(attacker, victim, Time.time);
    }

    internal static void ClearFriendlyDamage(ulong victim)
    {
        FriendlyFire.ForgetVictim(victim);
    }

    internal static bool TryCreditFriendlyFireDown(
        ulong victim,
        bool aliveBefore,
        bool aliveAfter,
        out ulong attacker)
    {
        // Asks the ledger for this victim's attacker with the current time and the 3-second
        // window. FriendlyFireRule then decides, from the alive states before and after, whether
        // the down counts. attacker stays set from TryTake even when the rule refuses.
        if (!FriendlyFire.TryTake(victim, Time.time, FriendlyFireAttributionSeconds, out attacker))
        {
            return false;
        }
        return FriendlyFireRule.ShouldCreditDeath(attacker, victim, aliveBefore, aliveAfter);
    }

    /// <summary>
    /// Returns every static to its starting state. Bound sentry delegates are unsubscribed before
    /// the table is cleared, and each failure is swallowed so the rest still detach.
    /// </summary>
    internal static void Reset()
    {
        Ledger.Clear();
        foreach (var hooked in SentryEvents.Values)
        {
            try {hooked.Sentry.OnBulletFired -= hooked.Event;}
            catch {}
        }
        SentryEvents.Clear();
        SentryShots.Clear();
        SentryFirstShotReported.Clear();
        SentryRepeatReported.Clear();
        _glueShotReported = false;
        _activeSentry = null;
        _activeMineBlastOwner = 0;
        _activeMineBlast = false;
        _activeEquipmentMineBlast = false;
        // Matches the field initializer of 32.
        _mineDiagnosticBudget = 32;
        FriendlyFire.Clear();
        CombatTracker.ToolOwner = null;
    }

    /// <summary>
    /// Each message spends one unit of the budget; at 0, mine diagnostics stay silent until Reset.
    /// </summary>
    private static void LogMineDiagnostic(string message)
    {
        if (_mineDiagnosticBudget <= 0)
        {
            return;
        }
        _mineDiagnosticBudget--;
        Plugin.Logger?.LogInfo($"[DIAG] {message}");
    }

    /// <summary>
    /// Prefers an entry already in the store. Otherwise a network player that ShouldTrack accepts
    /// is observed to obtain its entry.
    /// </summary>
    private static bool TryPlayer(ulong lookup, out CombatPlayer player)
    {
        if (CombatTracker.Store.TryGet(lookup, out player!) && player != null)
        {
            return true;
        }
        if (SNet.TryGetPlayer(lookup, out var netPlayer) && CombatTracker.ShouldTrack(netPlayer))
        {
            player = CombatTracker.ObservePlayer(netPlayer)!;
            return player != null;
        }
        player = null!;
        return false;
    }

    private static readonly ToolImpactLedger Ledger = new();
    private static int _mineDiagnosticBudget = 32;
    private static readonly SentryShotLedger SentryShots = new();
    /// <summary>
    /// Each bound sentry together with the delegate object it was given, which is needed to
    /// unsubscribe it.
    /// </summary>
    private static readonly Dictionary<IntPtr, (SentryGunInstance_Firing_Bullets Sentry, Il2CppSystem.Action Event)>
        SentryEvents = [];
    /// <summary>
    /// Turrets that have already logged a deduplicated-damage diagnostic.
    /// </summary>
    private static readonly HashSet<IntPtr> SentryRepeatReported = [];
    /// <summary>
    /// Turrets that have already logged their first counted shot.
    /// </summary>
    private static readonly HashSet<IntPtr> SentryFirstShotReported = [];
    private static readonly FriendlyFireAttributionLedger FriendlyFire = new();
    /// <summary>
    /// Window in seconds passed to FriendlyFire.TryTake together with the current Time.time.
    /// </summary>
    private const double FriendlyFireAttributionSeconds = 3.0;
}
