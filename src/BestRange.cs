using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ascent;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Engine;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;
using AI = Ascent.AI;

namespace AshCombatCore;

/// <summary>
/// Best range: a fighter whose target stands beyond the good band of his gun closes in, a bound
/// of a few tiles at a time, to a spot nearer the share of the range the gun is best at, cover to
/// fire from before a hidden spot before open ground. Who closes is RoleRules' (the role a mod
/// gives, else the tier), how he goes (crawling over open ground or not) too; the band, the step
/// and the score are BestRangeRules'.
///
/// It also keeps the posture of the moves the other behaviours hand out (<see cref="Track"/>):
/// while such a move runs, its walking toil asks for the posture the behaviour chose.
/// </summary>
internal static class BestRange
{
    internal const string Id = "core.bestrange";
    internal static readonly bool Off = File.Exists(Path.Combine(Path.GetTempPath(), "ashcombatcore.norange"));

    internal static long Bounds, Crawled, Kept, Arrived, Rounds, RoundsFromSpot, NoSpot, Tracked, PosturesKept;
    private static readonly Dictionary<string, long> EndWhy = new();
    private static readonly Dictionary<string, long> WhyNot = new();

    private sealed class Job
    {
        public Agent Target;
        public Vector3 Spot, TargetAt;
        public AI.Task Move;
        public PostureType Posture;
        public double Since, Chosen, FromM, ToM, MoveAt;
        public bool There;
    }

    private static readonly Dictionary<Agent, Job> Of = new();
    // The moves whose posture is kept, from this file and the others.
    private static readonly Dictionary<Agent, (AI.Task move, PostureType posture)> Held = new();
    // A spot a man could not get to is not tried again before this clock.
    private static readonly Dictionary<(Agent, Vector3I), double> FailedUntil = new();
    // When each man was last looked at for a bound, so a man with no spot is not scanned each frame.
    private static readonly Dictionary<Agent, double> LookedAt = new();
    private static double _lastTick = double.NegativeInfinity;

    private static void Why(string k) => WhyNot[k] = WhyNot.GetValueOrDefault(k) + 1;

    /// <summary>Keep this move's posture while it runs.</summary>
    internal static void Track(TaskMove move, Agent a, PostureType posture)
    {
        if (Off || move == null || a == null || posture == null) return;
        Held[a] = (move, posture);
        Tracked++;
    }

    /// <summary>A round fired by a man closing in, or one at the spot he closed to.</summary>
    internal static void Launched(Agent shooter)
    {
        if (Off || shooter == null || !Of.TryGetValue(shooter, out var j)) return;
        Rounds++;
        if (j.There) RoundsFromSpot++;
    }

    private static double PlanarM(Vector3 p, Vector3 q)
    {
        double dx = p.X - q.X, dz = p.Z - q.Z;
        return Math.Sqrt((dx * dx) + (dz * dz));
    }

    private static Vector3 Snap(Vector3 w) => w.ToMapSpace().ToWorldSpace();
    private static string Who(Agent a) => a?.ShortNameOrLabel ?? "nobody";
    private static bool IsColonist(Agent a) => a.Group == null;

    private static Weapon Gun(Agent a)
    {
        try
        {
            var w = a.Inventory?.PrimaryWeapon;
            return w?.WeaponDec != null && w.WeaponDec.IsRanged ? w : null;
        }
        catch { return null; }
    }

    private static bool Gone(Agent e) => e == null || !e.IsSpawned || e.IsDeadOrDowned || Surrender.Out(e);

    /// <summary>Why this man is not one to move to a better range now, or null.</summary>
    private static string NotReady(Agent a)
    {
        if (a == null || a.IsDeadOrDowned || !a.IsSpawned || a.Combat == null) return "down";
        if (IsColonist(a) && !a.Combat.IsDrafted) return "not drafted";
        if (!IsColonist(a) && Raids.Leaving(a)) return "its group is leaving";
        if (Wounded.HoldsBack(a) || a.ActiveTask is TaskFlee) return "held back wounded, routing or fleeing";
        if (Withdrawal.Has(a)) return "under the withdraw ladder";
        if (FireDiscipline.Holding(a)) return "holding fire (an ambush stays put)";
        if (Pursuit.Has(a)) return "chasing";
        if (MeleeBreak.Has(a) || CombatMedic.Has(a) || Drag.Has(a) || CoverDowned.Has(a) || GuardPost.Posted(a)
            || Escort.Has(a) || Search.Has(a) || Choke.Has(a) || Flanking.Has(a) || Regroup.Has(a) || Suppressive.Has(a))
            return "on another job";
        if (Fight.LevelOf(a) == SuppressionLevel.Pinned) return "pinned";
        return null;
    }

