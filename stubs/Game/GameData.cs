// Stand-in for the game's data blocks (items, weapon archetypes, gear categories, rundowns) and for the
// rundown manager that names the expedition being played.
using System.Collections.Generic;
using Player;

namespace GameData
{
    /// <summary>A table of data blocks of one kind, keyed by persistent id.</summary>
    public class GameDataBlockBase<T> : Il2CppSystem.Object where T : GameDataBlockBase<T>
    {
        private static readonly Dictionary<uint, T> s_blocks = new();

        public uint persistentID;
        public string name = string.Empty;

        public static bool HasBlock(uint id) => s_blocks.ContainsKey(id);

        public static T GetBlock(uint id) => s_blocks.TryGetValue(id, out T block) ? block : null;

        public static string GetBlockName(uint id) => s_blocks.TryGetValue(id, out T block) ? block.name : null;

        /// <summary>Adds a block to the table (or replaces the one with its id).</summary>
        public static T AddBlock(T block)
        {
            if (block != null) s_blocks[block.persistentID] = block;
            return block;
        }
    }

    public class ItemDataBlock : GameDataBlockBase<ItemDataBlock>
    {
        public InventorySlot inventorySlot;
    }

    public class ArchetypeDataBlock : GameDataBlockBase<ArchetypeDataBlock>
    {
        public string PublicName = string.Empty;
        public float Damage;
        public int DefaultClipSize;
        public int ShotgunBulletCount;
    }

    public class GearCategoryDataBlock : GameDataBlockBase<GearCategoryDataBlock>
    {
    }

    public class RundownDataBlock : GameDataBlockBase<RundownDataBlock>
    {
    }

    public class DescriptiveData : Il2CppSystem.Object
    {
        public string Prefix = string.Empty;
        public string PublicName = string.Empty;
    }

    public class ExpeditionInTierData : Il2CppSystem.Object
    {
        public DescriptiveData Descriptive = new();
    }
}

public static class RundownManager
{
    /// <summary>The rundown being played, as its data key ("Local_" and the block id).</summary>
    public static string ActiveRundownKey { get; set; } = string.Empty;

    public static GameData.ExpeditionInTierData ActiveExpedition { get; set; }
}
