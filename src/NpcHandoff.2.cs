using System.Collections.Generic;
using Ascent.AI;
using Ascent.Entities;

namespace AshCombatCore
{
    /// <summary>
    /// A task queued for an NPC and taken once, the next time its tree asks (`CoreNode`).
    /// </summary>
    internal static class NpcHandoff
    {
        private static readonly Dictionary<Agent, Task> Pending = new Dictionary<Agent, Task>();

        internal static bool Has(Agent a) => Pending.ContainsKey(a);
        internal static void Set(Agent a, Task t) => Pending[a] = t;
        internal static void Clear(Agent a) => Pending.Remove(a);

        /// <summary>Take the agent's queued step, if any — exactly once.</summary>
        internal static bool Take(Agent a, out Task t)
        {
            if (Pending.TryGetValue(a, out t)) { Pending.Remove(a); return true; }
            return false;
        }
    }

    /// <summary>
    /// Records which tasks the core handed out — set by `CoreNode` when it hands one out, read when something
    /// later needs to know whether a pawn's task is ours.
    /// </summary>
    internal static class CoreTasks
    {
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Task, object> Ours =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Task, object>();

        private static readonly object Mark = new object();

        /// <summary>Record a task the core handed out; a task already recorded is left as it is.</summary>
        internal static void Note(Task t)
        {
            if (t != null && !Ours.TryGetValue(t, out _)) Ours.Add(t, Mark);
        }

        /// <summary>Is `t` a task the core handed out?</summary>
        internal static bool Issued(Task t) => t != null && Ours.TryGetValue(t, out _);

        /// <summary>Is this pawn on an active task that is neither a combat idle nor one the core
        /// handed out?</summary>
        internal static bool PlayersOrder(Agent a)
        {
            Task t = a?.ActiveTask;
            return t != null && !(t is TaskCombatIdle) && !Issued(t);
        }
    }
}
