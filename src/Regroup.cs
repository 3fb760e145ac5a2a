using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using static Ascent.Maps.Pathfinder;
using Ascent.Worlds;
using Godot;
using HarmonyLib;

namespace AshCombatCore
{
    // A unit comes back to its officer.
    //
    // A unit spreads across the map during a fight - one pawn holding a doorway,
    // one still chasing the raider it fired at. When the fight around it goes
    // quiet, a member that has strayed from its officer (or from the unit's main
    // body) is handed a TaskMove back to it, so the unit fights on together rather
    // than one pawn at a time.
    //
    // On unless ashcombatcore.noregroup exists in the temp folder.
    internal static class Regroup
    {
        internal const string Id = "core.regroup";
        internal static readonly bool Off = File.Exists(Path.Combine(Path.GetTempPath(), "ashcombatcore.noregroup"));
        static readonly string DevFile = Path.Combine(Path.GetTempPath(), "ashcombatcore.regroupdev");

        internal static long Begun;
        internal static long Ordered;
        internal static long Moves;
        internal static long Retargets;
        internal static long Gathered;
        internal static long OnOfficer;
        internal static long OnBody;
        internal static long OnPoint;
        internal static long DevSent;

        // why a regroup ended, and why a pawn was not regrouped - counts, for the report
        static readonly Dictionary<string, long> EndWhy = new Dictionary<string, long>();
        static readonly Dictionary<string, long> WhyNot = new Dictionary<string, long>();

        static double PlanarM(Vector3 p, Vector3 q)
        {
            double dx = p.X - q.X, dz = p.Z - q.Z;
            return Math.Sqrt(dx * dx + dz * dz);
        }
        static Pos P(Vector3 v) { return new Pos(v.X, v.Y, v.Z); }
        static Vector3 Snap(Vector3 w) { return w.ToMapSpace().ToWorldSpace(); }

        static string Who(Agent a)
        {
            string label = a?.ShortNameOrLabel;
            return label ?? "nobody";
        }
        static bool IsColonist(Agent a) { return a.Group == null; }
        static void Why(string k)
        {
            WhyNot[k] = WhyNot.GetValueOrDefault(k) + 1;
        }
        internal static bool Has(Agent a)
        {
            return !Off && a != null && Of.ContainsKey(a);
        }

        // Why a pawn is not free to regroup, or null. `ends` tells whether a
        // regroup already under way should end on that reason.
        static string NotReady(Agent a, out bool ends)
        {
            ends = true;
            if (a == null || a.IsDeadOrDowned || !a.IsSpawned || a.Combat == null) return "down";
            if (IsColonist(a) && !a.Combat.IsDrafted) return "not drafted"; // a settler acts on its own
            // a group on its way out has no unit to go back to
            if (!IsColonist(a) && Raids.Leaving(a)) return "its group is leaving";
            if (Wounded.HoldsBack(a) || a.ActiveTask is TaskFlee) return "held back wounded, routing or fleeing";
            if (Withdrawal.Has(a))
            {
                if (!Withdrawal.InAdvance(a)) return "withdrawing";
                return "advancing (a charge or a bound forward)";
            }
            if (Pursuit.Has(a)) return "chasing (it comes back by itself)";
            if (CoverDowned.Has(a)) return "guarding a downed friend";
            if (CombatMedic.Has(a)) return "a medic at work";
            if (Drag.Has(a)) return "dragging a friend";
            if (FireDiscipline.Holding(a)) return "holding fire (an ambush stays put)";
            if (GuardPost.Posted(a)) return "guards a post (it goes back to that)";
            if (Flanking.Has(a)) return "flanking (its unit split on purpose)";
            if (Sent.TryGetValue(a, out Task mine) && a.ActiveTask == mine)
                return "dev: still being sent off";
            ends = false;
            if (Fight.LevelOf(a) == SuppressionLevel.Pinned) return "pinned";
            return null;
        }

