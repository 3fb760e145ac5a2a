using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ascent;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Engine;
using Ascent.Maps;
using static Ascent.Maps.Pathfinder;
using Ascent.Worlds;
using Godot;
using AI = Ascent.AI;

namespace AshCombatCore;

/// <summary>
/// Cover the downed: when a fighter goes down, the nearest able friend stands over them, between
/// the downed and the enemy, until the downed is up or dead, or nobody has been near for a while.
/// </summary>
internal static class CoverDowned
{
    internal const string Id = "core.cover_downed";
    internal static readonly bool Off = File.Exists(Path.Combine(Path.GetTempPath(), "ashcombatcore.nocoverdowned"));

    private static readonly Dictionary<string, long> EndWhy = new();
    internal static long Shifts, Guards, Moves, Returns, Menaced, LootKeptOff, Downed, WentDown, GotUp, DiedDown, LeftBehind;
    private static double UpS, DiedS;
    internal static long HitsWhileDown, HitsWhileDownFriendly, HitsAimedAtDowned, DowningHits;
    private static readonly Dictionary<string, long> WhyNot = new();

    private sealed class Guard
    {
        public Agent Friend;
        public double Since, LastEnemy;
        public AI.Task Move;
        public int Menaces;
        public readonly List<string> HitsWhileGuarded = new();
        public double LastShift;
    }
    private sealed class DownRec
    {
        public double Since, MaxBleed;
        public string Cause;
        public Vector3 At;
        public bool Left;
    }

    private static void Why(string k) => WhyNot[k] = WhyNot.GetValueOrDefault(k) + 1;
    private static readonly Dictionary<Agent, Guard> Of = new();
    private static readonly Dictionary<Agent, Agent> GuardOf = new();
    private static readonly Dictionary<Agent, DownRec> Downs = new();
    private static readonly Dictionary<Agent, string> DownCause = new();
    private static readonly HashSet<Agent> SeenDown = new();
    private static double _lastTick = double.NegativeInfinity;
    private static readonly string DevFile = Path.Combine(Path.GetTempPath(), "ashcombatcore.downdev");

    internal static bool Has(Agent a) => !Off && a != null && Of.ContainsKey(a);

    internal static Agent FriendOf(Agent a) => a != null && Of.TryGetValue(a, out var g) ? g.Friend : null;

    internal static void Release(Agent a, string why)
    {
        if (a != null && Of.TryGetValue(a, out var g)) End(a, g, why, Game.Now() / 100.0);
    }

    /// <summary>Is this downed agent being stood over by a guard close to it.</summary>
    internal static bool Guarded(Agent downed)
    {
        if (Off || downed == null) return false;
        if (!GuardOf.TryGetValue(downed, out var g) || g == null || g.IsDeadOrDowned) return false;
        return PlanarM(g.PositionWorld, downed.PositionWorld) <= 5;
    }

    /// <summary>The guard's fight placement is held around the friend.</summary>
    internal static void Clamp(Agent a, ref Fight.Placement p)
    {
        if (Off || a == null || !Of.TryGetValue(a, out var g) || g.Friend == null) return;
        var f = g.Friend.PositionWorld;
        p.Slot = new Pos(f.X, f.Y, f.Z);
        p.MaxFromSlot = 4;
        p.MaxRunTiles = Math.Min(p.MaxRunTiles, 9);
    }

    /// <summary>The enemy the guard should turn onto: a man shooting at the friend before any
    /// other, else the nearest one menacing the friend, and only one the guard can attack.</summary>
    internal static Agent Menace(Agent a, Weapon w)
    {
        if (Off || a == null || w == null || !Of.TryGetValue(a, out var g) || g.Friend == null) return null;
        Agent best = null;
        // best: the man actually shooting at the friend always wins, until there is none at all.
        double bestM = double.MaxValue;
        bool bestOnFriend = false;
        foreach (var n in Fight.ThreatsNear(a, 8, w.WeaponDec.Range + 1f))
        {
            bool onFriend = Targeting.TargetOf(n) == g.Friend;
            double m = PlanarM(n.PositionWorld, g.Friend.PositionWorld);
            if (!onFriend && !CoverDownedRules.Menaces(m)) continue;  // Not ours
            if (bestOnFriend && !onFriend) continue;                  // one shooting at the friend outranks it
            if (onFriend != bestOnFriend || m < bestM)
            {
                // Only a man the guard can actually attack counts.
                bool attacks;
                try
                {
                    attacks = a.Attack.CanAttackTarget(n, out _, w, forceLoS: true);
                }
                catch { attacks = false; }
                if (attacks) { best = n; bestM = m; bestOnFriend = onFriend; }
            }
        }
        return best;
    }

