using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ascent;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Maps.Pathfinder;
using Ascent.Worlds;
using Godot;

namespace AshCombatCore
{
    /// Put the downed into cover.
    ///
    /// A friend who is free goes to a downed man whom an enemy can see, takes hold of him, and hauls him
    /// to a nearby tile that is hidden from every enemy. While he walks, the body is set down just behind
    /// him, step by step. Training decides how far a man will go for a body, and a Recruit does not go.
    /// One man drags one man.
    internal static class Drag
    {
        internal const string Id = "core.drag";
        private static readonly string DevFile = Path.Combine(Path.GetTempPath(), "ashcombatcore.dragdev");

        /// true when dragging is switched off.
        internal static readonly bool Off =
            File.Exists(Path.Combine(Path.GetTempPath(), "ashcombatcore.nodrag"));

        private sealed class Job
        {
            public Agent Body;
            public Vector3 To;                 // the hidden tile the body is to be put on
            public double Since;                // when he went to the body
            public double HaulSince;            // when he took hold
            public double DragM;                // how far the body first had to come
            public Task Move;                   // what we handed the dragger
            public Task Took;                   // the order he was on when he was picked
            public bool Hauling;
            public Vector3I Tile;               // the map tile the dragger was last on
            public Vector3I Trail;              // the tile before that, for a spot the body cannot be set on
            public int Steps;
        }

        private static readonly Dictionary<Agent, Job> Of = new Dictionary<Agent, Job>();
        private static readonly Dictionary<Agent, Agent> DraggerOf = new Dictionary<Agent, Agent>();
        private static readonly Dictionary<Agent, double> TriedAt = new Dictionary<Agent, double>();
        private static readonly Dictionary<Agent, bool> Noted = new Dictionary<Agent, bool>();
        // Counters for the `drag` report.
        internal static long Exposed;      // down while an enemy can see them
        internal static long LyingHidden;  // down out of every enemy's sight
        internal static long NoTile;
        internal static long Drags;          // a dragger set on a body
        internal static long Hauls;
        internal static long Saved;
        internal static long BodySteps;      // the body was moved along
        internal static long HeldShots;      // a hauling dragger's attack was aborted
        internal static long StillSeen;      // set down where an enemy still sees it
        private static readonly Dictionary<string, long> EndWhy = new Dictionary<string, long>();
        private static readonly Dictionary<string, long> WhyNot = new Dictionary<string, long>();
        private static double _lastTick = double.NegativeInfinity;

        private static void Why(string k) => WhyNot[k] = WhyNot.GetValueOrDefault(k) + 1;

        internal static bool Has(Agent a) => !Off && a != null && Of.ContainsKey(a);

        internal static bool Dragging(Agent body) =>
            !Off && body != null && DraggerOf.TryGetValue(body, out Agent a) && a != null && Of.ContainsKey(a);

        internal static bool Hauling(Agent a) =>
            !Off && a != null && Of.TryGetValue(a, out Job j) && j.Hauling;

        // ----------------------------------------------------------------------
        // Geometry.

        private static double PlanarM(Vector3 p, Vector3 q)
        {
            double dx = p.X - q.X, dz = p.Z - q.Z; return Math.Sqrt(dx * dx + dz * dz);
        }

        private static Pos P(Vector3 v) => new Pos(v.X, v.Y, v.Z);

        /// The world point of the map tile this point lies on.
        private static Vector3 Snap(Vector3 w) => w.ToMapSpace().ToWorldSpace();

        private static string Who(Agent a) => a?.ShortNameOrLabel ?? "nobody";

        private static bool IsColonist(Agent a) => a.Group == null;

        /// Whether he is still on the move we handed him.
        private static bool OnMove(Agent a, Job j) => j.Move != null && a.ActiveTask == j.Move;

        /// A colonist on a task that is neither ours nor the one he was on when he was picked: the player
        /// has given him an order.
        private static bool PlayersOrder(Agent a, Job j) =>
            IsColonist(a) && a.ActiveTask != null && !(a.ActiveTask is TaskCombatIdle) &&
            !OnMove(a, j) && !ReferenceEquals(a.ActiveTask, j.Took);

