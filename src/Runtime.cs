/*
 * Keeps per-run combat bookkeeping that scoring reads back. ScoutSleepPolicy records a phase per
 * enemy pointer, so a Scout struck before its scream can be scored as sleeping even when the game
 * says otherwise. SentryShotLedger pairs each turret fire call with the events it raises, so one
 * shot is not counted twice. SettlementArchive remembers what was last written for a page and run.
 * SettlementRows merges successive row snapshots within one run so that no counter falls below a
 * value already seen. Each piece has a Clear or Forget that resets its state.
 */
using System;
using System.Collections.Generic;

namespace SelroTra.GTFOCombatPanel
{
    internal static partial class ScoutSleepPolicy
    {
        /// <summary>
        /// Stamp that Mark writes into each capture; Spawn treats a nonzero Now equal to a
        /// capture's stamp as marked in the current step.
        /// </summary>
        internal static int Now;
        /// <summary>
        /// Sink for the two one-time diagnostic lines; when null they are skipped.
        /// </summary>
        internal static Action<string> Note;
        private struct Capture { internal ScoutSleepPhase Phase; internal int Stamp; }
        /// <summary>
        /// Phase per enemy pointer; entries stay until Spawn removes them or Clear empties the map.
        /// </summary>
        private static readonly Dictionary<IntPtr, Capture> Captured = new Dictionary<IntPtr, Capture>();
        /// <summary>
        /// Each diagnostic is written at most once between calls to Clear.
        /// </summary>
        private static bool _notedScream, _notedSleepingKill;

        internal static int Count { get { return Captured.Count; } }
        internal static void Spawn(IntPtr enemy)
        {
            if (enemy == IntPtr.Zero) return;
            // A pointer marked during the current nonzero Now survives a spawn seen in the same
            // step. Otherwise the old record is dropped, so a reused pointer starts with no phase.
            // With Now at zero, every spawn drops the record.
            if (Now != 0 && Captured.TryGetValue(enemy, out var held) && held.Stamp == Now) return;
            Captured.Remove(enemy);
        }
        internal static void Scout(IntPtr enemy) { Mark(enemy, ScoutSleepPhase.Dormant); }
        internal static void Alerted(IntPtr enemy) { Mark(enemy, ScoutSleepPhase.Alerted); }
        internal static void Screamed(IntPtr enemy, string detail = null)
        {
            // Mark returns true only on a real transition, so a repeated Screamed neither logs
            // again nor changes the record's phase.
            if (!Mark(enemy, ScoutSleepPhase.Screamed) || _notedScream) return;
            _notedScream = true;
            Note?.Invoke("[DIAG] a Scout started its actual scream" + (string.IsNullOrEmpty(detail) ? string.Empty : " (" + detail + ")") + "; from here on its kills are scored as awake, because a Scout's sleeping rule is \"has not screamed yet\".");
        }
        private static bool Mark(IntPtr enemy, ScoutSleepPhase phase)
        {
            if (enemy == IntPtr.Zero) return false;
            if (Captured.TryGetValue(enemy, out var held))
            {
                // Screamed is final: a later Dormant or Alerted for the same enemy is ignored, so
                // a Scout never goes back to sleeping.
                if (held.Phase == ScoutSleepPhase.Screamed && phase != ScoutSleepPhase.Screamed) return false;
                // The same phase again only refreshes the stamp and reports no change.
                if (held.Phase == phase) { held.Stamp = Now; Captured[enemy] = held; return false; }
            }
            // A new enemy or a change of phase, e.g. Dormant to Alerted or Alerted to Screamed,
            // stores the phase with the current stamp and returns true.
            Captured[enemy] = new Capture { Phase = phase, Stamp = Now };
            return true;
        }
        internal static bool? Sleeping(bool? gameSleeping, ScoutSleepPhase phase)
        {
            // Any captured phase overrides the game's value. Only a phase outside these three
            // keeps gameSleeping, which may be null for unknown.
            switch (phase)
            {
                case ScoutSleepPhase.Screamed: return false;
                case ScoutSleepPhase.Dormant:
                case ScoutSleepPhase.Alerted: return true;
                default: return gameSleeping;
            }
        }
        internal static bool? Resolve(IntPtr enemy, bool? gameSleeping)
        {
            var phase = Phase(enemy);
            var sleeping = Sleeping(gameSleeping, phase);
            // Logged once when the policy turns a kill the game did not call sleeping (false or
            // null) into a sleeping one; e.g. gameSleeping false with phase Alerted returns true
            // and writes the note.
            if (sleeping == true && gameSleeping != true && phase != ScoutSleepPhase.None && !_notedSleepingKill)
            {
                _notedSleepingKill = true;
                Note?.Invoke("[DIAG] a Scout was struck before its actual scream; the damage scope captures sleeping=true although locomotion is not Hibernate.");
            }
            return sleeping;
        }
        /// <summary>
        /// Empties the captures and re-arms both one-time notes.
        /// </summary>
        internal static void Clear() { Captured.Clear(); _notedScream = _notedSleepingKill = false; }
    }

