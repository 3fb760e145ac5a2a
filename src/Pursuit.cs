/*
 * Drives short chases of enemies who are breaking. Every half second FrameTick steps each chase in
 * Of, then Scan looks for men near a fleeing enemy of another faction and starts new chases.
 * Decide chooses the next task: a short move toward the target, a fight or hold task, or a move
 * back to the anchor. Hand pushes that task onto the man. A chase runs forward until
 * PursuitRules.Over says it is done, then turns Returning and walks back to its anchor, and End
 * removes it. Decide is also reached from outside through its object parameter, and it reads the
 * same Of entries the tick updates.
 */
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
/// Pursuit: a fighter who sees an enemy breaking (falling back or running) gives chase, a short
/// step at a time, on a leash from where the chase began, and walks back there once it is over.
/// Who chases, each step, the leash and the end are PursuitRules'; the watch, the tasks and the
/// bookkeeping are this file's.
/// </summary>
internal static class Pursuit
{
    internal const string Id = "core.pursuit";
    /// <summary>
    /// Read once, when the type is first initialised: the file's presence in the temp folder at
    /// that moment turns every entry point into a no-op, and creating or deleting it later changes
    /// nothing until the next start.
    /// </summary>
    internal static readonly bool Off = File.Exists(Path.Combine(Path.GetTempPath(), "ashcombatcore.nopursuit"));

    /// <summary>
    /// Counters for Report only. Steps counts forward moves only, Rounds only counts shots while
    /// not returning, and Back only counts men who reached their anchor again.
    /// </summary>
    internal static long Started, ByRecruits, Steps, Rounds, GaveUp, Back, Released;
    private static readonly Dictionary<string, long> EndWhy = new();
    /// <summary>
    /// Why Scan passed over a man, counted by reason. Report shows the ten most frequent.
    /// </summary>
    private static readonly Dictionary<string, long> WhyNot = new();

    /// <summary>
    /// One man's chase. Anchor is where it began and the leash is measured from it. LastSeen drives
    /// the lost-sight timer, and ReturnSince times the walk back. MoveAt stamps when Move was made.
    /// Move and Fire are kept so Step and End can tell the man's current task is the chase's own.
    /// </summary>
    private sealed class Chase
    {
        public Agent Target;
        public Vector3 Anchor;
        public TrainingTier Tier;
        public double Since, LastSeen, ReturnSince, MoveAt;
        public bool Returning;
        public string Why;
        public AI.Task Move, Fire;
    }

    /// <summary>
    /// At most one chase per man. The entry stays through the walk back, so Chasers must skip
    /// returning ones.
    /// </summary>
    private static readonly Dictionary<Agent, Chase> Of = new();
    // After losing a target a man may not take another before this clock.
    private static readonly Dictionary<Agent, double> LetGoUntil = new();
    /// <summary>
    /// Starts at negative infinity so the first FrameTick always runs.
    /// </summary>
    private static double _lastTick = double.NegativeInfinity;

    private static void Why(string k) => WhyNot[k] = WhyNot.GetValueOrDefault(k) + 1;

    internal static bool Has(Agent a) => !Off && a != null && Of.ContainsKey(a);

    /// <summary>Another duty takes the man: the chase ends where he stands, with no walk back.</summary>
    internal static void Release(Agent a, string why)
    {
        // End is called with Returning untouched and the entry removed, so no walk back is ever
        // planned for a released man.
        if (a == null || !Of.TryGetValue(a, out var c)) return;
        Released++;
        End(a, c, why, Game.Now() / 100.0);
    }

    /// <summary>A round fired by a man on a chase.</summary>
    internal static void Launched(Agent shooter)
    {
        if (Off || shooter == null || !Of.TryGetValue(shooter, out var c) || c.Returning) return;
        Rounds++;
    }

    /// <summary>The chase's settings, once, in the log at start.</summary>
    internal static void LogSettings()
    {
        if (Off) return;
        CombatCoreMod.Log($"pursuit: on — an enemy seen breaking within {PursuitRules.SpotM:0} m is chased by up to {PursuitRules.MaxPerTarget}, " +
            $"{PursuitRules.StepM:0} m a step, stopping {PursuitRules.KeepM:0} m off it, on a leash of {PursuitRules.LeashM:0} m from where the chase began " +
            $"(a Recruit {PursuitRules.RecruitLeashM:0} m); over when it is unseen {PursuitRules.LostS:0}s, after {PursuitRules.MaxS:0}s or past the leash; " +
            $"then back to within {PursuitRules.ReturnM:0} m of the start, and no new chase for {PursuitRules.LetGoS:0}s after a lost one");
    }

