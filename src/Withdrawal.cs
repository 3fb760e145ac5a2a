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

/// <summary>Fighting withdrawal, advance, press and charge: a unit moves under its own fire.
///
/// Withdraw, Advance and Press go by bounds. The fighters, sorted nearest the enemy first, are
/// split into two alternating teams (WithdrawalRules.TeamOf); one team bounds while the other
/// covers, shooting what it can hit and putting fire on what it cannot (Suppressive.Request); a
/// man without a gun moves with either team. Each bound is WithdrawalRules.BoundLength long, ends
/// in cover where there is some, and is walked, crouched or crawled (BoundPosture); it is given
/// TurnS. A withdrawing team that has landed holds its place BreakS before it gives ground again;
/// an advance goes on at once.
///  - Withdraw: back to a point, or straight away from the enemy (AwayFrom). Over
///    (WithdrawalRules.Over) on reaching it, 8 s out of contact, its hard end, or bounds without gain.
///  - Advance: on to a point; over on reaching it, its hard end, or bounds without gain.
///  - Press: on to the enemy nearest the point, taking the next one there as each goes down or
///    breaks; over when none is left there.
///  - Charge: shaped by fight roles (Roles.Of). The assault runs straight in; the rest of those who
///    close follow after the assault's head start (RoleRules.AssaultLeadS), a step at a time
///    behind the rearmost charger (RoleRules.RearStep); supports and marksmen hold their ground and
///    open up on what was sighted lately (RoleRules.SupportSightingS). With no assault named,
///    everyone who closes charges.
///
/// Ordered by a mod through the surface (one pawn or a list, and a point). A raid on the attack
/// that has its enemy in sight but out of reach advances on it by bounds to a firing distance
/// unless ashcombatcore.noadvance is present; a raid that pulls out while in contact withdraws by
/// bounds towards its way out (a leaving raider reaches the registry only while it is held here).
///
///  - ashcombatcore.nowithdrawal in the temp folder turns it off.
/// </summary>
internal static class Withdrawal
{
    internal const string Id = "core.fighting_withdrawal";
    /// An enemy this near, or being shot at, is contact.
    private const double ContactM = Fight.NpcFightM;
    /// A bound or step is landed this close to its end.
    private const double LandedM = 1.5;
    /// A raid is not sent on another advance or withdrawal this soon after its last one.
    private const double RaidAgainS = 30;

    internal static readonly bool Off = File.Exists(Path.Combine(Path.GetTempPath(), "ashcombatcore.nowithdrawal"));
    /// Raids advance by bounds on their own unless this is present: then only on a mod's order.
    internal static readonly bool NoAutoAdvance = File.Exists(Path.Combine(Path.GetTempPath(), "ashcombatcore.noadvance"));

    internal static long Withdrawals, Advances, Presses, Charges, Ordered, RaidWithdrawals, RaidAdvances,
        Bounds, ToCover, Crawled, Steps, CoverRounds, MoveRounds, Retargets, Ended;

    private enum Kind { Withdraw, Advance, Press, Charge }

    private sealed class Op
    {
        public Kind Kind;
        public List<Agent> Members;
        public AgentGroup Group;
        public string Name;
        public string Why;
        public bool Ordered;
        public Vector3 Goal;
        /// The point a press was ordered on; its target is the enemy nearest it.
        public Vector3 Point;
        public Agent Target;
        public double Since;
        public double LastContact;
        public List<Agent> Threats = new List<Agent>();
        public readonly Dictionary<Agent, int> Team = new Dictionary<Agent, int>();
        public int Moving;
        public bool Waiting;
        public readonly double[] TeamAt = new double[2];
        public double BoundSince;
        public double TurnS;
        public int Bounds;
        public int NoGain;
        public double BestGap = double.PositiveInfinity;
        public readonly Dictionary<Agent, Vector3> To = new Dictionary<Agent, Vector3>();
        public readonly Dictionary<Agent, int> Gait = new Dictionary<Agent, int>();
        public readonly Dictionary<Agent, Task> Move = new Dictionary<Agent, Task>();
        public readonly HashSet<Agent> Landed = new HashSet<Agent>();
        public readonly Dictionary<Agent, Task> Hold = new Dictionary<Agent, Task>();
        /// Charge: who runs in, and who holds their ground; the rest follow.
        public readonly HashSet<Agent> Chargers = new HashSet<Agent>();
        public readonly HashSet<Agent> Holders = new HashSet<Agent>();
        /// When each enemy was last seen by one of them.
        public readonly Dictionary<Agent, double> Sighted = new Dictionary<Agent, double>();
        public int Rounds;
    }

