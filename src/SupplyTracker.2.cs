/*
 * Measures how much of an ammo, tool or health delivery actually reached the receiver and credits
 * that effective share to the giver's impact counters. An ammo delivery opens an AmmoScope that
 * remembers the receiver's storage. Scopes are stacked per thread through Previous, and a nested
 * begin for the same giver and receiver shares one Root, so several ticks add up into one
 * SupplyUse. A replicated pickup names only the receiver, so NoteGive stores giver, receiver and
 * shares in a SupplyGiveLedger, and BeginAmmoPacket resolves the giver from an open scope, then a
 * stored give, then the master-side sender. EndAmmo and CompleteHealth then credit the giver and
 * count a consumption for the receiver.
 */
using System;
using System.Collections.Generic;
using Agents;
using Player;
using SNetwork;

namespace SelroTra.GTFOCombatPanel
{
    // Direct supply credit. A pack-user cannot identify a supply giver from the pickup
    // packet, so the tracker remembers who asked for that resupply and attributes only
    // observed effective use to them.
    internal static class SupplyTracker
    {
        /// <summary>
        /// Maps a giver lookup to the player object seen at NoteGive, so GiverFor can turn a ledger
        /// hit, which carries only a lookup, back into a player. It is emptied once the ledger has
        /// no pending gives.
        /// </summary>
        private static readonly Dictionary<ulong, SNetwork.SNet_Player> PackUsers = new Dictionary<ulong, SNetwork.SNet_Player>();
        /// <summary>
        /// Diagnostic keys already logged; Note prints each key's message only the first time until
        /// Reset.
        /// </summary>
        private static readonly HashSet<string> Logged = new HashSet<string>();
        /// <summary>
        /// Gives waiting for a matching pickup packet; each entry expires after
        /// SupplyGiveLedger.MaxAgeSeconds.
        /// </summary>
        private static readonly SupplyGiveLedger Gives = new SupplyGiveLedger();
        /// <summary>
        /// Innermost open ammo scope on the current thread; BeginAmmo pushes onto it and EndAmmo
        /// pops back to Previous.
        /// </summary>
        [ThreadStatic]
        private static AmmoScope _ammo;

        /// <summary>
        /// Clears the open scope, pending gives, stored pack users and logged keys, so first-time
        /// diagnostics can print again afterwards.
        /// </summary>
        internal static void Reset()
        {
            _ammo = null;
            Gives.Clear();
            PackUsers.Clear();
            Logged.Clear();
        }

        // Called on the pack user's machine when a give runs, so the pack user is the
        // known giver of this give.
        internal static void NoteGive(Player.PlayerAgent receiver,
                                      Player.PlayerAgent giver,
                                      float standard, float special, float tool)
        {
            try
            {
                // Gives outside a level are ignored.
                if (GameStateManager.CurrentStateName != eGameStateName.InLevel) return;

                SNetwork.SNet_Player giverOwner = giver != null ? giver.Owner : null;
                if (giverOwner == null)
                {
                    Note("ammo-give-null",
                        "an ammo give arrived without a giver agent, so no giver can be named for it: " +
                        "its efficiency is not invented.");
                    return;
                }
                SNetwork.SNet_Player receiverOwner = receiver != null ? receiver.Owner : null;
                if (receiverOwner == null) return;
                // A give is stored when either side is tracked, because the receiver's later
                // pickup must still be able to name this giver.
                if (!CombatTracker.ShouldTrack(giverOwner) && !CombatTracker.ShouldTrack(receiverOwner)) return;

                // Register refuses zero lookups, non-finite times, negative or non-finite shares
                // and gives whose shares are all zero; such gives are neither stored nor
                // remembered here.
                if (!Gives.Register(giverOwner.Lookup, receiverOwner.Lookup,
                                    standard, special, tool,
                                    Now()))
                {
                    return;
                }
                // Replaces any earlier entry for this giver with the current player object.
                PackUsers[giverOwner.Lookup] = giverOwner;
                Note("ammo-give",
                    "an ammo give was recorded on the pack user's machine: " +
                    $"giver={giverOwner.Lookup:X}, receiver={receiverOwner.Lookup:X}, " +
                    $"shares={standard:0.###}/{special:0.###}/{tool:0.###}; the replicated pickup " +
                    "names only the receiver, so this pair is what will name the giver.");
            }
            catch (Exception ex) { Note("ammo-give-error", "supply give capture skipped: " + ex.Message); }
        }

