/*
 * Holds at most one pending task per agent. Set fills the slot, and Clear or the NPC node's Take
 * empties it; Take removes the entry so a planted task is handed out once.
 */
using System.Collections.Generic;
using Ascent.AI;
using Ascent.Entities;

namespace AshCombatCore;

/// Tasks a behaviour planted for one pawn, which the NPC node picks up ahead of the registry.
/// One slot per pawn: a later plant replaces an earlier one.
internal static class NpcHandoff
{
    static readonly Dictionary<Agent, Ascent.AI.Task> Pending = new Dictionary<Agent, Ascent.AI.Task>();
    internal static bool Has(Agent a) => Pending.ContainsKey(a);
    internal static void Set(Agent a, Ascent.AI.Task t)
    {
        Pending[a] = t;
    }

    /// Drops the pawn's slot without issuing it.
    internal static void Clear(Agent a) => Pending.Remove(a);

    /// The NPC pass's half: consumed once per pawn.
    internal static bool Take(Agent a, out Ascent.AI.Task t)
    {
        // Removed on read, so a second Take for the same agent returns false until something is
        // set again.
        if (Pending.TryGetValue(a, out t)) { Pending.Remove(a); return true; }
        return false;
    }
}
