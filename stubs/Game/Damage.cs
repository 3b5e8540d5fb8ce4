// Stand-in for the game's damage receivers: the packets a hit travels in, an enemy's limbs and its
// health base, and a player's health base. A limb hit becomes a Receive*Damage call on the base,
// which lowers health in ProcessReceivedDamage; at zero the death methods run (an enemy's InstantDead
// and OnDead, a player's fall into the downed state).
using System;
using System.Runtime.CompilerServices;
using Agents;
using Enemies;
using Player;
using UnityEngine;

public enum ES_HitreactType
{
    None,
    Light,
    Heavy,
    ToDeath,
    ToDeathFast,
}

public enum eLimbDamageType
{
    Normal,
    Weakspot,
    Armor,
}

/// <summary>A value 0..max sent as a share of its maximum.</summary>
public struct UFloat16
{
    private float _share;

    public void Set(float value, float max) => _share = max > 0f ? Mathf.Clamp01(value / max) : 0f;

    public float Get(float max) => _share * max;
}

public struct pBulletDamageData
{
    public pAgent source;
    public float damage;
    public uint gearCategoryId;
    public int limbID;
    public Vector3 position;
}

public struct pFullDamageData
{
    public pAgent source;
    public float damage;
    public uint gearCategoryId;
    public int limbID;
    public Vector3 position;
}

public struct pSmallDamageData
{
    public pAgent source;
    public float damage;
}

public struct pExplosionDamageData
{
    public float damage;
    public Vector3 position;
}

public struct pAddHealthData
{
    public pAgent source;
    public UFloat16 health;
}

/// <summary>The health of an agent, kept in step between the machines of a session.</summary>
public abstract class Dam_SyncedDamageBase : MonoBehaviour
{
    public float Health { get; set; }

    public float HealthMax { get; set; }

    public abstract void ReceiveBulletDamage(pBulletDamageData data);

    public abstract void ReceiveMeleeDamage(pFullDamageData data);

    public abstract void ReceiveFireDamage(pSmallDamageData data);

    public abstract void ReceivePushDamage(pFullDamageData data);

    public abstract void ReceiveExplosionDamage(pExplosionDamageData data);

    protected static Agent Source(pAgent source) => source.TryGet(out Agent agent) ? agent : null;
}

/// <summary>An enemy's health: every hit ends in ProcessReceivedDamage.</summary>
public class Dam_EnemyDamageBase : Dam_SyncedDamageBase
{
    public EnemyAgent Owner { get; private set; }

    public Dam_EnemyDamageLimb[] DamageLimbs { get; private set; } = Array.Empty<Dam_EnemyDamageLimb>();

    /// <summary>The glue that has landed on the enemy; at a volume of one it is stuck.</summary>
    public float TotalGlueVolume { get; private set; }

    public bool IsStuckInGlue => TotalGlueVolume >= 1f;

    /// <summary>Full health, and the limbs an enemy body has: body, head (its weakspot) and two arms.</summary>
    public void Setup(EnemyAgent owner, float healthMax)
    {
        Owner = owner;
        HealthMax = healthMax;
        Health = healthMax;
        TotalGlueVolume = 0f;
        if (DamageLimbs.Length == 0)
        {
            DamageLimbs = new[]
            {
                Dam_EnemyDamageLimb.Create(this, 0, "Body", eLimbDamageType.Normal),
                Dam_EnemyDamageLimb.Create(this, 1, "Head", eLimbDamageType.Weakspot),
                Dam_EnemyDamageLimb.Create(this, 2, "ArmLeft", eLimbDamageType.Normal),
                Dam_EnemyDamageLimb.Create(this, 3, "ArmRight", eLimbDamageType.Normal),
            };
        }
    }

    public Dam_EnemyDamageLimb Weakspot => Array.Find(DamageLimbs, limb => limb.m_type == eLimbDamageType.Weakspot);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ReceiveBulletDamage(pBulletDamageData data) =>
        ProcessReceivedDamage(data.damage, Source(data.source), data.position, HitreactFor(data.damage), data.limbID);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ReceiveMeleeDamage(pFullDamageData data) =>
        ProcessReceivedDamage(data.damage, Source(data.source), data.position, ES_HitreactType.Heavy, data.limbID);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ReceiveFireDamage(pSmallDamageData data) =>
        ProcessReceivedDamage(data.damage, Source(data.source), Owner != null ? Owner.transform.position : Vector3.zero, ES_HitreactType.None, -1);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ReceivePushDamage(pFullDamageData data) =>
        ProcessReceivedDamage(data.damage, Source(data.source), data.position, ES_HitreactType.Light, data.limbID);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ReceiveExplosionDamage(pExplosionDamageData data) =>
        ProcessReceivedDamage(data.damage, null, data.position, ES_HitreactType.Heavy, -1);

    /// <summary>
    /// Health falls; at zero the enemy dies. A survivor is woken by the hit (a sleeping Scout
    /// screams) and a hit react interrupts what it was doing.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProcessReceivedDamage(float damage, Agent damageSource, Vector3 position, ES_HitreactType hitreact, int limbID)
    {
        if (Owner == null || !Owner.Alive || !(damage > 0f)) return;
        Health = Mathf.Max(0f, Health - damage);
        if (Health <= 0f)
        {
            InstantDead();
            return;
        }
        EnemyLocomotion locomotion = Owner.Locomotion;
        if (locomotion.CurrentStateEnum == ES_StateEnum.ScoutDetection) locomotion.Scream(ES_ScoutScream.ScoutScreamState.ScreamAfterHitReflex);
        else if (locomotion.CurrentStateEnum == ES_StateEnum.Hibernate || hitreact != ES_HitreactType.None) locomotion.ChangeState(ES_StateEnum.Hitreact);
    }

