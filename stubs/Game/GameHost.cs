// Stand-in host control for the game: the one class a host program or test drives to play a short
// expedition without knowing the game's insides. Every call runs the game's own methods in the
// game's order (the ones the plug-in patches), on this machine's view of the session: a player run
// here (the local human, and bots on the master) acts through its own gear; a player run on another
// machine acts through what that machine would send (inventory syncs, tag requests, gives).
using System;
using System.Collections.Generic;
using System.Text;
using Agents;
using Enemies;
using GameData;
using Gear;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;

public static class GameHost
{
    /// <summary>The tool a player carries in the class slot.</summary>
    public enum ClassTool
    {
        Scanner,
        Sentry,
        Mines,
        Glue,
    }

    public const string StandardWeaponName = "Assault Rifle";
    public const string SpecialWeaponName = "Pump Shotgun";
    public const string MeleeWeaponName = "Sledgehammer";

    private const uint RundownId = 1;
    private static readonly Dictionary<ulong, ClassTool> s_tools = new();
    private static readonly List<EnemyAgent> s_enemies = new();
    private static readonly List<GameObject> s_levelObjects = new();
    private static bool s_ready;

    /// <summary>Builds the menu, the HUD, the network pump and the data blocks (once; every call does it when needed).</summary>
    public static void Init()
    {
        if (s_ready) return;
        s_ready = true;
        GuiManager.Setup();
        new GameObject("SNet").AddComponent<SNet_NetworkPump>();
        AddItemBlock(1, InventorySlot.GearStandard, StandardWeaponName);
        AddItemBlock(2, InventorySlot.GearSpecial, SpecialWeaponName);
        AddItemBlock(3, InventorySlot.GearMelee, MeleeWeaponName);
        AddItemBlock(4, InventorySlot.GearClass, ToolName(ClassTool.Scanner));
        AddItemBlock(5, InventorySlot.GearClass, ToolName(ClassTool.Sentry));
        AddItemBlock(6, InventorySlot.GearClass, ToolName(ClassTool.Mines));
        AddItemBlock(7, InventorySlot.GearClass, ToolName(ClassTool.Glue));
        AddItemBlock(8, InventorySlot.ResourcePack, "Resource Pack");
        ArchetypeDataBlock.AddBlock(new ArchetypeDataBlock { persistentID = 101, name = "Rifle", PublicName = StandardWeaponName, Damage = 10f, DefaultClipSize = 30 });
        ArchetypeDataBlock.AddBlock(new ArchetypeDataBlock { persistentID = 102, name = "Shotgun", PublicName = SpecialWeaponName, Damage = 4f, DefaultClipSize = 6, ShotgunBulletCount = 8 });
        GearCategoryDataBlock.AddBlock(new GearCategoryDataBlock { persistentID = 11, name = StandardWeaponName });
        GearCategoryDataBlock.AddBlock(new GearCategoryDataBlock { persistentID = 12, name = SpecialWeaponName });
        GearCategoryDataBlock.AddBlock(new GearCategoryDataBlock { persistentID = 13, name = MeleeWeaponName });
    }

    /// <summary>
    /// Joins a player to the session. The lookup is derived from the name unless given, so two
    /// processes that add the same names agree on it. The first local player becomes the master
    /// unless SetMaster names another. In a level, the player's agent spawns at once. Adding a
    /// player again changes its class tool (in a level, the new tool replaces the old one in hand).
    /// </summary>
    public static SNet_Player AddPlayer(string name, bool isLocal, bool isBot = false, ClassTool tool = ClassTool.Scanner, ulong lookup = 0)
    {
        Init();
        if (lookup == 0) lookup = LookupFor(name);
        SNet_Player player = SNet.AddPlayer(name, lookup, isLocal, isBot);
        if (!player.IsInSlot) throw new InvalidOperationException("the squad is full");
        bool changed = !s_tools.TryGetValue(player.Lookup, out ClassTool carried) || carried != tool;
        s_tools[player.Lookup] = tool;
        if (SNet.MasterLookup == 0 && player.IsLocal) SNet.MasterLookup = player.Lookup;
        if (Agent(player) is PlayerAgent agent && changed) EquipTool(agent, tool);
        if (GameStateManager.CurrentStateName == eGameStateName.InLevel) SpawnAgent(player);
        return player;
    }