        // out of contact: not shot at for a few seconds, and nothing it can see
        static bool Quiet(Agent a, double clock)
        {
            double since = Fight.LastUnderFire.TryGetValue(a, out double at) ? clock - at : double.MaxValue;
            if (since < RegroupRules.QuietS) return false;
            return RegroupRules.Quiet(since, Fight.SeenNow(a, Fight.ThreatsNear(a, 4, 60)));
        }

        // --- the trigger -----------------------------------------------------------
        const double CooldownS = 10;

        static readonly Dictionary<Agent, Job> Of = new Dictionary<Agent, Job>();
        static readonly Dictionary<AgentGroup, double> LastFight = new Dictionary<AgentGroup, double>();
        static readonly Dictionary<Agent, double> EndedAt = new Dictionary<Agent, double>();
        static readonly Dictionary<Agent, Task> Sent = new Dictionary<Agent, Task>();
        static double _lastTick = double.NegativeInfinity;

        sealed class Job
        {
            public List<Agent> Unit;              // an ordered unit: who counts as "the unit"
            public Vector3? Point;                // an ordered point: gather there, not on an officer
            public bool IsOrdered;
            public Task Move;
            public Vector3 Heading;
            public double Since, FromM;
            public string Rally;
        }

        static Vector3? ReachableNear(Agent a, Vector3 w, int maxR)
        {
            for (int r = 0; r <= maxR; r++)
                foreach (var o in r == 0 ? new[] { (0, 0) } : new[] { (r, 0), (-r, 0), (0, r), (0, -r), (r, r), (-r, -r), (r, -r), (-r, r) })
                {
                    Vector3 spot = Snap(new Vector3(w.X + o.Item1, w.Y, w.Z + o.Item2));
                    try { if (a.PathFinder.IsPathReachable(spot, PathEndBehavior.Adjacent)) return spot; }
                    catch { }
                }
            return null;
        }

        // The pawns that make up a unit: an ordered unit counts its own members,
        // otherwise the pawn's group. Only those able to stop and gather.
        static List<Agent> UnitOf(Agent a, Job j)
        {
            IEnumerable<Agent> src = j?.Unit ?? a.Group?.Agents ?? Enumerable.Empty<Agent>();
            return src.Where(m => m != null && m != a && m.IsSpawned && !m.IsDeadOrDowned
                && !Wounded.HoldsBack(m) && !(m.ActiveTask is TaskFlee)).ToList();
        }
        // Where a unit gathers: an ordered point, else the highest-ranked officer
        // (nearest on a tie) while it stands with the main body, else the main body.
        static Vector3? RallyFor(Agent a, Job j, out Agent officer, out string what)
        {
            officer = null; what = null;
            if (j?.Point != null) { what = "the marked point"; return j.Point; }
            var members = UnitOf(a, j);
            if (members.Count == 0) return null;
            Agent best = null; int ranked = -1; double rd = double.MaxValue;
            foreach (var m in members.Append(a))
            {
                // a pawn chasing or withdrawing is not an officer to gather on
                if (m != a && (Pursuit.Has(m) || Withdrawal.Has(m))) continue;
                Training t = CombatCoreMod.TrainingOf(m);
                if (!t.Officer) continue;
                double d = PlanarM(m.PositionWorld, a.PositionWorld);
                if (t.Captaincy > ranked || (t.Captaincy == ranked && d < rd)) { best = m; ranked = t.Captaincy; rd = d; }
            }
            var body = RegroupRules.MainBody(members.Where(m => !Of.ContainsKey(m) && !Pursuit.Has(m)).Select(m => P(m.PositionWorld)).ToList());
            // the officer counts while it stands with the main body; an officer that
            // is itself walking back counts once it has arrived there
            bool hereNow = best != null && (body == null || (best == a && Of.ContainsKey(a)
                ? RegroupRules.Arrived(PlanarM(a.PositionWorld, Fight.Vec(body.Value)))
                : !RegroupRules.Strayed(PlanarM(best.PositionWorld, Fight.Vec(body.Value)))));
            bool mineNow = best != null && best != a && hereNow;
            if (best == a && hereNow)
            {
                officer = a; what = "itself (the officer)"; return a.PositionWorld;
            }
            if (mineNow)
            {
                officer = best; what = $"{Who(best)} (its officer)"; return best.PositionWorld;
            }
            if (body == null) return null;
            what = best == a ? "its men (the main body)" : "the main body";
            return Fight.Vec(body.Value);
        }

