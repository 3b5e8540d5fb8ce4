using Agents;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Player;
using UnityEngine;
namespace SelroTra.GTFOCombatPanel;
