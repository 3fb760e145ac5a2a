/*
 * Decides whether an agent locked in a melee it is losing should rout, break off or fight on.
 * FrameTick scans at most every quarter second, recording who swings a melee attack at an adjacent
 * living foe and keeping an eight-second health history for both sides. DecideFor reads that
 * shared state through Foes and Loss to judge whether the agent is losing. A losing agent first
 * takes a morale check that may rout it, and otherwise moves behind a nearby armed friend or steps
 * back to use its own gun. The chosen move is stored in Moves and returned again while it stays
 * the active task; afterwards an NPC is held in place for a while.
 */
namespace AshCombatCore;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;

static class MeleeBreak
{
    internal const string Id = "core.break_off_melee";
    // Still locked this close after the last swing.
    internal const double ContactMemoryS = 3.0;

    /// <summary>
    /// Counters shown by Report: Seen counts new attacker and target pairs, and each of the others
    /// counts one outcome of DecideFor.
    /// </summary>
    internal static long Seen, Losing, BrokeOff, ToFriend, SteppedBack, Routed, FoughtOn, Held;
    static double _lastScan;
    /// <summary>
    /// Creating this file in the temp folder switches the whole feature off; it is checked once,
    /// when the class is first used.
    /// </summary>
    internal static readonly bool Off = File.Exists(Path.Combine(Path.GetTempPath(), "ashcombatcore.nomeleebreak"));
    /// <summary>
    /// Counts of each reason DecideFor declined, keyed by the text passed to Why.
    /// </summary>
    static readonly Dictionary<string, long> WhyNot = new Dictionary<string, long>();
    /// <summary>
    /// Time each attacker was last seen swinging at a given target.
    /// </summary>
    static readonly Dictionary<(Agent by, Agent on), double> Swung = new Dictionary<(Agent, Agent), double>();
    static readonly Dictionary<Agent, List<(double t, double hp)>> Health = new Dictionary<Agent, List<(double, double)>>();
    static readonly Dictionary<Agent, double> LastAt = new Dictionary<Agent, double>();
    /// <summary>
    /// The move handed out for each agent and the time it was chosen.
    /// </summary>
    static readonly Dictionary<Agent, (Task t, double at)> Moves = new Dictionary<Agent, (Task, double)>();
    // After a break-off an NPC is held while it stays out of contact.
    static readonly Dictionary<Agent, double> HeldUntil = new Dictionary<Agent, double>();
    /// <summary>
    /// When this file exists, every morale check on a losing agent is treated as failed.
    /// </summary>
    static bool DevRout =>
        DevFiles.Exists(Path.Combine(Path.GetTempPath(), "ashcombatcore.meleerout"));

    static void Why(string k) => WhyNot[k] = WhyNot.GetValueOrDefault(k) + 1;

    /// <summary>
    /// True only while the agent is still running the exact move this class gave it.
    /// </summary>
    internal static bool Has(Agent a) =>
        !Off && a != null && Moves.TryGetValue(a, out var m) && a.ActiveTask == m.t;
    static string Who(Agent a) => a.Group == null
        ? a.ShortNameOrLabel : $"{a.ShortNameOrLabel} ({Game.SideOf(a)})";

    static double Clock => Game.Now() / 100.0;

    // One watch for everyone: who is swinging at whom, and what each man
    // has left.
    internal static void FrameTick()
    {
        if (Off) return;
        try
        {
            var now = Clock;
            // The second test lets a clock that went backwards scan at once instead of waiting for
            // the old time to come round again.
            if (now - _lastScan < 0.25 && now >= _lastScan) return;
            _lastScan = now;
            var map = World.Active?.ActiveMap;
            if (map == null) return;
            foreach (var a in map.GetSpawnedEntities<Agent>())
            {
                if (a.IsDeadOrDowned) continue;
                var attack = Targeting.AttackOf(a);
                if (!(attack is MeleeAttack)) continue;
                if (!(attack.Target is Agent foe) || foe.IsDeadOrDowned) continue;
                if (!Adjacent(a, foe)) continue;
                // Only a pair not already on record counts as a new melee.
                if (!Swung.ContainsKey((a, foe))) Seen++;
                Swung[(a, foe)] = now;
                Sample(a, now); Sample(foe, now);
            }
            // Stale entries are pruned only once a table passes 200, so small tables are left
            // alone; entries stamped in the future are dropped too.
            if (Swung.Count > 200)
                foreach (var k in Swung.Where(kv => now - kv.Value > 12 || now < kv.Value).Select(kv => kv.Key).ToList())
                    Swung.Remove(k);
            if (Health.Count > 200)
                foreach (var k in Health.Where(kv => kv.Value.Count == 0 || now - kv.Value[kv.Value.Count - 1].t > 8).Select(kv => kv.Key).ToList())
                    Health.Remove(k);
        }
        catch (Exception e) { CombatCoreMod.Log("melee watch failed: " + e.Message); }
    }

