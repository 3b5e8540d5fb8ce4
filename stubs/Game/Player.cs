// Stand-in for the game's players: the player agent (health, alive flag, inventory, sync state, the
// downed state and the gives of health, disinfection and ammo), the players in the level, the
// backpacks with their items and ammo storage, the revive interaction and the bot's scanner action.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Agents;
using Enemies;
using Gear;
using SNetwork;
using UnityEngine;

namespace Player
{
    public enum InventorySlot : byte
    {
        None = 0,
        GearStandard = 1,
        GearSpecial = 2,
        GearClass = 3,
        GearMelee = 10,
        ResourcePack = 5,
        Consumable = 6,
    }

    public enum AmmoType
    {
        Standard,
        Special,
        Class,
    }

    /// <summary>A player agent reference as it travels in a packet.</summary>
    public struct pPlayerAgent
    {
        private PlayerAgent _agent;

        public void Set(PlayerAgent agent) => _agent = agent;

        public bool TryGet(out PlayerAgent agent)
        {
            agent = _agent;
            return agent != null;
        }
    }

    /// <summary>What a player's machine sends about it: here, the shots fired since the last sync and the wielded slot.</summary>
    public class PlayerSync : Il2CppSystem.Object
    {
        public int FireCountSync;
        public InventorySlot WieldedSlotSync;
    }

    public class PlayerAgent : Agent
    {
        public const float PlayerHealthMax = 100f;

        public bool m_alive = true;

        public SNet_Player Owner { get; private set; }

        public Dam_PlayerDamageBase Damage { get; private set; }

        public PlayerInventoryBase Inventory { get; private set; }

        public PlayerSync Sync { get; } = new();

        public PlayerLocomotion Locomotion { get; private set; }

        /// <summary>Infection, 0..1, that disinfection takes away.</summary>
        public float Infection { get; set; }

        /// <summary>Readies the agent of a player: health, locomotion, and an inventory that is local or synced.</summary>
        public void Setup(SNet_Player owner, bool synced)
        {
            Owner = owner;
            name = owner != null ? owner.NickName : name;
            m_alive = true;
            Alive = true;
            Damage = GetComponent<Dam_PlayerDamageBase>() ?? gameObject.AddComponent<Dam_PlayerDamageBase>();
            Damage.Setup(this, PlayerHealthMax);
            Locomotion = new PlayerLocomotion(this);
            Inventory = synced ? gameObject.AddComponent<PlayerInventorySynced>() : gameObject.AddComponent<PlayerInventoryLocal>();
            Inventory.Owner = this;
            if (owner != null) owner.PlayerAgent = this;
        }

        /// <summary>Health at zero: the player falls and waits for a revive.</summary>
        public void GoDown()
        {
            if (!m_alive) return;
            m_alive = false;
            Alive = false;
            Locomotion.ChangeState(PlayerLocomotion.PLOC_State.Downed);
        }

        /// <summary>Heals this player by a share of its maximum health; the giver is named in the heal.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GiveHealth(PlayerAgent giverAgent, float amountRel)
        {
            var data = new pAddHealthData();
            data.source.Set(giverAgent);
            data.health.Set(amountRel * Damage.HealthMax, Damage.HealthMax);
            Damage.ReceiveAddHealth(data);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GiveDisinfection(float amountRel)
        {
            Infection = Mathf.Clamp01(Infection - amountRel);
        }

        /// <summary>
        /// Gives this player shares of a full pack of each ammo kind: the give is sent to the
        /// player's machine, where the backpack manager receives it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GiveAmmoRel(PlayerAgent giverAgent, float ammoStandardRel, float ammoSpecialRel, float ammoClassRel)
        {
            var data = new pAmmoGive { ammoStandardRel = ammoStandardRel, ammoSpecialRel = ammoSpecialRel, ammoClassRel = ammoClassRel };
            data.targetPlayer.SetPlayer(Owner);
            PlayerBackpackManager.ReceiveAmmoGive(data);
        }
    }