    internal static void SwappedTo(Agent a, Agent e)
    {
        if (!Of.TryGetValue(a, out var g)) return;
        Menaced++;
        if (g.Menaces++ < 3)
            CombatCoreMod.Log($"Cover the downed: {Who(a)} ({Game.SideOf(a)}) turns on {Who(e)}, {PlanarM(e.PositionWorld, g.Friend.PositionWorld):0} m from {Who(g.Friend)}{(Targeting.TargetOf(e) == g.Friend ? " — it is shooting at them" : "")}");
    }

    internal static void KeptOffLoot(Agent raider, Agent downed)
    {
        LootKeptOff++;
        if (LootKeptOff <= 20) CombatCoreMod.Log($"Cover the downed: {Who(raider)} leaves {Who(downed)}'s gear alone — {Who(GuardOf.GetValueOrDefault(downed))} stands over them");
    }

    private static double PlanarM(Vector3 p, Vector3 q)
    {
        double dx = p.X - q.X, dz = p.Z - q.Z;
        return Math.Sqrt((dx * dx) + (dz * dz));
    }

    private static Pos P(Vector3 v) => new(v.X, v.Y, v.Z);
    private static Vector3 Snap(Vector3 w) => w.ToMapSpace().ToWorldSpace();
    private static string Who(Agent a) => a?.ShortNameOrLabel ?? "nobody";
    private static bool IsColonist(Agent a) => a.Group == null;

    private static bool DownedNotDead(Agent d)
    {
        try { return d != null && d.IsSpawned && d.Health != null && d.Health.IsDowned && !d.Health.IsDead; }
        catch { return false; }
    }
    private static Weapon Arms(Agent a) { try { return a.Inventory?.PrimaryWeapon; } catch { return null; } }

    /// <summary>Why this man cannot guard now, or null; ends says whether the reason ends a
    /// guard he already holds.</summary>
    private static string NotReady(Agent a, out bool ends)
    {
        ends = true;
        if (a == null || a.IsDeadOrDowned || !a.IsSpawned || a.Combat == null) return "down";
        if (Arms(a) == null) return "unarmed";
        if (IsColonist(a) && !a.Combat.IsDrafted) return "not drafted";
        // A raid that has decided to go has left its stand.
        if (!IsColonist(a) && Raids.Leaving(a)) return "its group is leaving";
        // A man held back broken or wounded takes the orders the raid gives those men.
        if (Wounded.HoldsBack(a)) return "held back wounded or routing";
        // A man under the withdraw ladder takes its orders.
        if (Withdrawal.Has(a)) return Withdrawal.InAdvance(a) ? "advancing (a charge or a bound forward)" : "withdrawing";
        // A man holding his fire is waiting on an ambush: his post is where he waits.
        if (FireDiscipline.Holding(a)) return "holding fire (an ambush stays put)";
        // A man on a chase is not ours to send away.
        if (Pursuit.Has(a)) return "chasing";
        // A doctor at work and a man dragging a friend have tasks that are theirs and not ours.
        if (CombatMedic.Has(a)) return "a medic at work";
        if (Drag.Has(a)) return "dragging a friend";
        ends = false;
        // A pinned man keeps his guard but cannot move for it now.
        if (Fight.LevelOf(a) == SuppressionLevel.Pinned) return "pinned";
        return null;
    }

    // ----- the pursuit question: where is this guard's next step (runs on the main thread) ---

