// Stand-in for the game's gear: equippable items with their data blocks, bullet weapons and shotguns
// (local and synced), melee, the enemy scanner, resource packs, and the tool sync that tags enemies.
// A shot casts one ray per pellet through Weapon.CastWeaponRay; there is no physics, so a ray hits what
// the shooter aims at (set by the host) and a hit goes to that limb's BulletDamage.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Agents;
using Enemies;
using GameData;
using Player;
using SNetwork;
using UnityEngine;

/// <summary>An item a player can hold in a slot.</summary>
public class ItemEquippable : MonoBehaviour
{
    public PlayerAgent Owner { get; set; }

    public ItemDataBlock ItemDataBlock { get; set; }

    /// <summary>The gear category of a weapon (null for tools, which have none).</summary>
    public GearCategoryDataBlock GearCategoryData { get; set; }

    public string PublicName { get; set; } = string.Empty;

    public string ArchetypeName { get; set; } = string.Empty;
}

namespace Gear
{
    public enum ResourcePackType
    {
        Health,
        Ammo,
        Tool,
        Disinfection,
    }

    public abstract class Weapon : ItemEquippable
    {
        /// <summary>What one ray of a shot carries and, once cast, what it hit.</summary>
        public class WeaponHitData : Il2CppSystem.Object
        {
            public Agent owner;
            public float damage;
            public float maxRayDist;
            public uint gearCategoryId;
            public Vector3 fireDir = Vector3.forward;

            /// <summary>What the ray is pointed at (a limb or a player's health); the hit, once cast.</summary>
            public Component aimTarget;
            public Component rayHit;
            public Vector3 hitPos;
        }

        /// <summary>Casts one ray: it hits the live target it is pointed at, or nothing.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CastWeaponRay(Transform alignTransform, ref WeaponHitData weaponRayData, Vector3 originPos, int altRayCastMask = -1)
        {
            if (weaponRayData == null) return false;
            Component target = weaponRayData.aimTarget;
            bool alive = target switch
            {
                Dam_EnemyDamageLimb limb => limb.m_base != null && limb.m_base.Owner != null && limb.m_base.Owner.Alive,
                Dam_PlayerDamageBase player => player.Owner != null && player.Owner.m_alive,
                _ => false,
            };
            weaponRayData.rayHit = alive ? target : null;
            weaponRayData.hitPos = alive ? target.transform.position : originPos + weaponRayData.fireDir * weaponRayData.maxRayDist;
            return alive;
        }

        /// <summary>A ray that hit: its damage goes to the limb, or to the player it struck.</summary>
        public static void BulletHit(WeaponHitData data)
        {
            switch (data?.rayHit)
            {
                case Dam_EnemyDamageLimb limb:
                    limb.BulletDamage(data.damage, data.owner, data.hitPos, data.fireDir, -data.fireDir, true, 1f, 1f, data.gearCategoryId);
                    break;
                case Dam_PlayerDamageBase player:
                    player.BulletDamage(data.damage, data.owner, data.hitPos, data.gearCategoryId);
                    break;
            }
        }
    }

    public class BulletWeapon : Weapon
    {
        public const float GameplayRayDistance = 1000f;

        public int m_clip;

        public ArchetypeDataBlock ArchetypeData { get; set; }

        /// <summary>What the shooter aims at: a limb or a player's health (null: the shot misses).</summary>
        public Component AimTarget { get; set; }

        /// <summary>How many of a shot's pellets land on the target (-1: all of them).</summary>
        public int PelletsOnTarget { get; set; } = -1;

        public void Setup(ArchetypeDataBlock archetype)
        {
            ArchetypeData = archetype;
            ArchetypeName = archetype != null ? archetype.PublicName : ArchetypeName;
            m_clip = archetype != null ? archetype.DefaultClipSize : 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Fire(bool resetRecoilSimilarity = true)
        {
            if (UseRound()) Shoot(1);
        }

        /// <summary>A round leaves the clip; an empty clip reloads from the pack first.</summary>
        protected bool UseRound()
        {
            if (m_clip <= 0) Reload();
            if (m_clip <= 0) return false;
            m_clip--;
            return true;
        }

        public void Reload()
        {
            if (Owner == null || ArchetypeData == null || !PlayerBackpackManager.TryGetBackpack(Owner.Owner, out PlayerBackpack backpack)) return;
            AmmoType type = ItemDataBlock != null && ItemDataBlock.inventorySlot == InventorySlot.GearSpecial ? AmmoType.Special : AmmoType.Standard;
            m_clip += backpack.AmmoStorage.TakeAmmo(type, ArchetypeData.DefaultClipSize - m_clip);
        }

        /// <summary>One gameplay ray per pellet; each ray that hits is a bullet hit.</summary>
        protected void Shoot(int pellets)
        {
            for (int i = 0; i < pellets; i++)
            {
                var data = new WeaponHitData
                {
                    owner = Owner,
                    damage = ArchetypeData != null ? ArchetypeData.Damage : 0f,
                    maxRayDist = GameplayRayDistance,
                    gearCategoryId = GearCategoryData != null ? GearCategoryData.persistentID : 0u,
                    fireDir = transform.forward,
                    aimTarget = PelletsOnTarget < 0 || i < PelletsOnTarget ? AimTarget : null,
                };
                if (CastWeaponRay(transform, ref data, transform.position, -1)) BulletHit(data);
            }
        }

        protected int PelletCount => ArchetypeData != null ? Math.Max(1, ArchetypeData.ShotgunBulletCount) : 1;
    }

