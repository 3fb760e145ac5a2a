using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Godot;
using Task = Ascent.AI.Task;

namespace AshCombatCore;

/// <summary>
/// The medic, chained to the fight. A drafted colonist, or a fighter of the same faction, goes to
/// a downed friend within reach and treats the wounds: only the bleeding ones while an enemy is
/// near the casualty, all of them otherwise. The wound is closed through vanilla's private
/// <c>ToilTend.CompleteWork</c>, with medicine taken from the medic's inventory when carried and
/// bare-handed when there is none (<c>CalculateMedicineRequired</c> gives the amount).
///
/// <para>The medic is chosen by training (<see cref="CombatMedicRules"/>), one per casualty, and
/// is released the moment the casualty is treated, dies or is up, or when the medic is no longer
/// fit for it. A colonist gives way to the player's own order. A shot drawn while treating is
/// aborted. Creating <c>ashcombatcore.nomedic</c> in the temp folder turns this off.</para>
/// </summary>
internal static class CombatMedic
{
    internal const string Id = "core.combat_medic";

    internal static readonly bool Off = File.Exists(
        Path.Combine(Path.GetTempPath(), "ashcombatcore.nomedic"));

    internal static long Medics, Moves, Wounds, Bleeds, MedicineUsed, BareHanded, Finished, HeldShots;
    private static readonly Dictionary<string, long> EndWhy = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, long> WhyNot = new(StringComparer.Ordinal);
    private static void Why(string k) => WhyNot[k] = WhyNot.GetValueOrDefault(k) + 1;

    private static readonly MethodInfo CompleteWork =
        typeof(ToilTend).GetMethod("CompleteWork", BindingFlags.Instance | BindingFlags.NonPublic);

    private static readonly Dictionary<Agent, Job> Of = new();
    private static readonly Dictionary<Agent, Agent> MedicOf = new();   // patient → medic, so two do not take one casualty
    private static double _lastTick = double.NegativeInfinity;

    private static bool IsColonist(Agent a) => a.Group == null;

    // The core's combat moves that only reposition a fighter: a colonist on one of these is
    // free for the medic. Work tasks are never on this list.
    private static readonly HashSet<string> Repositioning = new(StringComparer.Ordinal)
    {
        "core.seek_cover", "core.regroup", "core.bestrange", "core.fire_lanes", "core.reacquire",
    };

    private static double PlanarM(Godot.Vector3 p, Godot.Vector3 q)
    {
        double dx = p.X - q.X, dz = p.Z - q.Z;
        return Math.Sqrt((dx * dx) + (dz * dz));
    }

    private static bool OnMove(Agent a, Job j) => j.Move != null && a.ActiveTask == j.Move;

    private static Pos P(Godot.Vector3 v) => new Pos(v.X, v.Y, v.Z);

    private static Godot.Vector3 Snap(Godot.Vector3 w)
        => VectorExtensions.ToWorldSpace(VectorExtensions.ToMapSpace(w));

    private static string Who(Agent a) => a?.ShortNameOrLabel ?? "nobody";

    private static ComplexHealthTracker HealthOf(Agent d) => d?.Health as ComplexHealthTracker;

    internal static bool Has(Agent a) => !Off && a != null && Of.ContainsKey(a);

    internal static Agent PatientOf(Agent a)
        => a != null && Of.TryGetValue(a, out Job j) ? j.Patient : null;

    /// <summary>
    /// The casualty's medic stops treating, and the reason is written down.
    /// </summary>
    internal static void ReleasePatient(Agent d, string why)
    {
        if (d != null && MedicOf.TryGetValue(d, out Agent medic) && medic != null && Of.TryGetValue(medic, out Job j))
            End(medic, j, why, Game.Now() / 100.0);
    }

    /// <summary>
    /// True while a medic is treating this body now — in reach, on a wound, and the body still
    /// bleeding.
    /// </summary>
    internal static bool BeingTreated(Agent body)
    {
        if (Off || body == null || !MedicOf.TryGetValue(body, out Agent m) || m == null || !Of.TryGetValue(m, out Job j))
            return false;
        if (!Treating(m) || j.Current == null)
            return false;
        try { return HealthOf(body)?.BleedRate > 0f; }
        catch { return false; }
    }

    /// <summary>
    /// In reach of the casualty and not on the way to it.
    /// </summary>
    internal static bool Treating(Agent a)
        => !Off && a != null && Of.TryGetValue(a, out Job j) && j.Patient != null
           && !OnMove(a, j) && PlanarM(a.PositionWorld, j.Patient.PositionWorld) <= MedicRadius;

