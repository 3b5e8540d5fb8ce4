using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using EWC.API;
using EWC.CustomWeapon;
using EWC.CustomWeapon.Properties;
using EWC.CustomWeapon.Structs;
using EWC.CustomWeapon.Enums;
using EWC.CustomWeapon.Properties.Traits.CustomProjectile;
using EWC.CustomWeapon.Properties.Traits.CustomProjectile.Components;
using EWC.Utils;
using Enemies;
using Gear;
using SNetwork;
using UnityEngine;

namespace SelroTra.GTFOCombatPanel;

/// <summary>
/// Extra Weapon Customization counts its own shots, pellets and hits, because most modded weapons
/// fire without ever engaging the base game's ray and sentry accounting. Folding that reported delta
/// into the row as well would count the same work twice, so EWC is reconciled into the row instead of
/// feeding it. EWC's types are only touched behind non-inlined frames once EWC is known to be loaded,
/// so the mod loads fine without it.
/// </summary>
internal static class EwcBridge
{
    internal const string PluginGuid = "Dinorush.ExtraWeaponCustomization";
    internal static readonly bool Present;

    static EwcBridge()
    {
        try
        {
            // Presence is decided once, in the static constructor, so every later check is a plain
            // field read and Subscribe runs at most once per session.
            Present = IL2CPPChainloader.Instance != null && IL2CPPChainloader.Instance.Plugins.ContainsKey(PluginGuid);
            if (Present) Subscribe();
        }
        catch (Exception error)
        {
            // Any failure while arming leaves the bridge inert, so every entry point returns early
            // as if EWC were absent.
            Present = false;
            Plugin.Logger?.LogWarning("EWC is installed but its bridge could not be armed, so the mod runs exactly as it does without EWC and its weapons are measured from this machine's own rays: " + error.Message);
        }
    }

    /// <summary>
    /// Rows are keyed by player lookup, then by inventory slot; a missing entry reads as an empty,
    /// unknown row.
    /// </summary>
    private static readonly Dictionary<ulong, Dictionary<int, Row>> Rows = new();

    /// <summary>
    /// One weapon's place in the level. Everything needed to apply a late answer is kept, because a
    /// weapon's first shot and its first report do not arrive together.
    /// </summary>
    private struct Row
    {
        public bool Known;
        public bool FullShot;
        public AccuracyCounts Applied;
        public AccuracyCounts Observed;
    }

    private static bool _logged;

    /// <summary>True when this weapon is one that Extra Weapon Customization has replaced.</summary>
    internal static bool IsEwcWeapon(BulletWeapon weapon)
    {
        return Present && HasComponent(weapon);
    }

