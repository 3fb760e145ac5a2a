/*
 * Tags the tasks the core's nodes returned in a weak table keyed by the task object, then uses the
 * tag to decide whether an agent's current task came from the player.
 */
using Ascent.AI;
using Ascent.Entities;
using System.Runtime.CompilerServices;

namespace AshCombatCore;

/// Marks the tasks our nodes issued, so the player's own orders can be told apart from them.
internal static class CoreTasks
{
    // Weak per-task mark, so a finished task does not stay alive through it.
    private static readonly ConditionalWeakTable<Ascent.AI.Task, object> Ours = new ConditionalWeakTable<Ascent.AI.Task, object>();
    private static readonly object Mark = new object();
    /// <summary>
    /// Checked before Add because the table's Add throws on a key already present, so a task noted
    /// twice keeps its single mark.
    /// </summary>
    internal static void Note(Ascent.AI.Task t) { if (t != null && !Ours.TryGetValue(t, out _)) Ours.Add(t, Mark); }
    internal static bool Issued(Ascent.AI.Task t) => t != null && Ours.TryGetValue(t, out _);

    /// A player's order: an active task that is neither combat idle nor one the core issued.
    internal static bool PlayersOrder(Agent a)
    {
        Ascent.AI.Task t = a?.ActiveTask;
        // A null agent or an agent with no active task counts as having no order.
        return t != null && !(t is TaskCombatIdle) && !Issued(t);
    }
}