        /// <summary>
        /// Entry point for the direct give hook. Agents are turned into owners, which may be null;
        /// the overload rejects a null receiver and returns null.
        /// </summary>
        internal static AmmoScope BeginAmmo(PlayerAgent receiver, PlayerAgent giver)
        {
            Note("ammo-fire", "the ammo give hook fired for the first time: the receiver's pack is measured around the give.");
            return BeginAmmo(receiver?.Owner, giver?.Owner);
        }

        /// <summary>
        /// Returns null when not in a level, with no receiver, when neither party is tracked, or
        /// when the receiver has no ammo storage. EndAmmo ignores a null scope, so callers can pass
        /// the result straight through.
        /// </summary>
        private static AmmoScope BeginAmmo(SNetwork.SNet_Player receiver, SNetwork.SNet_Player giver)
        {
            try
            {
                if (GameStateManager.CurrentStateName != eGameStateName.InLevel || receiver == null ||
                    (!CombatTracker.ShouldTrack(giver) && !CombatTracker.ShouldTrack(receiver))) return null;
                if (!PlayerBackpackManager.TryGetBackpack(receiver, out PlayerBackpack backpack) ||
                    backpack?.AmmoStorage == null)
                {
                    Note("ammo-storage", "supply skipped: receiver ammo storage is unavailable.");
                    return null;
                }
                // Storage keeps the native pointer of the storage that this scope measures.
                var next = new AmmoScope
                {
                    Previous = _ammo,
                    Giver = giver,
                    Receiver = receiver.Lookup,
                    ReceiverOwner = receiver,
                    Storage = backpack.AmmoStorage.Pointer
                };
                // If the open scope's root has the same giver and receiver, the new scope joins
                // that root, so ticks from nested calls add into one SupplyUse and only one record
                // is made. Otherwise this scope is its own root. Two null givers compare as equal
                // here.
                next.Root = _ammo != null && _ammo.Root.Giver?.Lookup == giver?.Lookup &&
                    _ammo.Root.Receiver == receiver.Lookup
                    ? _ammo.Root
                    : next;
                _ammo = next;
                return next;
            }
            catch (Exception ex) { Note("ammo-begin", "supply capture skipped: " + ex.Message); return null; }
        }

