// Stand-in for the game: small helpers the game offers: seeded randomness and the way off the map.
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;

namespace Ascent.Engine
{
    public static class RngUtility
    {
        /// <summary>The game's random numbers; seeded again by World.Create, so a scenario runs the same each time.</summary>
        internal static Random Rng { get; private set; } = new Random(1);

        internal static void Reseed(int seed) => Rng = new Random(seed);

        /// <summary>A point evenly spread in a disc of the radius.</summary>
        public static Vector2 RandomInRadius(float radius)
        {
            double r = radius * Math.Sqrt(Rng.NextDouble()), a = Rng.NextDouble() * 2 * Math.PI;
            return new Vector2((float)(r * Math.Cos(a)), (float)(r * Math.Sin(a)));
        }
    }

    public static class MapUtility
    {
        /// <summary>The tile on the active map's border nearest `from` that can be walked to from there; the
        /// nearest border tile when none can.</summary>
        public static Vector3I GetClosestReachableBorderMapPosition(Vector3I from)
        {
            Map map = World.Active.ActiveMap;
            Vector3I b = map.Data.Bounds;
            int y = Math.Clamp(from.Y, 0, b.Y - 1);
            var border = new List<Vector3I>();
            for (int x = 0; x < b.X; x++) { border.Add(new Vector3I(x, y, 0)); border.Add(new Vector3I(x, y, b.Z - 1)); }
            for (int z = 1; z < b.Z - 1; z++) { border.Add(new Vector3I(0, y, z)); border.Add(new Vector3I(b.X - 1, y, z)); }
            var byDistance = border.OrderBy(p => (p - from).LengthSquared()).ToList();
            return byDistance.FirstOrDefault(p => map.Pathfinder.Reachable(from, p, Pathfinder.PathEndBehavior.Exact, null), byDistance[0]);
        }
    }
}
