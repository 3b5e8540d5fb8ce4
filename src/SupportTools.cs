/*
 * Parses comma-separated tag lists and decides whether any of a player's tool names marks them as
 * support. Matching is a case-insensitive substring test, and for each name the exclusion tags are
 * checked before the inclusion tags.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using BepInEx.Unity.IL2CPP.Utils;
using Player;
using GameData;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;
using HarmonyX = HarmonyLib;
using Player;

namespace SelroTra.GTFOCombatPanel
{
    /// <summary>
    /// Support-tool name matching. A tool counts as support when its item name
    /// contains any configured tag AND not any excluded tag.
    /// </summary>
    public static class SupportTools
    {
        public const string DefaultNames = "Bio Tracker,Enemy Scanner,生物追踪仪,Glue Gun,Glue Grenade,C-Foam,胶枪,粘胶,泡沫,Lock Melter,开锁器";
        public const string DefaultExcluded = "Sentry,哨戒炮,哨戒,Tripmine,Mine,绊雷,地雷";

        /// <summary>
        /// Splits on commas, trims each piece and drops empty ones, so " a, ,b " yields a and b;
        /// blank input yields an empty array.
        /// </summary>
        public static string[] Parse(string names)
        {
            if (string.IsNullOrWhiteSpace(names)) return new string[0];
            string[] parts = names.Split(',');
            List<string> result = new List<string>();
            foreach (string part in parts)
            {
                string trimmed = part.Trim();
                if (trimmed.Length > 0) result.Add(trimmed);
            }
            return result.ToArray();
        }

        public static bool IsSupport(IEnumerable<string> toolNames, string configured)
        {
            // No exclusions and no fallback, so only an included tag makes a tool count as
            // support.
            return IsSupport(toolNames, configured, null, false);
        }

        public static bool IsSupport(IEnumerable<string> toolNames, string included, string excluded, bool othersAsSupport)
        {
            if (toolNames == null) return false;
            string[] tags = Parse(included);
            string[] blocked = Parse(excluded);
            // Names are checked in order and the first match returns true; an excluded name is
            // skipped even if it also contains an included tag.
            foreach (string name in toolNames)
            {
                if (string.IsNullOrEmpty(name)) continue;
                bool isExcluded = false;
                foreach (string tag in blocked)
                    if (name.IndexOf(tag, StringComparison.OrdinalIgnoreCase) >= 0) { isExcluded = true; break; }
                if (isExcluded) continue;
                foreach (string tag in tags)
                    if (name.IndexOf(tag, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                // With othersAsSupport, any non-empty name that is not excluded counts as support
                // even without an included tag.
                if (othersAsSupport) return true;
            }
            return false;
        }
    }
}
