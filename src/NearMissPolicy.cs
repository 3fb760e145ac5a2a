using System;

namespace AshCombatCore
{
    /// <summary>
    /// The geometry and arithmetic of a near miss: distance from a gun's shot line to a
    /// pawn, and how hard a passing round reads.
    /// </summary>
    public static class NearMissPolicy
    {
        /// How close a pass has to be. A tile is 1.0.
        public const double Radius = 2.0;
        /// A pass over the pawn's own body is a hit, not a miss.
        public const double BodyRadius = 0.45;
        /// Chest height above a pawn's feet.
        public const double ChestHeight = 1.1;

        /// The damage a pass is measured against: harder rounds read as worse passes.
        public const double ReferenceDamage = 20.0;

        /// Closest approach of segment A->B to a point, as (distance, t) with t the
        /// unclamped fraction of the way along the segment; the closest point itself is
        /// kept on the segment.
        public static (double dist, double t) Closest(
            double ax, double ay, double az,
            double bx, double by, double bz,
            double px, double py, double pz)
        {
            double dx = bx - ax, dy = by - ay, dz = bz - az;
            double len2 = dx * dx + dy * dy + dz * dz;
            double t = len2 <= 1e-12 ? 0.0 : ((px - ax) * dx + (py - ay) * dy + (pz - az) * dz) / len2;
            double f = t < 0.0 ? 0.0 : t > 1.0 ? 1.0 : t;
            double cx = ax + dx * f - px, cy = ay + dy * f - py, cz = az + dz * f - pz;
            return (Math.Sqrt(cx * cx + cy * cy + cz * cz), t);
        }

        /// A pass past close: inside the radius, outside the body, strictly between the ends.
        public static bool IsNearMiss(double dist, double t) => t > 0.0 && t < 1.0 && dist >= BodyRadius && dist <= Radius;

        /// How hard the pass reads: closer and harder-hitting rounds read worse.
        public static double Intensity(double dist, double damage)
        {
            double byDist = 1.0 - 0.6 * Math.Max(0.0, Math.Min(1.0, (dist - BodyRadius) / (Radius - BodyRadius)));
            double byDamage = double.IsNaN(damage) || damage <= 0.0
                ? 1.0
                : Math.Max(0.5, Math.Min(2.0, damage / ReferenceDamage));
            return byDist * byDamage;
        }

        /// A shot that struck still pins the man down, capped at 2.
        public static double HitIntensity(double dealt) => !(dealt <= 0.0) ? Math.Min(2.0, dealt / 10.0) : 0.0;
    }
}
