/*
 * Records hostile hits as an alarm on the victim's group, then decides what each member does while
 * that alarm is remembered and the group knows of no enemy. Shot fills Alarmed. Decide reads it
 * and returns either null, a recruit's rout, a hold task that keeps a long gun raised, or a move
 * to a guessed or called-out spot. FrameTick runs at most once per half clock unit: it lets a
 * spotter with a raised long gun call out a visible enemy, and it drops checks, scans and alarms
 * that are no longer remembered. The counters and WhyNot tallies feed Report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Godot;

using Ascent;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;

namespace AshCombatCore
{
    /// When a group is shot at and cannot see who did it, the people in it go and look.
    /// Recruits do not go looking; they may break and run instead.
    internal static class AnswerFire
    {
        internal const string Id = "core.answer_fire";
        /// <summary>
        /// Read once when the type loads: if a file with this name exists in the temp directory,
        /// every entry point returns at once for the rest of the process.
        /// </summary>
        internal static readonly bool Off = System.IO.File.Exists(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ashcombatcore.noanswerfire"));

        /// who has raised a long gun to scan for the shooter, and until when
        private static readonly Dictionary<Agent, Scan> Scanning = new Dictionary<Agent, Scan>();
        /// <summary>
        /// Looked up by reflection, including a non-public setter; if the property or setter is
        /// absent this is null and the scan hold task goes out without a required weapon.
        /// </summary>
        private static readonly MethodInfo SetRequiredWeapon = typeof(global::Ascent.AI.Task).GetProperty("RequiredWeapon")?.GetSetMethod(true);

        /// when each recruit last had its nerve tested
        private static readonly Dictionary<Agent, double> RecruitTested = new Dictionary<Agent, double>();

        /// which groups have been shot at, by whom, and when
        private static readonly Dictionary<AgentGroup, Alarm> Alarmed = new Dictionary<AgentGroup, Alarm>();
        /// <summary>
        /// One entry per agent, kept while its group's alarm is remembered, so an agent gets one
        /// check, replaced only when a newer spot is called.
        /// </summary>
        private static readonly Dictionary<Agent, Check> Checks = new Dictionary<Agent, Check>();

        /// <summary>
        /// One per group, overwritten by each new hostile hit, so Shooter and Origin describe the
        /// latest shot; Last is refreshed by hits and by call-outs, which keeps the alarm alive.
        /// </summary>
        private sealed class Alarm
        {
            public Agent Shooter;
            public Vector3 Origin;
            public double Last;
            /// once one of them has seen the shooter and called it out, the rest head for that spot instead
            public bool Called;
            public Vector3 Spot;
        }

        /// where one of them has been sent to have a look, and whether it is standing there
        private sealed class Check
        {
            public Vector3 Spot;
            public global::Ascent.AI.Task Move;
            public bool Done;
            /// <summary>
            /// Called and Heard record which called-out spot this check was made for, so Decide can
            /// tell when a newer call has moved far enough to redo it.
            /// </summary>
            public bool Called;
            public Vector3 Heard;
        }

        /// <summary>
        /// Until is fixed when the entry is created; the entry stays after it expires, so an agent
        /// scans once per alarm until FrameTick removes it.
        /// </summary>
        private sealed class Scan
        {
            public double Until;
            public global::Ascent.AI.Task Hold;
        }

        private static readonly Random Roll = new Random();
        private static readonly Dictionary<string, long> WhyNot = new Dictionary<string, long>();
        private static double _lastTick;

        /// <summary>
        /// Keys include exception messages from FrameTick, so the tally can grow with each distinct
        /// message.
        /// </summary>
        private static void Why(string k)
        {
            WhyNot[k] = WhyNot.GetValueOrDefault(k) + 1;
        }
        /// <summary>
        /// Besides counting, these cap the log: each kind only logs its first forty occurrences.
        /// </summary>
        internal static long Alarms, Sent, Arrived, GaveUp, RecruitsHeld, RecruitsBroke, Scans, Relays;

        // ---------------------------------------------------------------- notice

        /// a shot that hurt somebody — record it against that person's group
        internal static void Shot(Agent victim, Agent shooter)
        {
            if (Off || victim?.Group == null || shooter == null || victim.Faction == null || shooter.Faction == null) return;
            try
            {
                // Same-faction or non-hostile hits are ignored, and any exception from the faction
                // check drops the hit without an alarm.
                if (victim.Faction == shooter.Faction
                    || !World.Active.FactionManager.IsRelationshipHostile(victim.Faction, shooter.Faction)) return;
            }
            catch { return; }

            // Alarms counts groups newly alarmed, not hits; an existing entry is reused with its
            // Called and Spot left as they were.
            if (!Alarmed.TryGetValue(victim.Group, out Alarm a)) { Alarmed[victim.Group] = a = new Alarm(); Alarms++; }
            a.Shooter = shooter;
            a.Origin = shooter.PositionWorld;
            a.Last = Game.Now() / 100.0;
        }

        /// the alarm of this one's group, while it is still remembered
        private static Alarm AlarmOf(Agent a, double clock)
        {
            // Gives null once the alarm is forgotten, even before FrameTick purges the entry.
            if (a.Group == null || !Alarmed.TryGetValue(a.Group, out Alarm al) || !AnswerFireRules.Remembers(clock - al.Last)) return null;
            return al;
        }

        /// whether this one's group is still alarmed
        internal static bool Has(Agent a) => !Off && a?.Group != null && AlarmOf(a, Game.Now() / 100.0) != null;

        // ------------------------------------------------------------------ act

        internal static object Decide(object pawn)
        {
            // Null here and below means answer fire does not apply to this agent now.
            if (Off || !(pawn is Agent a) || a.Group == null || a.Combat == null || a.Attack == null) return null;
            try
            {
                double clock = Game.Now() / 100.0;
                Alarm al = AlarmOf(a, clock);
                if (al == null) return null;

                // the group can see somebody — that is answered by fighting, not by looking
                if (a.Group.KnownEnemies.Count > 0) { Why("decide: group sees"); return null; }

                // a posted guard, one withdrawing, or one held back by wounds stays where it is
                if (GuardPost.Posted(a) || Withdrawal.Has(a) || Wounded.HoldsBack(a)) return null;
                // never while reloading, or with nothing to shoot with
                if (Ammo.Reloading(a) || Ammo.IsDry(a)) return null;
                // An agent that is Peek.IsUp is left alone too.
                if (Peek.IsUp(a)) return null;
                var gun = a.Inventory?.PrimaryWeapon;
                // A weapon that is not ranged passes; a ranged one needs ammunition available.
                if (gun == null || (gun.WeaponDec.IsRanged && !gun.HasAmmoAvailable)) return null;

                Ascent.Entities.Entity seen;
                // If a target can be found with this weapon from where the agent stands, fighting
                // takes precedence over looking.
                if (a.Attack.TryFindTarget(out seen, gun)) { Why("decide: has a target"); return null; }   // can fight from here
                Why("decide: acts");

                // The tier decides recruit or trained, and for trained agents shapes the guess
                // error and how far it walks.
                TrainingTier tier = CombatCoreMod.TrainingOf(a).Tier;

                // recruits are not sent off to look
                if (!AnswerFireRules.GoesToCheck(tier)) return Recruit(a, al, clock);

                // a long gun is raised to scan for the shooter first
                global::Ascent.AI.Task scan = RaiseAndScan(a, gun, tier, clock);
                // RaiseAndScan gives null when there is no sight component, the gun is not long,
                // or the scan window has passed; the agent then falls through to a check.
                if (scan != null) return scan;

                // one check each, redone when a spotter calls out a new spot
                if (!Checks.TryGetValue(a, out Check c) || (al.Called && (!c.Called || c.Heard.DistanceTo(al.Spot) > AnswerFireRules.RespotM)))
                    Checks[a] = c = al.Called ? ToCalledSpot(a, al, tier) : NewCheck(a, al, tier);
                // The check is rebuilt once the alarm is Called and either the old check was a
                // guess or the called spot has moved more than 8 m from the one heard: heard at
                // (0,0,0), new spot at (10,0,0) redoes it, a spot 6 m away does not.
                if (c.Done) return null;
                // The same move task is returned while it is still active, so it is not restarted
                // on every decision.
                if (c.Move != null && a.ActiveTask == c.Move) return c.Move;

                // Within 2 m counts as arrived; Done then keeps the agent still until a newer call
                // replaces the check or the alarm ends.
                if (a.PositionWorld.DistanceTo(c.Spot) <= AnswerFireRules.ArriveM)
                {
                    c.Done = true; Arrived++;
                    if (Arrived <= 40) CombatCoreMod.Log($"Answer fire: {a.ShortNameOrLabel} ({tier}, {Game.SideOf(a)}) reached where it thought the shots came from: stops and watches");
                    return null;
                }

                // A fresh move is issued whenever the last one is no longer the active task, for
                // instance interrupted or ended short of 2 m.
                c.Move = new TaskMove(a, c.Spot, false, false);
                return c.Move;
            }
            catch (Exception e) { CombatCoreMod.Log("answer fire decide failed: " + e.Message); return null; }
        }

        // ------------------------------------------------------------- scanning

        /// A long gun reaches past what the eye can make out, so its holder raises it
        /// and reads the ground for a while before going anywhere.
        private static global::Ascent.AI.Task RaiseAndScan(Agent a, Weapon gun, TrainingTier tier, double clock)
        {
            if (!a.TryGetComponent<SightComponent>(out var eye))
                return null;
            // IsLongGun compares the weapon's range with the holder's sight radius; agents without
            // a sight component never scan.
            if (!AnswerFireRules.IsLongGun(gun.WeaponDec.Range, eye.SightProps.Radius)) return null;

            // The first call opens a window of 5 clock units; Scans counts agents that began
            // scanning.
            if (!Scanning.TryGetValue(a, out Scan s)) { Scanning[a] = s = new Scan { Until = clock + AnswerFireRules.ScanS }; Scans++;
                if (Scans <= 40) CombatCoreMod.Log($"Answer fire: {a.ShortNameOrLabel} ({tier}, {Game.SideOf(a)}) raises its {gun.WeaponDec.Range:0} m gun and scans for the shooter"); }
            if (clock >= s.Until) return null;                                                  // time is up

            // The hold task is reused while active; otherwise a new one is made and its required
            // weapon set to this gun.
            if (s.Hold != null && a.ActiveTask == s.Hold) return s.Hold;
            s.Hold = NpcPosture.HoldTask(a);
            SetRequiredWeapon?.Invoke(s.Hold, new object[] { gun });
            return s.Hold;
        }

        /// Takes it to the spot where one of its group saw the shooter.
        private static Check ToCalledSpot(Agent a, Alarm al, TrainingTier tier)
        {
            Vector3 me = a.PositionWorld;
            // Atan2(dx, dz) gives a bearing with 0° along +Z and 90° along +X, which Walk turns
            // back using Sin for X and Cos for Z: a spot 10 m along +X gives 90°.
            double deg = Math.Atan2(al.Spot.X - me.X, al.Spot.Z - me.Z) * 180.0 / Math.PI;
            // Walks at most 50 m toward the spot; with no reachable ground it gets a finished
            // check at its own position and just watches.
            Check c = Walk(a, deg, Math.Min(me.DistanceTo(al.Spot), AnswerFireRules.RelayM)) ?? new Check { Spot = me, Done = true };
            c.Called = true; c.Heard = al.Spot;
            // Sent is only incremented for checks that actually move, and the post-increment lets
            // the first forty be logged.
            if (!c.Done && Sent++ < 40)
                CombatCoreMod.Log($"Answer fire: {a.ShortNameOrLabel} ({tier}, {Game.SideOf(a)}) told where the shooter is — goes {me.DistanceTo(c.Spot):0} m; the spot is {me.DistanceTo(al.Spot):0} m away");
            return c;
        }

        /// Sends it some way along its own guess at where the shots came from;
        /// the guess is rougher the less trained it is.
        private static Check NewCheck(Agent a, Alarm al, TrainingTier tier)
        {
            Vector3 me = a.PositionWorld;
            // Bearing perturbs the true bearing by tier, using a random factor in [-1, 1).
            double guess = AnswerFireRules.Bearing(Math.Atan2(al.Origin.X - me.X, al.Origin.Z - me.Z) * 180.0 / Math.PI, tier, Roll.NextDouble() * 2 - 1);
            double far = AnswerFireRules.CheckM(tier);

            Check farSpot = Walk(a, guess, far);
            // A check created already Done means Decide returns null for this agent until the
            // check is replaced or removed.
            if (farSpot == null) return new Check { Spot = me, Done = true };                   // no walkable ground that way: watch from here

            Sent++;
            if (Sent <= 40) CombatCoreMod.Log($"Answer fire: {a.ShortNameOrLabel} ({tier}, {Game.SideOf(a)}) can't see who is shooting — goes {me.DistanceTo(farSpot.Spot):0} m to check, its guess {Math.Abs(guess - Math.Atan2(al.Origin.X - me.X, al.Origin.Z - me.Z) * 180.0 / Math.PI):0}° off; the shooter is {me.DistanceTo(al.Origin):0} m away");
            return farSpot;
        }

        /// Tries the ground in a direction, shortening the distance until there is
        /// a reachable spot, or gives up.
        private static Check Walk(Agent a, double deg, double far)
        {
            Vector3 me = a.PositionWorld;
            // Tries the full distance, then three quarters, half and a quarter: for 40 m that is
            // 40, 30, 20 and 10 m, and nothing shorter.
            foreach (double f in new[] { 1.0, 0.75, 0.5, 0.25 })
            {
                double n = deg * Math.PI / 180.0, d = far * f;
                Vector3 raw = new Vector3(me.X + (float)(Math.Sin(n) * d), me.Y, me.Z + (float)(Math.Cos(n) * d));
                // The point is converted to map space and back before the reachability test; the
                // first reachable distance wins.
                Vector3 spot = VectorExtensions.ToWorldSpace(raw.ToMapSpace());
                if (a.PathFinder.IsPathReachable(spot, Pathfinder.PathEndBehavior.Default)) return new Check { Spot = spot };
            }
            return null;
        }

        // ---------------------------------------------------------- reporting

        /// A man in the group who can see somebody calls out where he is, and his group heads there
        private static void CallOut(AgentGroup g, Alarm al, double clock)
        {
            // Only passed by reference to LineOfSight; its value is not read here.
            Vector3 hit = default;
            foreach (Agent b in g.Agents)
            {
                // Dead, downed and recruit members never spot.
                if (b == null || b.IsDeadOrDowned || !AnswerFireRules.GoesToCheck(CombatCoreMod.TrainingOf(b).Tier)) continue;
                // only a man with a long gun, and with it raised, spots for the group
                Weapon gun = b.Posture?.HeldWeapon;
                if (!b.TryGetComponent<SightComponent>(out SightComponent eye)) continue;
                // Only a member whose primary weapon is a long gun qualifies, and it must also be
                // holding a weapon, not have it slung.
                if (b.Inventory?.PrimaryWeapon == null || !AnswerFireRules.IsLongGun(b.Inventory.PrimaryWeapon.WeaponDec.Range, eye.SightProps.Radius)) continue;
                if (gun == null) { Why("long gun slung"); continue; }
                Why("long gun up");
                foreach (Agent e in g.KnownEnemies)
                {
                    if (e == null) continue;
                    if (!LineOfSight.IsVisibleTo(b, e, b.Map, ref hit, false)) { Why("up, can't see the one known"); continue; }

                    // Relays counts only the first call-out of an alarm, since the increment is
                    // skipped once Called is set.
                    if (!al.Called && Relays++ < 40)
                        CombatCoreMod.Log($"Answer fire: {b.ShortNameOrLabel} ({Game.SideOf(b)}) spots {e.ShortNameOrLabel} {b.PositionWorld.DistanceTo(e.PositionWorld):0} m out and calls it to its group");
                    // The first visible enemy wins; refreshing Last keeps the alarm remembered
                    // while someone keeps spotting.
                    al.Called = true; al.Spot = e.PositionWorld; al.Last = clock; return;
                }
            }
        }

        // ------------------------------------------------------------ recruits

        /// Recruits do not go looking for a shooter they cannot see.
        /// One recently under fire has its nerve tested, and if it breaks it runs from the shooter.
        private static object Recruit(Agent a, Alarm al, double clock)
        {
            // Only a recruit recently under fire is tested, and at most once per memory span.
            if (!Fight.RecentlyUnderFire(a) || (RecruitTested.TryGetValue(a, out double t) && AnswerFireRules.Remembers(clock - t))) return null;
            // Stamped before the test, so a recruit that holds is not retested on every decision.
            RecruitTested[a] = clock;

            if (!Morale.Breaks(a, 0.5, "shot at by someone it can't see", out string why)) { RecruitsHeld++; return null; }
            RecruitsBroke++;
            if (RecruitsBroke <= 40) CombatCoreMod.Log($"Answer fire: {a.ShortNameOrLabel} (Recruit, {Game.SideOf(a)}) shot at by someone it can't see — {why}: runs");
            // A recruit that breaks only routs if the shooter still exists; otherwise null.
            return al.Shooter == null || al.Shooter.IsDestroyed ? null : Wounded.RoutFrom(a, al.Shooter, "shot at by someone it can't see");
        }

        // --------------------------------------------------------------- clean

        internal static void FrameTick()
        {
            // Skips all work when nothing is tracked.
            if (Off || (Alarmed.Count == 0 && Checks.Count == 0 && Scanning.Count == 0)) return;
            double clock = Game.Now() / 100.0;
            // Runs when at least 0.5 has passed since the last run, or when the clock has gone
            // backwards, which resets the mark.
            if (clock >= _lastTick && clock - _lastTick < AnswerFireRules.TickS) return;
            _lastTick = clock;

            // CallOut changes Alarm objects but not the dictionary, so it is enumerated directly;
            // a failure for one group is tallied and the rest go on.
            foreach (KeyValuePair<AgentGroup, Alarm> kv in Alarmed)
                try
                {
                    if (!AnswerFireRules.Remembers(clock - kv.Value.Last)) continue;     // forgotten alarms are dropped below

                    if (kv.Key.KnownEnemies.Count > 0) CallOut(kv.Key, kv.Value, clock); else Why("alarm, group sees nobody");
                }
                catch (Exception e) { Why("call out failed: " + e.Message); }
            foreach (KeyValuePair<Agent, Check> kv in Checks.ToList())
            {
                Agent a = kv.Key;
                // Dead, downed or despawned agents lose their check.
                if (a == null || a.IsDeadOrDowned || !a.IsSpawned) { Checks.Remove(a); continue; }
                // When the alarm is over, an agent still walking its check gets its task
                // re-chosen; GaveUp counts only those stopped mid-walk, and errors are swallowed.
                if (AlarmOf(a, clock) == null)
                {
                    Checks.Remove(a);
                    // the alarm is over: let them go back to what they were doing
                    if (kv.Value.Move != null && a.ActiveTask == kv.Value.Move) { GaveUp++; try { a.RefreshActiveTask(); } catch { } }
                }
            }
            // lower the guns of those whose alarm is over
            foreach (KeyValuePair<Agent, Scan> kv in Scanning.ToList())
            {
                Agent a = kv.Key;
                // Scans end the same way, and only a spawned agent still holding the scan task is
                // re-tasked.
                if (a == null || a.IsDeadOrDowned || !a.IsSpawned || AlarmOf(a, clock) == null)
                {
                    Scanning.Remove(a);
                    if (a != null && a.IsSpawned && kv.Value.Hold != null && a.ActiveTask == kv.Value.Hold)
                        try { a.RefreshActiveTask(); } catch { }
                }
            }

            // drop alarms that are no longer remembered
            Dictionary<AgentGroup, Alarm> kvs = Alarmed;
            // Purged last, after the loops above have seen them, and from a copy, because entries
            // are removed while iterating.
            foreach (KeyValuePair<AgentGroup, Alarm> kv in System.Linq.Enumerable.ToList(kvs))
                if (!AnswerFireRules.Remembers(clock - kv.Value.Last)) kvs.Remove(kv.Key);
        }

        // ------------------------------------------------------------- report
        internal static string Report() =>
            $"answer fire: alarms {Alarms} long guns scanned {Scans} called out {Relays} sent to check {Sent} arrived {Arrived} called off {GaveUp} recruits held {RecruitsHeld} broke {RecruitsBroke} [{string.Join("; ", WhyNot.Select(k => k.Key + " " + k.Value))}]";
    }
}