    static bool Adjacent(Agent a, Agent b)
    {
        var ca = a.PositionWorld.ToMapSpace(); var cb = b.PositionWorld.ToMapSpace();
        // Height is flattened so that agents on different levels of the same column still count as
        // adjacent.
        ca.Y = cb.Y = 0;
        return MathUtility.IsAdjacent8Way(ca, cb);
    }

    static void Sample(Agent a, double now)
    {
        var hp = Wounded.HealthOf(a);
        if (double.IsNaN(hp)) return;
        if (!Health.TryGetValue(a, out var s)) Health[a] = s = new List<(double, double)>();
        // A clock that went backwards leaves samples from a later run:
        // they are dropped.
        if (s.Count > 0 && now < s[s.Count - 1].t) s.Clear();
        s.Add((now, hp));
        // Keeps only the last eight seconds, so Loss never sees older history.
        s.RemoveAll(x => now - x.t > 8);
    }

    // Health lost since the highest sample of the last eight seconds:
    // zero with no samples, NaN when health cannot be read.
    static double Loss(Agent a, double now)
    {
        if (!Health.TryGetValue(a, out var s) || s.Count == 0) return 0;
        var sh = Wounded.HealthOf(a);
        if (double.IsNaN(sh)) return double.NaN;
        // Falls back to current health when every sample is older than eight seconds, giving zero.
        // For example, samples of 0.9 and 0.7 with current health 0.6 give a loss of 0.3.
        var then = s.Where(x => now - x.t <= 8).Select(x => x.hp).DefaultIfEmpty(sh).Max();
        return Math.Max(0, then - sh);
    }

    static bool InMelee(Agent a, Agent b, double now) => (Recent(a, b, now) || Recent(b, a, now)) && Adjacent(a, b);
    /// <summary>
    /// A swing counts for three seconds, and a time stamped in the future does not count.
    /// </summary>
    static bool Recent(Agent by, Agent on, double now) =>
        Swung.TryGetValue((by, on), out var t) && now - t <= ContactMemoryS && now >= t;

    /// <summary>
    /// Threats near the agent that are in melee contact with it right now, in either direction.
    /// </summary>
    static List<Agent> Foes(Agent a, double now) =>
        Fight.ThreatsNear(a, 8, 3.0).Where(e => InMelee(a, e, now)).ToList();

    internal static object Decide(object pawn) => DecideFor(pawn, false);

    internal static object DecideNpc(object pawn) => DecideFor(pawn, true);

