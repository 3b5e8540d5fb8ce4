using System;
using Agents;
using Enemies;
using Gear;
using Player;
using SNetwork;

namespace SelroTra.GTFOCombatPanel;

internal static partial class CombatTracker
{
    /// <summary>
    /// Books the health a receiver lost across one damage call to the player captured before it:
    /// enemy damage on the row and total, with the per-enemy credit, Scout damage and the sentry
    /// behind it; damage to another player as friendly fire. Kills are settled by CompleteDamage.
    /// </summary>
    private static void RecordDamageCore(Dam_SyncedDamageBase target, DamageSample sample, pBulletDamageData? bullet)
    {
        // A default sample names no tracked player, so there is nothing to book.
        if (target == null || sample.Player == null || IsInertEnemyReceiver(target)) return;
        var enemy = target.TryCast<Dam_EnemyDamageBase>();
        var victim = enemy == null ? target.TryCast<Dam_PlayerDamageBase>() : null;
        if (enemy == null && victim == null) return;
        // A client's own blows on an enemy are measured by NoteLocalOutgoing against the enemy's
        // budget, or sent by a host that runs this mod; booking them here too would count them
        // twice.
        if (enemy != null && !SNet.IsMaster) return;
        // Health below zero is clamped first, so overkill is not damage: 50 before and -20 after
        // books 50.
        var amount = Math.Max(0f, sample.HealthBefore - Math.Max(0f, target.Health));
        if (!float.IsFinite(amount) || amount <= 0f) return;
        // The bullet names its weapon's gear category; the row of the shot under way learns it
        // from the first hit that carries one, as it does from a ray.
        if (bullet.HasValue && bullet.Value.gearCategoryId != 0u && sample.Weapon != null &&
            sample.Weapon.GearCategoryId == 0u && ReferenceEquals(ActiveFire?.Entry, sample.Weapon))
            sample.Weapon.GearCategoryId = bullet.Value.gearCategoryId;
        if (victim != null)
        {
            var victimLookup = victim.Owner?.Owner?.Lookup ?? 0ul;
            ToolStatsTracker.ObserveFriendlyDamage(sample.Player.Lookup, victimLookup);
            // Damage to oneself is not friendly fire.
            if (victimLookup != sample.Player.Lookup) sample.Player.RecordDamage(sample.Weapon, amount, true, sample.Estimated);
            return;
        }
        sample.Player.RecordDamage(sample.Weapon, amount, false, sample.Estimated);
        EnemyCredits.Add(enemy.Pointer, sample.Player.Lookup, amount);
        if (enemy.Owner.IsScout) sample.Player.Impact.AddScoutDamage(amount, sample.Estimated);
        if (sample.SentryPointer != IntPtr.Zero)
            ToolStatsTracker.CreditSentryDamage(sample.Player, sample.SentryPointer, sample.SentrySearchId, amount);
    }

    /// <summary>
    /// Credits an interrupt to the player whose blow made the enemy flinch, under StaggerRule.
    /// Pellets and limbs of one blow land in one frame and interrupt an enemy once.
    /// </summary>
    internal static void CreditStagger(Dam_EnemyDamageBase enemy, float damage, Agent source, ES_HitreactType hitreact, bool push)
    {
        try
        {
            if (enemy == null || enemy.Owner == null || source == null) return;
            var owner = source.TryCast<PlayerAgent>()?.Owner;
            if (!ShouldTrack(owner)) return;
            // An unbound setting counts as its default, on.
            var needsAttack = Plugin.StaggerNeedsAttack == null || Plugin.StaggerNeedsAttack.Value;
            // The attack state is read only where the rule uses it; a push always does.
            var attacking = (needsAttack || push) && IsAttackUnderWay(enemy);
            // The health is read before the blow lands, so a blow that takes the rest is a kill.
            if (!StaggerRule.IsInterrupt(KindOf(hitreact), damage, ReadHealth(enemy), attacking, needsAttack, push)) return;
            // A new enemy at a reused pointer drops the frame of the old one first.
            ResolvePendingEnemySpawn(enemy);
            var frame = FrameNumber();
            if (frame >= 0 && InterruptedFrame.TryGetValue(enemy.Pointer, out var last) && last == frame) return;
            InterruptedFrame[enemy.Pointer] = frame;
            var player = ObservePlayer(owner);
            player.Impact.CreditInterrupt();
            if (!_loggedStagger)
            {
                _loggedStagger = true;
                Plugin.Logger.LogInfo(
                    $"[DIAG] stagger credited: {player.Name} interrupted an enemy (react={hitreact}, push={push}, " +
                    $"attacking={attacking}, attackRequired={needsAttack}); one per enemy per frame, never for the blow that kills.");
            }
        }
        catch (Exception ex) { LogImpact("stagger", ex); }
    }
}