    /// <summary>Free to move: a colonist idle with no attack ordered, an NPC idle, holding or fighting.</summary>
    private static bool Waiting(Agent a)
    {
        var t = a.ActiveTask;
        if (IsColonist(a)) return a.Combat.AttackTarget == null && (t == null || t is TaskCombatIdle);
        return t == null || t is TaskCombatIdle || t is TaskWatch || t is TaskFight || NpcPosture.IsHeld(a);
    }

    /// <summary>Who the man fights: the one he is shooting at, else the nearest enemy he sees.</summary>
    private static Agent TargetOf(Agent a)
    {
        var t = Targeting.TargetOf(a);
        if (!Gone(t)) return t;
        foreach (var e in Fight.ThreatsNear(a, 3, 80))
        {
            try { if (Fight.SeenNow(a, new List<Agent> { e })) return e; }
            catch { /* not this one */ }
        }
        return null;
    }

    // ----- the decision ---------------------------------------------------------------------

    internal static object Decide(object pawn)
    {
        if (Off || pawn is not Agent a) return null;
        try
        {
            double now = Game.Now() / 100.0;
            // Still walking it, or it was made this very frame and is being handed over.
            if (Of.TryGetValue(a, out var j) && j.Move != null
                && (ReferenceEquals(a.ActiveTask, j.Move) || (!j.Move.HasStarted && j.MoveAt == now))) return j.Move;
            if (LookedAt.TryGetValue(a, out double last) && now - last < 0.5 && now >= last) return null;
            return Bound(a, now);
        }
        catch (Exception e) { CombatCoreMod.Log("best range decide failed: " + e.Message); return null; }
    }

    /// <summary>The next bound for this man, or null with the reason tallied.</summary>
    private static AI.Task Bound(Agent a, double now)
    {
        LookedAt[a] = now;
        if (LookedAt.Count > 300) LookedAt.Clear();
        string no = NotReady(a);
        if (no != null) { Why((IsColonist(a) ? "C " : "N ") + no); return null; }
        if (!Waiting(a)) { Why((IsColonist(a) ? "C busy: " : "N busy: ") + (a.ActiveTask?.GetType().Name ?? "-")); return null; }
        var w = Gun(a);
        if (w == null) { Why("no gun"); return null; }
        var t = TargetOf(a);
        if (t == null) { Why("no enemy in sight"); return null; }
        double range = w.WeaponDec.Range;
        double dist = PlanarM(a.PositionWorld, t.PositionWorld);
        var band = BestRangeRules.BandOf(dist, range);
        Of.TryGetValue(a, out var j);
        if (j != null && !ReferenceEquals(j.Target, t)) { End(a, j, "a new target", now); j = null; }
        if (band != BestRangeRules.Band.TooFar)
        {
            // A man at his spot stays on the job and fires from there; one short of it has the
            // target come to him.
            if (j != null && !j.There) End(a, j, band == BestRangeRules.Band.Good ? "the target came into its band" : "too close for its gun", now);
            Why(band == BestRangeRules.Band.Good ? "in its band" : "too close already");
            return null;
        }
        var role = Roles.Of(a);
        var tier = CombatCoreMod.TrainingOf(a).Tier;
        if (!RoleRules.Closes(role, tier, dist, range))
        { Why(role != FightRole.None ? $"a {role} holds its ground" : "a Recruit stays where it is"); return null; }

        // A spot chosen a moment ago is kept while the target has not moved off.
        if (j != null && ReferenceEquals(j.Target, t) && now - j.Chosen < BestRangeRules.PersistS
            && PlanarM(t.PositionWorld, j.TargetAt) <= 2 && !j.There)
        {
            var again = MoveTo(a, j, j.Spot, j.Posture);
            if (again != null) { Kept++; return again; }
        }

        if (!Pick(a, t, dist, range, now, out var spot, out var kind)) { NoSpot++; Why("no closer spot worth taking"); return null; }
        bool crawl = kind == "open ground" && RoleRules.CrawlsOpen(role, tier);
        var posture = crawl ? PostureTypeOf.Prone : kind == "open ground" ? PostureTypeOf.Standing : PostureTypeOf.Crouching;
        bool fresh = j == null;
        j ??= new Job { Since = now };
        j.Target = t; j.TargetAt = t.PositionWorld; j.Spot = spot; j.Chosen = now; j.There = false;
        j.FromM = dist; j.ToM = PlanarM(spot, t.PositionWorld); j.Posture = posture;
        var move = MoveTo(a, j, spot, posture);
        if (move == null) { if (fresh) Of.Remove(a); return null; }
        Of[a] = j;
        Bounds++;
        if (crawl) Crawled++;
        if (Bounds <= 60)
            CombatCoreMod.Log($"Best range: {Who(a)} ({tier}{(role != FightRole.None ? ", " + role : "")}, {Game.SideOf(a)}) closes on {Who(t)} from {dist:0} m to {j.ToM:0} m " +
                $"(its gun is best at {range * BestRangeRules.GoalShare:0} m of {range:0}) — {kind}{(crawl ? ", crawling" : "")}");
        return move;
    }

