/*
 * Damage bookkeeping helpers. OptionalDamageEvents uses reflection to find six static events on a
 * given type: the Pre and Post variants of Explosive, Shrapnel and DOT damage. It subscribes a
 * compiled handler to each one that forwards the kind, the pre flag and the boxed arguments to a
 * single callback, and Dispose unsubscribes them all. DamageObservation and LocalOutgoingRule turn
 * health readings into non-negative amounts. DamageCreditLedger accumulates credited damage per
 * enemy handle and owner.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;

namespace SelroTra.GTFOCombatPanel;

internal sealed class OptionalDamageEvents : IDisposable
{
    private readonly List<(EventInfo Event, Delegate Handler)> _handlers = new();
    /// <summary>
    /// Each event must exist and take exactly five arguments with a void return, or binding throws.
    /// On any failure the handlers already added are removed before the exception propagates, so no
    /// partial subscription is left behind.
    /// </summary>
    internal static OptionalDamageEvents Bind(Type api, Action<string, bool, object[]> callback)
    {
        var bound = new OptionalDamageEvents();
        try
        {
            foreach (var kind in new[]{"Explosive","Shrapnel","DOT"})
                foreach (var pre in new[]{true,false})
                {
                    // Names are built as Pre or Post, then the kind, then "Damage", for example
                    // "PreDOTDamage".
                    var name=(pre?"Pre":"Post")+kind+"Damage";
                    var ev=api.GetEvent(name,BindingFlags.Public|BindingFlags.Static)??throw new MissingMemberException(api.FullName,name);
                    var invoke=ev.EventHandlerType.GetMethod("Invoke")!;var pars=invoke.GetParameters();
                    if(pars.Length!=5||invoke.ReturnType!=typeof(void))throw new InvalidOperationException(name+" signature mismatch");
                    var ps=new ParameterExpression[pars.Length];var args=new Expression[pars.Length];
                    // Each parameter is converted to object, so the callback receives the five
                    // arguments as an object array in their declared order.
                    for(int i=0;i<ps.Length;i++){ps[i]=Expression.Parameter(pars[i].ParameterType);args[i]=Expression.Convert(ps[i],typeof(object));}
                    var call=Expression.Invoke(Expression.Constant(callback),Expression.Constant(kind),Expression.Constant(pre),
                        Expression.NewArrayInit(typeof(object),args));
                    // The null target is used because these are static events; the handler is also
                    // recorded so Dispose can remove exactly this delegate.
                    var handler=Expression.Lambda(ev.EventHandlerType,call,ps).Compile();ev.AddEventHandler(null,handler);
                    bound._handlers.Add((ev,handler));
                }
            return bound;
        }
        catch{bound.Dispose();throw;}
    }
    public void Dispose(){foreach(var item in _handlers)item.Event.RemoveEventHandler(null,item.Handler);_handlers.Clear();}
}
internal static class DamageObservation
{
    /// <summary>
    /// Returns the health drop not covered by the recorded credit change, floored at zero. With
    /// before 100, after 40 and credit rising from 10 to 50, it gives 60 - 40 = 20. Any non-finite
    /// input yields 0.
    /// </summary>
    internal static double Uncredited(double before, double after, double recordedBefore, double recordedAfter)
        => double.IsFinite(before) && double.IsFinite(after) && double.IsFinite(recordedBefore) && double.IsFinite(recordedAfter)
            ? Math.Max(0.0,
                Math.Max(0.0, before - Math.Max(0.0, after))
              - Math.Max(0.0, recordedAfter - recordedBefore))
            : 0.0;
}
internal static class LocalOutgoingRule
{
    internal static double Amount(float healthBefore, float healthAfter, float dam)
    {
        if (!float.IsFinite(healthBefore) || !float.IsFinite(healthAfter)) return 0.0;
        // Negative health counts as zero, so a fall from 80 to -10 observes 80.
        var observed = Math.Max(0f, Math.Max(0f, healthBefore) - Math.Max(0f, healthAfter));
        if (observed > 0.0) return observed;
        // Used only when health did not fall: dam is capped at the remaining health, so before 30
        // with dam 50 gives 30, and a non-finite dam gives 0.
        return float.IsFinite(dam) ? Math.Max(0f, Math.Min(dam, Math.Max(0f, healthBefore))) : 0.0;
    }
}
internal sealed class DamageCreditLedger
{
    /// <summary>
    /// The outer key is an enemy handle, the inner key an owner id, and the value the summed
    /// credit.
    /// </summary>
    private readonly Dictionary<nint, Dictionary<ulong, double>> _credit = new();
    internal double Read(nint enemy, ulong owner) => _credit.TryGetValue(enemy, out var by) && by.TryGetValue(owner, out var n) ? n : 0.0;
    internal void Add(nint enemy, ulong owner, double amount)
    {
        // A zero handle, a zero owner, and non-finite or non-positive amounts are ignored; the sum
        // is capped at double.MaxValue.
        if (enemy == nint.Zero || owner == 0 || !double.IsFinite(amount) || amount <= 0.0) return;
        if (!_credit.TryGetValue(enemy, out var by)) _credit[enemy] = by = new Dictionary<ulong, double>();
        by[owner] = Math.Min(double.MaxValue, Read(enemy, owner) + amount);
    }
    /// <summary>
    /// Drops all credit for the handle, so later reads return 0 until new damage is added.
    /// </summary>
    internal void Spawn(nint enemy) => _credit.Remove(enemy);
    internal void Clear() => _credit.Clear();
}
