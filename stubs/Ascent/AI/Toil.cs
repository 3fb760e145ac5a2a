// Stand-in for the game: a toil, one step of a task (walk, wait, fight, tend). It asks for a posture
// while it runs and may name what it attacks; the mod rewrites both.
using Ascent.Entities;

namespace Ascent.AI
{
    public abstract class Toil
    {
        /// <summary>The posture the agent takes while this toil runs; null leaves the agent's own wish.</summary>
        public PostureType RequiredPosture;

        /// <summary>What this toil attacks, if anything.</summary>
        public Entity AttackTarget;

        /// <summary>The action clip the body plays while this toil runs, if any.</summary>
        public ActionAnimType AnimType;

        protected internal Agent agent;

        protected internal virtual void Start() { }

        /// <summary>One frame of work; true once the toil is done.</summary>
        protected internal abstract bool Tick(float dt);

        protected internal virtual void End() { }

        protected internal virtual string Describe() => GetType().Name;
    }
}
