/*
 * Brackets each pack application between Begin and End, gathers the gives reported while it is
 * open, and folds the finished bracket into per-owner tallies. Open brackets form a stack whose
 * last entry is Current, which callers use to attach gives. End removes the given bracket wherever
 * it sits and returns a PackApplyResult snapshot. Gives outside any bracket, excluded gives and
 * giver mismatches only raise ledger-wide counters. Units and Relative convert between relative
 * amounts and slot units.
 */
namespace SelroTra.GTFOCombatPanel;

using System;
using System.Collections.Generic;

// One bracket per pack application:
//   Owner      - the pack's owner, recorded at Begin
//   Bot        - human ApplyPack or bot ApplyPackBot
//   Gives      - gives accepted inside this bracket
//   Receivers  - the distinct receivers those gives named, in giving order
//   Duplicates - a repeated receiver inside one bracket; counted, never credited again
public sealed class PackApplyLedger
{
    public const double NativeSlotCap = 100;

    /// <summary>
    /// Clear does not reset _nextId, so bracket ids stay unique across rounds; _brackets counts
    /// Begin calls whether or not End follows.
    /// </summary>
    private long _unbracketed, _excluded, _mismatchedGives, _brackets, _nextId;
    // Open brackets, innermost last; a nested application gets its own bracket.
    private readonly List<PackBracket> _open = new();

    // Tallies per owner.
    private readonly Dictionary<ulong, Tally> _byOwner = new();

    public long ObservedBrackets => _brackets;
    /// <summary>
    /// True once any bracket has begun or any unbracketed or excluded give was noted, even if no
    /// pack was credited.
    /// </summary>
    public bool Observed => _brackets > 0 || _unbracketed > 0 || _excluded > 0;

    public int Depth => _open.Count;
    public PackBracket? Current => _open.Count > 0 ? _open[_open.Count - 1] : null;

    public long UnbracketedGives => _unbracketed;
    public long ExcludedGives => _excluded;
    public long MismatchedGives => _mismatchedGives;

    /// <summary>
    /// Summed over all owners on every read, not cached.
    /// </summary>
    public long Packs
    {
        get
        {
            long n = 0;
            foreach (Tally t in _byOwner.Values) n += t.Packs;
            return n;
        }
    }

    public long EmptyBrackets
    {
        get
        {
            long n = 0;
            foreach (Tally t in _byOwner.Values) n += t.EmptyBrackets;
            return n;
        }
    }

    public long Gives
    {
        get
        {
            long n = 0;
            foreach (Tally t in _byOwner.Values) n += t.Gives;
            return n;
        }
    }

    public long Duplicates
    {
        get
        {
            long n = 0;
            foreach (Tally t in _byOwner.Values) n += t.Duplicates;
            return n;
        }
    }

    public long PacksFor(ulong owner) => _byOwner.TryGetValue(owner, out Tally t) ? t.Packs : 0;

    public long GivesFor(ulong owner) => _byOwner.TryGetValue(owner, out Tally t) ? t.Gives : 0;

    // Round reset: open brackets and all tallies go together.
    public void Clear()
    {
        _open.Clear();
        _byOwner.Clear();
        _unbracketed = _excluded = _mismatchedGives = _brackets = 0;
    }

    public PackBracket Begin(ulong owner, bool bot)
    {
        _brackets++;
        // Depth is the number of brackets already open, so an outermost bracket has 0. The
        // pre-increment makes the first id 1, so an id is never 0.
        PackBracket b = new()
        {
            Owner = owner,
            Bot = bot,
            Started = true,
            Depth = _open.Count,
            Id = ++_nextId,
        };
        _open.Add(b);
        return b;
    }

