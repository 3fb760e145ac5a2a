using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace AshCombatCore
{
    /// <summary>Pure suppression maths. A near miss pins a pawn down; the level changes
    /// what they are able to do.</summary>
    public static class SuppressionPolicy
    {
        public const double Max = 100.0;
        public const double NearMissAccrual = 18.0;     // per near miss, before intensity
        public const double DecayPerSecond = 8.0;
        public const double ShakenThreshold = 35.0;
        public const double PinnedThreshold = 70.0;

        /// Adds one near miss scaled by intensity, capped at Max. A non-positive
        /// intensity counts as 1.
        public static double Accrue(double value, double intensity)
        {
            if (intensity <= 0.0) intensity = 1.0;
            return Math.Min(Max, value + NearMissAccrual * intensity);
        }

        /// Linear decay toward zero.
        public static double Decay(double value, double seconds)
        {
            if (seconds <= 0.0) return value;
            return Math.Max(0.0, value - DecayPerSecond * seconds);
        }

        /// The level a value reads as; resilience (at least 1) scales the thresholds.
        public static SuppressionLevel LevelOf(double value, double resilience)
        {
            double r = double.IsNaN(resilience) || resilience < 1.0 ? 1.0 : resilience;
            if (value >= PinnedThreshold * r) return SuppressionLevel.Pinned;
            if (value >= ShakenThreshold * r) return SuppressionLevel.Shaken;
            return SuppressionLevel.Calm;
        }

        /// 0..1 fraction of the cap.
        public static double Fraction(double value)
        {
            if (value <= 0.0) return 0.0;
            if (value >= Max) return 1.0;
            return value / Max;
        }
    }

    /// <summary>Per-pawn suppression with a shared tick. Keyed on object identity so a pawn
    /// record alone is enough.</summary>
    public sealed class SuppressionTracker
    {
        readonly Dictionary<object, double> _suppression = new Dictionary<object, double>(ReferenceEqualityComparer.Instance);

        public double ValueOf(object pawn) => pawn != null && _suppression.TryGetValue(pawn, out var v) ? v : 0.0;
        public int Count => _suppression.Count;

        /// Take the value off the pawn and hand it back.
        public double Clear(object pawn)
        {
            if (pawn == null || !_suppression.TryGetValue(pawn, out var v)) return 0.0;
            _suppression.Remove(pawn);
            return v;
        }

        public double Add(object pawn, double intensity)
        {
            if (pawn == null) return 0.0;
            var v = SuppressionPolicy.Accrue(ValueOf(pawn), intensity);
            _suppression[pawn] = v;
            return v;
        }

        /// Pawns that decay to zero are dropped so a busy map does not leak a key per casualty.
        public void DecayAll(double seconds, Func<object, double> rateMult = null)
        {
            if (seconds <= 0.0 || _suppression.Count == 0) return;
            foreach (var p in new List<object>(_suppression.Keys))
            {
                double mult = 1.0;
                if (rateMult != null)
                {
                    try { mult = rateMult(p); } catch { mult = 1.0; }
                    if (!(mult > 0.0)) mult = 1.0;   // a useless provider never freezes decay
                }
                var v = SuppressionPolicy.Decay(_suppression[p], seconds * mult);
                if (v <= 0.0) _suppression.Remove(p); else _suppression[p] = v;
            }
        }
        public void Clear() => _suppression.Clear();
    }
}