    internal readonly partial struct SentryShotScope
    {
        internal readonly IntPtr Turret;
        /// <summary>
        /// The default scope handed out for a zero turret has Token 0, which no issued call uses.
        /// </summary>
        internal readonly long Token;
        internal SentryShotScope(IntPtr turret, long token) { Turret = turret; Token = token; }
    }

    /// <summary>
    /// Splits sentry shots between fire calls and the events they raise: each turret keeps a list
    /// of open calls, and the newest one decides whether an event adds a shot.
    /// </summary>
    internal sealed class SentryShotLedger
    {
        /// <summary>
        /// Caps open calls per turret; when a call is added past the cap the oldest is dropped, so
        /// calls whose EndCall never comes cannot grow the list.
        /// </summary>
        internal const int MaxOpenCalls = 8;
        /// <summary>
        /// Counts says whether the call itself adds a shot; Claimed marks that its first event has
        /// already been absorbed.
        /// </summary>
        private sealed class Call { internal long Token; internal bool Counts; internal bool Claimed; }
        private sealed class Stream { internal long LastToken; internal readonly List<Call> Open = new List<Call>(); }
        private readonly Dictionary<IntPtr, Stream> _streams = new Dictionary<IntPtr, Stream>();

        internal long BeginCall(IntPtr turret, bool counts, out SentryShotScope scope)
        {
            scope = default;
            if (turret == IntPtr.Zero) return 0;
            var stream = GetStream(turret);
            // Tokens grow by one and wrap to 1 after long.MaxValue, never 0, so a real call never
            // matches the default token.
            stream.LastToken = stream.LastToken < long.MaxValue ? stream.LastToken + 1 : 1;
            var call = new Call { Token = stream.LastToken, Counts = counts };
            stream.Open.Add(call);
            while (stream.Open.Count > MaxOpenCalls) stream.Open.RemoveAt(0);
            scope = new SentryShotScope(turret, call.Token);
            // The shot count this call adds right away: 1 for a counting call, 0 otherwise.
            return counts ? 1 : 0;
        }

        internal void EndCall(SentryShotScope scope)
        {
            if (!scope.IsOpen || !_streams.TryGetValue(scope.Turret, out var stream)) return;
            // Searches newest first. A scope already trimmed by the cap is not found, and nothing
            // changes.
            for (var index = stream.Open.Count - 1; index >= 0; index--)
            {
                if (stream.Open[index].Token != scope.Token) continue;
                stream.Open.RemoveAt(index);
                return;
            }
        }