    internal static object Decide(object pawn)
    {
        if (Off || pawn is not Agent a || !Of.TryGetValue(a, out var g)) return null;
        try
        {
            var cur = a.ActiveTask;
            if (g.Move != null && ReferenceEquals(cur, g.Move)) return g.Move;  // still walking it
            // A colonist given a thing to do other than his idle job is not ours to send away.
            if (IsColonist(a) && cur != null && cur is not AI.TaskCombatIdle)
            { Why("C busy: " + cur.GetType().Name); return null; }

            double now = Game.Now() / 100.0;
            double dFriend = PlanarM(a.PositionWorld, g.Friend.PositionWorld);
            // With no move of his own, a guard that has the friend in an enemy's line shifts to
            // their side, at most every three seconds; one that has drifted from the friend goes back.
            // A pinned guard makes no move.
            bool hit = g.Move == null && now - g.LastShift > 3 && FriendInLine(a, g.Friend);
            if (hit) g.LastShift = now;
            if ((hit || CoverDownedRules.Drifted(dFriend)) && NotReady(a, out _) == null)
            {
                var mv = MoveTo(a, g);
                if (mv != null) return mv;
            }
            // A guard already in place holds there: a colonist keeps what he has, an NPC keeps
            // or takes the hold task.
            if (IsColonist(a)) return null;
            if (NpcPosture.IsHeld(a)) return cur;   // He has ground: the hold keeps him on it.
            return NpcPosture.HoldTask(a);
        }
        catch (Exception e) { CombatCoreMod.Log("cover the downed decide failed: " + e.Message); return null; }
    }

    private static AI.Task MoveTo(Agent a, Guard g)
    {
        // Toward the friend but offset toward the enemy, clamped into the stand. The spot
        // is asked of the pure rule; the map lookup and the path are this file's.
        var threat = Fight.ThreatsNear(g.Friend, 1).FirstOrDefault();
        var fp = P(g.Friend.PositionWorld);
        var spot = CoverDownedRules.SpotFor(fp, threat != null ? P(threat.PositionWorld) : default,
            threat != null, P(a.PositionWorld));
        var stand = Reachable(a, Snap(new Vector3((float)spot.X, g.Friend.PositionWorld.Y,
            (float)spot.Z)), g.Friend);
        if (stand == null) { Why("no way to the friend"); return null; }
        var move = new AI.TaskMove(a, stand.Value, false, false);
        if (!move.CanComplete()) { Why("no way to the friend"); return null; }
        // The guard crouches at his stand.
        a.Combat.DesiredPosture = PostureTypeOf.Crouching;
        BestRange.Track(move, a, PostureTypeOf.Crouching);
        if (g.Move == null) Moves++; else Returns++;
        g.Move = move;
        return move;
    }

    /// <summary>The guard's stand as a reachable spot: the stand itself, or one or two steps to
    /// either side, kept within 4 m of the friend.</summary>
    private static Vector3? Reachable(Agent a, Vector3 w, Agent friend)
    {
        foreach (int step in new[] { 0, 1, 2 })
            foreach (var (dx, dz) in step == 0 ? new[] { (0, 0) }
                : new[] { (step, 0), (-step, 0), (0, step), (0, -step) })
            {
                var spot = Snap(new Vector3(w.X + dx, w.Y, w.Z + dz));
                if (PlanarM(spot, friend.PositionWorld) > 4) continue;
                try { if (a.PathFinder.IsPathReachable(spot)) return spot; }
                catch { /* try the next standing spot */ }
            }
        return null;
    }

    // ----- the watch -------------------------------------------------------------------------

    internal static void FrameTick()
    {
        if (Off) return;
        try
        {
            var map = World.Active?.ActiveMap;
            if (map == null) return;
            double now = Game.Now() / 100.0;
            if (now - _lastTick < 0.25 && now >= _lastTick) return;
            _lastTick = now;
            // A dev request downs a man whenever the file appears.
            if (DevFiles.Exists(DevFile)) Dev(map);
            foreach (var kv in Of.ToList()) Step(kv.Key, kv.Value, now);
            Assign(map, now);
        }
        catch (Exception e) { CombatCoreMod.Log("cover the downed tick failed: " + e.Message); }
    }

