// Stand-in for the game's deployable tools: the sentry gun and its bullet firing, the glue gun and its
// projectiles, the mine deployer with the mines it places and their explosion, and the glue a weak
// door's blades hold. Each runs its own part in the game's order (place, set up, fire, land, explode,
// pick up); the host says what a shot or a blast reaches.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Agents;
using Enemies;
using Gear;
using Player;
using UnityEngine;

/// <summary>The core of a placed item: who placed it.</summary>
public class ItemCore : Il2CppSystem.Object
{
    public PlayerAgent Owner;
}

/// <summary>An item the session spawns and keeps in step on every machine.</summary>
public class ISyncedItem : MonoBehaviour
{
}

/// <summary>The sentry gun in hand: placing it stands it up in the level.</summary>
public class SentryGunFirstPerson : ItemEquippable
{
    public SentryGunInstance PlaceSentry()
    {
        if (Owner == null) return null;
        var host = new GameObject("SentryGunInstance");
        host.transform.position = Owner.transform.position;
        SentryGunInstance sentry = host.AddComponent<SentryGunInstance>();
        sentry.Owner = Owner;
        sentry.Firing = host.AddComponent<SentryGunInstance_Firing_Bullets>();
        sentry.Firing.Setup(sentry);
        return sentry;
    }
}

/// <summary>A sentry gun standing in the level.</summary>
public class SentryGunInstance : ISyncedItem
{
    public PlayerAgent Owner { get; set; }

    public SentryGunInstance_Firing_Bullets Firing { get; set; }
}

/// <summary>The sentry's gun: the master's fire update aims and fires, and every bullet is announced.</summary>
public class SentryGunInstance_Firing_Bullets : MonoBehaviour
{
    public SentryGunInstance m_core;
    public uint m_damageSearchID;
    public float m_damage = 5f;

    /// <summary>Raised for every bullet the sentry fires.</summary>
    public Il2CppSystem.Action OnBulletFired;

    /// <summary>The limb the sentry is aimed at, and whether its next bullet lands.</summary>
    public Dam_EnemyDamageLimb m_target;
    public bool m_targetInSight = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(SentryGunInstance core)
    {
        m_core = core;
        m_damageSearchID = 0;
    }

    /// <summary>The master's fire update: with a target, one damaging bullet.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFireMaster()
    {
        if (m_core == null || m_target == null) return;
        FireBullet(true);
    }

    /// <summary>One bullet: a new damage search, the announcement, and the ray (damage only when asked).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FireBullet(bool doDamage, bool targetIsTagged = false)
    {
        m_damageSearchID++;
        OnBulletFired?.Invoke();
        var data = new Weapon.WeaponHitData
        {
            owner = m_core != null ? m_core.Owner : null,
            damage = m_damage,
            maxRayDist = BulletWeapon.GameplayRayDistance,
            fireDir = transform.forward,
            aimTarget = m_targetInSight ? m_target : null,
        };
        if (Weapon.CastWeaponRay(transform, ref data, transform.position, -1) && doDamage) Weapon.BulletHit(data);
    }
}

/// <summary>The glue gun in hand: each shot launches a projectile.</summary>
public class GlueGun : ItemEquippable
{
    public float m_glueVolume = 0.5f;

    public GlueGunProjectile FireProjectile()
    {
        var host = new GameObject("GlueGunProjectile");
        GlueGunProjectile projectile = host.AddComponent<GlueGunProjectile>();
        projectile.m_glueVolume = m_glueVolume;
        projectile.Fire(Owner, transform.position, transform.forward);
        return projectile;
    }
}

/// <summary>A glue projectile: launched by its owner, it sticks to what it lands on and is then removed.</summary>
public class GlueGunProjectile : MonoBehaviour
{
    public PlayerAgent m_owner;
    public float m_glueVolume = 0.5f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Fire(PlayerAgent owner, Vector3 position, Vector3 direction)
    {
        m_owner = owner;
        transform.position = position;
    }

    /// <summary>The projectile lands on an enemy: its glue adds to what holds the enemy.</summary>
    public void LandOn(Dam_EnemyDamageBase enemy)
    {
        enemy?.AddToTotalGlueVolume(this, m_glueVolume);
        SyncDestroy();
    }

    /// <summary>The projectile lands on a door's blade: the blade holds its glue.</summary>
    public void LandOn(LevelGeneration.LG_WeakDoorBladeDamage blade)
    {
        blade?.AddGlue(this, m_glueVolume);
        SyncDestroy();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncDestroy()
    {
        Destroy(gameObject);
    }
}

/// <summary>The mine deployer in hand: placing a mine spawns it in the level.</summary>
public class MineDeployerFirstPerson : ItemEquippable
{
    public bool m_isConsumable;
    public float m_mineDamage = 60f;