    public class PlayerLocomotion : Il2CppSystem.Object
    {
        public enum PLOC_State
        {
            Stand,
            Downed,
        }

        public PlayerLocomotion(PlayerAgent owner)
        {
            m_owner = owner;
            m_downed = new PLOC_Downed(owner);
        }

        public PlayerAgent m_owner;
        public PLOC_Downed m_downed;

        public PLOC_State m_currentStateEnum { get; private set; } = PLOC_State.Stand;

        public void ChangeState(PLOC_State state) => m_currentStateEnum = state;
    }

    /// <summary>The downed state: a revive ends it.</summary>
    public class PLOC_Downed : Il2CppSystem.Object
    {
        public PLOC_Downed(PlayerAgent owner)
        {
            m_owner = owner;
        }

        public PlayerAgent m_owner;

        /// <summary>The revive finished: health comes back and the player stands.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPlayerRevived()
        {
            if (m_owner == null || m_owner.m_alive) return;
            m_owner.Damage.OnRevive();
            m_owner.m_alive = true;
            m_owner.Alive = true;
            m_owner.Locomotion.ChangeState(PlayerLocomotion.PLOC_State.Stand);
        }
    }

    public static class PlayerManager
    {
        public static Il2CppSystem.Collections.Generic.List<PlayerAgent> PlayerAgentsInLevel { get; } = new();
    }

    /// <summary>One item of a backpack: the equipped instance in a slot.</summary>
    public class BackpackItem : Il2CppSystem.Object
    {
        public InventorySlot Slot;
        public ItemEquippable Instance;
    }

    /// <summary>The ammo a player carries for each kind, and the rounds in the clips of the guns.</summary>
    public class PlayerAmmoStorage : Il2CppSystem.Object
    {
        private readonly float[] _inPack = { 150f, 60f, 50f };
        private readonly float[] _max = { 300f, 120f, 100f };
        private readonly PlayerBackpack _backpack;

        /// <summary>A player sets out with half of what each ammo kind's pack holds.</summary>
        public PlayerAmmoStorage(PlayerBackpack backpack)
        {
            _backpack = backpack;
        }

        public float GetAmmoInPack(AmmoType ammoType) => _inPack[(int)ammoType];

        public float GetAmmoMaxCap(AmmoType ammoType) => _max[(int)ammoType];

        public static InventorySlot GetSlotFromAmmoType(AmmoType ammoType) => ammoType switch
        {
            AmmoType.Standard => InventorySlot.GearStandard,
            AmmoType.Special => InventorySlot.GearSpecial,
            _ => InventorySlot.GearClass,
        };

        /// <summary>The rounds in the clip of the gun in a slot (0 without one).</summary>
        public int GetClipAmmoFromSlot(InventorySlot slot) =>
            _backpack.TryGetBackpackItem(slot, out BackpackItem item) && item.Instance is BulletWeapon weapon ? weapon.m_clip : 0;

        /// <summary>Ammo lands in the pack, up to what the pack holds.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PickupAmmo(AmmoType ammoType, float ammoAmount)
        {
            if (!(ammoAmount > 0f)) return;
            int i = (int)ammoType;
            _inPack[i] = Mathf.Min(_max[i], _inPack[i] + ammoAmount);
        }

        /// <summary>Takes up to the asked rounds out of the pack; returns what it took.</summary>
        public int TakeAmmo(AmmoType ammoType, int rounds)
        {
            int i = (int)ammoType;
            int taken = Math.Max(0, Math.Min(rounds, (int)_inPack[i]));
            _inPack[i] -= taken;
            return taken;
        }
    }

    public class PlayerBackpack : Il2CppSystem.Object
    {
        private readonly Dictionary<InventorySlot, BackpackItem> _items = new();

        public PlayerBackpack()
        {
            AmmoStorage = new PlayerAmmoStorage(this);
        }