    static object DecideFor(object pawn, bool npc)
    {
        if (Off || !(pawn is Agent a) || a.Combat == null || a.IsDeadOrDowned) return null;
        // The NPC entry serves only agents in a group; the player entry serves only drafted agents
        // outside one.
        if (npc ? a.Group == null : !a.Combat.IsDrafted || a.Group != null) return null;
        try
        {
            var now = Clock;
            if (Moves.TryGetValue(a, out var mv))
            {
                // The same move is handed back while it is the active task and under fifteen
                // seconds old. Once it ends or ages out it is dropped, and an NPC starts its hold
                // window.
                if (a.ActiveTask == mv.t && now - mv.at < 15 && now >= mv.at)
                    return mv.t;
                Moves.Remove(a);
                if (npc) HeldUntil[a] = now + MeleeRules.HoldS;
            }
            var foes = Foes(a, now);
            if (npc && HeldUntil.TryGetValue(a, out var hu))
            {
                // The hold lasts only while nobody is in contact; any new melee ends it. The lower
                // bound catches a clock that went backwards.
                if (now < hu && now >= hu - MeleeRules.HoldS && foes.Count == 0) { Held++; return NpcPosture.HoldTask(a); }
                HeldUntil.Remove(a);
            }
            if (foes.Count == 0) { Why("not in a melee"); return null; }
            if (!npc && CoreTasks.PlayersOrder(a)) { Why("the player's order"); return null; }
            if (Wounded.HoldsBack(a)) { Why("held back wounded or routing"); return null; }
            // NaN is passed when the agent has never broken off.
            if (!MeleeRules.Again(now, LastAt.GetValueOrDefault(a, double.NaN)))
            { Why("broke off lately"); return null; }

            var training = CombatCoreMod.TrainingOf(a);
            var me = Wounded.HealthOf(a);
            var mine = Loss(a, now);
            var theirs = foes.Max(e => Loss(e, now));
            // Friends are living members of the same faction that are in melee with any of the
            // same foes.
            var friends = a.Map.GetSpawnedEntities<Agent>().Count(x => x != a && !x.IsDeadOrDowned
                && x.Faction == a.Faction && foes.Any(e => InMelee(x, e, now)));
            if (!MeleeRules.Losing(training.Tier, foes.Count, friends, me, mine, theirs))
            { Why("holding its own"); return null; }

            Losing++;
            // The cooldown starts as soon as the agent is judged losing, so a rout or a decision
            // to fight on also counts as a recent break-off.
            LastAt[a] = now;
            var arc = $"{foes.Count} on it{(friends > 0 ? $", {friends} friend(s) with it" : ", alone")}, " +
                $"lost {mine:P0} to their {theirs:P0} in 8s, at {me:P0} health";
            var broke = Morale.Breaks(a, MeleeRules.LosingMelee, "losing a melee", out var why);
            if (DevRout) { broke = true; why = "DEV: morale check forced to fail"; }
            if (broke)
            {
                // If no rout task comes back, the agent falls through to a normal break-off.
                var rout = Wounded.RoutFrom(a, foes[0], "losing a melee");
                if (rout != null)
                {
                    Routed++;
                    CombatCoreMod.Log($"Melee: {Who(a)} ({training.Tier}) is losing a melee to {string.Join(", ", foes.Select(Who))} ({arc}) — {why}: it routs");
                    return rout;
                }
            }
            var weapon = a.Inventory?.PrimaryWeapon;
            // A ranged weapon with ammo lets the agent step back and shoot instead of looking for
            // cover.
            var armed = weapon != null && weapon.WeaponDec.IsRanged && weapon.HasAmmoAvailable;
            var friend = Cover(a, foes, now);
            var to = MeleeRules.Where(friend != null, armed);
            if (to == MeleeRules.BreakTo.None)
            {
                FoughtOn++;
                Why("nowhere to break to: fights on");
                CombatCoreMod.Log($"Melee: {Who(a)} ({training.Tier}) is losing a melee ({arc}) — {why ?? "held"}; no armed friend within 25 m and no gun: it fights on");
                return null;
            }
            var move = MoveFor(a, foes, friend, to, out var where);
            if (move == null)
            {
                FoughtOn++;
                Why("no way out of contact: fights on");
                CombatCoreMod.Log($"Melee: {Who(a)} ({training.Tier}) is losing a melee ({arc}) — {why ?? "held"}; no way out of contact: it fights on");
                return null;
            }
            BrokeOff++;
            if (to == MeleeRules.BreakTo.Friend) ToFriend++; else SteppedBack++;
            // Recorded so that later calls return this move and Has reports it; the agent is stood
            // up and its current attack dropped, with any failure to abort ignored.
            Moves[a] = (move, now);
            a.Combat.DesiredPosture = PostureTypeOf.Standing;
            try { a.Attack?.AbortAttack(); } catch { }
            CombatCoreMod.Log($"Melee: {Who(a)} ({training.Tier}) breaks off a losing melee with {string.Join(", ", foes.Select(Who))} ({arc}) — {why ?? "held"}; {where}");
            return move;
        }
        catch (Exception e) { CombatCoreMod.Log("melee break-off decide failed: " + e.Message); return null; }
    }