    private static void Assign(Map map, double clock)
    {
        var all = map.GetSpawnedEntities<Agent>().ToList();
        // Lifecycle before the guard bookkeeping.
        SeenDown.Clear();
        foreach (var a in all) if (DownedNotDead(a)) SeenDown.Add(a);
        Lifecycle(all, clock);
        foreach (var d in all)
        {
            if (!DownedNotDead(d) || d.Faction == null) continue;
            // One guard already on this man: done.
            if (GuardOf.TryGetValue(d, out var ex) && ex != null && Of.ContainsKey(ex)) continue;
            if (Drag.Dragging(d)) continue;  // Somebody is getting him out.
            var threat = Fight.ThreatsNear(d, 1).FirstOrDefault();
            if (threat == null) continue;    // Nobody close: no guard needed.
            Agent best = null;
            double bestM = double.MaxValue;
            TrainingTier bestT = TrainingTier.Trained;
            foreach (var n in all)
            {
                if (ReferenceEquals(n, d) || n.Faction != d.Faction || n.IsDeadOrDowned) continue;
                if (Of.ContainsKey(n)) continue;
                double m = PlanarM(n.PositionWorld, d.PositionWorld);
                if (m > 30 || m >= bestM) continue;
                string no = NotReady(n, out _);
                if (no != null) { Why((IsColonist(n) ? "C " : "N ") + no); continue; }
                // A colonist already tasked is not taken from his work.
                if (IsColonist(n) && n.ActiveTask != null && n.ActiveTask is not AI.TaskCombatIdle)
                { Why("C busy: " + n.ActiveTask.GetType().Name); continue; }
                var tt = CombatCoreMod.TrainingOf(n).Tier;  // Training: how far a man may come to answer
                if (!CoverDownedRules.Answers(tt, m)) { Why("too far for its training"); continue; }
                best = n; bestM = m; bestT = tt;
            }
            if (best == null) continue;
            var g = new Guard { Friend = d, Since = clock, LastEnemy = clock };
            Of[best] = g;
            GuardOf[d] = best;
            Guards++;
            CombatCoreMod.Log($"Cover the downed: {Who(best)} ({bestT}, {Game.SideOf(best)}) goes to cover {Who(d)}, down {bestM:0} m away — {Who(threat)} {PlanarM(threat.PositionWorld, d.PositionWorld):0} m from them");
            if (CoverDownedRules.Drifted(bestM))
            {
                var mv = MoveTo(best, g);
                if (mv != null) Hand(best, mv);
            }
            else
            {
                // Already over him: hold the spot (the colonist keeps his still task, which he
                // already has; an NPC takes the hold task).
                Hand(best, best.Group == null ? null : NpcPosture.HoldTask(best));
            }
        }
    }

    private static void Step(Agent a, Guard g, double clock)
    {
        var d = g.Friend;
        string why = NotReady(a, out var ends);
        if (why != null && ends) { End(a, g, why == "down" ? "went down itself" : why, clock); return; }
        bool dead = false;
        try { dead = d != null && d.Health != null && d.Health.IsDead; } catch { /* gone mid-frame */ }
        if (dead || d == null || !d.IsSpawned)
        {
            string hits = string.Join(", ", g.HitsWhileGuarded.GroupBy(x => x).Select(x => $"{x.Count()}× by {x.Key}"));
            End(a, g, dead ? "the friend died" : "the friend is gone", clock,
                hits.Length > 0 ? "shot while guarded: " + hits : "not shot while guarded");
            return;
        }
        if (!d.Health.IsDowned) { End(a, g, "the friend is back up", clock); return; }
        if (Fight.ThreatsNear(d, 1).Count > 0) g.LastEnemy = clock;
        if (CoverDownedRules.Over(false, clock - g.LastEnemy))
        { End(a, g, $"no enemy near for {CoverDownedRules.CalmS:0}s", clock); return; }

        double dFriend = PlanarM(a.PositionWorld, d.PositionWorld);
        var cur = a.ActiveTask;
        bool walking = g.Move != null && ReferenceEquals(cur, g.Move);
        if (IsColonist(a) && !walking && cur != null && cur is not AI.TaskCombatIdle && dFriend > 15)
        { End(a, g, "the player's order", clock); return; }

        // Turn on a man shooting at the friend, unless the guard has an attack order of his own.
        Turn(a, g);
        if (walking) return;   // Still walking to the stand.
        if (g.Move != null && g.Move.HasStarted) g.Move = null;
        // Move when the guard has drifted from the friend, or when the friend is in an enemy's
        // line (at most every three seconds), unless he is pinned.
        bool goIn = clock - g.LastShift > 3 && FriendInLine(a, d);
        if (why != null || (!CoverDownedRules.Drifted(dFriend) && !goIn)) return;
        // Only a man idle, holding, or fighting is moved.
        if (IsColonist(a) ? cur == null || cur is AI.TaskCombatIdle
                          : cur == null || NpcPosture.IsHeld(a) || cur is AI.TaskFight || cur is AI.TaskCombatIdle)
        {
            if (goIn) { g.LastShift = clock; Shifts++;
                if (Shifts <= 30) CombatCoreMod.Log($"Cover the downed: {Who(a)} has {Who(d)} in the enemy's line — moves to their side"); }
            var mv = MoveTo(a, g);
            if (mv != null) Hand(a, mv);
        }
    }