    /// <summary>
    /// Distance on the ground plane, height ignored: (0,5,0) to (3,0,4) gives 5.
    /// </summary>
    private static double PlanarM(Vector3 p, Vector3 q)
    {
        double dx = p.X - q.X, dz = p.Z - q.Z;
        return Math.Sqrt((dx * dx) + (dz * dz));
    }

    private static Pos P(Vector3 v) => new(v.X, v.Y, v.Z);
    /// <summary>
    /// Rounds a world point to its tile and back, so steps land on tile positions.
    /// </summary>
    private static Vector3 Snap(Vector3 w) => w.ToMapSpace().ToWorldSpace();
    private static string Who(Agent a) => a?.ShortNameOrLabel ?? "nobody";
    /// <summary>
    /// A man with no Group counts as a colonist here. That choice splits the paths in Decide, Hand,
    /// End and the WhyNot keys.
    /// </summary>
    private static bool IsColonist(Agent a) => a.Group == null;
    private static Weapon Arms(Agent a) { try { return a.Inventory?.PrimaryWeapon; } catch { return null; } }

    /// <summary>Breaking: held back wounded or routing, or fleeing.</summary>
    private static bool Fleeing(Agent e) => e != null && (Wounded.HoldsBack(e) || e.ActiveTask is TaskFlee);

    private static bool TargetGone(Agent e) => e == null || !e.IsSpawned || e.IsDeadOrDowned || Surrender.Out(e);

    private static bool CanHit(Agent a, Agent e)
    {
        var w = Arms(a);
        if (w == null || e == null) return false;
        Vector3 at = default;
        // Any failure in the check, or no weapon, counts as no shot.
        try { return a.Attack != null && a.Attack.CanAttackTarget(e, ref at, w, true); }
        catch { return false; }
    }

    private static bool Sees(Agent a, Agent e)
    {
        try { return Fight.SeenNow(a, new List<Agent> { e }); } catch { return false; }
    }

    /// <summary>Why this man cannot chase now, or null; ends says whether the reason ends a
    /// chase he already has.</summary>
    private static string NotReady(Agent a, out bool ends)
    {
        // Every reason returned below carries ends = true and closes a chase already under way;
        // only the pinned case leaves ends false.
        ends = true;
        if (a == null || a.IsDeadOrDowned || !a.IsSpawned || a.Combat == null) return "down";
        if (IsColonist(a) && !a.Combat.IsDrafted) return "not drafted";
        if (!IsColonist(a) && Raids.Leaving(a)) return "its group is leaving";
        if (Wounded.HoldsBack(a) || a.ActiveTask is TaskFlee) return "held back wounded, routing or fleeing";
        if (Withdrawal.Has(a)) return Withdrawal.InAdvance(a) ? "advancing (a charge or a bound forward)" : "withdrawing";
        // A man holding his fire is waiting on an ambush: he stays where he waits.
        if (FireDiscipline.Holding(a)) return "holding fire (an ambush stays put)";
        if (MeleeBreak.Has(a)) return "breaking off a melee";
        if (CombatMedic.Has(a)) return "a medic at work";
        if (Drag.Has(a)) return "dragging a friend";
        if (CoverDowned.Has(a)) return "guarding a downed friend";
        if (GuardPost.Posted(a)) return "guards a post";
        if (Escort.Has(a) || Search.Has(a) || Choke.Has(a) || Flanking.Has(a) || Regroup.Has(a))
            return "on another job";
        ends = false;
        // A pinned man keeps his chase but takes no step while pinned.
        if (Fight.LevelOf(a) == SuppressionLevel.Pinned) return "pinned";
        return null;
    }

    /// <summary>Free to take a chase: a colonist idle with no attack ordered, an NPC idle,
    /// holding or fighting.</summary>
    private static bool Waiting(Agent a)
    {
        var t = a.ActiveTask;
        // A colonist with an attack target set by anyone is never free to chase.
        if (IsColonist(a)) return a.Combat.AttackTarget == null && (t == null || t is TaskCombatIdle);
        return t == null || t is TaskCombatIdle || t is TaskWatch || t is TaskFight || NpcPosture.IsHeld(a);
    }

    /// <summary>
    /// Forward chasers of this enemy only; men walking back no longer count against
    /// PursuitRules.MaxPerTarget.
    /// </summary>
    private static int Chasers(Agent e) => Of.Values.Count(c => !c.Returning && ReferenceEquals(c.Target, e));

    // ----- the decision: the man's next step (runs on the main thread) -----------------------

