/*
 * Makes agents that are walking during a fight run instead. FrameTick returns early when switched
 * off, off-map, or throttled to once per 0.25 of game time. It then scans the spawned agents on
 * the active map and picks those whose active task's current toil is a ToilMove with isWalking
 * set. Reasons are tried in a fixed order, and the first one found clears isWalking and is tallied
 * in Why. Report formats the run total and the per-reason counts.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;

namespace AshCombatCore
{
    // A mover walking in a fight runs instead: ToilMove.isWalking is cleared when the agent was
    // shot at, its raid is on, its group sees an enemy, or (player side) the colony knows an enemy
    // within FightM. Surrendered agents and haulers keep their own pace.
    internal static class Pace
    {
        /// <summary>
        /// Read once when the type initialises, so creating or deleting the temp file later has no
        /// effect until restart.
        /// </summary>
        internal static readonly bool Off = File.Exists(Path.Combine(Path.GetTempPath(), "ashcombatcore.nopace"));

        private static readonly FieldInfo IsWalking = typeof(ToilMove).GetField("isWalking",
            BindingFlags.Instance | BindingFlags.NonPublic);
        // Range of a known enemy that makes a player-side walker run (compared squared: 3600).
        internal const double FightM = 60.0;
        internal static long Ran;
        private static readonly Dictionary<string, long> Why = new Dictionary<string, long>();
        /// <summary>
        /// Negative infinity lets the first tick always pass the throttle.
        /// </summary>
        private static double _last = double.NegativeInfinity;
        private static bool _warned;

        internal static void FrameTick()
        {
            if (Off) return;
            // Both reflected members are needed to read and clear the walking flag; the warning is
            // logged only once.
            if (IsWalking == null || NpcPosture.CurrentToil == null)
            {
                if (!_warned) { _warned = true; CombatCoreMod.Log("⚠ pace: " + "ToilMove.isWalking not found on this build — the game's walking pace stays"); }
                return;
            }
            try
            {
                // No active map (main menu): nothing to pace.
                Map map = World.Active?.ActiveMap;
                if (map == null) return;
                // Polls at most once every 0.25 of game time.
                double nowGame = Game.Now() / 100.0;
                // A tick runs only when game time has moved forward by at least 0.25 or has gone
                // backwards. With _last at 10.0, a tick at 10.1 is skipped, one at 10.3 runs, and
                // one at 5.0 also runs and resets _last.
                if (nowGame - _last < 0.25 && nowGame >= _last) return;
                _last = nowGame;
                // Fetched lazily, at most once per tick, and only when a player-side walker
                // reaches the distance check.
                List<ValueTuple<Agent, Vector3>> lastKnown = null;
                foreach (Agent a in map.GetSpawnedEntities<Agent>())
                    if (!a.IsDeadOrDowned && a.ActiveTask != null
                        && !Surrender.Out(a)
                        && !Drag.Hauling(a))
                        if (NpcPosture.CurrentToil.GetValue(a.ActiveTask) is ToilMove mv)
                            if (IsWalking.GetValue(mv) is true)
                            {
                                string why = Fight.RecentlyUnderFire(a) ? "shot at"
                                    : Raids.Raiding(a) ? "its raid is on" : null;
                                // Any error reading the group's enemies is swallowed, leaving why
                                // null for the player-side check.
                                if (why == null && a.Group != null) try
                                {
                                    if (a.Group.KnownEnemies != null && a.Group.KnownEnemies.Count > 0)
                                        why = "its group sees an enemy";
                                } catch { }
                                if (why == null && a.Faction == FactionDecOf.Player)
                                {
                                    if (lastKnown == null) lastKnown = Shelter.LastKnownOf(FactionDecOf.Player);
                                    // Squared distances are compared, and an enemy at exactly
                                    // FightM counts as near.
                                    if (lastKnown.Any(k => k.Item2.DistanceSquaredTo(a.PositionWorld) <= FightM * FightM)) why = "the colony knows an enemy near";
                                }
                                if (why != null)
                                {
                                    IsWalking.SetValue(mv, false);
                                    Ran++;
                                    // A new reason starts from 0.
                                    Why[why] = Why.GetValueOrDefault(why) + 1;
                                    // Only the first 30 runs are logged, which keeps the log
                                    // bounded.
                                    if (Ran <= 30) CombatCoreMod.Log($"Pace: {a.ShortNameOrLabel} ({Game.SideOf(a)}) was walking ({a.ActiveTask.GetType().Name}) in a fight — runs ({why})");
                                }
                            }
            }
            catch (Exception err) { CombatCoreMod.Log("pace tick failed: " + err.Message); }
        }

        /// <summary>
        /// Example output: "pace: walking moves made a run 5 [shot at 3, its raid is on 2]".
        /// </summary>
        internal static string Report()
            => $"pace{(Off ? " (OFF)" : "")}: walking moves made a run {Ran} "
             + $"[{string.Join(", ", Why.Select(kv => kv.Key + " " + kv.Value))}]";
    }
}
