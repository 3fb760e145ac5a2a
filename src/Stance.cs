/*
 * Lets each player pawn's combat stance steer its task choice: Decide is asked for a pawn and
 * returns a fight, a combat idle task, or null to leave the choice to the game. A stance comes
 * from the pawn's own entry in a weak table, else the per-world colony stance, resolved by
 * StanceRules against whether the pawn is armed. Decide gathers the faction's last known contacts,
 * gunfire, nearby mates and enemies watching downed colonists, then asks StanceRules whether to
 * engage. A per-pawn EngagedUntil deadline keeps a fight going briefly after the reason has gone,
 * and static counters feed Report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;

namespace AshCombatCore
{
    /// <summary>
    /// Combat stances for the player's pawns. A pawn with an Aggressive or Defensive stance decides
    /// whether to fight a known enemy, close on one, or stand ready in combat idle. A Neutral pawn
    /// decides nothing and is left to the game.
    /// </summary>
    internal static class Stance
    {
        internal const string Id = "core.stance";

        /// <summary>A file named ashcombatcore.nostance in the temp folder turns stances off.</summary>
        internal static readonly bool Off = File.Exists(Path.Combine(Path.GetTempPath(), "ashcombatcore.nostance"));

        /// <summary>Per pawn, weak: its own stance only exists while the pawn does.</summary>
        private static readonly ConditionalWeakTable<Agent, Own> OwnStance
            = new ConditionalWeakTable<Agent, Own>();

        /// <summary>
        /// A class wrapper, since ConditionalWeakTable values must be reference types and the
        /// stance is an enum.
        /// </summary>
        private sealed class Own { public StanceRules.Stance S; }

        /// <summary>
        /// Held weakly so that a finished world can still be collected while only its identity is
        /// remembered here.
        /// </summary>
        private static WeakReference _world = new WeakReference(null);
        /// <summary>
        /// Null means no colony stance has been set in the current world; Report shows that as
        /// "default".
        /// </summary>
        private static StanceRules.Stance? _colony;

        /// <summary>A new colony is a new world. The old colony's stances do not follow it.</summary>
        private static void WorldCheck()
        {
            // Compared by reference: any other world object, including null, counts as a new world
            // and clears the colony stance. Own pawn stances are not cleared here.
            var w = World.Active;
            if (w == _world.Target) return;
            _world = new WeakReference(w);
            _colony = null;
        }

        /// <summary>For how many game-seconds a pawn that has just decided to fight keeps fighting
        /// after the reason to fight has gone.</summary>
        private const double EngagedSeconds = 10.0;
        /// <summary>When each pawn's hold on a fight runs out, in game-seconds.</summary>
        private static readonly Dictionary<Agent, double> EngagedUntil = new Dictionary<Agent, double>();

        private static readonly Dictionary<Agent, Task> Moves = new Dictionary<Agent, Task>();

        /// <summary>
        /// Looked up by name through reflection, so it is null if TaskFight has no such private
        /// field, and FightTarget then always returns null.
        /// </summary>
        private static readonly FieldInfo FightTargetF
            = typeof(TaskFight).GetField("target", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Includes a non-public setter; null when the property is missing, in which case
        /// Armed&lt;T&gt; leaves tasks untouched.
        /// </summary>
        private static readonly MethodInfo SetRequiredWeapon
            = typeof(Task).GetProperty("RequiredWeapon")?.GetSetMethod(true);

        /// <summary>Fights begun on a target the pawn could not shoot yet, so it has to close on it.</summary>
        internal static long Closing;

        /// <summary>Fights begun.</summary>
        internal static long Engaged;

        /// <summary>Fights begun on an enemy watching a downed colonist that the pawn could not
        /// shoot from where it stood.</summary>
        internal static long WatchersEngaged;

        /// <summary>A hungry pawn, not under fire and not in contact, was let go to eat.</summary>
        internal static long HungerReleased;

        /// <summary>A summary of the counters.</summary>
        internal static string Report()
            => string.Format("stance{0}: colony {1}; fights started {2}, closings {3}, on a raider watching a downed colonist {4}, let go to eat {5}",
                             Off ? " (OFF)" : "", _colony.HasValue ? StanceRules.Name(_colony.Value) : "default", Engaged, Closing, WatchersEngaged, HungerReleased);

        /// <summary>
        /// Returns the same task it was given, so callers can wrap a construction in it. A null
        /// weapon or any failure of the reflective call leaves RequiredWeapon as it was.
        /// </summary>
        private static T Armed<T>(T task, Weapon w) where T : Task
        {
            try
            {
                if (w != null && SetRequiredWeapon != null) SetRequiredWeapon.Invoke(task, new object[] { w });
            }
            catch { }
            return task;
        }

        private static Agent FightTarget(TaskFight t)
        {
            try { return FightTargetF?.GetValue(t) as Agent; } catch { return null; }
        }

        /// <summary>Whether the pawn carries a primary or a secondary weapon.</summary>
        internal static bool Armed(Agent a)
        {
            try
            {
                // A pawn with no inventory counts as unarmed, as does any exception while reading
                // it.
                return a.Inventory?.PrimaryWeapon != null || a.Inventory?.SecondaryWeapon != null;
            }
            catch { return false; }
        }

        /// <summary>The stance a pawn actually uses right now, resolved for whether it is armed.</summary>
        internal static StanceRules.Stance Of(Agent a)
        {
            WorldCheck();
            // With stances off every pawn resolves to Neutral, which makes Decide hand the pawn
            // back to the game.
            if (Off) return StanceRules.Stance.Neutral;
            Own o;
            // The own stance, or null when the pawn has none, the colony stance and the armed flag
            // all go to StanceRules.Resolve.
            return StanceRules.Resolve(OwnStance.TryGetValue(a, out o) ? (StanceRules.Stance?)o.S : null, _colony, Armed(a));
        }

        /// <summary>Sets or clears a pawn's own stance. Null means no answer of its own.</summary>
        internal static string Set(object pawn, string stance)
        {
            // Returns null on success and a message otherwise; the same convention holds for
            // SetColony.
            if (!(pawn is Agent a)) return "not a pawn";
            if (stance == null) { OwnStance.Remove(a); return null; }
            var s = StanceRules.Parse(stance);
            if (s == null) return "unknown stance '" + stance + "' (aggressive, defensive, neutral)";
            OwnStance.AddOrUpdate(a, new Own { S = s.Value });
            return null;
        }

        /// <summary>
        /// Only the pawn's own stance, null when it has none; ResolvedOf gives the stance actually
        /// in use.
        /// </summary>
        internal static string OwnOf(object pawn)
            => pawn is Agent a && OwnStance.TryGetValue(a, out var o) ? StanceRules.Name(o.S) : null;

        /// <summary>What a pawn is actually doing — the <see cref="Of"/> answer, fallbacks applied.</summary>
        internal static string ResolvedOf(object pawn)
            => pawn is Agent a ? StanceRules.Name(Of(a)) : null;

        /// <summary>Sets or clears the colony's stance, the fallback for pawns without one of their own.</summary>
        internal static string SetColony(string stance)
        {
            WorldCheck();
            if (stance == null) { _colony = null; return null; }
            var s = StanceRules.Parse(stance);
            if (s == null) return "unknown stance '" + stance + "' (aggressive, defensive, neutral)";
            _colony = s;
            return null;
        }

        internal static string ColonyOf()
        {
            WorldCheck();
            return _colony.HasValue ? StanceRules.Name(_colony.Value) : null;
        }

        internal static bool IsStanding(Agent e) => e != null && !e.IsDeadOrDowned && !Surrender.Out(e);

        /// <summary>Whether a standing hostile is within 1.6 of the pawn.</summary>
        private static bool InContact(Agent a)
        {
            try
            {
                // Radius 1.6 is the same reach Decide uses for unarmed targets and for adding
                // touching hostiles to its candidates. Any exception while scanning reports no
                // contact.
                foreach (var e in Game.Near(a, 1.6f).OfType<Agent>())
                {
                    if (e == a || e.IsDeadOrDowned) continue;
                    if (World.Active.FactionManager.IsRelationshipHostile(e.Faction, a.Faction)) return true;
                }
            }
            catch { }
            return false;
        }

        internal static object Decide(object pawn)
        {
            // Unlike InContact, this also treats pawns counted out by Surrender as not standing.
            bool Standing(Agent a) => a != null && !a.IsDeadOrDowned && !Surrender.Out(a);

            if (Off) return null;
            // Only living human pawns of the player faction on a map are handled; everything else
            // gets null and keeps the game's own choice.
            if (!(pawn is Human) || ((Agent)pawn).Faction != FactionDecOf.Player
                || ((Agent)pawn).IsDeadOrDowned || ((Agent)pawn).Map == null) return null;

            try
            {
                // A pawn in a mental state is left alone.
                if (((Agent)pawn).Mental?.InMentalState ?? false) return null;

                var mine = Of((Agent)pawn);

                // A neutral pawn decides nothing.
                if (mine == StanceRules.Stance.Neutral)
                {
                    // Dropping the hold means a pawn switched back from Neutral starts with no
                    // leftover fight deadline.
                    EngagedUntil.Remove((Agent)pawn);
                    return null;
                }

                // Put into the same game-seconds as EngagedUntil and EngagedSeconds.
                var now = Game.Now() / 100.0;
                var armed = Armed((Agent)pawn);

                // Contacts are remembered positions of enemies still alive, standing and spawned
                // on the pawn's map; distances below use the remembered position p.
                var contacts = Shelter.LastKnownOf(((Agent)pawn).Faction)
                    .Where(k => k.Item1 != null && k.Item1.Map == ((Agent)pawn).Map
                             && !k.Item1.IsDeadOrDowned && k.Item1.IsSpawned).ToList();
                var nearest = double.PositiveInfinity;
                // For contacts remembered at 12 and 30, nearest becomes 12; with none it stays
                // infinite.
                foreach (var (e, p) in contacts)
                {
                    var d = Math.Sqrt(p.DistanceSquaredTo(((Agent)pawn).PositionWorld));
                    if (d < nearest) nearest = d;
                }

                // Whatever is in contact counts as close, whatever its remembered distance.
                if (InContact((Agent)pawn)) nearest = Math.Min(nearest, 0.8);

                var hit = Shelter.UnderFire((Agent)pawn);

                // A hungry pawn who is neither under fire nor in contact is let go to eat.
                if (Gunfire.Hungry((Agent)pawn) && !hit && !InContact((Agent)pawn))
                {
                    EngagedUntil.Remove((Agent)pawn);
                    Moves.Remove((Agent)pawn);
                    HungerReleased++;
                    return null;
                }

                // A mate nearby is under fire or in contact.
                var cornered = false;
                // Only looked for when the pawn itself is not under fire; a hit pawn already has
                // its reason.
                if (!hit)
                    foreach (var h in Game.Near((Agent)pawn, 10f).OfType<Human>())
                    {
                        if (h == pawn || h.Faction != ((Agent)pawn).Faction || h.IsDeadOrDowned) continue;
                        if (Shelter.UnderFire(h) || InContact(h)) { cornered = true; break; }
                    }

                // The nearest standing enemy that can see a downed colonist of the pawn's faction.
                Agent watching = null;
                var watchingDist = double.PositiveInfinity;
                // Needs armed and at least one contact; otherwise watching stays null and
                // watchingDist infinite.
                if (armed && contacts.Count > 0)
                {
                    // Downed but not dead colonists of the pawn's faction, excluding the pawn
                    // itself.
                    var downed = ((Agent)pawn).Map.GetSpawnedEntities<Human>()
                        .Where(h => h.Faction == ((Agent)pawn).Faction && h != pawn
                                 && h.Health != null && h.Health.IsDowned && !h.Health.IsDead)
                        .ToList();
                    if (downed.Count > 0)
                        foreach (var (e, p) in contacts)
                        {
                            if (e.IsDeadOrDowned || Surrender.Out(e)) continue;
                            var pos = e.PositionWorld;
                            // This uses the enemy's current position, not its remembered one, so
                            // it may differ from the distances used for nearest.
                            var d = pos.DistanceTo(((Agent)pawn).PositionWorld);
                            // Skipping any enemy no closer than the best found so far avoids the
                            // line-of-sight checks for it.
                            if (d >= watchingDist) continue;
                            var seen = false;
                            foreach (var h in downed)
                            {
                                // A failing visibility check counts as not seen for that colonist
                                // only.
                                try { if (LineOfSight.IsVisibleTo(e, h, ((Agent)pawn).Map, ref pos, false)) { seen = true; break; } } catch { }
                            }
                            if (seen) { watching = e; watchingDist = d; }
                        }
                }
                // Both rules get the resolved stance; Engages also gets nearest, the fire and
                // contact flags and the armed flag, while EngagesWatcher gets only the watcher's
                // distance besides stance and armed.
                var engages = StanceRules.Engages(mine, nearest, hit, cornered, armed);
                var engagesWatcher = StanceRules.EngagesWatcher(mine, armed, watchingDist);
                if (engages || engagesWatcher)
                {
                    // Each engaging decision pushes the deadline forward: engaging at now 500
                    // holds until 510.
                    EngagedUntil[(Agent)pawn] = now + EngagedSeconds;
                }
                else
                {
                    double until;
                    // With that deadline, a call at 505 without a reason still falls through to
                    // fight, while at 510 or later the pawn is released.
                    if (!EngagedUntil.TryGetValue((Agent)pawn, out until) || now >= until)
                    {
                        EngagedUntil.Remove((Agent)pawn);
                        Moves.Remove((Agent)pawn);
                        return null;
                    }
                }
                // No known enemy, nothing in contact and not under fire: the fight is over.
                if (contacts.Count == 0 && !InContact((Agent)pawn) && !hit) { EngagedUntil.Remove((Agent)pawn); Moves.Remove((Agent)pawn); return null; }

                // The primary weapon is preferred; w is null for an unarmed pawn, and CanShoot
                // then asks the game about an attack without a weapon.
                var w = ((Agent)pawn).Inventory?.PrimaryWeapon
                     ?? ((Agent)pawn).Inventory?.SecondaryWeapon;
                bool CanShoot(Agent e)
                {
                    try { Vector3 cp = default; return ((Agent)pawn).Attack.CanAttackTarget(e, ref cp, w, true); }
                    catch { return false; }
                }
                // Candidates are known contacts still standing plus any hostile touching the pawn
                // that memory does not hold, each added once.
                var within = contacts.Select(k => k.Item1).Where(Standing).ToList();
                try
                {
                    foreach (var e in Game.Near((Agent)pawn, 1.6f).OfType<Agent>())
                    {
                        if (e != pawn && Standing(e)
                            && World.Active.FactionManager.IsRelationshipHostile(e.Faction, ((Agent)pawn).Faction)
                            && !within.Contains(e)) within.Add(e);
                    }
                }
                catch { }

                // Unarmed: the nearest enemy in reach. Aggressive: the nearest within 40.
                // Otherwise: the nearest the pawn can shoot, else the watcher.
                Agent target = null;
                // Example: an unarmed pawn with enemies at 1.2 and 5 targets the one at 1.2; with
                // only the one at 5 it gets no target and stands in combat idle.
                if (!armed)
                {
                    target = within.Where(e => e.PositionWorld.DistanceTo(((Agent)pawn).PositionWorld) <= StanceRules.ContactM)
                                   .OrderBy(e => e.PositionWorld.DistanceSquaredTo(((Agent)pawn).PositionWorld))
                                   .FirstOrDefault();
                }
                else if (mine == StanceRules.Stance.Aggressive)
                {
                    // An aggressive armed pawn takes the nearest candidate within 40 even when it
                    // cannot shoot it yet, which makes it close in.
                    target = within.Where(e => e.PositionWorld.DistanceTo(((Agent)pawn).PositionWorld) <= StanceRules.AggroM)
                                   .OrderBy(e => e.PositionWorld.DistanceSquaredTo(((Agent)pawn).PositionWorld))
                                   .FirstOrDefault();
                }
                else
                {
                    // Defensive and other armed stances only take a target they can shoot; the
                    // watcher, when EngagesWatcher allowed it, is used even if out of shot.
                    target = within.Where(e => CanShoot(e))
                                   .OrderBy(e => e.PositionWorld.DistanceSquaredTo(((Agent)pawn).PositionWorld))
                                   .FirstOrDefault()
                          ?? (engagesWatcher ? watching : null);
                }
                if (target != null)
                {
                    // A pawn already fighting a standing enemy it may keep on keeps its fight.
                    if (((Agent)pawn).ActiveTask is TaskFight f)
                    {
                        var held = FightTarget(f);
                        if (held != null && Standing(held)
                            && (mine == StanceRules.Stance.Aggressive || CanShoot(held)
                               || (engagesWatcher && held == watching))) return f;
                    }

                    // Counted before the new fight, only for a watcher chosen because nothing
                    // shootable was left.
                    if (engagesWatcher && target == watching && !CanShoot(target)) WatchersEngaged++;

                    var t = new TaskFight((Agent)pawn, target);

                    // A target out of shot means the new fight has to close the distance first.
                    if (!CanShoot(target)) Closing++;

                    Engaged++;
                    // Only the first 60 fights since the counter started are logged, so long games
                    // do not flood the log.
                    if (Engaged <= 60)
                        CombatCoreMod.Log("Stance: " + ((Entity)pawn).ShortNameOrLabel + " (" + StanceRules.Name(mine) + (armed ? "" : ", unarmed") + ") fights "
                            + target.ShortNameOrLabel + ", " + ((Entity)pawn).PositionWorld.DistanceTo(target.PositionWorld).ToString("0") + " m — " +
                            (engagesWatcher && target == watching ? "it watches a downed colonist, " + watchingDist.ToString("0") + " m"
                             : hit ? "shot at" : cornered ? "a mate attacked" : nearest <= StanceRules.ContactM ? "an enemy at contact"
                             : "known enemy " + nearest.ToString("0") + " m") + (CanShoot(target) ? "" : " (closing)"));
                    return t;
                }

                // Without a target the pawn stands ready. A running combat idle is reused and
                // given the weapon only when it has none yet.
                var resting = ((Agent)pawn).ActiveTask as TaskCombatIdle;
                if (resting != null) { if (resting.RequiredWeapon == null) Armed(resting, w); return resting; }
                // A fresh idle task gets the current weapon; for an unarmed pawn w is null and the
                // task is returned as built.
                return Armed(new TaskCombatIdle((Agent)pawn), w);
            }
            catch (Exception e) { CombatCoreMod.Log("stance decide failed: " + e.Message); }
            // Any failure above is logged and gives null, leaving the pawn to the game for this
            // decision.
            return null;
        }
    }
}
