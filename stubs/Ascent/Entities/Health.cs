// Stand-in for the game: an agent's health. Hits become injuries on body parts; an untreated injury
// bleeds in proportion to its size and its damage type, and the blood lost adds up (curBloodLoss,
// 0 to 1) until the agent bleeds out. Pain, blood loss and damage bring an agent down; bleeding out,
// or a vital part (head, torso) destroyed, kills it, and a corpse takes its place. A treated injury
// stops bleeding and heals at the treatment's quality; lost blood comes back while nothing bleeds.
// Rates are per game hour (3600 game seconds; the frame runs 100 game seconds to a real one).
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Engine;

namespace Ascent.Entities
{
    public class DamageTypeDec : global::Dec.Dec
    {
        public string InjuryLabel;
        /// <summary>Blood lost per game hour for each point of an untreated injury of this type.</summary>
        public float BleedPerDamage;
        /// <summary>Pain (0 to 1) for each point of injury.</summary>
        public float PainPerDamage = 0.01f;
    }

    /// <summary>A body: its parts and the health each has; the vital ones kill when destroyed.</summary>
    public class BodyDec : global::Dec.Dec
    {
        public Dictionary<string, float> AllParts = new Dictionary<string, float>();
        public List<string> VitalParts = new List<string>();
    }

    public class Injury
    {
        public Injury(DamageTypeDec type, float amount, string part) { Type = type; Amount = amount; Part = part; }

        public DamageTypeDec Type { get; }
        public string Part { get; }
        public float Amount { get; internal set; }
        public bool IsTreated { get; private set; }
        public float TreatmentQuality { get; private set; }

        public float BleedRate => IsTreated ? 0f : Amount * (Type?.BleedPerDamage ?? 0f);

        /// <summary>Closes the injury: the bleeding stops and it heals at this quality (0 to 1).</summary>
        public void Treat(float quality)
        {
            IsTreated = true;
            TreatmentQuality = Math.Clamp(quality, 0f, 1f);
        }
    }

    public class ComplexHealthTracker
    {
        private const float HourS = 3600f;
        private const float HealPerHour = 2f;       // points a treated injury of quality 1 heals in a game hour
        private const float BloodBackPerHour = 0.05f;

        private readonly Agent owner;
        private readonly List<Injury> injuries = new List<Injury>();
        private float curBloodLoss;
        private bool dead;

        public ComplexHealthTracker(Agent owner) { this.owner = owner; }

        /// <summary>The agent's dec: its body and how tough it is.</summary>
        public AgentDec Props => owner.AgentDec;

        public IReadOnlyList<Injury> AllInjuries => injuries;

        public float BloodLoss => curBloodLoss;

        /// <summary>Blood lost per game hour, all untreated injuries together.</summary>
        public float BleedRate => injuries.Sum(i => i.BleedRate);

        public float Pain => Math.Min(1f, injuries.Sum(i => i.Amount * (i.Type?.PainPerDamage ?? 0.01f) * (i.IsTreated ? 0.5f : 1f)));

        /// <summary>Health left over all parts, 0 to 1.</summary>
        public float HealthRatio
        {
            get
            {
                float max = Props.Body.AllParts.Keys.Sum(GetScaledMaxHealthFor);
                float lost = Props.Body.AllParts.Keys.Sum(p => Math.Min(GetScaledMaxHealthFor(p), GetTotalDamageFor(p)));
                return max > 0f ? 1f - lost / max : 0f;
            }
        }

        public float CurrentHealth => HealthRatio;

        /// <summary>How able the body is (0.1 to 1): what pain and lost blood leave of it.</summary>
        public float Capacity => Math.Clamp(1f - 0.5f * Pain - curBloodLoss, 0.1f, 1f);

        public bool IsDead => dead;

        public bool IsDowned => !dead && (Pain >= 0.6f || curBloodLoss >= 0.45f || HealthRatio < 0.4f);

        /// <summary>Game seconds until the agent bleeds out at the present rate; -1 when it is not bleeding.</summary>
        public double TimeUntilBleedout
        {
            get
            {
                float rate = BleedRate;
                return rate <= 0f || dead ? -1.0 : (1.0 - curBloodLoss) / rate * HourS;
            }
        }

        public float GetScaledMaxHealthFor(string part) =>
            Props.Body.AllParts.TryGetValue(part, out float h) ? h * Props.HealthScale : 0f;

        public float GetTotalDamageFor(string part) => injuries.Where(i => i.Part == part).Sum(i => i.Amount);

        /// <summary>Takes a hit: an injury on the part hit (a random part, by its size, when none is given).</summary>
        public void Damage(DamageData d)
        {
            if (dead || d == null || d.Amount <= 0f) return;
            string part = d.HitPart ?? RandomPart();
            injuries.Add(new Injury(d.Type, d.Amount, part));
            if (Props.Body.VitalParts.Contains(part) && GetTotalDamageFor(part) >= GetScaledMaxHealthFor(part)) Die();
        }

        /// <summary>One frame of the body: bleeding, healing, and death from blood loss.</summary>
        internal void Tick(float dt)
        {
            if (dead) return;
            float hours = dt * (float)GameRoot.TimeScale / HourS;
            float bleed = BleedRate;
            curBloodLoss = Math.Max(0f, curBloodLoss + (bleed > 0f ? bleed : -BloodBackPerHour) * hours);
            foreach (Injury i in injuries.Where(i => i.IsTreated).ToList())
            {
                i.Amount -= HealPerHour * i.TreatmentQuality * hours;
                if (i.Amount <= 0f) injuries.Remove(i);
            }
            if (curBloodLoss >= 1f) Die();
        }

        private string RandomPart()
        {
            var parts = Props.Body.AllParts;
            double roll = RngUtility.Rng.NextDouble() * parts.Values.Sum();
            foreach (var kv in parts)
            {
                roll -= kv.Value;
                if (roll <= 0) return kv.Key;
            }
            return parts.Keys.Last();
        }

        private void Die()
        {
            dead = true;
            curBloodLoss = Math.Min(curBloodLoss, 1f);
            if (!owner.IsSpawned) return;
            var map = owner.Map;
            var at = owner.PositionWorld;
            owner.Despawn();
            new Corpse(owner).Spawn(map, at, owner.Rotation, true);
        }
    }

    /// <summary>A dead agent's body, with what it carried.</summary>
    public class Corpse : Entity
    {
        public Corpse(Agent owner) { Owner = owner; Name = owner.ShortNameOrLabel; }

        public Agent Owner { get; }
    }

    public static class HealthUtility
    {
        /// <summary>Medicine needed to treat an injury of this size: one for each ten points begun.</summary>
        public static int CalculateMedicineRequired(float amount) => Math.Max(1, (int)Math.Ceiling(amount / 10f));
    }
}