    public class Shotgun : BulletWeapon
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Fire(bool resetRecoilSimilarity = true)
        {
            if (UseRound()) Shoot(PelletCount);
        }
    }

    /// <summary>A remote player's gun: it plays the shots that player's syncs report.</summary>
    public class BulletWeaponSynced : BulletWeapon
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Fire(bool resetRecoilSimilarity = true)
        {
            if (UseRound()) Shoot(1);
        }
    }

    public class ShotgunSynced : Shotgun
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Fire(bool resetRecoilSimilarity = true)
        {
            if (UseRound()) Shoot(PelletCount);
        }
    }

    public class MeleeWeaponFirstPerson : ItemEquippable
    {
        public float m_damage = 20f;
        public float m_pushDamage = 2f;

        /// <summary>A swing that lands on a limb.</summary>
        public void Swing(Dam_EnemyDamageLimb limb)
        {
            if (limb == null) return;
            limb.MeleeDamage(m_damage, Owner, limb.transform.position, transform.forward, 1f, 1f, GearCategoryData != null ? GearCategoryData.persistentID : 0u);
        }

        /// <summary>A shove: little damage, but it pushes the enemy back.</summary>
        public void Push(Dam_EnemyDamageBase target)
        {
            if (target == null) return;
            var data = new pFullDamageData { damage = m_pushDamage, gearCategoryId = GearCategoryData != null ? GearCategoryData.persistentID : 0u, limbID = -1 };
            data.source.Set(Owner);
            target.ReceivePushDamage(data);
        }
    }

    /// <summary>
    /// The enemy scanner: a sweep held for s_tagDuration tags the enemies in view, then the scanner
    /// recharges for m_rechargeDuration. Bots tag at once through BotTag.
    /// </summary>
    public class EnemyScanner : ItemEquippable
    {
        public static float s_tagDuration = 0.5f;

        public float m_rechargeDuration = 2f;
        public bool m_recharging;
        public float m_rechargeStartTime;
        public bool m_tagging;
        public float m_tagStartTime;
        public Il2CppSystem.Collections.Generic.List<EnemyAgent> m_enemiesDetected = new();
        public Il2CppSystem.Collections.Generic.List<EnemyAgent> m_taggableEnemies = new();

        /// <summary>The trigger is held on these enemies; false while the scanner recharges.</summary>
        public bool StartSweep(IEnumerable<EnemyAgent> inView)
        {
            if (m_recharging || m_tagging) return false;
            m_enemiesDetected.Clear();
            m_taggableEnemies.Clear();
            foreach (EnemyAgent enemy in inView)
            {
                if (enemy == null || !enemy.Alive) continue;
                m_enemiesDetected.Add(enemy);
                if (!enemy.IsTagged) m_taggableEnemies.Add(enemy);
            }
            m_tagging = true;
            m_tagStartTime = Time.time;
            return true;
        }

        /// <summary>The sweep's progress: once held long enough every taggable enemy is tagged and the recharge starts.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateTagProgress()
        {
            if (!m_tagging || Time.time - m_tagStartTime < s_tagDuration) return;
            foreach (EnemyAgent enemy in m_taggableEnemies.ToArray()) ToolSyncManager.WantToTagEnemy(enemy);
            m_tagging = false;
            m_enemiesDetected.Clear();
            m_taggableEnemies.Clear();
            m_recharging = true;
            m_rechargeStartTime = Time.time;
        }

        /// <summary>A bot's sweep: the enemies it found are tagged at once.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BotTag(Vector3 centerPosition, Il2CppSystem.Collections.Generic.List<EnemyAgent> foundEnemies)
        {
            if (foundEnemies == null) return;
            foreach (EnemyAgent enemy in foundEnemies.ToArray())
                if (enemy != null && enemy.Alive) ToolSyncManager.WantToTagEnemy(enemy);
        }

        private void Update()
        {
            if (m_recharging && Time.time - m_rechargeStartTime >= m_rechargeDuration) m_recharging = false;
            if (m_tagging && Owner != null && Owner.Owner != null && Owner.Owner.IsLocal) UpdateTagProgress();
        }
    }

    /// <summary>A resource pack in hand: applying it gives its contents to the player it is used on.</summary>
    public class ResourcePackFirstPerson : ItemEquippable
    {
        public ResourcePackType m_packType;
        public float m_packAmountRel = 0.2f;
        public int m_usesLeft = 1;

        /// <summary>The player the pack is being applied to (the owner itself when none).</summary>
        public PlayerAgent m_actionReceiver;

        /// <summary>A human finished applying the pack.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyPack()
        {
            Apply(Owner, m_actionReceiver != null ? m_actionReceiver : Owner);
        }

        /// <summary>A bot finished applying its pack to the receiver.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ApplyPackBot(PlayerAgent ownerAgent, PlayerAgent receiverAgent)
        {
            if (ownerAgent == null || !PlayerBackpackManager.TryGetBackpack(ownerAgent.Owner, out PlayerBackpack backpack)
                || !backpack.TryGetBackpackItem(InventorySlot.ResourcePack, out BackpackItem item) || item.Instance is not ResourcePackFirstPerson pack)
                return;
            pack.Apply(ownerAgent, receiverAgent != null ? receiverAgent : ownerAgent);
        }

        private void Apply(PlayerAgent user, PlayerAgent receiver)
        {
            if (user == null || receiver == null || m_usesLeft <= 0) return;
            m_usesLeft--;
            switch (m_packType)
            {
                case ResourcePackType.Health:
                    receiver.GiveHealth(user, m_packAmountRel);
                    break;
                case ResourcePackType.Ammo:
                    receiver.GiveAmmoRel(user, m_packAmountRel, m_packAmountRel, 0f);
                    break;
                case ResourcePackType.Tool:
                    receiver.GiveAmmoRel(user, 0f, 0f, m_packAmountRel);
                    break;
                case ResourcePackType.Disinfection:
                    receiver.GiveDisinfection(m_packAmountRel);
                    break;
            }
        }
    }
}

