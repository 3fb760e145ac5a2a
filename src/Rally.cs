using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Worlds;

namespace AshCombatCore
{
    /// <summary>Men the fight has broken (the game's Fleeing, or a panicked mind state): finds them for a
    /// regroup, decides when one comes round alone, and sends him back to his unit afterwards.
    ///
    /// Dev: an ashcombatcore.rallydev file in the temp folder is read and deleted on the next sweep. Its word
    /// picks whom to break with the game's Fleeing: "colony" (also when empty) any drafted player man, "men"
    /// drafted player men who are not officers, anything else hostiles in a group.</summary>
    internal static class Rally
    {
        static readonly string DevFile = Path.Combine(Path.GetTempPath(), "ashcombatcore.rallydev");
        internal static long Adopted, Alone, Rejoined, StayedBack, DevBroke, Redrafted;
        static readonly Dictionary<Agent, double> OutOfDangerSince = new Dictionary<Agent, double>();
        /// <summary>A man's training tier as he broke, read by TierOf in place of his current one.</summary>
        static readonly Dictionary<Agent, TrainingTier> TierAtBreak = new Dictionary<Agent, TrainingTier>();
        /// <summary>Men who were drafted the instant they broke, so rejoining means drafting them again.</summary>
        static readonly HashSet<Agent> DraftedAtBreak = new HashSet<Agent>();
        /// <summary>How recently a man must have been stamped drafted to count as drafted at a break.</summary>
        internal const double DraftedWithinS = 3.0;
        static readonly Dictionary<Agent, double> LastDrafted = new Dictionary<Agent, double>();
        static double _lastSeen = double.NegativeInfinity;
        static double _lastAdopt;

        /// <summary>Breaks men with the game's Fleeing when the dev file is present, then deletes it.</summary>
        internal static void Dev(Ascent.Maps.Map map)
        {
            if (!DevFiles.Exists(DevFile)) return;
            string what = "colony";
            try { what = File.ReadAllText(DevFile).Trim(); File.Delete(DevFile); } catch { }
            if (what.Length == 0) what = "colony";
            long was = DevBroke;
            // "colony" and "men" are drafted player men ("men" leaves officers out); anything else is hostiles in a group.
            foreach (Agent a in System.Linq.Enumerable.Where(map.GetSpawnedEntities<Human>(), h =>
                         !h.IsDeadOrDowned && h.Mental != null && !h.Mental.InMentalState
                         && (what == "colony" || what == "men"
                             ? h.Faction == FactionDecOf.Player && h.Combat != null && h.Combat.IsDrafted
                               && !(what == "men" && CombatCoreMod.TrainingOf(h).Officer)
                             : h.Group != null && Game.SideOf(h) == Side.Hostile)))
            {
                try { a.Mental.StartMentalState(MentalStateDecOf.Fleeing); DevBroke++; } catch { }
            }
            CombatCoreMod.Log($"Rally (dev): broke {DevBroke - was} ({what}) with the game's Fleeing");
        }

        /// <summary>Files a broken man's training tier and whether he was drafted, or lately so, at the break.</summary>
        internal static void NoteBreak(Agent a, TrainingTier t)
        {
            if (a == null) return;
            if (TierAtBreak.Count > 300) TierAtBreak.Clear();
            TierAtBreak[a] = t;
            if (DraftedLately(a, Game.Now() / 100.0)) DraftedAtBreak.Add(a);
            else DraftedAtBreak.Remove(a);
        }

        /// <summary>Drafted now, or stamped drafted by SeeDrafted within DraftedWithinS. A stamp later than
        /// the clock does not count.</summary>
        static bool DraftedLately(Agent a, double clock)
        {
            try { if (a.Combat != null && a.Combat.IsDrafted) return true; } catch { }
            return LastDrafted.TryGetValue(a, out var since) && clock - since <= DraftedWithinS
                && clock >= since;
        }

        /// <summary>Stamps every live, drafted player man who is in no group, at most every quarter second.</summary>
        internal static void SeeDrafted(Ascent.Maps.Map map, double clock)
        {
            if (clock - _lastSeen < 0.25 && clock >= _lastSeen) return;
            _lastSeen = clock;
            if (LastDrafted.Count > 300) LastDrafted.Clear(); // bounded; a fresh stamp costs nothing
            foreach (Human a in map.GetSpawnedEntities<Human>())
            {
                try
                {
                    if (a.Faction != FactionDecOf.Player || a.Group != null || a.Combat == null || !a.Combat.IsDrafted
                        || a.IsDeadOrDowned) continue;
                    LastDrafted[a] = clock;
                }
                catch { }
            }
        }

        /// <summary>The tier filed at the break, or else the man's current one.</summary>
        static TrainingTier TierOf(Agent a)
            => TierAtBreak.TryGetValue(a, out var t) ? t : CombatCoreMod.TrainingOf(a).Tier;

        static double PlanarM(Godot.Vector3 p, Godot.Vector3 q)
        { double dx = p.X - q.X, dz = p.Z - q.Z; return Math.Sqrt(dx * dx + dz * dz); }