        /// <summary>
        /// Entry point for the replicated pickup packet. The packet names only the receiver, so the
        /// giver must be resolved before measuring.
        /// </summary>
        internal static AmmoScope BeginAmmoPacket(pAmmoGive data)
        {
            try
            {
                Note("ammo-packet-fire", "the ammo give packet callback fired for the first time: the receiver is explicit in the packet and the giver is the pack user this machine remembered, never the machine that forwarded the packet.");
                data.targetPlayer.GetPlayer(out var target);
                if (target == null) return null;
                // An open scope whose root is for this receiver supplies the giver that call
                // carried, which may itself be null.
                var scoped = _ammo != null && _ammo.Root.Receiver == target.Lookup ? _ammo.Root.Giver : null;
                SNetwork.SNet_Player relayed = null;
                var candidate = default(SupplySenderCandidate);
                // Only the master asks who sent the packet, and only while
                // ScanReceiveScopePatch.Depth is above zero. Any failure in that lookup leaves
                // relayed null and the candidate empty.
                if (SNetwork.SNet.IsMaster && ScanReceiveScopePatch.Depth > 0)
                {
                    try
                    {
                        if (SNetwork.SNet.Replication.TryGetLastSender(out var sender, false) && sender != null)
                        {
                            relayed = sender;
                            // The sender qualifies only as a remote player holding a slot;
                            // isMaster is passed as true because this branch runs only on the
                            // master.
                            candidate = new SupplySenderCandidate
                            {
                                Lookup = sender.Lookup,
                                Allowed = SupplyGiverRule.SenderAllowed(true, sender.IsLocal, sender.IsInSlot)
                            };
                        }
                    }
                    catch (Exception) { }
                }
                SupplyGiverSource source;
                // A scoped giver wins even when no stored give matches. Otherwise a give for this
                // receiver whose three shares match within tolerance is used, and then an allowed
                // sender. A miss leaves source as None.
                Gives.TryResolve(target.Lookup, data.ammoStandardRel, data.ammoSpecialRel,
                                 data.ammoClassRel, Now(), scoped != null ? scoped.Lookup : 0,
                                 candidate, out var observedGiver, out source);
                // Turns the resolved source back into a player. For Give the player comes from
                // PackUsers, so a lookup not stored there gives null.
                var giver = GiverFor(source, scoped, relayed, observedGiver);
                // Once no give is pending, the stored pack users are dropped as well.
                if (Gives.Count == 0) PackUsers.Clear();
                switch (source)
                {
                    case SupplyGiverSource.Scope:
                        Note("ammo-giver-scope", "the ammo pickup was named by the nested give that is still running: the giver is the agent that call carried.");
                        break;
                    case SupplyGiverSource.Give:
                        Note("ammo-giver-give", "the ammo pickup was named by the give this machine remembered, so a client credits the pack user instead of the master that forwarded the packet.");
                        break;
                    case SupplyGiverSource.Sender:
                        Note("ammo-giver-sender", "the ammo pickup was named by the delivery sender on the authority machine, which is the player that asked for the give.");
                        break;
                    default:
                        Note("ammo-giver-unknown", "an ammo pickup arrived that this machine never gave and cannot attribute: it is measured, its consumption is credited to the receiver, and no efficiency is fabricated for a giver that is not known here.");
                        break;
                }
                // The scope is opened even when no giver is known, so the receiver's use is still
                // measured if the receiver is tracked.
                return BeginAmmo(target, giver);
            }
            catch (Exception ex) { Note("ammo-packet", "supply packet skipped: " + ex.Message); return null; }
        }

        /// <summary>
        /// The ledger's lookup matters only for Give; Scope and Sender return players already at
        /// hand, and None returns null.
        /// </summary>
        private static SNet_Player GiverFor(SupplyGiverSource source, SNet_Player scoped, SNet_Player relayed, ulong lookup)
        {
            switch (source)
            {
                case SupplyGiverSource.Scope: return scoped;
                case SupplyGiverSource.Give: return PackUsers.TryGetValue(lookup, out var p) ? p : null;
                case SupplyGiverSource.Sender: return relayed;
                default: return null;
            }
        }

