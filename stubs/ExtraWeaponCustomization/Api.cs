// Stand-in for the optional weapon mod's public API, in the shapes the plug-in binds by reflection:
// ProjectileAPI's static projectile events (spawned, hit, post-hit, destroyed) and DamageAPI's paired
// Pre/Post events for explosive, shrapnel and damage-over-time damage, plus ApiHost, the host's way
// to raise them around the game's own damage calls.
using System;
using System.Runtime.CompilerServices;
using Agents;
using EWC.CustomWeapon;
using Enemies;
using Il2CppInterop.Runtime.InteropTypes;
using Player;
using UnityEngine;

namespace EWC.CustomWeapon
{
    /// <summary>The agent that owns a custom weapon.</summary>
    public class WeaponOwner : Il2CppSystem.Object
    {
        public PlayerAgent Player { get; set; }
    }

    /// <summary>The game weapon a custom weapon is built on: its inventory slot.</summary>
    public class WeaponInfo : Il2CppSystem.Object
    {
        public InventorySlot InventorySlot { get; set; }

        public ItemEquippable Item { get; set; }
    }

    /// <summary>The mod's component on a weapon it customises.</summary>
    public class CustomWeaponComponent : MonoBehaviour
    {
        public WeaponOwner Owner { get; set; }

        public WeaponInfo Weapon { get; set; }

        /// <summary>The component on the item, added the first time the item is customised.</summary>
        public static CustomWeaponComponent For(ItemEquippable item, InventorySlot slot)
        {
            if (item == null) return null;
            CustomWeaponComponent cwc = item.GetComponent<CustomWeaponComponent>() ?? item.gameObject.AddComponent<CustomWeaponComponent>();
            cwc.Owner ??= new WeaponOwner();
            cwc.Owner.Player = item.Owner;
            cwc.Weapon ??= new WeaponInfo();
            cwc.Weapon.InventorySlot = slot;
            cwc.Weapon.Item = item;
            return cwc;
        }
    }

    /// <summary>What a projectile was fired with: the weapon component that fired it.</summary>
    public class ProjectileSettings : Il2CppSystem.Object
    {
        public CustomWeaponComponent CWC { get; set; }
    }

    /// <summary>A projectile in flight. PlayerIndex, SyncID and ShotIndex together tell one shot from the next.</summary>
    public class Projectile : MonoBehaviour
    {
        public bool IsManaged { get; set; }

        public ushort PlayerIndex { get; set; }

        public ushort SyncID { get; set; }

        public ushort ShotIndex { get; set; }

        public ProjectileSettings Settings { get; set; }

        public float Damage { get; set; }
    }

    /// <summary>The weapon slot damage came from, as the mod sends it.</summary>
    public struct pCWC
    {
        public InventorySlot slot;
    }
}

namespace EWC.API
{
    public static class ProjectileAPI
    {
        public static event Action<Projectile> OnProjectileSpawned;

        public static event Action<Projectile, Il2CppObjectBase> OnProjectileHit;

        public static event Action<Projectile, Il2CppObjectBase> OnProjectilePostHit;

        public static event Action<Projectile> OnProjectileDestroyed;

        internal static void Spawned(Projectile projectile) => OnProjectileSpawned?.Invoke(projectile);

        internal static void Hit(Projectile projectile, Il2CppObjectBase target) => OnProjectileHit?.Invoke(projectile, target);

        internal static void PostHit(Projectile projectile, Il2CppObjectBase target) => OnProjectilePostHit?.Invoke(projectile, target);

        internal static void Destroyed(Projectile projectile) => OnProjectileDestroyed?.Invoke(projectile);
    }

    /// <summary>Damage the mod deals itself: to an enemy's limb, by a player's weapon (its slot in pCWC).</summary>
    public delegate void DamageCallback(float damage, EnemyAgent enemy, Dam_EnemyDamageLimb limb, PlayerAgent source, pCWC cwc);

    public enum DamageSource
    {
        Explosive,
        Shrapnel,
        DOT,
    }

