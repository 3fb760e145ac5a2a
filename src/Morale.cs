#nullable enable
using System;
using System.Collections.Generic;
using Ascent.Entities;

namespace AshCombatCore
{
    /// <summary>
    /// Deciding to run: one roll for a unit under a given pressure, weighed against its
    /// training, its suppression and its shock.
    /// </summary>
    internal static class Morale
    {
        internal static long Checks, Broke, Held;

        /// <summary>
        /// Records, rolls and reports one decision. A check that comes up again for the
        /// same unit and pressure within the cooldown of the last one holds instead of
        /// being rolled afresh.
        /// </summary>
        internal static bool Breaks(Agent a, double moment, string pressure, out string? note)
        {
            note = null;
            var now = Game.Now() / 100.0;
            if (CheckedAt.TryGetValue((a, pressure), out var earlier)
                && now - earlier < RepeatCooldownSeconds && now >= earlier)
            {
                note = "held its nerve lately";
                return false;
            }
            if (CheckedAt.Count > PruneAfter) CheckedAt.Clear();
            CheckedAt[(a, pressure)] = now;

            var t = CombatCoreMod.TrainingOf(a);
            var level = Fight.LevelOf(a);
            var shock = Fight.Shock.Value(a);
            var chance = MoraleRules.BreakChance(t.Tier, t.Discipline, MoraleRules.Stress(moment, level, shock));
            var roll = Roll.NextDouble();
            bool breaks = roll < chance;
            Checks++;
            if (breaks) Broke++; else Held++;
            note = $"morale check {(breaks ? "FAILED" : "held")}: roll {roll:0.00} against {chance:P0} ({t.Tier}, discipline {t.Discipline:0.00}{(level != SuppressionLevel.Calm ? ", " + level : "")}{(shock > 0 ? $", shock {shock:0.00}" : "")})";
            return breaks;
        }

        internal static string Report() => $"morale checks {Checks} (broke {Broke}, held {Held})";

        /// <summary>
        /// How long after a check the same unit under the same pressure is not checked again.
        /// </summary>
        private const double RepeatCooldownSeconds = MoraleRules.RecheckS;
        private const int PruneAfter = 400;
        private static readonly Dictionary<(Agent, string), double> CheckedAt = new();
        private static readonly Random Roll = new();
    }
}