    private static readonly List<Op> Ops = new List<Op>();
    private static readonly Dictionary<Agent, Op> Of = new Dictionary<Agent, Op>();
    private static readonly Dictionary<AgentGroup, double> RaidAt = new Dictionary<AgentGroup, double>();
    private static readonly Dictionary<string, long> EndWhy = new Dictionary<string, long>();
    private static readonly Dictionary<string, long> WhyNot = new Dictionary<string, long>();
    private static double _lastTick = double.NegativeInfinity;

    private static void Why(string k) => WhyNot[k] = WhyNot.GetValueOrDefault(k) + 1L;

    internal static bool Has(Agent a) => !Off && a != null && Of.ContainsKey(a);

    /// <summary>On an advance, a press or a charge.</summary>
    internal static bool InAdvance(Agent a) => Has(a) && Of[a].Kind != Kind.Withdraw;

    internal static bool Withdrawing(Agent a) => Has(a) && Of[a].Kind == Kind.Withdraw;

    private static double PlanarM(Vector3 p, Vector3 q)
    {
        double dx = p.X - q.X, dz = p.Z - q.Z;
        return Math.Sqrt(dx * dx + dz * dz);
    }

    private static Pos P(Vector3 v) => new Pos(v.X, v.Y, v.Z);

    private static Vector3 Snap(Vector3 w) => w.ToMapSpace().ToWorldSpace();

    private static string Who(Agent a) => a?.ShortNameOrLabel ?? "nobody";

    private static bool IsColonist(Agent a) => a.Group == null;

    private static Weapon Gun(Agent a)
    {
        try
        {
            Weapon w = a.Inventory?.PrimaryWeapon;
            return w?.WeaponDec != null && w.WeaponDec.IsRanged ? w : null;
        }
        catch { return null; }
    }

    private static bool CanHit(Agent a, Agent e)
    {
        Weapon w = Gun(a);
        if (w == null || e == null) return false;
        Vector3 at = default;
        try { return a.Attack.CanAttackTarget(e, ref at, w, true); }
        catch { return false; }
    }

    private static bool Out(Agent a) =>
        a == null || !a.IsSpawned || a.IsDeadOrDowned || a.Combat == null || Wounded.HoldsBack(a) || a.ActiveTask is TaskFlee
        || Surrender.Out(a) || IsColonist(a) && !a.Combat.IsDrafted;

    private static bool Broke(Agent e) => e == null || !e.IsSpawned || e.IsDeadOrDowned || Wounded.HoldsBack(e) || e.ActiveTask is TaskFlee;

