// Stand-in for the game: finding a way over the map's tiles. A* over the tile grid, eight ways; walls
// block, doors pass, a diagonal step needs both ways round the corner open. Whether a spot can be
// reached at all is answered from the map's connected areas, worked out again when walls change.
// How a path ends: on the tile itself (Exact, Enter; Normal, or next to it when the tile is off the map),
// next to it (Adjacent, Touches, ReachableTo: on it or on a touching tile one can step in from), or next
// to it through any wall in the way (GetNextToTargetDestroysWalls).
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Engine;
using Ascent.Entities;
using Godot;

namespace Ascent.Maps
{
    public class Pathfinder
    {
        public enum PathEndBehavior
        {
            Normal,
            Default = Normal,
            Exact,
            Enter,
            Adjacent,
            Touches,
            ReachableTo,
            GetNextToTargetDestroysWalls,
        }

        private static readonly Vector3I[] Around =
        {
            new Vector3I(1, 0, 0), new Vector3I(-1, 0, 0), new Vector3I(0, 0, 1), new Vector3I(0, 0, -1),
            new Vector3I(1, 0, 1), new Vector3I(1, 0, -1), new Vector3I(-1, 0, 1), new Vector3I(-1, 0, -1),
        };

        private readonly Map map;
        private int[] areas;
        private int areasVersion = -1;

        public Pathfinder(Map map) { this.map = map; }

        /// <summary>The tiles from `from` to where the path ends, both included; pathMapSpace is null when
        /// there is no way. The agent is the walker (every agent walks alike here).</summary>
        public PathResult GetFullPath(Vector3I from, Vector3I to, PathEndBehavior end, Agent agent)
        {
            bool wallsPass = end == PathEndBehavior.GetNextToTargetDestroysWalls;
            var goals = Goals(to, end, wallsPass);
            if (!map.PositionInBounds(from) || goals.Count == 0 || !Reachable(from, to, end, agent)) return new PathResult(null);
            float slack = goals.Contains(to) && goals.Count == 1 ? 0f : 1.5f;
            var cost = new Dictionary<Vector3I, float> { [from] = 0f };
            var came = new Dictionary<Vector3I, Vector3I>();
            var open = new PriorityQueue<Vector3I, float>();
            open.Enqueue(from, 0f);
            while (open.TryDequeue(out Vector3I cur, out _))
            {
                if (goals.Contains(cur)) return new PathResult(Trace(came, cur));
                foreach (Vector3I d in Around)
                {
                    Vector3I n = cur + d;
                    if (!map.CanStep(cur, n, wallsPass)) continue;
                    float c = cost[cur] + (d.X != 0 && d.Z != 0 ? 1.4142f : 1f);
                    if (cost.TryGetValue(n, out float old) && old <= c) continue;
                    cost[n] = c;
                    came[n] = cur;
                    open.Enqueue(n, c + Math.Max(0f, Octile(n, to) - slack));
                }
            }
            return new PathResult(null);
        }

        /// <summary>Whether a path from `from` can end as asked at `to`.</summary>
        public bool Reachable(Vector3I from, Vector3I to, PathEndBehavior end, Agent agent)
        {
            bool wallsPass = end == PathEndBehavior.GetNextToTargetDestroysWalls;
            var goals = Goals(to, end, wallsPass);
            if (!map.PositionInBounds(from) || goals.Count == 0) return false;
            if (wallsPass) return from.Y == to.Y;
            if (areasVersion != map.WallsVersion) FindAreas();
            int here = areas[Index(from)];
            return goals.Any(g => areas[Index(g)] == here);
        }

        private HashSet<Vector3I> Goals(Vector3I to, PathEndBehavior end, bool wallsPass)
        {
            var goals = new HashSet<Vector3I>();
            bool on = map.PositionInBounds(to);
            if (on) goals.Add(to);
            bool next = end == PathEndBehavior.Adjacent || end == PathEndBehavior.Touches || end == PathEndBehavior.ReachableTo
                || wallsPass || end == PathEndBehavior.Normal && !on;
            if (!next) return goals;
            foreach (Vector3I d in Around)
            {
                Vector3I n = to + d;
                if (!map.PositionInBounds(n)) continue;
                if (!on || map.CanStep(n, to, wallsPass)) goals.Add(n);
            }
            return goals;
        }

        // Connected areas of the map: tiles one can walk between share a number.
        private void FindAreas()
        {
            Vector3I b = map.Data.Bounds;
            areas = new int[b.X * b.Y * b.Z];
            int next = 0;
            var queue = new Queue<Vector3I>();
            for (int y = 0; y < b.Y; y++)
                for (int z = 0; z < b.Z; z++)
                    for (int x = 0; x < b.X; x++)
                    {
                        var start = new Vector3I(x, y, z);
                        if (areas[Index(start)] != 0) continue;
                        areas[Index(start)] = ++next;
                        queue.Enqueue(start);
                        while (queue.Count > 0)
                        {
                            Vector3I cur = queue.Dequeue();
                            foreach (Vector3I d in Around)
                            {
                                Vector3I n = cur + d;
                                if (!map.CanStep(cur, n, false) || areas[Index(n)] != 0) continue;
                                areas[Index(n)] = next;
                                queue.Enqueue(n);
                            }
                        }
                    }
            areasVersion = map.WallsVersion;
        }

        private int Index(Vector3I v) => v.X + map.Data.Bounds.X * (v.Z + map.Data.Bounds.Z * v.Y);

        private static float Octile(Vector3I a, Vector3I b)
        {
            int dx = Math.Abs(a.X - b.X), dz = Math.Abs(a.Z - b.Z);
            return Math.Max(dx, dz) + 0.4142f * Math.Min(dx, dz);
        }

        private static List<Vector3I> Trace(Dictionary<Vector3I, Vector3I> came, Vector3I end)
        {
            var path = new List<Vector3I> { end };
            while (came.TryGetValue(path[^1], out Vector3I prev)) path.Add(prev);
            path.Reverse();
            return path;
        }
    }

    public class PathResult
    {
        public PathResult(List<Vector3I> path) { pathMapSpace = path; }

        /// <summary>The tiles of the path, start first; null when there is no way.</summary>
        public readonly List<Vector3I> pathMapSpace;
    }

    /// <summary>An agent's own questions about where it can go.</summary>
    public class AgentPathFinder
    {
        private readonly Agent owner;

        public AgentPathFinder(Agent owner) { this.owner = owner; }

        public bool IsPathReachable(Vector3 position, Pathfinder.PathEndBehavior end = Pathfinder.PathEndBehavior.Normal) =>
            owner.Map != null && owner.Map.Pathfinder.Reachable(owner.PositionWorld.ToMapSpace(), position.ToMapSpace(), end, owner);
    }
}