    /// <summary>Makes this player the session's master (the host).</summary>
    public static void SetMaster(SNet_Player player) => SNet.MasterLookup = player != null ? player.Lookup : 0UL;

    /// <summary>The loopback ports of the byte channel: this game's and the peer game's (0 = none).</summary>
    public static void SetLoopback(int localPort, int peerPort)
    {
        SNet.LoopbackLocalPort = localPort;
        SNet.LoopbackPeerPort = peerPort;
    }

    public static PlayerAgent Agent(SNet_Player player) => player?.PlayerAgent as PlayerAgent;

    /// <summary>The item a player carries in a slot.</summary>
    public static ItemEquippable Item(SNet_Player player, InventorySlot slot) =>
        PlayerBackpackManager.TryGetBackpack(player, out PlayerBackpack backpack) && backpack.TryGetBackpackItem(slot, out BackpackItem item) ? item.Instance : null;

    public static IReadOnlyList<EnemyAgent> Enemies => s_enemies;

    /// <summary>
    /// Lobby, then the level is generated (every seated player gets an agent and its loadout), then
    /// the level is played. From a level or a result page the squad goes back to the lobby first.
    /// </summary>
    public static void StartLevel(string levelPrefix = "A1", string levelName = "Stand-in Expedition", string rundownName = "Stand-in Rundown")
    {
        Init();
        if (GameStateManager.CurrentStateName != eGameStateName.Lobby) ResetToLobby();
        RundownDataBlock.AddBlock(new RundownDataBlock { persistentID = RundownId, name = rundownName ?? string.Empty });
        RundownManager.ActiveRundownKey = "Local_" + RundownId;
        RundownManager.ActiveExpedition = new ExpeditionInTierData();
        RundownManager.ActiveExpedition.Descriptive.Prefix = levelPrefix ?? string.Empty;
        RundownManager.ActiveExpedition.Descriptive.PublicName = levelName ?? string.Empty;
        GameStateManager.ChangeState(eGameStateName.Generating);
        foreach (SNet_Player player in SNet.Slots.SlottedPlayers.ToArray()) SpawnAgent(player);
        GameStateManager.ChangeState(eGameStateName.InLevel);
    }

    /// <summary>Back to the lobby: the level's agents, enemies and placed things are gone.</summary>
    public static void ResetToLobby()
    {
        Init();
        GameStateManager.ChangeState(eGameStateName.Lobby);
        foreach (EnemyAgent enemy in s_enemies) if (enemy != null) UnityEngine.Object.DestroyImmediate(enemy.gameObject);
        s_enemies.Clear();
        foreach (GameObject thing in s_levelObjects) if (thing != null) UnityEngine.Object.DestroyImmediate(thing);
        s_levelObjects.Clear();
        foreach (PlayerAgent agent in PlayerManager.PlayerAgentsInLevel.ToArray())
        {
            if (agent == null) continue;
            if (agent.Owner != null) agent.Owner.PlayerAgent = null;
            UnityEngine.Object.DestroyImmediate(agent.gameObject);
        }
        PlayerManager.PlayerAgentsInLevel.Clear();
        PlayerBackpackManager.Clear();
    }

    /// <summary>Leaves the session: back to the lobby, every player gone, the socket closed.</summary>
    public static void LeaveSession()
    {
        ResetToLobby();
        SNet.Leave();
        s_tools.Clear();
        GameStateManager.ChangeState(eGameStateName.NoLobby);
    }

    /// <summary>An enemy spawns in the level: set up with its health, asleep or awake, a Scout or not.</summary>
    public static EnemyAgent SpawnEnemy(string name, float healthMax, bool sleeping = false, bool scout = false)
    {
        RequireLevel();
        var host = new GameObject(name ?? "Enemy");
        EnemyAgent enemy = host.AddComponent<EnemyAgent>();
        enemy.CourseNode = new AIGraph.AIG_CourseNode { NodeID = 1 };
        enemy.Setup(name, healthMax, scout, sleeping);
        s_enemies.Add(enemy);
        return enemy;
    }

