using HarmonyLib;
namespace SelroTra.GTFOCombatPanel;