    // Kept behind its own frame so that EWC's types are only resolved once EWC is known to be present;
    // any failure to resolve them reads as "not an EWC weapon".
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool HasComponent(BulletWeapon weapon)
    {
        try
        {
            return weapon != null && weapon.GetComponent<CustomWeaponComponent>() != null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Called as the level is built, so a row builds from the mod's own numbers again and not from the last level's.</summary>
    internal static void ResetExpedition()
    {
        // Cleared per level so EWC's cumulative totals and this machine's observations from the
        // previous level are not reconciled against the new one.
        Rows.Clear();
    }

    /// <summary>
    /// A shot, counted from where it left. Held until EWC reports its own accounting for the weapon;
    /// applied on the spot as a stand-in only while EWC has not reported the weapon.
    /// </summary>
    internal static void NoteShot(ulong lookup, int slot)
    {
        // A zero lookup or a negative slot marks an unresolved owner or weapon and is dropped
        // rather than stored.
        if (!Present || lookup == 0 || slot < 0) return;
        try
        {
            Row row = Find(lookup, slot);
            // Row is a struct, so the changed copy must be stored back for the count to persist.
            row.Observed = new AccuracyCounts(row.Observed.Fired + 1, row.Observed.Hits, row.Observed.Weak);
            Store(lookup, slot, row);
            Apply(lookup, slot, row, true);
        }
        catch (Exception error)
        {
            WarnOnce("an EWC shot could not be held for its weapon row", error);
        }
    }

    /// <summary>A shot EWC reported on itself, not counted from the muzzle. EWC's note is held as the stand-in and overwritten the moment its own accounting arrives.</summary>
    private static void ObserveShot(Player.PlayerAgent agent, CustomWeaponComponent cwc)
    {
        int slot = SlotOf(cwc);
        SNet_Player owner = agent == null ? null : agent.Owner;
        // Shots from players the tracker does not follow are dropped before any row is created.
        if (owner == null || slot < 0 || !CombatTracker.ShouldTrack(owner)) return;
        NoteShot(owner.Lookup, slot);
    }

    /// <summary>
    /// A projectile that reached something. Only a hit on an enemy that <see cref="CountsAsEnemyHit"/>
    /// accepts is counted, so a projectile landing on a static body or on a corpse does not fill a row
    /// out with hits.
    /// </summary>
    private static void ObserveHit(CustomWeaponComponent cwc, IDamageable target)
    {
        int slot = SlotOf(cwc);
        SNet_Player owner = cwc == null || cwc.Owner == null || cwc.Owner.Player == null ? null : cwc.Owner.Player.Owner;
        if (owner == null || slot < 0 || !CombatTracker.ShouldTrack(owner)) return;
        // Hits on static bodies, corpses or non-enemies are dropped here, after the owner checks
        // and before the row is touched.
        if (!CountsAsEnemyHit(target)) return;
        NoteHit(owner.Lookup, slot, false);
    }

    private static readonly HashSet<ulong> FallbackReported = new();

    /// <summary>
    /// Subscribed once, and only when EWC is actually installed - the guard is checked before any of
    /// this method's type references can be resolved - and for the whole session.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Subscribe()
    {
        try
        {
            AccuracyAPI.OnAccuracyUpdate += OnAccuracy;

            FireShotAPI.PreShotFired += (data, _, _) =>
            {
                try { ObserveShot(data?.owner, data?.shotInfo?.CWC); }
                catch (Exception error) { WarnOnce("an EWC shot could not be read", error); }
            };

            ProjectileAPI.OnProjectileHit += (projectile, damageable) =>
            {
                try { ObserveHit(projectile == null || projectile.Settings == null ? null : projectile.Settings.CWC, damageable); }
                catch (Exception error) { WarnOnce("an EWC projectile hit could not be read", error); }
            };

            DamageAPI.PreLocalDOTDamage += (damage, _, limb, source, cwc) =>
            {
                try
                {
                    if (source == null) return;
                    SNet_Player owner = source.Owner;
                    if (owner == null || !CombatTracker.ShouldTrack(owner)) return;
                    // Damage is capped at the limb's remaining health, never below zero, so
                    // overkill is not counted: 40 damage against a limb with 15 health records 15;
                    // with no limb base the full damage is kept.
                    float at = limb == null || limb.m_base == null ? damage : Math.Min(damage, Math.Max(0f, limb.m_base.Health));
                    // The slot is taken from the weapon component passed with the event, not from
                    // the owner's wielded item.
                    CombatTracker.NoteEwcDamage(owner.Lookup, (byte)cwc.slot, at);
                }
                catch (Exception error) { WarnOnce("an EWC DOT damage event could not be read", error); }
            };

            DamageAPI.PreLocalExplosiveDamage += (damage, _, limb, source, cwc) =>
            {
                try
                {
                    if (source == null) return;
                    SNet_Player owner = source.Owner;
                    if (owner == null || !CombatTracker.ShouldTrack(owner)) return;
                    float by = limb == null || limb.m_base == null ? damage : Math.Min(damage, Math.Max(0f, limb.m_base.Health));
                    CombatTracker.NoteEwcDamage(owner.Lookup, (byte)cwc.slot, by);
                }
                catch (Exception error) { WarnOnce("an EWC explosive damage event could not be read", error); }
            };

            DamageAPI.PreLocalShrapnelDamage += (damage, _, limb, source, cwc) =>
            {
                try
                {
                    if (source == null) return;
                    SNet_Player owner = source.Owner;
                    if (owner == null || !CombatTracker.ShouldTrack(owner)) return;
                    float @do = limb == null || limb.m_base == null ? damage : Math.Min(damage, Math.Max(0f, limb.m_base.Health));
                    CombatTracker.NoteEwcDamage(owner.Lookup, (byte)cwc.slot, @do);
                }
                catch (Exception error) { WarnOnce("an EWC shrapnel damage event could not be read", error); }
            };

            Plugin.Logger.LogInfo("[DIAG] EWC found: its weapons are measured by ExtraWeaponCustomization's own accuracy API, plus the three streams that API does not cover - FireShotAPI for the shots of weapons it never reports, ProjectileAPI for their hits, and DamageAPI's local DOT / explosive / shrapnel events for damage that never travels the bullet path. A weapon with none of them counted used to sit at 0/0/0 while it was being fired.");
        }
        catch (Exception error)
        {
            Plugin.Logger.LogWarning("EWC is installed but its streams could not all be subscribed, so the weapons they carry stay unmeasured: " + error.Message);
        }
    }

    /// <summary>Fills a gun row from this machine's own observation while EWC has not reported the weapon yet; EWC's own accounting takes over once it does.</summary>
    private static void Apply(ulong lookup, int slot, Row row, bool fromShot)
    {
        if (row.Known) return;
        // A weapon's first observed shot alone does not fill the row; the estimate starts from the
        // second shot, while hits and batched observations apply at once.
        if (fromShot && row.Observed.Fired < 2) return;
        // Only slots 1 and 2 are filled from observation, matching the two gun slots that
        // OnAccuracy reconciles.
        if (slot != 1 && slot != 2) return;
        // The handover is computed against what was already applied, so each call writes only the
        // increase; an empty result means nothing new to add.
        AccuracyCounts counts = EwcReconcile.FallbackHandover(false, row.Applied, row.Observed);
        if (EwcReconcile.IsEmpty(counts)) return;
        if (!SNet.TryGetPlayer(lookup, out SNet_Player source) || source == null) return;
        if (!CombatTracker.ShouldTrack(source)) return;
        // Applied records the resolved total rather than the delta, so the next call's handover
        // subtracts from it and observations are never added twice.
        row.Applied = EwcReconcile.Resolve(new AccuracyCounts(0, 0, 0), row.Observed, out _);
        Store(lookup, slot, row);
        CombatPlayer player = CombatTracker.ObservePlayer(source);
        WeaponCombatStats weapon = CombatTracker.ResolveWeapon(player, source, (Player.InventorySlot)(byte)slot, null, 0u);
        player.AdjustAccuracy(weapon, counts.Fired, counts.Hits, counts.Weak, true);
        // The key packs lookup and slot into one value so the diagnostic is logged once per player
        // and weapon; slot values stay well under 16 here, since only 1 and 2 reach this line.
        if (FallbackReported.Add(lookup * 16 + (ulong)slot))
            Plugin.Logger.LogInfo($"[DIAG] EWC weapon filled from this machine's own observation: player={player.Name}, slot={slot}, row now {row.Applied.Fired} fired / {row.Applied.Hits} hit / {row.Applied.Weak} weak, marked as an estimate; EWC has never reported this weapon, and its own cumulative totals take over the moment it does.");
    }

    /// <summary>
    /// Whether what the weapon struck counts as an enemy hit, judged by <see cref="EwcReconcile.ProjectileHitCounts"/>
    /// from whether it is an enemy, whether that enemy still has an owner, and whether it is static.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool CountsAsEnemyHit(IDamageable damageable)
    {
        try
        {
            // The damageable is handled as an IL2CPP object so TryCast can test its runtime type;
            // a failed cast yields null rather than throwing.
            Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase cpp = damageable;
            if (cpp == null) return false;
            Dam_EnemyDamageBase enemy = cpp.TryCast<Dam_EnemyDamageBase>();
            bool isEnemy = enemy != null;
            bool isStatic = cpp.TryCast<Dam_StaticEnemyDamage>() != null;
            // An enemy without an owner is treated as no longer alive, so projectiles landing on
            // corpses are not counted.
            bool isAlive = isEnemy && enemy.Owner != null;
            return EwcReconcile.ProjectileHitCounts(isEnemy, isAlive, isStatic);
        }
        catch { return false; }
    }

    /// <summary>The inventory slot of an EWC weapon, through the type chain this mod reads the game with.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int SlotOf(CustomWeaponComponent cwc)
    {
        // The slot is read through a byte so the enum becomes its small numeric value; -1 means no
        // weapon could be resolved and callers skip it.
        try { return cwc == null || cwc.Weapon == null ? -1 : (byte)cwc.Weapon.InventorySlot; }
        catch { return -1; }
    }

    private static void WarnOnce(string what, Exception error)
    {
        // Logging is itself guarded so a failing logger cannot throw out of an event handler.
        try { Plugin.Logger.LogWarning(what + ": " + error.Message); }
        catch { }
    }

    /// <summary>
    /// One weapon's hit, observed on this machine. It is held in the weapon's row and reconciled with
    /// EWC's own accuracy once that arrives.
    /// </summary>
    internal static void NoteHit(ulong lookup, int slot, bool weakspot)
    {
        if (!Present || lookup == 0 || slot < 0) return;
        try
        {
            Row row = Find(lookup, slot);
            row.Observed = new AccuracyCounts(row.Observed.Fired, row.Observed.Hits + 1, row.Observed.Weak + (weakspot ? 1 : 0));
            Store(lookup, slot, row);
            Apply(lookup, slot, row, false);
        }
        catch (Exception error)
        {
            Plugin.Logger.LogWarning("an EWC hit could not be held for its weapon row: " + error.Message);
        }
    }

    /// <summary>Shots, hits and weak hits this machine observed for an EWC weapon in one go; negative parts are ignored.</summary>
    internal static void NoteObserved(ulong lookup, int slot, int fired, int hits, int weak)
    {
        if (!Present || lookup == 0 || slot < 0) return;
        // A call with no positive part leaves the row untouched, so no empty row is created.
        if (fired <= 0 && hits <= 0 && weak <= 0) return;
        try
        {
            Row row = Find(lookup, slot);
            row.Observed = new AccuracyCounts(row.Observed.Fired + Math.Max(0, fired), row.Observed.Hits + Math.Max(0, hits), row.Observed.Weak + Math.Max(0, weak));
            Store(lookup, slot, row);
            Apply(lookup, slot, row, false);
        }
        catch (Exception error)
        {
            WarnOnce("an EWC weapon's own pellets could not be held for its row", error);
        }
    }

    /// <summary>Whether a report has already decided this weapon's row, so a hit the machine saw first still reaches it.</summary>
    internal static bool HasReports(ulong lookup, int slot)
    {
        // Reading through Find never creates a row, so asking about an unseen weapon leaves the
        // table unchanged.
        return Present && lookup != 0 && slot >= 0 && Find(lookup, slot).Known;
    }

    /// <summary>EWC's counting stream: its cumulative totals for a weapon, reconciled into that weapon's row.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void OnAccuracy(EWC.API.Accuracy.WeaponAccuracy accuracy, EWC.API.Accuracy.WeaponDelta delta)
    {
        if (accuracy == null) return;
        try
        {
            // The slot is read as a byte so it matches the integer slot keys the other paths store
            // under.
            int slot = (byte)accuracy.Slot;
            Player.PlayerAgent parent = accuracy.ParentStats == null ? null : accuracy.ParentStats.Owner;
            SNet_Player owner = parent == null ? null : parent.Owner;
            LogRaw(owner, slot, accuracy, delta);
            if (owner == null || !CombatTracker.ShouldTrack(owner)) return;
            // Only the two gun slots are reconciled here.
            if (accuracy.Slot != Player.InventorySlot.GearStandard && accuracy.Slot != Player.InventorySlot.GearSpecial) return;
            Row row = Find(owner.Lookup, slot);
            // The choice between pellet and whole-shot counts is remembered in the row, so a
            // weapon stays on one level once reported and totals from the two levels are not
            // mixed.
            bool full = EwcReconcile.PreferFullShot(accuracy.Shots.Count, accuracy.FullShots.Count, row.Known, row.FullShot);
            EWC.API.Accuracy.StatInfo chosen = full ? accuracy.FullShots : accuracy.Shots;
            // EWC's totals are cumulative, so the target is a full total and only the difference
            // from what was already applied is written to the panel; this keeps a replayed or
            // repeated update from adding its counts again.
            AccuracyCounts target = EwcReconcile.Resolve(new AccuracyCounts(chosen.Count, chosen.Hits, chosen.Crits), row.Observed, out bool hitsInferred);
            AccuracyCounts written = EwcReconcile.Delta(row.Applied, target);
            // Once Known is set, Apply returns at once, so this machine's estimate stops growing
            // and EWC's numbers own the row from here on.
            row.Known = true;
            row.FullShot = full;
            row.Applied = target;
            // The row is stored before the empty check so Known, FullShot and Applied are kept
            // even when the update changes no counts.
            Store(owner.Lookup, slot, row);
            // An update that changes nothing against what the row already holds is skipped.
            if (EwcReconcile.IsEmpty(written)) return;
            CombatPlayer player = CombatTracker.ObservePlayer(owner);
            WeaponCombatStats weapon = CombatTracker.ResolveWeapon(player, owner, accuracy.Slot, null, 0u);
            player.AdjustAccuracy(weapon, written.Fired, written.Hits, written.Weak, hitsInferred);
            if (!_logged)
            {
                _logged = true;
                Plugin.Logger.LogInfo($"[DIAG] EWC row measured from EWC's own cumulative totals: player={player.Name}, slot={slot}, level={(full ? "full shot" : "pellet")}, row now {target.Fired} fired / {target.Hits} hit / {target.Weak} weak{(hitsInferred ? " (this machine saw hits EWC had not counted and they are marked as an estimate)" : string.Empty)}; the shot and the hit arrive in separate updates and both are consumed.");
            }
        }
        catch (Exception error)
        {
            Plugin.Logger.LogWarning("an EWC accuracy update could not be applied: " + error.Message);
        }
    }

    /// <summary>Logs an update's raw levels when its player is seen for the first time, when the weapon's totals are still empty, or when the update carried no pellets.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void LogRaw(SNet_Player owner, int slot, EWC.API.Accuracy.WeaponAccuracy accuracy, EWC.API.Accuracy.WeaponDelta delta)
    {
        // A seed update is one where EWC's totals for the weapon are still zero at both levels.
        bool seed = accuracy.Shots.Count == 0 && accuracy.FullShots.Count == 0;
        // This is checked before the row is stored, so a player counts as first seen only on the
        // first update that reaches the table.
        bool first = owner != null && !Rows.ContainsKey(owner.Lookup);
        if (!first && !seed && delta.Shots.Count != 0) return;
        if (first) Plugin.Logger.LogInfo($"[DIAG] EWC accuracy levels at first sight: player={(owner == null ? 0UL : owner.Lookup)}, slot={slot}, pellets fired={accuracy.Shots.Count} hit={accuracy.Shots.Hits} crit={accuracy.Shots.Crits}, groups={accuracy.Groups.Count}/{accuracy.Groups.Hits}, whole shots fired={accuracy.FullShots.Count} hit={accuracy.FullShots.Hits} crit={accuracy.FullShots.Crits}; this update's delta was pellets={delta.Shots.Count}/{delta.Shots.Hits}/{delta.Shots.Crits} groups={delta.Groups.Count}/{delta.Groups.Hits} whole={delta.FullShots.Count}/{delta.FullShots.Hits}/{delta.FullShots.Crits}.");
        else Plugin.Logger.LogInfo($"[DIAG] EWC update carrying no shot: player={(owner == null ? 0UL : owner.Lookup)}, slot={slot}, delta pellets={delta.Shots.Count}/{delta.Shots.Hits}/{delta.Shots.Crits} whole={delta.FullShots.Count}/{delta.FullShots.Hits}/{delta.FullShots.Crits}; totals are now {accuracy.Shots.Count}/{accuracy.Shots.Hits} pellets and {accuracy.FullShots.Count}/{accuracy.FullShots.Hits} whole shots, which is a hit EWC counted on its own and it is applied as one.");
    }

    private static Row Find(ulong lookup, int slot)
    {
        // A fresh Row has Known and FullShot false and zero counts, which is the state Apply
        // treats as not yet reported.
        return Rows.TryGetValue(lookup, out Dictionary<int, Row> levels) && levels.TryGetValue(slot, out Row row) ? row : new Row();
    }

    private static void Store(ulong lookup, int slot, Row row)
    {
        // The per-player table is created on first store, so Find can stay read-only.
        if (!Rows.TryGetValue(lookup, out Dictionary<int, Row> levels)) { levels = new Dictionary<int, Row>(); Rows[lookup] = levels; }
        levels[slot] = row;
    }
}