    /// <summary>
    /// The best spot within a bound: a good close step, scored by the rules, of the candidates
    /// nearest the goal; false when none of them will do.
    /// </summary>
    private static bool Pick(Agent a, Agent t, double dist, double range, double now, out Vector3 spot, out string kind)
    {
        spot = default; kind = null;
        var here = a.PositionWorld.ToMapSpace();
        double goal = range * BestRangeRules.GoalShare;
        var cands = new List<(Vector3 at, double newM, double walk)>();
        int r = BestRangeRules.StepTiles;
        for (int dx = -r; dx <= r; dx++)
            for (int dz = -r; dz <= r; dz++)
            {
                if (dx * dx + dz * dz > r * r || (dx == 0 && dz == 0)) continue;
                var cell = new Vector3I(here.X + dx, here.Y, here.Z + dz);
                if (FailedUntil.TryGetValue((a, cell), out double until) && now < until && now >= until - BestRangeRules.RetryS) continue;
                var at = cell.ToWorldSpace();
                double newM = PlanarM(at, t.PositionWorld);
                if (!BestRangeRules.GoodCloseStep(dist, newM, range)) continue;
                cands.Add((at, newM, Math.Sqrt(dx * dx + dz * dz)));
            }
        if (cands.Count == 0) return false;
        var watchers = new List<Agent> { t };
        double best = double.NegativeInfinity;
        // The sight checks are dear: only the candidates nearest the goal are looked at.
        foreach (var c in cands.OrderBy(c => Math.Abs(c.newM - goal) + c.walk / 2).Take(24))
        {
            bool seenCrouched = Fight.SeenAt(a, watchers, c.at, PostureTypeOf.Crouching);
            bool seenStanding = seenCrouched || Fight.SeenAt(a, watchers, c.at, PostureTypeOf.Standing);
            bool firing = !seenCrouched && seenStanding;   // down behind it, up to fire over it
            bool hidden = !seenStanding;
            double s = BestRangeRules.Score(firing, hidden, c.newM, goal, c.walk);
            if (s <= best) continue;
            bool reach;
            try { reach = a.PathFinder.IsPathReachable(c.at); } catch { reach = false; }
            if (!reach) { FailedUntil[(a, c.at.ToMapSpace())] = now + BestRangeRules.RetryS; continue; }
            best = s; spot = c.at;
            kind = firing ? "cover to fire from" : hidden ? "a hidden spot" : "open ground";
        }
        if (FailedUntil.Count > 500) FailedUntil.Clear();
        return kind != null;
    }

    private static AI.Task MoveTo(Agent a, Job j, Vector3 spot, PostureType posture)
    {
        var move = new AI.TaskMove(a, Snap(spot), false, false);
        if (!move.CanComplete())
        {
            FailedUntil[(a, spot.ToMapSpace())] = Game.Now() / 100.0 + BestRangeRules.RetryS;
            Why("the bound can't complete");
            return null;
        }
        a.Combat.DesiredPosture = posture;
        Track(move, a, posture);
        j.Move = move;
        j.MoveAt = Game.Now() / 100.0;
        return move;
    }

    // ----- the pass -------------------------------------------------------------------------

    internal static void FrameTick()
    {
        if (Off) return;
        try
        {
            var map = World.Active?.ActiveMap;
            if (map == null) return;
            KeepPostures();
            double now = Game.Now() / 100.0;
            if (now - _lastTick < 0.5 && now >= _lastTick) return;
            _lastTick = now;
            foreach (var kv in Of.ToList()) Step(kv.Key, kv.Value, now);
            Scan(map, now);
        }
        catch (Exception e) { CombatCoreMod.Log("best range tick failed: " + e.Message); }
    }

