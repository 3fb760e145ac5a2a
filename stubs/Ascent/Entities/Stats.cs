// Stand-in for the game: an agent's stats, skills, mood and mental state. A stat's base value is the
// dec's base plus a share per level of its skill; its value scales with how able the body is (the
// health tracker's capacity) when the stat depends on it. Mood sets the work speed. A mental state
// (fleeing, panic) runs for its dec's length of game time.
using System;
using System.Collections.Generic;
using Ascent.Worlds;

namespace Ascent.Entities
{
    public class SkillDec : global::Dec.Dec { }

    public static class SkillDecOf
    {
        public static SkillDec Medical => global::Dec.Database<SkillDec>.Get("Medical");
    }

    public class StatDec : global::Dec.Dec
    {
        public float BaseValue = 1f;
        /// <summary>The skill that raises the stat, by PerSkillLevel a level; null for none.</summary>
        public SkillDec Skill;
        public float PerSkillLevel;
        /// <summary>Whether pain and wounds lower it.</summary>
        public bool ScalesWithHealth;

        public float GetBaseValueFor(Agent a) =>
            BaseValue + (Skill != null && a is Human h ? h.Skills.GetLevel(Skill) * PerSkillLevel : 0f);
    }

    public static class StatDecOf
    {
        public static StatDec MoveSpeed => global::Dec.Database<StatDec>.Get("MoveSpeed");
        public static StatDec RotationSpeed => global::Dec.Database<StatDec>.Get("RotationSpeed");
        public static StatDec TreatmentQuality => global::Dec.Database<StatDec>.Get("TreatmentQuality");
        public static StatDec GlobalWorkSpeed => global::Dec.Database<StatDec>.Get("GlobalWorkSpeed");
        public static StatDec RecoilControl => global::Dec.Database<StatDec>.Get("RecoilControl");
    }

    public class StatsHandler
    {
        private readonly Agent owner;

        public StatsHandler(Agent owner) { this.owner = owner; }

        public float GetValue(StatDec stat) =>
            stat.GetBaseValueFor(owner) * (stat.ScalesWithHealth ? owner.Health.Capacity : 1f);
    }

    public class Skills
    {
        private readonly Dictionary<SkillDec, int> levels = new Dictionary<SkillDec, int>();

        public int GetLevel(SkillDec skill) => skill != null && levels.TryGetValue(skill, out int l) ? l : 0;

        public void SetLevel(SkillDec skill, int level) => levels[skill] = Math.Clamp(level, 0, 20);
    }

    /// <summary>How content the agent is, 0 (miserable) to 1 (happy); a happy worker works faster.</summary>
    public class Mood
    {
        public float Level { get; } = 0.5f;

        public float WorkSpeedModifier => 0.75f + 0.5f * Level;
    }

    /// <summary>What a person needs: food.</summary>
    public class Needs
    {
        public Need Food { get; } = new Need(1f);
    }

    /// <summary>A need, 1 (met) to 0, falling by a share a game day; low under a quarter. Nothing eats here,
    /// so it only falls, from full at the game clock's start.</summary>
    public class Need
    {
        private readonly float fallPerDay;

        public Need(float fallPerDay) { this.fallPerDay = fallPerDay; }

        public float Level => Math.Max(0f, 1f - fallPerDay * (float)(Now() / 86400.0));

        public bool IsLow => Level < 0.25f;

        private static double Now() => World.Active?.Time.CurrentTime.TotalSeconds ?? 0;
    }

    public class MentalStateDec : global::Dec.Dec
    {
        /// <summary>How long the state lasts, in game seconds.</summary>
        public float DurationSeconds = 6000f;

        /// <summary>An agent in the state stands still and makes no attack; its tree takes it back when the state ends.</summary>
        public bool StandStill;
    }

    public static class MentalStateDecOf
    {
        public static MentalStateDec Fleeing => global::Dec.Database<MentalStateDec>.Get("Fleeing");
    }

    public class MentalStateHandler
    {
        private MentalStateDec state;
        private double endsAt;

        /// <summary>The state the agent is in, or null once it has run its course.</summary>
        public MentalStateDec State => InMentalState ? state : null;

        public bool InMentalState => state != null && Now() < endsAt;

        public void StartMentalState(MentalStateDec dec)
        {
            state = dec;
            endsAt = Now() + dec.DurationSeconds;
        }

        private static double Now() => World.Active?.Time.CurrentTime.TotalSeconds ?? 0;
    }
}