        private static bool DownedNotDead(Agent d)
        {
            try { return d != null && d.IsSpawned && d.Health != null && d.Health.IsDowned && !d.Health.IsDead; }
            catch { return false; }
        }

        // ----------------------------------------------------------------------
        // Who needs pulling out, where to, and who goes.

        private static List<Agent> Threats(Agent body) => Fight.ThreatsNear(body, 8, 40);

        private static bool SeenNow(Agent body, List<Agent> threats)
        {
            try { return Fight.SeenNow(body, threats); } catch { return true; }
        }

        private static string NotReady(Agent a, Agent body, out bool ends)
        {
            ends = true;
            if (a == null || a.IsDeadOrDowned || !a.IsSpawned || a.Combat == null) return "down";
            if (IsColonist(a) && !a.Combat.IsDrafted) return "not drafted";
            if (!IsColonist(a) && Raids.Leaving(a)) return "its group is leaving";
            if (Surrender.Out(a)) return "surrendered";
            if (Wounded.HoldsBack(a)) return "held back wounded or routing";
            if (MeleeBreak.Has(a)) return "in a melee";
            if (Withdrawal.Has(a))
                return Withdrawal.InAdvance(a) ? "advancing (a charge or a bound forward)" : "withdrawing";

            // Holding fire comes before chasing and being pinned.
            if (FireDiscipline.Holding(a)) return "holding fire (an ambush stays put)";

            if (Pursuit.Has(a)) return "chasing";
            if (Fight.LevelOf(a) == SuppressionLevel.Pinned) return "pinned";
            ends = false;
            if (CoverDowned.Has(a) && CoverDowned.FriendOf(a) != body) return "guarding another friend";
            if (CombatMedic.Has(a) && CombatMedic.PatientOf(a) != body) return "a medic at work";
            return null;
        }

        /// The task a dragging pawn should be on: his own move while he is still on it, else the walk to
        /// the body or the haul. Without either, a squad man keeps his held posture; null lets the pawn's
        /// AI decide.
        internal static object Decide(object pawn)
        {
            if (Off || !(pawn is Agent a) || !Of.TryGetValue(a, out Job j)) return null;
            try
            {
                var busy = a.ActiveTask;
                if (OnMove(a, j)) return j.Move;
                if (PlayersOrder(a, j)) { Why("C busy: " + busy.GetType().Name); return null; }
                var to = j.Hauling ? HaulMove(a, j) : ToBody(a, j);
                if (to != null) return to;
                if (IsColonist(a)) return null;
                // No move to give: a squad man stays on his held posture.
                if (NpcPosture.IsHeld(a)) return busy;
                return NpcPosture.HoldTask(a);
            }
            catch (Exception e)
            {
                CombatCoreMod.Log("drag decide failed: " + e.Message);
                return null;
            }
        }

        /// Every frame: the body follows each hauling dragger, and his attacks are aborted. At a slower
        /// rate the jobs are stepped and new drags assigned.
        internal static void FrameTick()
        {
            if (Off) return;
            try
            {
                var map = World.Active?.ActiveMap;
                if (map == null) return;

                foreach (var kv in Of)
                {
                    var a = kv.Key;
                    var j = kv.Value;
                    if (a == null || a.IsDeadOrDowned || !j.Hauling) continue;
                    Follow(a, j);
                    if (a.Attack != null && a.Attack.IsAttacking && !a.Attack.IsFinished)
                    {
                        a.Attack.AbortAttack();
                        HeldShots++;
                    }
                }

                double clock = Game.Now() / 100.0;
                if (clock - _lastTick < 0.25 && clock >= _lastTick) return;
                _lastTick = clock;

                if (DevFiles.Exists(DevFile)) Dev(map, clock);

                foreach (var r in Of.ToList()) Step(r.Key, r.Value, clock);
                Assign(map, clock, null, null);
            }
            catch (Exception e)
            {
                CombatCoreMod.Log("drag tick failed: " + e.Message);
            }
        }

