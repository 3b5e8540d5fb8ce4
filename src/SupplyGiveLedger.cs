using HarmonyLib;
using Il2CppInterop.Runtime;
using Player;
using SNetwork;

namespace SelroTra.GTFOCombatPanel;

/// When a packet's delivery sender may be named as its giver.
public static class SupplyGiverRule
{
    /// Only on the master, only for a remote sender, and only for a sender in a player slot.
    public static bool SenderAllowed(bool isMaster, bool senderIsLocal, bool senderInSlot)
    {
        // E.g. on the master a remote sender in a slot is allowed, while the master itself, or a
        // sender outside a slot, is never named.
        return isMaster && !senderIsLocal && senderInSlot;
    }
}
