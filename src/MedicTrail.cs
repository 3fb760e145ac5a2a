/*
 * Tracks medics carrying out casevacs, only when a marker file exists in the temp directory. Each
 * tick the caller passes Step the carrier, its patient and the clock, and Step keeps one trail per
 * carrier that sums distance and time as moving or stopped. Reaching the patient writes a report;
 * Done drops the trail and reports it as never arrived if needed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ascent;
using Ascent.Entities;
using Godot;
namespace AshCombatCore;

/// <summary>
/// Medic diagnostics, on only when the marker file exists:
///   touch /tmp/ashcombatcore.medictrail
/// For each casevac, how far the carrier walked, in how long, at what speed, and what it was stopped by.
/// </summary>
internal static class MedicTrail
{
    /// <summary>
    /// This is read once, when the class is first used, so creating the marker later has no effect
    /// until a restart.
    /// </summary>
    internal static readonly bool On = File.Exists(Path.Combine(Path.GetTempPath(), "ashcombatcore.medictrail"));

    private sealed class Trail
    {
        public Agent Patient;
        public Vector3 Last;
        public double Since;
        public double LastClock;
        public double Straight;
        public double Walked;
        public double MovingS;
        public double StoppedS;
        public double Fastest;
        public bool Arrived;
        public readonly Dictionary<string, double> MovingIn = new Dictionary<string, double>();
        public readonly Dictionary<string, double> StoppedBy = new Dictionary<string, double>();
    }
    /// <summary>
    /// Each carrier has one trail, and it stays after arrival until Done removes it.
    /// </summary>
    private static readonly Dictionary<Agent, Trail> Of = new Dictionary<Agent, Trail>();

    /// <summary>Over this between ticks counts as moving. The walking pose takes a few ticks to
    /// settle and broken ground slows it, so the pose alone cannot be trusted both ways.</summary>
    private const double MovingMetresPerS = 0.3;

    internal static void Step(Agent a, Agent patient, double clock, double atSideM)
    {
        if (!On || a == null || patient == null) return;
        try
        {
            // A first call, or a call with a new patient, starts a fresh trail and measures
            // nothing on that tick.
            if (!Of.TryGetValue(a, out var t) || t.Patient != patient)
            {
                Of[a] = t = new Trail { Patient = patient, Last = a.PositionWorld, Since = clock, LastClock = clock,
                    Straight = Planar(a.PositionWorld, patient.PositionWorld) };
                return;
            }
            // Later ticks are ignored once arrived, so the report is written only once.
            if (t.Arrived) return;

            double dt = clock - t.LastClock;
            double step = Planar(a.PositionWorld, t.Last);
            // A tick where the clock has not advanced leaves Last unchanged, so its movement is
            // counted on the next tick.
            if (dt <= 0) return;
            t.Last = a.PositionWorld; t.LastClock = clock; t.Walked += step;
            string pose = a.Posture?.GetCurrentPosture()?.DecName ?? "?";
            double v = step / dt;
            // For example, 0.15 m over 0.25 s is 0.6, which is over the threshold, so those 0.25 s
            // count as moving in the current pose.
            if (v >= MovingMetresPerS) { t.MovingS += dt; t.Fastest = Math.Max(t.Fastest, v); t.MovingIn[pose] = t.MovingIn.GetValueOrDefault(pose) + dt; }
            else
            {
                t.StoppedS += dt;
                // The same task in two different poses counts as two separate stop reasons.
                string why = (a.ActiveTask?.GetType().Name ?? "no task") + " " + pose + " " + Fight.LevelOf(a);
                t.StoppedBy[why] = t.StoppedBy.GetValueOrDefault(why) + dt;
            }
            if (Planar(a.PositionWorld, patient.PositionWorld) <= atSideM) { t.Arrived = true; Report(a, t, clock, "arrived"); }
        }
        catch (Exception e) { CombatCoreMod.Log("medic trail failed: " + e.Message); }
    }

    internal static void Done(Agent a, string why)
    {
        if (!On || a == null || !Of.TryGetValue(a, out var t)) return;
        Of.Remove(a);
        // A trip that never arrived is timed to the last measured tick.
        try { if (!t.Arrived) Report(a, t, t.LastClock, "never arrived: " + why); }
        catch (Exception e) { CombatCoreMod.Log("medic trail failed: " + e.Message); }
    }

    private static void Report(Agent a, Trail t, double clock, string how)
    {
        // Shows the four largest entries by seconds, or "none" if there are none.
        string Top(Dictionary<string, double> seconds) => seconds.Count == 0 ? "none"
            : string.Join(", ", seconds.OrderByDescending(kv => kv.Value).Take(4).Select(kv => kv.Key + " " + kv.Value.ToString("0.0") + "s"));
        float mood = (a as Human)?.Mood.WorkSpeedModifier ?? 1f;
        CombatCoreMod.Log($"Medic trail: {a.ShortNameOrLabel} ({Game.SideOf(a)}) to {t.Patient.ShortNameOrLabel} {how} after {clock - t.Since:0.0}s — " +
            $"straight {t.Straight:0.0} m, walked {t.Walked:0.0} m, " +
            $"moving {t.MovingS:0.0}s at {(t.MovingS > 0 ? t.Walked / t.MovingS : 0):0.00} m/s (fastest {t.Fastest:0.00}), stopped {t.StoppedS:0.0}s; " +
            $"move speed stat {a.Stats.GetValue(StatDecOf.MoveSpeed):0.00} (base {StatDecOf.MoveSpeed.GetBaseValueFor(a):0.00}), mood {mood:0.00}; " +
            $"moving in [{Top(t.MovingIn)}], stopped by [{Top(t.StoppedBy)}]");
    }

    /// <summary>
    /// Height is ignored.
    /// </summary>
    private static double Planar(Vector3 p, Vector3 q) { double dx = p.X - q.X, dz = p.Z - q.Z; return Math.Sqrt(dx * dx + dz * dz); }
}
