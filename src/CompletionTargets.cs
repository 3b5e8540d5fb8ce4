using HarmonyLib;
using UnityEngine;
namespace SelroTra.GTFOCombatPanel;
