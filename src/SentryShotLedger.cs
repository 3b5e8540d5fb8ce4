using System;
using System.Collections.Generic;

namespace SelroTra.GTFOCombatPanel;

/// <summary>
/// Exact identity of one tower shot command that begins its fresh fire-event stream.
/// Callers close the scope with try/finally after an accepted command call.
/// </summary>
internal readonly partial struct SentryShotScope
{
    internal readonly IntPtr Turret;
    internal readonly long Token;

    internal SentryShotScope(IntPtr turret, long token)
    {
        Turret = turret;
        Token = token;
    }

    /// <summary>
    /// Issued tokens are never 0, so the default scope of a refused or failed call is not open.
    /// </summary>
    internal bool IsOpen => Turret != IntPtr.Zero && Token != 0;
}

/// <summary>
/// GTFO uses a fixed two-bullet queue, so a nested existing Fire call is the second bullet.
/// When two nested calls reached one event, the second becomes a separate unscoped event
/// instead of being erased.  Ready/threat state is deliberately not part of this identity.
/// </summary>
internal sealed class SentryShotLedger
{
    internal const int MaxOpenCalls = 8;

    private sealed class Call
    {
        internal long Token;
        internal bool Counts;
        internal bool Claimed;
    }

    private sealed class Stream
    {
        internal long LastToken;
        internal readonly List<Call> Open = new List<Call>();
    }

    private readonly Dictionary<IntPtr, Stream> _streams = new Dictionary<IntPtr, Stream>();

    internal long BeginCall(IntPtr turret, bool counts, out SentryShotScope scope)
    {
        scope = default;
        if (turret == IntPtr.Zero) return 0;
        var stream = GetStream(turret);
        // Tokens are per turret and wrap to 1 after long.MaxValue, so an issued token is never 0.
        stream.LastToken = stream.LastToken < long.MaxValue ? stream.LastToken + 1 : 1;
        var call = new Call { Token = stream.LastToken, Counts = counts };
        stream.Open.Add(call);
        while (stream.Open.Count > MaxOpenCalls) stream.Open.RemoveAt(0);
        scope = new SentryShotScope(turret, call.Token);
        // A counted call reports its shot up front. ObserveEvent then treats that call's first
        // event as already counted.
        return counts ? 1 : 0;
    }

    // Close only if the token is somewhere in the stream (not necessarily the last): a
    // finally block must unregister its own token rather than retiring a sibling.
    internal void EndCall(SentryShotScope scope)
    {
        if (!scope.IsOpen || !_streams.TryGetValue(scope.Turret, out var stream)) return;
        // The search runs from the newest entry, where the closing token usually sits.
        for (int i = stream.Open.Count - 1; i >= 0; i--)
        {
            if (stream.Open[i].Token == scope.Token)
            {
                stream.Open.RemoveAt(i);
                return;
            }
        }
    }

    /// <summary>
    /// With no open call an event counts as 1. Otherwise the newest call decides: no count if it
    /// does not count, 0 for its first event and 1 for each later one. For example, BeginCall
    /// returns 1, then events return 0 and 1, for 2 shots.
    /// </summary>
    internal long ObserveEvent(IntPtr turret)
    {
        if (turret == IntPtr.Zero) return 0;
        if (!_streams.TryGetValue(turret, out var stream) || stream.Open.Count == 0)
            return 1;

        var call = stream.Open[stream.Open.Count - 1];
        if (!call.Counts) return 0;
        if (!call.Claimed)
        {
            call.Claimed = true;
            return 0;
        }
        return 1;
    }

    internal void Forget(IntPtr turret) { _streams.Remove(turret); }
    internal void Clear() { _streams.Clear(); }

    private Stream GetStream(IntPtr turret)
    {
        Stream stream;
        if (!_streams.TryGetValue(turret, out stream))
            _streams[turret] = stream = new Stream();
        return stream;
    }
}