        // --- the order to regroup ------------------------------------------------
        //
        // `pawns` is one Agent or a collection of them; `at`, if given, is the point
        // to gather on. Returns null, or why ("all already together" is success, not refusal).
        internal static string Order(object pawns, double[] at)
        {
            if (Off) return "regroup is off";
            var list = pawns is Agent one ? new List<Agent> { one }
                     : pawns is System.Collections.IEnumerable e ? e.OfType<Agent>().ToList()
                     : new List<Agent>();
            list = list.Where(a => NotReady(a, out _) == null).Distinct().ToList();
            if (list.Count == 0) return "nobody able to regroup (dead, down, routing, busy, or a colonist not drafted)";
            // aim at what was clicked: walk the ring outward until the first pawn can reach it
            Vector3? point = null;
            if (at != null && at.Length >= 3)
            {
                point = ReachableNear(list[0], new Vector3((float)at[0], (float)at[1], (float)at[2]), 6);
                if (point == null) return "nobody can reach that point";
            }
            if (point == null && list.Count < 2) return "one pawn alone has nobody to gather on";
            double now = Game.Now() / 100.0;
            int moving = 0;
            foreach (var a in list)
            {
                var job = new Job { Unit = list, Point = point, IsOrdered = true, Since = now };
                var rally = RallyFor(a, job, out Agent officer, out string what);
                if (rally == null || officer == a) continue; // nothing to rally on yet, or already there
                double gap = PlanarM(a.PositionWorld, rally.Value);
                if (RegroupRules.Arrived(gap)) continue;
                job.FromM = gap; job.Rally = what;
                Of[a] = job; moving++;
                Hand(a, MoveTo(a, job, rally.Value));
            }
            Ordered++;
            if (point != null) OnPoint++;
            CombatCoreMod.Log($"Regroup: ordered by a mod — {list.Count} pawn(s), {moving} gather{(point != null ? $" at {point.Value.ToMapSpace()}" : "")}");
            return moving == 0 ? "all already together" : null;
        }

        // --- decide() -----------------------------------------------------------
        //
        // The task a regrouping pawn should hold now, or null to leave it to the game.
        internal static object Decide(object pawn)
        {
            if (Off || !(pawn is Agent a) || !Of.TryGetValue(a, out Job j)) return null;
            try
            {
                // already walking the move this job gave it
                if (j.Move != null && a.ActiveTask == j.Move) return j.Move;
                // a colonist busy with something of its own keeps it
                if (IsColonist(a) && a.ActiveTask != null && !(a.ActiveTask is TaskCombatIdle)) return null;

                var rally = RallyFor(a, j, out Agent officer, out string what);
                if (rally == null) return null;
                return MoveTo(a, j, rally.Value);
            }
            catch (Exception e) { CombatCoreMod.Log("regroup decide failed: " + e.Message); return null; }
        }

        static Task MoveTo(Agent a, Job j, Vector3 rally)
        {
            // a spot beside the rally on the pawn's own side - see RegroupRules.SpotFor
            Pos spot = RegroupRules.SpotFor(P(rally), P(a.PositionWorld));
            var at = ReachableNear(a, Snap(new Vector3((float)spot.X, rally.Y, (float)spot.Z)), 3);
            if (at == null) { Why("no way back"); return null; }
            var move = new TaskMove(a, at.Value, false, false);
            if (!move.CanComplete()) { Why("no way back"); return null; }
            // stand up the whole way back
            a.Combat.DesiredPosture = PostureTypeOf.Standing;
            BestRange.Track(move, a, PostureTypeOf.Standing);
            if (j.Move == null) Moves++; else Retargets++;
            j.Move = move; j.Heading = rally;
            return move;
        }