    internal static object Decide(object pawn)
    {
        // Null means the chase offers no task, so the game's own choice stands.
        if (Off || pawn is not Agent a || !Of.TryGetValue(a, out var c)) return null;
        try
        {
            var cur = a.ActiveTask;
            // Still walking it, or it was made this very frame and is being handed over.
            if (c.Move != null && (ReferenceEquals(cur, c.Move) || (!c.Move.HasStarted && c.MoveAt == Game.Now() / 100.0)))
                return c.Move;
            // Pinned also lands here: no task is offered while pinned, though the chase stays.
            if (NotReady(a, out _) != null) return null;
            if (c.Returning)
            {
                // Close enough to the anchor: nothing to do. Step ends the chase on its next tick.
                if (PlanarM(a.PositionWorld, c.Anchor) <= PursuitRules.ReturnM) return null;
                return MoveTo(a, c, c.Anchor);
            }
            var t = c.Target;
            if (TargetGone(t)) return null;
            // The leash depends on training tier. A NaN X means StepToward found no point worth
            // moving to.
            var step = PursuitRules.StepToward(P(c.Anchor), P(a.PositionWorld), P(t.PositionWorld), PursuitRules.LeashFor(c.Tier));
            if (double.IsNaN(step.X))
            {
                // Nowhere nearer worth going: a colonist stands and fires as he is; an NPC fires
                // if it can, else holds.
                if (IsColonist(a)) return null;
                if (CanHit(a, t))
                {
                    // The same fight task is returned while it is current, so it is not recreated
                    // every look.
                    if (c.Fire is TaskFight && ReferenceEquals(cur, c.Fire)) return c.Fire;
                    return c.Fire = new TaskFight(a, t);
                }
                // An NPC already holding keeps whatever it is doing.
                if (NpcPosture.IsHeld(a)) return cur;
                return c.Fire = NpcPosture.HoldTask(a);
            }
            // Only X and Z come from the step; the man's own height is kept before snapping.
            return MoveTo(a, c, new Vector3((float)step.X, a.PositionWorld.Y, (float)step.Z));
        }
        catch (Exception e) { CombatCoreMod.Log("pursuit decide failed: " + e.Message); return null; }
    }

    private static AI.Task MoveTo(Agent a, Chase c, Vector3 w)
    {
        var at = Reachable(a, Snap(w));
        // A failure is counted and returns null; the chase stays and tries again on a later look.
        if (at == null) { Why(c.Returning ? "no way back" : "no way after it"); return null; }
        var move = new AI.TaskMove(a, at.Value, false, false);
        if (!move.CanComplete()) { Why(c.Returning ? "no way back" : "no way after it"); return null; }
        if (!c.Returning) Steps++;
        c.Move = move;
        // Stamped so Decide, called again in the same frame before the task starts, hands back
        // this same move.
        c.MoveAt = Game.Now() / 100.0;
        return move;
    }

    /// <summary>The spot itself or one step to a side that the man can reach.</summary>
    private static Vector3? Reachable(Agent a, Vector3 w)
    {
        // The spot first, then one unit along each axis in turn; the first reachable tile wins, so
        // a blocked target tile falls back to the +X neighbour before the others.
        foreach (var (dx, dz) in new[] { (0, 0), (1, 0), (-1, 0), (0, 1), (0, -1) })
        {
            var spot = Snap(new Vector3(w.X + dx, w.Y, w.Z + dz));
            try { if (a.PathFinder.IsPathReachable(spot)) return spot; }
            catch { /* try the next spot */ }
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
            // Runs at most every 0.5 s. A clock earlier than the last tick, as after a load, runs
            // at once.
            if (now - _lastTick < 0.5 && now >= _lastTick) return;
            _lastTick = now;
            // Copied first because Step can remove entries from Of through End.
            foreach (var kv in Of.ToList()) Step(kv.Key, kv.Value, now);
            Scan(map, now);
            // Pruned only past 200 entries: expired waits, and waits lying further ahead than
            // LetGoS, which only a clock moved backward leaves.
            if (LetGoUntil.Count > 200)
                foreach (var k in LetGoUntil.Where(kv => now >= kv.Value || now < kv.Value - PursuitRules.LetGoS).Select(kv => kv.Key).ToList())
                    LetGoUntil.Remove(k);
        }
        catch (Exception e) { CombatCoreMod.Log("pursuit tick failed: " + e.Message); }
    }