    // Records one accepted give. A repeated receiver in the same bracket is counted as a
    // duplicate and not credited again.
    public bool NoteGive(PackBracket bracket, ulong receiver, double amountRel, bool giverAgrees = true)
    {
        if (bracket == null) return false;
        // A zero amount is accepted here, unlike NoteUnbracketedGive, which requires a positive
        // amount.
        if (receiver == 0 || !double.IsFinite(amountRel) || amountRel < 0) return false;
        if (!giverAgrees)
        {
            // The giver does not match the bracket.
            bracket.Mismatches++;
            // A mismatch is counted on the bracket and ledger-wide but in no owner tally.
            _mismatchedGives++;
            return false;
        }
        if (!bracket.Receivers.Add(receiver))
        {
            bracket.Duplicates++;
            // Duplicates reach the owner tally at once, even if End later marks the bracket
            // Invalid.
            TallyFor(bracket.Owner).Duplicates++;
            return false;
        }
        bracket.Gives++;
        bracket.IntendedRel += amountRel;
        // Order keeps first-seen order for the result; the Receivers set only detects repeats.
        bracket.Order.Add(receiver);
        return true;
    }

    public bool NoteUnbracketedGive(ulong receiver, double amountRel)
    {
        if (receiver == 0 || !double.IsFinite(amountRel) || amountRel <= 0) return false;
        _unbracketed++;
        return true;
    }

    public void NoteExcludedGive(ulong receiver, double amountRel)
    {
        if (receiver == 0) return;
        _excluded++;
    }

    public void NoteGiverMismatch() => _mismatchedGives++;

    public PackApplyResult End(PackBracket bracket, Exception? error)
    {
        if (bracket == null)
            return new PackApplyResult { Outcome = PackApplyOutcome.Invalid };

        // Removal is by reference, so ending an outer bracket before an inner one leaves the inner
        // one open.
        _open.Remove(bracket);
        PackApplyResult result = new()
        {
            Owner = bracket.Owner,
            Bot = bracket.Bot,
            Gives = bracket.Gives,
            Duplicates = bracket.Duplicates,
            Mismatches = bracket.Mismatches,
            IntendedRel = bracket.IntendedRel,
            PackId = bracket.Id,
            Receivers = bracket.Order,
        };
        // The owner's tally row is created even when the outcome turns out Invalid.
        Tally t = TallyFor(bracket.Owner);
        if (bracket.Owner == 0)
        {
            t.InvalidBrackets++;
            result.Outcome = PackApplyOutcome.Invalid;
            return result;
        }
        // A bracket ended with an error adds nothing to the tally, even when it gathered gives.
        if (error != null)
        {
            result.Outcome = PackApplyOutcome.Invalid;
            return result;
        }
        // A bracket with 2 gives adds 1 to Packs and 2 to Gives and is Applied.
        if (bracket.Gives > 0)
        {
            t.Packs++;
            t.Gives += bracket.Gives;
            result.Outcome = PackApplyOutcome.Applied;
        }
        else
        {
            t.EmptyBrackets++;
            result.Outcome = PackApplyOutcome.Empty;
        }
        return result;
    }

    private Tally TallyFor(ulong owner)
    {
        if (!_byOwner.TryGetValue(owner, out Tally t)) _byOwner[owner] = t = new Tally();
        return t;
    }

    private sealed class Tally
    {
        public long Packs, EmptyBrackets, InvalidBrackets, Gives, Duplicates;
    }

    /// <summary>
    /// 0.25 with cap 100 gives 25 units, and Relative(25, 100) returns 0.25. A negative or
    /// non-finite amount, or a cap that is not positive and finite, returns NaN.
    /// </summary>
    public static double Units(double amountRel, double slotCap)
    {
        if (!double.IsFinite(amountRel) || amountRel < 0) return double.NaN;
        if (!double.IsFinite(slotCap) || slotCap <= 0) return double.NaN;
        return amountRel * slotCap;
    }

    public static double Relative(double units, double slotCap)
    {
        if (!double.IsFinite(units) || units < 0) return double.NaN;
        if (!double.IsFinite(slotCap) || slotCap <= 0) return double.NaN;
        return units / slotCap;
    }
}

// One pack application in progress, from Begin to End.
public sealed class PackBracket
{
    public ulong Owner;
    public bool Bot;
    /// <summary>
    /// Begin always sets this to true.
    /// </summary>
    public bool Started;
    public int Gives;
    public int Duplicates, Mismatches;
    public double IntendedRel;
    public readonly List<ulong> Order = new();
    public readonly HashSet<ulong> Receivers = new();
    public int Depth;
    public long Id;
}
