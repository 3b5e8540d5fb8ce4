/*
 * Tracks ammo, tool and health gives during a level and credits what they achieved to per-player
 * impact counters. For ammo, NoteGive first remembers a give made on this machine in
 * SupplyGiveLedger. BeginAmmo or BeginAmmoPacket then opens a thread-local chain of scopes.
 * BeginAmmoChange and CompleteAmmo read the receiver's storage before and after each change,
 * adding to the root scope's SupplyUse, and EndAmmo pops the chain and records only when the root
 * closes. Heals are bracketed by CaptureHealth and CompleteHealth, and pack applications by
 * BeginApply, NoteHealthGive and EndApply through PackApplyLedger and MedicalPackCredit; Reset
 * clears the shared static state.
 */
using System;
using System.Collections.Generic;
using Agents;
using Il2CppInterop.Runtime;
using Player;
using SNetwork;
using UnityEngine;

namespace SelroTra.GTFOCombatPanel;

/// Measures ammo, tool and health gives and credits the giver's efficiency and the receiver's consumption.
internal static class SupplyTracker
{
    /// <summary>
    /// Innermost open ammo scope for the current thread, with outer scopes reached through
    /// Previous; each thread has its own chain, and Reset nulls only the calling thread's copy.
    /// </summary>
    [ThreadStatic]
    private static AmmoScope _ammo;

    /// <summary>
    /// Remembered gives waiting for the replicated pickup that names only the receiver.
    /// </summary>
    private static readonly SupplyGiveLedger Gives = new();
    /// <summary>
    /// Giver players by lookup, used by GiverFor when the ledger names the giver; only gives the
    /// ledger accepted add to it.
    /// </summary>
    private static readonly Dictionary<ulong, SNet_Player> PackUsers = new();
    private static readonly PackApplyLedger Packs = new();
    /// <summary>
    /// Every player seen as a pack user or an accepted receiver, so CandidateFor can find the row
    /// to credit when a bracket ends.
    /// </summary>
    private static readonly Dictionary<ulong, SNet_Player> PackPlayers = new();
    private static readonly MedicalPackCredit Credit = new();
    /// <summary>
    /// Keys already logged; Note writes each key once until Reset empties this set.
    /// </summary>
    private static readonly HashSet<string> Logged = new();

    internal static PackApplyLedger Applications => Packs;

    internal static void Reset()
    {
        _ammo = null;
        Gives.Clear();
        PackUsers.Clear();
        PackPlayers.Clear();
        Credit.Clear();
        Logged.Clear();
        Packs.Clear();
    }

