/*
 * Bookkeeping for tool impact attribution, keyed by native object handles. Mine handles live in
 * _deployedMines, with other handles aliased to them so teardown by either handle finds the same
 * entry. Glue projectiles are bound to an owner when fired, and enemy or door contacts are then
 * credited at most once per identity tuple. Forget methods drop one object's identities and Clear
 * resets everything.
 */
using System;
using System.Collections.Generic;

namespace SelroTra.GTFOCombatPanel;

public readonly struct MineBlastAttribution
{
    public readonly ulong OwnerLookup;
    public readonly bool IsTrackedEquipmentMine;
    public readonly bool SuppressRecentAttackFallback;

    public MineBlastAttribution(
        ulong ownerLookup,
        bool trackedEquipmentMine,
        bool suppressRecentAttackFallback)
    {
        OwnerLookup = ownerLookup;
        IsTrackedEquipmentMine = trackedEquipmentMine;
        SuppressRecentAttackFallback = suppressRecentAttackFallback;
    }

    // A mine with no tracked equipment owner falls back to its core-resolved owner.
    // Once a mine blast is known, the recent-attack fallback stays suppressed
    // even when the core reports owner 0.
    public static MineBlastAttribution Resolve(
        bool isMineBlast,
        ulong trackedEquipmentOwner,
        ulong coreOwner)
    {
        // Outside a mine blast all three fields are cleared. Example: tracked owner 5 with core
        // owner 9 gives owner 5 and IsTrackedEquipmentMine true; tracked 0 with core 9 gives owner
        // 9 and false; both suppress the fallback.
        if (!isMineBlast)
            return new MineBlastAttribution(0UL, false, false);
        return new MineBlastAttribution(
            trackedEquipmentOwner != 0UL ? trackedEquipmentOwner : coreOwner,
            trackedEquipmentOwner != 0UL,
            true);
    }
}

/// <summary>
/// Hit is true for the first contact of a fired projectile, NewEnemy for the first time an owner's
/// glue touches a given enemy; default means neither.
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

public sealed partial class ToolImpactLedger
{
    /// <summary>
    /// _mineCoreAliases maps a secondary handle to the mine key used in _deployedMines; the tuple
    /// sets turn owner, object or door-hit combinations into single-use identities.
    /// </summary>
    readonly Dictionary<nint, ulong> _deployedMines = new();
    readonly Dictionary<nint, nint> _mineCoreAliases = new();
    readonly HashSet<nint> _countedMines = new();
    readonly HashSet<nint> _triggeredMines = new();
    readonly HashSet<(nint turret, uint bullet)> _sentryHits = new();
    readonly HashSet<(ulong owner, nint projectile)> _glueHits = new();
    readonly Dictionary<nint, ulong> _glueProjectileOwners = new();
    readonly HashSet<(ulong owner, nint projectile)> _glueFired = new();
    readonly HashSet<(ulong owner, nint enemy)> _gluedEnemies = new();
    readonly Dictionary<nint, ulong> _gluedDoors = new();
    readonly HashSet<(nint door, nint projectile)> _glueDoorApplications = new();
    readonly HashSet<(nint door, nint attacker, uint searchId, int frame)> _glueDoorHits = new();

    public int DeployedMineCount => _countedMines.Count;
    public int SentryHitIdentityCount => _sentryHits.Count;
    public int GlueHitIdentityCount => _glueHits.Count;
    public int GluedEnemyCount => _gluedEnemies.Count;
    public int GluedDoorCount => _gluedDoors.Count;
    public int GlueDoorHitIdentityCount => _glueDoorHits.Count;

    public static bool IsEquipmentMine(
        bool isConsumable,
        uint equippedGearCategory,
        uint mineGearCategory)
    {
        // Consumable mines never count as equipment, and category 0 never matches. Example:
        // (false, 3, 3) is true; (true, 3, 3) and (false, 0, 0) are false.
        return !isConsumable
            && equippedGearCategory != 0U
            && mineGearCategory == equippedGearCategory;
    }

    public static bool MineBelongsToSlot(
        uint equippedGearCategory,
        uint mineGearCategory)
    {
        // An equipped category of 0 accepts any nonzero mine category. Example: (0, 4) and (4, 4)
        // are true; (3, 4) and (3, 0) are false.
        return mineGearCategory != 0U
            && (equippedGearCategory == 0U || equippedGearCategory == mineGearCategory);
    }

    /// <summary>
    /// Forwards with IntPtr.Zero in the second handle position.
    /// </summary>
    public bool TryDeployMine(nint mine, ulong owner, bool isConsumable)
        => TryDeployMine(mine, IntPtr.Zero, owner, isConsumable);