    /// <summary>The enemy dies at once, whatever health it had left.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InstantDead()
    {
        if (Owner == null || !Owner.Alive) return;
        Health = 0f;
        Owner.OnDead();
    }

    /// <summary>A glue projectile's contact adds its volume to the glue holding the enemy.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddToTotalGlueVolume(GlueGunProjectile proj, float glueVolume)
    {
        if (Owner == null || !Owner.Alive || !(glueVolume > 0f)) return;
        TotalGlueVolume += glueVolume;
        if (IsStuckInGlue) Owner.Locomotion.ChangeState(ES_StateEnum.Hitreact);
    }

    private ES_HitreactType HitreactFor(float damage) =>
        damage >= Health ? ES_HitreactType.ToDeath : damage >= HealthMax * 0.25f ? ES_HitreactType.Heavy : ES_HitreactType.Light;
}

/// <summary>A receiver of the level that takes hits for an enemy that never moves.</summary>
public class Dam_StaticEnemyDamage : Dam_EnemyDamageBase
{
}

/// <summary>One limb of an enemy: it scales a hit by its kind and passes it to the base.</summary>
public class Dam_EnemyDamageLimb : MonoBehaviour
{
    public const float WeakspotMultiplier = 2f;

    public Dam_EnemyDamageBase m_base;
    public eLimbDamageType m_type;
    public int m_limbID;

    internal static Dam_EnemyDamageLimb Create(Dam_EnemyDamageBase owner, int id, string limbName, eLimbDamageType type)
    {
        var host = new GameObject(limbName);
        host.transform.SetParent(owner.transform, false);
        Dam_EnemyDamageLimb limb = host.AddComponent<Dam_EnemyDamageLimb>();
        limb.m_base = owner;
        limb.m_limbID = id;
        limb.m_type = type;
        return limb;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BulletDamage(float dam, Agent sourceAgent, Vector3 position, Vector3 direction, Vector3 normal, bool allowDirectionalBonus = false, float staggerMulti = 1f, float precisionMulti = 1f, uint gearCategoryId = 0u)
    {
        if (m_base == null) return;
        var data = new pBulletDamageData
        {
            damage = dam * (m_type == eLimbDamageType.Weakspot ? WeakspotMultiplier * precisionMulti : 1f),
            gearCategoryId = gearCategoryId,
            limbID = m_limbID,
            position = position,
        };
        data.source.Set(sourceAgent);
        m_base.ReceiveBulletDamage(data);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MeleeDamage(float dam, Agent sourceAgent, Vector3 position, Vector3 direction, float staggerMulti = 1f, float precisionMulti = 1f, uint gearCategoryId = 0u)
    {
        if (m_base == null) return;
        var data = new pFullDamageData
        {
            damage = dam * (m_type == eLimbDamageType.Weakspot ? WeakspotMultiplier * precisionMulti : 1f),
            gearCategoryId = gearCategoryId,
            limbID = m_limbID,
            position = position,
        };
        data.source.Set(sourceAgent);
        m_base.ReceiveMeleeDamage(data);
    }
}

/// <summary>A player's health: at zero the player goes down; a revive brings some back.</summary>
public class Dam_PlayerDamageBase : Dam_SyncedDamageBase
{
    public const float ReviveHealthShare = 0.2f;

    public PlayerAgent Owner { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(PlayerAgent owner, float healthMax)
    {
        Owner = owner;
        HealthMax = healthMax;
        Health = healthMax;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ReceiveBulletDamage(pBulletDamageData data) => TakeDamage(data.damage);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ReceiveMeleeDamage(pFullDamageData data) => TakeDamage(data.damage);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ReceiveFireDamage(pSmallDamageData data) => TakeDamage(data.damage);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ReceivePushDamage(pFullDamageData data) => TakeDamage(data.damage);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ReceiveExplosionDamage(pExplosionDamageData data) => TakeDamage(data.damage);

    /// <summary>A heal arrives: health rises by its share of the maximum, up to the maximum.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReceiveAddHealth(pAddHealthData data)
    {
        if (Owner == null || !Owner.m_alive) return;
        Health = Mathf.Min(HealthMax, Health + data.health.Get(HealthMax));
    }

    /// <summary>Back on their feet with a share of their health.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRevive()
    {
        Health = HealthMax * ReviveHealthShare;
    }

    private void TakeDamage(float damage)
    {
        if (Owner == null || !Owner.m_alive || !(damage > 0f)) return;
        Health = Mathf.Max(0f, Health - damage);
        if (Health <= 0f) Owner.GoDown();
    }

    /// <summary>A teammate's bullet: the shot's damage travels to the player's health.</summary>
    public void BulletDamage(float dam, Agent sourceAgent, Vector3 position, uint gearCategoryId = 0u)
    {
        var data = new pBulletDamageData { damage = dam, gearCategoryId = gearCategoryId, limbID = -1, position = position };
        data.source.Set(sourceAgent);
        ReceiveBulletDamage(data);
    }
}
