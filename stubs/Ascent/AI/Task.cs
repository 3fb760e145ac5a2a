// Stand-in for the game: the task an agent works at. A task is a row of toils run one after another;
// the running one is `currentToil` (the mod reads it by reflection). A task ends when its last toil is
// done, when it can no longer complete, or when the agent is given another.
using System.Collections.Generic;
using Ascent.Entities;

namespace Ascent.AI
{
    public abstract class Task
    {
        protected readonly Agent agent;
        private List<Toil> toils;
        private int toilIndex;
        private Toil currentToil;

        protected Task(Agent agent) { this.agent = agent; }

        /// <summary>The weapon the agent must hold while at this task; null leaves the choice to the agent.</summary>
        public Weapon RequiredWeapon { get; private set; }

        /// <summary>What the running toil attacks.</summary>
        public virtual Entity AttackTarget => currentToil?.AttackTarget;

        /// <summary>Whether the agent may shoot while at this task.</summary>
        public virtual bool AllowRangedAttacks => true;

        /// <summary>A line for the agent's info panel.</summary>
        public virtual string InfoReadoutString => currentToil?.Describe() ?? GetType().Name;

        /// <summary>Whether the task can still be done at all (its target there, its spot reachable).</summary>
        public virtual bool CanComplete() => StillValid();

        /// <summary>Whether another task would do the same as this one.</summary>
        public virtual bool IsEquivalent(Task other) => other != null && other.GetType() == GetType();

        /// <summary>The cheap check made every frame while the task runs.</summary>
        protected virtual bool StillValid() => agent != null && agent.IsSpawned && !agent.IsDeadOrDowned;

        /// <summary>The toils this task runs, made when it starts.</summary>
        protected abstract IEnumerable<Toil> MakeToils();

        /// <summary>Whether the agent has begun this task.</summary>
        public bool HasStarted { get; private set; }

        internal bool IsDone { get; private set; }

        internal Toil CurrentToil => currentToil;

        internal void Start()
        {
            HasStarted = true;
            IsDone = false;
            toils = new List<Toil>(MakeToils());
            toilIndex = -1;
            NextToil();
        }

        internal void Tick(float dt)
        {
            if (IsDone) return;
            if (!StillValid()) { End(); return; }
            if (currentToil.Tick(dt)) { currentToil.End(); NextToil(); }
        }

        /// <summary>Stops the task where it stands.</summary>
        internal void End()
        {
            if (IsDone) return;
            currentToil?.End();
            currentToil = null;
            IsDone = true;
            OnEnd();
        }

        protected virtual void OnEnd() { }

        private void NextToil()
        {
            toilIndex++;
            if (toilIndex >= toils.Count) { currentToil = null; IsDone = true; OnEnd(); return; }
            currentToil = toils[toilIndex];
            currentToil.agent = agent;
            currentToil.Start();
        }
    }
}