        /// <summary>True when a man is in a mental state that is the game's Fleeing, or one whose name (from
        /// <paramref name="mindStateOf"/>) contains "Panic".</summary>
        internal static bool Broken(Agent a, Func<Agent, string> mindStateOf)
        {
            try
            {
                if (a?.Mental == null || !a.Mental.InMentalState) return false;
                if (a.Mental.State == MentalStateDecOf.Fleeing) return true;
                string mind = mindStateOf?.Invoke(a);
                return mind != null && mind.IndexOf("Panic", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        /// <summary>At most once a second: runs Dev, then hands every broken human who is not yet
        /// <paramref name="tracked"/> and has a threat within 40 m to <paramref name="adopt"/>, with that threat,
        /// whether his break is a panic, and why.</summary>
        internal static void Adopt(Ascent.Maps.Map map, double clock, Func<Agent, bool> tracked,
            Action<Agent, Agent, bool, string> adopt, Func<Agent, string> mindStateOf)
        {
            if (clock - _lastAdopt < 1 && clock >= _lastAdopt) return;
            _lastAdopt = clock;
            Dev(map);
            foreach (Agent a in map.GetSpawnedEntities<Agent>())
            {
                if (a.IsDeadOrDowned || a.Combat == null || !(a is Human) || tracked(a)) continue;
                if (!Broken(a, mindStateOf)) continue;
                Agent threat = Fight.ThreatsNear(a, 1, 40).FirstOrDefault();
                if (threat == null) continue; // broken with no one near: nothing to adopt him for
                string mind = mindStateOf != null ? mindStateOf(a) : null;
                bool panic = mind != null && mind.IndexOf("Panic", StringComparison.OrdinalIgnoreCase) >= 0;
                Adopted++;
                adopt(a, threat, panic, panic ? $"Mental States: {mind}" : "the game's Fleeing");
            }
        }

        /// <summary>True once a man has had no enemy within 25 m and not been under fire for as long as
        /// RallyRules.RecoversAlone asks of his tier; any danger resets his clock.</summary>
        internal static bool ComesRoundAlone(Agent a, double clock, double panicS, out string why)
        {
            why = null;
            bool clear = Fight.ThreatsNear(a, 1, RallyRules.DangerM).Count == 0 && !Fight.RecentlyUnderFire(a);
            if (!clear || !OutOfDangerSince.ContainsKey(a))
            {
                if (!clear) OutOfDangerSince.Remove(a);
                else OutOfDangerSince[a] = clock;
                return false;
            }
            double settled = clock - OutOfDangerSince[a];
            TrainingTier t = TierOf(a);
            if (!RallyRules.RecoversAlone(t, panicS, settled)) return false;
            OutOfDangerSince.Remove(a);
            Alone++;
            why = $"comes round alone ({t}: {panicS:0}s of panic, out of danger {settled:0}s — no enemy within {RallyRules.DangerM:0} m, not shot at)";
            return true;
        }

        /// <summary>Drops a man's out-of-danger clock.</summary>
        internal static void Forget(Agent a) => OutOfDangerSince.Remove(a);

        /// <summary>Sends a man who has come round back: too hurt, he stays back; otherwise he is released,
        /// drafted again if he was drafted at the break, and sent to the officer or the nearest drafted man
        /// of his faction.</summary>
        internal static string AfterRally(Agent a, Agent officer)
        {
            try
            {
                if (a == null || a.IsDeadOrDowned) return "down";
                TrainingTier training = TierOf(a);
                TierAtBreak.Remove(a); // he is off the board now; his current training is read fresh next time
                double healthLeft = Wounded.HealthOf(a);
                if (!RallyRules.Rejoins(training, healthLeft))
                {
                    StayedBack++;
                    return $"staying back (health {healthLeft:P0}, badly hurt)";
                }
                Wounded.Release(a);
                Rejoined++;
                if (a.Group != null)
                {
                    try { a.RefreshActiveTask(); } catch { }
                    return "rejoins its group";
                }
                string still = "";
                if (a.Combat != null && !a.Combat.IsDrafted && DraftedAtBreak.Remove(a)
                    && a.Faction == FactionDecOf.Player)
                {
                    try { a.Combat.IsDrafted = true; Redrafted++; still = "drafted again (it was when it broke); "; } catch { }
                }
                Agent toWhom = officer ?? System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(a.Map.GetSpawnedEntities<Agent>(), o =>
                          o != a && !o.IsDeadOrDowned && o.Faction == a.Faction && o.Combat != null && o.Combat.IsDrafted
                          && !Wounded.HoldsBack(o)),
                      o => o.PositionWorld.DistanceSquaredTo(a.PositionWorld)));
                if (toWhom == null) return still + "rejoins (nobody to gather on)";
                if (a.Combat == null || !a.Combat.IsDrafted) return "rejoins (not drafted when it broke: the player places it)";
                try { a.RefreshActiveTask(); } catch { }
                double move = PlanarM(a.PositionWorld, toWhom.PositionWorld);
                if (move <= 6) return still + "back beside " + toWhom.ShortNameOrLabel;
                string ordered = Regroup.Order(a, new double[] { toWhom.PositionWorld.X, toWhom.PositionWorld.Y, toWhom.PositionWorld.Z });
                return ordered != null
                    ? $"{still}rejoins ({ordered})"
                    : $"{still}goes back to {toWhom.ShortNameOrLabel}{(toWhom == officer ? " (its officer)" : "")}, {move:0} m";
            }
            catch (Exception e) { return "rejoins (" + e.Message + ")"; }
        }

        /// <summary>The rally counters on one line.</summary>
        internal static string Report() =>
            $"rally: adopted breaks {Adopted} came round alone {Alone} back to the unit {Rejoined} (drafted again {Redrafted}) stayed back hurt {StayedBack}";
    }
}
