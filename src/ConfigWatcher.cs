using BepInEx.Configuration;
namespace SelroTra.GTFOCombatPanel;