        /// <summary>
        /// Adds one tick to the root scope's use: the rise from Before to the current storage
        /// total, capped at Intended.
        /// </summary>
        internal static void CompleteAmmo(AmmoChange change)
        {
            if (change == null) return;
            try { change.Root.Use.AddChange(change.Before, AmmoTotal(change.Storage, change.Type), change.Intended); }
            catch (Exception ex)
            {
                // A failed read feeds NaN, which marks the whole use invalid, so it is never
                // credited.
                change.Root.Use.AddChange(double.NaN, 0, change.Intended);
                Note("ammo-after", "supply read failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Standard and special ammo count the pack plus the clip in the matching slot; any other
        /// type counts the pack only. For example, 40 in the pack and 20 in the clip gives 60.
        /// </summary>
        private static double AmmoTotal(PlayerAmmoStorage storage, AmmoType type)
        {
            double total = storage.GetAmmoInPack(type);
            if (type == AmmoType.Standard || type == AmmoType.Special)
                total += storage.GetClipAmmoFromSlot(PlayerAmmoStorage.GetSlotFromAmmoType(type));
            return total;
        }

        /// <summary>
        /// Pops the scope if it is still innermost. Only the root records, so a nested scope stops
        /// after popping, and an error in the wrapped call drops the record.
        /// </summary>
        internal static void EndAmmo(AmmoScope scope, Exception error)
        {
            if (scope == null) return;
            if (ReferenceEquals(_ammo, scope)) _ammo = scope.Previous;
            if (!ReferenceEquals(scope.Root, scope)) return;
            if (error != null) return;
            try
            {
                // Credits the giver, which Record skips when untracked or null, labelled tool or
                // ammo by the Tool flag.
                Record(scope.Giver, scope.Use, scope.Tool ? "tool" : "ammo");
                if (CombatTracker.ShouldTrack(scope.ReceiverOwner))
                {
                    // Usefulness is a local fact about the machine receiving the pack.
                    scope.Use.RecordConsumption(CombatTracker.ObservePlayer(scope.ReceiverOwner).Impact,
                                                !scope.Tool);
                }
            }
            catch (Exception ex) { Note("ammo-record", "supply result skipped: " + ex.Message); }
        }

        /// <summary>
        /// Takes a snapshot before a heal. A source that is not a player agent leaves the giver
        /// null, and the heal is still measured when the receiver is tracked.
        /// </summary>
        internal static HealthChange CaptureHealth(Dam_PlayerDamageBase receiver, pAddHealthData data)
        {
            try
            {
                Note("health-fire", "the add health hook fired for the first time: a giver-sourced heal is measured around this callback.");
                if (GameStateManager.CurrentStateName != eGameStateName.InLevel || receiver == null) return null;
                if (!data.source.TryGet(out var source)) return null;
                var player = source?.TryCast<PlayerAgent>();
                var giver = player?.Owner;
                if (!CombatTracker.ShouldTrack(giver) && !CombatTracker.ShouldTrack(receiver.Owner?.Owner)) return null;
                // Amounts that are zero, negative or non-finite end the capture with null.
                double intended = data.health.Get(100f);
                if (intended <= 0 || !double.IsFinite(intended)) return null;
                return new HealthChange
                {
                    Giver = giver,
                    Receiver = receiver.Owner?.Owner,
                    Before = receiver.Health,
                    Intended = intended
                };
            }
            catch (Exception ex) { Note("health-before", "medical supply skipped: " + ex.Message); return null; }
        }

        /// <summary>
        /// Each heal gets its own SupplyUse, so, unlike ammo, heals are never merged across ticks.
        /// </summary>
        internal static void CompleteHealth(Dam_PlayerDamageBase receiver, HealthChange change)
        {
            if (change == null) return;
            try
            {
                var use = new SupplyUse();
                use.AddChange(change.Before, receiver.Health, change.Intended);
                Record(change.Giver, use, "medical");
                if (CombatTracker.ShouldTrack(change.Receiver))
                {
                    use.RecordConsumption(CombatTracker.ObservePlayer(change.Receiver).Impact, false);
                }
            }
            catch (Exception ex) { Note("health-after", "medical supply skipped: " + ex.Message); }
        }

        /// <summary>
        /// Credits only a tracked giver. An incomplete or invalid use leaves the counters untouched
        /// and logs the kind's unobserved key once.
        /// </summary>
        private static void Record(SNetwork.SNet_Player giver, SupplyUse use, string kind)
        {
            if (!CombatTracker.ShouldTrack(giver)) return;
            var player = CombatTracker.ObservePlayer(giver);
            if (!use.Record(player.Impact))
            {
                Note(kind + "-unobserved", kind + " supply use was not measured completely; no efficiency was fabricated.");
                return;
            }
            Note(kind + "-credited",
                $"supply utilization: {kind}, giver={player.Name}, effective={use.Effective:0.###}, " +
                $"intended={use.Intended:0.###}, uses={player.Impact.SupplyUses}, " +
                $"mean={player.Impact.SupplyEfficiency:P1}; packet pickups excluded.");
        }

        /// <summary>
        /// Falls back to 0 when the engine clock cannot be read.
        /// </summary>
        private static double Now()
        {
            try { return UnityEngine.Time.realtimeSinceStartup; }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// Prints at most once per key between Resets; a null Logger prints nothing.
        /// </summary>
        private static void Note(string key, string message)
        {
            if (Logged.Add(key)) Plugin.Logger?.LogInfo("[DIAG] " + message);
        }

        /// <summary>
        /// One ammo measurement frame. Previous links the per-thread stack, and Root points at the
        /// frame that owns the Use that gets recorded.
        /// </summary>
        internal sealed class AmmoScope
        {
            internal AmmoScope Previous, Root;
            internal SNetwork.SNet_Player Giver;
            internal ulong Receiver;
            internal SNetwork.SNet_Player ReceiverOwner;
            internal IntPtr Storage;
            /// <summary>
            /// Picks the tool label in Record, and when true stops EndAmmo from counting an ammo
            /// use for the receiver.
            /// </summary>
            internal bool Tool;
            internal readonly SupplyUse Use = new SupplyUse();
        }
        /// <summary>
        /// One tick to add into Root's use. Before is the storage total read earlier, and Type
        /// chooses whether the clip is counted.
        /// </summary>
        internal sealed class AmmoChange
        {
            internal AmmoScope Root;
            internal PlayerAmmoStorage Storage;
            internal AmmoType Type;
            internal double Before, Intended;
        }
        internal sealed class HealthChange
        {
            internal SNetwork.SNet_Player Giver, Receiver;
            internal double Before, Intended;
        }
    }

    // Measures only changes observed by the client applying the supply. Multiple ticks
    // inside one physical give become one row; 500 intended with 400 effective is 0.8.
    public sealed class SupplyUse
    {
        /// <summary>
        /// These flags make Record and RecordConsumption count at most once per use.
        /// </summary>
        private bool _recorded;
        private bool _consumptionRecorded;
        public double Intended { get; private set; }
        public double Effective { get; private set; }
        public int Changes { get; private set; }
        public bool Invalid { get; private set; }

        /// <summary>
        /// Counts one self-supply use, plus an ammo use when ammo is true, for the receiver. It
        /// only counts a complete use with positive intended and effective amounts that has not
        /// been counted before, and each counter stops at long.MaxValue.
        /// </summary>
        public bool RecordConsumption(ImpactCounters receiver, bool ammo)
        {
            if (_consumptionRecorded || receiver == null || Invalid || Changes == 0 ||
                !double.IsFinite(Intended) || !double.IsFinite(Effective) ||
                Intended <= 0.0 || Effective <= 0.0)
            {
                return false;
            }
            if (receiver.SelfSupplyUses < long.MaxValue) receiver.SelfSupplyUses++;
            if (ammo && receiver.SelfAmmoUses < long.MaxValue) receiver.SelfAmmoUses++;
            _consumptionRecorded = true;
            return true;
        }

        /// <summary>
        /// Any non-finite value, a negative before, a drop of more than 0.0001 or a non-positive
        /// intended marks the whole use invalid for good. Otherwise Effective gains the rise,
        /// clamped between 0 and intended. With before 100 and intended 50, an after of 130 adds 30
        /// and an after of 170 adds 50.
        /// </summary>
        public void AddChange(double before, double after, double intended)
        {
            if (!double.IsFinite(before) || !double.IsFinite(after) || !double.IsFinite(intended) ||
                before < 0.0 || after < before - 0.0001 || intended <= 0.0)
            {
                Invalid = true;
                return;
            }
            Intended += intended;
            Effective += Math.Min(intended, Math.Max(0.0, after - before));
            Changes++;
        }
        /// <summary>
        /// Passes effective and intended to the counters once. Unlike RecordConsumption, a use with
        /// zero effective is still recorded.
        /// </summary>
        public bool Record(ImpactCounters counters)
        {
            if (_recorded || counters == null || Invalid || Changes == 0 ||
                !double.IsFinite(Intended) || !double.IsFinite(Effective)) return false;
            counters.RecordSupply(Effective, Intended);
            _recorded = true;
            return true;
        }
    }

    public static class SupplyGiverRule
    {
        /// <summary>
        /// A sender qualifies only on the master, and only when it is a remote player holding a
        /// slot.
        /// </summary>
        public static bool SenderAllowed(bool isMaster, bool senderIsLocal, bool senderInSlot)
        {
            return isMaster && !senderIsLocal && senderInSlot;
        }
    }

    public sealed class SupplyGiveLedger
    {
        /// <summary>
        /// A give waits this long for its pickup; Prune drops it once now is past its registration
        /// time plus this value.
        /// </summary>
        public const double MaxAgeSeconds = 1.5;
        /// <summary>
        /// Largest absolute difference allowed per share when matching a pickup to a give.
        /// </summary>
        public const double ShareTolerance = 0.0001;
        /// <summary>
        /// When full, Register evicts the oldest entries first.
        /// </summary>
        public const int Capacity = 32;
        public int Count { get { return _pending.Count; } }

        public bool Register(ulong giver, ulong receiver, double standard, double special, double tool, double now)
        {
            if (giver == 0 || receiver == 0 || !double.IsFinite(now)) return false;
            if (!Usable(standard) || !Usable(special) || !Usable(tool)) return false;
            // At least one share must be positive.
            if (!(standard > 0.0) && !(special > 0.0) && !(tool > 0.0)) return false;
            // Expired gives are dropped before the capacity check, so only live entries count
            // toward it.
            Prune(now);
            while (_pending.Count >= Capacity) _pending.RemoveAt(0);
            _pending.Add(new Give
            {
                Giver = giver,
                Receiver = receiver,
                Standard = standard,
                Special = special,
                Tool = tool,
                ExpiresAt = now + MaxAgeSeconds
            });
            return true;
        }

        /// <summary>
        /// A scoped giver is accepted outright and removes only a matching give for that same pair.
        /// Otherwise the oldest give for this receiver whose three shares all match is used and
        /// removed. Failing that, an allowed non-zero sender is used. If nothing applies, it
        /// returns false with giver 0 and source None.
        /// </summary>
        public bool TryResolve(ulong receiver, double standard, double special, double tool, double now,
            ulong scopedGiver, SupplySenderCandidate sender, out ulong giver, out SupplyGiverSource source)
        {
            giver = 0;
            source = SupplyGiverSource.None;
            if (receiver == 0 || !double.IsFinite(now)) return false;
            Prune(now);
            if (scopedGiver != 0)
            {
                for (int index = 0; index < _pending.Count; index++)
                {
                    if (_pending[index].Giver == scopedGiver && _pending[index].Receiver == receiver &&
                        Matches(_pending[index], standard, special, tool))
                    {
                        // Removing the matched give keeps it from naming a later pickup.
                        _pending.RemoveAt(index);
                        break;
                    }
                }
                giver = scopedGiver;
                source = SupplyGiverSource.Scope;
                return true;
            }
            for (int i = 0; i < _pending.Count; i++)
            {
                if (_pending[i].Receiver != receiver || !Matches(_pending[i], standard, special, tool)) continue;
                giver = _pending[i].Giver;
                source = SupplyGiverSource.Give;
                _pending.RemoveAt(i);
                return true;
            }
            if (sender.Allowed && sender.Lookup != 0)
            {
                giver = sender.Lookup;
                source = SupplyGiverSource.Sender;
                return true;
            }
            return false;
        }

        public void Clear() { _pending.Clear(); }
        private static bool Usable(double share) { return double.IsFinite(share) && share >= 0.0; }

        private static bool Matches(Give give, double standard, double special, double tool)
        {
            return Near(give.Standard, standard) && Near(give.Special, special) && Near(give.Tool, tool);
        }

        private static bool Near(double remembered, double delivered)
        {
            // With a remembered share of 0.25, a delivered 0.25005 matches and 0.2502 does not; a
            // non-finite delivered share never matches.
            return double.IsFinite(delivered) && Math.Abs(remembered - delivered) <= ShareTolerance;
        }

        private void Prune(double now)
        {
            // Walking backwards keeps RemoveAt from skipping the entry that moves into the freed
            // index.
            for (int index = _pending.Count - 1; index >= 0; index--)
            {
                if (now > _pending[index].ExpiresAt) _pending.RemoveAt(index);
            }
        }

        private struct Give
        {
            public ulong Giver;
            public ulong Receiver;
            public double Standard;
            public double Special;
            public double Tool;
            public double ExpiresAt;
        }

        private readonly List<Give> _pending = new List<Give>();
    }
}