    // Close enough to do the work.
    private const double MedicRadius = 1.8;

    // ---- lifecycle ----

    internal static void Started()
    {
        if (Off) { CombatCoreMod.Log("combat medic OFF (ashcombatcore.nomedic present)"); return; }
        if (CompleteWork == null)
            CombatCoreMod.Log("⚠ combat medic: ToilTend.CompleteWork not found on this build — off");
    }

    // ---- the decision ----

    /// <summary>
    /// The medic's task for this agent: the move to the casualty while on it or out of reach,
    /// and for a non-colonist the holding task once there. Null when there is nothing to say.
    /// </summary>
    internal static object Decide(object pawn)
    {
        if (Off || pawn is not Agent a || !Of.TryGetValue(a, out Job j)) return null;
        try
        {
            var active = a.ActiveTask;
            if (OnMove(a, j)) return j.Move;   // the medic's own move yields to nothing but itself
            if (IsColonist(a) && !FreeForMedic(a)) { Why("C busy: " + active.GetType().Name); return null; }
            if (PlanarM(a.PositionWorld, j.Patient.PositionWorld) > MedicRadius)
            {
                var move = MoveTo(a, j);
                if (move != null) return move;
            }
            // Standing over the casualty: a colonist keeps the task he has; any other medic holds.
            if (IsColonist(a)) return null;
            if (NpcPosture.IsHeld(a)) return active;   // the held posture holds the member there
            return NpcPosture.HoldTask(a);            // stay — the treatment does the work
        }
        catch (Exception ex) { CombatCoreMod.Log("combat medic decide failed: " + ex.Message); return null; }
    }

    // The move to the casualty: to a reachable cell next to it, on the covered side of the
    // nearest threat when there is one.
    private static Task MoveTo(Agent a, Job j)
    {
        var patient = j.Patient;
        var threat = Fight.ThreatsNear(patient, 1, 40).FirstOrDefault();
        Pos spot = CoverDownedRules.SpotFor(P(patient.PositionWorld),
            threat != null ? P(threat.PositionWorld) : default, threat != null, P(a.PositionWorld));

        double x = patient.PositionWorld.X + (spot.X - patient.PositionWorld.X) * 1.0 / 2.5;
        double z = patient.PositionWorld.Z + (spot.Z - patient.PositionWorld.Z) * 1.0 / 2.5;

        var dest = Reachable(a, Snap(new Godot.Vector3((float)x, patient.PositionWorld.Y, (float)z)), patient);
        if (dest == null) { Why("no way to the patient"); return null; }

        var move = new TaskMove(a, dest.Value, false, false);
        if (!move.CanComplete()) { Why("no way to the patient"); return null; }
        a.Combat.DesiredPosture = PostureTypeOf.Crouching;
        BestRange.Track(move, a, PostureTypeOf.Crouching);
        Moves++;
        j.Move = move;                                     // Treating() is false on this leg.
        return move;
    }

    private static Godot.Vector3? Reachable(Agent a, Godot.Vector3 w, Agent patient)
    {
        foreach (int ring in new[] { 0, 1 })
        foreach (var (dx, dz) in ring == 0
                     ? new[] { (0, 0) }
                     : new[] { (ring, 0), (-ring, 0), (0, ring), (0, -ring), (ring, ring), (-ring, -ring), (ring, -ring), (-ring, ring) })
        {
            var c = Snap(new Godot.Vector3(w.X + dx, w.Y, w.Z + dz));
            if (PlanarM(c, patient.PositionWorld) > MedicRadius || PlanarM(c, patient.PositionWorld) < MedicMin)
                continue;                                   // close in, but not on top of the casualty
            try { if (a.PathFinder.IsPathReachable(c, Pathfinder.PathEndBehavior.Exact)) return c; }
            catch { }
        }
        return null;
    }

    private const double MedicMin = 0.5;

    // ---- each frame ----

    internal static void FrameTick()
    {
        if (Off || CompleteWork == null) return;
        try
        {
            var map = Ascent.Worlds.World.Active?.ActiveMap;
            if (map == null) return;

            // Kill a swing still in flight while treating.
            foreach (var a in Of.Keys)
                if (a?.Attack != null && !a.IsDeadOrDowned && a.Attack.IsAttacking && !a.Attack.IsFinished
                    && Treating(a)) { a.Attack.AbortAttack(); HeldShots++; }

            double now = Game.Now() / 100.0;
            if (now - _lastTick < 0.25 && now >= _lastTick) return;
            _lastTick = now;

            foreach (var (a, j) in Of.ToList()) Step(a, j, now);
            Assign(map, now);
        }
        catch (Exception ex) { CombatCoreMod.Log("combat medic tick failed: " + ex.Message); }
    }

