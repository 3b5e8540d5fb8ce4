/*
 * Enums name the row kinds, success or failure pages and host or client roles of a results
 * display; constants fix its background, row band and rule opacities.
 */
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Enemies;
using Player;

namespace SelroTra.GTFOCombatPanel {
    public enum ResultRowKind { Header, Total, Weapon, Spacer }
    public enum ResultPageKind { Success, Failure }
    public enum ResultPageRole { Host, Client }

    public static class ResultsAppearance {
        public const float BackgroundOpacity = 0.5f;
        public const float RowBandOpacity = 0.02f;
        public const float RuleOpacity = 0.12f;
    }
}