    /// <summary>
    /// Nothing is recorded outside InLevel, without a giver or receiver owner, or when neither side
    /// is tracked. The ledger also refuses a zero lookup, a non-finite time, a negative or
    /// non-finite share, or shares that are all zero; the giver goes into PackUsers only after the
    /// ledger accepts.
    /// </summary>
    internal static void NoteGive(PlayerAgent receiver, PlayerAgent giver, float standard, float special, float tool)
    {
        try
        {
            if (GameStateManager.CurrentStateName != eGameStateName.InLevel)
            {
                return;
            }
            var giverPlayer = giver != null ? giver.Owner : null;
            if (giverPlayer == null)
            {
                Note("ammo-give-null", "an ammo give arrived without a giver agent, so no giver can be named for it: its efficiency is not invented.");
                return;
            }
            var receiverPlayer = receiver != null ? receiver.Owner : null;
            if (receiverPlayer == null)
            {
                return;
            }
            // One tracked side is enough, so a give from an untracked giver to a tracked receiver
            // is still remembered.
            if (!CombatTracker.ShouldTrack(giverPlayer) && !CombatTracker.ShouldTrack(receiverPlayer))
            {
                return;
            }
            if (!Gives.Register(giverPlayer.Lookup, receiverPlayer.Lookup, standard, special, tool, Now()))
            {
                return;
            }
            PackUsers[giverPlayer.Lookup] = giverPlayer;
            Note("ammo-give", $"an ammo give was recorded on the pack user's machine: giver={giverPlayer.Lookup:X}, receiver={receiverPlayer.Lookup:X}, shares={standard:0.###}/{special:0.###}/{tool:0.###}; the replicated pickup names only the receiver, so this pair is what will name the giver.");
        }
        catch (Exception ex)
        {
            Note("ammo-give-error", "supply give capture skipped: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns null outside a level or on an exception, and EndApply ignores a null bracket. When
    /// the user can't be read, the bracket opens with owner 0, which NoteHealthGive treats as
    /// matching any giver.
    /// </summary>
    internal static PackBracket BeginApply(PlayerAgent owner, bool bot)
    {
        try
        {
            if (GameStateManager.CurrentStateName != eGameStateName.InLevel)
            {
                return null;
            }
            var user = owner != null ? owner.Owner : null;
            if (user == null)
            {
                Note("pack-apply-unowned", "a pack was applied and the user could not be read; the bracket is still opened and closed, and it is credited as a pack of no row.");
                return Packs.Begin(0, bot);
            }
            // Only tracked users join PackUsers, while PackPlayers takes every user so
            // CandidateFor can still resolve it.
            if (CombatTracker.ShouldTrack(user))
            {
                PackUsers[user.Lookup] = user;
            }
            PackPlayers[user.Lookup] = user;
            Note("pack-apply", "the pack application bracket fired for the first time: a pack is counted by this bracket, never by the heals that follow it.");
            return Packs.Begin(user.Lookup, bot);
        }
        catch (Exception ex)
        {
            Note("pack-apply-begin", "pack application skipped: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// A null bracket means no application is open, so the heal goes to the ledger's unbracketed
    /// count instead. matchesUser holds when the giver is unknown, the bracket owner is 0, or the
    /// lookups agree: a bracket owned by 5 with a giver of 7 gives false, and if the ledger then
    /// refuses the give, a mismatch is logged.
    /// </summary>
    internal static void NoteHealthGive(PackBracket bracket, PlayerAgent receiver, PlayerAgent giver, float amountRel)
    {
        try
        {
            var receiverPlayer = receiver != null ? receiver.Owner : null;
            if (receiverPlayer == null)
            {
                return;
            }
            if (bracket == null)
            {
                if (Packs.NoteUnbracketedGive(receiverPlayer.Lookup, amountRel))
                {
                    Note("heal-without-application", "a giver-sourced heal arrived with no pack application open; it is measured for efficiency and never counted as a health pack.");
                }
                return;
            }
            var giverPlayer = giver != null ? giver.Owner : null;
            var matchesUser = giverPlayer == null || bracket.Owner == 0 || giverPlayer.Lookup == bracket.Owner;
            if (!Packs.NoteGive(bracket, receiverPlayer.Lookup, amountRel, matchesUser))
            {
                if (!matchesUser)
                {
                    Note("pack-give-mismatch", "a give named a giver other than the pack's user, so it is not counted as this pack's health.");
                }
                return;
            }
            // A receiver is kept for crediting only after the ledger accepted its give.
            PackPlayers[receiverPlayer.Lookup] = receiverPlayer;
        }
        catch (Exception ex)
        {
            Note("pack-give", "pack give skipped: " + ex.Message);
        }
    }

    /// <summary>
    /// An unreadable receiver is passed as lookup 0, and any exception is swallowed without a log
    /// line.
    /// </summary>
    internal static void NoteExcludedGive(PlayerAgent receiver, float amountRel)
    {
        try
        {
            var receiverPlayer = receiver != null ? receiver.Owner : null;
            Packs.NoteExcludedGive(receiverPlayer != null ? receiverPlayer.Lookup : 0UL, amountRel);
            Note("pack-excluded", "a disinfection give reached the pack ledger: it is counted as an excluded give and never as a health pack.");
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// A non-default outcome from the ledger is logged and not credited; otherwise
    /// MedicalPackCredit credits the result, using CandidateFor to turn each receiver lookup into a
    /// row.
    /// </summary>
    internal static void EndApply(PackBracket bracket, Exception error)
    {
        if (bracket == null)
        {
            return;
        }
        try
        {
            var result = Packs.End(bracket, error);
            if (result.Outcome != default)
            {
                Note("pack-apply-" + result.Outcome, "a pack application ended with outcome=" + result.Outcome
                    + (error != null ? " (native error)" : string.Empty) + "; gives=" + result.Gives
                    + ", mismatches=" + result.Mismatches
                    + "; the pack is not counted and no efficiency is fabricated for it.");
                return;
            }
            var credited = Credit.Apply(result, CandidateFor);
            Note("pack-apply-credited", "one pack application: gives=" + result.Gives + ", creditedReceivers=" + credited
                + ", skippedReceivers=" + Credit.LastSkipped + ", mismatchedGives=" + result.Mismatches
                + ", duplicates=" + result.Duplicates + ", intendedRel=" + result.IntendedRel.ToString("0.####")
                + "; the pack's user is credited nothing and each receiver's own row gets one pack.");
        }
        catch (Exception ex)
        {
            Note("pack-apply-end", "pack application result skipped: " + ex.Message);
        }
    }

    /// <summary>
    /// Lookup 0 or a player never seen gives the default candidate. If reading the row throws, the
    /// candidate is still built with Known false, and InSlot is still read from the player.
    /// </summary>
    private static MedicalRowCandidate CandidateFor(ulong lookup)
    {
        if (lookup == 0 || !PackPlayers.TryGetValue(lookup, out var player))
        {
            return default;
        }
        ImpactCounters row;
        try
        {
            row = CombatTracker.ObservePlayer(player).Impact;
        }
        catch (Exception)
        {
            row = null;
        }
        return new MedicalRowCandidate { Known = row != null, InSlot = player.IsInSlot, Row = row };
    }

    /// <summary>
    /// Null agents become null players, so the private overload decides whether a scope can open.
    /// </summary>
    internal static AmmoScope BeginAmmo(PlayerAgent receiver, PlayerAgent giver)
    {
        Note("ammo-fire", "the ammo give hook fired for the first time: the receiver's pack is measured around the give.");
        return BeginAmmo(receiver?.Owner, giver?.Owner);
    }

    /// <summary>
    /// No scope opens outside a level, without a receiver, when neither side is tracked, or when
    /// the receiver's ammo storage can't be found; the storage pointer is kept so BeginAmmoChange
    /// measures only this receiver.
    /// </summary>
    private static AmmoScope BeginAmmo(SNet_Player receiver, SNet_Player giver)
    {
        try
        {
            if (GameStateManager.CurrentStateName != eGameStateName.InLevel || receiver == null
                || (!CombatTracker.ShouldTrack(giver) && !CombatTracker.ShouldTrack(receiver)))
            {
                return null;
            }
            if (!PlayerBackpackManager.TryGetBackpack(receiver, out var backpack) || backpack?.AmmoStorage is null)
            {
                Note("ammo-storage", "supply skipped: receiver ammo storage is unavailable.");
                return null;
            }
            var scope = new AmmoScope
            {
                Previous = _ammo,
                Giver = giver,
                Receiver = receiver.Lookup,
                ReceiverOwner = receiver,
                Storage = backpack.AmmoStorage.Pointer,
            };
            // A call for the same giver and receiver as the open root shares that root, so nested
            // calls add to one SupplyUse and only the root's EndAmmo records. For example, A gives
            // to B and opens root R; an inner call for A and B opens S with Root R; EndAmmo(S)
            // pops back to R and returns, and EndAmmo(R) records. Two null givers also compare
            // equal here.
            var nested = _ammo != null && _ammo.Root.Giver?.Lookup == giver?.Lookup
                && _ammo.Root.Receiver == receiver.Lookup;
            scope.Root = nested ? _ammo.Root : scope;
            _ammo = scope;
            return scope;
        }
        catch (Exception ex)
        {
            Note("ammo-begin", "supply capture skipped: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// The receiver comes from the packet. A running root scope for the same receiver supplies a
    /// scoped giver, and a delivery sender is read only on the master while
    /// ScanReceiveScopePatch.Depth is positive; if that read fails, the default candidate is used
    /// and it is not allowed.
    /// </summary>
    internal static AmmoScope BeginAmmoPacket(pAmmoGive data)
    {
        try
        {
            Note("ammo-packet-fire", "the ammo give packet callback fired for the first time: the receiver is explicit in the packet and the giver is the pack user this machine remembered, never the machine that forwarded the packet.");
            data.targetPlayer.GetPlayer(out SNet_Player receiver);
            if (receiver == null)
            {
                return null;
            }
            var scoped = _ammo != null && _ammo.Root.Receiver == receiver.Lookup ? _ammo.Root.Giver : null;
            SNet_Player relayed = null;
            var sender = default(SupplySenderCandidate);
            if (SNet.IsMaster && ScanReceiveScopePatch.Depth > 0)
            {
                try
                {
                    if (SNet.Replication.TryGetLastSender(out SNet_Player last, false) && last != null)
                    {
                        relayed = last;
                        sender = new SupplySenderCandidate
                        {
                            Lookup = last.Lookup,
                            Allowed = SupplyGiverRule.SenderAllowed(true, last.IsLocal, last.IsInSlot),
                        };
                    }
                }
                catch (Exception)
                {
                }
            }
            // The ledger tries the scoped giver first, then a remembered give for this receiver
            // with matching shares, then an allowed sender.
            Gives.TryResolve(receiver.Lookup, data.ammoStandardRel, data.ammoSpecialRel, data.ammoClassRel, Now(),
                scoped != null ? scoped.Lookup : 0UL, sender, out var lookup, out var source);
            var giver = GiverFor(source, scoped, relayed, lookup);
            // Once no gives are pending, the remembered giver players are dropped too, so
            // PackUsers does not outgrow the ledger.
            if (Gives.Count == 0)
            {
                PackUsers.Clear();
            }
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
            // The scope opens even when no giver was resolved, passing a null giver.
            return BeginAmmo(receiver, giver);
        }
        catch (Exception ex)
        {
            Note("ammo-packet", "supply packet skipped: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Maps the resolved source to a player; for a remembered give the player comes from PackUsers
    /// and is null if that lookup is absent.
    /// </summary>
    private static SNet_Player GiverFor(SupplyGiverSource source, SNet_Player scoped, SNet_Player relayed, ulong lookup)
    {
        switch (source)
        {
            case SupplyGiverSource.Scope:
                return scoped;
            case SupplyGiverSource.Give:
                return PackUsers.TryGetValue(lookup, out var user) ? user : null;
            case SupplyGiverSource.Sender:
                return relayed;
            default:
                return null;
        }
    }

    /// <summary>
    /// One change to the receiver's storage inside a running give, read before it lands; a change
    /// to any other storage, or outside a give, is not measured, and neither is a zero share of a
    /// give. A refill of a type other than standard or special makes the give a tool refill.
    /// </summary>
    internal static AmmoChange BeginAmmoChange(PlayerAmmoStorage storage, AmmoType type, float amount)
    {
        var scope = _ammo;
        // A NaN amount passes on, so the use is marked invalid rather than measured.
        if (scope == null || storage == null || storage.Pointer != scope.Storage || amount <= 0f)
        {
            return null;
        }
        // The flag goes on the root, so one non-standard, non-special change turns the whole
        // nested give into a tool refill.
        if (type != AmmoType.Standard && type != AmmoType.Special)
        {
            scope.Root.Tool = true;
        }
        var change = new AmmoChange { Root = scope.Root, Storage = storage, Type = type, Intended = amount };
        try
        {
            change.Before = AmmoTotal(storage, type);
        }
        catch (Exception ex)
        {
            // A NaN before makes CompleteAmmo mark the use invalid, as a failed after read does.
            change.Before = double.NaN;
            Note("ammo-before", "supply read failed: " + ex.Message);
        }
        return change;
    }

    /// <summary>
    /// A failed after read is stored with a NaN before, which AddChange marks as a Before gap and
    /// an invalid use. With before 40, after 70 and intended 50, the change adds 30 to Effective,
    /// since the rise is capped at the intended amount.
    /// </summary>
    internal static void CompleteAmmo(AmmoChange change)
    {
        if (change == null)
        {
            return;
        }
        try
        {
            change.Root.Use.AddChange(change.Before, AmmoTotal(change.Storage, change.Type), change.Intended);
        }
        catch (Exception ex)
        {
            change.Root.Use.AddChange(double.NaN, 0, change.Intended);
            Note("ammo-after", "supply read failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Standard and special totals include the clip in that type's slot as well as the pack, so
    /// ammo moved into the clip still counts; other types read the pack only.
    /// </summary>
    private static double AmmoTotal(PlayerAmmoStorage storage, AmmoType type)
    {
        double total = storage.GetAmmoInPack(type);
        if (type == AmmoType.Standard || type == AmmoType.Special)
        {
            total += storage.GetClipAmmoFromSlot(PlayerAmmoStorage.GetSlotFromAmmoType(type));
        }
        return total;
    }

    /// <summary>
    /// The chain is popped only when this scope is innermost. A non-root scope stops after popping,
    /// and a native error skips recording. The root credits the giver's efficiency as "tool" or
    /// "ammo", then credits the receiver's consumption when that receiver is tracked.
    /// </summary>
    internal static void EndAmmo(AmmoScope scope, Exception error)
    {
        if (scope == null)
        {
            return;
        }
        if (ReferenceEquals(_ammo, scope))
        {
            _ammo = scope.Previous;
        }
        if (!ReferenceEquals(scope.Root, scope))
        {
            return;
        }
        if (error != null)
        {
            return;
        }
        try
        {
            Record(scope.Giver, scope.Use, scope.Tool ? "tool" : "ammo");
            if (CombatTracker.ShouldTrack(scope.ReceiverOwner))
            {
                scope.Use.RecordConsumption(CombatTracker.ObservePlayer(scope.ReceiverOwner).Impact,
                    scope.Tool ? SupplyPackKind.Tool : SupplyPackKind.Ammo);
            }
        }
        catch (Exception ex)
        {
            Note("ammo-record", "supply result skipped: " + ex.Message);
        }
    }

    /// <summary>
    /// The giver is null when the source isn't a player agent. Intended must be positive and
    /// finite, and the negated comparison also rejects NaN. The receiver's health is snapshotted
    /// before the heal lands.
    /// </summary>
    internal static HealthChange CaptureHealth(Dam_PlayerDamageBase receiver, pAddHealthData data)
    {
        try
        {
            Note("health-fire", "the add health hook fired for the first time: a giver-sourced heal is measured around this callback.");
            if (GameStateManager.CurrentStateName != eGameStateName.InLevel || receiver == null)
            {
                return null;
            }
            if (!data.source.TryGet(out Agent source))
            {
                return null;
            }
            var giver = source?.TryCast<PlayerAgent>()?.Owner;
            var sourceIsPlayer = giver != null;
            if (!CombatTracker.ShouldTrack(giver) && !CombatTracker.ShouldTrack(receiver.Owner?.Owner))
            {
                return null;
            }
            double intended = data.health.Get(100f);
            if (!(intended > 0) || !double.IsFinite(intended))
            {
                return null;
            }
            return new HealthChange
            {
                Giver = giver,
                SourceIsPlayer = sourceIsPlayer,
                Receiver = receiver.Owner?.Owner,
                Before = receiver.Health,
                Intended = intended,
            };
        }
        catch (Exception ex)
        {
            Note("health-before", "medical supply skipped: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Each heal is its own single-change use. A player-sourced heal seen while no pack bracket was
    /// ever observed is logged once.
    /// </summary>
    internal static void CompleteHealth(Dam_PlayerDamageBase receiver, HealthChange change)
    {
        if (change == null)
        {
            return;
        }
        try
        {
            var use = new SupplyUse();
            use.AddChange(change.Before, receiver.Health, change.Intended);
            Record(change.Giver, use, "medical");
            if (change.SourceIsPlayer && !Packs.Observed)
            {
                Note("heal-without-application", "a giver-sourced heal reached this machine with no pack application bracket observed; it is measured for efficiency and never counted as a health pack.");
            }
        }
        catch (Exception ex)
        {
            Note("health-after", "medical supply skipped: " + ex.Message);
        }
    }

    /// <summary>
    /// An untracked giver gets nothing. Record refuses an invalid use, one with no changes, or one
    /// already recorded, and the gap fields are then logged once per kind.
    /// </summary>
    private static void Record(SNet_Player giver, SupplyUse use, string kind)
    {
        if (!CombatTracker.ShouldTrack(giver))
        {
            return;
        }
        CombatPlayer player = CombatTracker.ObservePlayer(giver);
        if (!use.Record(player.Impact))
        {
            Note(kind + "-unobserved", kind + " supply use was not measured completely; missing=" + use.UnmeasuredFields
                + "; changes=" + use.Changes + "; invalid=" + use.Invalid + "; no efficiency was fabricated.");
            return;
        }
        Note(kind + "-credited", $"supply utilization: {kind}, giver={player.Name}, effective={use.Effective:0.###}, intended={use.Intended:0.###}, uses={player.Impact.SupplyUses}, mean={player.Impact.SupplyEfficiency:P1}; packet pickups excluded.");
    }

    /// <summary>
    /// Falls back to 0 on an exception; 0 is finite, so the ledger still accepts it as a time.
    /// </summary>
    private static double Now()
    {
        try
        {
            return Time.realtimeSinceStartup;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>
    /// HashSet.Add returns false for a key already present, so each key logs at most once between
    /// resets; a null logger is skipped.
    /// </summary>
    private static void Note(string key, string message)
    {
        if (Logged.Add(key))
        {
            Plugin.Logger?.LogInfo("[DIAG] " + message);
        }
    }

    internal static void NoteDiagnostic(string key, Exception error)
    {
        Note(key, "a native pack hook was skipped: " + (error != null ? error.Message : "unknown error"));
    }

    /// <summary>
    /// Previous is the scope restored by EndAmmo. Root owns the Use that every nested change adds
    /// to. Storage is the pointer BeginAmmoChange compares against. Tool is set on the root by any
    /// non-standard, non-special change.
    /// </summary>
    internal sealed class AmmoScope
    {
        internal AmmoScope Previous;
        internal AmmoScope Root;
        internal SNet_Player Giver;
        internal ulong Receiver;
        internal SNet_Player ReceiverOwner;
        internal nint Storage;
        internal bool Tool;
        internal SupplyUse Use = new();
    }

    /// <summary>
    /// One storage change in flight, with Before read ahead of the change and NaN when that read
    /// failed.
    /// </summary>
    internal sealed class AmmoChange
    {
        internal AmmoScope Root;
        internal PlayerAmmoStorage Storage;
        internal AmmoType Type;
        internal double Before;
        internal double Intended;
    }

    /// <summary>
    /// Snapshot from CaptureHealth; SourceIsPlayer records whether the source cast to a player
    /// agent.
    /// </summary>
    internal sealed class HealthChange
    {
        internal SNet_Player Giver;
        internal bool SourceIsPlayer;
        internal SNet_Player Receiver;
        internal double Before;
        internal double Intended;
    }
}

/// Gives this machine made, kept briefly so the replicated pickup that follows can name its giver.
public sealed class SupplyGiveLedger
{
    /// How long a remembered give stays matchable, in seconds.
    public const double MaxAgeSeconds = 1.5;

    /// Tolerance when matching a remembered share against a delivered one.
    public const double ShareTolerance = 0.0001;

    /// Stale marks drop at every touch, and a full ledger drops its oldest rather than refusing a new one.
    public const int Capacity = 32;

    /// <summary>
    /// Kept oldest first, since Register appends and capacity eviction removes index 0.
    /// </summary>
    private readonly System.Collections.Generic.List<Give> _pending = new();

    public int Count => _pending.Count;

    /// Remember one give this machine made. Refused for a negative or non-finite share.
    public bool Register(ulong giver, ulong receiver, double standard, double special, double tool, double now)
    {
        // Zero lookups and a non-finite time are refused. A zero share is usable, but at least one
        // share must be positive: 0/0/0 is refused, while 0.2/0/0 registered at 10 stays matchable
        // until 11.5.
        if (giver == 0 || receiver == 0 || !double.IsFinite(now))
        {
            return false;
        }
        if (!Usable(standard) || !Usable(special) || !Usable(tool))
        {
            return false;
        }
        if (!(standard > 0) && !(special > 0) && !(tool > 0))
        {
            return false;
        }
        Prune(now);
        // At capacity, the oldest give is dropped, so the 33rd registration evicts the first.
        while (_pending.Count >= Capacity)
        {
            _pending.RemoveAt(0);
        }
        _pending.Add(new Give
        {
            Giver = giver,
            Receiver = receiver,
            Standard = standard,
            Special = special,
            Tool = tool,
            ExpiresAt = now + MaxAgeSeconds,
        });
        return true;
    }

    /// Name an incoming give. Three candidates, most specific first: the give still running, a
    /// receiver-matched remembered give, then the packet's delivery sender when it is allowed.
    public bool TryResolve(ulong receiver, double standard, double special, double tool, double now,
        ulong scopedGiver, SupplySenderCandidate sender, out ulong giver, out SupplyGiverSource source)
    {
        // Returns false with giver 0 and source None when nothing names the pickup.
        giver = 0;
        source = SupplyGiverSource.None;
        if (receiver == 0 || !double.IsFinite(now))
        {
            return false;
        }
        Prune(now);
        // A scoped giver wins even without a matching remembered give. A matching one is removed
        // so it can't also name a later pickup.
        if (scopedGiver != 0)
        {
            for (var i = 0; i < _pending.Count; i++)
            {
                if (_pending[i].Giver == scopedGiver && _pending[i].Receiver == receiver
                    && Matches(_pending[i], standard, special, tool))
                {
                    _pending.RemoveAt(i);
                    break;
                }
            }
            giver = scopedGiver;
            source = SupplyGiverSource.Scope;
            return true;
        }
        // First match wins, oldest first. Receiver 3 with a remembered 0.2/0/0 from giver 7 at 10
        // matches a pickup of 0.20005/0/0 at 11, since the difference of 0.00005 is within
        // tolerance, and resolves to giver 7; at 11.6 the give has been pruned and only the sender
        // can apply.
        for (var i = 0; i < _pending.Count; i++)
        {
            if (_pending[i].Receiver == receiver && Matches(_pending[i], standard, special, tool))
            {
                giver = _pending[i].Giver;
                source = SupplyGiverSource.Give;
                _pending.RemoveAt(i);
                return true;
            }
        }
        if (sender.Allowed && sender.Lookup != 0)
        {
            giver = sender.Lookup;
            source = SupplyGiverSource.Sender;
            return true;
        }
        return false;
    }

    public void Clear() => _pending.Clear();

    /// <summary>
    /// Zero passes, so a give may carry empty shares next to a positive one.
    /// </summary>
    private static bool Usable(double share) => double.IsFinite(share) && share >= 0;

    private static bool Matches(Give give, double standard, double special, double tool)
    {
        return Near(give.Standard, standard) && Near(give.Special, special) && Near(give.Tool, tool);
    }

    /// <summary>
    /// A non-finite delivered share never matches.
    /// </summary>
    private static bool Near(double remembered, double delivered)
    {
        return double.IsFinite(delivered) && Math.Abs(remembered - delivered) <= ShareTolerance;
    }

    /// <summary>
    /// Walks backwards so RemoveAt doesn't skip the next entry. The strict comparison keeps a give
    /// that is exactly at its expiry time.
    /// </summary>
    private void Prune(double now)
    {
        for (var i = _pending.Count - 1; i >= 0; i--)
        {
            if (now > _pending[i].ExpiresAt)
            {
                _pending.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// One remembered give with its three shares and the time after which Prune drops it.
    /// </summary>
    private struct Give
    {
        public ulong Giver;
        public ulong Receiver;
        public double Standard;
        public double Special;
        public double Tool;
        public double ExpiresAt;
    }
}
