// Stand-in for the game: the decision tree. A behaviour tree dec holds decision nodes in order; an
// agent's decision pass asks them in turn and takes the task of the first that answers. The game's
// pawn tree ("Pawn") is: Group (a group member works at its group's objective), Drafted (a drafted
// colonist does what it is ordered to and otherwise holds and fights), Tend (a free colonist treats
// a wounded friend nearby) and Idle.
using System.Collections.Generic;
using System.Linq;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;

namespace Ascent.AI
{
    public class BehaviorTreeDec : global::Dec.Dec
    {
        public List<DecisionNode> Nodes = new List<DecisionNode>();
    }

    public abstract class DecisionNode
    {
        /// <summary>A task for the agent, or false to let the next node answer.</summary>
        public abstract bool TryGetTaskFor(Agent agent, out Task task);

        /// <summary>The agent's current task when it already does what is wanted, else the new one.</summary>
        protected static Task Keep(Agent agent, Task wanted)
            => agent.ActiveTask != null && !agent.ActiveTask.IsDone && wanted.IsEquivalent(agent.ActiveTask) ? agent.ActiveTask : wanted;
    }

    public class DecisionNode_Group : DecisionNode
    {
        public override bool TryGetTaskFor(Agent agent, out Task task)
        {
            AgentGroup g = agent.Group;
            task = g?.Objective?.TaskFor(agent, g);
            if (task == null) return false;
            task = Keep(agent, task);
            return true;
        }
    }

    public class DecisionNode_Drafted : DecisionNode
    {
        public override bool TryGetTaskFor(Agent agent, out Task task)
        {
            task = null;
            if (agent.Group != null || agent.Faction != FactionDecOf.Player || agent.Combat == null || !agent.Combat.IsDrafted) return false;
            Entity ordered = agent.Combat.AttackTarget;
            if (ordered != null && ordered.IsSpawned && !(ordered is Agent foe && foe.IsDeadOrDowned))
                task = Keep(agent, new TaskFight(agent, ordered));
            else
                task = agent.ActiveTask is TaskCombatIdle idle && !idle.IsDone ? idle : new TaskCombatIdle(agent);
            return true;
        }
    }

    public class DecisionNode_Tend : DecisionNode
    {
        private const float ReachM = 30f;

        public override bool TryGetTaskFor(Agent agent, out Task task)
        {
            task = null;
            if (agent.Group != null || agent.Faction != FactionDecOf.Player || agent.Combat == null || agent.Combat.IsDrafted || agent.Map == null) return false;
            Agent patient = agent.Map.GetSpawnedEntities<Agent>()
                .Where(p => p != agent && p.Faction == agent.Faction && !p.Health.IsDead && Medicine.WorstUntreated(p) != null
                    && (p.IsDeadOrDowned || Medicine.Bleeding(p))
                    && p.PositionWorld.DistanceTo(agent.PositionWorld) <= ReachM
                    && !ReservationManager.IsReservedBySomeoneElse(p, agent))
                .OrderBy(p => p.PositionWorld.DistanceSquaredTo(agent.PositionWorld))
                .FirstOrDefault();
            if (patient == null) return false;
            var tend = new TaskTendInjuries(agent, patient);
            if (!tend.CanComplete()) return false;
            task = Keep(agent, tend);
            return true;
        }
    }

    public class DecisionNode_Idle : DecisionNode
    {
        public override bool TryGetTaskFor(Agent agent, out Task task)
        {
            task = new TaskIdle(agent);
            return true;
        }
    }
}