    /// <summary>The guard shoots the man shooting at the downed friend, when it can: ranged,
    /// loaded, holding no fire, and with no attack order of its own.</summary>
    private static void Turn(Agent a, Guard g)
    {
        try
        {
            if (a.Attack == null || a.Combat == null || a.Combat.AttackTarget != null || FireDiscipline.Holding(a)) return;
            var w = Arms(a);
            if (w == null || !w.WeaponDec.IsRanged || w.RequiresReload || Ammo.Reloading(a)) return;
            if (Menace(a, w) is not Agent e || Targeting.TargetOf(e) != g.Friend) return;
            if (a.Attack.IsAttacking && !a.Attack.IsFinished && Targeting.TargetOf(a) == e) return;  // already on it
            if (a.ActiveTask != null && !a.ActiveTask.AllowRangedAttacks) return;  // a task that refuses ranged fire
            if (a.Attack.IsAttacking && !a.Attack.IsFinished) a.Attack.AbortAttack();
            a.Attack.TryStartAttack(e, w, true);
            Targeting.MarkOurs(a, e);
            SwappedTo(a, e);
        }
        catch { /* planned-combat's own refusals stand */ }
    }

    /// <summary>Is an enemy near the guard placed so that the downed friend is in its line,
    /// and does it see the guard.</summary>
    private static bool FriendInLine(Agent a, Agent f)
    {
        foreach (var n in Fight.ThreatsNear(a, 4))
        {
            if (!CoverDownedRules.InLine(P(n.PositionWorld), P(a.PositionWorld), P(f.PositionWorld))) continue;
            bool sees = false; var hit = default(Vector3);
            try
            {
                sees = LineOfSight.IsVisibleTo(n, a, a.Map, n.PositionWorld,
                    n.Posture?.GetCurrentPosture() ?? PostureTypeOf.Standing, ref hit, false);
            }
            catch { sees = true; }
            if (sees) return true;
        }
        return false;
    }

    internal static void NoteHit(Agent v, Agent shooter, double dealt)
    {
        bool downed = false;
        try { downed = v.Health != null && v.Health.IsDowned; } catch { /* gone */ }
        if (!downed) return;
        if (!SeenDown.Contains(v)) { DowningHits++; DownCause[v] = $"{dealt:0} from {Who(shooter)}"; return; }
        HitsWhileDown++;
        bool own = shooter != null && shooter.Faction == v.Faction;
        if (own) HitsWhileDownFriendly++;
        var who = GuardOf.GetValueOrDefault(v);
        var aimed = Targeting.TargetOf(shooter);
        if (who != null && Of.TryGetValue(who, out var g))
            g.HitsWhileGuarded.Add($"{Who(shooter)}{(aimed == v ? " (aimed)" : "")}");
        if (aimed == v) HitsAimedAtDowned++;
        if (HitsWhileDown <= 30)
            CombatCoreMod.Log($"Cover the downed: {Who(v)} hit while down ({dealt:0}) by {Who(shooter)} ({(shooter == null ? "?" : own ? "OWN SIDE" : Game.SideOf(shooter).ToString())}{(shooter != null ? $", {PlanarM(shooter.PositionWorld, v.PositionWorld):0} m, aimed at {(aimed == v ? "THEM" : Who(aimed))}" : "")})" +
                (who != null ? $" — guard {Who(who)} {PlanarM(who.PositionWorld, v.PositionWorld):0} m from them" : " — no guard"));
    }