        public PlayerAmmoStorage AmmoStorage { get; }

        public bool TryGetBackpackItem(InventorySlot slot, out BackpackItem item) => _items.TryGetValue(slot, out item) && item != null;

        public void SetItem(InventorySlot slot, ItemEquippable instance) =>
            _items[slot] = new BackpackItem { Slot = slot, Instance = instance };
    }

    /// <summary>An ammo give as it travels to the receiving player.</summary>
    public struct pAmmoGive
    {
        public pPlayer targetPlayer;
        public float ammoStandardRel;
        public float ammoSpecialRel;
        public float ammoClassRel;
    }

    public static class PlayerBackpackManager
    {
        public const byte AmmoGiveReplicator = 30;

        private static readonly Dictionary<ulong, PlayerBackpack> s_backpacks = new();

        static PlayerBackpackManager()
        {
            SNet.Replication.Register(AmmoGiveReplicator, payload =>
            {
                if (payload == null || payload.Length < 20) return;
                var data = new pAmmoGive
                {
                    targetPlayer = new pPlayer { lookup = BitConverter.ToUInt64(payload, 0) },
                    ammoStandardRel = BitConverter.ToSingle(payload, 8),
                    ammoSpecialRel = BitConverter.ToSingle(payload, 12),
                    ammoClassRel = BitConverter.ToSingle(payload, 16),
                };
                ReceiveAmmoGive(data);
            });
        }

        /// <summary>An ammo give made on another player's machine arrives here as a packet from that player.</summary>
        public static void DeliverAmmoGive(SNet_Player from, pAmmoGive data)
        {
            var payload = new byte[20];
            BitConverter.TryWriteBytes(new Span<byte>(payload, 0, 8), data.targetPlayer.lookup);
            BitConverter.TryWriteBytes(new Span<byte>(payload, 8, 4), data.ammoStandardRel);
            BitConverter.TryWriteBytes(new Span<byte>(payload, 12, 4), data.ammoSpecialRel);
            BitConverter.TryWriteBytes(new Span<byte>(payload, 16, 4), data.ammoClassRel);
            SNet.Replication.Deliver(from, AmmoGiveReplicator, payload);
        }

        public static bool TryGetBackpack(SNet_Player player, out PlayerBackpack backpack)
        {
            backpack = null;
            return player != null && s_backpacks.TryGetValue(player.Lookup, out backpack) && backpack != null;
        }

        public static PlayerBackpack GetOrCreateBackpack(SNet_Player player)
        {
            if (!TryGetBackpack(player, out PlayerBackpack backpack))
            {
                backpack = new PlayerBackpack();
                s_backpacks[player.Lookup] = backpack;
            }
            return backpack;
        }

        public static void Clear() => s_backpacks.Clear();

        /// <summary>An ammo give arrived for a player: each share of a full pack is picked up into its ammo.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ReceiveAmmoGive(pAmmoGive data)
        {
            if (!data.targetPlayer.GetPlayer(out SNet_Player player) || !TryGetBackpack(player, out PlayerBackpack backpack)) return;
            PlayerAmmoStorage storage = backpack.AmmoStorage;
            if (data.ammoStandardRel > 0f) storage.PickupAmmo(AmmoType.Standard, data.ammoStandardRel * storage.GetAmmoMaxCap(AmmoType.Standard));
            if (data.ammoSpecialRel > 0f) storage.PickupAmmo(AmmoType.Special, data.ammoSpecialRel * storage.GetAmmoMaxCap(AmmoType.Special));
            if (data.ammoClassRel > 0f) storage.PickupAmmo(AmmoType.Class, data.ammoClassRel * storage.GetAmmoMaxCap(AmmoType.Class));
        }
    }

    /// <summary>A bot's use of its enemy scanner: the scan state starts a sweep and tags what it found.</summary>
    public class PlayerBotActionUseEnemyScanner : Il2CppSystem.Object
    {
        public PlayerBotActionUseEnemyScanner(PlayerAgent agent)
        {
            m_agent = agent;
        }

