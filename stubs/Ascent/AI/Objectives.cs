// Stand-in for the game: what a group of agents is out to do, and the task it gives each member.
// Guarding an area: go into it, look out, and fight the enemies the group knows of. Visiting the base:
// go into the area and stand about; once leaving, go to the leave point and off the map.
using System.Collections.Generic;
using System.Linq;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Godot;

namespace Ascent.AI
{
    public abstract class Objective
    {
        /// <summary>The area the group works in, in map tiles.</summary>
        public AabbI Bounds;

        /// <summary>Whether the group is on its way off the map.</summary>
        public bool IsLeaving;

        protected Objective(AabbI bounds) { Bounds = bounds; }

        /// <summary>The task this objective gives one member, or null.</summary>
        internal abstract Task TaskFor(Agent a, AgentGroup g);

        /// <summary>A fight with the nearest enemy the group knows of (standing ones first); the agent hides
        /// when it has nothing to fight with.</summary>
        protected static Task Fight(Agent a, AgentGroup g)
        {
            Agent foe = g.KnownEnemies.Where(e => e != null && e.IsSpawned && !e.IsDeadOrDowned)
                .OrderBy(e => e.PositionWorld.DistanceSquaredTo(a.PositionWorld)).FirstOrDefault();
            if (foe == null) return null;
            if (Moves.Weapon(a) == null) return new TaskHide(a);
            return new TaskFight(a, foe);
        }

        /// <summary>A move into the area when the agent is outside it: to the reachable tile of the area
        /// nearest its centre, spread by the member's place in the group.</summary>
        protected Task IntoArea(Agent a, AgentGroup g)
        {
            Vector3I at = a.PositionWorld.ToMapSpace();
            if (Bounds.Size == Vector3I.Zero || Inside(at)) return null;
            int i = System.Math.Max(0, g.Agents.IndexOf(a));
            Vector3I c = new Vector3I(Bounds.Position.X + Bounds.Size.X / 2, at.Y, Bounds.Position.Z + Bounds.Size.Z / 2);
            var spots = new List<Vector3I>();
            for (int dx = -2; dx <= 2; dx++)
                for (int dz = -2; dz <= 2; dz++)
                    spots.Add(new Vector3I(c.X + dx, at.Y, c.Z + dz));
            foreach (Vector3I s in spots.Skip(i % spots.Count).Concat(spots.Take(i % spots.Count)))
            {
                if (!Inside(s)) continue;
                var move = new TaskMove(a, s.ToWorldSpace());
                if (move.CanComplete()) return move;
            }
            return null;
        }

        private bool Inside(Vector3I t) => t.X >= Bounds.Position.X && t.X < Bounds.End.X && t.Z >= Bounds.Position.Z && t.Z < Bounds.End.Z;
    }

    public class Objective_GuardArea : Objective
    {
        public Objective_GuardArea(AabbI bounds) : base(bounds) { }

        internal override Task TaskFor(Agent a, AgentGroup g)
        {
            Task t = Fight(a, g) ?? IntoArea(a, g);
            if (t != null) return t;
            int i = System.Math.Max(0, g.Agents.IndexOf(a));
            var look = new List<Direction> { Direction.North, Direction.East, Direction.South, Direction.West };
            return new TaskWatch(a, look.Skip(i % 4).Concat(look.Take(i % 4)).ToList());
        }
    }

    public class Objective_VisitBase : Objective
    {
        /// <summary>Where the group leaves the map, once leaving.</summary>
        public Vector3I LeavePoint;

        /// <summary>Whether the group walks off (true) or runs.</summary>
        public bool Walk = true;

        public Objective_VisitBase(AabbI bounds, System.TimeSpan arrived) : base(bounds) { }

        internal override Task TaskFor(Agent a, AgentGroup g)
        {
            if (IsLeaving)
            {
                if (a.PositionWorld.ToMapSpace() == LeavePoint) { g.Leave(a); return null; }
                return new TaskMove(a, LeavePoint.ToWorldSpace(), moveExactTile: true, sprint: !Walk);
            }
            return Fight(a, g) ?? IntoArea(a, g) ?? new TaskIdle(a);
        }
    }
}
