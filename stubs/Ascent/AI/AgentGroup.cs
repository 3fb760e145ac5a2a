// Stand-in for the game: groups of agents that act together (raiders, a camp, visitors), each with an
// objective and a shared board of the enemies its members have seen; and the map's list of them.
using System.Collections.Generic;
using System.Linq;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Worlds;
using Godot;

namespace Ascent.Maps
{
    public class AgentGroup
    {
        private const double ForgetS = 2000;               // game seconds (20 s of frames): an enemy out of every member's sight this long is forgotten
        private readonly Dictionary<Agent, double> seenAt = new Dictionary<Agent, double>();

        public AgentGroup(FactionDec faction, Objective objective) { Faction = faction; Objective = objective; }

        public FactionDec Faction { get; }
        public Objective Objective { get; set; }
        public List<Agent> Agents { get; } = new List<Agent>();

        /// <summary>The enemies some member has seen lately (or been shot by).</summary>
        public HashSet<Agent> KnownEnemies { get; } = new HashSet<Agent>();

        public void Add(Agent a)
        {
            a.Group?.Agents.Remove(a);
            if (!Agents.Contains(a)) Agents.Add(a);
            a.Group = this;
        }

        /// <summary>A member walks off the map: out of the group and gone.</summary>
        internal void Leave(Agent a)
        {
            Agents.Remove(a);
            a.Group = null;
            a.Despawn();
        }

        /// <summary>An enemy that made itself known (it shot at a member).</summary>
        internal void Notice(Agent enemy)
        {
            double now = World.Active.Time.CurrentTime.TotalSeconds;
            if (enemy == null || enemy.Faction == null || !World.Active.FactionManager.IsRelationshipHostile(Faction, enemy.Faction)) return;
            KnownEnemies.Add(enemy);
            seenAt[enemy] = now;
        }

        /// <summary>The members look about: hostile agents in sight go on the board, the dead, the gone
        /// and the long unseen come off it.</summary>
        internal void Look(Map map)
        {
            double now = World.Active.Time.CurrentTime.TotalSeconds;
            var living = Agents.Where(m => m.IsSpawned && !m.IsDeadOrDowned).ToList();
            foreach (Agent e in map.GetSpawnedEntities<Agent>())
            {
                if (e.Faction == null || e.Health.IsDead || !World.Active.FactionManager.IsRelationshipHostile(Faction, e.Faction)) continue;
                foreach (Agent m in living)
                {
                    Vector3 aim = default;
                    if (m.TryGetComponent<SightComponent>(out SightComponent eye) && m.PositionWorld.DistanceTo(e.PositionWorld) <= eye.SightProps.Radius
                        && LineOfSight.IsVisibleTo(m, e, map, ref aim, false))
                    {
                        KnownEnemies.Add(e);
                        seenAt[e] = now;
                        break;
                    }
                }
            }
            foreach (Agent e in KnownEnemies.ToList())
                if (!e.IsSpawned || e.Health.IsDead || now - seenAt.GetValueOrDefault(e) > ForgetS) { KnownEnemies.Remove(e); seenAt.Remove(e); }
        }
    }

    public class AgentGroupManager
    {
        public List<AgentGroup> Groups { get; } = new List<AgentGroup>();

        /// <summary>A new group of a faction with an objective; members join through AgentGroup.Add.</summary>
        public AgentGroup MakeGroup(FactionDec faction, Objective objective)
        {
            var g = new AgentGroup(faction, objective);
            Groups.Add(g);
            return g;
        }
    }

    public partial class Map
    {
        public AgentGroupManager AgentGroupManager { get; } = new AgentGroupManager();
    }
}
