using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Entities;
using Ascent.Worlds;

namespace AshCombatCore
{
    /// <summary>
    /// The core's reads of the running game: per-anchor counters, error reporting, a pawn's side and the
    /// allies near it, and the game clock.
    /// </summary>
    internal static class Game
    {
        private static readonly long[] _reached = new long[3];
        private static readonly long[] _nodeErrors = new long[3];

        internal static long Reach(Anchor a) => _reached[(int)a];
        internal static long NodeErrors(Anchor a) => _nodeErrors[(int)a];

        private static readonly System.Random SpreadRoll = new System.Random();

        internal static void Reached(Anchor a) => _reached[(int)a]++;

        /// <summary>A node's own error: counted always, logged for the first few only.</summary>
        internal static void NodeError(Anchor a, Exception e)
        {
            if (_nodeErrors[(int)a]++ < 5)
                CombatCoreMod.Log("⚠ " + a + " node threw (non-fatal): " + e.GetType().Name + ": " + e.Message);
        }

        internal static void OnBehaviourError(Behaviour t, Exception e)
        {
            // First few always; after that only once the behaviour has been switched off.
            if (t == null) return;
            if (t.Errors <= 3 || !t.Enabled)
                CombatCoreMod.Log("⚠ behaviour " + t.Id + " (" + t.Owner + ") threw: " + e.GetType().Name + ": "
                                  + e.Message + (t.Enabled ? "" : " — switched off after " + t.Errors + " errors"));
        }

        /// <summary>The player's faction is the colony; anyone else is classified by their faction's
        /// relationship to the player, and is neutral where there is none to read.</summary>
        internal static Side SideOf(Agent a)
        {
            if (a.Faction == FactionDecOf.Player) return Side.Colony;
            FactionManager factions = World.Active?.FactionManager;
            if (factions == null || a.Faction == null) return Side.Neutral;
            FactionRelationship relation = factions.GetRelationship(a.Faction, FactionDecOf.Player);
            Band band;
            switch (relation)
            {
                case FactionRelationship.Ally:
                    band = Band.Allied;
                    break;
                case FactionRelationship.Hostile:
                    band = Band.Hostile;
                    break;
                default:
                    band = Band.Neutral;
                    break;
            }
            return Sides.Classify(false, band);
        }

        /// <summary>Living pawns of the same faction within `radius` of `pawn`, nearest first, each one
        /// offered by its training tier and a roll.</summary>
        internal static IEnumerable<object> Near(object pawn, float radius)
        {
            Agent self = pawn as Agent;
            if (self == null || self.Map == null || radius <= 0f) return Enumerable.Empty<object>();
            float r2 = radius * radius;
            return self.Map.GetSpawnedEntities<Agent>()
                .Where(o => o != self && o.Faction == self.Faction && !o.Health.IsDead
                            && o.PositionWorld.DistanceSquaredTo(self.PositionWorld) <= r2
                            && PanicSpreadRules.Offered(CombatCoreMod.TrainingOf(o).Tier, SpreadRoll.NextDouble()))
                .OrderBy(o => o.PositionWorld.DistanceSquaredTo(self.PositionWorld))
                .Cast<object>()
                .ToList();
        }

        /// <summary>The game clock in seconds; 0 where there is no world yet.</summary>
        internal static double Now()
        {
            GameTime time = World.Active?.Time;
            return time != null ? time.CurrentTime.TotalSeconds : 0d;
        }

    }
}
