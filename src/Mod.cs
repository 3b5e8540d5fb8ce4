using BepInEx;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Utils;
using Enemies;
using GameData;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SelroTra.GTFOCombatPanel {
    /// <summary>Whose creations a spawn total covers. Unknown is 0, so a default total proves nothing.</summary>
    public enum SpawnScope { Unknown, Local, Squad }

    /// <summary>
    /// Spawn total with its scope. A squad-wide total is issued only when
    /// the local host armed the level from the generating phase and its
    /// role never changed; otherwise the same facts render a LOCAL total.
    /// </summary>
    public readonly struct SpawnTotal {
        public readonly long Created;
        public readonly SpawnScope Scope;
        public SpawnTotal(long created, SpawnScope scope) {
            // Negative counts are clamped to 0.
            Created = created < 0 ? 0L : created;
            Scope = scope;
        }
        /// <summary>True only when proven SQUAD-wide.</summary>
        public bool Known => Scope == SpawnScope.Squad;
        public bool Any => Scope != SpawnScope.Unknown;
        public static SpawnTotal Unknown => new SpawnTotal(0, SpawnScope.Unknown);
    }

    public sealed class SquadSpawnLedger {
        private readonly HashSet<int> _created = new HashSet<int>();
        private bool _armed, _fromGenerating, _masterAtStart, _unproven;
        public int Count => _created.Count;
        /// <summary>True only while this level is armed.</summary>
        public bool Armed => _armed;
        /// <summary>True only when the armed level was started from the generating phase.</summary>
        public bool FromGenerating => _armed && _fromGenerating;
        /// <summary>Set when ownership/scope was inverted or contradicted.</summary>
        public bool Unproven => _unproven;
        /// <summary>Reset AND arm for this level.
        /// <paramref name="fromGenerating"/> tells whether the level was
        /// started from the generating phase.</summary>
        public void Begin(bool isMaster, bool fromGenerating) {
            _created.Clear();
            _armed = true;
            _fromGenerating = fromGenerating;
            _masterAtStart = isMaster;
            _unproven = false;
        }
        /// <summary>Any contradiction between the role latched at Start and
        /// the role asserted at a later Observe/Total taints the level.</summary>
        public void NoteRole(bool isMaster) {
            if (_armed && isMaster != _masterAtStart) _unproven = true;
        }
        /// <summary>Only in-level (armed) creations count; a creation seen
        /// while not armed marks the level unproven and is ignored.</summary>
        public bool Observe(bool isMaster, int identity) {
            // Identity 0 is never counted and leaves the state unchanged.
            if (identity == 0) return false;
            // Begin clears this taint, so it only lasts until the next level is armed.
            if (!_armed) { _unproven = true; return false; }
            NoteRole(isMaster);
            // The set drops repeated identities, so a duplicate returns false and does not add to
            // the count.
            return _created.Add(identity);
        }
        public SpawnTotal Total(bool isMaster) {
            // Calling Total also checks the role, so a host change since Begin taints the level
            // for good, until Begin or Reset.
            NoteRole(isMaster);
            // Squad scope needs all of: armed, started from the generating phase, never tainted,
            // and master both at Begin and now. Failing any of these falls through to a LOCAL
            // total.
            if (_armed && _fromGenerating && !_unproven && _masterAtStart && isMaster)
                return new SpawnTotal(_created.Count, SpawnScope.Squad);
            // A zero count without squad proof reports Unknown rather than a LOCAL zero.
            if (_created.Count > 0)
                return new SpawnTotal(_created.Count, SpawnScope.Local);
            return SpawnTotal.Unknown;
        }
        public void Reset() {
            _created.Clear();
            _armed = false;
            _fromGenerating = false;
            _masterAtStart = false;
            _unproven = false;
        }
    }

}