    private static void End(Agent a, Guard g, string why, double clock, string detail = null)
    {
        Of.Remove(a);
        if (g.Friend != null && GuardOf.TryGetValue(g.Friend, out var x) && ReferenceEquals(x, a))
            GuardOf.Remove(g.Friend);
        EndWhy[why] = EndWhy.GetValueOrDefault(why) + 1;
        CombatCoreMod.Log($"Cover the downed: {Who(a)} stands down from {Who(g.Friend)} after {clock - g.Since:0}s: {why}{(detail != null ? " (" + detail + ")" : "")}");
        if (a != null && !a.IsDeadOrDowned && a.Group != null && NpcPosture.IsHeld(a))
        { try { a.RefreshActiveTask(); } catch { /* left to itself */ } }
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
            else if (a.ActiveTask == null || a.ActiveTask is AI.TaskCombatIdle)
                a.RefreshActiveTask();
        }
        catch { /* none this frame */ }
    }

    // ----- the man who goes down -------------------------------------------------------------

    private static double Bleed(Agent d) { try { return (d.Health as ComplexHealthTracker)?.BleedRate ?? 0; } catch { return 0; } }
    private static double Pain(Agent d) { try { return (d.Health as ComplexHealthTracker)?.Pain ?? 0; } catch { return 0; } }
    private static double BloodLoss(Agent d) { try { return (d.Health as ComplexHealthTracker)?.BloodLoss ?? 0; } catch { return 0; } }

    /// <summary>Each tick: find the new downs (their cause and place), count the ones up again
    /// and how long it took, the ones who died down (with their worst bleeding), and the downed
    /// left where they fell while their side withdraws.</summary>
    private static void Lifecycle(List<Agent> all, double clock)
    {
        foreach (var d in SeenDown)
        {
            if (!Downs.TryGetValue(d, out var r))
            {
                Downs[d] = r = new DownRec { Since = clock,
                    Cause = DownCause.GetValueOrDefault(d) ?? "?", At = d.PositionWorld };
                DownCause.Remove(d);
                WentDown++;
                if (WentDown <= 60)
                    CombatCoreMod.Log($"Downed: {Who(d)} ({Game.SideOf(d)}) goes down — {r.Cause}; bleeding {Bleed(d):0.00}, pain {Pain(d):0.00}");
            }
            r.MaxBleed = Math.Max(r.MaxBleed, Bleed(d));
            if (r.Left) continue;
            // Any of his side withdrawing while he lies there: he is left behind.
            var left = all.Where(a => !ReferenceEquals(a, d) && a.Faction == d.Faction && !a.IsDeadOrDowned
                && Withdrawal.Has(a) && !Withdrawal.InAdvance(a)).ToList();
            if (left.Count > 0)
            {
                r.Left = true;
                LeftBehind++;
                double near = all.Where(a => !ReferenceEquals(a, d) && a.Faction == d.Faction && !a.IsDeadOrDowned)
                    .Select(a => PlanarM(a.PositionWorld, d.PositionWorld)).DefaultIfEmpty(double.NaN).Min();
                CombatCoreMod.Log($"Downed: {Who(d)} ({Game.SideOf(d)}) is left where it lies — {left.Count} of its side withdraw (nearest friend {near:0} m; guard {Who(GuardOf.GetValueOrDefault(d))}, dragged {Drag.Dragging(d)})");
            }
        }
        foreach (var kv in Downs.ToList())
        {
            if (SeenDown.Contains(kv.Key)) continue;
            Downs.Remove(kv.Key);
            var a = kv.Key;
            var r = kv.Value;
            double took = clock - r.Since;
            double moved = a != null ? PlanarM(a.PositionWorld, r.At) : 0;
            bool dead = false;
            try { dead = a != null && a.Health != null && a.Health.IsDead; } catch { /* gone */ }
            string tail = $"after {took:0}s down ({r.Cause}; worst bleeding {r.MaxBleed:0.00}, blood loss {BloodLoss(a):P0}" +
                $"{(moved > 1 ? $", moved {moved:0} m" : "")}{(r.Left ? ", left behind" : "")})";
            if (dead)
            {
                DiedDown++;
                DiedS += took;
                CombatCoreMod.Log($"Downed: {Who(a)} ({Game.SideOf(a)}) dies {tail}");
            }
            else if (a != null && a.IsSpawned)
            {
                // Up again.
                GotUp++;
                UpS += took;
                CombatCoreMod.Log($"Downed: {Who(a)} ({Game.SideOf(a)}) gets up {tail}, pain {Pain(a):0.00}");
            }
            else CombatCoreMod.Log($"Downed: {Who(a)} is gone {tail}");
        }
    }

    // ----- dev: down a man to test it --------------------------------------------------------

    private static void Dev(Map map)
    {
        string who = "colony";
        try { who = File.ReadAllText(DevFile).Trim(); File.Delete(DevFile); } catch { /* default */ }
        bool gunshot = who.EndsWith(" gunshot", StringComparison.OrdinalIgnoreCase);
        if (gunshot) who = who[..^" gunshot".Length].Trim();
        if (who.Length == 0) who = "colony";
        var alive = map.GetSpawnedEntities<Agent>().Where(x => !x.IsDeadOrDowned).ToList();
        // "colony" downs a drafted colonist, "raider" a hostile, "visitor" an armed ally or
        // neutral, each the one nearest an enemy; anything else is a name.
        Agent d = who == "colony" || who == "raider" || who == "visitor"
            ? alive.Where(x => who == "colony"
                  ? x.Group == null && x.Faction == FactionDecOf.Player && x.Combat != null && x.Combat.IsDrafted
                  : who == "visitor"
                      ? (x.Group != null && (Game.SideOf(x) == Side.Ally || Game.SideOf(x) == Side.Neutral) && x.Inventory?.PrimaryWeapon != null)
                      : x.Group != null && Game.SideOf(x) == Side.Hostile)
                .OrderBy(x => Fight.ThreatsNear(x, 1, 200).Select(e => PlanarM(e.PositionWorld, x.PositionWorld))
                    .DefaultIfEmpty(9999).First()).FirstOrDefault()
            : alive.FirstOrDefault(x => string.Equals(x.ShortNameOrLabel, who, StringComparison.OrdinalIgnoreCase));
        if (d == null) { CombatCoreMod.Log("Cover the downed (dev): nobody to down (" + who + ")"); return; }
        CombatCoreMod.Log("Cover the downed (dev): " + DevDown(d, gunshot));
    }

    /// <summary>Down a man with blunt (or ballistic) damage spread over the body until he
    /// drops, dies, or no part can take more.</summary>
    private static string DevDown(Agent a, bool gunshot)
    {
        if (a.Health is not ComplexHealthTracker t) return Who(a) + " can't be downed (simple health)";
        DamageTypeDec type = null;
        try { type = Dec.Database<DamageTypeDec>.Get(gunshot ? "Ballistic" : "Blunt"); } catch { /* no type */ }
        float unit = gunshot ? 12f : 3f;  // A gun lands one round at a time; blunt the whole load
        List<string> order;
        try { order = t.Props.Body.AllParts.Keys.ToList(); } catch { return Who(a) + ": no body parts"; }
        int blows = 0;
        for (int round = 0; round < 150 && !t.IsDowned && !t.IsDead; round++)
        {
            // The part with the most health left that can still take a blow
            bool any = false;
            foreach (var part in order.OrderByDescending(k => t.GetScaledMaxHealthFor(k) - t.GetTotalDamageFor(k)))
            {
                float left = t.GetScaledMaxHealthFor(part) - t.GetTotalDamageFor(part) - 1.5f;
                if (left < 0.5f) continue;
                t.Damage(new DamageData { Amount = Math.Min(unit, left), Penetration = 100f, Type = type,
                    HitPart = part, Shooter = null, ReportLabel = "dev" });
                blows++;
                any = true;
                break;
            }
            if (!any) break;  // Every part is spent
        }
        Downed++;
        DownCause[a] = gunshot ? "dev gunshot" : "dev bruises";
        return t.IsDead ? $"{Who(a)} DIED after {blows} hits"
            : t.IsDowned ? $"downed {Who(a)} ({Game.SideOf(a)}) with {blows} hits, bleeding {t.BleedRate:0.00}"
            : $"{Who(a)} still up after {blows} hits (health {t.CurrentHealth:P0})";
    }

    internal static string Report() =>
        $"cover the downed{(Off ? " (OFF)" : "")}: guards {Guards} moves {Moves} went back {Returns} moved out of the line {Shifts} turned on a menace {Menaced} raiders kept off the gear {LootKeptOff} hits on the downed {HitsWhileDown} (the downing hits apart {DowningHits}; own side {HitsWhileDownFriendly}, aimed at the downed {HitsAimedAtDowned}) " +
        $"ended [{string.Join(", ", EndWhy.Select(kv => kv.Key + " " + kv.Value))}] guarding now {Of.Count} dev-downed {Downed} " +
        $"downed: went down {WentDown} got up {GotUp}{(GotUp > 0 ? $" (avg {UpS / GotUp:0}s)" : "")} died {DiedDown}{(DiedDown > 0 ? $" (avg {DiedS / DiedDown:0}s)" : "")} down now {Downs.Count} left behind by a withdrawal {LeftBehind} " +
        $"[{(WhyNot.Count == 0 ? "never asked" : string.Join(", ", WhyNot.OrderByDescending(kv => kv.Value).Take(10).Select(kv => kv.Key + " " + kv.Value)))}]";
}