    // The nearest armed friend within range: not held back, not fleeing,
    // with a loaded ranged weapon and out of melee himself.
    static Agent Cover(Agent a, List<Agent> foes, double now)
    {
        // 625 is 25 squared, so friends up to 25 world units away qualify.
        var range2 = 625.0;
        return a.Map.GetSpawnedEntities<Agent>()
            .Where(x => x != a && !x.IsDeadOrDowned && x.Faction == a.Faction
                && x.PositionWorld.DistanceSquaredTo(a.PositionWorld) <= range2
                && !Wounded.HoldsBack(x) && !(x.ActiveTask is TaskFlee))
            .Where(x => { var w = x.Inventory?.PrimaryWeapon; return w != null && w.WeaponDec.IsRanged && w.HasAmmoAvailable; })
            .Where(x => Fight.ThreatsNear(x, 8, 3.0).All(e => !InMelee(x, e, now)))
            .OrderBy(x => x.PositionWorld.DistanceSquaredTo(a.PositionWorld))
            .FirstOrDefault();
    }

    static Task MoveFor(Agent a, List<Agent> foes, Agent friend, MeleeRules.BreakTo to, out string where)
    {
        where = null;
        // Centroid of all foes; the move heads away from it.
        var c = foes.Aggregate(Vector3.Zero, (s, e) => s + e.PositionWorld) / foes.Count;
        var anchor = to == MeleeRules.BreakTo.Friend ? friend.PositionWorld : a.PositionWorld;
        var d = anchor - c; d.Y = 0;
        // If the friend stands on the foes' centroid, the agent's own side is used for the
        // direction. When that is degenerate too, there is no way out.
        if (d.LengthSquared() < 0.01f) { d = a.PositionWorld - c; d.Y = 0; }
        if (d.LengthSquared() < 0.01f) return null;
        d = d.Normalized();
        // Offsets are tried in this order, and the first reachable one wins. With a friend, for
        // example, two units past him is tried first and then BehindFriendTiles.
        var offsets = to == MeleeRules.BreakTo.Friend
            ? new[] { 2, MeleeRules.BehindFriendTiles, MeleeRules.BehindFriendTiles + 4, 1, MeleeRules.BehindFriendTiles + 1 }
            : new[] { MeleeRules.StepBackTiles, MeleeRules.StepBackTiles + 1, MeleeRules.StepBackTiles + 3, MeleeRules.StepBackTiles + 2, MeleeRules.BehindFriendTiles + 1 };
        foreach (var off in offsets)
        {
            // The point is snapped to its map cell, so the adjacency test and the move use the
            // same cell.
            var dest = (anchor + d * off).ToMapSpace().ToWorldSpace();
            // A cell on or next to any foe would keep the agent in contact, so it is skipped.
            if (foes.Any(e => SameOrAdjacent(dest, e.PositionWorld))) continue;
            var step = new TaskMove(a, dest, false, false);
            if (step.CanComplete())
            {
                var n = Math.Sqrt(dest.DistanceSquaredTo(a.PositionWorld));
                where = to != MeleeRules.BreakTo.Friend ? $"no armed friend near: steps back {n:0} m to use its gun"
                    : $"back behind {Who(friend)}, {Math.Sqrt(friend.PositionWorld.DistanceSquaredTo(a.PositionWorld)):0} m off, whose {(friend.Inventory?.PrimaryWeapon)?.WeaponDec?.DecName ?? "gun"} covers it ({n:0} m run)";
                return step;
            }
        }
        return null;
    }

    /// <summary>
    /// Like Adjacent, but it also counts the same cell as touching.
    /// </summary>
    static bool SameOrAdjacent(Vector3 p, Vector3 q)
    {
        var a = p.ToMapSpace(); var b = q.ToMapSpace();
        a.Y = b.Y = 0;
        return a == b || MathUtility.IsAdjacent8Way(a, b);
    }

    internal static string Report() =>
        $"melee break-off{(Off ? " (OFF)" : "")}: melees seen {Seen} losing {Losing} broke off {BrokeOff} " +
        $"(to a friend {ToFriend}, stepped back {SteppedBack}) routed {Routed} fought on {FoughtOn} NPCs held {Held} " +
        $"[{(WhyNot.Count == 0 ? "never asked" : string.Join(", ", WhyNot.Select(kv => kv.Key + " " + kv.Value)))}]";
}
