/*
 * Rate-limits sync log lines by kind and by peer, and keeps counters for a closing summary.
 * Callers either call Write, or call Reserve to get a Ticket and later Commit it (the line was
 * written) or Cancel it (counted as suppressed). Budgets are checked in Reserve but consumed only
 * in Commit, and both work on the same per-peer Entry state. Error groups failure messages into a
 * bounded set of normalized buckets and signals when a bucket's count reaches a power of two.
 * Summary renders all counters, and Reset clears every map.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SelroTra.GTFOCombatPanel;

public sealed class SyncLogPolicy
{
    /// <summary>
    /// Normal lines allowed per kind-and-peer pair; anomaly commits are not counted against this.
    /// </summary>
    public const int PerPeerKindBudget = 12;
    /// <summary>
    /// Compared with Written(kind), which Commit raises for anomalies too, so anomalies also use up
    /// this per-kind budget.
    /// </summary>
    public const int PerKindBudget = 48;
    public const int AnomalyPerKindBudget = 8;
    public const int AnomalyPerPeerBudget = 4;
    public const int MaxStatesPerPeer = 16;
    public const int MaxErrorKeysPerKind = 8;
    public const string OtherFailure = "(other failure text)";
    public const int MaxStateLength = 72;
    /// <summary>
    /// Sits between the object key and the normalized state in a state key; Normalize drops control
    /// characters, so this character never appears in the state half.
    /// </summary>
    private const char ObjectSeparator = '\u001F';

    /// <summary>
    /// Returned by Reserve; the default value has a null Kind and is therefore invalid, which is
    /// how every refusal is signalled.
    /// </summary>
    public readonly struct Ticket
    {
        internal readonly string Kind;
        internal readonly string Key;
        internal readonly string StateKey;
        internal readonly bool Anomaly;
        internal Ticket(string kind, string key, string stateKey, bool anomaly)
        {
            Kind = kind;
            Key = key;
            StateKey = stateKey;
            Anomaly = anomaly;
        }

        public bool Valid => Kind != null;
    }

    /// <summary>
    /// Per kind-and-peer state: Written counts normal commits, Anomalies counts anomaly commits,
    /// Last is the latest committed state key, and States with Order hold the recent distinct state
    /// keys in arrival order so the oldest can be evicted.
    /// </summary>
    private sealed class Entry
    {
        public int Written;
        public int Anomalies;
        public string Last = string.Empty;
        public readonly HashSet<string> States = new HashSet<string>();
        public readonly Queue<string> Order = new Queue<string>();
    }

    /// <summary>
    /// Keyed by the kind|peer string built in Reserve.
    /// </summary>
    private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>();
    /// <summary>
    /// Per-kind totals: _written counts every commit including anomalies, _suppressed counts
    /// refusals and cancels, and _anomalies counts anomaly commits only.
    /// </summary>
    private readonly Dictionary<string, int> _written = new Dictionary<string, int>();
    private readonly Dictionary<string, int> _suppressed = new Dictionary<string, int>();
    private readonly Dictionary<string, int> _anomalies = new Dictionary<string, int>();
    /// <summary>
    /// Per-owner counts by bucket key; _errorKeys holds each owner's named buckets, which never
    /// include OtherFailure.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, int>> _errors = new Dictionary<string, Dictionary<string, int>>();
    private readonly Dictionary<string, HashSet<string>> _errorKeys = new Dictionary<string, HashSet<string>>();

    public Ticket Reserve(string kind, ulong peer, string state, bool anomaly) =>
        Reserve(kind, peer, null, state, anomaly);

    /// <summary>
    /// Example: kind "hit" and peer 255 give key "hit|00000000000000FF". State "dealt 12 dmg" with
    /// no object key gives the separator plus "dealt # dmg", so a later line that differs only in
    /// its number counts as a repeat.
    /// </summary>
    public Ticket Reserve(string kind, ulong peer, string objectKey, string state, bool anomaly)
    {
        if (string.IsNullOrEmpty(kind)) return default;
        string key = kind + "|" + peer.ToString("X16");
        // The entry is created even when the request is then refused.
        if (!_entries.TryGetValue(key, out Entry entry)) _entries[key] = entry = new Entry();
        string stateKey = (string.IsNullOrEmpty(objectKey) ? string.Empty : objectKey) + ObjectSeparator + Normalize(state);
        // A state key still in this peer's window is suppressed whether the request is an anomaly
        // or not.
        if (entry.States.Contains(stateKey))
        {
            Count(_suppressed, kind);
            return default;
        }
        // Anomalies skip the repeat-of-last check and the normal budgets, and use their own limits
        // of 4 per peer and 8 per kind.
        if (anomaly)
        {
            if (entry.Anomalies >= AnomalyPerPeerBudget || Anomalies(kind) >= AnomalyPerKindBudget)
            {
                Count(_suppressed, kind);
                return default;
            }
            return new Ticket(kind, key, stateKey, true);
        }
        // A normal line is refused if it repeats the last commit, if this peer already has 12
        // normal lines, or if this kind has 48 commits of any sort.
        if ((entry.Written > 0 && entry.Last == stateKey) ||
            entry.Written >= PerPeerKindBudget || Written(kind) >= PerKindBudget)
        {
            Count(_suppressed, kind);
            return default;
        }
        return new Ticket(kind, key, stateKey, false);
    }

    /// <summary>
    /// Applies the ticket's effects, and re-creates the entry if Reset ran after Reserve.
    /// </summary>
    public void Commit(Ticket ticket)
    {
        if (!ticket.Valid) return;
        if (!_entries.TryGetValue(ticket.Key, out Entry entry))
            _entries[ticket.Key] = entry = new Entry();
        entry.Last = ticket.StateKey;
        if (ticket.Anomaly)
        {
            entry.Anomalies++;
            Count(_anomalies, ticket.Kind);
        }
        else entry.Written++;
        Count(_written, ticket.Kind);
        // A state already in the window is not enqueued again, so its eviction position stays
        // where it first entered.
        if (entry.States.Contains(ticket.StateKey)) return;
        entry.States.Add(ticket.StateKey);
        entry.Order.Enqueue(ticket.StateKey);
        while (entry.Order.Count > MaxStatesPerPeer) entry.States.Remove(entry.Order.Dequeue());
    }

    /// <summary>
    /// A reserved but unused ticket counts as suppressed; an invalid ticket adds nothing.
    /// </summary>
    public void Cancel(Ticket ticket)
    {
        if (ticket.Valid) Count(_suppressed, ticket.Kind);
    }

    public bool Write(string kind, ulong peer, string state, bool anomaly) =>
        Write(kind, peer, null, state, anomaly);

    public bool Write(string kind, ulong peer, string objectKey, string state, bool anomaly)
    {
        Ticket ticket = Reserve(kind, peer, objectKey, state, anomaly);
        if (!ticket.Valid) return false;
        Commit(ticket);
        return true;
    }

    /// <summary>
    /// Returns true when this bucket's count becomes 1, 2, 4, 8 and so on, so callers can log at
    /// doubling intervals. For example, counts 5, 6 and 7 return false, and 8 returns true because
    /// 8 &amp; 7 is 0.
    /// </summary>
    public bool Error(string kind, string message, out int occurrences)
    {
        string owner = string.IsNullOrEmpty(kind) ? "squad" : kind;
        if (!_errorKeys.TryGetValue(owner, out HashSet<string> keys))
            _errorKeys[owner] = keys = new HashSet<string>();
        if (!_errors.TryGetValue(owner, out Dictionary<string, int> counts))
            _errors[owner] = counts = new Dictionary<string, int>();
        string key = Normalize(message);
        // The first eight distinct normalized messages per owner get their own bucket; any later
        // new message goes to OtherFailure.
        if (!keys.Contains(key))
        {
            if (keys.Count < MaxErrorKeysPerKind) keys.Add(key);
            else key = OtherFailure;
        }
        counts.TryGetValue(key, out int count);
        count++;
        counts[key] = count;
        occurrences = count;
        return count == 1 || (count & (count - 1)) == 0;
    }

    public int Written(string kind) => kind != null && _written.TryGetValue(kind, out int n) ? n : 0;
    public int Suppressed(string kind) => kind != null && _suppressed.TryGetValue(kind, out int n) ? n : 0;
    public int Anomalies(string kind) => kind != null && _anomalies.TryGetValue(kind, out int n) ? n : 0;
    /// <summary>
    /// A null kind sums the counts of every owner.
    /// </summary>
    public int Errors(string kind)
    {
        int total = 0;
        foreach (KeyValuePair<string, Dictionary<string, int>> owner in _errors)
            if (kind == null || owner.Key == kind)
                foreach (int n in owner.Value.Values) total += n;
        return total;
    }
    /// <summary>
    /// OtherFailure is never added to the key set, so this is at most 8.
    /// </summary>
    public int ErrorBuckets(string kind) =>
        kind != null && _errorKeys.TryGetValue(kind, out HashSet<string> keys) ? keys.Count : 0;

    /// <summary>
    /// Lists kinds from _written and _suppressed in ordinal order, such as "hit written=3
    /// suppressed=1 anomalies=1", then appends the error total across all owners. Returns null when
    /// nothing was recorded.
    /// </summary>
    public string Summary()
    {
        List<string> names = new List<string>(_written.Keys);
        foreach (string kind in _suppressed.Keys) if (!names.Contains(kind)) names.Add(kind);
        names.Sort(StringComparer.Ordinal);
        StringBuilder b = new StringBuilder();
        foreach (string name in names)
        {
            int wrote = Written(name), skipped = Suppressed(name);
            if (wrote <= 0 && skipped <= 0) continue;
            if (b.Length > 0) b.Append("; ");
            b.Append(name).Append(" written=").Append(wrote).Append(" suppressed=")
             .Append(skipped);
            int anomalies = Anomalies(name);
            if (anomalies > 0) b.Append(" anomalies=").Append(anomalies);
        }
        int errors = Errors(null);
        if (errors > 0)
        {
            if (b.Length > 0) b.Append("; ");
            b.Append("errors=").Append(errors);
        }
        return b.Length == 0 ? null : b.ToString();
    }

    public void Reset()
    {
        _entries.Clear(); _written.Clear(); _suppressed.Clear(); _anomalies.Clear();
        _errors.Clear(); _errorKeys.Clear();
    }

    /// <summary>
    /// Each run of digits becomes one '#', control characters are dropped, collection stops once 72
    /// characters are kept, and the result is trimmed. For example, "wave 12\tcleared" becomes
    /// "wave #cleared", and null or empty input gives an empty string.
    /// </summary>
    public static string Normalize(string state)
    {
        if (string.IsNullOrEmpty(state)) return string.Empty;
        StringBuilder b = new StringBuilder(Math.Min(state.Length, MaxStateLength));
        bool digit = false;
        foreach (char c in state)
        {
            if (char.IsDigit(c)) { if (!digit) { b.Append('#'); digit = true; } continue; }
            digit = false;
            if (char.IsControl(c)) continue;
            if (b.Length >= MaxStateLength) break;
            b.Append(c);
        }
        return b.ToString().Trim();
    }

    /// <summary>
    /// Null or empty kinds are not counted.
    /// </summary>
    private static void Count(Dictionary<string, int> counters, string kind)
    {
        if (string.IsNullOrEmpty(kind)) return;
        counters[kind] = counters.TryGetValue(kind, out int existing) ? existing + 1 : 1;
    }
}
