/*
 * Holds the plugin's fixed identifier, display name and version as compile-time strings.
 */
namespace SelroTra.GTFOCombatPanel {
    internal static class PluginInfo {
        internal const string Guid = "SelroTra.GTFOCombatPanel";
        internal const string Name = "GTFOCombatPanel";
        internal const string Version = "1.19.19";
    }
}
