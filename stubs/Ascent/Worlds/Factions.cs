// Stand-in for the game: factions and how they stand with each other. Each pair has a settled
// relationship from -100 to 100 (at first the lower of the two factions' goodwill; the player's is 100),
// which a temporary one (a truce, a grudge) may override. At -50 or below they are enemies, at 50 or
// above allies, else neutral; a faction is always allied with itself.
using System;
using System.Collections.Generic;

namespace Ascent.Worlds
{
    public enum FactionRelationship
    {
        Enemy,
        Hostile = Enemy,
        Neutral,
        Allied,
    }

    public class FactionDec : global::Dec.Dec
    {
        /// <summary>The settled relationship this faction starts with toward others.</summary>
        public float Goodwill;
    }

    public static class FactionDecOf
    {
        public static FactionDec Player => global::Dec.Database<FactionDec>.Get("Player");
        public static FactionDec Raiders => global::Dec.Database<FactionDec>.Get("Raiders");
        public static FactionDec Traders => global::Dec.Database<FactionDec>.Get("Traders");
    }

    /// <summary>A faction's standing with the others, keyed by the other's DecName.</summary>
    public class Faction
    {
        internal readonly FactionDec dec;
        internal readonly Dictionary<string, float> settled = new Dictionary<string, float>();

        public Faction(FactionDec dec) { this.dec = dec; }

        /// <summary>Overrides of the settled relationship, by the other faction's DecName.</summary>
        public Dictionary<string, float> TemporaryRelationships { get; } = new Dictionary<string, float>();

        public float GetCurrentRelationship(FactionDec other)
        {
            if (other == dec) return 100f;
            if (TemporaryRelationships.TryGetValue(other.DecName, out float t)) return t;
            if (settled.TryGetValue(other.DecName, out float s)) return s;
            return Math.Min(Start(dec), Start(other));
        }

        private static float Start(FactionDec f) => f == FactionDecOf.Player ? 100f : f.Goodwill;
    }

    public class FactionManager
    {
        private readonly Dictionary<FactionDec, Faction> factions = new Dictionary<FactionDec, Faction>();

        public Faction GetOrInitializeFaction(FactionDec dec)
        {
            if (!factions.TryGetValue(dec, out Faction f)) factions[dec] = f = new Faction(dec);
            return f;
        }

        /// <summary>Sets the settled relationship between two factions, both ways.</summary>
        public void SetRelationship(FactionDec a, FactionDec b, float value)
        {
            GetOrInitializeFaction(a).settled[b.DecName] = value;
            GetOrInitializeFaction(b).settled[a.DecName] = value;
        }

        public FactionRelationship GetRelationship(FactionDec a, FactionDec b)
        {
            if (a == b) return FactionRelationship.Allied;
            float v = GetOrInitializeFaction(a).GetCurrentRelationship(b);
            return v <= -50f ? FactionRelationship.Enemy : v >= 50f ? FactionRelationship.Allied : FactionRelationship.Neutral;
        }

        public bool IsRelationshipHostile(FactionDec a, FactionDec b) =>
            a != null && b != null && GetRelationship(a, b) == FactionRelationship.Enemy;
    }
}