    private static double Speed(Agent a)
    {
        try { return a.Stats.GetValue(StatDecOf.MoveSpeed); }
        catch { return 1.0; }
    }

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
                try { if (a.PathFinder.IsPathReachable(at, Pathfinder.PathEndBehavior.Default)) return at; }
                catch { }
            }
        }
        return null;
    }

    /// How far he has yet to go.
    private static double ToGo(Op op, Agent a) => PlanarM(a.PositionWorld, op.Goal);

    // ------------------------------------------------------------ the orders

    /// <summary>A fighting withdrawal to the point, or straight back from the enemy when none is
    /// given. Null when started, else why not.</summary>
    internal static string Withdraw(object pawns, double[] xyz) => Order(Kind.Withdraw, pawns, xyz);

    /// <summary>An advance by bounds on the point. Null when started, else why not.</summary>
    internal static string Advance(object pawns, double[] xyz) => Order(Kind.Advance, pawns, xyz);

    /// <summary>An advance by bounds onto the enemy nearest the point (theirs, when none is given).
    /// Null when started, else why not.</summary>
    internal static string Press(object pawns, double[] xyz) => Order(Kind.Press, pawns, xyz);

    /// <summary>A charge on the point (the nearest enemy, when none is given), shaped by fight
    /// roles. Null when started, else why not.</summary>
    internal static string Charge(object pawns, double[] xyz) => Order(Kind.Charge, pawns, xyz);

    private static string Order(Kind kind, object pawns, double[] xyz)
    {
        if (Off) return "fighting withdrawal is off";
        var list = pawns is Agent one ? new List<Agent> { one }
                 : pawns is System.Collections.IEnumerable many ? many.OfType<Agent>().ToList()
                 : new List<Agent>();
        Vector3? point = xyz != null && xyz.Length >= 3 ? new Vector3((float)xyz[0], (float)xyz[1], (float)xyz[2]) : null;
        try { return Begin(kind, list, point, null, "ordered by a mod", true); }
        catch (Exception e) { CombatCoreMod.Log("withdrawal order failed: " + e.Message); return "failed: " + e.Message; }
    }

    private static string Begin(Kind kind, List<Agent> who, Vector3? point, AgentGroup g, string why, bool ordered)
    {
        who = who.Where(a => !Out(a)).Distinct().ToList();
        if (who.Count == 0) return "nobody able (dead, down, held back wounded, routing, fleeing, surrendered, or a colonist not drafted)";
        double now = Game.Now() / 100.0;
        Vector3 mid = who.Aggregate(Vector3.Zero, (s, a) => s + a.PositionWorld) / who.Count;
        var threats = who.SelectMany(a => Fight.ThreatsNear(a, 3, ContactM)).Distinct()
            .OrderBy(e => PlanarM(e.PositionWorld, mid)).ToList();
        Agent enemy = threats.FirstOrDefault();
        Agent target = null;
        Vector3 goal;
        switch (kind)
        {
            case Kind.Withdraw:
                if (enemy == null) return "no enemy to withdraw from";
                if (point.HasValue) goal = point.Value;
                else
                {
                    var away = WithdrawalRules.AwayFrom(P(mid), P(enemy.PositionWorld));
                    if (double.IsNaN(away.X)) return "standing on the enemy: no way to tell back from forward";
                    var edge = who[0].Map.Data.Bounds; // off the map's edge: brought back onto it
                    goal = Fight.Vec(new Pos(Math.Clamp(away.X, 0, edge.X - 1), away.Y, Math.Clamp(away.Z, 0, edge.Z - 1)));
                }
                break;
            case Kind.Advance:
                if (!point.HasValue) return "no point to advance on";
                goal = point.Value;
                break;
            case Kind.Press:
                target = PressTarget(who[0], point ?? enemy?.PositionWorld ?? mid, null);
                if (target == null) return "no enemy to press";
                goal = target.PositionWorld;
                break;
            default:
                if (!point.HasValue && enemy == null) return "no point or enemy to charge";
                goal = point ?? enemy.PositionWorld;
                break;
        }
        var reach = ReachableNear(who[0], Snap(goal), 4);
        if (!reach.HasValue) return "nobody can reach that point";
        goal = reach.Value;
        if (who.All(a => PlanarM(a.PositionWorld, goal) <= WithdrawalRules.ArriveM)) return "already there";

        foreach (var a in who)
            if (Of.TryGetValue(a, out var old) && old != null) Drop(old, a, "a new order");
        var op = new Op
        {
            Kind = kind, Members = who, Group = g, Why = why, Ordered = ordered,
            Goal = goal, Point = point ?? goal, Target = target, Since = now, LastContact = now, Threats = threats,
        };
        op.TeamAt[0] = op.TeamAt[1] = now;
        op.Name = g == null
            ? string.Join(", ", who.Take(4).Select(Who)) + (who.Count > 4 ? $" +{who.Count - 4}" : "")
            : $"{g.Faction?.DecName ?? "?"} group ({Game.SideOf(who[0])})";
        // Nearest the enemy first (the goal stands for it on an advance with none in sight).
        var order = enemy != null && kind == Kind.Withdraw
            ? who.OrderBy(a => PlanarM(a.PositionWorld, enemy.PositionWorld)).ToList()
            : who.OrderBy(a => PlanarM(a.PositionWorld, goal)).ToList();
        for (int i = 0; i < order.Count; i++) op.Team[order[i]] = WithdrawalRules.TeamOf(i);
        if (kind == Kind.Charge) CastRoles(op);
        Ops.Add(op);
        foreach (var a in who) Of[a] = op;
        if (ordered) Ordered++;
        switch (kind)
        {
            case Kind.Withdraw: Withdrawals++; if (g != null) RaidWithdrawals++; break;
            case Kind.Advance: Advances++; if (g != null) RaidAdvances++; break;
            case Kind.Press: Presses++; break;
            default: Charges++; break;
        }
        string what = kind == Kind.Withdraw ? "withdraw by bounds" : kind == Kind.Advance ? "advance by bounds"
            : kind == Kind.Press ? $"press {Who(target)} by bounds" : "charge";
        string teams = kind == Kind.Charge
            ? $"charging {string.Join(", ", op.Chargers.Select(Who))}" + (op.Holders.Count > 0 ? $"; holding and firing {string.Join(", ", op.Holders.Select(Who))}" : "")
              + (who.Count - op.Chargers.Count - op.Holders.Count > 0 ? $"; following {string.Join(", ", who.Where(a => !op.Chargers.Contains(a) && !op.Holders.Contains(a)).Select(Who))}" : "")
            : $"teams {string.Join(", ", order.Where(a => op.Team[a] == 0).Select(Who))} / {string.Join(", ", order.Where(a => op.Team[a] == 1).Select(Who))}";
        CombatCoreMod.Log($"Withdrawal: {op.Name} — {what} to {goal.ToMapSpace()}, {PlanarM(mid, goal):0} m ({why}; " +
            $"{(enemy == null ? "no enemy in sight" : $"{Who(enemy)} {PlanarM(mid, enemy.PositionWorld):0} m off")}); {teams}");
        if (kind == Kind.Charge) StartCharge(op, now);
        else StartBound(op, now);
        return null;
    }

    /// <summary>The enemy a press goes for: the nearest one to the point, able and unbroken.</summary>
    private static Agent PressTarget(Agent a, Vector3 near, Agent not)
    {
        return Fight.ThreatsNear(a, 30, 200).Where(e => e != not && !Broke(e) && PlanarM(e.PositionWorld, near) <= ContactM)
            .OrderBy(e => PlanarM(e.PositionWorld, near)).FirstOrDefault();
    }

    /// <summary>Who charges, who holds, who follows: the assault charges, supports and marksmen hold
    /// their ground, the rest close behind. With no assault named, all who close charge.</summary>
    private static void CastRoles(Op op)
    {
        foreach (var a in op.Members)
        {
            var role = Roles.Of(a);
            if (role == FightRole.Assault) op.Chargers.Add(a);
            else if (RoleRules.HoldsGround(role) && Gun(a) != null) op.Holders.Add(a);
        }
        if (op.Chargers.Count == 0)
            foreach (var a in op.Members.Where(m => !op.Holders.Contains(m))) op.Chargers.Add(a);
    }

    // ---------------------------------------------------------------- bounds

    private static PostureType PostureOf(int gait) =>
        gait == 1 ? PostureTypeOf.Crouching : gait == 2 ? PostureTypeOf.Prone : PostureTypeOf.Standing;

    /// <summary>The moving team's next bound: how far each goes, where it ends (in cover if there is
    /// some short of the end), how he goes, and how long they are given.</summary>
    private static void StartBound(Op op, double clock)
    {
        op.Bounds++;
        Bounds++;
        op.To.Clear();
        op.Gait.Clear();
        op.Move.Clear();
        op.Landed.Clear();
        var movers = op.Members.Where(m => WithdrawalRules.Moves(op.Team.GetValueOrDefault(m), op.Moving, Gun(m) != null)).ToList();
        var cover = op.Members.Where(m => !movers.Contains(m)).ToList();
        double rear = cover.Count == 0 ? double.NaN : cover.Min(c => ToGo(op, c));
        double turn = 0;
        var went = new List<string>();
        foreach (var m in movers)
        {
            var me = m.PositionWorld;
            double my = ToGo(op, m);
            double len = WithdrawalRules.BoundLength(my, rear);
            if (len < 1) { op.Landed.Add(m); continue; }
            var dir = op.Goal - me;
            dir.Y = 0;
            if (dir.LengthSquared() < 0.01f) { op.Landed.Add(m); continue; }
            dir = dir.Normalized();
            var end = Snap(me + dir * (float)len);
            bool toCover = false;
            if (op.Threats.Count > 0)
                foreach (var c in Fight.CoverCandidatesNear(m, op.Threats, 3, end)
                             .Where(c => c.HiddenCrouched).OrderBy(c => PlanarM(Fight.Vec(c.At), end)))
                {
                    var at = Fight.Vec(c.At);
                    if (PlanarM(at, op.Goal) > my - 1) continue; // it must gain ground
                    var near = ReachableNear(m, at, 0);
                    if (!near.HasValue) continue;
                    end = near.Value;
                    toCover = true;
                    break;
                }
            var spot = toCover ? end : ReachableNear(m, end, 2);
            if (!spot.HasValue) { op.Landed.Add(m); Why("bound: no ground to reach"); continue; }
            var tier = CombatCoreMod.TrainingOf(m).Tier;
            int gait = WithdrawalRules.BoundPosture(tier, toCover, Fight.RecentlyUnderFire(m));
            op.To[m] = spot.Value;
            op.Gait[m] = gait;
            if (toCover) ToCover++;
            if (gait == 2) Crawled++;
            double metres = PlanarM(me, spot.Value);
            turn = Math.Max(turn, WithdrawalRules.TurnS(metres, Speed(m)));
            went.Add($"{Who(m)} {metres:0} m{(toCover ? " to cover" : gait == 2 ? " crawling" : "")}");
        }
        op.BoundSince = clock;
        op.TurnS = turn;
        op.Waiting = false;
        double gap = op.Members.Average(m => ToGo(op, m));
        if (gap < op.BestGap - 1) { op.BestGap = gap; op.NoGain = 0; }
        else op.NoGain++;
        if (Bounds <= 200 && went.Count > 0)
            CombatCoreMod.Log($"Withdrawal: {op.Name} — bound {op.Bounds}: {string.Join(", ", went)}; " +
                (cover.Count == 0 ? "nobody covers" : $"{string.Join(", ", cover.Select(Who))} cover") + $"; {op.Rounds} round(s) fired so far");
        foreach (var m in op.Members.ToList()) Hand(m, Decide(m) as Task);
    }

    /// <summary>The assault runs for the point at once, standing.</summary>
    private static void StartCharge(Op op, double clock)
    {
        op.BoundSince = clock;
        int i = 0;
        foreach (var c in op.Chargers)
        {
            var offset = new Vector3(i % 3 - 1, 0, i / 3);
            var spot = ReachableNear(c, Snap(op.Goal + offset), 2) ?? op.Goal;
            op.To[c] = spot;
            op.Gait[c] = 0;
            i++;
        }
        foreach (var m in op.Members.ToList()) Hand(m, Decide(m) as Task);
    }

    // ---------------------------------------------------------------- decide

    internal static object Decide(object pawn)
    {
        if (Off || pawn is not Agent a || !Of.TryGetValue(a, out Op op) || Out(a)) return null;
        try
        {
            if (IsColonist(a) && CoreTasks.PlayersOrder(a) && !OurTask(a, op)) return null;
            if (op.To.TryGetValue(a, out var to) && !op.Landed.Contains(a))
            {
                if (op.Move.TryGetValue(a, out Task moving) && a.ActiveTask == moving) return moving;
                if (PlanarM(a.PositionWorld, to) <= LandedM) op.Landed.Add(a);
                else
                {
                    var move = new TaskMove(a, to, false, false);
                    if (move.CanComplete())
                    {
                        a.Combat.DesiredPosture = PostureOf(op.Gait.GetValueOrDefault(a));
                        op.Move[a] = move;
                        return move;
                    }
                    Why("bound: no way there");
                    op.Landed.Add(a);
                }
            }
            return HoldTask(a, op);
        }
        catch (Exception e)
        {
            CombatCoreMod.Log("withdrawal decide failed: " + e.Message);
            return null;
        }
    }

    private static bool OurTask(Agent a, Op op) =>
        op.Move.TryGetValue(a, out Task move) && a.ActiveTask == move
        || op.Hold.TryGetValue(a, out Task hold) && a.ActiveTask == hold;

    /// <summary>What a man does who is not moving: he shoots what he can hit, and puts fire on
    /// what he cannot. On a charge, a ground-holder fires only on what was sighted lately.</summary>
    private static Task HoldTask(Agent a, Op op)
    {
        double clock = Game.Now() / 100.0;
        Agent target = op.Kind == Kind.Charge && op.Holders.Contains(a)
            ? op.Sighted.Where(kv => !Broke(kv.Key) && clock - kv.Value <= RoleRules.SupportSightingS && clock >= kv.Value)
                .OrderBy(kv => PlanarM(kv.Key.PositionWorld, a.PositionWorld)).Select(kv => kv.Key).FirstOrDefault()
            : op.Threats.Where(e => !Broke(e)).OrderBy(e => PlanarM(e.PositionWorld, a.PositionWorld)).FirstOrDefault();
        string covering = op.Kind == Kind.Withdraw ? "covering the withdrawal" : op.Kind == Kind.Charge ? "firing for the charge" : "covering the advance";
        if (op.Hold.TryGetValue(a, out Task held) && a.ActiveTask == held)
        {
            bool canShootNow = !(held is TaskFight) && !IsColonist(a) && target != null && CanHit(a, target);
            if (!canShootNow)
            {
                if (!(held is TaskFight) && target != null && !CanHit(a, target)) Suppressive.Request(a, target, covering);
                return held;
            }
        }
        if (a.Combat.DesiredPosture == null || a.Combat.DesiredPosture == PostureTypeOf.Standing)
            a.Combat.DesiredPosture = PostureTypeOf.Crouching;
        if (target != null && Gun(a) != null)
        {
            if (!IsColonist(a) && CanHit(a, target)) return op.Hold[a] = new TaskFight(a, target);
            if (!CanHit(a, target)) Suppressive.Request(a, target, covering);
        }
        if (op.Hold.TryGetValue(a, out Task idle) && a.ActiveTask == idle && !(idle is TaskFight)) return idle;
        return op.Hold[a] = IsColonist(a) ? new TaskCombatIdle(a) : NpcPosture.HoldTask(a);
    }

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
        catch { }
    }

    /// <summary>A round fired by one of them: counted as covering fire or as fire on the move.</summary>
    internal static void Launched(Agent shooter)
    {
        if (Off || shooter == null || !Of.TryGetValue(shooter, out Op op)) return;
        op.Rounds++;
        if (op.To.ContainsKey(shooter) && !op.Landed.Contains(shooter)) MoveRounds++;
        else CoverRounds++;
    }

    // ------------------------------------------------------------------ tick

    internal static void FrameTick()
    {
        if (Off) return;
        try
        {
            Map map = World.Active?.ActiveMap;
            if (map == null) return;
            double clock = Game.Now() / 100.0;
            if (clock - _lastTick < 0.5 && clock >= _lastTick) return;
            _lastTick = clock;
            foreach (Op op in Ops.ToList()) Step(op, clock);
            Scan(map, clock);
        }
        catch (Exception e) { CombatCoreMod.Log("withdrawal tick failed: " + e.Message); }
    }

    private static void Drop(Op op, Agent a, string why)
    {
        op.Members.Remove(a);
        op.Chargers.Remove(a);
        op.Holders.Remove(a);
        op.To.Remove(a);
        op.Move.Remove(a);
        op.Hold.Remove(a);
        op.Landed.Remove(a);
        if (Of.TryGetValue(a, out var mine) && mine == op) Of.Remove(a);
        CombatCoreMod.Log($"Withdrawal: {op.Name} — {Who(a)} drops out ({why})");
    }

    private static void Step(Op op, double clock)
    {
        foreach (Agent d in op.Members.ToList())
        {
            string reason = d == null || !d.IsSpawned || d.IsDeadOrDowned ? "down"
                : Out(d) ? "held back wounded, routed, fled or undrafted"
                : IsColonist(d) && CoreTasks.PlayersOrder(d) && !OurTask(d, op) ? "the player's order"
                : null;
            if (reason != null) Drop(op, d, reason);
        }
        if (op.Members.Count == 0) { End(op, "everyone is out of it", clock); return; }
        // A raid's own advance lasts while the raid is on the attack.
        if (op.Group != null && !op.Ordered && op.Kind != Kind.Withdraw && !Raids.Assaulting(op.Group))
        { End(op, Raids.Leaving(op.Members[0]) ? "its raid pulls out" : "its raid is no longer on the attack", clock); return; }

        op.Threats = op.Members.SelectMany(m => Fight.ThreatsNear(m, 3, ContactM)).Distinct().ToList();
        if (op.Threats.Count > 0 || op.Members.Any(Fight.RecentlyUnderFire)) op.LastContact = clock;
        foreach (var m in op.Members)
            foreach (var e in op.Threats)
                if (Fight.SeenNow(m, new List<Agent> { e })) op.Sighted[e] = clock;

        if (op.Kind == Kind.Press && Broke(op.Target))
        {
            var was = op.Target;
            op.Target = PressTarget(op.Members[0], op.Point, was);
            if (op.Target == null) { End(op, $"{Who(was)} is down or broke, and no other enemy is there", clock); return; }
            op.Goal = ReachableNear(op.Members[0], Snap(op.Target.PositionWorld), 4) ?? op.Target.PositionWorld;
            op.BestGap = double.PositiveInfinity;
            Retargets++;
            CombatCoreMod.Log($"Withdrawal: {op.Name} — {Who(was)} is out of it; presses on to {Who(op.Target)}, {PlanarM(op.Members[0].PositionWorld, op.Goal):0} m");
        }

        if (op.Kind == Kind.Charge) { StepCharge(op, clock); return; }

        bool arrived = op.Members.All(m => ToGo(op, m) <= WithdrawalRules.ArriveM);
        double sinceContact = op.Kind == Kind.Withdraw ? clock - op.LastContact : 0;
        if (WithdrawalRules.Over(arrived, sinceContact, clock - op.Since, op.NoGain))
        {
            End(op, arrived ? (op.Kind == Kind.Press ? $"closed on {Who(op.Target)}" : "reached the point")
                : sinceContact >= 8 ? "out of contact 8s"
                : clock - op.Since >= WithdrawalRules.MaxS ? $"ran out its {WithdrawalRules.MaxS:0}s"
                : $"{op.NoGain} bounds without gain", clock);
            return;
        }

        if (!op.Waiting)
        {
            foreach (var m in op.To.Keys.ToList())
            {
                if (op.Landed.Contains(m)) continue;
                if (PlanarM(m.PositionWorld, op.To[m]) <= LandedM) op.Landed.Add(m);
            }
            bool done = op.To.Keys.All(op.Landed.Contains) || clock - op.BoundSince >= op.TurnS;
            if (!done)
            {
                Rehand(op);
                return;
            }
            // The bound is over: that team holds its place now, and the other is due.
            op.TeamAt[op.Moving] = clock;
            op.Moving = 1 - op.Moving;
            op.Waiting = true;
            foreach (var m in op.To.Keys.ToList()) { op.Landed.Add(m); if (op.Members.Contains(m)) Hand(m, Decide(m) as Task); }
        }
        // A withdrawing team gives ground again only after BreakS at its place.
        if (op.Kind == Kind.Withdraw && clock - op.TeamAt[op.Moving] < WithdrawalRules.BreakS)
        {
            Rehand(op);
            return;
        }
        // A press aims each bound at where its enemy is now.
        if (op.Kind == Kind.Press && op.Target != null)
            op.Goal = ReachableNear(op.Members[0], Snap(op.Target.PositionWorld), 4) ?? op.Goal;
        StartBound(op, clock);
    }

    /// <summary>A man left idle, or held by something else, gets his bound or his hold again.</summary>
    private static void Rehand(Op op)
    {
        foreach (var m in op.Members.ToList())
        {
            if (OurTask(m, op)) continue;
            var current = m.ActiveTask;
            if (current == null || current is TaskCombatIdle || NpcPosture.IsHeld(m)) Hand(m, Decide(m) as Task);
        }
    }

    private static void StepCharge(Op op, double clock)
    {
        if (op.Chargers.Count == 0) { End(op, "the assault is out of it", clock); return; }
        foreach (var c in op.Chargers)
        {
            if (op.Landed.Contains(c) || !op.To.TryGetValue(c, out var to)) continue;
            if (PlanarM(c.PositionWorld, to) <= LandedM || ToGo(op, c) <= WithdrawalRules.ArriveM) op.Landed.Add(c);
        }
        // The rearmost charger: the one with the furthest yet to go.
        double rear = op.Chargers.Max(c => ToGo(op, c));
        bool lead = clock - op.Since >= RoleRules.AssaultLeadS;
        bool following = false;
        foreach (var f in op.Members.Where(m => !op.Chargers.Contains(m) && !op.Holders.Contains(m)).ToList())
        {
            if (!lead) continue;
            if (op.To.TryGetValue(f, out var to) && !op.Landed.Contains(f))
            {
                if (PlanarM(f.PositionWorld, to) > LandedM && op.Move.TryGetValue(f, out var mv) && f.ActiveTask == mv) { following = true; continue; }
                op.Landed.Add(f);
            }
            double my = ToGo(op, f);
            double step = RoleRules.RearStep(my, rear);
            if (step < 1) continue;
            var dir = op.Goal - f.PositionWorld;
            dir.Y = 0;
            if (dir.LengthSquared() < 0.01f) continue;
            var spot = ReachableNear(f, Snap(f.PositionWorld + dir.Normalized() * (float)step), 1);
            if (!spot.HasValue) continue;
            op.To[f] = spot.Value;
            op.Gait[f] = 0;
            op.Move.Remove(f);
            op.Landed.Remove(f);
            Steps++;
            following = true;
            Hand(f, Decide(f) as Task);
        }
        bool charged = op.Chargers.All(op.Landed.Contains);
        if (charged && lead && !following)
        {
            End(op, op.Chargers.Any(c => ToGo(op, c) <= WithdrawalRules.ArriveM) ? "the charge went home" : "the charge stopped short", clock);
            return;
        }
        if (WithdrawalRules.Over(false, 0, clock - op.Since, 0))
        {
            End(op, $"ran out its {WithdrawalRules.MaxS:0}s", clock);
            return;
        }
        Rehand(op);
    }

    private static void End(Op op, string why, double clock)
    {
        Ops.Remove(op);
        foreach (Agent d in op.Members.ToList())
        {
            if (Of.TryGetValue(d, out var mine) && mine == op) Of.Remove(d);
            try { if (!d.IsDeadOrDowned) d.RefreshActiveTask(); }
            catch { }
        }
        if (op.Group != null) RaidAt[op.Group] = clock;
        Ended++;
        string kind = why.Contains(" is down or broke") ? "the enemy there is down or broke"
            : why.StartsWith("ran out") ? "ran out its time"
            : why.Contains("bounds without gain") ? "bounds without gain"
            : why.StartsWith("closed on") ? "closed on the enemy"
            : why;
        EndWhy[kind] = EndWhy.GetValueOrDefault(kind) + 1L;
        CombatCoreMod.Log($"Withdrawal: {op.Name} — {op.Kind.ToString().ToLowerInvariant()} over after {clock - op.Since:0}s: {why}. " +
            $"{op.Bounds} bound(s), {op.Rounds} round(s) fired; {op.Members.Count} still in it");
    }

    // ------------------------------------------------------------- raids

    private static void Scan(Map map, double clock)
    {
        List<AgentGroup> groups = map.AgentGroupManager?.Groups?.ToList() ?? new List<AgentGroup>();
        foreach (AgentGroup g in groups)
        {
            if (g?.Agents == null || g.Faction == FactionDecOf.Player) continue;
            if (RaidAt.TryGetValue(g, out double last) && clock - last < RaidAgainS && clock >= last) continue;
            List<Agent> able = g.Agents.Where(a => !Out(a)).ToList();
            if (able.Count < 2 || able.Any(a => Of.ContainsKey(a))) continue;
            bool leaving = Raids.Leaving(able[0]);
            if (leaving)
            {
                // A raid pulling out while still in contact gives ground by bounds.
                if (!able.Any(a => Fight.RecentlyUnderFire(a) || Fight.ThreatsNear(a, 1, ContactM).Count > 0)) continue;
                Vector3? exit = null;
                try { if (g.Objective is Objective_VisitBase v) exit = v.LeavePoint.ToWorldSpace(); } catch { }
                string failed = Begin(Kind.Withdraw, able, exit, g, "its raid pulls out under fire", false);
                RaidAt[g] = clock;
                if (failed != null) Why("raid withdrawal: " + failed);
                continue;
            }
            if (NoAutoAdvance || !Raids.Assaulting(g)) continue;
            if (able.Any(Flanking.Has)) continue;
            bool sees = false;
            try { sees = g.KnownEnemies != null && g.KnownEnemies.Count > 0; } catch { }
            if (!sees) continue;
            var guns = able.Where(a => Gun(a) != null).ToList();
            if (guns.Count < 2) { Why("raid advance: fewer than 2 guns"); continue; }
            Vector3 mid = able.Aggregate(Vector3.Zero, (s, a) => s + a.PositionWorld) / able.Count;
            Agent enemy = g.KnownEnemies.Where(e => e != null && !Broke(e)).OrderBy(e => PlanarM(e.PositionWorld, mid)).FirstOrDefault();
            if (enemy == null) continue;
            // A firing distance: half the middle gun's reach, between 10 and 30 m.
            var ranges = guns.Select(a => (double)Gun(a).WeaponDec.Range).OrderBy(r => r).ToList();
            double standoff = Math.Max(10, Math.Min(30, ranges[ranges.Count / 2] * 0.5));
            double off = PlanarM(mid, enemy.PositionWorld);
            if (off <= standoff + WithdrawalRules.BoundM) continue; // close enough to fight from here
            var dir = mid - enemy.PositionWorld;
            dir.Y = 0;
            var point = enemy.PositionWorld + dir.Normalized() * (float)standoff;
            string why = Begin(Kind.Advance, able, point, g, $"a raid on the attack, {Who(enemy)} {off:0} m off: closes to {standoff:0} m", false);
            RaidAt[g] = clock;
            if (why != null) Why("raid advance: " + why);
        }
        if (RaidAt.Count > 50)
            foreach (AgentGroup g in RaidAt.Keys.ToList())
                if (!groups.Contains(g)) RaidAt.Remove(g);
    }

    internal static string Report()
    {
        string ends = string.Join(", ", EndWhy.Select(kv => kv.Key + " " + kv.Value));
        string nots = string.Join(", ", WhyNot.Select(kv => kv.Key + " " + kv.Value));
        return $"withdrawal{(Off ? " (OFF)" : "")}{(NoAutoAdvance ? " (raids advance only on order)" : "")}: withdrawals {Withdrawals} (raids pulling out {RaidWithdrawals}) " +
            $"advances {Advances} (raids {RaidAdvances}) presses {Presses} (on to the next enemy {Retargets}) charges {Charges} (follow-up steps {Steps}) ordered {Ordered} " +
            $"bounds {Bounds} (to cover {ToCover}, crawled {Crawled}) rounds covering {CoverRounds} on the move {MoveRounds} ended {Ended} [{ends}] active {Ops.Count} [not: {nots}]";
    }
}