    // A downed, not-dead, wounded fighter wants a medic.
    private static bool DownedNotDead(Agent d)
    {
        try { return d != null && d.IsSpawned && d.Health != null && d.Health.IsDowned && !d.Health.IsDead; }
        catch { return false; }
    }

    private static bool InContact(Agent d) => Fight.ThreatsNear(d, 1, 40).Count > 0;

    // The next wound to treat: untreated, and allowed for the current contact (only the
    // bleeding while there is an enemy about); the worst bleeding first.
    private static Injury NextWound(Agent d, bool inContact)
    {
        try
        {
            var switches = HealthOf(d);
            return switches == null ? null
                : switches.AllInjuries
                    .Where(i => !i.IsTreated && CombatMedicRules.Treats(i.BleedRate > 0f, inContact))
                    .OrderByDescending(i => i.BleedRate).ThenByDescending(i => i.Amount)
                    .FirstOrDefault();
        }
        catch { return null; }
    }

    private static double Quality(Agent a)
    {
        try { return a.Stats.GetValue(StatDecOf.TreatmentQuality); } catch { return 0; }
    }

    private static double WorkSpeed(Agent a)
    {
        // The global work speed, scaled by a person's mood.
        try
        {
            double ws = a.Stats.GetValue(StatDecOf.GlobalWorkSpeed);
            if (a is Human h) ws *= h.Mood.WorkSpeedModifier;
            return ws;
        }
        catch { return 1; }
    }

    // Why an agent cannot be the medic right now. Also says whether the state ends the tenure
    // versus yielding for now (pinned).
    private static string NotReady(Agent a, out bool ends)
    {
        ends = true;
        if (a == null || a.IsDeadOrDowned || !a.IsSpawned || a.Combat == null) return "down";
        if (a is not Human) return "not a person";
        if (IsColonist(a) && !a.Combat.IsDrafted) return "not drafted";
        if (!IsColonist(a) && Raids.Leaving(a)) return "its group is leaving";   // the group walks off the casualty
        if (Wounded.HoldsBack(a)) return "held back wounded or routing";
        if (Withdrawal.Has(a)) return Withdrawal.InAdvance(a) ? "advancing (a charge or a bound forward)" : "withdrawing";
        if (FireDiscipline.Holding(a)) return "holding fire (an ambush stays put)";
        // A pursuer running a cut-off man down does not stop to tend another.
        if (Pursuit.Has(a)) return "chasing";
        if (CoverDowned.Has(a)) return "guarding a downed friend";
        if (Drag.Has(a)) return "dragging a friend";
        ends = false;                                   // the next state might pass: yield, retry later
        if (Fight.LevelOf(a) == SuppressionLevel.Pinned) return "pinned";
        return null;
    }

    // Free for the medic move: no task, just the fight's wheel (TaskCombatIdle), or a
    // repositioning move of this mod's own — never work the colonist himself was ordered to.
    private static bool FreeForMedic(Agent a)
    {
        var t = a.ActiveTask;
        if (t == null || t is TaskCombatIdle) return true;
        return CoreRepositioning(t);
    }

    private static bool CoreRepositioning(Task t)
    {
        var b = t == null ? null : CombatCoreMod.Registry.IssuedBy(t);
        return b != null && Repositioning.Contains(b.Id.EndsWith(".npc", StringComparison.Ordinal)
            ? b.Id.Substring(0, b.Id.Length - 4) : b.Id);
    }

    // One medic's work on one casualty, with its move.
    private sealed class Job
    {
        public Agent Patient;
        public double Since;
        public double LastTick;
        public double Progress;
        public Task Move;
        public Injury Current;
        public int Treated, Bled;
    }