    private static void Scan(Map map, double now)
    {
        var all = map.GetSpawnedEntities<Agent>().Where(x => !x.IsDeadOrDowned).ToList();
        var breaking = all.Where(x => x.Faction != null && Fleeing(x) && !Surrender.Out(x)).ToList();
        // With no one breaking there is nothing to chase and the per-man checks are skipped.
        if (breaking.Count == 0) return;
        foreach (var a in all)
        {
            if (Of.ContainsKey(a) || a.Faction == null) continue;
            // Only men within PursuitRules.SpotM on the ground of a breaking enemy of another
            // faction go further.
            if (!breaking.Any(e => e.Faction != a.Faction && PlanarM(e.PositionWorld, a.PositionWorld) <= PursuitRules.SpotM)) continue;
            // The wait only holds while the clock lies inside its window; a clock moved backward
            // past it frees the man.
            if (LetGoUntil.TryGetValue(a, out double until) && now < until && now >= until - PursuitRules.LetGoS)
            { Why("let a target go a moment ago"); continue; }
            string no = NotReady(a, out _);
            if (no != null) { Why((IsColonist(a) ? "C " : "N ") + no); continue; }
            if (!Waiting(a)) { Why((IsColonist(a) ? "C busy: " : "N busy: ") + (a.ActiveTask?.GetType().Name ?? "-")); continue; }
            if (Arms(a) == null) { Why("unarmed"); continue; }
            var threats = Fight.ThreatsNear(a, 8, PursuitRules.SpotM);
            // The first of up to eight nearby threats, in ThreatsNear's order, that is fleeing,
            // under the chaser cap and in sight.
            var target = threats.FirstOrDefault(e => Fleeing(e) && Chasers(e) < PursuitRules.MaxPerTarget && Sees(a, e));
            if (target == null) continue;
            bool canFire = CanHit(a, target);
            bool otherFighting = threats.Any(e => !ReferenceEquals(e, target) && !Fleeing(e));
            var tier = CombatCoreMod.TrainingOf(a).Tier;
            if (!PursuitRules.Chases(tier, canFire, otherFighting))
            { Why(otherFighting ? "another enemy is still fighting" : "has a shot from here and fires"); continue; }
            Start(a, target, tier, canFire, now);
        }
    }

    private static void Start(Agent a, Agent t, TrainingTier tier, bool canFire, double now)
    {
        // LastSeen starts at now so the lost-sight timer begins fresh with the chase.
        var c = new Chase { Target = t, Anchor = a.PositionWorld, Tier = tier, Since = now, LastSeen = now };
        Of[a] = c;
        Started++;
        if (tier == TrainingTier.Recruit) ByRecruits++;
        CombatCoreMod.Log($"Pursuit: {Who(a)} ({tier}, {Game.SideOf(a)}) gives chase to {Who(t)}, breaking {PlanarM(t.PositionWorld, a.PositionWorld):0} m off — " +
            $"leash {PursuitRules.LeashFor(tier):0} m from here{(canFire ? " (it had a shot: goes anyway)" : "")}");
        // The first step is handed at once rather than on the next tick.
        Hand(a, Decide(a) as AI.Task);
    }