    public MineDeployerInstance LastPlaced { get; private set; }

    /// <summary>Places a mine: the session spawns it, then the deployer hears of it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaceMine()
    {
        if (Owner == null) return;
        MineDeployerInstance mine = MineDeployerInstance.Spawn(Owner, m_mineDamage);
        OnStickyMineSpawned(mine, Owner);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStickyMineSpawned(ISyncedItem item, PlayerAgent sourceAgent)
    {
        LastPlaced = item as MineDeployerInstance;
    }
}

/// <summary>A placed mine: armed once spawned; tripped, it explodes; picked up, it is removed.</summary>
public class MineDeployerInstance : ISyncedItem
{
    public PlayerAgent Owner { get; set; }

    public MonoBehaviour m_detonationComp;

    public bool m_armed;
    public bool m_triggered;

    /// <summary>
    /// The session spawns a placed mine on every machine: the instance, its explosive core set up
    /// with the owner, then the spawn arms it. Only the placer's machine also has the deployer.
    /// </summary>
    public static MineDeployerInstance Spawn(PlayerAgent owner, float damage)
    {
        var host = new GameObject("MineDeployerInstance");
        if (owner != null) host.transform.position = owner.transform.position;
        MineDeployerInstance mine = host.AddComponent<MineDeployerInstance>();
        MineDeployerInstance_Detonate_Explosive explosive = host.AddComponent<MineDeployerInstance_Detonate_Explosive>();
        mine.Owner = owner;
        mine.m_detonationComp = explosive;
        explosive.m_damage = damage;
        explosive.Setup(new ItemCore { Owner = owner });
        mine.OnSpawn();
        return mine;
    }

    /// <summary>The session spawned this mine: it arms.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void OnSpawn()
    {
        m_armed = true;
    }

    /// <summary>Something walked into the armed mine: it goes off.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncedTrigger()
    {
        if (!m_armed || m_triggered) return;
        m_triggered = true;
        (m_detonationComp as MineDeployerInstance_Detonate_Explosive)?.DoExplode();
    }

    /// <summary>The player who picks the mine up asks the session to remove it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PickUp()
    {
        if (!m_armed || m_triggered) return;
        SyncedPickup();
    }

    /// <summary>The session removes the picked-up mine; it goes back into its owner's tool ammo.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncedPickup()
    {
        if (!m_armed) return;
        m_armed = false;
        if (Owner != null && PlayerBackpackManager.TryGetBackpack(Owner.Owner, out PlayerBackpack backpack))
            backpack.AmmoStorage.PickupAmmo(AmmoType.Class, MineDeployerInstance_Detonate_Explosive.AmmoPerMine);
        Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        m_armed = false;
    }
}

/// <summary>The mine's explosive: it hurts every enemy in its blast, then the mine is gone.</summary>
public class MineDeployerInstance_Detonate_Explosive : MonoBehaviour
{
    public const float AmmoPerMine = 10f;

    public ItemCore m_core;
    public float m_damage = 60f;

    /// <summary>The enemies inside the blast radius when it goes off.</summary>
    public List<EnemyAgent> m_inBlast = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(ItemCore core)
    {
        m_core = core;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void DoExplode()
    {
        foreach (EnemyAgent enemy in m_inBlast.ToArray())
        {
            if (enemy == null || !enemy.Alive || enemy.Damage == null) continue;
            enemy.Damage.ReceiveExplosionDamage(new pExplosionDamageData { damage = m_damage, position = transform.position });
        }
        m_inBlast.Clear();
        Destroy(gameObject);
    }
}

namespace LevelGeneration
{
    /// <summary>
    /// A weak door's blades: enemies beat on them; glue on a blade soaks up the blows until it is
    /// used up, then the blade itself takes them.
    /// </summary>
    public class LG_WeakDoorBladeDamage : MonoBehaviour
    {
        public const float MaxGlue = 1f;
        public const float GluePerDamage = 0.01f;

        private float _glue;

        public float m_health = 100f;

        /// <summary>The damage search of the blow being dealt to the blade.</summary>
        public uint TempSearchID;

        public float GetAttachedGlueVolume() => _glue;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddGlue(GlueGunProjectile proj, float glueVolume)
        {
            if (!(glueVolume > 0f)) return;
            _glue = Mathf.Min(MaxGlue, _glue + glueVolume);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearGlue()
        {
            _glue = 0f;
        }

        /// <summary>A blow: glue takes it first (and wears away), else the blade loses health.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MeleeDamage(float dam, Agent sourceAgent, Vector3 position, Vector3 direction)
        {
            if (!(dam > 0f)) return;
            if (_glue > 0f)
            {
                _glue -= dam * GluePerDamage;
                if (_glue <= 0f) ClearGlue();
                return;
            }
            m_health = Mathf.Max(0f, m_health - dam);
        }
    }
}