        internal long ObserveEvent(IntPtr turret)
        {
            if (turret == IntPtr.Zero) return 0;
            // An event with no open call counts as its own shot.
            if (!_streams.TryGetValue(turret, out var stream) || stream.Open.Count == 0) return 1;
            // Only the newest open call is consulted.
            var call = stream.Open[stream.Open.Count - 1];
            if (!call.Counts) return 0;
            if (call.Claimed) return 1;
            // The first event of a counting call is absorbed because BeginCall already returned 1;
            // later events count. E.g. a counting call raising two events yields 1 + 0 + 1 = 2
            // shots, while a non-counting call raising two yields 0.
            call.Claimed = true;
            return 0;
        }

        /// <summary>
        /// Drops the turret's stream and its token counter, so the next call for that turret starts
        /// again at token 1.
        /// </summary>
        internal void Forget(IntPtr turret) { _streams.Remove(turret); }
        internal void Clear() { _streams.Clear(); }
        private Stream GetStream(IntPtr turret)
        {
            if (!_streams.TryGetValue(turret, out var stream)) _streams[turret] = stream = new Stream();
            return stream;
        }
    }

    /// <summary>
    /// Remembers the last settlement written, so a repeat write for the same page and run happens
    /// only when its text changed.
    /// </summary>
    internal sealed class SettlementArchive
    {
        private IntPtr _page;
        private uint _run;
        private bool _written;
        private string _content;

        internal bool ShouldRefresh(IntPtr page, uint run, string content)
        {
            // False before any write and for a different page or run. For the same pair it is true
            // only when the content differs ordinally; a write recorded with null content makes
            // any later non-null content differ.
            return _written && _page == page && _run == run
                && !string.Equals(_content, content, StringComparison.Ordinal);
        }
        internal void MarkWritten(IntPtr page, uint run, string content = null)
        {
            _page = page;
            _run = run;
            _written = true;
            _content = content;
        }
        internal void Forget()
        {
            _page = IntPtr.Zero;
            _run = 0;
            _written = false;
            _content = null;
        }
    }

    /// <summary>
    /// Accumulates one run's rows keyed by Lookup, so a player's row never loses counts seen in an
    /// earlier snapshot of that run.
    /// </summary>
    internal sealed class SettlementRows
    {
        private readonly Dictionary<ulong, CombatPlayer> _rows = new Dictionary<ulong, CombatPlayer>();
        private uint _run;

        internal void Clear() { _rows.Clear(); _run = 0; }
        internal List<CombatPlayer> Update(IReadOnlyList<CombatPlayer> incoming, uint run)
        {
            // A different run number starts an empty table. A null incoming list still returns the
            // stored rows.
            if (_run != run) { _rows.Clear(); _run = run; }
            for (var index = 0; incoming != null && index < incoming.Count; index++)
            {
                var value = incoming[index];
                if (value == null) continue;
                // Stores a clone rather than the caller's object, merged with the row held for the
                // same Lookup. A player missing from this update keeps their earlier row.
                var clone = value.Clone();
                if (_rows.TryGetValue(value.Lookup, out var previous)) Retain(clone, previous);
                clone.ReconcileDamageLowerBound();
                _rows[value.Lookup] = clone;
            }
            var result = new List<CombatPlayer>();
            // Hands back a new list of clones of the stored rows.
            foreach (var value in _rows.Values) result.Add(value.Clone());
            return result;
        }