    /// <summary>Every frame: a kept move's walking toil asks for its posture; a move that has
    /// ended or been replaced is let go.</summary>
    private static void KeepPostures()
    {
        if (Held.Count == 0 || NpcPosture.CurrentToil == null) return;
        foreach (var kv in Held.ToList())
        {
            var a = kv.Key;
            var (move, posture) = kv.Value;
            if (a == null || a.IsDeadOrDowned || !a.IsSpawned || (move.HasStarted && !ReferenceEquals(a.ActiveTask, move)))
            { Held.Remove(a); continue; }
            if (!ReferenceEquals(a.ActiveTask, move)) continue;   // handed, not begun
            if (NpcPosture.CurrentToil.GetValue(move) is ToilMove toil && toil.RequiredPosture != posture)
            {
                toil.RequiredPosture = posture;
                PosturesKept++;
            }
        }
    }

    private static void Step(Agent a, Job j, double now)
    {
        string no = NotReady(a);
        if (no != null && no != "pinned") { End(a, j, no == "down" ? "went down" : no, now); return; }
        if (Gone(j.Target)) { End(a, j, Who(j.Target) + " is down or gone", now); return; }
        bool walking = j.Move != null && ReferenceEquals(a.ActiveTask, j.Move);
        if (!j.There && PlanarM(a.PositionWorld, j.Spot) <= 1.5)
        {
            j.There = true;
            Arrived++;
        }
        if (walking) return;
        if (IsColonist(a) && CoreTasks.PlayersOrder(a)) { End(a, j, "the player's order", now); return; }
        if (j.Move != null && j.Move.HasStarted && !j.There && !walking) j.Move = null;   // dropped on the way
    }

    /// <summary>Men not on a bound who wait with a target too far off get their next bound.</summary>
    private static void Scan(Map map, double now)
    {
        foreach (var a in map.GetSpawnedEntities<Agent>().ToList())
        {
            if (a.IsDeadOrDowned || a.Combat == null || a.Faction == null) continue;
            if (Of.TryGetValue(a, out var j) && j.Move != null && ReferenceEquals(a.ActiveTask, j.Move)) continue;
            if (IsColonist(a) && !a.Combat.IsDrafted) continue;
            if (Gun(a) == null || !Waiting(a)) continue;
            if (LookedAt.TryGetValue(a, out double last) && now - last < 1 && now >= last) continue;
            var move = Bound(a, now);
            if (move != null) Hand(a, move);
        }
    }

    private static void End(Agent a, Job j, string why, double clock)
    {
        Of.Remove(a);
        string key = why.EndsWith(" is down or gone") ? "the target down or gone" : why;
        EndWhy[key] = EndWhy.GetValueOrDefault(key) + 1;
        if (EndWhy.Values.Sum() <= 60)
            CombatCoreMod.Log($"Best range: {Who(a)} — {why} after {clock - j.Since:0}s (closed from {j.FromM:0} m{(j.There ? $", at {j.ToM:0} m" : "")})");
    }

    private static void Hand(Agent a, AI.Task t)
    {
        try
        {
            if (a.Group != null && t != null)
            {
                NpcHandoff.Set(a, t);
                try { a.RefreshActiveTask(); }
                finally { NpcHandoff.Clear(a); }
            }
            else if (a.ActiveTask == null || a.ActiveTask is TaskCombatIdle || CoreTasks.Issued(a.ActiveTask))
                a.RefreshActiveTask();
        }
        catch { /* none this frame */ }
    }

    internal static string Report() =>
        $"best range{(Off ? " (OFF)" : "")}: bounds {Bounds} (crawled {Crawled}, kept a spot {Kept}) reached the spot {Arrived} no spot {NoSpot} rounds on a bound {Rounds} (from the spot {RoundsFromSpot}) " +
        $"ended [{string.Join(", ", EndWhy.Select(kv => kv.Key + " " + kv.Value))}] closing now {Of.Count}; postures kept on moves {PosturesKept} of {Tracked} tracked " +
        $"[not: {string.Join(", ", WhyNot.OrderByDescending(kv => kv.Value).Take(10).Select(kv => kv.Key + " " + kv.Value))}]";
}