    /// <summary>
    /// The player fires the gun in the slot once at the target (an enemy's limb, its weakspot when
    /// asked, or another player), or at nothing. For a shotgun, pelletsOnTarget says how many of the
    /// pellets land (-1: all).
    /// </summary>
    public static void Fire(SNet_Player player, InventorySlot slot, Agent target = null, int limb = 0, bool weakspot = false, int pelletsOnTarget = -1)
    {
        PlayerAgent agent = RequireAgent(player);
        if (Item(player, slot) is not BulletWeapon weapon) throw new ArgumentException($"{player.NickName} has no gun in {slot}");
        weapon.AimTarget = AimAt(target, limb, weakspot);
        weapon.PelletsOnTarget = pelletsOnTarget;
        try
        {
            if (RunsHere(player))
            {
                agent.Inventory.Wield(slot);
                weapon.Fire(true);
            }
            else
            {
                // A wield change is replicated when it happens, in its own sync before the shot's.
                agent.Sync.WieldedSlotSync = slot;
                if (agent.Inventory.WieldedSlot != slot) (agent.Inventory as PlayerInventorySynced)?.GetSync();
                agent.Sync.FireCountSync++;
                (agent.Inventory as PlayerInventorySynced)?.GetSync();
            }
        }
        finally
        {
            weapon.AimTarget = null;
            weapon.PelletsOnTarget = -1;
        }
    }

    /// <summary>A melee swing that lands on the enemy's limb (its weakspot when asked).</summary>
    public static void Melee(SNet_Player player, EnemyAgent enemy, int limb = 0, bool weakspot = false)
    {
        PlayerAgent agent = RequireAgent(player);
        if (Item(player, InventorySlot.GearMelee) is not MeleeWeaponFirstPerson melee) throw new InvalidOperationException("no melee weapon");
        agent.Inventory.Wield(InventorySlot.GearMelee);
        melee.Swing(AimAt(enemy, limb, weakspot) as Dam_EnemyDamageLimb);
    }

    /// <summary>The player shoves the enemy.</summary>
    public static void Push(SNet_Player player, EnemyAgent enemy)
    {
        RequireAgent(player);
        if (Item(player, InventorySlot.GearMelee) is not MeleeWeaponFirstPerson melee) throw new InvalidOperationException("no melee weapon");
        melee.Push(enemy?.Damage);
    }

    /// <summary>Fire the player set burns the enemy.</summary>
    public static void Burn(SNet_Player player, EnemyAgent enemy, float damage)
    {
        PlayerAgent agent = RequireAgent(player);
        if (enemy?.Damage == null) return;
        var data = new pSmallDamageData { damage = damage };
        data.source.Set(agent);
        enemy.Damage.ReceiveFireDamage(data);
    }

    /// <summary>
    /// The owner fires an explosive round from the gun in the slot; its blast then hits the enemy.
    /// The master applies the blast of a player run on another machine; a client gets only its health.
    /// </summary>
    public static void Explosion(SNet_Player owner, EnemyAgent enemy, float damage, InventorySlot slot = InventorySlot.GearSpecial)
    {
        Fire(owner, slot);
        if (enemy?.Damage == null) return;
        if (MasterApplies(owner)) MasterAppliedHit(enemy, damage, enemy.transform.position);
        else enemy.Damage.ReceiveExplosionDamage(new pExplosionDamageData { damage = damage, position = enemy.transform.position });
    }

    /// <summary>The enemy winds up an attack (a hit react now interrupts it).</summary>
    public static void EnemyCharges(EnemyAgent enemy) => enemy?.ChargeAttack();

    /// <summary>The enemy's attack lands on the player.</summary>
    public static void EnemyHits(EnemyAgent enemy, SNet_Player player, float damage) => enemy?.AttackPlayer(RequireAgent(player), damage);

    /// <summary>The player goes down: a blow (from the attacker, if any) takes all the health left.</summary>
    public static void Down(SNet_Player player, Agent attacker = null)
    {
        PlayerAgent agent = RequireAgent(player);
        if (!agent.m_alive) return;
        var data = new pFullDamageData { damage = agent.Damage.Health, limbID = -1, position = agent.transform.position };
        data.source.Set(attacker);
        agent.Damage.ReceiveMeleeDamage(data);
    }

