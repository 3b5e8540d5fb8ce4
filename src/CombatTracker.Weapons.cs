using System;
using Gear;
using Player;
using SNetwork;

namespace SelroTra.GTFOCombatPanel;

internal static partial class CombatTracker
{
    private static bool _loggedSlotItem;

    /// <summary>
    /// The player's row for what sits in a slot: the item given, else the one the owner carries
    /// there. Rows are keyed by slot and archetype, so every path that names the same weapon lands
    /// on the same row. When no item can be read, the slot's best row stands in, or an unnamed row
    /// of that slot.
    /// </summary>
    internal static WeaponCombatStats ResolveWeapon(CombatPlayer player, SNet_Player owner, InventorySlot slot, ItemEquippable item, uint gearCategoryId = 0u)
    {
        item ??= SlotItem(owner, slot);
        if (item == null)
        {
            return WeaponRows.For(player.Weapons, (int)slot) ?? player.Weapon((int)slot, 0u, string.Empty);
        }
        var name = ItemName(item);
        // A category the damage carried outranks the one read from the item.
        var category = gearCategoryId != 0u ? gearCategoryId : GearCategoryOf(item);
        return player.Weapon((int)slot, ArchetypeOf(item), name, category, !string.IsNullOrEmpty(name));
    }

    /// <summary>
    /// The scanner a player carries as the class tool, or null when that tool is something else.
    /// </summary>
    internal static EnemyScanner ResolveScanner(SNet_Player owner) =>
        SlotItem(owner, InventorySlot.GearClass)?.TryCast<EnemyScanner>();

    /// <summary>
    /// The item a player carries in a slot, wielded or not; null when the backpack cannot be read.
    /// </summary>
    internal static ItemEquippable SlotItem(SNet_Player owner, InventorySlot slot)
    {
        try
        {
            if (owner == null || !PlayerBackpackManager.TryGetBackpack(owner, out var backpack) || backpack == null) return null;
            return backpack.TryGetBackpackItem(slot, out var carried) ? carried?.Instance?.TryCast<ItemEquippable>() : null;
        }
        catch (Exception ex)
        {
            // Logged once per session: a backpack that cannot be read fails on every row.
            if (!_loggedSlotItem)
            {
                _loggedSlotItem = true;
                LogImpact("slot item", ex);
            }
            return null;
        }
    }

    // A bullet weapon is told apart by its archetype; any other item by its item block.
    private static uint ArchetypeOf(ItemEquippable item)
    {
        try
        {
            var weapon = item.TryCast<BulletWeapon>();
            if (weapon?.ArchetypeData != null) return weapon.ArchetypeData.persistentID;
            return item.ItemDataBlock == null ? 0u : item.ItemDataBlock.persistentID;
        }
        catch { return 0u; }
    }

    // The archetype name when a bullet weapon has one, as the fire report shows it, else the
    // item's public name.
    private static string ItemName(ItemEquippable item)
    {
        try
        {
            var weapon = item.TryCast<BulletWeapon>();
            if (weapon != null && !string.IsNullOrEmpty(weapon.ArchetypeName)) return weapon.ArchetypeName;
            return item.PublicName ?? string.Empty;
        }
        catch { return string.Empty; }
    }
}