        internal static void FrameTick()
        {
            if (Off) return;
            try
            {
                var map = World.Active?.ActiveMap;
                if (map == null) return;
                double now = Game.Now() / 100.0;
                // rate-limited to twice a second of game time
                if (now - _lastTick < 0.5 && now >= _lastTick) return;
                _lastTick = now;
                if (DevFiles.Exists(DevFile)) Dev(map);

                foreach (var kv in Of.ToList()) Step(kv.Key, kv.Value, now);

                Scan(map, now);
                if (EndedAt.Count > 200) EndedAt.Clear();
                foreach (var a in Sent.Keys.ToList()) if (a == null || a.ActiveTask != Sent[a]) Sent.Remove(a);
            }
            catch (Exception e) { CombatCoreMod.Log("regroup tick failed: " + e.Message); }
        }

        static void Scan(Map map, double clock)
        {
            foreach (var g in map.AgentGroupManager?.Groups?.ToList() ?? new List<AgentGroup>())
            {
                if (g == null || g.Agents == null || g.Faction == null || g.Faction == FactionDecOf.Player) continue;
                var members = g.Agents.Where(m => m != null && m.IsSpawned && !m.IsDeadOrDowned).ToList();
                if (members.Count < 2) continue;
                // engaged now, or one of its pawns recently under fire; a group counts
                // as in a fight for 60 s after that
                bool sees = false;
                try { sees = g.KnownEnemies != null && g.KnownEnemies.Count > 0; } catch { }
                if (sees || members.Any(Fight.RecentlyUnderFire)) LastFight[g] = clock;
                if (!LastFight.TryGetValue(g, out double seen) || clock - seen > RegroupRules.FightMemoryS) continue;

                foreach (var a in members)
                {
                    if (Of.ContainsKey(a)) continue;
                    if (EndedAt.TryGetValue(a, out double done) && clock - done < CooldownS && clock >= done) continue;
                    if (NotReady(a, out _) != null) continue;

                    // a raid that has hit spreads out to cover ground - searching, looting
                    if (Raids.SpreadsOut(a)) { Why("its raid spreads out (search, loot)"); continue; }

                    var rally = RallyFor(a, null, out Agent officer, out string what);
                    if (rally == null || officer == a) continue;
                    double gap = PlanarM(a.PositionWorld, rally.Value);
                    if (!RegroupRules.Strayed(gap)) continue;
                    if (!Quiet(a, clock)) { Skip(a, clock, $"strayed {gap:0} m from {what} but in contact: fights where it is"); continue; }
                    var joinTier = CombatCoreMod.TrainingOf(a).Tier;
                    if (!RegroupRules.Gathers(joinTier, officer != null, gap))
                    {
                        Skip(a, clock, officer == null ? $"a Recruit strayed {gap:0} m with no officer in its unit: stays where it is"
                            : $"a Recruit strayed {gap:0} m, its officer too far ({RegroupRules.RecruitOfficerM:0} m): stays where it is");
                        continue;
                    }
                    var job = new Job { Since = clock, FromM = gap, Rally = what };
                    var move = MoveTo(a, job, rally.Value);
                    if (move == null) { EndedAt[a] = clock; continue; }
                    Of[a] = job; Begun++;
                    if (officer != null) OnOfficer++; else OnBody++;
                    CombatCoreMod.Log($"Regroup: {Who(a)} ({joinTier}, {Game.SideOf(a)}) strayed {gap:0} m from {what} — goes back before it fights on" +
                        $" (its group {(sees ? "sees the enemy" : $"in a fight {clock - seen:0}s ago")}; {Who(a)} quiet: not shot at, nobody in sight)" +
                        (a.ActiveTask is TaskFight ? "; it was walking to the fight alone" : ""));
                    Hand(a, move);
                }
            }
            if (LastFight.Count > 50)
                foreach (var g in LastFight.Keys.ToList()) if (!map.AgentGroupManager.Groups.Contains(g)) LastFight.Remove(g);
        }