    /// <summary>The reviver holds the revive interaction on the downed player until it completes.</summary>
    public static void Revive(SNet_Player reviver, SNet_Player downed)
    {
        RequireAgent(downed).GetComponent<Interact_Revive>()?.Revive(RequireAgent(reviver));
    }

    /// <summary>The owner places a sentry (the owner's tool must be the sentry).</summary>
    public static SentryGunInstance PlaceSentry(SNet_Player owner)
    {
        RequireTool(owner, ClassTool.Sentry);
        SentryGunInstance sentry = ((SentryGunFirstPerson)Item(owner, InventorySlot.GearClass)).PlaceSentry();
        if (sentry != null) s_levelObjects.Add(sentry.gameObject);
        return sentry;
    }

    /// <summary>
    /// One sentry bullet at the enemy (its weakspot when asked) that lands or misses. The master
    /// runs the sentry's fire update; another machine sees the bullet without its damage, and
    /// then the health the master's bullet took.
    /// </summary>
    public static void SentryFire(SentryGunInstance sentry, EnemyAgent target, bool hit = true, bool weakspot = false)
    {
        if (sentry?.Firing == null) throw new ArgumentNullException(nameof(sentry));
        Dam_EnemyDamageLimb limb = AimAt(target, 0, weakspot) as Dam_EnemyDamageLimb;
        sentry.Firing.m_target = limb;
        sentry.Firing.m_targetInSight = hit;
        if (SNet.IsMaster) sentry.Firing.UpdateFireMaster();
        else sentry.Firing.FireBullet(false);
        if (!SNet.IsMaster && hit && limb != null)
            MasterAppliedHit(target, sentry.Firing.m_damage * (limb.m_type == eLimbDamageType.Weakspot ? Dam_EnemyDamageLimb.WeakspotMultiplier : 1f), limb.transform.position);
    }

    /// <summary>
    /// The owner places a mine (the owner's tool must be the mine deployer). A mine placed on
    /// another machine arrives here as the session's spawn of it.
    /// </summary>
    public static MineDeployerInstance PlaceMine(SNet_Player owner)
    {
        PlayerAgent agent = RequireTool(owner, ClassTool.Mines);
        var deployer = (MineDeployerFirstPerson)Item(owner, InventorySlot.GearClass);
        MineDeployerInstance mine;
        if (RunsHere(owner))
        {
            deployer.PlaceMine();
            mine = deployer.LastPlaced;
        }
        else
        {
            mine = MineDeployerInstance.Spawn(agent, deployer.m_mineDamage);
        }
        if (mine != null) s_levelObjects.Add(mine.gameObject);
        return mine;
    }

    /// <summary>
    /// An enemy trips the mine; the enemies given are in its blast. The master applies the blast of
    /// a mine placed from another machine; a client sees it go off and gets only the health.
    /// </summary>
    public static void TriggerMine(MineDeployerInstance mine, params EnemyAgent[] inBlast)
    {
        if (mine == null) throw new ArgumentNullException(nameof(mine));
        if (mine.m_detonationComp is MineDeployerInstance_Detonate_Explosive explosive)
        {
            explosive.m_inBlast.Clear();
            bool masterApplies = MasterApplies(mine.Owner?.Owner);
            foreach (EnemyAgent enemy in inBlast ?? Array.Empty<EnemyAgent>())
            {
                if (!masterApplies) explosive.m_inBlast.Add(enemy);
                else if (enemy?.Damage != null) MasterAppliedHit(enemy, explosive.m_damage, explosive.transform.position);
            }
        }
        mine.SyncedTrigger();
    }

    /// <summary>The player picks the mine back up.</summary>
    public static void PickUpMine(SNet_Player player, MineDeployerInstance mine)
    {
        RequireAgent(player);
        mine?.PickUp();
    }