/// <summary>
/// Tags enemies for the whole squad. The master validates a tag request and performs the tag; a
/// client's request goes to the master, whose tag comes back as a packet.
/// </summary>
public static class ToolSyncManager
{
    public const byte TagRequestReplicator = 20;
    public const byte TagEnemyReplicator = 21;

    public struct pTagEnemy
    {
        public pEnemyAgent enemy;
    }

    static ToolSyncManager()
    {
        SNet.Replication.Register(TagRequestReplicator, payload => DoTagEnemyValidation(Read(payload)));
        SNet.Replication.Register(TagEnemyReplicator, payload => DoTagEnemy(Read(payload)));
    }

    /// <summary>This machine wants an enemy tagged.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void WantToTagEnemy(EnemyAgent enemy)
    {
        if (enemy == null) return;
        if (SNet.IsMaster)
        {
            DoTagEnemyValidation(Packet(enemy));
            return;
        }
        SNet.TryGetPlayer(SNet.MasterLookup, out SNet_Player master);
        ReceiveTagEnemy(master, enemy);
    }

    /// <summary>A tag request reaches the master from another player's machine.</summary>
    public static void ReceiveTagRequest(SNet_Player from, EnemyAgent enemy)
    {
        if (enemy == null) return;
        SNet.Replication.Deliver(from, TagRequestReplicator, BitConverter.GetBytes(enemy.GetInstanceID()));
    }

    /// <summary>The master's tag of an enemy reaches a client's machine.</summary>
    public static void ReceiveTagEnemy(SNet_Player master, EnemyAgent enemy)
    {
        if (enemy == null) return;
        SNet.Replication.Deliver(master, TagEnemyReplicator, BitConverter.GetBytes(enemy.GetInstanceID()));
    }

    /// <summary>The master checks the enemy can still be tagged, then tags it for everyone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DoTagEnemyValidation(pTagEnemy data)
    {
        if (!data.enemy.TryGet(out EnemyAgent enemy) || !enemy.Alive) return;
        DoTagEnemy(data);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DoTagEnemy(pTagEnemy data)
    {
        if (data.enemy.TryGet(out EnemyAgent enemy) && enemy.Alive) enemy.IsTagged = true;
    }

    private static pTagEnemy Packet(EnemyAgent enemy)
    {
        var data = new pTagEnemy();
        data.enemy.Set(enemy);
        return data;
    }

    private static pTagEnemy Read(byte[] payload)
    {
        var data = new pTagEnemy();
        if (payload == null || payload.Length < 4) return data;
        int id = BitConverter.ToInt32(payload, 0);
        foreach (EnemyAgent enemy in UnityEngine.Object.FindObjectsOfType<EnemyAgent>(true))
        {
            if (enemy.GetInstanceID() != id) continue;
            data.enemy.Set(enemy);
            break;
        }
        return data;
    }
}