        // a stray left where it is is counted every time, but logged at most once
        // every 15 s per pawn
        static void Skip(Agent a, double clock, string why)
        {
            Why(why.Contains("in contact") ? "strayed but in contact" : "a Recruit with no officer near");
            if (SkipLogged.TryGetValue(a, out double when) && clock - when < 15 && clock >= when) return;
            if (SkipLogged.Count > 200) SkipLogged.Clear();
            SkipLogged[a] = clock;
            CombatCoreMod.Log($"Regroup: {Who(a)} ({CombatCoreMod.TrainingOf(a).Tier}, {Game.SideOf(a)}) — {why}");
        }
        static readonly Dictionary<Agent, double> SkipLogged = new Dictionary<Agent, double>();

        static void Step(Agent a, Job j, double clock)
        {
            string why = NotReady(a, out bool ends);
            if (why != null && ends)
            {
                End(a, j, why == "down" ? "went down" : why, clock); return;
            }
            var rally = RallyFor(a, j, out Agent officer, out string what);
            if (rally == null) { End(a, j, "nobody left to gather on", clock); return; }
            if (what == "itself (the officer)")
            {
                End(a, j, "back with its unit — its officer, the one they gather on", clock); return;
            }
            double gap = PlanarM(a.PositionWorld, rally.Value);
            bool hot = !j.IsOrdered && !Quiet(a, clock);
            if (RegroupRules.Over(RegroupRules.Arrived(gap), hot, j.IsOrdered, clock - j.Since))
            {
                End(a, j, RegroupRules.Arrived(gap) ? $"back with its unit on {what}"
                    : hot ? "in contact on the way: fights from there" : $"ran out its {RegroupRules.MaxS:0}s", clock);
                return;
            }
            // a colonist that has taken up another task once its move had started
            // was given a new order by the player
            bool isOurs = j.Move != null && a.ActiveTask == j.Move;
            if (IsColonist(a) && !isOurs && a.ActiveTask != null && !(a.ActiveTask is TaskCombatIdle)
                && j.Move != null && j.Move.HasStarted)
            {
                End(a, j, "the player's order", clock); return;
            }
            // re-aim only when the rally has moved far enough
            if (isOurs && PlanarM(j.Heading, rally.Value) < RegroupRules.RetargetM) return;
            // held for now (pinned): keep the job, hand no new move
            if (why != null) return;
            var next = MoveTo(a, j, rally.Value);
            if (next == null) { End(a, j, "no way back", clock); return; }
            Hand(a, next);
        }

        static void End(Agent a, Job j, string why, double clock)
        {
            Of.Remove(a); EndedAt[a] = clock;
            if (why.StartsWith("back with")) Gathered++;
            string label = why.StartsWith("back with") ? "back with its unit" : why;
            EndWhy[label] = EndWhy.GetValueOrDefault(label) + 1;
            CombatCoreMod.Log($"Regroup: {Who(a)} — {why} after {clock - j.Since:0}s (it had strayed {j.FromM:0} m{(j.IsOrdered ? ", ordered" : "")})");
            if (a != null && !a.IsDeadOrDowned && a.Group != null && j.Move != null && a.ActiveTask == j.Move)
                try { a.RefreshActiveTask(); } catch { }
        }

        // Install a task: a group pawn takes it through the handoff, a colonist
        // only refreshes when it is idle.
        static void Hand(Agent a, Task t)
        {
            try
            {
                if (a.Group != null && t != null)
                {
                    NpcHandoff.Set(a, t);
                    try { a.RefreshActiveTask(); }
                    finally { NpcHandoff.Clear(a); }
                }
                else if (a.ActiveTask == null || a.ActiveTask is TaskCombatIdle)
                    a.RefreshActiveTask();
            }
            catch { }
        }

