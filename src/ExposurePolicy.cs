using System;
using System.Collections.Generic;

namespace AshCombatCore
{
    /// <summary>
    /// The cost of standing in the open once shooting breaks out, as a morale shock, and
    /// the suppression a round landing costs. Both read the pawn's resilience, unit,
    /// drill and mood, so a veteran comes out of a firefight steadier than a conscript
    /// hit by the same rounds.
    /// </summary>
    public static class ExposurePolicy
    {
        public const double BaseShock = 0.25;
        public const double MinShock = 0.05;
        public const double MaxShock = 0.35;

        /// A veteran recovers: shock in the open lands lighter.
        public const double VeteranRelief = 0.05;
        public const double DrilledRelief = 0.03;
        public const double FireAndCoverRelief = 0.08;

        /// Suppression cost of a round landing at all, before resilience.
        public const double SuppressionIntensity = 2.0;
        public const double CooldownSeconds = 20.0;

        /// Resilience below 1.0 or unknown reads as 1.0, so a caller that never wires
        /// resilience gets the base cost.
        public static double ShockFor(double resilience, bool veteranUnit, bool drilled, bool fireAndCover, double mood01)
        {
            double r = double.IsNaN(resilience) || resilience < 1.0 ? 1.0 : resilience;
            double shock = BaseShock / r;
            if (veteranUnit) shock -= VeteranRelief;
            if (fireAndCover) shock -= FireAndCoverRelief;
            else if (drilled) shock -= DrilledRelief;
            // A pawn broken already feels it more; one riding high barely notices.
            if (!double.IsNaN(mood01)) shock *= mood01 < 0.4 ? 1.3 : mood01 > 0.7 ? 0.8 : 1.0;
            return Math.Max(MinShock, Math.Min(MaxShock, shock));
        }

        public static double SuppressionFor(double resilience)
        {
            double r = double.IsNaN(resilience) || resilience < 1.0 ? 1.0 : resilience;
            return SuppressionIntensity / r;
        }
    }

    /// <summary>A per-pawn morale shock that decays at a steady rate and stacks by taking
    /// the larger value plus a share of the smaller, bounded by the cap.</summary>
    public sealed class MoraleShockTracker
    {
        readonly Dictionary<object, double> _shock = new Dictionary<object, double>(ReferenceEqualityComparer.Instance);
        public const double DecayPerSecond = 0.01;
        public const double Cap = 0.5;

        public double Value(object pawn) => pawn != null && _shock.TryGetValue(pawn, out var v) ? v : 0.0;
        public double Add(object pawn, double shock)
        {
            if (pawn == null || shock <= 0.0) return Value(pawn);
            double cur = Value(pawn);
            // Take the larger; a second round while still shocked adds a quarter of the
            // smaller rather than doubling, still bounded by the cap.
            double next = Math.Min(Cap, Math.Max(cur, shock) + (cur > 0.0 ? 0.25 * Math.Min(cur, shock) : 0.0));
            _shock[pawn] = next;
            return next;
        }
        public void DecayAll(double seconds)
        {
            if (seconds <= 0.0) return;
            foreach (var p in new List<object>(_shock.Keys))
            {
                var v = _shock[p] - DecayPerSecond * seconds;
                if (v <= 0.0) _shock.Remove(p); else _shock[p] = v;
            }
        }
        public void Clear() => _shock.Clear();
    }
}
