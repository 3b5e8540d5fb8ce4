using System;
using System.Collections.Generic;

namespace SelroTra.GTFOCombatPanel;

/// Whichever portion of a supply use could not be measured: the figure before the change, the figure
/// afterwards, or an intended stat that was not usable. Flags, because more than one can apply at once.
[Flags]
public enum SupplyUseGap
{
    None = 0,
    Before = 1,
    After = 1 << 1,
    Intended = 1 << 2,
    /// No change was recorded for the use at all.
    Applied = 1 << 3,
}

/// One supply use: the receiver's state before, the state afterwards, and the stat intended for that use.
public sealed class SupplyUse
{
    public double Intended { get; private set; }

    /// What the use added to the receiver's state, summed per change and capped at the intended stat.
    public double Effective { get; private set; }

    public int Changes { get; private set; }

    public bool Invalid { get; private set; }

    private bool _recorded;
    private bool _consumptionRecorded;
    private SupplyUseGap _gap;

    /// Credit the receiver's own consumption once, for a measured use that added something.
    public bool RecordConsumption(ImpactCounters receiver, SupplyPackKind kind)
    {
        // Requires a complete measurement that added something (Effective > 0). It runs at most
        // once per use.
        if (_consumptionRecorded || receiver == null || Invalid || Changes == 0
            || !double.IsFinite(Intended) || !double.IsFinite(Effective)
            || Intended <= 0 || Effective <= 0)
        {
            return false;
        }
        receiver.CreditSelfSupply(kind);
        _consumptionRecorded = true;
        return true;
    }

    /// The same, for a use with no known giver.
    public bool RecordConsumptionUnknown(ImpactCounters receiver)
    {
        if (_consumptionRecorded || receiver == null || Invalid || Changes == 0
            || !double.IsFinite(Intended) || !double.IsFinite(Effective)
            || Intended <= 0 || Effective <= 0)
        {
            return false;
        }
        receiver.CreditSelfSupplyUnknown();
        _consumptionRecorded = true;
        return true;
    }

    /// Route one health use to the right bucket: medical supply when the giver resolved to a player,
    /// otherwise self-supply with no known giver.
    public bool RecordHealthConsumption(ImpactCounters receiver, bool sourceResolvedToPlayer)
    {
        if (!sourceResolvedToPlayer)
        {
            return RecordConsumptionUnknown(receiver);
        }
        return RecordConsumption(receiver, SupplyPackKind.Medical);
    }

    /// The recorded gap, or Applied when nothing was recorded and no change was made.
    public SupplyUseGap Unmeasured =>
        _gap != SupplyUseGap.None ? _gap : (Changes == 0 ? SupplyUseGap.Applied : SupplyUseGap.None);

    /// The fields the measurement could not take, named in a fixed order.
    public string UnmeasuredFields => Describe(Unmeasured);

    /// Names a gap. Flags combine low to high; bits above the defined ones are ignored.
    public static string Describe(SupplyUseGap gap)
    {
        if (gap == SupplyUseGap.None)
        {
            return "none";
        }
        // Names go in fixed flag order, e.g. Before|Intended gives "before+intended".
        var names = new List<string>(4);
        if ((gap & SupplyUseGap.Before) != 0)
        {
            names.Add("before");
        }
        if ((gap & SupplyUseGap.After) != 0)
        {
            names.Add("after");
        }
        if ((gap & SupplyUseGap.Intended) != 0)
        {
            names.Add("intended");
        }
        if ((gap & SupplyUseGap.Applied) != 0)
        {
            names.Add("applied");
        }
        return string.Join("+", names);
    }

    /// A change whose readings could not all be taken, or whose after is below its before, marks the use
    /// invalid, so a partial read never looks like a finished one.
    public void AddChange(double before, double after, double intended)
    {
        var beforeOk = double.IsFinite(before) && before >= 0;
        var intendedOk = double.IsFinite(intended) && intended > 0;
        // A drop of up to 0.0001 is allowed as rounding and counts as 0 gain, e.g. before 50,
        // after 49.99995.
        var afterOk = double.IsFinite(after) && after >= before - 0.0001;
        // After is checked only when before was readable, so a bad before never also flags After.
        if (!beforeOk)
        {
            _gap |= SupplyUseGap.Before;
        }
        else if (!afterOk)
        {
            _gap |= SupplyUseGap.After;
        }
        if (!intendedOk)
        {
            _gap |= SupplyUseGap.Intended;
        }
        // One bad change makes the whole use invalid for good. Record and both consumption methods
        // then refuse it.
        if (!beforeOk || !afterOk || !intendedOk)
        {
            Invalid = true;
            return;
        }
        Intended += intended;
        // Each change adds at most its own intended amount, e.g. intended 20 with a gain of 30
        // adds 20, while a gain of 15 adds 15.
        Effective += Math.Min(intended, Math.Max(0, after - before));
        Changes++;
    }

    public bool Record(ImpactCounters counters)
    {
        // Credits the counters at most once per use.
        if (_recorded || counters == null || Invalid || Changes == 0
            || !double.IsFinite(Intended) || !double.IsFinite(Effective))
        {
            return false;
        }
        counters.RecordSupply(Effective, Intended);
        _recorded = true;
        return true;
    }
}