    public void ForgetMine(nint mineOrCore)
    {
        if (mineOrCore == IntPtr.Zero)
            return;

        // Accepts either the mine key or an alias; an unknown handle resolves to zero and the call
        // does nothing.
        nint mine = ResolveMine(mineOrCore);
        if (mine == IntPtr.Zero)
            return;

        _deployedMines.Remove(mine);
        _countedMines.Remove(mine);
        _triggeredMines.Remove(mine);

        // Aliases pointing at the removed mine go too, so a reused handle cannot resolve to the
        // old entry.
        RemoveCoreAliases(mine);
    }

    nint ResolveMine(nint mineOrCore)
    {
        if (mineOrCore == IntPtr.Zero)
            return IntPtr.Zero;

        if (_deployedMines.ContainsKey(mineOrCore))
            return mineOrCore;

        return _mineCoreAliases.TryGetValue(mineOrCore, out var mine)
            ? mine
            : IntPtr.Zero;
    }

    void RemoveCoreAliases(nint mine)
    {
        // Keys are gathered first because removing from a Dictionary while enumerating it throws
        // InvalidOperationException.
        var keys = new List<nint>();
        foreach (var pair in _mineCoreAliases)
        {
            if (pair.Value == mine)
                keys.Add(pair.Key);
        }

        foreach (var key in keys)
            _mineCoreAliases.Remove(key);
    }

    public void BeginSentryWindow(nint turret)
    {
        // Clears only this turret's identities, so its bullet ids can be recorded again; other
        // turrets keep theirs.
        _sentryHits.RemoveWhere(hit => hit.turret == turret);
    }

    public void BeginGlueProjectile(ulong owner, nint projectile)
    {
        if (owner == 0UL || projectile == IntPtr.Zero)
            return;

        // Clearing first wipes hits, pending fire and door applications left by an earlier use of
        // the same handle before the new owner is bound.
        ForgetGlueProjectile(projectile);
        _glueProjectileOwners[projectile] = owner;
        _glueFired.Add((owner, projectile));
    }

    public GlueContactCredit RecordGlueContact(
        ulong owner,
        nint projectile,
        nint enemy)
    {
        if (enemy == IntPtr.Zero || !HasGlueProjectile(owner, projectile))
            return default;

        var hit = TryGlueHit(owner, projectile);
        // Runs even after the projectile scored its hit. Example: projectile P of owner 1 touches
        // enemy A for (true, true), then enemy B for (false, true); a later projectile on A gives
        // (true, false).
        var newEnemy = _gluedEnemies.Add((owner, enemy));
        return new GlueContactCredit(hit, newEnemy);
    }

    public bool TryGlueHit(ulong owner, nint projectile)
    {
        // Remove consumes the pending fire entry, so at most the first call after
        // BeginGlueProjectile returns true.
        return HasGlueProjectile(owner, projectile)
            && _glueFired.Remove((owner, projectile))
            && _glueHits.Add((owner, projectile));
    }

    public void ForgetGlueProjectile(nint projectile)
    {
        if (projectile == IntPtr.Zero)
            return;

        // Glued enemies and doors stay, so their counts outlive the projectile.
        _glueProjectileOwners.Remove(projectile);
        _glueHits.RemoveWhere(hit => hit.projectile == projectile);
        _glueFired.RemoveWhere(hit => hit.projectile == projectile);
        _glueDoorApplications.RemoveWhere(hit => hit.projectile == projectile);
    }

    public bool TryRegisterGlueDoor(
        nint door,
        nint projectile,
        ulong owner)
    {
        // A repeated (door, projectile) pair returns false; another projectile on the same door
        // succeeds and its owner replaces the stored one.
        if (door == IntPtr.Zero
            || !HasGlueProjectile(owner, projectile)
            || !_glueDoorApplications.Add((door, projectile)))
            return false;

        _gluedDoors[door] = owner;
        return true;
    }

    public void ForgetGlueDoor(nint door)
    {
        if (door == IntPtr.Zero)
            return;

        _gluedDoors.Remove(door);
        _glueDoorApplications.RemoveWhere(identity => identity.door == door);
        _glueDoorHits.RemoveWhere(identity => identity.door == door);
    }

    public void ForgetEnemy(nint enemy)
    {
        if (enemy == IntPtr.Zero)
            return;

        _gluedEnemies.RemoveWhere(identity => identity.enemy == enemy);
    }

    public void Clear()
    {
        _deployedMines.Clear();
        _mineCoreAliases.Clear();
        _countedMines.Clear();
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
