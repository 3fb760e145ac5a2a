/*
 * Answers the behaviour tree's request for a task on behalf of one anchor. It filters the pawn,
 * counts the visit, and first hands out any task planted for an NPC. Otherwise it asks the
 * registry for a task from the behaviour that owns this anchor and the pawn's side. Tasks issued
 * for drafted or civil pawns are marked so they can later be told apart from player orders, and
 * any failure ends as a logged miss.
 */
using System.Linq;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Worlds;

namespace AshCombatCore;

/// The pawn decision-tree nodes the core supplies. Each asks the registry who owns its own anchor
/// and slot, and defers; it decides nothing itself and holds no list of who-runs-what.
abstract public class CoreNode : DecisionNode
{
    /// Which anchor this node serves in the pawn pass.
    abstract protected Anchor Anchor { get; }

    /// Which pawns this node is for. The two drafted/civil nodes share the rest.
    abstract protected bool IsSubject(Agent agent);

    /// A task planted for an NPC is taken first; otherwise the registry is asked for this node's
    /// anchor and side, and whatever task comes back is returned — or the tree just carries on.
    public override bool TryGetTaskFor(Agent agent, out Ascent.AI.Task task)
    {
        // Cleared first so every early false return leaves the out value null.
        task = null;
        // Anything escaping here is logged and treated as a miss: the tree carries on.
        try
        {
            if (agent == null || !IsSubject(agent)) return false;
            // A leaving NPC is left to the tree unless the core holds it back.
            if (Anchor == Anchor.Npc && Raids.Leaving(agent) && !Withdrawal.Has(agent)) return false;
            // Counted only once the pawn has passed the subject and leaving checks.
            Game.Reached(Anchor);

            Ascent.AI.Task planted;
            if (Anchor == Anchor.Npc && NpcHandoff.Take(agent, out planted))
            {
                task = planted;
                return true;
            }

            object answer;
            Behaviour chosen;
            answer = CombatCoreMod.Registry.Dispatch(Anchor, Game.SideOf(agent), agent, out chosen, Game.OnBehaviourError);
            task = answer as Ascent.AI.Task;
            // Marked so CoreTasks.PlayersOrder does not count this task as the player's own order.
            if (task != null && Anchor != Anchor.Npc) CoreTasks.Note(task);
            // A non-null result that is not a task is reported against its behaviour rather than
            // the node's error count, and the node returns false.
            if (answer != null && task == null) Game.OnBehaviourError(chosen, new System.InvalidCastException(
                "returned a " + answer.GetType().Name + ", not a game Task"));
            return task != null;
        }
        catch (System.Exception e) { Game.NodeError(Anchor, e); task = null; return false; }
    }
}
