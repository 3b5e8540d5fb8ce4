using Agents;
using AIGraph;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Player;
using UnityEngine;
namespace SelroTra.GTFOCombatPanel;
