/*
 * Runs flanking operations in which part of a unit goes round the side of a target while the rest
 * keep shooting at it. FrameTick runs at most once per 0.5 of the clock (Game.Now() / 100). On
 * each run it steps every live operation, then scans assaulting groups for an enemy that has
 * stayed put in cover. Order and the dev file can also start an operation directly. Begin filters
 * the unit, chooses a fire team and a flank spot through PickSide and Route, and records the
 * operation in Ops and Of. Decide then gives each member a task, which Hand installs, until Step
 * or End closes the operation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ascent;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Task = Ascent.AI.Task;
using Vector3 = Godot.Vector3;

namespace AshCombatCore;

/// <summary>A fire team goes round a pinned enemy's side and shoots from there.
///
/// The pin is the rest of the group as it stands. This task only takes a team
/// round the side and fires from there, until a cap, the target going down or
/// breaking, the team leaving, or the target moving off the spot it held.
///
/// Every qualifying fight asks FlankRules.ChooseSide which side to take.
///
///  - ashcombatcore.noflank in the temp folder turns it off; ashcombatcore.flankdev
/// there starts a flank for the drafted colonists or, naming anything else, for
/// every hostile group.
/// </summary>
internal static class Flanking
{
    internal const string Id = "core.flanking";

    /// <summary>
    /// Running totals that are never reset in this class and are shown by Report. Ordered also
    /// counts dev-file starts, because Dev passes ordered = true.
    /// </summary>
    internal static long Begun;
    internal static long Ordered;
    internal static long ByVeterans;
    internal static long Arrivals;
    /// <summary>
    /// Launched counts fire-team shots here only after that shooter has reached its spot. Shots it
    /// fires on the way are not counted anywhere.
    /// </summary>
    internal static long FlankRounds;
    /// <summary>
    /// Counts every shot by a member who is not on the fire team, whenever it is fired.
    /// </summary>
    internal static long PinRounds;
    internal static long HitFromFlank;
    /// <summary>
    /// Counts each Begin that failed because PickSide found no usable side.
    /// </summary>
    internal static long NoSpot;
    internal static long Ended;

    /// <summary>
    /// Read once when the class is first used, so creating or deleting the file later does not
    /// change this run.
    /// </summary>
    internal static readonly bool Off = File.Exists(Path.Combine(Path.GetTempPath(), "ashcombatcore.noflank"));
    private static readonly string DevFile = Path.Combine(Path.GetTempPath(), "ashcombatcore.flankdev");
    /// <summary>
    /// EndWhy is keyed by the coarse end kinds that End builds. WhyNot is keyed by Begin's failure
    /// texts and Scan's skip reasons.
    /// </summary>
    private static readonly Dictionary<string, long> EndWhy = new Dictionary<string, long>();
    private static readonly Dictionary<string, long> WhyNot = new Dictionary<string, long>();
    private static readonly List<Op> Ops = new List<Op>();
    /// <summary>
    /// Maps each agent to the one operation it belongs to. Begin moves an agent out of an older
    /// operation when it joins a new one.
    /// </summary>
    private static readonly Dictionary<Agent, Op> Of = new Dictionary<Agent, Op>();
    /// <summary>
    /// Holds, per group, the clock time its last operation ended or its last Scan-started attempt
    /// failed. Scan waits 30 after that time before trying the group again.
    /// </summary>
    private static readonly Dictionary<AgentGroup, double> FlankedAt = new Dictionary<AgentGroup, double>();
    /// <summary>
    /// Holds the point where each enemy was last seen to settle and the clock time of that
    /// sighting. StillFor resets an entry when the enemy moves more than FlankRules.FixedM from it.
    /// </summary>
    private static readonly Dictionary<Agent, (Vector3 at, double since)> Still = new Dictionary<Agent, (Vector3 at, double since)>();
    /// <summary>
    /// Starts at negative infinity so the first FrameTick always passes the throttle, because clock
    /// minus -∞ is +∞.
    /// </summary>
    private static double _lastTick = double.NegativeInfinity;
    /// <summary>
    /// Per-side summary from the latest PickSide, keyed -1 for left and 1 for right. Failure and
    /// log texts are built from it.
    /// </summary>
    private static readonly Dictionary<int, string> Seen = new Dictionary<int, string>();

    /// <summary>
    /// Members is the whole unit, pinners plus fire team. Team is the subset that goes round the
    /// side. FixedAt is where the target stood when the operation began, and PinFrom is the unit's
    /// midpoint, the reference for angles off the pin line. Spot and Via hold each team member's
    /// destination and optional waypoint. Move and Pin hold the last task handed out, so later
    /// calls can tell whether it is still running. ArrivedAt stays NaN until the first team member
    /// arrives.
    /// </summary>
    private sealed class Op
    {
        public List<Agent> Members;
        public Agent Target;
        public Vector3 FixedAt;
        public Vector3 PinFrom;
        public AgentGroup Group;
        public string Name;
        public string Why;
        public bool Ordered;
        public double Since;
        public double Health0;
        public double Angle;
        public int Rounds;
        public int PinShots;
        public readonly HashSet<Agent> Team = new HashSet<Agent>();
        public readonly Dictionary<Agent, Vector3> Spot = new Dictionary<Agent, Vector3>();
        public readonly Dictionary<Agent, Vector3> Via = new Dictionary<Agent, Vector3>();
        public readonly Dictionary<Agent, Task> Move = new Dictionary<Agent, Task>();
        public readonly HashSet<Agent> Arrived = new HashSet<Agent>();
        public readonly Dictionary<Agent, Task> Pin = new Dictionary<Agent, Task>();
        public double ArrivedAt = double.NaN;
    }

    private static void Why(string k)
    {
        WhyNot[k] = WhyNot.GetValueOrDefault(k) + 1L;
    }

    /// <summary>
    /// Always false while flanking is off, even if Of still held entries.
    /// </summary>
    internal static bool Has(Agent a)
    {
        return !Off && a != null && Of.ContainsKey(a);
    }

    /// <summary>
    /// Distance on the ground plane, ignoring Y: from (0,5,0) to (3,0,4) it is 5.
    /// </summary>
    private static double PlanarM(Vector3 p, Vector3 q)
    {
        double dx = p.X - q.X;
        double dz = p.Z - q.Z;
        return Math.Sqrt(dx * dx + dz * dz);
    }

    private static Pos P(Vector3 v)
    {
        return new Pos(v.X, v.Y, v.Z);
    }

    /// <summary>
    /// A round trip through map space, which moves the point onto the position the map gives back
    /// for its cell.
    /// </summary>
    private static Vector3 Snap(Vector3 w)
    {
        return w.ToMapSpace().ToWorldSpace();
    }

    private static string Who(Agent a)
    {
        return a?.ShortNameOrLabel ?? "nobody";
    }

    /// <summary>
    /// An agent with no group is treated as one of the player's colonists everywhere in this class.
    /// </summary>
    private static bool IsColonist(Agent a)
    {
        return a.Group == null;
    }

    /// <summary>
    /// Returns the primary weapon only when its definition is ranged. Any exception while reading
    /// it counts as having no gun.
    /// </summary>
    private static Weapon Gun(Agent a)
    {
        try
        {
            Weapon weapon = a.Inventory?.PrimaryWeapon;
            return weapon?.WeaponDec != null && weapon.WeaponDec.IsRanged ? weapon : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The aim point filled through ref is thrown away. Only the yes/no answer is used, and an
    /// exception counts as no.
    /// </summary>
    private static bool CanHit(Agent a, Agent e)
    {
        Weapon weapon = Gun(a);
        if (weapon == null || e == null)
        {
            return false;
        }
        Vector3 at = default;
        try
        {
            return a.Attack.CanAttackTarget(e, ref at, weapon, true);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// True for anyone who cannot take part: missing, unspawned, dead or downed, held back wounded,
    /// fleeing, or a colonist who is not drafted or has no Combat.
    /// </summary>
    private static bool Out(Agent a)
    {
        return a == null || !a.IsSpawned || a.IsDeadOrDowned || Wounded.HoldsBack(a) || a.ActiveTask is TaskFlee
            || IsColonist(a) && (a.Combat == null || !a.Combat.IsDrafted);
    }

    private static bool TargetGone(Agent e)
    {
        return e == null || !e.IsSpawned || e.IsDeadOrDowned;
    }

    /// <summary>
    /// Kept separate from TargetGone so that Step can end with a different reason, which End sorts
    /// under its own kind.
    /// </summary>
    private static bool TargetBroke(Agent e)
    {
        return e != null && (Wounded.HoldsBack(e) || e.ActiveTask is TaskFlee);
    }

    /// <summary>
    /// Entry point for outside callers. Items in pawns that are not Agents are dropped, and a
    /// non-enumerable pawns becomes an empty list, which Begin rejects. A null target lets Begin
    /// pick one. Returns null on success, otherwise the reason it did not start.
    /// </summary>
    internal static string Order(object pawns, object target)
    {
        if (Off)
        {
            return "flanking is off";
        }
        List<Agent> who = (pawns as System.Collections.IEnumerable)?.OfType<Agent>().ToList() ?? new List<Agent>();
        return Begin(who, target as Agent, null, "ordered by a mod", true);
    }

    /// <summary>
    /// Returns null when an operation started, otherwise the first failed check as text. The checks
    /// run in this order: at least 3 able, unit willing to flank, a live target, a team size,
    /// someone fit to go, and a side with a route.
    /// </summary>
    private static string Begin(List<Agent> who, Agent target, AgentGroup g, string why, bool ordered)
    {
        // Distinct stops an agent listed twice from counting twice toward the minimum of 3.
        who = who.Where(a => !Out(a) && !Withdrawal.Has(a)).Distinct().ToList();
        if (who.Count < 3)
        {
            return "fewer than 3 able to flank";
        }
        List<Training> training = who.Select(a => CombatCoreMod.TrainingOf(a)).ToList();
        if (!FlankRules.UnitFlanks(
                training.Count(t => t.Tier == TrainingTier.Recruit),
                training.Count(t => t.Tier == TrainingTier.Trained),
                training.Count(t => t.Tier >= TrainingTier.Veteran)))
        {
            return "mostly Recruits: they don't flank";
        }
        // The mean position of the able unit, used as the pin's origin. Members at x = 0, 3 and 6
        // give x = 3.
        Vector3 mid = who.Aggregate(Vector3.Zero, (s, a) => s + a.PositionWorld) / who.Count;
        if (target == null)
        {
            // With no target given, takes the threat nearest that midpoint among the threats near
            // any member.
            target = who.SelectMany(a => Fight.ThreatsNear(a, 3, 45d)).Distinct()
                .OrderBy(e => PlanarM(e.PositionWorld, mid))
                .FirstOrDefault();
        }
        if (TargetGone(target))
        {
            return "no enemy to flank";
        }
        // Only gunners can join the fire team. Everyone else, with or without a gun, stays in the
        // pin.
        List<Agent> guns = who.Where(a => Gun(a) != null).ToList();
        int size = FlankRules.TeamSize(guns.Count);
        if (size == 0)
        {
            return "not enough guns to split (one pins, one flanks)";
        }
        // Keeps gunners who pass FitForTeam, ranks them by highest tier first and then by nearness
        // to the target, and takes the first size of them.
        List<Agent> team = guns
            .Where(a => FlankRules.FitForTeam(Fight.LevelOf(a), CombatCoreMod.TrainingOf(a).Discipline))
            .OrderByDescending(a => CombatCoreMod.TrainingOf(a).Tier)
            .ThenBy(a => PlanarM(a.PositionWorld, target.PositionWorld))
            .Take(size)
            .ToList();
        if (team.Count == 0)
        {
            return "nobody steady enough to go (all shaken, pinned, or their discipline won't hold)";
        }
        // One Veteran or better on the team is enough. It switches PickSide to its Veteran
        // preference and adds to ByVeterans.
        bool veteran = team.Max(a => CombatCoreMod.TrainingOf(a).Tier) >= TrainingTier.Veteran;
        // The spot and route are worked out from the first-ranked member's pathing only.
        if (!PickSide(team[0], target, mid, veteran, out Vector3 spot, out string side, out double angle, out Vector3? via))
        {
            NoSpot++;
            return "no covered route to a flank (" + side + ")";
        }
        double now = Game.Now() / 100d;
        Op op = new Op
        {
            Members = who,
            Target = target,
            FixedAt = target.PositionWorld,
            PinFrom = mid,
            Group = g,
            Why = why,
            Ordered = ordered,
            Since = now,
            Health0 = Wounded.HealthOf(target),
            Angle = angle
        };
        // A group operation is named after its faction. A colonist operation lists up to four
        // names, so six members give "A, B, C, D +2".
        op.Name = g == null
            ? string.Join(", ", who.Take(4).Select(Who)) + (who.Count > 4 ? $" +{who.Count - 4}" : "")
            : $"{g.Faction?.DecName ?? "?"} group ({Game.SideOf(who[0])})";
        // Member r aims at the lead's spot shifted 2r along both X and Z, so that members do not
        // stack: r = 2 aims 4, 4 off. If no reachable point lies within 2 of that aim, it falls
        // back to the lead's exact spot. Waypoints are spread the same way.
        for (int r = 0; r < team.Count; r++)
        {
            Agent member = team[r];
            op.Team.Add(member);
            Vector3 offset = new Vector3(2f * r, 0f, 2f * r);
            op.Spot[member] = r == 0 ? spot : ReachableNear(member, Snap(spot + offset), 2) ?? spot;
            if (via.HasValue)
            {
                op.Via[member] = r == 0 ? via.Value : ReachableNear(member, Snap(via.Value + offset), 2) ?? via.Value;
            }
        }
        Ops.Add(op);
        // An agent already in another operation is taken out of it. That operation keeps running
        // with whoever is left, and Step ends it if its team empties.
        foreach (Agent w in who)
        {
            if (Of.TryGetValue(w, out Op old))
            {
                old.Members.Remove(w);
                old.Team.Remove(w);
            }
            Of[w] = op;
        }
        Begun++;
        if (ordered)
        {
            Ordered++;
        }
        if (veteran)
        {
            ByVeterans++;
        }
        List<Agent> pinners = who.Where(a => !op.Team.Contains(a)).ToList();
        int canHit = guns.Count(a => CanHit(a, target));
        string goers = string.Join(", ", team.Select(a => Who(a) + " (" + CombatCoreMod.TrainingOf(a).Tier + ")"));
        string state = SeekCover.IsInCover(target) ? "in cover" : Fight.LevelOf(target) == SuppressionLevel.Pinned ? "pinned" : "out of their shot";
        CombatCoreMod.Log($"Flank: {op.Name} — {goers} swing round to hit {Who(target)} from the side ({side}); {string.Join(", ", pinners.Select(Who))} pin it ({why}; {Who(target)} {state}, {canHit} of {guns.Count} guns can hit it from the front; health {op.Health0:P0})");
        // Hands every member its first task at once instead of waiting for the next tick.
        foreach (Agent m in who)
        {
            Hand(m, Decide(m) as Task);
        }
        return null;
    }

    /// <summary>
    /// Probes candidate points on both sides of the target for the lead and lets FlankRules pick a
    /// spot per side and then a side. Returns false, with both sides' summaries in why, when no
    /// side is chosen.
    /// </summary>
    private static bool PickSide(Agent lead, Agent target, Vector3 unitMid, bool veteran, out Vector3 spot, out string why, out double angle, out Vector3? via)
    {
        spot = default;
        why = null;
        angle = 0d;
        via = null;
        Vector3 targetAt = target.PositionWorld;
        // The probe distance is the unit's distance to the target, clamped to between 8 and 25: a
        // unit 40 away probes at 25, and one 5 away probes at 8.
        double reach = Math.Max(8d, Math.Min(25d, PlanarM(unitMid, targetAt)));
        // The bearing from the target toward the unit. Adding side × turn degrees swings round it,
        // so a turn of 90 puts the point at right angles to the pin line.
        double bearing = Math.Atan2(unitMid.Z - targetAt.Z, unitMid.X - targetAt.X);
        List<Agent> others = Fight.ThreatsNear(lead, 6, 45d).Where(x => x != target).ToList();
        List<Agent> watchers = new List<Agent> { target }.Concat(others).ToList();
        var best = new Dictionary<int, (Vector3 at, double metres, double hidden, double angle, Vector3? via)>();

        foreach (int side in new[] { -1, 1 })
        {
            var found = new List<(Vector3 at, double metres, double hidden, double angle, Vector3? via)>();
            // Turns are tried nearest 90 first, and distances around reach. Distances under 8 are
            // skipped, and a side stops collecting at 8 spots out of its 20 candidates.
            foreach (double turn in new[] { 90d, 75d, 105d, 65d, 115d })
            {
                foreach (double dist in new[] { reach, reach - 4d, reach + 4d, reach - 8d })
                {
                    if (dist < 8d || found.Count >= 8)
                    {
                        continue;
                    }
                    double heading = bearing + side * turn * Math.PI / 180d;
                    Vector3 aim = Snap(new Vector3(
                        targetAt.X + (float)(dist * Math.Cos(heading)),
                        lead.PositionWorld.Y,
                        targetAt.Z + (float)(dist * Math.Sin(heading))));
                    // The aim point takes the lead's own height, then has to be reachable within 2
                    // of it.
                    Vector3? at = ReachableNear(lead, aim, 2);
                    if (!at.HasValue)
                    {
                        continue;
                    }
                    // Rejects a spot whose angle FlankRules.GoodAngle refuses, and any spot within
                    // 6 of another threat.
                    double off = FlankRules.AngleOff(P(targetAt), P(unitMid), P(at.Value));
                    if (!FlankRules.GoodAngle(off) || others.Any(o => PlanarM(o.PositionWorld, at.Value) < 6d))
                    {
                        continue;
                    }
                    // Keeps a spot only if Fight.SeenAt, checked against the target alone with the
                    // lead crouching, passes there. The failure text calls this a spot that sees
                    // it.
                    if (!Fight.SeenAt(lead, new List<Agent> { target }, at.Value, PostureTypeOf.Crouching))
                    {
                        continue;
                    }
                    // The route is scored against every watcher, the target and the other nearby
                    // threats alike.
                    var route = Route(lead, at.Value, watchers);
                    found.Add((at.Value, route.metres, route.hidden, off, route.via));
                }
            }
            // The summary is written even when nothing was found, so the failure text always has
            // both sides.
            Seen[side] = found.Count != 0
                ? $"{found.Count} spot(s), best route {found.Max(c => c.hidden):P0} hidden"
                : "no spot that sees it";
            int pick = FlankRules.BestSpot(veteran, found.Select(c => c.metres).ToList(), found.Select(c => c.hidden).ToList());
            if (pick >= 0)
            {
                best[side] = found[pick];
            }
        }

        // A side with no pick reports NaN length and 0 hidden to ChooseSide.
        double Length(int s) => best.TryGetValue(s, out var c) ? c.metres : double.NaN;
        double Hidden(int s) => best.TryGetValue(s, out var c) ? c.hidden : 0d;
        string Describe(int s) => best.ContainsKey(s) ? $"{Length(s):0} m, {Hidden(s):P0} hidden" : Seen[s] + " — no covered route";

        // Only -1, 1 and 0 are handled: 0 means no side and fails, and otherwise best must hold
        // the chosen key.
        int chosen = FlankRules.ChooseSide(veteran, Length(-1), Hidden(-1), Length(1), Hidden(1));
        if (chosen == 0)
        {
            why = "left " + Seen[-1] + "; right " + Seen[1];
            return false;
        }
        var picked = best[chosen];
        spot = picked.at;
        angle = picked.angle;
        via = picked.via;
        why = $"the {(chosen < 0 ? "left" : "right")}, {picked.angle:0}° off the pin line, {PlanarM(picked.at, targetAt):0} m from it, {picked.metres:0} m {(picked.via.HasValue ? "by a waypoint" : "straight")}, {picked.hidden:P0} of it out of sight — "
            + (veteran ? "Veteran: the route it sees least" : "Trained: the shorter way")
            + $" [left {Describe(-1)}; right {Describe(1)}]";
        return true;
    }

    /// <summary>
    /// Scores the straight line to the spot, and if that is not fully hidden, also single-waypoint
    /// detours. Returns the best by share of sampled points unseen by the watchers, with length as
    /// the tiebreak.
    /// </summary>
    private static (Vector3? via, double metres, double hidden) Route(Agent lead, Vector3 to, List<Agent> watchers)
    {
        double Hidden(Vector3 from, Vector3 until, int samples)
        {
            int unseen = 0;
            for (int u = 1; u <= samples; u++)
            {
                if (!Fight.SeenAt(lead, watchers, from.Lerp(until, (float)u / (samples + 1)), PostureTypeOf.Crouching))
                {
                    unseen++;
                }
            }
            return unseen;
        }

        Vector3 start = lead.PositionWorld;
        // Samples 5 points at 1/6 to 5/6 of the way along. Four unseen points give 0.8.
        double straight = Hidden(start, to, 5) / 5d;
        (Vector3? via, double metres, double hidden) best = (null, PlanarM(start, to), straight);
        // A straight line with all 5 samples unseen (≥ 0.99) is taken at once if CoveredRoute also
        // accepts it.
        if (FlankRules.CoveredRoute(straight) && straight >= 0.99)
        {
            return best;
        }
        Vector3 half = start.Lerp(to, 0.5f);
        double dx = to.X - start.X;
        double dz = to.Z - start.Z;
        double length = Math.Sqrt(dx * dx + dz * dz);
        // Below 1 the normal below would divide by almost nothing, so the straight line is kept.
        if (length < 1d)
        {
            return best;
        }
        // (-dz, dx) / length is the unit normal to the line. Waypoints are tried 5 and 10 to
        // either side of its midpoint.
        float nx = (float)(-dz / length);
        float nz = (float)(dx / length);
        foreach (float off in new[] { 5f, -5f, 10f, -10f })
        {
            Vector3? waypoint = ReachableNear(lead, Snap(new Vector3(half.X + nx * off, half.Y, half.Z + nz * off)), 1);
            // A waypoint that is itself seen is dropped.
            if (!waypoint.HasValue || Fight.SeenAt(lead, watchers, waypoint.Value, PostureTypeOf.Crouching))
            {
                continue;
            }
            // Adds 3 samples per leg to the waypoint itself, which is known to be unseen (the +1),
            // over 7 points. 2 + 3 + 1 gives 6/7 ≈ 0.857.
            double hidden = (Hidden(start, waypoint.Value, 3) + Hidden(waypoint.Value, to, 3) + 1d) / 7d;
            double metres = PlanarM(start, waypoint.Value) + PlanarM(waypoint.Value, to);
            // More hidden wins. On a tie within 1e-9 the shorter route wins, and the straight line
            // competes on the same terms.
            if (hidden > best.hidden + 1e-09 || Math.Abs(hidden - best.hidden) <= 1e-09 && metres < best.metres)
            {
                best = (waypoint.Value, metres, hidden);
            }
        }
        return best;
    }

    /// <summary>
    /// Tries the snapped point itself, then, for each ring r up to maxR, the 4 axis and 4 diagonal
    /// offsets r away. It returns the first one the agent can path to. With maxR 2 that is up to 17
    /// tries, and a pathing exception just skips that point.
    /// </summary>
    private static Vector3? ReachableNear(Agent a, Vector3 w, int maxR)
    {
        for (int r = 0; r <= maxR; r++)
        {
            var steps = r == 0
                ? new[] { (0, 0) }
                : new[] { (r, 0), (-r, 0), (0, r), (0, -r), (r, r), (-r, -r), (r, -r), (-r, r) };
            foreach (var (dx, dz) in steps)
            {
                Vector3 at = Snap(new Vector3(w.X + dx, w.Y, w.Z + dz));
                try
                {
                    if (a.PathFinder.IsPathReachable(at, default(Pathfinder.PathEndBehavior)))
                    {
                        return at;
                    }
                }
                catch
                {
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Gives the per-agent task for its operation. It returns null, leaving the agent to other
    /// logic, when flanking is off, the agent is not in an operation or is out, or no move is
    /// possible.
    /// </summary>
    internal static object Decide(object pawn)
    {
        if (Off || pawn is not Agent a || !Of.TryGetValue(a, out Op op) || Out(a))
        {
            return null;
        }
        try
        {
            // A colonist under a player order that is not one of this operation's tasks is left
            // alone, and Step drops it next tick.
            if (IsColonist(a) && CoreTasks.PlayersOrder(a) && !OurTask(a, op))
            {
                return null;
            }
            if (op.Team.Contains(a) && !op.Arrived.Contains(a))
            {
                // Returning the move that is already running keeps it, so it is not restarted each
                // time.
                if (op.Move.TryGetValue(a, out Task moving) && a.ActiveTask == moving)
                {
                    return moving;
                }
                // Within 2.5 of its waypoint, the waypoint is spent and the member heads for its
                // spot.
                if (op.Via.TryGetValue(a, out Vector3 waypoint) && PlanarM(a.PositionWorld, waypoint) <= 2.5)
                {
                    op.Via.Remove(a);
                }
                Vector3 to = op.Via.TryGetValue(a, out Vector3 next) ? next : op.Spot[a];
                TaskMove move = new TaskMove(a, to, false, false);
                // An incomplete move returns null. Step hands the task again once the member is
                // idle or held.
                if (!move.CanComplete())
                {
                    return null;
                }
                PostureType posture = PostureTypeOf.Crouching;
                a.Combat.DesiredPosture = posture;
                BestRange.Track(move, a, posture);
                op.Move[a] = move;
                return move;
            }
            // Arrived team members and every pinner alike get their shooting task from FireTask.
            return FireTask(a, op, op.Target);
        }
        catch (Exception ex)
        {
            CombatCoreMod.Log("flank decide failed: " + ex.Message);
            return null;
        }
    }

    private static bool OurTask(Agent a, Op op)
    {
        return op.Move.TryGetValue(a, out Task move) && a.ActiveTask == move
            || op.Pin.TryGetValue(a, out Task pin) && a.ActiveTask == pin;
    }

    /// <summary>
    /// Keeps the pin task already running unless it is a TaskFight still closing to contact, or a
    /// non-fight task held by an NPC that can now hit the target. Otherwise it builds a fresh task
    /// and stores it in op.Pin.
    /// </summary>
    private static Task FireTask(Agent a, Op op, Agent target)
    {
        if (op.Pin.TryGetValue(a, out Task held) && a.ActiveTask == held)
        {
            bool closing = held is TaskFight && WalkingToContact(a);
            bool canShootNow = !(held is TaskFight) && !IsColonist(a) && CanHit(a, target);
            if (!closing && !canShootNow)
            {
                // A pinner holding a non-fight task without a shot asks for suppressive fire on
                // the target.
                if (!(held is TaskFight) && !op.Team.Contains(a) && !CanHit(a, target))
                {
                    Suppressive.Request(a, target, "pinning it for the flank");
                }
                return held;
            }
        }
        // Standing or an unset posture is switched to crouching. A posture already chosen is kept.
        if (a.Combat?.DesiredPosture == null || a.Combat.DesiredPosture == PostureTypeOf.Standing)
        {
            a.Combat.DesiredPosture = PostureTypeOf.Crouching;
        }
        // Only NPCs with a gun get TaskFight: on the target if they can hit it, else on the first
        // nearby threat within the larger of 10 and the gun's range that they can hit.
        if (!IsColonist(a) && Gun(a) != null)
        {
            if (CanHit(a, target))
            {
                return op.Pin[a] = new TaskFight(a, target);
            }
            foreach (Agent other in Fight.ThreatsNear(a, 3, Math.Max(10f, Gun(a).WeaponDec.Range)))
            {
                if (CanHit(a, other))
                {
                    return op.Pin[a] = new TaskFight(a, other);
                }
            }
        }
        // Colonists and NPCs left without a shot fall through to here. Pinners among them ask for
        // suppression, while team members do not.
        if (!op.Team.Contains(a))
        {
            Suppressive.Request(a, target, "pinning it for the flank");
        }
        // Reuses a non-fight hold task that is still running rather than replacing it.
        if (op.Pin.TryGetValue(a, out Task idle) && a.ActiveTask == idle && !(idle is TaskFight))
        {
            return idle;
        }
        return op.Pin[a] = IsColonist(a) ? new TaskCombatIdle(a) : NpcPosture.HoldTask(a);
    }

    /// <summary>
    /// Any failure while reading the current toil counts as not walking to contact.
    /// </summary>
    private static bool WalkingToContact(Agent a)
    {
        try
        {
            return NpcPosture.CurrentToil?.GetValue(a.ActiveTask) is ToilMoveToContact;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A group NPC gets the task through NpcHandoff, set around RefreshActiveTask and cleared in
    /// finally even if the refresh throws. A colonist is only refreshed when idle, in
    /// TaskCombatIdle or on a task CoreTasks.Issued recognises, and t itself is not used for
    /// colonists.
    /// </summary>
    private static void Hand(Agent a, Task t)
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
            {
                a.RefreshActiveTask();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Tallies each shot by a flank member against its operation and the running totals.
    /// </summary>
    internal static void Launched(Agent shooter)
    {
        if (shooter == null || !Of.TryGetValue(shooter, out Op op))
        {
            return;
        }
        if (op.Team.Contains(shooter))
        {
            if (op.Arrived.Contains(shooter))
            {
                op.Rounds++;
                FlankRounds++;
            }
        }
        else
        {
            op.PinShots++;
            PinRounds++;
        }
    }

    /// <summary>
    /// Throttled to one run per 0.5 of the clock. If the clock has gone backwards it runs at once
    /// and restarts the throttle from there.
    /// </summary>
    internal static void FrameTick()
    {
        if (Off)
        {
            return;
        }
        try
        {
            Map map = World.Active?.ActiveMap;
            if (map == null)
            {
                return;
            }
            double clock = Game.Now() / 100d;
            if (clock - _lastTick < 0.5 && clock >= _lastTick)
            {
                return;
            }
            _lastTick = clock;
            if (DevFiles.Exists(DevFile))
            {
                Dev(map);
            }
            // Iterates a copy because Step can End an operation, which removes it from Ops.
            foreach (Op op in Ops.ToList())
            {
                Step(op, clock);
            }
            Scan(map, clock);
            // Clearing wholesale above 300 entries restarts every enemy's stillness timer.
            if (Still.Count > 300)
            {
                Still.Clear();
            }
        }
        catch (Exception ex)
        {
            CombatCoreMod.Log("flank tick failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns how long the enemy has stayed within FixedM of its recorded point, with movedM set
    /// to its distance from that point. A first sighting or a move beyond FixedM re-records the
    /// point and returns 0.
    /// </summary>
    private static double StillFor(Agent e, double clock, out double movedM)
    {
        movedM = 0d;
        if (!Still.TryGetValue(e, out var seen) || PlanarM(seen.at, e.PositionWorld) > FlankRules.FixedM)
        {
            Still[e] = (e.PositionWorld, clock);
            return 0d;
        }
        movedM = PlanarM(seen.at, e.PositionWorld);
        return clock - seen.since;
    }

    /// <summary>
    /// Looks for assaulting groups that can flank an enemy judged entrenched, and starts at most
    /// one operation per group per run.
    /// </summary>
    private static void Scan(Map map, double clock)
    {
        List<AgentGroup> groups = map.AgentGroupManager?.Groups?.ToList() ?? new List<AgentGroup>();
        foreach (AgentGroup group in groups)
        {
            if (group == null || !Raids.Assaulting(group))
            {
                continue;
            }
            // The 30-unit cooldown does not apply if the clock is now earlier than the stamp.
            if (FlankedAt.TryGetValue(group, out double last) && clock - last < 30d && clock >= last)
            {
                continue;
            }
            List<Agent> able = (group.Agents ?? new List<Agent>()).Where(a => !Out(a)).ToList();
            // Scan needs 4 able members, while Begin then needs 3 of them after its own filter.
            if (able.Count < 4)
            {
                Why("fewer than 4 able");
                continue;
            }
            // A group with anyone already flanking or withdrawing is skipped without a tally in
            // WhyNot.
            if (able.Any(a => Of.ContainsKey(a) || Withdrawal.Has(a)))
            {
                continue;
            }
            List<Agent> guns = able.Where(a => Gun(a) != null).ToList();
            if (guns.Count < 3)
            {
                Why("fewer than 3 guns");
                continue;
            }
            Agent fixedEnemy = null;
            // Stops at the first threat FlankRules.Entrenched accepts. StillFor updates Still for
            // each threat checked up to that point.
            foreach (Agent e in able.SelectMany(a => Fight.ThreatsNear(a, 3, 45d)).Distinct())
            {
                double still = StillFor(e, clock, out double moved);
                bool covered = SeekCover.IsInCover(e) || Fight.LevelOf(e) == SuppressionLevel.Pinned;
                if (FlankRules.Entrenched(FlankRules.Fixed(moved, still), covered, guns.Count(a => CanHit(a, e)), guns.Count))
                {
                    fixedEnemy = e;
                    break;
                }
            }
            if (fixedEnemy == null)
            {
                Why("no enemy fixed in cover");
                continue;
            }
            // A successful start does not stamp FlankedAt. End stamps it when the operation
            // closes.
            string failed = Begin(able, fixedEnemy, group, "a raid on the attack, its enemy fixed in cover", false);
            if (failed != null)
            {
                Why(failed);
                FlankedAt[group] = clock;
            }
        }
        // Above 50 entries, drops groups the map no longer lists.
        if (FlankedAt.Count > 50)
        {
            foreach (AgentGroup group in FlankedAt.Keys.ToList())
            {
                if (!map.AgentGroupManager.Groups.Contains(group))
                {
                    FlankedAt.Remove(group);
                }
            }
        }
    }

    /// <summary>
    /// Drops members who fell out, ends the operation on a lost team or a changed target, marks
    /// arrivals and re-hands stalled moves, and finally applies FlankRules.Over.
    /// </summary>
    private static void Step(Op op, double clock)
    {
        foreach (Agent d in op.Members.ToList())
        {
            string reason = Out(d)
                ? (d == null || d.IsDeadOrDowned || !d.IsSpawned ? "down" : "fell back wounded, routed or undrafted")
                : Withdrawal.Has(d) ? "withdrawing"
                : IsColonist(d) && CoreTasks.PlayersOrder(d) && !OurTask(d, op) ? "the player's order"
                : null;
            if (reason != null)
            {
                op.Members.Remove(d);
                op.Team.Remove(d);
                Of.Remove(d);
                CombatCoreMod.Log($"Flank: {op.Name} — {Who(d)} drops out ({reason})");
            }
        }
        Agent t = op.Target;
        if (op.Team.Count == 0)
        {
            End(op, "the fire team is out of it", clock);
            return;
        }
        if (TargetGone(t))
        {
            End(op, Who(t) + " is down", clock);
            return;
        }
        if (TargetBroke(t))
        {
            End(op, Who(t) + " broke and ran", clock);
            return;
        }
        // The target ends the operation once it is more than 6 from where it stood at the start.
        if (PlanarM(t.PositionWorld, op.FixedAt) > 6d)
        {
            End(op, $"{Who(t)} moved off ({PlanarM(t.PositionWorld, op.FixedAt):0} m)", clock);
            return;
        }
        foreach (Agent h in op.Team.ToList())
        {
            if (op.Arrived.Contains(h))
            {
                continue;
            }
            // A team member counts as arrived within 2.5 of its own spot. The first arrival starts
            // the firing clock in ArrivedAt.
            if (PlanarM(h.PositionWorld, op.Spot[h]) <= 2.5)
            {
                op.Arrived.Add(h);
                Arrivals++;
                if (double.IsNaN(op.ArrivedAt))
                {
                    op.ArrivedAt = clock;
                }
                bool canHit = CanHit(h, t);
                if (canHit)
                {
                    HitFromFlank++;
                }
                // Counted only for the log line.
                int pinHits = op.Members.Count(m => !op.Team.Contains(m) && CanHit(m, t));
                double off = FlankRules.AngleOff(P(t.PositionWorld), P(op.PinFrom), P(h.PositionWorld));
                CombatCoreMod.Log($"Flank: {Who(h)} is round the side of {Who(t)} after {clock - op.Since:0}s, {off:0}° off the pin line — "
                    + $"can hit it from here: {(canHit ? "yes" : "no")} (the pin: {pinHits} of {op.Members.Count - op.Team.Count}); the pin fired {op.PinShots} round(s) while it went");
                // An arrived member is switched at once to its fire task.
                Hand(h, Decide(h) as Task);
            }
            else
            {
                Task current = h.ActiveTask;
                if (op.Move.TryGetValue(h, out Task move) && current == move)
                {
                    continue;
                }
                // A member whose move is not running is only re-handed when idle or held, so a
                // task it took up for another reason is left alone.
                if (current == null || current is TaskCombatIdle || NpcPosture.IsHeld(h))
                {
                    Hand(h, Decide(h) as Task);
                }
            }
        }
        // Firing time counts from the first arrival and is 0 before anyone arrives.
        double fired = double.IsNaN(op.ArrivedAt) ? 0d : clock - op.ArrivedAt;
        if (FlankRules.Over(fired, clock - op.Since))
        {
            string why = fired >= FlankRules.FireS
                ? $"fired from the flank {fired:0}s"
                : $"ran out its 60s{(op.Arrived.Count == 0 ? " short of the spot" : "")}";
            End(op, why, clock);
        }
    }

    /// <summary>
    /// Removes the operation and clears every member from Of before refreshing them, so Decide
    /// returns null and they leave flank tasks.
    /// </summary>
    private static void End(Op op, string why, double clock)
    {
        Ops.Remove(op);
        foreach (Agent d in op.Members.ToList())
        {
            Of.Remove(d);
            try
            {
                if (!d.IsDeadOrDowned)
                {
                    d.RefreshActiveTask();
                }
            }
            catch
            {
            }
        }
        if (op.Group != null)
        {
            // Stamping the group starts Scan's 30-unit cooldown for it.
            FlankedAt[op.Group] = clock;
        }
        Ended++;
        // Collapses the detailed reasons, which carry names and distances, into a few fixed kinds
        // so that EndWhy does not grow one key per fight. Any other reason is kept as written.
        string kind = why.Contains(" is down") ? "the target is down"
            : why.Contains("broke") ? "the target broke"
            : why.Contains("moved off") ? "the target moved off"
            : why.StartsWith("fired from") ? "fired from the flank"
            : why;
        EndWhy[kind] = EndWhy.GetValueOrDefault(kind) + 1L;
        double health = Wounded.HealthOf(op.Target);
        string after = op.Target == null || op.Target.IsDeadOrDowned ? "down" : health.ToString("P0");
        CombatCoreMod.Log($"Flank: {op.Name} — over after {clock - op.Since:0}s: {why}. From the flank {op.Rounds} round(s), the pin {op.PinShots}; {Who(op.Target)} health {op.Health0:P0} → {after}");
    }

    /// <summary>
    /// Reads and deletes the dev file so each file triggers once. Empty or unreadable contents mean
    /// the colony.
    /// </summary>
    private static void Dev(Map map)
    {
        string which = "colony";
        try
        {
            which = File.ReadAllText(DevFile).Trim();
            File.Delete(DevFile);
        }
        catch
        {
        }
        if (which.Length == 0)
        {
            which = "colony";
        }
        if (which == "colony")
        {
            // The player's drafted, living humans, with the target left to Begin.
            List<Agent> drafted = map.GetSpawnedEntities<Human>()
                .Where(h => h.Faction == FactionDecOf.Player && h.Combat != null && h.Combat.IsDrafted && !h.IsDeadOrDowned)
                .Cast<Agent>()
                .ToList();
            CombatCoreMod.Log("Flank (dev): colony — " + (Begin(drafted, null, null, "dev file", true) ?? "started"));
            return;
        }
        List<AgentGroup> groups = map.AgentGroupManager?.Groups?.ToList() ?? new List<AgentGroup>();
        foreach (AgentGroup group in groups)
        {
            // Otherwise tries every non-player group with at least 3 able members, at least one of
            // them hostile, and none already flanking.
            if (group?.Agents == null || group.Faction == FactionDecOf.Player)
            {
                continue;
            }
            List<Agent> able = group.Agents.Where(a => !Out(a)).ToList();
            if (able.Count < 3)
            {
                continue;
            }
            if (!able.Any(a => Game.SideOf(a) == Side.Hostile))
            {
                continue;
            }
            if (able.Any(a => Of.ContainsKey(a)))
            {
                continue;
            }
            CombatCoreMod.Log($"Flank (dev): {group.Faction?.DecName} group of {able.Count} — " + (Begin(able, null, group, "dev file", true) ?? "started"));
        }
    }

    internal static void Started()
    {
        CombatCoreMod.Log(Off ? "flanking OFF (ashcombatcore.noflank present)" : "flanking: on");
    }

    /// <summary>
    /// One line of all the totals, the end kinds, the live operation count and the reasons flanks
    /// did not start.
    /// </summary>
    internal static string Report()
    {
        string ends = string.Join(", ", EndWhy.Select(kv => kv.Key + " " + kv.Value));
        string nots = string.Join(", ", WhyNot.Select(kv => kv.Key + " " + kv.Value));
        return $"flanking{(Off ? " (OFF)" : "")}: {Begun} (ordered {Ordered}, Veteran-picked side {ByVeterans}) no spot {NoSpot} round the side {Arrivals} (could hit it from there {HitFromFlank}) "
            + $"rounds from the flank {FlankRounds} from the pin {PinRounds} ended {Ended} [{ends}] active {Ops.Count} "
            + $"[not: {nots}]";
    }
}
