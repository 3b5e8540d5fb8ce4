/*
 * Uses reflection to find six public static events on the given type, Pre and Post for each of
 * Explosive, Shrapnel and DOT. For each event it compiles a handler that boxes the event's five
 * arguments into an object array and passes them to one callback, together with the source name
 * and a pre flag. Each event and handler pair is stored so Dispose can detach it. If any event is
 * missing or has the wrong shape, the handlers already attached are removed before the exception
 * continues.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

namespace SelroTra.GTFOCombatPanel;

// Binds the Pre/Post damage events of the optional sources to one callback
// and unbinds them on dispose.
internal sealed class OptionalDamageEvents : IDisposable
{
    /// <summary>
    /// Holds the exact delegate instances that were attached, since RemoveEventHandler needs the
    /// same delegate to detach.
    /// </summary>
    readonly List<(EventInfo Event, Delegate Handler)> _handlers = new();

    internal static OptionalDamageEvents Bind(Type api, Action<string, bool, object?[]> callback)
    {
        var owned = new OptionalDamageEvents();
        try
        {
            foreach (var source in new[] { "Explosive", "Shrapnel", "DOT" })
            {
                foreach (var isPre in new[] { true, false })
                {
                    var eventName = (isPre ? "Pre" : "Post") + source + "Damage";
                    // A missing event stops the whole binding; no partial set is kept.
                    var damageEvent = api.GetEvent(eventName, BindingFlags.Public | BindingFlags.Static)
                        ?? throw new MissingMemberException(api.FullName, eventName);
                    var method = damageEvent.EventHandlerType!.GetMethod("Invoke")!;
                    var parameters = method.GetParameters();
                    // The handler must take five parameters and return void. Any other shape is
                    // rejected before an expression is built.
                    if (parameters.Length != 5 || method.ReturnType != typeof(void))
                    {
                        throw new InvalidOperationException($"{eventName} signature mismatch");
                    }
                    var values = new ParameterExpression[parameters.Length];
                    var objects = new Expression[parameters.Length];
                    for (var i = 0; i < values.Length; i++)
                    {
                        values[i] = Expression.Parameter(parameters[i].ParameterType);
                        // Converting each parameter to object boxes value-type arguments so they
                        // fit in the object array.
                        objects[i] = Expression.Convert(values[i], typeof(object));
                    }
                    // The callback, source name and pre flag are baked in as constants, so each
                    // compiled handler remembers which event it belongs to.
                    Expression invocation = Expression.Invoke(
                        Expression.Constant(callback),
                        Expression.Constant(source),
                        Expression.Constant(isPre),
                        Expression.NewArrayInit(typeof(object), objects));
                    var handler = Expression.Lambda(damageEvent.EventHandlerType, invocation, values).Compile();
                    // A null target attaches to the static event.
                    damageEvent.AddEventHandler(null, handler);
                    owned._handlers.Add((damageEvent, handler));
                }
            }

            return owned;
        }
        catch
        {
            // Detaches the handlers added before the failure.
            owned.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        foreach (var (damageEvent, handler) in _handlers)
        {
            damageEvent.RemoveEventHandler(null, handler);
        }
        // Clearing the list makes a second Dispose call do nothing.
        _handlers.Clear();
    }
}