        /// <summary>
        /// Merges previous into next field by field, keeping the larger or more exact value.
        /// Related fields move as a group, so a total and its breakdown always come from the same
        /// snapshot.
        /// </summary>
        private static void Retain(CombatPlayer next, CombatPlayer previous)
        {
            RetainStats(next.Total, previous.Total);
            // Each old weapon is merged into the entry that next.Weapon returns for its slot,
            // archetype, name and category.
            foreach (var old in previous.Weapons)
                RetainStats(next.Weapon(old.Slot, old.ArchetypeId, old.Name, old.GearCategoryId, old.NameAuthoritative).Counters, old.Counters);
            var nextImpact = next.Impact;
            var oldImpact = previous.Impact;
            // When next counts fewer total kills, the whole category, sleeping and unknown-state
            // split is taken from previous; e.g. 12 old kills against 10 new keeps the old split.
            if (nextImpact.Kills < oldImpact.Kills)
            {
                nextImpact.MinorKills = oldImpact.MinorKills;
                nextImpact.EliteKills = oldImpact.EliteKills;
                nextImpact.BossKills = oldImpact.BossKills;
                nextImpact.SleepingMinorKills = oldImpact.SleepingMinorKills;
                nextImpact.SleepingEliteKills = oldImpact.SleepingEliteKills;
                nextImpact.SleepingBossKills = oldImpact.SleepingBossKills;
                nextImpact.UnknownStateMinorKills = oldImpact.UnknownStateMinorKills;
                nextImpact.UnknownStateEliteKills = oldImpact.UnknownStateEliteKills;
                nextImpact.UnknownStateBossKills = oldImpact.UnknownStateBossKills;
            }
            if (nextImpact.MeleeKills < oldImpact.MeleeKills)
            {
                nextImpact.MeleeKills = oldImpact.MeleeKills;
                nextImpact.SleepingMeleeKills = oldImpact.SleepingMeleeKills;
                nextImpact.UnknownStateMeleeKills = oldImpact.UnknownStateMeleeKills;
            }
            if (nextImpact.ScoutKills < oldImpact.ScoutKills)
            {
                nextImpact.ScoutKills = oldImpact.ScoutKills;
                nextImpact.SleepingScoutKills = oldImpact.SleepingScoutKills;
                nextImpact.UnknownStateScoutKills = oldImpact.UnknownStateScoutKills;
            }
            // Observed flags only ever turn on.
            nextImpact.MeleeKillsObserved |= oldImpact.MeleeKillsObserved;
            nextImpact.ScoutKillsObserved |= oldImpact.ScoutKillsObserved;
            // Scout damage follows Keep: the more exact figure wins, and between equal exactness
            // the larger one wins.
            if (Keep(oldImpact.ScoutDamage, oldImpact.ScoutDamageObserved, oldImpact.ScoutDamageEstimated, nextImpact.ScoutDamage, nextImpact.ScoutDamageObserved, nextImpact.ScoutDamageEstimated))
            {
                nextImpact.ScoutDamage = oldImpact.ScoutDamage;
                nextImpact.ScoutDamageObserved = oldImpact.ScoutDamageObserved;
                nextImpact.ScoutDamageEstimated = oldImpact.ScoutDamageEstimated;
            }
            nextImpact.Stagger = Math.Max(nextImpact.Stagger, oldImpact.Stagger);
            nextImpact.Revives = Math.Max(nextImpact.Revives, oldImpact.Revives);
            // Uses and the efficiency sum move together, so the sum always matches the use count
            // it came with.
            if (nextImpact.SupplyUses < oldImpact.SupplyUses)
            {
                nextImpact.SupplyUses = oldImpact.SupplyUses;
                nextImpact.SupplyEfficiencySum = oldImpact.SupplyEfficiencySum;
            }
            // Scans compare uses first, then marks when uses tie; e.g. old 3 uses and 5 marks
            // against new 3 and 4 keeps all four old scan fields.
            if (nextImpact.ScanUses < oldImpact.ScanUses
                || nextImpact.ScanUses == oldImpact.ScanUses && nextImpact.ScanMarks < oldImpact.ScanMarks)
            {
                nextImpact.ScanUses = oldImpact.ScanUses;
                nextImpact.ScanFirstMarks = oldImpact.ScanFirstMarks;
                nextImpact.ScanMarks = oldImpact.ScanMarks;
                nextImpact.ScanEstimated = oldImpact.ScanEstimated;
            }
            nextImpact.SelfSupplyUses = Math.Max(nextImpact.SelfSupplyUses, oldImpact.SelfSupplyUses);
            nextImpact.SelfAmmoUses = Math.Max(nextImpact.SelfAmmoUses, oldImpact.SelfAmmoUses);
            nextImpact.Downs = Math.Max(nextImpact.Downs, oldImpact.Downs);
            nextImpact.FriendlyFireDeaths = Math.Max(nextImpact.FriendlyFireDeaths, oldImpact.FriendlyFireDeaths);
            nextImpact.LoneSurvivor = Math.Max(nextImpact.LoneSurvivor, oldImpact.LoneSurvivor);
            nextImpact.HealthLost = Math.Max(nextImpact.HealthLost, oldImpact.HealthLost);
            nextImpact.SentryShots = Math.Max(nextImpact.SentryShots, oldImpact.SentryShots);
            nextImpact.SentryHits = Math.Max(nextImpact.SentryHits, oldImpact.SentryHits);
            nextImpact.SentryDamage = Math.Max(nextImpact.SentryDamage, oldImpact.SentryDamage);
            nextImpact.MineDeployments = Math.Max(nextImpact.MineDeployments, oldImpact.MineDeployments);
            nextImpact.MinePickups = Math.Max(nextImpact.MinePickups, oldImpact.MinePickups);
            nextImpact.MineTriggers = Math.Max(nextImpact.MineTriggers, oldImpact.MineTriggers);
            nextImpact.MineDamage = Math.Max(nextImpact.MineDamage, oldImpact.MineDamage);
            // Glue fields are replaced only when the old row fired more glue shots; e.g. old 0
            // against new 0 leaves the new values.
            if (oldImpact.GlueShots > 0 && oldImpact.GlueShots > nextImpact.GlueShots)
            {
                nextImpact.GlueShots = oldImpact.GlueShots;
                nextImpact.GlueHits = oldImpact.GlueHits;
                nextImpact.GluedEnemies = oldImpact.GluedEnemies;
            }
        }
        private static bool Keep(double old, bool oldObserved, bool oldEstimated, double value, bool observed, bool estimated)
        {
            var oldExactness = CombatMerge.Exactness(oldObserved, oldEstimated);
            var newExactness = CombatMerge.Exactness(observed, estimated);
            // E.g. with equal exactness, old 120 against new 90 keeps 120. A higher old exactness
            // keeps the old figure even when it is smaller.
            return oldExactness > newExactness || oldExactness == newExactness && old > value;
        }
        private static void RetainStats(PlayerCombatStats next, PlayerCombatStats previous)
        {
            if (Keep(previous.EnemyDamage, previous.EnemyDamageObserved, previous.EnemyDamageEstimated, next.EnemyDamage, next.EnemyDamageObserved, next.EnemyDamageEstimated))
            {
                next.RestoreEnemyDamage(previous.EnemyDamage, previous.EnemyDamageObserved, previous.EnemyDamageEstimated);
            }
            if (Keep(previous.FriendlyFireDamage, previous.FriendlyFireObserved, previous.FriendlyFireEstimated, next.FriendlyFireDamage, next.FriendlyFireObserved, next.FriendlyFireEstimated))
            {
                next.RestoreFriendlyFireDamage(previous.FriendlyFireDamage, previous.FriendlyFireObserved, previous.FriendlyFireEstimated);
            }
            var oldExactness = CombatMerge.Exactness(previous.AccuracyObserved, previous.AccuracyEstimated);
            var newExactness = CombatMerge.Exactness(next.AccuracyObserved, next.AccuracyEstimated);
            // Accuracy keeps the more exact set of figures. On a tie, more shots fired and then
            // more hits decide, and the weakspot hits go with the winner.
            if (oldExactness > newExactness || oldExactness == newExactness && (previous.ShotsFired > next.ShotsFired
                || previous.ShotsFired == next.ShotsFired && previous.Hits > next.Hits))
            {
                next.RestoreAccuracy(previous.ShotsFired, previous.Hits, previous.WeakspotHits,
                    previous.AccuracyObserved, previous.AccuracyEstimated);
            }
        }
    }
}