        private static void Follow(Agent a, Job j)
        {
            if (!DownedNotDead(j.Body)) return;
            var my = a.PositionWorld;
            var body = j.Body.PositionWorld;
            var tile = my.ToMapSpace();
            double bdx = my.X - body.X, bdz = my.Z - body.Z;
            double bd = Math.Sqrt(bdx * bdx + bdz * bdz);
            if (tile != j.Tile)
            {
                j.Trail = j.Tile;
                j.Tile = tile;
                j.Steps++;
            }
            if (bd <= 0.9) return;
            // The body is set down 0.9 m behind the dragger, or on the tile he just left when that spot
            // is not walkable.
            var carry = new Vector3((float)(my.X - bdx / bd * 0.9), my.Y, (float)(my.Z - bdz / bd * 0.9));
            if (!Walkable(a.Map, carry.ToMapSpace())) carry = j.Trail.ToWorldSpace();
            try { j.Body.MoveTo(carry); BodySteps++; } catch { }
        }

        /// Whether the tile is not impassable on the map's traversable layer.
        private static bool Walkable(Map map, Vector3I t)
        {
            try
            {
                var layer = map.MapDataCache.GetTraversableTileTypeLayer();
                return !ReferenceEquals(layer.GetData(t, null), TraversableTypeDecOf.Impassable);
            }
            catch { return false; }
        }

