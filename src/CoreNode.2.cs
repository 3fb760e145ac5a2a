using System;
using System.Linq;
using Ascent.AI;
using Ascent.Commands;
using Ascent.Entities;

namespace AshCombatCore
{
    /// <summary>
    /// Base of the core's decision-tree nodes (see `Injector`). Each node answers for one anchor: it decides
    /// whether THIS kind of pawn is the one it is being asked about, then lets the registry dispatch a behaviour.
    ///
    /// - `TryGetTaskFor` runs every decision tick, so it must stay cheap: a pawn that is not one of ours gets
    ///   `false` with no allocation.
    /// - A behaviour that returns anything other than a game `Task` is reported as that behaviour's error.
    /// - Nothing thrown here escapes the node; errors are counted and logged (`Game.NodeError`).
    /// </summary>
    public abstract class CoreNode : DecisionNode
    {
        protected abstract Anchor Anchor { get; }

        /// <summary>Is this pawn one this node is about?</summary>
        protected abstract bool IsSubject(Agent agent);

        public override bool TryGetTaskFor(Agent agent, out Task task)
        {
            task = null;
            try
            {
                if (agent == null || !IsSubject(agent)) return false;
                // An NPC leaving the map is left alone unless a withdrawal is registered for it.
                if (Anchor == Anchor.Npc && Raids.Leaving(agent) && !Withdrawal.Has(agent)) return false;
                Game.Reached(Anchor);

                // A step queued for this NPC is taken once, before the registry is asked.
                if (Anchor == Anchor.Npc && NpcHandoff.Take(agent, out Task walkFirst))
                {
                    task = walkFirst;
                    return true;
                }

                object made = CombatCoreMod.Registry.Dispatch(Anchor, Game.SideOf(agent), agent, out Behaviour behaviour,
                    Game.OnBehaviourError);
                task = made as Task;
                // Tasks handed out for colonists are recorded as ours (`CoreTasks`).
                if (task != null && Anchor != Anchor.Npc) CoreTasks.Note(task);
                if (made != null && task == null)
                    Game.OnBehaviourError(behaviour, new InvalidCastException(
                        "returned a " + made.GetType().Name + ", not a game Task"));
                return task != null;
            }
            catch (Exception e)
            {
                Game.NodeError(Anchor, e);
                task = null;
                return false;
            }
        }
    }

    /// <summary>
    /// An NPC that belongs to a group.
    /// </summary>
    public sealed class CoreNode_Npc : CoreNode
    {
        protected override Anchor Anchor => Anchor.Npc;
        protected override bool IsSubject(Agent a) => a.Group != null;
    }

    /// <summary>
    /// A drafted colonist of the player's faction who is not in a group.
    /// </summary>
    public sealed class CoreNode_Drafted : CoreNode
    {
        protected override Anchor Anchor => Anchor.Drafted;
        protected override bool IsSubject(Agent a) =>
            a.Group == null && a.Faction == Ascent.Worlds.FactionDecOf.Player &&
            a.Combat != null && a.Combat.IsDrafted;
    }

    /// <summary>
    /// An ordinary colonist of the player's faction, not drafted and not in a group. Kept as its own node
    /// rather than hung off `CoreNode_Drafted`: drafting or undrafting changes which one applies.
    /// </summary>
    public sealed class CoreNode_Civil : CoreNode
    {
        protected override Anchor Anchor => Anchor.Civil;
        protected override bool IsSubject(Agent a) =>
            a.Group == null && a.Faction == Ascent.Worlds.FactionDecOf.Player && !(a.Combat?.IsDrafted ?? false);
    }

}
