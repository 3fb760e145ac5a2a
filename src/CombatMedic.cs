/*
 * Runs a battlefield medic system driven by FrameTick. Every frame it cancels the attacks of
 * medics whose hands are on a patient. At most every quarter clock unit it advances each running
 * job with Step and then lets Assign pick new patient-medic pairs. Assign scores candidates by
 * walk distance, training and treatment quality, and falls back to LastResort for a bleeding
 * patient. Step ends the job, walks the medic in through MoveTo, or builds up progress and treats
 * the worst wound through the reflected ToilTend.CompleteWork. Decide supplies the medic's task
 * when asked, and the two maps Of and MedicOf are the shared state the other query methods read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;

namespace AshCombatCore;

/// <summary>
/// Everything is static. Of maps a medic to his job and MedicOf maps a patient back to that medic.
/// Every path that drops a job goes through End, which keeps the two maps in step.
/// </summary>
internal static class CombatMedic
{
    internal const string Id = "core.combat_medic";

    /// <summary>
    /// Read once, when the type is first used. Its presence in the temp folder disables every
    /// public query and both FrameTick and Decide.
    /// </summary>
    internal static readonly bool Off = File.Exists(Path.Combine(Path.GetTempPath(), "ashcombatcore.nomedic"));
    /// <summary>
    /// Blocks only the LastResort fallback in Assign. Ordinary assignment still runs.
    /// </summary>
    internal static readonly bool LastResortOff = File.Exists(Path.Combine(Path.GetTempPath(), "ashcombatcore.nolastmedic"));
    /// <summary>
    /// Null when the non-public instance method is absent. FrameTick then never runs, so no jobs
    /// are made or stepped.
    /// </summary>
    private static readonly MethodInfo CompleteWork = typeof(ToilTend).GetMethod("CompleteWork",
        BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// Counters read only by Report.
    /// </summary>
    internal static long LastResorts;
    internal static long Medics, Moves, Wounds, Bleeds, MedicineUsed, BareHanded, Finished, HeldShots;
    /// <summary>
    /// Counts how many jobs ended for each reason string passed to End.
    /// </summary>
    private static readonly Dictionary<string, long> EndWhy = new();
    /// <summary>
    /// Counts why candidates were turned down, through Why. Report shows the ten most frequent.
    /// </summary>
    private static readonly Dictionary<string, long> WhyNot = new();
    private static void Why(string k) { WhyNot[k] = WhyNot.GetValueOrDefault(k) + 1; }
    private static readonly Dictionary<Agent, Job> Of = new();
    private static readonly Dictionary<Agent, Agent> MedicOf = new(); // patient → its medic
    /// <summary>
    /// For each patient, the medic who recently failed to reach its side, and the clock value
    /// before which Assign skips that pair.
    /// </summary>
    private static readonly Dictionary<Agent, (Agent medic, double giveUpAt)> NoSide = new();
    /// <summary>
    /// Starts at negative infinity so the first FrameTick passes the throttle.
    /// </summary>
    private static double _lastTick = double.NegativeInfinity;
    /// <summary>
    /// How long, in clock units, MoveTo may keep failing for a job before Step gives the job up.
    /// </summary>
    private const double NoSideGiveUpS = 8.0;
    /// <summary>
    /// Length of the NoSide skip window.
    /// </summary>
    private const double NoSideRetryS = 30.0;

    /// <summary>
    /// Behaviour ids whose tasks still count as free for medic work. CoreRepositioning strips a
    /// ".npc" suffix before the lookup, so NPC variants need no entries of their own.
    /// </summary>
    private static readonly HashSet<string> Repositioning = new(StringComparer.Ordinal)
    {
        "core.seek_cover", "core.regroup", "core.bestrange", "core.fire_lanes", "core.reacquire", "raf.hold_formation",
        "core.cover_downed", "core.pursuit",
    };

    /// <summary>
    /// Per-medic state, held in Of for as long as the assignment lasts.
    /// </summary>
    private sealed class Job
    {
        public Agent Patient;
        /// <summary>
        /// Since is the clock at assignment. LastTick is the clock of the previous Step, so Step
        /// can work out dt.
        /// </summary>
        public double Since, LastTick;
        /// <summary>
        /// Builds up toward Current.Amount and is reset to zero whenever the chosen wound changes
        /// or has been treated.
        /// </summary>
        public double Progress;
        /// <summary>
        /// Move is the walk handed to the medic by MoveTo. Replaces is the walk from a previous job
        /// he was pulled off, still treated as ours by Decide, Step and Hand rather than as a
        /// player order.
        /// </summary>
        public Task Move, Replaces;
        public Ascent.Entities.Injury Current;
        public int Treated, Bled;
        /// <summary>
        /// Time spent pinned while hands-on. End uses it to decide whether a prone medic may stand
        /// back up.
        /// </summary>
        public double PinnedS;
        /// <summary>
        /// Set for a LastResort assignment. It relaxes the "Treat wounded" check in Step and limits
        /// the medic to bleeds.
        /// </summary>
        public bool LastResort;
        /// <summary>
        /// Cleared at the start of every Step and set again only on the hands-on path, so it is
        /// false while the medic is walking or once the job has ended.
        /// </summary>
        public bool Hands;
        public Godot.Vector3? StepIn;
        /// <summary>
        /// NaN means no failing MoveTo streak. Otherwise it holds the clock at which MoveTo first
        /// returned null.
        /// </summary>
        public double NoSideSince = double.NaN;
    }

    // ---- the seams other cores read -------------------------------------

    internal static bool Has(Agent a) => !Off && a is not null && Of.ContainsKey(a);
    /// <summary>
    /// Both maps must agree, so the patient's recorded medic must still have a job whose Patient is
    /// this body. A stale MedicOf entry does not count.
    /// </summary>
    internal static bool HasMedic(Agent d) =>
        !Off && d is not null && MedicOf.TryGetValue(d, out var m) && m is not null
             && Of.TryGetValue(m, out var j) && j.Patient == d;
    /// <summary>
    /// Unlike the other queries this one ignores Off.
    /// </summary>
    internal static Agent PatientOf(Agent a) => a is not null && Of.TryGetValue(a, out var j) ? j.Patient : null;

    /// <summary>True while any medic has a job.</summary>
    internal static bool AnyHandsOn => Of.Count > 0;

    /// <summary>The patient whose side <paramref name="a"/> is at with hands on, and for how long
    /// the job has run. Null while walking over.</summary>
    internal static Agent HandsOn(Agent a, out float seconds)
    {
        // Zero is also the answer whenever the method returns null.
        seconds = 0;
        if (a is null || !Of.TryGetValue(a, out var j) || !j.Hands) return null;
        // The time since the job began: Since 10 and clock 1250 give 1240.
        seconds = (float)(Game.Now() / 100.0 - j.Since);
        return j.Patient;
    }

    /// <summary>The spot the medic stepped in to beside the patient, if there is one yet.</summary>
    internal static bool StepTo(Agent a, out Godot.Vector3 spot)
    {
        spot = default;
        if (a is null || !Of.TryGetValue(a, out var j) || !j.StepIn.HasValue) return false;
        spot = j.StepIn.Value;
        return true;
    }

    /// <summary>Whoever has his hands on <paramref name="d"/> lets go.</summary>
    internal static void ReleasePatient(Agent d, string why)
    {
        // Goes through End, so MedicOf, counters and posture are handled as for any other ending.
        if (d is not null && MedicOf.TryGetValue(d, out var m) && m is not null && Of.TryGetValue(m, out var j))
            End(m, j, why, Game.Now() / 100.0);
    }

    /// <summary>True while a medic's hands are on <paramref name="body"/>, working a wound, and
    /// the body still bleeds.</summary>
    internal static bool BeingTreated(Agent body) =>
        !Off && body is not null && MedicOf.TryGetValue(body, out var m) && m is not null
        && Of.TryGetValue(m, out var j) && Treating(m) && j.Current is not null
        && HealthOf(body) is { BleedRate: > 0f };

    /// <summary>Hands on the patient — "stepping in" doesn't count.</summary>
    internal static bool Treating(Agent a) => !Off && a is not null && Of.TryGetValue(a, out var j)
        && j.Patient is not null && !OnMove(a, j) && PlanarM(a.PositionWorld, j.Patient.PositionWorld) <= CombatMedicRules.AtSideM;

    /// <summary>
    /// Only logs. A missing CompleteWork is reported here, and FrameTick then stays idle.
    /// </summary>
    internal static void Started()
    {
        if (Off) CombatCoreMod.Log("combat medic OFF (ashcombatcore.nomedic present)");
        else if (CompleteWork == null)
            CombatCoreMod.Log("⚠ combat medic: ToilTend.CompleteWork not found on this build — off");
    }

    // ---- geometry -----------------------------------------------------------

    private static bool OnMove(Agent a, Job j) => j.Move is not null && a.ActiveTask == j.Move;

    /// <summary>
    /// Distance in the horizontal X–Z plane, with height ignored. For example, (0,5,0) to (3,0,4)
    /// gives 5.
    /// </summary>
    private static double PlanarM(Godot.Vector3 p, Godot.Vector3 q)
    {
        double dx = p.X - q.X;
        double dz = p.Z - q.Z;
        return Math.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>
    /// Converts to the Pos type the rule helpers take.
    /// </summary>
    private static Pos P(Godot.Vector3 v) => new(v.X, v.Y, v.Z);

    /// <summary>The world point of the map cell that holds <paramref name="w"/>.</summary>
    private static Godot.Vector3 Snap(Godot.Vector3 w) =>
        Ascent.Engine.VectorExtensions.ToWorldSpace(Ascent.Engine.VectorExtensions.ToMapSpace(w));

    private static string Who(Agent a) => a?.ShortNameOrLabel ?? "nobody";

    // ---- who's a patient, who can treat, what's to do --------------------

    /// <summary>No group: one of our colonists.</summary>
    private static bool IsColonist(Agent a) => a.Group is null;

    /// <summary>
    /// Null when the health tracker is not a ComplexHealthTracker. Assign skips such bodies.
    /// </summary>
    private static ComplexHealthTracker HealthOf(Agent d) => d?.Health as ComplexHealthTracker;

    /// <summary>
    /// Any exception from the health query counts as not downed.
    /// </summary>
    private static bool DownedNotDead(Agent d)
    {
        try { return d is not null && d.IsSpawned && d.Health is { IsDowned: true, IsDead: false }; }
        catch { return false; }
    }

    // Any threat within 40 m of the body.
    private static bool InContact(Agent d) => Fight.ThreatsNear(d, 1, 40).Count > 0;

    /// <summary>The wound to work: a bleed before a scratch. Under fire only a bleed (CombatMedicRules).</summary>
    private static Ascent.Entities.Injury NextWound(Agent d, bool inContact)
    {
        // CombatMedicRules.Treats filters out the untreated wounds it rejects. The rest are
        // ordered by bleed rate, then by size. For example, wounds (bleed 0.2, amount 3), (0.5, 1)
        // and (0, 10) give the 0.5 bleed. Step passes its wider "clear" flag as inContact, not
        // only enemy contact.
        try
        {
            return HealthOf(d)?.AllInjuries.Where(i => !i.IsTreated && CombatMedicRules.Treats(i.BleedRate > 0f, inContact))
                      .OrderByDescending(i => i.BleedRate).ThenByDescending(i => i.Amount).FirstOrDefault();
        }
        catch { return null; }
    }

    /// <summary>
    /// Zero on any failure, which lowers the score in Assign and LastResort.
    /// </summary>
    private static double Quality(Agent a)
    {
        try { return a.Stats.GetValue(StatDecOf.TreatmentQuality); } catch { return 0; }
    }

    /// <summary>
    /// Global work speed, multiplied for a Human by mood and by a factor from Medical skill level 0
    /// when skills are missing. A failure gives 1.
    /// </summary>
    private static double WorkSpeed(Agent a)
    {
        try
        {
            double s = a.Stats.GetValue(StatDecOf.GlobalWorkSpeed);
            if (a is Human h) s *= h.Mood.WorkSpeedModifier * CombatMedicRules.SkillSpeed(h.Skills?.GetLevel(SkillDecOf.Medical) ?? 0);
            return s;
        }
        catch { return 1; }
    }

    /// <summary>null while the man can take the job. <paramref name="ends"/>: whether the reason
    /// ends a job already under way. <paramref name="lastResort"/>: the job goes to him even with
    /// "Treat wounded" off.</summary>
    private static string NotReady(Agent a, out bool ends, bool lastResort = false)
    {
        // Every reason returned before ends is cleared ends a running job in Step. Only the pinned
        // reason below leaves a job running while still blocking new assignments in Assign.
        ends = true;
        if (a is null || a.IsDeadOrDowned || !a.IsSpawned || a.Combat is null) return "down";
        if (a is not Human) return "not a person";
        // Treat wounded is the player's call per colonist.
        if (IsColonist(a) && !lastResort && !MedicDuty.On(a)) return "Treat wounded off";
        if (IsColonist(a) && !a.Combat.IsDrafted) return "not drafted"; // men we command only
        if (!IsColonist(a) && Raids.Leaving(a)) return "its group is leaving";
        if (Wounded.HoldsBack(a)) return "held back wounded or routing";
        if (Withdrawal.Has(a))
            return Withdrawal.InAdvance(a) ? "advancing (a charge or a bound forward)" : "withdrawing";
        if (FireDiscipline.Holding(a)) return "holding fire (an ambush stays put)";
        // Other behaviours that already have him keep him.
        if (Pursuit.Has(a)) return "chasing";
        if (CoverDowned.Has(a)) return "guarding a downed friend";
        if (Drag.Has(a)) return "dragging a friend";
        // A medic with his own bleeding is a patient first.
        if (BleedHalt.Has(a)) return "bleeding, waiting for a medic itself";
        ends = false;
        // With ends false, Step keeps treating a pinned medic, and CombatMedicRules.Progress gets
        // the pinned flag.
        if (Fight.LevelOf(a) == SuppressionLevel.Pinned) return "pinned"; // he works on, lower
        return null;
    }

    /// <summary>A colonist is free when idle between orders or moved by a repositioning core;
    /// anything else is the player's and left alone.</summary>
    private static bool FreeForMedic(Agent a)
    {
        // No task, a combat-idle task, or a task from a repositioning core counts as free.
        var t = a.ActiveTask;
        return t is null || t is TaskCombatIdle || CoreRepositioning(t);
    }

    /// <summary>A task issued by a core that moves a colonist to a spot (cover, regroup, range,
    /// fire lanes and the like), its ".npc" variant included.</summary>
    private static bool CoreRepositioning(Task t)
    {
        // For example, "core.regroup.npc" becomes "core.regroup" through [..^4] before the set
        // lookup.
        var beh = t is null ? null : CombatCoreMod.Registry.IssuedBy(t);
        return beh is not null
            && Repositioning.Contains(beh.Id.EndsWith(".npc", StringComparison.Ordinal)
                ? beh.Id[..^4] : beh.Id);
    }

    // ---- the protocol -----------------------------------------------------

    internal static object Decide(object pawn)
    {
        // Returns the task this medic should run, or null to leave the choice elsewhere. Agents
        // without a job get null.
        if (Off || pawn is not Agent a || !Of.TryGetValue(a, out var j)) return null;
        try
        {
            var at = a.ActiveTask;
            // Keeps returning the chosen walk until it stops being his active task.
            if (OnMove(a, j)) return j.Move; // still getting there, the route as we chose it

            // A colonist busy with something that isn't ours is left to it.
            if (IsColonist(a) && !FreeForMedic(a) && at != j.Replaces)
            {
                // The task of a colonist who is not free is kept unless it is the replaced walk
                // from his previous job.
                Why("C busy: " + at.GetType().Name);
                return null;
            }

            // A null from MoveTo falls through to the hands-on answers below.
            if (PlanarM(a.PositionWorld, j.Patient.PositionWorld) > CombatMedicRules.AtSideM)
            {
                var mv = MoveTo(a, j);
                if (mv is not null) return mv;
            }

            if (IsColonist(a)) return null; // hands-on is the verb; NpcPosture holds the grip beside our patient
            // An NPC already holding keeps his current task. Otherwise a new hold task is issued.
            if (NpcPosture.IsHeld(a)) return at;
            return NpcPosture.HoldTask(a);
        }
        catch (Exception ex)
        {
            CombatCoreMod.Log("combat medic decide failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>Beside the patient on his far side from the nearest enemy, walking.</summary>
    private static Task MoveTo(Agent a, Job j)
    {
        // SpotFor picks a point beside the patient, using the nearest threat within 40 m, or no
        // threat at all, and the medic's position. The offset from the patient to that spot is
        // scaled down before snapping and the neighbour search in Reachable.
        var patient = j.Patient;
        var threat = Fight.ThreatsNear(patient, 1, 40).FirstOrDefault();
        var pt = P(patient.PositionWorld);
        var spot = CoverDownedRules.SpotFor(pt, threat is null ? default : P(threat.PositionWorld),
            threat is not null, P(a.PositionWorld));
        // Dividing by 2.5 keeps 40% of the offset. For example, a spot 2.5 m east of the patient
        // gives a target 1 m east.
        var ux = (spot.X - patient.PositionWorld.X) * CombatMedicRules.SpotM / CoverDownedRules.SpotM;
        var uz = (spot.Z - patient.PositionWorld.Z) * CombatMedicRules.SpotM / CoverDownedRules.SpotM;
        var target = Reachable(a, Snap(new Godot.Vector3(
            (float)(patient.PositionWorld.X + ux),
            patient.PositionWorld.Y,
            (float)(patient.PositionWorld.Z + uz))), j.Patient);
        if (target is null) { Why("no way to the patient"); return null; }
        var move = new TaskMove(a, target.Value, sprint: false, magazineAutofill: false);
        // A move that can't finish counts as no way, so the caller sees null and may start the
        // NoSide streak.
        if (!move.CanComplete()) { Why("no way to the patient"); return null; }
        // Walking to a wound is the combat walk, not the silent one: crouch, not crawl.
        a.Combat.DesiredPosture = PostureTypeOf.Crouching;
        // Set only after both checks pass, so a failed attempt leaves posture, Moves and j.Move
        // untouched.
        BestRange.Track(move, a, PostureTypeOf.Crouching);
        Moves++;
        j.Move = move;
        return move;
    }

    // Walk distances cached for two seconds (key: medic, patient; value: stamp, metres — a walk
    // with no path is +inf and cached like any other).
    private static readonly Dictionary<(Agent, Agent), (double at, double m)> WalkSeen = new();

    private static double WalkM(Map map, Agent a, Agent patient, double clock)
    {
        // A hit needs 0 ≤ clock − stamp < 2. A clock that went backwards misses and is recomputed.
        if (WalkSeen.TryGetValue((a, patient), out var seen) && clock - seen.at is >= 0 and < 2.0) return seen.m;
        double m;
        try
        {
            // A missing path becomes +inf, which Assign rejects. An exception falls back to the
            // straight-line distance.
            m = Walk(map, a, patient.PositionWorld, Pathfinder.PathEndBehavior.Adjacent) ?? double.PositiveInfinity;
        }
        catch { m = PlanarM(a.PositionWorld, patient.PositionWorld); }
        // Past 64 entries the stale ones are evicted.
        if (WalkSeen.Count > 64)
            foreach (var k in WalkSeen.Where(kv => clock - kv.Value.at is < 0 or >= 2).Select(kv => kv.Key).ToList()) WalkSeen.Remove(k);
        // Stored after eviction, so the fresh entry itself is never removed in the same call.
        WalkSeen[(a, patient)] = (clock, m);
        return m;
    }

    /// <summary>A reachable cell near <paramref name="w"/> that lies between 0.5 and 1.8 m
    /// (planar) from the patient: the cell itself first, then its eight neighbours, straight
    /// ones first. CombatMedicRules.PickSpot chooses among them by walk distance.</summary>
    private static Godot.Vector3? Reachable(Agent a, Godot.Vector3 w, Agent patient)
    {
        // cells and walks are parallel lists, and PickSpot returns an index into both.
        var cells = new List<Godot.Vector3>();
        var walks = new List<double>();
        foreach (var r in new[] { 0, 1 })
        foreach (var off in r == 0 ? new (int, int)[] { (0, 0) }
            : new[] { (r, 0), (-r, 0), (0, r), (0, -r), (r, r), (-r, -r), (r, -r), (-r, r) })
        {
            // Candidates are the snapped cell first, then offsets of one unit in each straight
            // direction, then the diagonals.
            var cand = Snap(new Godot.Vector3(w.X + off.Item1, w.Y, w.Z + off.Item2));
            // Cells closer than 0.5 m or farther than 1.8 m from the patient are dropped. 1.8 m is
            // the same reach Treating and Step use for hands-on.
            if (PlanarM(cand, patient.PositionWorld) is > CombatMedicRules.AtSideM or < 0.5) continue;
            try { if (!a.PathFinder.IsPathReachable(cand, Pathfinder.PathEndBehavior.Exact)) continue; }
            catch { continue; }
            cells.Add(cand);
            // The walk distance, or the straight one when there is no path.
            walks.Add(Walk(a.Map, a, cand, Pathfinder.PathEndBehavior.Exact) ?? PlanarM(a.PositionWorld, cand));
        }
        // A negative index, which also covers an empty list, yields null, and MoveTo reports "no
        // way to the patient".
        var pick = CombatMedicRules.PickSpot(walks);
        return pick < 0 ? null : cells[pick];
    }

    /// <summary>
    /// Sums the planar lengths of the path's segments in world space. A one-cell path gives 0, and
    /// no path gives null.
    /// </summary>
    private static double? Walk(Map map, Agent a, Godot.Vector3 to, Pathfinder.PathEndBehavior end)
    {
        var path = map.Pathfinder.GetFullPath(a.PositionWorld.ToMapSpace(), to.ToMapSpace(), end, a).pathMapSpace;
        if (path is null) return null;
        double m = 0;
        for (var i = 1; i < path.Count; i++) m += PlanarM(path[i - 1].ToWorldSpace(), path[i].ToWorldSpace());
        return m;
    }

    // ---- the medic's frame: hold his fire while he treats ------------------

    internal static void FrameTick()
    {
        // Without CompleteWork no treatment could complete, so the whole tick is skipped.
        if (Off || CompleteWork == null) return;
        try
        {
            var map = World.Active?.ActiveMap;
            if (map is null) return;

            // A medic with hands on his patient doesn't shoot.
            foreach (var m in Of.Keys)
                if (m?.Attack is { IsAttacking: true, IsFinished: false } && !m.IsDeadOrDowned && Treating(m))
                { m.Attack.AbortAttack(); HeldShots++; }

            double clock = Game.Now() / 100.0;
            // For example, with the last run at 10.0, a frame at 10.1 returns here while 10.3
            // runs. A clock below _lastTick runs at once and resets the stamp.
            if (clock - _lastTick < 0.25 && clock >= _lastTick) return;
            _lastTick = clock;

            // Iterates over a copy because Step may call End, which removes entries from Of.
            foreach (var (a, j) in Of.ToList()) Step(a, j, clock);
            // Runs after Step, so patients and medics freed this tick can be paired again at once.
            Assign(map, clock);
        }
        catch (Exception ex) { CombatCoreMod.Log("combat medic tick failed: " + ex.Message); }
    }

    /// <summary>A drafted colonist still on his feet: he gets his wounds treated standing.</summary>
    private static bool StandingPatient(Agent d)
    {
        // Exceptions count as not a standing patient.
        try { return IsColonist(d) && d is Human && d.IsSpawned && !d.IsDeadOrDowned && d.Combat is { IsDrafted: true }; }
        catch { return false; }
    }

    /// <summary>On a move that isn't a bleed-stop halt seeking help.</summary>
    private static bool OnTheMove(Agent d)
    {
        // A halted bleeder walking to find help still counts as waiting to be treated.
        try { return d.ActiveTask is TaskMove && !BleedHalt.Seeking(d); }
        catch { return false; }
    }

    /// <summary>A player-ordered doctor's hands are on this patient — defer to that order.</summary>
    private static bool HasDoctor(Agent x, Agent d)
    {
        try { return x.ActiveTask is TaskTendInjuries t && t.Patient == d; }
        catch { return false; }
    }

    /// <summary>The patient's rank (downed, bleeding) from CombatMedicRules.PatientTier.</summary>
    private static int TierOf(Agent d)
    {
        // int.MaxValue on failure sorts such a patient last.
        try { return CombatMedicRules.PatientTier(d.Health.IsDowned, HealthOf(d)?.BleedRate > 0f); }
        catch { return int.MaxValue; }
    }

    /// <summary>
    /// Patients are taken in ascending tier order. A medic claimed for one patient is skipped for
    /// later ones unless he is a colonist and the later patient outranks his current one.
    /// </summary>
    private static void Assign(Map map, double clock)
    {
        var all = map.GetSpawnedEntities<Agent>().ToList();
        foreach (var d in all.Where(x => DownedNotDead(x) || StandingPatient(x)).OrderBy(TierOf))
        {
            if (d.Faction is null || HealthOf(d) is null) continue;
            // One medic per patient.
            if (MedicOf.TryGetValue(d, out var has) && has is not null && Of.ContainsKey(has)) continue;
            // A player order to attend, or a drag under way — don't write over either.
            if (Drag.Dragging(d) || all.Exists(x => HasDoctor(x, d))) continue;
            // Asks with the real contact state, so under fire a patient with nothing but lesser
            // wounds gets no medic.
            if (NextWound(d, InContact(d)) is null) continue;
            bool standing = !DownedNotDead(d);
            // A standing patient on the move is left to it.
            if (standing && OnTheMove(d)) continue;

            var bleeding = HealthOf(d).BleedRate > 0f;
            var tier = TierOf(d);
            Agent best = null;
            var bestScore = double.NegativeInfinity;
            double bestDist = 0;
            var bestTier = TrainingTier.Trained;
            foreach (var a in all)
            {
                if (a == d || a.Faction != d.Faction || a.IsDeadOrDowned) continue;
                var hadJob = Of.TryGetValue(a, out var busy);
                // A busy colonist medic is taken off his patient only for a worse one.
                if (hadJob && !(IsColonist(a) && CombatMedicRules.Outranks(tier, TierOf(busy.Patient)))) continue;
                // A straight-line cutoff checked before any pathfinding, so far candidates cost no
                // walk query.
                if (PlanarM(a.PositionWorld, d.PositionWorld) > CombatMedicRules.ReachM) continue;
                // A medic who lately couldn't reach this patient's side waits out the window.
                if (NoSide.TryGetValue(d, out var ns) && ReferenceEquals(ns.medic, a) && clock < ns.giveUpAt)
                { Why("couldn't reach its side lately"); continue; }
                var why = NotReady(a, out _);
                if (why is not null) { Why((IsColonist(a) ? "C " : "N ") + why); continue; }
                // A busy colonist who already has a job passed the Outranks test and may leave his
                // present work. One without a job must be free.
                if (IsColonist(a) && !hadJob && !FreeForMedic(a)) { Why("C busy: " + a.ActiveTask.GetType().Name); continue; }
                // A lesser wound on a standing man isn't worth the walk without medicine.
                if (!bleeding && standing && MedicineCarried(a) == 0) { Why("no medicine for a lesser wound"); continue; }

                double dist = WalkM(map, a, d, clock);
                if (double.IsInfinity(dist)) { Why("no way to the patient"); continue; }
                var training = CombatCoreMod.TrainingOf(a).Tier;
                var score = CombatMedicRules.Score(training, dist, Quality(a), MedicDuty.SameSquad(a, d));
                // A NaN score from the rules rejects the candidate outright.
                if (double.IsNaN(score)) { Why("too far for its training"); continue; }
                // A strict comparison, so on equal scores the candidate met first in the entity
                // list wins.
                if (score > bestScore) { best = a; bestScore = score; bestDist = dist; bestTier = training; }
            }
            // Nobody fit to send to a bleeding man: the last resort.
            bool lastResort = false;
            // Only a bleeding patient gets the fallback.
            if (best is null && !LastResortOff && HealthOf(d).BleedRate > 0f)
            {
                best = LastResort(map, all, d, clock, out bestDist);
                if (best is not null)
                {
                    lastResort = true;
                    bestTier = CombatCoreMod.TrainingOf(best).Tier;
                    LastResorts++;
                    // Frees him from the guarding and chasing behaviours LastResort allowed him to
                    // be pulled from.
                    CoverDowned.Release(best, "a friend is bleeding, no medic to send");
                    Pursuit.Release(best, "a friend is bleeding, no medic to send");
                }
            }
            if (best is not null)
            {
                Task replacing = null;
                if (Of.TryGetValue(best, out var old))
                {
                    // If he was still on the walk to his old patient, that walk becomes Replaces
                    // so Decide and Hand don't treat it as a player order.
                    if (OnMove(best, old)) replacing = old.Move;
                    // Ending first clears the old patient's MedicOf entry before the new pairing
                    // is written.
                    End(best, old, "a worse wound in reach", clock);
                }
                var job = new Job { Patient = d, Since = clock, LastTick = clock, Replaces = replacing, LastResort = lastResort };
                Of[best] = job;
                MedicOf[d] = best;
                Medics++;
                // One line per assignment, wounds and fire in it.
                int woundCount = 0; double bleed = 0;
                try { var t = HealthOf(d); woundCount = t.AllInjuries.Count(i => !i.IsTreated); bleed = t.BleedRate; }
                catch { }
                var contact = InContact(d);
                CombatCoreMod.Log($"Combat medic: {Who(best)} ({bestTier}, {Game.SideOf(best)}, treatment {Quality(best):0.0#}, {MedicineCarried(best)} medicine) goes to {Who(d)}, {(standing ? "standing" : "down")} {bestDist:0} m away on foot ({PlanarM(best.PositionWorld, d.PositionWorld):0} m straight) — {woundCount} untreated wound(s), bleeding {bleed:0.00}{(contact ? " — under fire: the bleeding only" : "")}{(lastResort ? " — last resort, nobody else to send" : "")}");
                if (IsColonist(best)) DragAnim.Watch(best, select: true);
                // Out of reach, the walk is started now. In reach, a colonist is only refreshed,
                // and an NPC gets a hold task.
                if (PlanarM(best.PositionWorld, d.PositionWorld) > CombatMedicRules.AtSideM)
                {
                    var mv = MoveTo(best, job);
                    if (mv is not null) Hand(best, mv);
                }
                else Hand(best, IsColonist(best) ? null : NpcPosture.HoldTask(best));
            }
        }
    }

    /// <summary>No medic fit to send: any free man of the side within 60 m, even one guarding
    /// a downed friend or chasing, best by walk and treatment quality.</summary>
    private static Agent LastResort(Map map, List<Agent> all, Agent d, double clock, out double dist)
    {
        // Same side, not downed, and no job of his own. Guarding or chasing men skip NotReady but
        // get their own checks below.
        Agent best = null;
        var bestScore = double.NegativeInfinity;
        dist = 0;
        foreach (var a in all)
        {
            if (a == d || a.Faction != d.Faction || a.IsDeadOrDowned) continue;
            if (Of.ContainsKey(a)) continue;
            var protecting = CoverDowned.Has(a) || Pursuit.Has(a);
            if (!protecting && NotReady(a, out _, lastResort: true) is not null) continue;
            // A man covering or chasing may be pulled off — but not one held back, pinned, or
            // an undrafted colonist.
            if (protecting && (Wounded.HoldsBack(a) || Fight.LevelOf(a) == SuppressionLevel.Pinned
                    || IsColonist(a) && !a.Combat.IsDrafted)) continue;
            if (IsColonist(a) && !FreeForMedic(a)) continue;
            // A wider 60 m straight-line cutoff than Assign's 30 m.
            if (PlanarM(a.PositionWorld, d.PositionWorld) > CombatMedicRules.LastResortM) continue;
            double m = WalkM(map, a, d, clock), score = CombatMedicRules.LastResortScore(m, Quality(a));
            // A NaN score rejects the candidate. On equal scores the first man found is kept.
            if (double.IsNaN(score) || score <= bestScore) continue;
            best = a; bestScore = score; dist = m;
        }
        return best;
    }

    // ---- driving a medic ----------------------------------------------------

    private static void Step(Agent a, Job j, double clock)
    {
        // Order matters: end checks first, then the wound choice, then walking, and only then
        // hands-on treatment. Each early return leaves Hands false.
        var patient = j.Patient;
        MedicTrail.Step(a, patient, clock, CombatMedicRules.AtSideM);
        double dt = clock - j.LastTick;
        j.LastTick = clock;
        j.Hands = false;

        // --- ends ----------------------------------------------------------
        var why = NotReady(a, out var ends, lastResort: j.LastResort);
        // A pinned medic returns a reason with ends false and falls through, so he keeps working.
        if (why is not null && ends) { End(a, j, why == "down" ? "went down itself" : why, clock); return; }
        bool dead = false;
        try { dead = patient is not null && patient.Health is { IsDead: true }; } catch { }
        if (dead || patient is null || !patient.IsSpawned) { End(a, j, dead ? "the patient died" : "the patient is gone", clock); return; }
        // Ends the job when the patient has stood up and is no longer a drafted standing patient.
        if (!patient.Health.IsDowned && !StandingPatient(patient)) { End(a, j, "the patient is back up", clock); return; }
        if (!patient.Health.IsDowned && OnTheMove(patient)) { End(a, j, "the patient moved on", clock); return; }
        // A player-ordered doctor arrived mid-job — hand over.
        if (patient.Map is not null && patient.Map.GetSpawnedEntities<Agent>().Any(x => HasDoctor(x, patient))) { End(a, j, "a doctor has the patient", clock); return; }

        // --- best wound in reach ------------------------------------------
        var contact = InContact(patient);
        // Only the bleeding under fire, for a last-resort medic, or with no medicine carried.
        bool clear = contact || j.LastResort || MedicineCarried(a) == 0;
        var wound = NextWound(patient, clear);
        if (wound is null)
        {
            // With bleeds gone, these checks tell apart "lesser wounds left" from "nothing left".
            // Finished counts only the second.
            if (contact && NextWound(patient, false) is not null) { End(a, j, "the bleeding stopped — the rest after the fight", clock); return; }
            if (clear && NextWound(patient, false) is not null) { End(a, j, "the bleeding stopped — the rest for a doctor", clock); return; }
            Finished++;
            End(a, j, "every wound treated", clock);
            return;
        }

        double dist = PlanarM(a.PositionWorld, patient.PositionWorld);
        var at = a.ActiveTask;
        // While his walk is active nothing else happens this tick, not even the player's-order
        // check.
        if (OnMove(a, j)) return;
        // The player's order ends the assignment once the medic is more than 5.4 m out.
        if (IsColonist(a) && at is not null && at is not TaskCombatIdle && !CoreRepositioning(at) && at != j.Replaces && dist > 5.4) { End(a, j, "the player's order", clock); return; }
        // Reached only when the walk is not his active task. A walk that has started and since
        // stopped is dropped, so OnMove no longer matches it.
        if (j.Move is not null && j.Move.HasStarted) j.Move = null;
        if (dist > CombatMedicRules.AtSideM)
        {
            // A new walk is issued only to an idle colonist, or to an NPC that is idle, holding or
            // fighting. Anyone else keeps his task and the job waits.
            if (IsColonist(a) ? at is null || at is TaskCombatIdle
                    : at is null || NpcPosture.IsHeld(a) || at is TaskFight || at is TaskCombatIdle)
            {
                var mv = MoveTo(a, j);
                if (mv is not null) { Hand(a, mv); j.NoSideSince = double.NaN; }
                else
                {
                    if (double.IsNaN(j.NoSideSince)) j.NoSideSince = clock;
                    // For example, a first failure at 100 gives up at 108 or later, and Assign
                    // then skips this medic for this patient until 138.
                    if (clock - j.NoSideSince >= NoSideGiveUpS)
                    {
                        // The whole map is cleared rather than trimmed once it passes 64 entries.
                        if (NoSide.Count > 64) NoSide.Clear();
                        NoSide[patient] = (a, clock + NoSideRetryS);
                        End(a, j, "can't get to the patient's side", clock);
                    }
                }
            }
            return; // colonists and non-halting NPCs keep whatever they were given
        }

        // --- hands on ------------------------------------------------------
        // Crouch while treating, prone when pinned; written only on change.
        var pinned = Fight.LevelOf(a) == SuppressionLevel.Pinned
                     || MedicDuty.DevPinned && IsColonist(a);
        if (pinned) j.PinnedS += dt;
        var stance = pinned ? PostureTypeOf.Prone : PostureTypeOf.Crouching;
        if (a.Combat.DesiredPosture != stance) a.Combat.DesiredPosture = stance;
        j.Hands = true;
        j.StepIn = StepInFor(a, patient, pinned);

        // --- the treatment ---------------------------------------------------
        if (j.Current != wound) { j.Current = wound; j.Progress = 0; }
        // Progress is measured against wound.Amount. For example, Amount 6 at 1.5 per tick
        // completes on the fourth hands-on tick.
        j.Progress += CombatMedicRules.Progress(dt, WorkSpeed(a), true, pinned);
        if (j.Progress >= wound.Amount) { Treat(a, j, wound); j.Current = null; j.Progress = 0; }
    }

    /// <summary>Beside the patient (MedicPose), if reachable — or where the medic already stands.</summary>
    private static Godot.Vector3 StepInFor(Agent a, Agent d, bool pinned)
    {
        // The offset from the body is larger when pinned, and height is kept at the medic's own.
        // An unreachable spot, or a failed query, falls back to where he stands.
        var m = a.PositionWorld;
        var s = MedicPose.BesideBody(d, m, pinned ? CombatMedicRules.HandsProneM : CombatMedicRules.HandsM);
        s.Y = m.Y;
        try { return a.PathFinder.IsPathReachable(Snap(s), Pathfinder.PathEndBehavior.Exact) ? s : m; }
        catch { return m; }
    }

    /// <summary>Treats the wound through ToilTend.CompleteWork with whatever medicine the medic
    /// carries, or bare-handed.</summary>
    private static void Treat(Agent a, Job j, Ascent.Entities.Injury wound)
    {
        bool bleeding = wound.BleedRate > 0f;
        // A null item means the ToilTend gets no medicine and the treatment is counted as
        // bare-handed.
        var used = CarveMedicine(a, HealthUtility.CalculateMedicineRequired(wound.Amount), out int take);
        // Wounds and the job counters advance even when the invoke throws.
        try { CompleteWork.Invoke(new ToilTend(a, j.Patient, used, wound), null); }
        catch (Exception ex) { CombatCoreMod.Log("combat medic: treating failed: " + (ex.InnerException ?? ex).Message); }
        Wounds++; j.Treated++;
        if (bleeding) { Bleeds++; j.Bled++; }
        if (take > 0) MedicineUsed += take; else BareHanded++;
        // Per-wound lines are limited to the first 40 treatments overall.
        if (Wounds <= 40)
            CombatCoreMod.Log($"Combat medic: {Who(a)} treats {Who(j.Patient)}'s {wound.Type?.InjuryLabel ?? "wound"} ({wound.Amount:0}){(bleeding ? " — the bleeding stops" : "")}, {(take > 0 ? $"{take} medicine" : "bare-handed")}, quality {wound.TreatmentQuality:0.0#}");
    }

    private static int MedicineCarried(Agent a)
    {
        try
        {
            // Total count across all medicine stacks. Zero when there is no inventory or on any
            // failure.
            return a.Inventory?.StoredItems.Where(i => i.IsMedicine).Sum(i => i.StackCount) ?? 0;
        }
        catch { return 0; }
    }

    /// <summary>Medicine for the wound from the best carried stack: the whole stack when it
    /// holds no more than needed, otherwise the needed quantity split off.</summary>
    private static Ascent.Entities.Item CarveMedicine(Agent a, int need, out int used)
    {
        // Draws from a single stack: highest quality first, then the largest. For example, with
        // need 2, a stack of 5 gives TakeQuantity(2) and used 2, while a stack of 1 is dropped
        // whole and gives used 1. Need 0 or less, or a failed drop, gives null.
        used = 0;
        try
        {
            var item = a.Inventory?.StoredItems
                .Where(i => i.IsMedicine && i.StackCount > 0)
                .OrderByDescending(i => i.ItemDec.TreatmentQuality).ThenByDescending(i => i.StackCount)
                .FirstOrDefault();
            if (item is null || need <= 0) return null;
            if (item.StackCount <= need)
            {
                if (!a.Inventory.TryDropItem(item, true, null)) return null;
                used = item.StackCount;
                return item;
            }
            used = need;
            return item.TakeQuantity(need);
        }
        catch { used = 0; return null; }
    }

    /// <summary>
    /// Of is cleared before DragAnim.WatchEnds, so the "any colonist medic left" check sees only
    /// the remaining jobs.
    /// </summary>
    private static void End(Agent a, Job j, string why, double clock)
    {
        MedicTrail.Done(a, why);
        Of.Remove(a);
        // The entry is removed only while it still names this medic.
        if (j.Patient is not null && MedicOf.TryGetValue(j.Patient, out var m) && ReferenceEquals(m, a))
            MedicOf.Remove(j.Patient);
        EndWhy[why] = EndWhy.GetValueOrDefault(why) + 1;
        CombatCoreMod.Log($"Combat medic: {Who(a)} leaves {Who(j.Patient)} after {clock - j.Since:0}s, {j.Treated} wound(s) treated ({j.Bled} bleeding), pinned {j.PinnedS:0}s: {why}");
        if (IsColonist(a)) DragAnim.WatchEnds(Of.Keys.Any(IsColonist)); // clip stop on LAST colonist medic
        if (a is not null && !a.IsDeadOrDowned)
        {
            // Back on his feet when no threat is near.
            try
            {
                var posture = a.Combat?.DesiredPosture;
                // Crouching, or prone after having been pinned, goes back to standing only when
                // ThreatsNear(a, 3, 80) finds nothing.
                if ((posture == PostureTypeOf.Crouching || posture == PostureTypeOf.Prone && j.PinnedS > 0)
                    && Fight.ThreatsNear(a, 3, 80).Count == 0)
                    a.Combat.DesiredPosture = PostureTypeOf.Standing;
            }
            catch { }
            // An NPC holding his grip beside the patient is handed back to the cores.
            if (a.Group is not null && NpcPosture.IsHeld(a))
                try { a.RefreshActiveTask(); } catch { }
        }
    }

    /// <summary>
    /// For NPCs the handoff is set around RefreshActiveTask and cleared straight after, so it
    /// applies only to that refresh. For colonists t is ignored, and the refresh lets Decide return
    /// the walk.
    /// </summary>
    private static void Hand(Agent a, Task t)
    {
        try
        {
            // NPC moves go through the cores' handoff.
            if (a.Group is not null && t is not null)
            {
                NpcHandoff.Set(a, t);
                try { a.RefreshActiveTask(); }
                finally { NpcHandoff.Clear(a); }
            }
            // A colonist idle, on a repositioning core's task, or on the task we replaced
            // gets his task refreshed.
            else if (a.ActiveTask is null || a.ActiveTask is TaskCombatIdle || CoreRepositioning(a.ActiveTask)
                     || Of.TryGetValue(a, out var j) && a.ActiveTask == j.Replaces)
                a.RefreshActiveTask();
        }
        catch { } // a dead or departed caller just won't dispatch — the next tick re-decides
    }

    /// <summary>
    /// One line of every counter, the end reasons, the live job count, and the ten most frequent
    /// rejection reasons, or "never asked" when there are none.
    /// </summary>
    internal static string Report() => $"combat medic{(Off ? " (OFF)" : CompleteWork is null ? " (no ToilTend.CompleteWork)" : "")}: "
        + $"medics {Medics} (last resort {LastResorts}) moves {Moves} wounds treated {Wounds} (bleeding {Bleeds}; medicine used {MedicineUsed}, bare-handed {BareHanded}) patients finished {Finished} "
        + $"shots held while treating {HeldShots} "
        + $"ended [{string.Join(", ", EndWhy.Select(kv => $"{kv.Key} {kv.Value}"))}] at work now {Of.Count} "
        + $"[{(WhyNot.Count == 0 ? "never asked" : string.Join(", ", WhyNot.OrderByDescending(kv => kv.Value).Take(10).Select(kv => $"{kv.Key} {kv.Value}")))}]";
}