        /// Find a friend able to go for each downed body an enemy can see: ready, in reach for his
        /// training, with a way to the body, and a hidden tile he can reach. One drag per dragger; a
        /// body without an answer is not asked about again for a while.
        private static void Assign(Map map, double clock, Agent only, Agent by)
        {
            var pool = map.GetSpawnedEntities<Agent>().ToList();
            var downed = only != null ? new List<Agent> { only } : pool;
            foreach (var body in downed)
            {
                if (!DownedNotDead(body) || body.Faction == null || Dragging(body)) continue;
                if (only == null && CombatMedic.BeingTreated(body))
                {
                    // A man being treated stays where he is until the medic is done.
                    Why("being treated — the bleeding first");
                    continue;
                }
                // A dev request for one body skips the retry gate.
                if (only == null && TriedAt.TryGetValue(body, out double tried) && clock - tried < 6 && clock >= tried)
                    continue;
                var threats = Threats(body);
                if (threats.Count == 0)
                {
                    if (only != null) CombatCoreMod.Log("Drag (dev): no enemy near " + Who(body));
                    continue;
                }
                bool seen = SeenNow(body, threats);

                // Announced only when a body comes into or goes out of sight.
                if (!Noted.TryGetValue(body, out var wasSeen) || wasSeen != seen)
                {
                    Noted[body] = seen;
                    if (seen) Exposed++; else LyingHidden++;
                    CombatCoreMod.Log("Drag: " + Who(body) + " (" + Game.SideOf(body) + ") down " +
                        PlanarM(threats[0].PositionWorld, body.PositionWorld).ToString("0") + " m from " +
                        Who(threats[0]) + " — " + (seen
                            ? "in sight of " + threats.Count(e => Sees(e, body)) + " of " + threats.Count + " enemies"
                            : "out of every enemy's sight: stays where it is"));
                }
                if (!seen && only == null) continue;

                var threat = threats[0];
                Agent dragger = by;
                double dragm = by != null ? PlanarM(by.PositionWorld, body.PositionWorld) : double.MaxValue;
                var tier = by != null ? CombatCoreMod.TrainingOf(by).Tier : TrainingTier.Drilled;
                if (by == null)
                    foreach (var c in pool)
                    {
                        if (ReferenceEquals(c, body) || c.Faction != body.Faction || c.IsDeadOrDowned ||
                            Of.ContainsKey(c)) continue;
                        double cd = PlanarM(c.PositionWorld, body.PositionWorld);
                        if (cd > 15 || cd >= dragm) continue;
                        string why = NotReady(c, body, out bool ends);
                        if (why != null) { Why((IsColonist(c) ? "C " : "N ") + why); continue; }
                        // A colonist busy with other work keeps it, unless he is guarding or treating someone.
                        if (IsColonist(c) && c.ActiveTask != null && !(c.ActiveTask is TaskCombatIdle) &&
                            !CoverDowned.Has(c) && !CombatMedic.Has(c))
                        { Why("C busy: " + c.ActiveTask.GetType().Name); continue; }
                        // Training decides how far he will go for a body.
                        var ctier = CombatCoreMod.TrainingOf(c).Tier;
                        if (!DragRules.Answers(ctier, cd))
                        { Why(ctier == TrainingTier.Recruit ? "a Recruit" : "too far for its training"); continue; }
                        try { if (!c.PathFinder.IsPathReachable(body.PositionWorld, PathEndBehavior.BuildingAdjacent)) { Why("no way to the body"); continue; } }
                        catch { Why("no way to the body"); continue; }
                        dragger = c; dragm = cd; tier = ctier;
                    }
                if (dragger == null) { TriedAt[body] = clock; continue; }

                var tiles = Fight.CoverCandidatesNear(dragger, threats, 6, body.PositionWorld);
                var hidden = tiles.Where(c => c.HiddenCrouched).Select(c => c.At).ToList();
                int best = DragRules.Best(P(body.PositionWorld), P(threat.PositionWorld), true, hidden);
                if (best < 0)
                {
                    NoTile++;
                    TriedAt[body] = clock;
                    if (NoTile <= 20 || only != null)
                        CombatCoreMod.Log("Drag: " + Who(body) + " (" + Game.SideOf(body) + ") lies in " +
                            Who(threat) + "'s sight — no hidden tile within 8 m (" + hidden.Count + " tile(s) round it hide a crouching man, " +
                            tiles.Count + " a man lying flat)");
                    continue;
                }
                var to = Snap(new Vector3((float)hidden[best].X, (float)hidden[best].Y, (float)hidden[best].Z));
                try
                {
                    if (!dragger.PathFinder.IsPathReachable(to, PathEndBehavior.Default))
                    { Why("no way to the tile"); TriedAt[body] = clock; continue; }
                }
                catch { Why("no way to the tile"); TriedAt[body] = clock; continue; }

                // Free the dragger and the body of any guard or medic job.
                if (CoverDowned.Has(dragger)) CoverDowned.Release(dragger, "drags them to cover");
                CombatMedic.ReleasePatient(body, "the patient is dragged to cover");

                var job = new Job
                {
                    Body = body,
                    To = to,
                    Since = clock,
                    DragM = PlanarM(body.PositionWorld, to),
                    Took = dragger.ActiveTask is TaskCombatIdle ? null : dragger.ActiveTask,
                };
                Of[dragger] = job;
                DraggerOf[body] = dragger;
                Drags++;
                CombatCoreMod.Log("Drag: " + Who(dragger) + " (" + tier + ", " + Game.SideOf(dragger) +
                    ") goes to drag " + Who(body) + ", down " + dragm.ToString("0") + " m away in " +
                    Who(threat) + "'s sight (" + PlanarM(threat.PositionWorld, body.PositionWorld).ToString("0") +
                    " m), to a hidden tile " + job.DragM.ToString("0.0") + " m off" + (only != null ? " (dev)" : ""));

                var move = ToBody(dragger, job);
                if (move == null)
                {
                    End(dragger, job, "no way to the body", clock);
                    continue;
                }
                Hand(dragger, move, job.Took != null);
            }
        }

