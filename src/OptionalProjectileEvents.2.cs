/*
 * Attaches callbacks to public static projectile events, looked up by name on a type supplied at
 * run time, and keeps each added handler so Dispose can remove them all. Bind either attaches
 * every required event or removes what it already added and rethrows. Identity and Read pull
 * values from event payload objects by public property or field name.
 */
namespace SelroTra.GTFOCombatPanel;

using System;
using System.Collections.Generic;
using System.Reflection;

// Optional projectile events, bound by name through reflection and unbound on Dispose.
internal sealed class OptionalProjectileEvents : IDisposable
{
    private readonly List<(EventInfo, Delegate)> _handlers = new();

    internal static OptionalProjectileEvents? Bind(
        Type? api,
        Action<object> spawn,
        Action<object, object> hit,
        Action<object> destroy,
        Action<object, object>? postHit = null)
    {
        if (api == null) return null;
        OptionalProjectileEvents result = new();
        try
        {
            result.Add(api, "OnProjectileSpawned", spawn);
            result.Add(api, "OnProjectileHit", hit);
            if (postHit != null) result.Add(api, "OnProjectilePostHit", postHit);
            result.Add(api, "OnProjectileDestroyed", destroy);
            return result;
        }
        catch
        {
            // A missing event or an incompatible signature leaves no handlers attached before the
            // error propagates.
            result.Dispose();
            throw;
        }
    }

    private void Add(Type api, string name, Delegate callback)
    {
        EventInfo evt = api.GetEvent(name, BindingFlags.Public | BindingFlags.Static)
            ?? throw new MissingMemberException(api.FullName, name);
        // Rebuilds the callback as the event's own delegate type; an incompatible signature throws
        // here.
        Delegate handler = Delegate.CreateDelegate(evt.EventHandlerType!, callback.Target, callback.Method);
        evt.AddEventHandler(null, handler);
        _handlers.Add((evt, handler));
    }

    public void Dispose()
    {
        foreach ((EventInfo evt, Delegate handler) in _handlers) evt.RemoveEventHandler(null, handler);
        _handlers.Clear();
    }

    internal static bool Identity(object projectile, out nint pointer, out ulong token)
    {
        pointer = Read(projectile, "Pointer") is nint p ? p : nint.Zero;
        token = 0;
        // Each part must be boxed exactly as ushort; any other type, or a zero pointer, returns
        // false with token 0.
        if (pointer == nint.Zero ||
            Read(projectile, "PlayerIndex") is not ushort player ||
            Read(projectile, "SyncID") is not ushort serial ||
            Read(projectile, "ShotIndex") is not ushort shot)
            return false;
        // Player 2, serial 5, shot 7 give 0x200050007, that is 8590262279.
        token = ((ulong)player << 32) | ((ulong)serial << 16) | shot;
        return true;
    }

    internal static object? Read(object? value, string name)
    {
        if (value == null) return null;
        Type type = value.GetType();
        // A property wins over a field of the same name; if neither exists, the result is null.
        PropertyInfo? property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
        if (property != null) return property.GetValue(value);
        FieldInfo? field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public);
        return field?.GetValue(value);
    }
}
