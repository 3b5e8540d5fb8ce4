using System;

namespace SelroTra.GTFOCombatPanel;

// The identity checks behind each tool counter: one deployment, pickup and trigger per mine, one
// sentry hit per turret and search id, and the owners of glue projectiles and glued doors.
public sealed partial class ToolImpactLedger
{
    /// <summary>
    /// Registers a placed mine under its owner; the latest registration names the owner. A core
    /// other than the mine itself becomes an alias of it. Returns true only the first time an
    /// equipment mine is counted: a carried-in (consumable) mine keeps its owner for attribution
    /// but is never a deployment.
    /// </summary>
    public bool TryDeployMine(nint mine, nint core, ulong owner, bool isConsumable)
    {
        if (mine == IntPtr.Zero || owner == 0UL)
            return false;

        _deployedMines[mine] = owner;
        if (core != IntPtr.Zero && core != mine)
            _mineCoreAliases[core] = mine;

        return !isConsumable && _countedMines.Add(mine);
    }

    /// <summary>
    /// Accepts the mine or one of its core aliases.
    /// </summary>
    public bool TryGetMineOwner(nint mineOrCore, out ulong owner)
    {
        owner = 0UL;
        nint mine = ResolveMine(mineOrCore);
        return mine != IntPtr.Zero && _deployedMines.TryGetValue(mine, out owner);
    }

    public bool IsCountedMine(nint mineOrCore)
    {
        nint mine = ResolveMine(mineOrCore);
        return mine != IntPtr.Zero && _countedMines.Contains(mine);
    }

    /// <summary>
    /// A pickup credits a counted mine that has not gone off, once: the mine is forgotten here, so
    /// the local and the synced pickup of the same mine count one recovery.
    /// </summary>
    public bool TryRecoverMine(nint mineOrCore, out ulong owner)
    {
        owner = 0UL;
        nint mine = ResolveMine(mineOrCore);
        if (mine == IntPtr.Zero)
            return false;

        bool recoverable = _countedMines.Contains(mine) && !_triggeredMines.Contains(mine);
        if (recoverable)
            owner = _deployedMines[mine];

        ForgetMine(mine);
        return recoverable && owner != 0UL;
    }

    /// <summary>
    /// One trigger per registered mine, whether it is reached through the mine or its core.
    /// </summary>
    public bool TryTriggerMine(nint mineOrCore, out ulong owner)
    {
        owner = 0UL;
        nint mine = ResolveMine(mineOrCore);
        if (mine == IntPtr.Zero || !_triggeredMines.Add(mine))
            return false;

        owner = _deployedMines[mine];
        return owner != 0UL;
    }

    /// <summary>
    /// A (turret, search id) pair is one hit until the turret's next window clears it.
    /// </summary>
    public bool TrySentryHit(nint turret, uint searchId)
    {
        return turret != IntPtr.Zero && _sentryHits.Add((turret, searchId));
    }

    /// <summary>
    /// True while the projectile is registered to this owner, so a reused handle fired by another
    /// player never credits the first.
    /// </summary>
    public bool HasGlueProjectile(ulong owner, nint projectile)
    {
        return owner != 0UL
            && projectile != IntPtr.Zero
            && _glueProjectileOwners.TryGetValue(projectile, out var registered)
            && registered == owner;
    }

    public bool TryGetGlueDoorOwner(nint door, out ulong owner)
    {
        owner = 0UL;
        return door != IntPtr.Zero && _gluedDoors.TryGetValue(door, out owner) && owner != 0UL;
    }

    /// <summary>
    /// One hit per door, attacker, search id and frame, and only on a door that still has a
    /// gluer.
    /// </summary>
    public bool TryGlueDoorHit(nint door, nint attacker, uint searchId, int frame)
    {
        if (attacker == IntPtr.Zero || !TryGetGlueDoorOwner(door, out _))
            return false;

        return _glueDoorHits.Add((door, attacker, searchId, frame));
    }

    /// <summary>
    /// A reused enemy handle is not glued yet, for any owner.
    /// </summary>
    public void ForgetGluedEnemy(nint enemy) => ForgetEnemy(enemy);
}