        private static void Step(Agent a, Job j, double clock)
        {
            var body = j.Body;
            bool dead = false;
            try { dead = body != null && body.Health != null && body.Health.IsDead; } catch { }
            if (dead || body == null || !body.IsSpawned)
            {
                End(a, j, dead ? "the friend died" : "the friend is gone", clock);
                return;
            }
            if (!body.Health.IsDowned) { End(a, j, "the friend is back up", clock); return; }

            bool ends;
            string stop = NotReady(a, body, out ends);
            if (stop != null && ends)
            {
                End(a, j, stop == "down" ? "went down itself" : stop, clock);
                return;
            }
            bool onMove = OnMove(a, j);
            if (PlayersOrder(a, j)) { End(a, j, "the player's order", clock); return; }

            if (!j.Hauling)
            {
                if (clock - j.Since > 25)
                { End(a, j, "couldn't get to the body", clock); return; }
                if (PlanarM(a.PositionWorld, body.PositionWorld) <= 1.8)
                {
                    j.Hauling = true;
                    j.HaulSince = clock;
                    j.Tile = j.Trail = a.PositionWorld.ToMapSpace();
                    Hauls++;
                    if (onMove)
                        try { a.Tasks.Clear(); } catch { }   // taking hold — his walk is over
                    var haul = HaulMove(a, j);
                    if (haul == null) { End(a, j, "no way to the tile", clock); return; }
                    Hand(a, haul, true);
                }
                else if (!onMove)
                {
                    // Not on our move: hand him the walk again.
                    var move = ToBody(a, j);
                    if (move != null) Hand(a, move);
                }
                return;
            }

            // Hauling: Follow moves the body; here he arrives, gets stuck, or is handed the haul again.
            if (PlanarM(a.PositionWorld, j.To) <= 0.9 ||
                (!onMove && j.Move != null && j.Move.HasStarted &&
                 PlanarM(a.PositionWorld, j.To) <= 1.6))
            {
                try { body.MoveTo(j.To); BodySteps++; } catch { }
                bool still = SeenNow(body, Threats(body));
                // A body still in sight counts as saved too; it can be fetched again later.
                if (still) StillSeen++;
                Saved++;
                End(a, j, still ? "in the tile picked — an enemy still sees it" : "in cover",
                    clock, j.DragM.ToString("0.0") + " m in " + (clock - j.HaulSince).ToString("0") +
                    "s, " + j.Steps + " step(s)");
                return;
            }
            if (DragRules.Stuck(j.DragM, clock - j.HaulSince))
            { End(a, j, "took too long — let go", clock); return; }
            if (!onMove)
            {
                var haul = HaulMove(a, j);
                if (haul != null) Hand(a, haul);
            }
        }

        private static void End(Agent a, Job j, string why, double clock, string detail = null)
        {
            Of.Remove(a);
            if (j.Body != null && DraggerOf.TryGetValue(j.Body, out Agent one) && ReferenceEquals(one, a))
                DraggerOf.Remove(j.Body);
            // A body not brought into cover waits out the retry gate before it is tried again.
            if (j.Body != null && why != "in cover") TriedAt[j.Body] = clock;
            EndWhy[why] = EndWhy.GetValueOrDefault(why) + 1;
            CombatCoreMod.Log("Drag: " + Who(a) + " lets go of " + Who(j.Body) + " after " +
                (clock - j.Since).ToString("0") + "s: " + why + (detail != null ? " (" + detail + ")" : ""));
            if (a == null || a.IsDeadOrDowned) return;
            if (a.Group != null && NpcPosture.IsHeld(a))
            { try { a.RefreshActiveTask(); } catch { } }     // back to the squad's order
            else if (OnMove(a, j))
            { try { a.Tasks.Clear(); a.RefreshActiveTask(); } catch { } }   // own move: clear it, pawn AI decides
        }

        /// Put a squad man on the task through the handoff; anyone else has his AI decide again, when
        /// forced or when he is idle.
        private static void Hand(Agent a, Task t, bool force = false)
        {
            try
            {
                if (a.Group != null && t != null)
                {
                    NpcHandoff.Set(a, t);
                    a.RefreshActiveTask();
                    NpcHandoff.Clear(a);
                }
                else if (force || a.ActiveTask == null || a.ActiveTask is TaskCombatIdle)
                    a.RefreshActiveTask();
            }
            catch { }
        }