    private static void Assign(Map map, double clock)
    {
        var all = map.GetSpawnedEntities<Agent>().ToList();
        foreach (var d in all)
        {
            if (!DownedNotDead(d)) continue;
            if (d.Faction == null || HealthOf(d) == null) continue;
            if (MedicOf.TryGetValue(d, out Agent existing) && existing != null && Of.ContainsKey(existing))
                continue;
            if (Drag.Dragging(d)) continue;

            var next = NextWound(d, InContact(d));
            if (next == null) continue;

            Agent best = null;  double bestScore = double.NegativeInfinity, bestDist = 0;
            var tier = TrainingTier.Trained;
            foreach (var c in all)
            {
                if (c == d || c.Faction != d.Faction || c.IsDeadOrDowned) continue;
                if (Of.ContainsKey(c)) continue;
                double dist = PlanarM(c.PositionWorld, d.PositionWorld);
                if (dist > 30) continue;

                var why = NotReady(c, out _);
                if (why != null)
                {
                    Why((IsColonist(c) ? "C " : "N ") + why);
                    continue;
                }
                if (IsColonist(c) && !FreeForMedic(c))
                {
                    Why("C busy: " + c.ActiveTask.GetType().Name);
                    continue;
                }

                var t = CombatCoreMod.TrainingOf(c).Tier;
                var score = CombatMedicRules.Score(t, dist, Quality(c));
                if (double.IsNaN(score)) { Why("too far for its training"); continue; }
                if (score > bestScore) { best = c; bestScore = score; bestDist = dist; tier = t; }
            }
            if (best == null) continue;

            var j = new Job { Patient = d, Since = clock, LastTick = clock };
            Of[best] = j;
            MedicOf[d] = best;
            Medics++;

            int n = 0; double bleed = 0;
            try
            {
                var switches = HealthOf(d);
                if (switches != null) { n = switches.AllInjuries.Count(i => !i.IsTreated); bleed = switches.BleedRate; }
            }
            catch { }
            bool contact = InContact(d);
            CombatCoreMod.Log($"Combat medic: {Who(best)} ({tier}, {Game.SideOf(best)}, treatment {Quality(best):0.0#}, {MedicineCarried(best)} medicine) goes to {Who(d)}, down {bestDist:0} m away"
                + $" — {n} untreated wound(s), bleeding {bleed:0.00}{(contact ? " — under fire: the bleeding only" : "")}");

            if (PlanarM(best.PositionWorld, d.PositionWorld) > MedicRadius)
            {
                var move = MoveTo(best, j);
                if (move != null) Hand(best, move);
            }
            else
            {
                Hand(best, best.Group == null ? null : NpcPosture.HoldTask(best));
            }
        }
    }

    private static void Step(Agent a, Job j, double clock)
    {
        var patient = j.Patient;
        double elapsed = clock - j.LastTick;
        j.LastTick = clock;

        string why = NotReady(a, out bool ends);
        if (why != null && ends) { End(a, j, why == "down" ? "went down itself" : why, clock); return; }

        bool dead = false;
        try { dead = patient != null && patient.Health != null && patient.Health.IsDead; } catch { }
        if (dead || patient == null || !patient.IsSpawned) { End(a, j, dead ? "the patient died" : "the patient is gone", clock); return; }
        if (!patient.Health.IsDowned) { End(a, j, "the patient is back up", clock); return; }

        bool contact = InContact(patient);
        var wound = NextWound(patient, contact);
        if (wound == null)
        {
            if (contact && NextWound(patient, false) != null) { End(a, j, "the bleeding stopped — the rest after the fight", clock); return; }
            Finished++;
            End(a, j, "every wound treated", clock);
            return;
        }

        double dist = PlanarM(a.PositionWorld, patient.PositionWorld);
        var task = a.ActiveTask;

        if (OnMove(a, j)) return;   // mid-leg: the medic's move is the whole story
        if (IsColonist(a) && task != null && task is not TaskCombatIdle && !CoreRepositioning(task) && dist > 5.4)
        { End(a, j, "the player's order", clock); return; }
        if (j.Move is { HasStarted: true }) j.Move = null;   // the leg is over; redecide

        if (dist > MedicRadius)
        {
            // Far from the casualty: walk over, unless the medic is busy with something else;
            // then wait for the next pass.
            bool yourOwn = IsColonist(a) ? (task == null || task is TaskCombatIdle)
                                         : (task == null || NpcPosture.IsHeld(a) || task is TaskFight || task is TaskCombatIdle);
            if (yourOwn)
            {
                var move = MoveTo(a, j);
                if (move != null) Hand(a, move);
            }
            return;
        }

        // At the casualty: crouch, or go prone when pinned, and treat.
        bool pinned = Fight.LevelOf(a) == SuppressionLevel.Pinned;
        PostureType posture = pinned ? PostureTypeOf.Prone : PostureTypeOf.Crouching;
        if (a.Combat.DesiredPosture != posture) a.Combat.DesiredPosture = posture;

        // Same wound still open: work on it; another wound resets the count.
        if (j.Current != wound) { j.Current = wound; j.Progress = 0; }

        j.Progress += CombatMedicRules.Progress(elapsed, WorkSpeed(a), true, pinned);
        if (j.Progress >= wound.Amount)
        {
            Treat(a, j, wound);
            j.Current = null;
            j.Progress = 0;
        }
    }