        static void Dev(Map map)
        {
            string arg = "raider";
            try { arg = File.ReadAllText(DevFile).Trim(); File.Delete(DevFile); } catch { }
            if (arg.Length == 0) arg = "raider";
            // a unit with somewhere to be straggled to — a lone pawn has none
            var pawns = map.GetSpawnedEntities<Agent>().Where(x => !x.IsDeadOrDowned && x.Group != null && x.Group.Agents.Count(m => !m.IsDeadOrDowned) >= 2).ToList();
            if (arg == "colony")
            {
                // order the living drafted colonists together, the way the order would
                var own = map.GetSpawnedEntities<Human>()
                    .Where(h => h.Faction == FactionDecOf.Player && h.Combat != null && h.Combat.IsDrafted && !h.IsDeadOrDowned)
                    .Cast<Agent>().ToList();
                CombatCoreMod.Log("Regroup (dev): colony ordered — " + (Order(own, null) ?? "started"));
                return;
            }

            Agent a = arg == "raider"
                // the hostile pawn farthest from its nearest threat
                ? pawns.Where(x => Game.SideOf(x) == Side.Hostile)
                    .OrderBy(x => Fight.ThreatsNear(x, 1, 200).Select(e => PlanarM(e.PositionWorld, x.PositionWorld)).DefaultIfEmpty(9999).First())
                    .LastOrDefault()
                : pawns.FirstOrDefault(x => string.Equals(x.ShortNameOrLabel, arg, StringComparison.OrdinalIgnoreCase));
            if (a == null) { CombatCoreMod.Log("Regroup (dev): nobody to send off (" + arg + ")"); return; }

            // send it 30 m off in whichever of eight directions keeps it farthest from the threats
            var pressure = Fight.ThreatsNear(a, 6, 200);
            Vector3 from = a.PositionWorld, best = from;
            double bestScore = double.MinValue;
            for (int i = 0; i < 8; i++)
            {
                double ang = i * Math.PI / 4;
                Vector3 cand = Snap(new Vector3(from.X + (float)(30 * Math.Cos(ang)), from.Y, from.Z + (float)(30 * Math.Sin(ang))));
                var at = ReachableNear(a, cand, 4);
                if (at == null) continue;
                double score = pressure.Count == 0 ? PlanarM(at.Value, from) : pressure.Min(f => PlanarM(f.PositionWorld, at.Value));
                if (score > bestScore) { bestScore = score; best = at.Value; }
            }
            if (bestScore == double.MinValue) { CombatCoreMod.Log("Regroup (dev): " + Who(a) + " has nowhere to stray to"); return; }

            var move = new TaskMove(a, best, false, false);
            if (!move.CanComplete()) { CombatCoreMod.Log("Regroup (dev): " + Who(a) + " can't walk off"); return; }
            if (Of.TryGetValue(a, out Job old)) End(a, old, "dev: sent off", Game.Now() / 100.0);
            Sent[a] = move;
            DevSent++;
            Hand(a, move);
            CombatCoreMod.Log($"Regroup (dev): {Who(a)} ({Game.SideOf(a)}) sent {PlanarM(best, from):0} m off from its group, to stray");
        }

        internal static void Started()
        {
            CombatCoreMod.Log(Off ? "regroup OFF (ashcombatcore.noregroup present)" : "regroup: on");
        }

        internal static string Report()
        {
            return $"regroup{(Off ? " (OFF)" : "")}: strayed and went back {Begun} (on an officer {OnOfficer}, the main body {OnBody}) ordered {Ordered} (to a point {OnPoint}) moves {Moves} re-aimed {Retargets} " +
                $"back with the unit {Gathered} ended [{string.Join(", ", EndWhy.Select(kv => kv.Key + " " + kv.Value))}] active {Of.Count} dev sent off {DevSent} " +
                $"[not: {string.Join(", ", WhyNot.Select(kv => kv.Key + " " + kv.Value))}]";
        }
    }
}
