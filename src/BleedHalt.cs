/*
 * Makes the player's badly bleeding drafted colonists stop and kneel, and later walk to a medic.
 * FrameTick runs about every half second and hands each eligible colonist to Step. Step uses
 * BleedHaltRules to decide whether he halts, and keeps his state in Of. Kneel and SendTo set that
 * state and then call RefreshActiveTask. While he is marked kneeling, Decide returns the idle or
 * walk task to use, or null otherwise. A player's order clears Kneeling but keeps the entry, and
 * Excused remembers that order so it is not dropped a second time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;

namespace AshCombatCore
{
    // A drafted colonist who is bleeding badly and free takes a knee instead of going on. If no medic comes to him,
    // he takes a short walk to one. He cannot bandage his own arm.
    internal static class BleedHalt
    {
        internal const string Id = "core.bleed_halt";
        /// <summary>
        /// Read once when the type initialises, so creating or deleting the file later changes
        /// nothing until a restart.
        /// </summary>
        internal static readonly bool Off = File.Exists(Path.Combine(Path.GetTempPath(), "ashcombatcore.nobleedhalt"));
        /// <summary>
        /// Counters shown by Report; their sums also cap how much Log and GetUp write.
        /// </summary>
        internal static long Halted, GotUp, Seeks, Dropped, Ordered, KneltAgain;
        /// <summary>
        /// Keyed by the reason up to its first colon, so every "on a job: X" counts under "on a
        /// job".
        /// </summary>
        private static readonly Dictionary<string, long> UpWhy = new Dictionary<string, long>();
        /// <summary>
        /// Negative infinity makes the first FrameTick always run.
        /// </summary>
        private static double _lastTick = double.NegativeInfinity;

        /// <summary>
        /// Kneeling is false while he carries out a player's order, yet the entry stays in Of until
        /// GetUp.
        /// </summary>
        private sealed class Halt
        {
            /// <summary>
            /// All three are times on the FrameTick clock; SeekRetarget is when SendTo last ran.
            /// </summary>
            public double Since, KneltAt, SeekRetarget;
            public bool Kneeling;
            public PostureType Was;                 // the posture he wanted before he knelt
            public Task Idle;                       // the task that keeps him kneeling
            public Task Seek;                       // the walk to a medic
            public Agent SeekTo;
            /// <summary>
            /// The medic's position when the walk was set, compared later to see whether the medic
            /// has moved away.
            /// </summary>
            public Godot.Vector3 SeekAt;
        }
        private static readonly Dictionary<Agent, Halt> Of = new Dictionary<Agent, Halt>();
        // the player's order a colonist went on instead of kneeling; forgotten once that task is over.
        private static readonly Dictionary<Agent, Task> Excused = new Dictionary<Agent, Task>();

        /// <summary>
        /// A colonist on an excused order has an entry but does not count here.
        /// </summary>
        internal static bool Has(Agent a) { return !Off && a != null && Of.TryGetValue(a, out Halt h) && h.Kneeling; }
        internal static bool Seeking(Agent a)
        {
            // True only while the walk is the task he is actually running, not while it is merely
            // set.
            return !Off && a != null && Of.TryGetValue(a, out Halt h) && h.Seek != null && a.ActiveTask == h.Seek;
        }

        private static string Who(Agent a) { return a?.ShortNameOrLabel ?? "nobody"; }
        // distance along the ground, height left out
        private static double PlanarM(Godot.Vector3 p, Godot.Vector3 q)
        {
            // Example: (0,5,0) to (3,9,4) gives dx 3 and dz 4, so 5 m; the height difference is
            // ignored.
            double dx = p.X - q.X, dz = p.Z - q.Z;
            return System.Math.Sqrt(dx * dx + dz * dz);
        }
        private static ComplexHealthTracker HealthOf(Agent d) { return d?.Health as ComplexHealthTracker; }
        private static double SecondsLeft(Agent a)
        {
            // Any exception becomes infinity, which Log reports as "not bleeding out".
            try { return BleedHaltRules.RealSecondsLeft(HealthOf(a)?.TimeUntilBleedout ?? -1.0); } catch { return double.PositiveInfinity; }
        }

        // only the player's own drafted colonists, outside any group, that can take orders
        private static bool Subject(Agent a)
        {
            try
            {
                // An exception counts as not a subject, so FrameTick then releases him through
                // GetUp.
                return a is Human && a.Group == null && a.Faction == FactionDecOf.Player && a.IsSpawned && !a.IsDeadOrDowned
                    && a.Combat != null && a.Combat.IsDrafted && a.CanAcceptOrders;
            }
            catch { return false; }
        }
        private static bool UnderFire(Agent a) { return Fight.RecentlyUnderFire(a) || Fight.ThreatsNear(a, 1, 40).Count > 0; }

        // whether his current task is one this class gave him
        private static bool Ours(Agent a, Halt h)
        {
            return a.ActiveTask != null && (a.ActiveTask == h.Idle || a.ActiveTask == h.Seek);
        }

        internal static void FrameTick()
        {
            if (Off) return;
            try
            {
                Map m = World.Active?.ActiveMap;
                if (m == null) return;
                double clock = Game.Now() / 100.0;
                // With a last run at 10.0, a clock of 10.3 is skipped and 10.6 runs. A clock below
                // the last value, such as 4, runs at once and resets the mark.
                if (clock - _lastTick < 0.5 && clock >= _lastTick) return;     // half a second is fine: this is a thought, not a twitch
                _lastTick = clock;

                // let go of the kneeling the minute there is no reason for it: out of the game, downed, undrafted.
                foreach (Agent a in Of.Keys.Where(a => !Subject(a)).ToList()) GetUp(a, Of[a], "down, undrafted or gone", clock);
                // forget the excused for the colonists that are gone, or whose ordered task is done
                foreach (Agent a in Excused.Keys.Where(a => !Subject(a) || a.ActiveTask != Excused[a]).ToList()) Excused.Remove(a);

                // Colonists who stopped being subjects were released just above, so Step only sees
                // eligible ones.
                foreach (Human h in m.GetSpawnedEntities<Human>().Where(Subject).ToList()) Step(h, clock);
            }
            catch (Exception e) { CombatCoreMod.Log("bleed halt tick failed: " + e.Message); }
        }

        /// <summary>
        /// The checks run in a fixed order: the halt rules, a first halt, a player's order,
        /// kneeling again, a medic assigned, a walk under way, and finally the search for a medic.
        /// </summary>
        private static void Step(Agent a, double clock)
        {
            Halt h; Of.TryGetValue(a, out h);
            double left = SecondsLeft(a);
            bool medic = CombatMedic.HasMedic(a);               // he'll get tended where he stands
            // Nothing starts unless the bleeding is bad, but once he is tracked only a failing
            // Halts check releases him.
            if (h == null && !BleedHaltRules.Bad(left)) return;

            string job = CombatCoreMod.JobOf(a);                // something he is doing that must not stop for the bleeding
            bool onJob = job != null && job != "bleeding";
            bool underFire = UnderFire(a);                      // he bleeds under fire: he keeps on
            bool attacking = a.ActiveTask is TaskFight;         // he's already in the player's attack
            if (!BleedHaltRules.Halts(left, medic, underFire, onJob, attacking))
            {
                // When several reasons hold, being under fire is reported first, then a job, then
                // the attack.
                if (h != null) GetUp(a, h, underFire ? "under fire" : onJob ? "on a job: " + job
                    : attacking ? "the player's attack" : "the bleeding is seen to", clock);
                return;
            }

            Task task = a.ActiveTask;
            // a player's order is one he was given that is not our own kneeling or walk
            bool ordered = CoreTasks.PlayersOrder(a) && (h == null || !Ours(a, h));
            bool first = h == null;
            if (first)
            {
                h = new Halt { Since = clock };
                Of[a] = h;
                Halted++;
                // Excused only if he is still on the very order he was excused for before an
                // earlier halt ended.
                bool excused = ordered && Excused.TryGetValue(a, out Task was) && was == task;
                string reason = task == null || task is TaskCombatIdle ? "standing"
                    : ordered ? "on the player's order (" + task.GetType().Name + ")" : "on " + task.GetType().Name;
                // Here he is tracked but not kneeling; once the order is over, the kneel-again
                // branch below makes him kneel.
                if (!BleedHaltRules.Drops(ordered, excused)) { h.Kneeling = false; Log(a, "bleeds badly but goes on with the player's order, given while it knelt", left); return; }
                // The task queue is cleared only when he was really doing something besides combat
                // idling.
                Kneel(a, h, clock, task != null && !(task is TaskCombatIdle));
                Log(a, "stops and takes a knee, " + reason, left);
                return;
            }
            if (ordered)
            {
                if (h.Kneeling)
                {
                    // On later ticks ordered stays true while the order runs, and this branch does
                    // nothing.
                    h.Kneeling = false;                         // no re-task here: the player's order stands, and his posture comes back
                    Ordered++;
                    Excused[a] = task;                             // so this order is not dropped again until another one is given
                    Restore(a, h);
                    Log(a, "goes on the player's order (" + task.GetType().Name + ")", left);
                }
                return;
            }
            // He kneels without clearing tasks, since whatever he was doing has already ended.
            if (!h.Kneeling) { KneltAgain++; Kneel(a, h, clock, false); Log(a, "kneels again, the order done", left); return; }

            // A medic is coming, so the walk is cancelled and the six-second wait starts again.
            // RefreshActiveTask is called only if he was actually walking.
            if (medic) { if (h.Seek != null) { bool onIt = a.ActiveTask == h.Seek; h.Seek = null; h.SeekTo = null; h.KneltAt = clock; if (onIt) Refresh(a); } return; }

            if (h.Seek != null && a.ActiveTask == h.Seek)
            {
                Agent seekTo = h.SeekTo;
                // Within 3 m he counts as arrived; SendTo only picks medics more than 4 m away.
                if (seekTo == null || seekTo.IsDeadOrDowned || PlanarM(a.PositionWorld, seekTo.PositionWorld) <= BleedHaltRules.SeekStopM)
                {
                    // he is at the medic, or the medic is gone: stop walking and kneel
                    h.Seek = null; h.SeekTo = null; h.KneltAt = clock; Refresh(a); return;
                }
                // Example: a walk set at 20 toward a medic who has since moved 5 m is left alone
                // at 22 and re-aimed at 23.
                if (clock - h.SeekRetarget >= 3 && PlanarM(seekTo.PositionWorld, h.SeekAt) > 3)
                    SendTo(a, h, seekTo, clock);                                // the medic moved on; go to where he is now
                return;                                                         // otherwise it is his walk: leave it alone
            }
            if (h.Seek != null)
            {
                // These messages stop once more than 50 walks have been counted.
                if (Seeks <= 50) CombatCoreMod.Log($"Bleed halt: {Who(a)}'s walk to {Who(h.SeekTo)} ended ({a.ActiveTask?.GetType().Name ?? "no task"}, {(h.Seek.HasStarted ? "started" : "never started")}), {PlanarM(a.PositionWorld, h.SeekTo?.PositionWorld ?? a.PositionWorld):0} m off");
                h.Seek = null; h.SeekTo = null; h.KneltAt = clock;              // the walk ended or never started: he kneels again
            }
            // KneltAt is reset on each kneel, when a walk ends, when a medic is assigned and when
            // a search finds nobody.
            if (clock - h.KneltAt < BleedHaltRules.SeekAfterS) return;                                  // no medic found him in 6 s: he looks for one himself
            Agent m = NearestMedic(a);
            // With no medic found, he waits another six seconds before looking again.
            if (m == null) { h.KneltAt = clock; return; }
            Seeks++;
            Log(a, $"has no medic coming: walks to {Who(m)} ({PlanarM(a.PositionWorld, m.PositionWorld):0} m)", left);
            SendTo(a, h, m, clock);
        }

        // the nearest drafted medic of his faction, from the whole map, who is not kneeling, not tending someone
        // and not pinned, and who is not already beside him.
        private static Agent NearestMedic(Agent a)
        {
            try
            {
                // Any exception gives null, which Step treats as no medic found.
                return a.Map.GetSpawnedEntities<Human>()
                    .Where(x => x != a && x.Faction == a.Faction && x.Group == null && !x.IsDeadOrDowned && MedicDuty.On(x) && !Has(x) && x.Combat != null && x.Combat.IsDrafted && !CombatMedic.Has(x)
                        && Fight.LevelOf(x) != SuppressionLevel.Pinned && PlanarM(a.PositionWorld, x.PositionWorld) > 4)
                    .OrderBy(x => PlanarM(a.PositionWorld, x.PositionWorld)).FirstOrDefault();
            }
            catch { return null; }
        }

        /// <summary>
        /// SeekRetarget is set before the try, so after a failed re-aim the old walk goes on for at
        /// least another 3 s.
        /// </summary>
        private static void SendTo(Agent a, Halt h, Agent medic, double clock)
        {
            h.SeekRetarget = clock;
            try
            {
                TaskMove walk = new TaskMove(a, medic.PositionWorld, true, false);   // the game paths him there; one call, not a polled loop
                // On a first search this leaves no walk, and he searches again six seconds later.
                if (!walk.CanComplete()) { h.KneltAt = clock; return; }              // a walk that can't be finished is not started
                h.Seek = walk;
                h.SeekTo = medic;
                h.SeekAt = medic.PositionWorld;
                // Makes the game choose his task again now, so Decide can hand out the new walk.
                Refresh(a);
            }
            catch (Exception e) { CombatCoreMod.Log("bleed halt: walk to a medic failed: " + e.Message); }
        }

        /// <summary>
        /// The previous posture is stored before it changes. Only Standing (or none asked yet) becomes
        /// Crouching; other postures stay as they are.
        /// </summary>
        private static void Kneel(Agent a, Halt h, double clock, bool drop)
        {
            h.Kneeling = true; h.KneltAt = clock; h.Seek = null; h.SeekTo = null;
            try
            {
                h.Was = a.Combat.DesiredPosture;
                if (a.Combat.DesiredPosture == null || a.Combat.DesiredPosture == PostureTypeOf.Standing)
                    a.Combat.DesiredPosture = PostureTypeOf.Crouching;
                // When drop is true his whole task queue is cleared, not only the current task.
                if (drop) { Dropped++; a.Tasks.Clear(); }
                Refresh(a);
            }
            catch { }
        }

        private static void Restore(Agent a, Halt h)
        {
            // The posture is undone only if it is still the Crouching that Kneel set, so a change
            // the player made in between is kept.
            try { if ((h.Was == null || h.Was == PostureTypeOf.Standing) && a.Combat.DesiredPosture == PostureTypeOf.Crouching) a.Combat.DesiredPosture = PostureTypeOf.Standing; } catch { }
        }

        /// <summary>
        /// Failures are ignored; the colonist simply keeps his current task.
        /// </summary>
        private static void Refresh(Agent a) { try { a.RefreshActiveTask(); } catch { } }

        /// <summary>
        /// Releases a colonist for good by removing his entry; Step creates a fresh one if he halts
        /// again.
        /// </summary>
        private static void GetUp(Agent a, Halt h, string why, double clock)
        {
            Of.Remove(a); GotUp++;
            UpWhy[why.Split(':')[0]] = UpWhy.GetValueOrDefault(why.Split(':')[0]) + 1;
            bool ours = Ours(a, h);
            // When he is under fire the crouch is kept.
            if (h.Kneeling && why != "under fire") Restore(a, h);
            // RefreshActiveTask runs only when his task is ours, so a player's task is not
            // interrupted.
            if (ours && a.IsSpawned && !a.IsDeadOrDowned) Refresh(a);          // give him back his own thoughts at once
            if (GotUp <= 200) CombatCoreMod.Log($"Bleed halt: {Who(a)} gets up after {clock - h.Since:0}s: {why}");
        }

        private static void Log(Agent a, string what, double left)
        {
            // Logging stops once the halt, order, kneel-again and seek counters together pass 400.
            if (Halted + Ordered + KneltAgain + Seeks > 400) return;
            double rate = 0, blood = 0;
            try { ComplexHealthTracker ht = HealthOf(a); rate = ht.BleedRate; blood = ht.BloodLoss; } catch { }
            // P0 prints the blood loss value as a whole percentage.
            CombatCoreMod.Log($"Bleed halt: {Who(a)} {what} — bleeding {rate:0.00}, blood lost {blood:P0}, {(double.IsInfinity(left) ? "not bleeding out" : $"{left:0} s to bleed out")}");
        }

        /// <summary>
        /// Returns null for anyone not tracked or not kneeling, leaving the choice of task
        /// unchanged.
        /// </summary>
        internal static object Decide(object pawn)
        {
            if (Off || !(pawn is Agent a) || !Of.TryGetValue(a, out Halt h) || !h.Kneeling) return null;
            try
            {
                // A walk that has started and is no longer active falls through to the idle task.
                if (h.Seek != null) { if (!h.Seek.HasStarted || a.ActiveTask == h.Seek) return h.Seek; }   // a walk to a medic not yet begun or under way
                // The idle task is reused while it is still active; otherwise a new one is made.
                if (h.Idle == null || a.ActiveTask != h.Idle) h.Idle = new TaskCombatIdle(a);              // otherwise he stays kneeling
                return h.Idle;
            }
            catch { return null; }
        }

        internal static string Report()
        {
            // Counts from Of only the entries that are kneeling, so excused colonists are left
            // out.
            return $"bleed halt{(Off ? " (OFF)" : "")}: knelt {Halted} (moves dropped {Dropped}) went on the player's order {Ordered} knelt again {KneltAgain} walked to a medic {Seeks} got up {GotUp} [{string.Join(", ", UpWhy.Select(kv => kv.Key + " " + kv.Value))}] kneeling now {Of.Count(kv => kv.Value.Kneeling)}";
        }
    }
}