    /// <summary>The player's glue shot lands on the enemy (the player's tool must be the glue gun).</summary>
    public static void GlueEnemy(SNet_Player player, EnemyAgent enemy)
    {
        RequireTool(player, ClassTool.Glue);
        ((GlueGun)Item(player, InventorySlot.GearClass)).FireProjectile().LandOn(enemy?.Damage);
    }

    /// <summary>A weak door's blade in the level.</summary>
    public static LG_WeakDoorBladeDamage SpawnDoor(string name = "WeakDoor")
    {
        RequireLevel();
        var host = new GameObject(name);
        s_levelObjects.Add(host);
        return host.AddComponent<LG_WeakDoorBladeDamage>();
    }

    /// <summary>The player's glue shot lands on the door's blade.</summary>
    public static void GlueDoor(SNet_Player player, LG_WeakDoorBladeDamage door)
    {
        RequireTool(player, ClassTool.Glue);
        ((GlueGun)Item(player, InventorySlot.GearClass)).FireProjectile().LandOn(door);
    }

    /// <summary>The enemy beats on the door's blade.</summary>
    public static void EnemyHitsDoor(EnemyAgent enemy, LG_WeakDoorBladeDamage door, float damage) => enemy?.AttackDoor(door, damage);

    /// <summary>
    /// The giver uses a resource pack of this kind on the receiver (on itself when both are the
    /// same). A giver run on another machine makes its give there, and it arrives here.
    /// </summary>
    public static void GivePack(SNet_Player from, SNet_Player to, ResourcePackType kind)
    {
        PlayerAgent giver = RequireAgent(from);
        PlayerAgent receiver = RequireAgent(to);
        ResourcePackFirstPerson pack = Equip<ResourcePackFirstPerson>(giver, InventorySlot.ResourcePack, 8, null, kind + " Pack");
        pack.m_packType = kind;
        pack.m_usesLeft = 1;
        if (RunsHere(from))
        {
            if (from.IsBot)
            {
                ResourcePackFirstPerson.ApplyPackBot(giver, receiver);
                return;
            }
            pack.m_actionReceiver = receiver;
            pack.ApplyPack();
            pack.m_actionReceiver = null;
            return;
        }
        switch (kind)
        {
            case ResourcePackType.Health:
                // The giver's GiveHealth ran on its machine; what arrives here is its heal.
                var heal = new pAddHealthData();
                heal.source.Set(giver);
                heal.health.Set(pack.m_packAmountRel * receiver.Damage.HealthMax, receiver.Damage.HealthMax);
                receiver.Damage.ReceiveAddHealth(heal);
                break;
            case ResourcePackType.Disinfection:
                receiver.GiveDisinfection(pack.m_packAmountRel);
                break;
            default:
                var data = new pAmmoGive
                {
                    ammoStandardRel = kind == ResourcePackType.Ammo ? pack.m_packAmountRel : 0f,
                    ammoSpecialRel = kind == ResourcePackType.Ammo ? pack.m_packAmountRel : 0f,
                    ammoClassRel = kind == ResourcePackType.Tool ? pack.m_packAmountRel : 0f,
                };
                data.targetPlayer.SetPlayer(to);
                PlayerBackpackManager.DeliverAmmoGive(from, data);
                break;
        }
    }

    /// <summary>
    /// The player sweeps the enemies with the scanner (the player's tool must be the scanner). The
    /// local human holds the sweep until it tags, so frames run (EngineHost.Frame) meanwhile; a
    /// human on another machine sends tag requests to the master; a bot scans through BotScan.
    /// </summary>
    public static void Scan(SNet_Player player, params EnemyAgent[] enemies)
    {
        if (player != null && player.IsBot)
        {
            BotScan(player, enemies);
            return;
        }
        RequireTool(player, ClassTool.Scanner);
        var scanner = (EnemyScanner)Item(player, InventorySlot.GearClass);
        if (player.IsLocal)
        {
            if (!scanner.StartSweep(enemies ?? Array.Empty<EnemyAgent>())) return;
            for (int guard = 0; scanner.m_tagging && guard < 10000; guard++) EngineHost.Frame();
            return;
        }
        SNet.TryGetPlayer(SNet.MasterLookup, out SNet_Player master);
        foreach (EnemyAgent enemy in enemies ?? Array.Empty<EnemyAgent>())
        {
            if (SNet.IsMaster) ToolSyncManager.ReceiveTagRequest(player, enemy);
            else ToolSyncManager.ReceiveTagEnemy(master, enemy);
        }
    }