        private static Task ToBody(Agent a, Job j)
        {
            var body = j.Body.PositionWorld;
            double dx = j.To.X - body.X, dz = j.To.Z - body.Z;
            double len = Math.Sqrt(dx * dx + dz * dz);
            var at = len < 1e-6 ? body
                   : new Vector3((float)(body.X + dx / len), body.Y, (float)(body.Z + dz / len));
            // The spot on the side of the body towards the hidden tile, snapped to a tile, then the ring
            // round it: the first one the pathfinder reaches, within touching distance of the body but
            // off its own tile.
            Vector3? head = null;
            foreach (int ring in new[] { 0, 1 })
            {
                foreach (var o in ring == 0
                             ? new[] { (0, 0) }
                             : new[] { (ring, 0), (-ring, 0), (0, ring), (0, -ring), (ring, ring), (-ring, -ring), (ring, -ring), (-ring, ring) })
                {
                    var pos = Snap(new Vector3(at.X + o.Item1, at.Y, at.Z + o.Item2));
                    if (PlanarM(pos, body) > 1.6 || PlanarM(pos, body) < 0.5) continue;   // within touching, off the body's own tile
                    try { if (a.PathFinder.IsPathReachable(pos, PathEndBehavior.Default)) { head = pos; break; } }
                    catch { }
                }
                if (head != null) break;
            }
            if (head == null) { Why("no way to the body"); return null; }
            var move = new TaskMove(a, head.Value, moveExactTile: false, isHauling: false);
            if (!move.CanComplete()) { Why("no way to the body"); return null; }
            a.Combat.DesiredPosture = PostureTypeOf.Crouching;
            j.Move = move;
            return move;
        }

        private static Task HaulMove(Agent a, Job j)
        {
            var move = new TaskMove(a, j.To, moveExactTile: true, isHauling: false);
            if (!move.CanComplete()) { Why("no way to the tile"); return null; }
            a.Combat.DesiredPosture = PostureTypeOf.Crouching;
            j.Move = move;
            return move;
        }

        /// Whether this enemy has a line of sight to the body.
        private static bool Sees(Agent who, Agent body)
        {
            try
            {
                var at = default(Vector3);
                return LineOfSight.IsVisibleTo(who, body, body.Map, ref at, false);
            }
            catch { return false; }
        }

        /// The dev request in the dev file: `<downed> [<dragger>]`, names split on spaces.
        private static void Dev(Map map, double clock)
        {
            string line = "";
            try { line = File.ReadAllText(DevFile).Trim(); File.Delete(DevFile); } catch { }
            var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var all = map.GetSpawnedEntities<Agent>().ToList();
            Agent Named(string n) =>
                all.FirstOrDefault(x => string.Equals(x.ShortNameOrLabel, n, StringComparison.OrdinalIgnoreCase));
            var body = words.Length > 0 ? Named(words[0]) : all.FirstOrDefault(DownedNotDead);
            var dragger = words.Length > 1 ? Named(words[1]) : null;
            if (body == null || !DownedNotDead(body)) { CombatCoreMod.Log("Drag (dev): no downed pawn '" + line + "'"); return; }
            if (words.Length > 1 && dragger == null) { CombatCoreMod.Log("Drag (dev): no dragger " + words[1]); return; }
            if (dragger != null && Of.ContainsKey(dragger)) { CombatCoreMod.Log("Drag (dev): " + Who(dragger) + " is already dragging"); return; }
            TriedAt.Remove(body);
            Assign(map, clock, body, dragger);               // no dragger named: the nearest ready friend goes
            if (!Dragging(body))
                CombatCoreMod.Log("Drag (dev): nobody drags " + Who(body) + " [" +
                    string.Join(", ", WhyNot.OrderByDescending(kv => kv.Value).Take(6).Select(kv => kv.Key + " " + kv.Value)) + "]");
        }

        /// The `drag` dev verb's line.
        internal static string Report() =>
            "drag to safety" + (Off ? " (OFF)" : "") + ": downed in a fight: in an enemy's sight " + Exposed +
            " out of sight " + LyingHidden + "; no hidden tile " + NoTile + " drags " + Drags + " hauls " + Hauls +
            " into cover " + Saved + " (still seen there " + StillSeen + ") body moves " + BodySteps +
            " shots held while hauling " + HeldShots + " ended [" +
            string.Join(", ", EndWhy.Select(kv => kv.Key + " " + kv.Value)) + "] dragging now " + Of.Count +
            " [" + (WhyNot.Count == 0
                ? "never asked"
                : string.Join(", ", WhyNot.OrderByDescending(kv => kv.Value).Take(10).Select(kv => kv.Key + " " + kv.Value))) + "]";
    }
}