    public static class DamageAPI
    {
        public static event DamageCallback PreExplosiveDamage;
        public static event DamageCallback PostExplosiveDamage;
        public static event DamageCallback PreShrapnelDamage;
        public static event DamageCallback PostShrapnelDamage;
        public static event DamageCallback PreDOTDamage;
        public static event DamageCallback PostDOTDamage;

        internal static void Raise(DamageSource source, bool pre, float damage, EnemyAgent enemy, Dam_EnemyDamageLimb limb, PlayerAgent player, pCWC cwc)
        {
            DamageCallback handlers = source switch
            {
                DamageSource.Explosive => pre ? PreExplosiveDamage : PostExplosiveDamage,
                DamageSource.Shrapnel => pre ? PreShrapnelDamage : PostShrapnelDamage,
                _ => pre ? PreDOTDamage : PostDOTDamage,
            };
            handlers?.Invoke(damage, enemy, limb, player, cwc);
        }
    }

    /// <summary>The host's way to make the mod act: fire a projectile, land it, end it, and deal the mod's own damage.</summary>
    public static class ApiHost
    {
        private static ushort s_syncID;
        private static ushort s_shotIndex;

        /// <summary>The owner's weapon in the slot fires a projectile the mod manages (or, when asked, one it does not).</summary>
        public static Projectile SpawnProjectile(PlayerAgent owner, InventorySlot slot, float damage, bool managed = true)
        {
            if (owner == null) throw new ArgumentNullException(nameof(owner));
            ItemEquippable item = PlayerBackpackManager.TryGetBackpack(owner.Owner, out PlayerBackpack backpack) && backpack.TryGetBackpackItem(slot, out BackpackItem held)
                ? held.Instance
                : null;
            if (item == null) throw new InvalidOperationException($"no item in {slot}");
            var host = new GameObject("Projectile");
            Projectile projectile = host.AddComponent<Projectile>();
            projectile.IsManaged = managed;
            projectile.PlayerIndex = (ushort)Math.Max(0, owner.Owner != null ? owner.Owner.PlayerSlotIndex() : 0);
            projectile.SyncID = ++s_syncID;
            projectile.ShotIndex = ++s_shotIndex;
            projectile.Damage = damage;
            projectile.Settings = new ProjectileSettings { CWC = CustomWeaponComponent.For(item, slot) };
            ProjectileAPI.Spawned(projectile);
            return projectile;
        }

        /// <summary>The projectile lands on an enemy's limb: the hit, its damage through the limb, then the post-hit.</summary>
        public static void Hit(Projectile projectile, Dam_EnemyDamageLimb limb)
        {
            if (projectile == null || limb == null) return;
            ProjectileAPI.Hit(projectile, limb);
            PlayerAgent owner = projectile.Settings?.CWC?.Owner?.Player;
            uint category = projectile.Settings?.CWC?.Weapon?.Item?.GearCategoryData?.persistentID ?? 0u;
            limb.BulletDamage(projectile.Damage, owner, limb.transform.position, Vector3.forward, Vector3.back, true, 1f, 1f, category);
            ProjectileAPI.PostHit(projectile, limb);
        }

        /// <summary>The projectile is spent and removed.</summary>
        public static void Destroy(Projectile projectile)
        {
            if (projectile == null) return;
            ProjectileAPI.Destroyed(projectile);
            UnityEngine.Object.Destroy(projectile.gameObject);
        }

        /// <summary>
        /// The mod's own damage from the player's weapon in the slot: the Pre event, the health the
        /// enemy loses (applied straight to its damage base, past the game's receivers), the Post event.
        /// </summary>
        public static void Damage(DamageSource source, PlayerAgent player, Dam_EnemyDamageLimb limb, float damage, InventorySlot slot)
        {
            if (limb?.m_base == null) return;
            EnemyAgent enemy = limb.m_base.Owner;
            var cwc = new pCWC { slot = slot };
            DamageAPI.Raise(source, true, damage, enemy, limb, player, cwc);
            limb.m_base.ProcessReceivedDamage(damage, player, limb.transform.position, ES_HitreactType.None, limb.m_limbID);
            DamageAPI.Raise(source, false, damage, enemy, limb, player, cwc);
        }
    }
}