    // The treatment, through vanilla's own code: medicine from the medic's inventory when
    // carried, bare-handed when there is none.
    private static void Treat(Agent a, Job j, Injury wound)
    {
        bool bleed = wound.BleedRate > 0f;
        int need = HealthUtility.CalculateMedicineRequired(wound.Amount);
        var medicine = CarveMedicine(a, need, out int used);

        try { CompleteWork.Invoke(new ToilTend(a, j.Patient, medicine, wound), null); }
        catch (Exception ex) { CombatCoreMod.Log("combat medic: treating failed: " + (ex.InnerException ?? ex).Message); }

        Wounds++;
        j.Treated++;
        if (bleed) { Bleeds++; j.Bled++; }
        if (used > 0) MedicineUsed += used; else BareHanded++;

        if (Wounds <= 40)
            CombatCoreMod.Log($"Combat medic: {Who(a)} treats {Who(j.Patient)}'s {wound.Type?.InjuryLabel ?? "wound"} ({wound.Amount:0})"
                + $"{(bleed ? " — the bleeding stops" : "")}, {(used > 0 ? used + " medicine" : "bare-handed")}, quality {wound.TreatmentQuality:0.0#}");
    }

    private static int MedicineCarried(Agent a)
    {
        try { return a.Inventory?.StoredItems.Where(i => i.IsMedicine).Sum(i => i.StackCount) ?? 0; }
        catch { return 0; }
    }

    // The best medicine carried, cut to the amount needed: the whole stack is dropped from the
    // inventory when it is no larger than that, otherwise the amount is taken off it.
    private static Item CarveMedicine(Agent a, int need, out int used)
    {
        used = 0;
        try
        {
            var stack = a.Inventory?.StoredItems
                .Where(i => i.IsMedicine && i.StackCount > 0)
                .OrderByDescending(i => i.ItemDec.TreatmentQuality).ThenByDescending(i => i.StackCount)
                .FirstOrDefault();
            if (stack == null || need <= 0) return null;
            if (stack.StackCount <= need)
            {
                if (!a.Inventory.TryDropItem(stack, false, false)) return null;
                used = stack.StackCount;
                return stack;
            }
            used = need;
            return stack.TakeQuantity(need);
        }
        catch { used = 0; return null; }
    }

    private static void End(Agent a, Job j, string why, double clock)
    {
        Of.Remove(a);
        if (j.Patient != null && MedicOf.TryGetValue(j.Patient, out Agent m) && m == a) MedicOf.Remove(j.Patient);
        EndWhy[why] = EndWhy.GetValueOrDefault(why) + 1;
        CombatCoreMod.Log($"Combat medic: {Who(a)} leaves {Who(j.Patient)} after {clock - j.Since:0}s, {j.Treated} wound(s) treated ({j.Bled} bleeding): {why}");

        if (a != null && !a.IsDeadOrDowned)
        {
            try
            {
                if (a.Combat != null && a.Combat.DesiredPosture == PostureTypeOf.Crouching
                    && Fight.ThreatsNear(a, 3, 80).Count == 0)
                    a.Combat.DesiredPosture = PostureTypeOf.Standing;
            }
            catch { }

            if (a.Group != null && NpcPosture.IsHeld(a))
            {
                try { a.RefreshActiveTask(); } catch { }               // re-run: hold past the casualty
            }
        }
    }

    private static void Hand(Agent a, Task t)
    {
        try
        {
            // A member's task is handed over by the mod; a colonist's task is refreshed only
            // when he is free for it.
            if (a.Group != null && t != null) { NpcHandoff.Set(a, t); a.RefreshActiveTask(); NpcHandoff.Clear(a); }
            else if (a.ActiveTask == null || a.ActiveTask is TaskCombatIdle || CoreRepositioning(a.ActiveTask)) a.RefreshActiveTask();
            // else keep the colonist's own task
        }
        catch { }
    }

    internal static string Report()
        => $"combat medic{(Off ? " (OFF)" : CompleteWork == null ? " (no ToilTend.CompleteWork)" : "")}: medics {Medics} moves {Moves} wounds treated {Wounds} (bleeding {Bleeds}; medicine used {MedicineUsed}, bare-handed {BareHanded}) patients finished {Finished} shots held while treating {HeldShots} "
           + $"ended [{string.Join(", ", EndWhy.Select(kv => kv.Key + " " + kv.Value))}] at work now {Of.Count} "
           + $"[{(WhyNot.Count == 0 ? "never asked" : string.Join(", ", WhyNot.OrderByDescending(kv => kv.Value).Take(10).Select(kv => kv.Key + " " + kv.Value)))}]";
}