    private static void Step(Agent a, Chase c, double now)
    {
        string why = NotReady(a, out bool ends);
        // Reasons that end a chase end it at once, even mid walk back; only "down" is reworded.
        if (why != null && ends) { End(a, c, why == "down" ? "went down" : why, now); return; }
        var cur = a.ActiveTask;
        bool ours = cur != null && (ReferenceEquals(cur, c.Move) || ReferenceEquals(cur, c.Fire));
        // A colonist running a task that is not the chase's own and that the player ordered has
        // his chase ended.
        if (IsColonist(a) && !ours && CoreTasks.PlayersOrder(a)) { End(a, c, "the player's order", now); return; }
        if (!c.Returning)
        {
            var t = c.Target;
            bool gone = TargetGone(t);
            // Rallied: the target is still up but no longer fleeing.
            bool rallied = !gone && !Fleeing(t);
            if (!gone && Sees(a, t)) c.LastSeen = now;
            double fromAnchor = PlanarM(a.PositionWorld, c.Anchor);
            bool past = PursuitRules.PastLeash(fromAnchor, c.Tier);
            // Over gets the combined ended flag and the timers; the reason then follows a fixed
            // order, so a target down or rallied is reported before lost sight, the leash or the
            // time limit.
            if (PursuitRules.Over(gone || rallied, now - c.LastSeen, now - c.Since, past))
            {
                string over = gone ? $"{Who(t)} is down or gone"
                    : rallied ? $"{Who(t)} stopped running"
                    : now - c.LastSeen >= PursuitRules.LostS ? $"lost sight of {Who(t)} for {PursuitRules.LostS:0}s"
                    : past ? $"past its leash ({fromAnchor:0} m from where it began)"
                    : $"ran out its {PursuitRules.MaxS:0}s";
                // Losing the man (not seeing him down) keeps this one from the next chase a while.
                if (!gone) LetGoUntil[a] = now + PursuitRules.LetGoS;
                GaveUp++;
                c.Returning = true;
                c.ReturnSince = now;
                c.Why = over;
                // Already within ReturnM of the anchor: the chase ends here with no walk back.
                if (fromAnchor <= PursuitRules.ReturnM) { End(a, c, over, now); return; }
                CombatCoreMod.Log($"Pursuit: {Who(a)} ends its chase of {Who(t)} after {now - c.Since:0}s — {over}; goes back {fromAnchor:0} m to where it began");
                // A step still under way is dropped for the walk back.
                c.Move = null;
                c.Fire = null;
                Hand(a, Decide(a) as AI.Task);
                return;
            }
        }
        else
        {
            // Arriving back is the only place Back is counted.
            if (PlanarM(a.PositionWorld, c.Anchor) <= PursuitRules.ReturnM) { Back++; End(a, c, "back where the chase began", now); return; }
            // The walk back gets its own limit of PursuitRules.MaxS, counted from when it began.
            if (now - c.ReturnSince >= PursuitRules.MaxS) { End(a, c, "could not get back", now); return; }
        }
        if (why != null) return;                                   // pinned: no step now
        if (c.Move != null && ReferenceEquals(cur, c.Move)) return; // still walking the step
        // His next look: a new step, the fire task, or the hold.
        var next = Decide(a) as AI.Task;
        // A task equal to the current one is not handed again.
        if (next != null && !ReferenceEquals(next, cur)) Hand(a, next);
    }

    private static void End(Agent a, Chase c, string why, double clock)
    {
        Of.Remove(a);
        // An end by arrival is filed under why he turned back, so a leash end walked home counts
        // as "back: the leash".
        string key = c.Returning && why.StartsWith("back") ? "back: " + KeyOf(c.Why) : KeyOf(why);
        EndWhy[key] = EndWhy.GetValueOrDefault(key) + 1;
        CombatCoreMod.Log($"Pursuit: {Who(a)} stops chasing {Who(c.Target)} after {clock - c.Since:0}s — {why}{(c.Returning && c.Why != null && c.Why != why ? " (" + c.Why + ")" : "")}");
        try
        {
            var cur = a?.ActiveTask;
            // Only NPCs still running a chase task, or held, are refreshed; a colonist's task is
            // left as it is.
            if (a != null && !a.IsDeadOrDowned && a.IsSpawned && a.Group != null && cur != null
                && (ReferenceEquals(cur, c.Move) || ReferenceEquals(cur, c.Fire) || NpcPosture.IsHeld(a)))
                a.RefreshActiveTask();
        }
        catch { /* left to itself */ }
    }

    // The kind of an end, without names and numbers, for the report.
    private static string KeyOf(string why)
    {
        // Names and numbers are stripped for the ended tally; reasons not matched below, such as
        // "went down", are kept as they are.
        if (why == null) return "?";
        if (why.Contains("is down or gone")) return "the target down";
        if (why.Contains("stopped running")) return "the target rallied";
        if (why.StartsWith("lost sight")) return "lost sight";
        if (why.StartsWith("past its leash")) return "the leash";
        if (why.StartsWith("ran out")) return "out of time";
        return why;
    }

    private static void Hand(Agent a, AI.Task t)
    {
        try
        {
            // For an NPC the task is set as a handoff around the refresh and cleared in finally
            // even if the refresh throws. A colonist gets no handoff and is refreshed only when
            // idle, combat-idle or on a task CoreTasks issued.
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

    /// <summary>
    /// Chasing now and going back are counted live from Of; the other figures are the running
    /// counters.
    /// </summary>
    internal static string Report() =>
        $"pursuit{(Off ? " (OFF)" : "")}: chases {Started} (by Recruits {ByRecruits}) steps {Steps} rounds on a chase {Rounds} gave up {GaveUp} back where it began {Back} released {Released} " +
        $"ended [{string.Join(", ", EndWhy.Select(kv => kv.Key + " " + kv.Value))}] chasing now {Of.Values.Count(c => !c.Returning)} going back {Of.Values.Count(c => c.Returning)} " +
        $"[not: {string.Join(", ", WhyNot.OrderByDescending(kv => kv.Value).Take(10).Select(kv => kv.Key + " " + kv.Value))}]";
}
