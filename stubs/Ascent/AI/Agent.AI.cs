// Stand-in for the game: an agent's mind. Tasks ordered by the player wait in Tasks and go first;
// otherwise the agent's behaviour tree is asked, node by node, whenever the agent has no task, its
// task ends, or RefreshActiveTask is called. An agent down, or in a mental state that stands it still,
// has no task and makes no attack. The frame (GameRoot) runs the decision and the task.
using System.Collections.Generic;
using Ascent.AI;

namespace Ascent.Entities
{
    public partial class Agent
    {
        private Task activeTask;
        private bool activeIsOrder;
        private AttackController attack;

        /// <summary>The task the agent works at now.</summary>
        public Task ActiveTask => activeTask;

        /// <summary>Tasks ordered by the player, first to last; the first is worked at before anything
        /// the behaviour tree offers, and clearing the list drops the order being worked at.</summary>
        public List<Task> Tasks { get; } = new List<Task>();

        /// <summary>How the agent decides what to do: the game's pawn tree.</summary>
        public BehaviorTreeDec BehaviorTree => global::Dec.Database<BehaviorTreeDec>.Get("Pawn");

        public AttackController Attack => attack ??= new AttackController(this);

        /// <summary>Decides again now: the next order, else the first node of the tree that answers.</summary>
        public void RefreshActiveTask()
        {
            if (IsDeadOrDowned || !IsSpawned) { SetTask(null, false); return; }
            if (Tasks.Count > 0) { SetTask(Tasks[0], true); return; }
            Task next = null;
            foreach (DecisionNode node in BehaviorTree?.Nodes ?? new List<DecisionNode>())
            {
                if (node.TryGetTaskFor(this, out Task t) && t != null) { next = t; break; }
                if (!IsSpawned) break;      // it left the map (a group walking off)
            }
            SetTask(next, false);
        }

        /// <summary>One frame of the agent's mind: decide when needed, then work at the task.</summary>
        internal void ThinkAndAct(float dt)
        {
            if (IsDeadOrDowned || Mental.State?.StandStill == true)
            {
                if (activeTask != null) SetTask(null, false);
                if (Attack.IsAttacking) Attack.AbortAttack();
                return;
            }
            if (activeTask != null && activeTask.IsDone) activeTask = null;   // a finished task is no longer the agent's task
            if (activeTask == null || activeIsOrder && !Tasks.Contains(activeTask) || Tasks.Count > 0 && activeTask != Tasks[0])
                RefreshActiveTask();
            activeTask?.Tick(dt);
            if (activeTask != null && activeTask.IsDone && activeIsOrder) Tasks.Remove(activeTask);
        }

        private void SetTask(Task next, bool isOrder)
        {
            if (next == activeTask && next != null && !next.IsDone) { activeIsOrder = isOrder; return; }
            activeTask?.End();
            activeTask = next;
            activeIsOrder = isOrder;
            next?.Start();
        }
    }
}
