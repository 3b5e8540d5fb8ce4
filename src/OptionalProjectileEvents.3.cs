/*
 * Attaches caller-supplied callbacks to public static projectile events found by reflection on a
 * given type, and records each subscription so Dispose can detach them. Bind adds spawn, hit,
 * optional post-hit and destroy in that order, and rolls back on any failure. Identity and Read
 * pull projectile fields by name, packing three ushort values into one token.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace SelroTra.GTFOCombatPanel;

internal sealed class OptionalProjectileEvents : IDisposable
{
    private readonly List<(EventInfo Event, Delegate Handler)> _handlers = [];

    internal static OptionalProjectileEvents? Bind(Type? api,
        Action<object?> spawn,
        Action<object?, object?> hit,
        Action<object?> destroy,
        Action<object?, object?>? postHit = null)
    {
        // No type means no binding, so callers get null rather than an exception.
        if (api == null) return null;
        var binding = new OptionalProjectileEvents();
        try
        {
            binding.Add(api, "OnProjectileSpawned", spawn);
            binding.Add(api, "OnProjectileHit", hit);
            if (postHit != null) binding.Add(api, "OnProjectilePostHit", postHit);
            binding.Add(api, "OnProjectileDestroyed", destroy);
            return binding;
        }
        catch
        {
            // Detaches handlers added before the failure, then rethrows.
            binding.Dispose();
            throw;
        }
    }

    private void Add(Type api, string name, Delegate callback)
    {
        // A missing event throws here, which triggers the rollback in Bind.
        var eventInfo = api.GetEvent(name, BindingFlags.Public | BindingFlags.Static) ?? throw new MissingMemberException(api.FullName, name);
        // Rebuilds the callback as the event's own delegate type, since an Action cannot be added
        // to a differently typed event.
        var handler = Delegate.CreateDelegate(eventInfo.EventHandlerType!, callback.Target, callback.Method);
        eventInfo.AddEventHandler(null, handler);
        _handlers.Add((eventInfo, handler));
    }

    public void Dispose()
    {
        foreach (var (eventInfo, handler) in _handlers) eventInfo.RemoveEventHandler(null, handler);
        _handlers.Clear();
    }

    internal static bool Identity(object? projectile, out nint pointer, out ulong token)
    {
        pointer = Read(projectile, "Pointer") is nint value ? value : nint.Zero;
        token = 0;
        if (pointer == nint.Zero
            || Read(projectile, "PlayerIndex") is not ushort player
            || Read(projectile, "SyncID") is not ushort sync
            || Read(projectile, "ShotIndex") is not ushort shot) return false;
        // Player 1, sync 2, shot 3 gives 4294967296 + 131072 + 3 = 4295098371.
        token = (ulong)player << 32 | (ulong)sync << 16 | shot;
        return true;
    }

    internal static object? Read(object? value, string name)
    {
        if (value == null) return null;
        var type = value.GetType();
        var property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
        if (property != null) return property.GetValue(value);
        // Properties win over fields; null when neither exists.
        return type.GetField(name, BindingFlags.Public | BindingFlags.Instance)?.GetValue(value);
    }
}