        public PlayerAgent m_agent;

        /// <summary>When this scan started (game time); NaN before the first.</summary>
        public float m_scanStartTime = float.NaN;

        /// <summary>The enemies the bot has in its scanner's view.</summary>
        public Il2CppSystem.Collections.Generic.List<EnemyAgent> m_targets = new();

        /// <summary>The bot enters the scan state: the scan starts now.</summary>
        public void EnterStateScan()
        {
            m_scanStartTime = Time.time;
        }

        /// <summary>The scan state's update: the bot's scanner tags every enemy in view, at the bot's position.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateStateScan()
        {
            if (m_agent == null || float.IsNaN(m_scanStartTime) || !PlayerBackpackManager.TryGetBackpack(m_agent.Owner, out PlayerBackpack backpack)
                || !backpack.TryGetBackpackItem(InventorySlot.GearClass, out BackpackItem item) || item.Instance is not EnemyScanner scanner)
                return;
            scanner.BotTag(m_agent.transform.position, m_targets);
        }
    }
}

/// <summary>What a player holds: the wielded slot and item, taken from the player's backpack.</summary>
public class PlayerInventoryBase : MonoBehaviour
{
    public Player.PlayerAgent Owner { get; set; }

    public Player.InventorySlot WieldedSlot { get; private set; } = Player.InventorySlot.None;

    public ItemEquippable WieldedItem { get; private set; }

    public void Wield(Player.InventorySlot slot)
    {
        if (Owner == null || !Player.PlayerBackpackManager.TryGetBackpack(Owner.Owner, out Player.PlayerBackpack backpack)
            || !backpack.TryGetBackpackItem(slot, out Player.BackpackItem item))
            return;
        WieldedSlot = slot;
        WieldedItem = item.Instance;
    }
}

/// <summary>The inventory of a player run on this machine.</summary>
public class PlayerInventoryLocal : PlayerInventoryBase
{
}

/// <summary>The inventory of a player run on another machine: it follows that player's syncs.</summary>
public class PlayerInventorySynced : PlayerInventoryBase
{
    /// <summary>Applies the latest sync: wield the synced slot, then play the shots it counted.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetSync()
    {
        if (Owner == null) return;
        Player.PlayerSync sync = Owner.Sync;
        if (sync.WieldedSlotSync != Player.InventorySlot.None && sync.WieldedSlotSync != WieldedSlot) Wield(sync.WieldedSlotSync);
        int shots = sync.FireCountSync;
        sync.FireCountSync = 0;
        BulletWeapon weapon = WieldedItem as BulletWeapon;
        for (int i = 0; i < shots && weapon != null; i++) weapon.Fire(true);
    }
}

/// <summary>The revive interaction on a downed player: the reviver's progress is synced to all.</summary>
public class Interact_Revive : MonoBehaviour
{
    public struct pPlayerReviveState
    {
        public Player.pPlayerAgent TargetPlayer;
        public Player.pPlayerAgent SourcePlayer;
        public bool State;
    }

    public Player.PlayerAgent m_owner;

    /// <summary>Who is reviving whom, and whether the reviver is at it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncReviverState(pPlayerReviveState state)
    {
        m_reviverActive = state.State;
    }

    public bool m_reviverActive;

    /// <summary>A reviver holds the interaction until it completes: the downed player is revived, then the reviver lets go.</summary>
    public void Revive(Player.PlayerAgent reviver)
    {
        if (m_owner == null || reviver == null || m_owner.m_alive || !reviver.m_alive) return;
        var state = new pPlayerReviveState { State = true };
        state.TargetPlayer.Set(m_owner);
        state.SourcePlayer.Set(reviver);
        SyncReviverState(state);
        m_owner.Locomotion.m_downed.OnPlayerRevived();
        state.State = false;
        SyncReviverState(state);
    }
}
