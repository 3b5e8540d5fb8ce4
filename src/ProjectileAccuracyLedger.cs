using System;
using System.Collections.Generic;

namespace SelroTra.GTFOCombatPanel
{
    // Tracks each projectile in flight by its pool slot so that every flight counts one shot and at most
    // its own hits. New flights are refused once the ledger holds Capacity entries.
    internal sealed class ProjectileAccuracyLedger
    {
        internal const int Capacity = 16384;

        private sealed class Flight
        {
            internal ulong Token;
            internal CombatPlayer Player;
            internal WeaponCombatStats Weapon;
            internal readonly ShotSample Sample = new ShotSample();
        }

        private readonly Dictionary<nint, Flight> _flights = new Dictionary<nint, Flight>();

        internal int Count => _flights.Count;

        internal bool Spawn(nint poolSlot, ulong token, CombatPlayer player, WeaponCombatStats weapon)
        {
            if (poolSlot == IntPtr.Zero || player == null || weapon == null)
            {
                return false;
            }

            // A repeat spawn for the same slot and token is a duplicate report of one flight, so
            // it must not count a second shot.
            if (_flights.TryGetValue(poolSlot, out Flight existing) && existing.Token == token)
            {
                return false;
            }

            // `>=` keeps the ledger at Capacity: a new flight never displaces a live entry.
            if (!_flights.ContainsKey(poolSlot) && _flights.Count >= Capacity)
            {
                return false;
            }

            var flight = new Flight { Token = token, Player = player, Weapon = weapon };
            flight.Sample.BeginPellet();
            _flights[poolSlot] = flight;
            // The shot is counted at spawn, so a flight that hits nothing still lowers accuracy.
            player.RecordAccuracy(weapon, shots: 1, hits: 0, weakspotHits: 0, shotEvent: false);
            return true;
        }

        // Same token only: a recycled slot belongs to a later volley and must be ignored, including by its old despawn.
        internal bool Hit(nint poolSlot, ulong token, bool enemy, bool weakspot)
        {
            if (!enemy || !_flights.TryGetValue(poolSlot, out Flight flight) || flight.Token != token)
            {
                return false;
            }
            // Only the change in the sample's counts is credited, so repeated contacts add nothing
            // beyond what ShotSample itself counts.
            int hits = flight.Sample.Hits;
            int weakspots = flight.Sample.WeakspotHits;
            flight.Sample.Contact(weakspot);
            int deltaHits = flight.Sample.Hits - hits;
            int deltaWeakspots = flight.Sample.WeakspotHits - weakspots;
            // A contact that changes neither count reports false and touches no totals.
            if (deltaHits == 0 && deltaWeakspots == 0)
            {
                return false;
            }
            flight.Player.AdjustAccuracy(flight.Weapon, shots: 0, deltaHits, deltaWeakspots, shotEvent: false);
            return true;
        }

        internal void Destroy(nint poolSlot, ulong token)
        {
            // A despawn carrying a stale token leaves the slot's newer flight in place.
            if (_flights.TryGetValue(poolSlot, out Flight flight) && flight.Token == token)
            {
                _flights.Remove(poolSlot);
            }
        }

        internal void Reset() => _flights.Clear();

        // Native capture is used only while no projectile has been observed for the volley.
        internal static bool UseNativeCapture(bool projectileObserved) => !projectileObserved;
    }
}
