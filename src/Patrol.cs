/*
 * Keeps units walking looped rounds of points, pausing to watch at each point, halting when
 * contact appears and resuming after a quiet spell. Rounds come from two sources: Order puts
 * drafted colonists on a route given as flat x,y,z numbers, and PostSentries sends some members of
 * each camp group round a ring about their camp. All rounds live in the shared Of map keyed by
 * unit. FrameTick posts sentries and then steps every round, which ends it, flags contact, resumes
 * it or hands the unit its next leg. Decide answers with the round's current task, building legs
 * through Leg.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;

namespace AshCombatCore;

internal static class Patrol
{
    internal const string Id = "core.patrol";
    /// <summary>
    /// Read once, from a marker file in the temp folder; most entry points return early when it is
    /// set, though StandDown does not check it.
    /// </summary>
    internal static readonly bool Off = File.Exists(Path.Combine(Path.GetTempPath(), "ashcombatcore.nopatrol"));
    private static readonly string DevFile = Path.Combine(Path.GetTempPath(), "ashcombatcore.patroldev");
    /// <summary>
    /// Counts looks found replaced at their point; only the first 20 are traced to the log.
    /// </summary>
    private static long LookLost;
    /// <summary>
    /// Negative infinity lets the first FrameTick through the half-second throttle.
    /// </summary>
    private static double _lastTick = double.NegativeInfinity;

    /// <summary>
    /// Running totals for Report; nothing in this class resets them.
    /// </summary>
    internal static long Routes, Sentries, Legs, Reached, Spotted, Resumed, Ordered, Ended;

    // Why rounds ended, counted per reason for the report.
    private static readonly Dictionary<string, long> EndWhy = new();

    // The units on a round, each with its own round.
    private static readonly Dictionary<Agent, Round> Of = new();
    /// <summary>
    /// One unit's round: Next indexes Points and wraps through PatrolRules.Next, while Move and
    /// Look hold the task the round last gave so later calls can tell its own task from anyone
    /// else's.
    /// </summary>
    private sealed class Round
    {
        public List<Vector3> Points;
        public int Next;
        public Ascent.AI.Task Move;         // the unit's own TaskMove toward Points[Next]; recreated per leg
        public Ascent.AI.Task Look;         // its pause at a point
        /// <summary>
        /// On the same clock as everywhere here, Game.Now() / 100; the pause holds while the clock
        /// is below this.
        /// </summary>
        public double LookUntil = double.NegativeInfinity;
        public double Since;
        public bool InContact;
        /// <summary>
        /// Refreshed on every tick with contact; the round resumes only once ResumeQuietS has
        /// passed since it.
        /// </summary>
        public double LastContact = double.NegativeInfinity;
        public bool Ordered;                // by a command, not posted on sentry
        public AgentGroup Camp;             // the camp whose ring this walks, when a sentry
    }

    /// Whether this unit is walking one of our rounds and not in contact.
    internal static bool Walking(Agent a)
    {
        if (Off || a == null) return false;
        return Of.TryGetValue(a, out var r) && !r.InContact;
    }

    internal static bool Has(Agent a) => !Off && a != null && Of.ContainsKey(a);

    /// <summary>
    /// Distance in the X-Z plane, ignoring height: from (0,5,0) to (3,0,4) it is 5.
    /// </summary>
    private static double PlanarM(Vector3 p, Vector3 q)
    {
        double dx = p.X - q.X, dz = p.Z - q.Z;
        return Math.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>
    /// A round trip through map space, landing the point on a cell's world position.
    /// </summary>
    private static Vector3 Snap(Vector3 w) => w.ToMapSpace().ToWorldSpace();

    private static string Who(Agent a) => a?.ShortNameOrLabel ?? "nobody";

    /// <summary>
    /// Any unit with no group is treated as a colonist here.
    /// </summary>
    private static bool IsColonist(Agent a) => a.Group == null;

    /// The nearest cell the unit can reach, ring by ring out to maxR cells from the wanted point.
    private static Vector3? ReachableNear(Agent a, Vector3 w, int maxR)
    {
        // Ring r tries only eight cells, on the axes and diagonals at distance r, so maxR 3 checks
        // at most 25 cells; a pathfinder exception counts as unreachable.
        for (int r = 0; r <= maxR; r++)
        {
            var ring = r == 0
                ? new[] { (0, 0) }
                : new[] { (r, 0), (-r, 0), (0, r), (0, -r), (r, r), (-r, -r), (r, -r), (-r, r) };
            foreach (var (dx, dz) in ring)
            {
                var c = Snap(new Vector3(w.X + dx, w.Y, w.Z + dz));
                try { if (a.PathFinder.IsPathReachable(c)) return c; } catch { }
            }
        }
        return null;
    }

    internal static string? Order(object pawns, double[] points)
    {
        if (Off) return "patrol is off";
        List<Agent> all;
        // Takes a single unit or any sequence; non-units are dropped, and any other object gives
        // an empty list.
        all = pawns as Agent != null ? new List<Agent> { (Agent)pawns } : (pawns as System.Collections.IEnumerable)?.OfType<Agent>().ToList() ?? new List<Agent>();
        var list = all.Where(a => a != null && !a.IsDeadOrDowned && IsColonist(a) && a.Combat != null && a.Combat.IsDrafted).ToList();
        if (list.Count == 0) return "no drafted colonist to patrol";
        // Points come as x,y,z triples, so under six numbers cannot make two points; a trailing
        // one or two numbers are ignored by the loop below.
        if (points == null || points.Length < 6) return "a route needs two points or more";
        double now = Game.Now() / 100.0;
        int idx = 0;
        foreach (var a in list)
        {
            var ws = new List<Vector3>();
            // Each point is moved to a cell this colonist can reach within three rings, and
            // unreachable ones are dropped, so colonists can end up with different point lists.
            for (int i = 0; i + 2 < points.Length; i += 3)
            {
                var wx = ReachableNear(a, new Vector3((float)points[i], (float)points[i + 1], (float)points[i + 2]), 3);
                if (wx != null) ws.Add(wx.Value);
            }
            // A colonist who reaches fewer than two points is skipped and takes no start slot.
            if (ws.Count < 2) continue;
            Escort.EndFor(a);
            Search.EndFor(a);
            // An existing round is replaced. StartIndex gets the slot among list.Count colonists,
            // so different colonists can start at different points.
            Of[a] = new Round { Points = ws, Next = PatrolRules.StartIndex(idx++, list.Count, ws.Count), Since = now, Ordered = true };
            // Only a task the core did not issue is refreshed here, before Hand puts the unit on
            // its leg.
            try { if (a.ActiveTask != null && !CoreTasks.Issued(a.ActiveTask)) a.RefreshActiveTask(); } catch { }
            Hand(a, Of[a]);
        }
        // idx counts the colonists actually given a round.
        if (idx == 0) return "nobody can reach two points of that route";
        Ordered++; Routes++;
        CombatCoreMod.Log($"Patrol: ordered by a mod — {idx} colonist(s) on a {list.Where(Of.ContainsKey).Select(x => Of[x].Points.Count).First()}-point round");
        return null;
    }

    /// The given colonists stop walking their rounds.
    internal static void StandDown(object pawns)
    {
        // Ends only units that have a round; others in the list are ignored.
        List<Agent> list = pawns as Agent != null ? new List<Agent> { (Agent)pawns } : (pawns as System.Collections.IEnumerable)?.OfType<Agent>().ToList() ?? new List<Agent>();
        foreach (var a in list.Where(x => x != null && Of.ContainsKey(x)))
            End(a, "stood down by a mod");
    }

    /// The task a unit on a round should run now, or null when the round has nothing to say.
    internal static object? Decide(object pawn)
    {
        // Null leaves the choice to the caller: no round, contact, or the round is off.
        if (Off || pawn == null || pawn is not Agent a || !Of.TryGetValue(a, out var r) || r.InContact) return null;
        try
        {
            // A player's order that is not the round's own move or look wins; Step then ends the
            // round.
            if (IsColonist(a) && CoreTasks.PlayersOrder(a) && !Ours(a, r)) return null;
            double clock = Game.Now() / 100.0;
            // The live move, or a look still in time, is returned as it is rather than rebuilt.
            if (r.Move != null && a.ActiveTask == r.Move) return r.Move;
            if (r.Look != null && a.ActiveTask == r.Look && clock < r.LookUntil) return r.Look;
            return Leg(a, r);
        }
        catch (Exception e) { CombatCoreMod.Log("patrol decide failed: " + e.Message); return null; }
    }

    private static bool Ours(Agent a, Round r) => (r.Move != null && a.ActiveTask == r.Move) || (r.Look != null && a.ActiveTask == r.Look);

    /// <summary>
    /// Within ReachedM of the point, the unit first gets a look and keeps it until LookUntil, then
    /// Next advances and a move to the next point is built. An unreachable point is skipped by
    /// advancing Next and returning null, so the following call tries the point after it.
    /// </summary>
    private static Ascent.AI.Task? Leg(Agent a, Round r)
    {
        double clock = Game.Now() / 100.0;
        var pt = r.Points[r.Next];
        if (PlanarM(a.PositionWorld, pt) <= PatrolRules.ReachedM)
        {
            // A look starts when there is none or the unit is doing something else; each restart
            // counts as another point reached.
            if (r.Look == null || a.ActiveTask != r.Look)
            {
                if (r.Look != null)
                {
                    if (++LookLost <= 20) CombatCoreMod.Log($"Patrol (trace): {Who(a)} at its point, its look replaced by {a.ActiveTask?.GetType().Name ?? "nothing"}");
                }
                Reached++;
                r.Look = new Ascent.AI.TaskWatch(a, new List<Direction> { Direction.South, Direction.East, Direction.North, Direction.West });
                r.LookUntil = clock + PatrolRules.PauseS;
                return r.Look;
            }
            if (clock < r.LookUntil) return r.Look;                 // still watching the point out
            r.Next = PatrolRules.Next(r.Next, r.Points.Count);
            pt = r.Points[r.Next];
        }
        var task = new Ascent.AI.TaskMove(a, pt, true, false);
        if (!task.CanComplete())
        {
            r.Next = PatrolRules.Next(r.Next, r.Points.Count);
            return null;
        }
        r.Move = task;
        // Clearing Look stops a finished pause from being taken for the current task.
        r.Look = null;
        Legs++;
        if (Legs <= 40) CombatCoreMod.Log($"Patrol: {Who(a)} walks to point {r.Next + 1} of {r.Points.Count}, {PlanarM(a.PositionWorld, pt):0} m");
        return r.Move;
    }

    /// Puts a unit onto its next leg: a grouped unit through the NPC handoff, a lone one through its own refresh.
    private static void Hand(Agent a, Round r)
    {
        try
        {
            if (a.Group != null)
            {
                var leg = Leg(a, r);
                if (leg == null) return;
                NpcHandoff.Set(a, leg);
                try { a.RefreshActiveTask(); }
                finally { NpcHandoff.Clear(a); }
            }
            else if (a.ActiveTask == null || a.ActiveTask is Ascent.AI.TaskCombatIdle || CoreTasks.Issued(a.ActiveTask))
                a.RefreshActiveTask();
        }
        catch { }
    }

    internal static void FrameTick()
    {
        if (Off) return;
        try
        {
            var map = World.Active?.ActiveMap;
            if (map == null) return;
            double clock = Game.Now() / 100.0;
            // Runs once at least half a unit of the clock has passed since the last run, or when
            // the clock has gone back.
            if (clock - _lastTick < 0.5 && clock >= _lastTick) return;
            _lastTick = clock;
            if (DevFiles.Exists(DevFile)) Dev(map);
            PostSentries(map, clock);
            // A snapshot, because Step can End a round and remove it from Of mid-loop.
            foreach (var kv in Of.ToList()) Step(kv.Key, kv.Value, clock);
        }
        catch (Exception e) { CombatCoreMod.Log("patrol tick failed: " + e.Message); }
    }

    /// Each camp sends out its best-trained members as sentries on a six-point loop round it.
    private static void PostSentries(Map map, double clock)
    {
        foreach (var g in GuardPost.CampGroups)
        {
            if (!GuardPost.CampOf(g, out var campPos, out var campArea)) continue;
            // Fleeing units and those Wounded holds back neither count nor go out.
            var live = g.Agents.Where(m => m != null && m.IsSpawned && !m.IsDeadOrDowned && !(m.ActiveTask is Ascent.AI.TaskFlee) && !Wounded.HoldsBack(m)).ToList();
            int want = PatrolRules.SentriesFor(live.Count);
            var current = live.Where(m => Of.ContainsKey(m)).ToList();
            // Only tops up: a camp already at its wanted number of sentries, or with nobody live,
            // is left alone.
            if (current.Count >= want || live.Count == 0) continue;
            // The first live member's pathing and height decide which ring points are reachable
            // for every sentry of this camp.
            var head = live[0];
            double radius = PatrolRules.RouteRadius(campArea);
            var pts = new List<Vector3>();
            for (int i = 0; i < PatrolRules.Points; i++)
            {
                // Points sit at equal angles round the camp; with six, they are 60 degrees apart
                // on a circle of RouteRadius.
                double ang = i * 2 * Math.PI / PatrolRules.Points;
                var wx = ReachableNear(head, Snap(new Vector3(campPos.X + (float)(radius * Math.Cos(ang)), head.PositionWorld.Y, campPos.Z + (float)(radius * Math.Sin(ang)))), 2);
                if (wx != null) pts.Add(wx.Value);
            }
            if (pts.Count < 3) continue;
            // The highest training tiers among members not yet on a round go out, just enough to
            // reach the wanted number.
            var chosen = live.Where(m => !Of.ContainsKey(m)).OrderByDescending(m => (int)CombatCoreMod.TrainingOf(m).Tier).Take(want - current.Count).ToList();
            // Slots carry on from the sentries already out, so StartIndex can spread new ones
            // among them.
            int slot = current.Count;
            foreach (var a in chosen)
            {
                int start = PatrolRules.StartIndex(slot++, want, pts.Count);
                Of[a] = new Round { Points = pts, Next = start, Since = clock, Camp = g };
                Sentries++;
                CombatCoreMod.Log($"Patrol: {Who(a)} ({CombatCoreMod.TrainingOf(a).Tier}, {Game.SideOf(a)}) goes out as a sentry for its camp of {live.Count} — a {pts.Count}-point loop {radius:0} m round it (the rest hold the post)");
                Hand(a, Of[a]);
            }
            Routes++;
        }
    }

    /// <summary>
    /// Checks run in order: the unit gone, a colonist undrafted or under another order, a sentry's
    /// camp gone; then contact, then resuming, then a new leg when idle.
    /// </summary>
    private static void Step(Agent a, Round r, double clock)
    {
        if (a == null || a.IsDeadOrDowned || !a.IsSpawned) { End(a, "down"); return; }
        if (IsColonist(a))
        {
            if (a.Combat == null || !a.Combat.IsDrafted) { End(a, "undrafted"); return; }
            // An order from the player or another mod ends the round; our own legs and looks do not.
            if (CoreTasks.PlayersOrder(a) && !Ours(a, r) && !r.InContact) { End(a, "an order not the core's — the player's or another mod's (" + a.ActiveTask?.GetType().Name + ")"); return; }
        }
        else if (r.Camp != null)
        {
            // The round ends once the camp has no position or the unit has left its group.
            if (!GuardPost.CampOf(r.Camp, out var cp, out var ca) || !r.Camp.Agents.Contains(a)) { End(a, "its camp is gone (its group's plan changed)"); return; }
        }
        // Contact: a visible living enemy, fire taken, or an enemy known to the unit's group.
        Agent c = null;
        // The nearest living visible enemy; a failure counts as none seen.
        try { c = a.Map.GetVisibleAgents(a, FactionRelationship.Enemy).Where(e => !e.IsDeadOrDowned).OrderBy(e => e.PositionWorld.DistanceSquaredTo(a.PositionWorld)).FirstOrDefault(); } catch { }
        bool groupKnows = false;
        try { groupKnows = a.Group?.KnownEnemies != null && a.Group.KnownEnemies.Count > 0; } catch { }
        // Any of the three signals keeps the round halted and refreshes LastContact; only the
        // first one logs, and a seen enemy is posted to the unit's flank board.
        if (c != null || Fight.RecentlyUnderFire(a) || groupKnows)
        {
            r.LastContact = clock;
            if (!r.InContact)
            {
                r.InContact = true;
                if (c != null)
                {
                    Spotted++;
                    var at = c.PositionWorld;
                    Flank.BoardOf(a).See(c, at.X, at.Y, at.Z, clock, a, false);
                    CombatCoreMod.Log($"Patrol: {Who(a)} ({Game.SideOf(a)}) spots {Who(c)} at {PlanarM(a.PositionWorld, at):0} m on its round — halts and puts it on its unit's board{(r.Camp != null ? $" (the camp's {a.Group?.Agents.Count(m => m != a && !m.IsDeadOrDowned) ?? 0} others)" : "")}; the fight takes over");
                }
                else CombatCoreMod.Log($"Patrol: {Who(a)} — its round halts: " + (groupKnows ? "its unit knows an enemy" : "shot at"));
                // Only a unit still on the round's move is refreshed, so the fight can replace it.
                if (r.Move != null && a.ActiveTask == r.Move) { try { a.RefreshActiveTask(); } catch { } }
            }
            return;
        }
        if (r.InContact)
        {
            // After ResumeQuietS without contact the unit restarts at its nearest point by planar
            // distance; on a tie the lower index wins.
            if (clock - r.LastContact < PatrolRules.ResumeQuietS) return;
            r.InContact = false;
            // Back to the round at the nearest point.
            int nearest = 0;
            double best = double.MaxValue;
            for (int i = 0; i < r.Points.Count; i++)
            {
                double d = PlanarM(a.PositionWorld, r.Points[i]);
                if (d < best) { best = d; nearest = i; }
            }
            r.Next = nearest;
            r.Move = null;
            r.Look = null;
            Resumed++;
            CombatCoreMod.Log($"Patrol: {Who(a)} — quiet {PatrolRules.ResumeQuietS:0}s: back on its round at the nearest point, {best:0} m");
            Hand(a, r);
            return;
        }
        var cur = a.ActiveTask;
        // Any other task is left running; a new leg is handed only when idle or once the look has
        // run out.
        if (cur == null || cur is Ascent.AI.TaskCombatIdle || cur is Ascent.AI.TaskIdle || (r.Look != null && cur == r.Look && clock >= r.LookUntil))
            Hand(a, r);
    }

    /// <summary>
    /// Removes the round, counts the reason for Report and refreshes the unit if it is still up.
    /// </summary>
    private static void End(Agent a, string why)
    {
        Of.Remove(a);
        Ended++;
        EndWhy[why] = EndWhy.GetValueOrDefault(why) + 1;
        CombatCoreMod.Log($"Patrol: {Who(a)} — off its round: {why}");
        try
        {
            if (a != null && !a.IsDeadOrDowned)
                a.RefreshActiveTask();
        }
        catch { }
    }

    /// Dev trigger: sends the drafted colonists on a square round about their centre, or, with "approach", advances them on a camp.
    private static void Dev(Map map)
    {
        // The file's text picks the mode and the file is deleted so the trigger fires once; if
        // reading fails the mode stays colony.
        string kind = "colony"; try { kind = File.ReadAllText(DevFile).Trim(); File.Delete(DevFile); } catch { }
        var all = map.GetSpawnedEntities<Human>().Where(h => h.Faction == FactionDecOf.Player && h.Combat != null && h.Combat.IsDrafted && !h.IsDeadOrDowned).Cast<Agent>().ToList();
        if (all.Count == 0) { CombatCoreMod.Log("Patrol (dev): no drafted colonist"); return; }
        // The centroid of the drafted colonists.
        Vector3 c = all.Aggregate(Vector3.Zero, (s, x) => s + x.PositionWorld) / all.Count;
        if (kind == "approach")
        {
            var camp = GuardPost.CampGroups.FirstOrDefault();
            if (camp == null || !GuardPost.CampOf(camp, out var cp, out _)) { CombatCoreMod.Log("Patrol (dev): no camp to approach"); return; }
            CombatCoreMod.Log($"Patrol (dev): the colonists advance on the camp at {cp.ToMapSpace()} — " + (Withdrawal.Advance(all, new[] { (double)cp.X, cp.Y, cp.Z }) ?? "started"));
            return;
        }
        var pts = new List<double>();
        // Corners of a square 20 across round the centroid, in loop order, routed through Order
        // just like a mod's call.
        foreach (var (dx, dz) in new[] { (10, 10), (10, -10), (-10, -10), (-10, 10) })
        {
            pts.Add(c.X + dx);
            pts.Add(c.Y);
            pts.Add(c.Z + dz);
        }
        CombatCoreMod.Log("Patrol (dev): colony — " + (Order(all, pts.ToArray()) ?? "started"));
    }

    internal static void Started() => CombatCoreMod.Log(Off ? "patrol OFF (ashcombatcore.nopatrol present)" : "patrol: on");
    internal static string Report() => $"patrol{(Off ? " (OFF)" : "")}: routes {Routes} (ordered {Ordered}) sentries out {Sentries} legs {Legs} points reached {Reached} spotted {Spotted} resumed {Resumed} " +
        $"ended {Ended} [{string.Join(", ", EndWhy.Select(kv => kv.Key + " " + kv.Value))}] on a round now {Of.Count}";
}