    /// <summary>The bot's scan action tags the enemies at once (on the master; elsewhere the master's tags arrive).</summary>
    public static void BotScan(SNet_Player bot, params EnemyAgent[] enemies)
    {
        PlayerAgent agent = RequireTool(bot, ClassTool.Scanner);
        if (!RunsHere(bot))
        {
            SNet.TryGetPlayer(SNet.MasterLookup, out SNet_Player master);
            foreach (EnemyAgent enemy in enemies ?? Array.Empty<EnemyAgent>()) ToolSyncManager.ReceiveTagEnemy(master, enemy);
            return;
        }
        var action = new PlayerBotActionUseEnemyScanner(agent);
        foreach (EnemyAgent enemy in enemies ?? Array.Empty<EnemyAgent>()) action.m_targets.Add(enemy);
        action.EnterStateScan();
        action.UpdateStateScan();
    }

    /// <summary>
    /// The expedition ends: the state changes to the result and its page shows (its OnEnable runs).
    /// sectorsCleared (1..4) is how many sector icons the success page blinks in.
    /// </summary>
    public static void ShowResult(bool success, int sectorsCleared = 1)
    {
        Init();
        if (GuiManager.Current.m_pageExpeditionSuccess != null) GuiManager.Current.m_pageExpeditionSuccess.m_sectorsCleared = Math.Clamp(sectorsCleared, 1, 4);
        GameStateManager.ChangeState(success ? eGameStateName.ExpeditionSuccess : eGameStateName.ExpeditionFail);
    }

    /// <summary>Whether the player's actions run on this machine: the local human, and bots on the master.</summary>
    public static bool RunsHere(SNet_Player player) => player != null && (player.IsLocal || (player.IsBot && SNet.IsMaster));

    /// <summary>Whether a blast of this player's lands on the master, not here: a client's view of another machine's player.</summary>
    private static bool MasterApplies(SNet_Player owner) => !SNet.IsMaster && !RunsHere(owner);

    /// <summary>
    /// A hit the master applied reaches a client as the health it took (so the enemy can die here
    /// too), never as a Receive*Damage call of its own.
    /// </summary>
    private static void MasterAppliedHit(EnemyAgent enemy, float damage, Vector3 position) =>
        enemy.Damage.ProcessReceivedDamage(damage, null, position, ES_HitreactType.Heavy, -1);

    public static string ToolName(ClassTool tool) => tool switch
    {
        ClassTool.Sentry => "Sentry Gun",
        ClassTool.Mines => "Mine Deployer",
        ClassTool.Glue => "Glue Gun",
        _ => "Enemy Scanner",
    };

    private static void SpawnAgent(SNet_Player player)
    {
        if (player == null || player.PlayerAgent != null) return;
        var host = new GameObject("PlayerAgent " + player.NickName);
        PlayerAgent agent = host.AddComponent<PlayerAgent>();
        bool synced = !RunsHere(player);
        PlayerBackpackManager.GetOrCreateBackpack(player);
        agent.Setup(player, synced);
        host.AddComponent<Interact_Revive>().m_owner = agent;

        BulletWeapon standard = synced
            ? Equip<BulletWeaponSynced>(agent, InventorySlot.GearStandard, 1, GearCategoryDataBlock.GetBlock(11), StandardWeaponName)
            : Equip<BulletWeapon>(agent, InventorySlot.GearStandard, 1, GearCategoryDataBlock.GetBlock(11), StandardWeaponName);
        standard.Setup(ArchetypeDataBlock.GetBlock(101));
        BulletWeapon special = synced
            ? Equip<ShotgunSynced>(agent, InventorySlot.GearSpecial, 2, GearCategoryDataBlock.GetBlock(12), SpecialWeaponName)
            : Equip<Shotgun>(agent, InventorySlot.GearSpecial, 2, GearCategoryDataBlock.GetBlock(12), SpecialWeaponName);
        special.Setup(ArchetypeDataBlock.GetBlock(102));
        Equip<MeleeWeaponFirstPerson>(agent, InventorySlot.GearMelee, 3, GearCategoryDataBlock.GetBlock(13), MeleeWeaponName);
        EquipTool(agent, s_tools.TryGetValue(player.Lookup, out ClassTool chosen) ? chosen : ClassTool.Scanner);
        agent.Inventory.Wield(InventorySlot.GearStandard);
        agent.Sync.WieldedSlotSync = InventorySlot.GearStandard;
        PlayerManager.PlayerAgentsInLevel.Add(agent);
    }

