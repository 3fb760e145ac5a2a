// Stand-in for the game: who has claimed a thing (an item to pick up, a body to loot or tend), so
// that two agents do not go for the same one. A task claims its thing when it starts and lets go
// when it ends.
using System.Collections.Generic;
using Ascent.Entities;

namespace Ascent.AI
{
    public static class ReservationManager
    {
        private static readonly Dictionary<Entity, Agent> claims = new Dictionary<Entity, Agent>();

        public static bool IsReservedBySomeoneElse(Entity thing, Agent agent)
            => thing != null && claims.TryGetValue(thing, out Agent by) && by != agent && by.IsSpawned && !by.IsDeadOrDowned;

        internal static void Reserve(Entity thing, Agent agent) { if (thing != null) claims[thing] = agent; }

        internal static void Release(Entity thing, Agent agent)
        {
            if (thing != null && claims.TryGetValue(thing, out Agent by) && by == agent) claims.Remove(thing);
        }
    }
}