    private static void EquipTool(PlayerAgent agent, ClassTool tool)
    {
        switch (tool)
        {
            case ClassTool.Sentry:
                Equip<SentryGunFirstPerson>(agent, InventorySlot.GearClass, 5, null, ToolName(tool));
                break;
            case ClassTool.Mines:
                Equip<MineDeployerFirstPerson>(agent, InventorySlot.GearClass, 6, null, ToolName(tool));
                break;
            case ClassTool.Glue:
                Equip<GlueGun>(agent, InventorySlot.GearClass, 7, null, ToolName(tool));
                break;
            default:
                Equip<EnemyScanner>(agent, InventorySlot.GearClass, 4, null, ToolName(tool));
                break;
        }
    }

    private static T Equip<T>(PlayerAgent agent, InventorySlot slot, uint itemId, GearCategoryDataBlock category, string name) where T : ItemEquippable
    {
        PlayerBackpack backpack = PlayerBackpackManager.GetOrCreateBackpack(agent.Owner);
        if (backpack.TryGetBackpackItem(slot, out BackpackItem old) && old.Instance != null) UnityEngine.Object.DestroyImmediate(old.Instance.gameObject);
        var host = new GameObject(name);
        host.transform.SetParent(agent.transform, false);
        T item = host.AddComponent<T>();
        item.Owner = agent;
        item.ItemDataBlock = ItemDataBlock.GetBlock(itemId);
        item.GearCategoryData = category;
        item.PublicName = name;
        item.ArchetypeName = name;
        backpack.SetItem(slot, item);
        return item;
    }

    private static void AddItemBlock(uint id, InventorySlot slot, string name) =>
        ItemDataBlock.AddBlock(new ItemDataBlock { persistentID = id, name = name, inventorySlot = slot });

    private static Component AimAt(Agent target, int limb, bool weakspot)
    {
        switch (target)
        {
            case EnemyAgent enemy when enemy.Damage != null:
                Dam_EnemyDamageLimb[] limbs = enemy.Damage.DamageLimbs;
                if (weakspot && enemy.Damage.Weakspot != null) return enemy.Damage.Weakspot;
                return limbs.Length == 0 ? null : limbs[Math.Clamp(limb, 0, limbs.Length - 1)];
            case PlayerAgent player:
                return player.Damage;
            default:
                return null;
        }
    }

    private static void RequireLevel()
    {
        Init();
        if (GameStateManager.CurrentStateName != eGameStateName.InLevel) throw new InvalidOperationException("not in a level (call StartLevel)");
    }

    private static PlayerAgent RequireAgent(SNet_Player player)
    {
        RequireLevel();
        if (player == null) throw new ArgumentNullException(nameof(player));
        return Agent(player) ?? throw new InvalidOperationException($"{player.NickName} has no agent in this level");
    }

    private static PlayerAgent RequireTool(SNet_Player player, ClassTool tool)
    {
        PlayerAgent agent = RequireAgent(player);
        if (!s_tools.TryGetValue(player.Lookup, out ClassTool carried) || carried != tool)
            throw new InvalidOperationException($"{player.NickName} does not carry the {ToolName(tool)}");
        return agent;
    }

    /// <summary>FNV-1a of the name: the same name gives the same lookup in every process; never 0.</summary>
    private static ulong LookupFor(string name)
    {
        ulong hash = 14695981039346656037UL;
        foreach (byte b in Encoding.UTF8.GetBytes(name ?? string.Empty))
        {
            hash ^= b;
            hash *= 1099511628211UL;
        }
        return hash == 0 ? 1UL : hash;
    }
}
