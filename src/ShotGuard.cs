/*
 * Three cooperating pieces live here. A Harmony prefix on RangedAttack.ProgressAttack stops shots
 * at downed or surrendered agents. A helper routes patches through the AshHarmony loader's Harmony
 * when that assembly is loaded. A sighting system feeds enemy positions onto per-unit boards,
 * turns ready idle pawns toward a contact, and proposes short moves to tiles that see it. The
 * sighting code keeps its state in static dictionaries keyed by agent. FrameTick must have marked
 * a pawn idle before Decide can return a step, and Launched consumes the step time that Decide
 * records. Install methods register the hooks and each one should run once.
 */
using System;
using System.Reflection;
using System.Linq;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using HarmonyLib;
using Godot;

namespace AshCombatCore;

/// <summary>
/// Holds the round at the trigger: a prefix on <c>RangedAttack.ProgressAttack</c>
/// that stops an agent from firing at a downed (not dead) or surrendered agent,
/// unless <c>DownedTargetRules</c> allows it. The rule is asked whether the
/// victim is the shooter's ordered target or the shooter is executing a task.
/// </summary>
internal static class ShotGuard
{
    /// <summary>
    /// This counts holds, but only when the held shooter differs from the previously held one.
    /// Repeated holds of the same shooter on consecutive calls therefore count once.
    /// </summary>
    internal static long Stopped;
    private static Agent _lastShooter;

    internal static void Install()
    {
        // When Targeting.ShootDowned is set, no patch is installed at all, so Prefix never runs
        // and nothing is held.
        if (Targeting.ShootDowned)
        {
            CombatCoreMod.Log("shot guard OFF (ashcombatcore.shootdowned present)");
            return;
        }
        try
        {
            // DeclaredOnly finds the method only if RangedAttack declares it itself; an inherited
            // ProgressAttack yields null and the guard stays off.
            var target = typeof(RangedAttack).GetMethod(nameof(RangedAttack.ProgressAttack),
                                                        BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            var prefix = typeof(ShotGuard).GetMethod(nameof(Prefix), BindingFlags.Static | BindingFlags.NonPublic);
            if (target == null)
            {
                CombatCoreMod.Log("\u26a0 shot guard: RangedAttack.ProgressAttack not found on this build \u2014 off");
                return;
            }
            // The same string is used as the Harmony id whether the patch goes through ours or the
            // loader's.
            string via = LoaderHarmony.Prefix(target, prefix!, new Harmony("renrimex.combatcore.shotguard"),
                                              "renrimex.combatcore.shotguard");
            CombatCoreMod.Log("shot guard on RangedAttack.ProgressAttack, through " + via);
        }
        catch (Exception ex)
        {
            CombatCoreMod.Log("\u26a0 shot guard not installed: " + ex.Message);
        }
    }

    /// <summary>
    /// Harmony fills the triple-underscore parameters from the instance fields named attacker and
    /// target. Returning false skips ProgressAttack for this call; returning true lets it run.
    /// </summary>
    private static bool Prefix(Entity ___attacker, Entity ___target)
    {
        try
        {
            if (___target is not Agent victim || ___attacker is not Agent shooter || shooter.Combat == null)
                return true; // not one agent against another: nothing to ask

            // A victim with no Health component counts as not downed and is then judged only on
            // surrender.
            bool downed = victim.Health != null && victim.Health.IsDowned && !victim.Health.IsDead;
            if (!downed && !Surrender.Out(victim))
                return true;
            // The rule receives a single flag: true when the victim is the shooter's ordered
            // attack target or the shooter is running TaskExecute. If the rule says fire, the
            // original runs.
            if (DownedTargetRules.Fires(shooter.Combat.AttackTarget == victim
                                        || shooter.ActiveTask is Ascent.AI.TaskExecute))
                return true;
            if (_lastShooter != shooter)
            {
                _lastShooter = shooter;
                Stopped++;
            }
            return false;
        }
        catch { return true; } // a moment of patch weather is never the reason nobody fires
    }

    /// <summary>
    /// This text reads only Stopped.
    /// </summary>
    internal static string Report() => $"shot guard: held at the trigger {Stopped}";
}

/// <summary>
/// Applies a prefix through the AshHarmony loader's own Harmony when that
/// assembly is loaded, under the given identity; otherwise through ours.
/// </summary>
internal static class LoaderHarmony
{
    /// <summary>
    /// The loader is found by the simple assembly name AshHarmony. Type lookups pass throwOnError
    /// true, so a missing type throws to the caller. ShotGuard.Install catches this and logs it.
    /// </summary>
    internal static string Prefix(MethodBase target, MethodInfo prefix, Harmony ours, string id)
    {
        var loader = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(x => x.GetName().Name == "AshHarmony");
        if (loader == null)
        {
            ours.Patch(target, prefix: new HarmonyMethod(prefix));
            return "the core's Harmony";
        }
        var t = loader.GetType("HarmonyLib.Harmony", true)!;
        var hm = loader.GetType("HarmonyLib.HarmonyMethod", true)!;
        object patcher = Activator.CreateInstance(t, id)!;
        // The Patch overload must match exactly: a MethodBase followed by four parameters of the
        // loader's HarmonyMethod type.
        var pm = t.GetMethod("Patch", new[] { typeof(MethodBase), hm, hm, hm, hm })
                 ?? throw new MissingMethodException("AshHarmony Harmony.Patch");
        // The prefix is wrapped in the loader's own HarmonyMethod type and goes in the first of
        // the four slots; the other three stay null.
        pm.Invoke(patcher, new object?[] { target, Activator.CreateInstance(hm, prefix), null, null, null });
        return "the loader's Harmony";
    }

    /// <summary>
    /// The same for a postfix, through <c>LoaderCopy</c>.
    /// </summary>
    internal static string Postfix(MethodBase target, MethodInfo postfix, Harmony ours, string id)
    {
        // A null result from LoaderCopy.TryCreate sends the postfix through the Harmony instance
        // passed in.
        var loader = RenriMex.NativeKit.LoaderCopy.TryCreate(id);
        if (loader == null)
        {
            ours.Patch(target, postfix: new HarmonyMethod(postfix));
            return "the core's Harmony";
        }
        // The postfix takes the second of the four slots; the other three are null.
        loader.Patch(target, new MethodInfo[] { null, postfix, null, null });
        return "the loader's Harmony";
    }
}

/// <summary>
/// Shared sightings. Near misses and attacks write enemy positions to each
/// unit's board. An idle pawn that is ready turns toward the best contact on
/// its board. <see cref="Decide"/> picks a move of at most two tiles to a tile
/// that can see the contact's spot.
/// </summary>
internal static class Sightings
{
    internal const string Id = "core.reacquire";
    /// <summary>
    /// At 0.2, FrameTick's body runs at most five times per unit of the clock it computes.
    /// </summary>
    internal const double FeedEverySeconds = 0.2;

    /// <summary>
    /// This is read once when the class initializes. If the file exists in the temp folder, the
    /// listener, tick and Decide all do nothing, and NotReadyFor reports that sightings are off.
    /// </summary>
    internal static readonly bool Off = System.IO.File.Exists(
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ashcombatcore.nosight"));

    /// <summary>
    /// These counters exist only to be printed by Report.
    /// </summary>
    internal static long Reports, Reveals, Lost, OutOfReach, Faced, FaceOwn, FaceShared;
    internal static long Steps, StepsShared, NoStep, FiredAfterStep, Dropped;
    /// <summary>
    /// This tallies the reasons Decide returned no step, keyed by the same reason text NotReady
    /// returns.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, long> WhyNot = new();

    /// <summary>
    /// This holds the last enemy each agent attacked. PickContact treats that enemy as her own
    /// sighting even when another unit reported it.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<Agent, Agent> LastTarget = new();
    /// <summary>
    /// This is the clock when FrameTick first found the agent ready. The entry is removed whenever
    /// she attacks or stops being ready, and Decide refuses to act without one.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<Agent, double> IdleSince = new();
    /// <summary>
    /// This is the clock of the last step Decide ordered for a shooter and enemy pair. It feeds
    /// SightRules.Steps as the time since stepping for that enemy.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<(Agent, Agent), double> SteppedAt = new();
    /// <summary>
    /// This is the clock of each agent's latest step. Launched reads it once and removes it.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<Agent, double> StepClock = new();
    /// <summary>
    /// These are agents last seen running a TaskMove that Decide did not issue.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<Agent> ArrivedFromMove = new();
    /// <summary>
    /// These are TaskMove objects that Decide returned. Matching the same object identity is how
    /// FrameTick tells its own steps from other moves.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<object> OurSteps = new();
    /// <summary>
    /// These are shooter and enemy pairs already counted as lost or out of reach. A pair is removed
    /// when she attacks that enemy again, so the next loss counts anew.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<(Agent, Agent)> LostLogged = new();
    private static double _lastFeed;

    /// <summary>
    /// GetValueOrDefault gives 0 for a new reason, so the first tally stores 1.
    /// </summary>
    private static void Why(string k) => WhyNot[k] = WhyNot.GetValueOrDefault(k) + 1;

    /// <summary>
    /// Each call adds one more near-miss listener. The listener records the shooter's position on
    /// the victim's board, as seen by the victim.
    /// </summary>
    internal static void Install()
    {
        Fight.NearMissListeners.Add((victim, shooter, _, _) =>
        {
            // Both parties must be agents, the victim must have a faction, the shooter must be up,
            // and the two must be hostile.
            if (Off || victim is not Agent v || shooter is not Agent s
                || v.Faction == null || s.IsDeadOrDowned || !Hostile(v, s)) return;
            var clock = Game.Now() / 100.0;
            var board = Flank.BoardOf(v);
            // A sighting of the shooter fresher than 1.5 s already covers this miss.
            bool seenBefore = board.TryLastKnown(s, out var known);
            if (seenBefore && clock - known.SeenAt <= 1.5) return;
            var p = s.PositionWorld;
            // The Flank flag of an earlier sighting carries over; a first sighting is not a flank
            // one.
            board.See(s, p.X, p.Y, p.Z, clock, v, seenBefore && known.Flank);
            Reveals++;
        });
    }

    /// <summary>
    /// Agents of the same faction are never hostile. Any exception, such as having no active world,
    /// reads as not hostile.
    /// </summary>
    private static bool Hostile(Agent a, Agent b)
    {
        try { return a.Faction != b.Faction && World.Active.FactionManager.IsRelationshipHostile(a.Faction, b.Faction); }
        catch { return false; }
    }

    internal static void FrameTick()
    {
        if (Off) return;
        try
        {
            var map = World.Active?.ActiveMap;
            if (map == null) return;
            // The feed runs every FeedEverySeconds, not every frame.
            var clock = Game.Now() / 100.0;
            // The second condition lets the feed run when the clock has gone backwards. For
            // example, with _lastFeed at 10.0, a clock of 10.1 skips, 10.25 runs, and 3.0 runs and
            // resets.
            if (clock - _lastFeed < FeedEverySeconds && clock >= _lastFeed) return;
            _lastFeed = clock;

            // Past a generous bound the tables are simply cleared.
            if (LastTarget.Count > 600) { LastTarget.Clear(); IdleSince.Clear(); ArrivedFromMove.Clear(); }
            if (SteppedAt.Count > 600) SteppedAt.Clear();
            if (LostLogged.Count > 600) LostLogged.Clear();

            // Each board: nothing dead, downed or on another map, and old reports forgotten.
            foreach (var board in Flank.AllBoards)
            {
                // The list is copied because Drop changes the board's sightings while they are
                // being walked.
                foreach (var known in board.Sightings.ToList())
                {
                    if (known.Enemy is not Agent a || a.IsDeadOrDowned || a.Map != map)
                    { board.Drop(known.Enemy); Dropped++; }
                }
                board.Forget(clock, SightRules.ExpireS);
            }

            foreach (var a in map.GetSpawnedEntities<Agent>())
            {
                // Agents that are down, have no faction or have no attack component are skipped
                // entirely.
                if (a.IsDeadOrDowned || a.Faction == null || a.Attack == null) continue;
                if (a.Attack.IsAttacking && !a.Attack.IsFinished)
                {
                    // An attack is a sighting of its target too.
                    var e = Targeting.TargetOf(a);
                    if (e is { IsDeadOrDowned: false } && Hostile(a, e))
                    {
                        var board = Flank.BoardOf(a);
                        bool seenBefore = board.TryLastKnown(e, out var prior);
                        // Reports counts only new or stale sightings older than 1.5. See still
                        // runs on every feed, which refreshes the position and time.
                        if (!seenBefore || clock - prior.SeenAt > 1.5) Reports++;
                        var p = e.PositionWorld;
                        board.See(e, p.X, p.Y, p.Z, clock, a, seenBefore && prior.Flank);
                        // Attacking resets the idle timer, so waiting in Decide starts over after
                        // each attack.
                        LastTarget[a] = e; IdleSince.Remove(a);
                        LostLogged.Remove((a, e));
                    }
                    continue;
                }
                // A move that is not one of our steps marks her as having been put there by a move.
                if (!StandingReady(a)) { IdleSince.Remove(a); if (a.ActiveTask is Ascent.AI.TaskMove mv) { if (OurSteps.Contains(mv)) ArrivedFromMove.Remove(a); else ArrivedFromMove.Add(a); } continue; }
                // Only the first ready tick sets the idle start; later ticks keep it.
                if (!IdleSince.ContainsKey(a)) IdleSince[a] = clock;
                // Passing faceReach true widens the reach by 4 tiles beyond what Decide uses, so
                // pawns may turn toward contacts they would not step for.
                var pick = PickContact(a, clock, faceReach: true);
                if (pick.Enemy is { } enemy)
                {
                    // Only her own sightings of kind Lost count, once per pair until that pair is
                    // cleared.
                    if (pick.Own && pick.Kind == SightRules.Kind.Lost && LostLogged.Add((a, enemy)))
                    {
                        var hit = default(Vector3);
                        // An exception leaves still as false, so the pair counts as Lost.
                        bool still = false; try { still = LineOfSight.IsVisibleTo(a, enemy, map, ref hit, true); } catch { }
                        if (still) OutOfReach++; else Lost++;
                        // Only the first 100 losses are logged.
                        if (!still && Lost <= 100) CombatCoreMod.Log(
                            $"Sightings: {a.ShortNameOrLabel} ({CombatCoreMod.TrainingOf(a).Tier}) lost sight of {enemy.ShortNameOrLabel} — keeps its weapon on the spot, {Dist(a.PositionWorld, pick.Spot):0} m");
                    }
                    // Only a turn reported as made by TurnToward counts as a facing.
                    if (Flank.TurnToward(a, pick.Spot, 3))
                    {
                        if (pick.Own) FaceOwn++;
                        else { FaceShared++; if (FaceShared <= 60) CombatCoreMod.Log(
                            $"Sightings: {a.ShortNameOrLabel} turns to {enemy.ShortNameOrLabel}, {(pick.Kind == SightRules.Kind.Live ? "seen" : "last seen")} by {(pick.By as Agent)?.ShortNameOrLabel ?? "?"} — {Dist(a.PositionWorld, pick.Spot):0} m"); }
                    }
                }
            }
        }
        catch (Exception ex) { CombatCoreMod.Log("sightings tick failed: " + ex.Message); }
    }

    /// <summary>
    /// What being ready takes, one truth for the tick and the decide.
    /// </summary>
    private static bool StandingReady(Agent a) => NotReady(a) == null;

    /// <summary>
    /// The first failing check wins, and its text becomes the WhyNot key in Decide, so reordering
    /// the checks changes the reported reasons.
    /// </summary>
    private static string? NotReady(Agent a)
    {
        if (a.Combat == null) return "no combat";
        // A group member need not be drafted; anyone else must be.
        bool standingGrid = a.Group != null;
        if (!standingGrid && !a.Combat.IsDrafted) return "not drafted";
        // Idle means TaskCombatIdle, or TaskWatch for a group member.
        if (standingGrid
            ? a.ActiveTask is not Ascent.AI.TaskCombatIdle && a.ActiveTask is not Ascent.AI.TaskWatch
            : a.ActiveTask is not Ascent.AI.TaskCombatIdle)
            return (standingGrid ? "npc busy: " : "busy: ") + (a.ActiveTask?.GetType().Name ?? "no task");
        if (standingGrid && Wounded.HoldsBack(a)) return "held back wounded";
        if (a.Combat.AttackTarget != null) return "has an ordered target";
        if (a.Combat.HasOverwatchTarget && !Overwatch.IsOurs(a)) return "on overwatch";
        if (Peek.IsUp(a)) return "peeking";
        // Errors while reading the weapon are ignored; the Ammo checks still run afterwards.
        try { if (a.Inventory?.PrimaryWeapon?.RequiresReload == true) return "reloading"; } catch { }
        if (Ammo.Reloading(a)) return "reloading";
        if (Ammo.IsDry(a)) return "out of rounds";
        if (!SightRules.Uses(CombatCoreMod.TrainingOf(a).Tier)) return "a Recruit";
        return null;
    }

    /// <summary>
    /// Why a pawn would not act on a sighting, or null when it would.
    /// </summary>
    internal static string? NotReadyFor(Agent a) => Off ? "sightings off" : NotReady(a);

    /// <summary>The contact the pawn's board holds for her, within range plus the facing margin.</summary>
    internal static bool ContactFor(Agent a, out Agent? enemy, out Vector3 spot)
    {
        // Facing reach is used here, the same as in FrameTick.
        var pick = PickContact(a, Game.Now() / 100.0, faceReach: true);
        enemy = pick.Enemy;
        spot = pick.Spot;
        return enemy != null;
    }

    /// <summary>
    /// Own sightings always outrank shared ones, because rank is the age for own and 1000 plus the
    /// age for shared. For example, an own sighting 8 s old ranks 8 and a shared one 0.5 s old
    /// ranks 1000.5, so the own one wins. On a tie the earlier entry stays. With no weapon range or
    /// no qualifying sighting, the default Contact has a null Enemy.
    /// </summary>
    private static Contact PickContact(Agent a, double clock, bool faceReach)
    {
        var board = Flank.BoardOf(a);
        float range = RangeOf(a);
        if (range <= 0f) return default;
        // For example, a range of 20 gives a reach of 22 tiles for Decide and 26 for facing.
        double drift = range + 2 + (faceReach ? 4 : 0);
        var best = default(Contact);
        double bestRank = double.MaxValue;
        foreach (var known in board.Sightings)
        {
            if (known.Enemy is not Agent e || e.IsDeadOrDowned) continue;
            double age = clock - known.SeenAt;
            bool own = known.SeenBy == a || (LastTarget.TryGetValue(a, out var t) && t == e);
            // The distance to the reporter is infinite when the reporter is not a live agent.
            // SightRules.Read classifies each sighting from its age, ownership and reporter
            // distance, and a result of None is skipped.
            double who = known.SeenBy is Agent b && !b.IsDeadOrDowned
                ? Dist(a.PositionWorld, b.PositionWorld) : double.PositiveInfinity;
            var kind = SightRules.Read(age, own, who);
            if (kind == SightRules.Kind.None) continue;
            var spot = new Godot.Vector3((float)known.X, (float)known.Y, (float)known.Z);
            // Spots too far from her are not her fight.
            if (TilesBetween(a.PositionWorld, spot) > drift) continue;
            double rank = (own ? 0 : 1000) + age;
            if (rank < bestRank)
            {
                bestRank = rank;
                best = new Contact
                {
                    Enemy = e, Spot = spot, Kind = kind,
                    Own = own, By = known.SeenBy, Age = age,
                };
            }
        }
        return best;
    }

    /// <summary>The decision: an Ascent TaskMove to a tile chosen here, or null.</summary>
    internal static object? Decide(object pawn)
    {
        // The first checks return without recording a reason; reasons are tallied only from inside
        // the try block.
        if (Off || pawn is not Agent a) return null;
        if (FireDiscipline.Holding(a)) return null;
        if (CoverDowned.Has(a) || CombatMedic.Has(a) || Drag.Has(a)) return null;
        try
        {
            if (a.Combat == null) return null;
            if (Wounded.HoldsBack(a)) { Why("fell back wounded"); return null; }
            if (a.Attack != null && a.Attack.IsAttacking && !a.Attack.IsFinished) { Why("shooting"); return null; }
            if (NotReady(a) is var why && why != null) { Why(why); return null; }
            if (SeekCover.IsBehindCover(a)) { Why("in cover: Peek's call"); return null; }
            double clock = Game.Now() / 100.0;
            // An entry exists only after FrameTick has seen her ready.
            if (!IdleSince.TryGetValue(a, out var since)) { Why("not idle yet"); return null; }
            var pick = PickContact(a, clock, faceReach: false);
            if (pick.Enemy == null) { Why("nothing on the board in reach"); return null; }
            // This is infinite when she has never stepped for this enemy.
            double unseen = SteppedAt.TryGetValue((a, pick.Enemy), out var prior)
                ? clock - prior : double.PositiveInfinity;
            // How long she has been idle, and since the last step for this enemy.
            if (!SightRules.Steps(clock - since, unseen, ArrivedFromMove.Contains(a)))
            { Why(unseen < SightRules.RetryS ? "stepped for it already"
                  : ArrivedFromMove.Contains(a) ? "put there by a move: watching longer"
                  : "waiting for it to show"); return null; }
            // The step time is recorded before the tile search, so a search that finds nothing
            // still counts as a step for retry timing.
            SteppedAt[(a, pick.Enemy)] = clock;
            // A NaN MaxFromSlot means the placement does not tether her to her slot.
            var p = Fight.PlacementOf(a);
            // The squad is every other living agent of her faction on this map.
            var squad = a.Map.GetSpawnedEntities<Agent>()
                .Where(x => x != a && !x.IsDeadOrDowned && x.Faction == a.Faction).ToList();
            var tile = a.PositionWorld.ToMapSpace();
            var posture = a.Posture?.GetCurrentPosture() ?? PostureTypeOf.Standing;
            var enemyPos = new Pos(pick.Spot.X, pick.Spot.Y, pick.Spot.Z);
            float range = RangeOf(a);
            // Candidate tiles are sorted nearest first by squared offset, for example (1,0) scores
            // 1, (1,1) scores 2 and (2,0) scores 4. The first tile to pass every check is chosen.
            foreach (var t in Ring(tile).OrderBy(t =>
                {
                    int dx = t.X - tile.X, dz = t.Z - tile.Z;
                    return dx * dx + dz * dz;
                }))
            {
                var w = t.ToWorldSpace();
                var tp = new Pos(w.X, w.Y, w.Z);
                // Squared distances are compared on both sides, so no square root is needed.
                if (!double.IsNaN(p.MaxFromSlot) && tp.PlanarDistanceSq(p.Slot) > p.MaxFromSlot * p.MaxFromSlot) continue;
                // The new tile must keep the spot within her weapon range in tiles.
                if (TilesBetween(w, pick.Spot) > range) continue;
                // A tile within 0.8 of any squadmate is rejected.
                if (squad.Any(m => Fight.PosOf(m).PlanarDistanceSq(tp) < 0.8 * 0.8)) continue;
                // A tile is also skipped when FireLane.Blocks reports any squadmate against the
                // line from it to the spot.
                if (squad.Any(m => FireLane.Blocks(tp, enemyPos, Fight.PosOf(m)))) continue;
                if (!SpotInView(a, pick.Enemy, w, pick.Spot, posture)) continue;
                if (!a.PathFinder.IsPathReachable(w, default(Ascent.Maps.Pathfinder.PathEndBehavior))) continue;

                var step = new Ascent.AI.TaskMove(a, w, false, false);
                // The move is built and then must report that it can complete before it is
                // returned.
                if (!step.CanComplete()) continue;

                Steps++;
                if (!pick.Own) StepsShared++;
                StepClock[a] = clock;
                const int ourStepsMax = 300;
                // Past 300 entries the set is emptied. A step issued before that then looks like a
                // foreign move to FrameTick.
                if (OurSteps.Count > ourStepsMax) OurSteps.Clear();
                OurSteps.Add(step);
                ArrivedFromMove.Remove(a);
                if (Steps <= 100) CombatCoreMod.Log(
                    $"Sightings: {a.ShortNameOrLabel} steps {Math.Sqrt(Fight.PosOf(a).PlanarDistanceSq(tp)):0.0} tiles to see where {pick.Enemy.ShortNameOrLabel} was {(pick.Kind == SightRules.Kind.Live ? "seen" : "last seen")} {pick.Age:0}s ago ({(pick.Own ? "its own sighting" : "reported by " + ((pick.By as Agent)?.ShortNameOrLabel ?? "?"))}), {clock - since:0.0}s with nothing to shoot");
                return step;
            }
            // This is reached only when no tile in the ring passes every check.
            NoStep++;
            Why("no tile in a step sees the spot");
        }
        catch (Exception ex) { CombatCoreMod.Log("sightings decide failed: " + ex.Message); }
        return null;
    }

    /// <summary>
    /// Called when a shot is fired: counts a shot that comes within 20 s of a
    /// step <see cref="Decide"/> ordered for the same shooter.
    /// </summary>
    internal static void Launched(Agent? shooter)
    {
        // Each step is matched to at most one shot. The entry is removed even when that shot comes
        // too late to count.
        if (shooter == null || !StepClock.TryGetValue(shooter, out var at)) return;
        StepClock.Remove(shooter);
        double seconds = Game.Now() / 100.0 - at;
        const double check = 20.0;
        if (seconds > check) return;
        FiredAfterStep++;
        if (FiredAfterStep <= 100) CombatCoreMod.Log(
            $"Sightings: {shooter.ShortNameOrLabel} fires again, {seconds:0.0}s after the step");
    }

    /// <summary>
    /// Whether the spot is in view from <paramref name="from"/>. Both must be on
    /// the same floor. A ray runs from the shooter's eye height in her posture
    /// to crouching height at the spot and must hit nothing. The two agents'
    /// own colliders are left out.
    /// </summary>
    internal static bool SpotInView(Agent a, Agent enemy, Vector3 from, Vector3 spot, PostureType posture)
    {
        var fromMapTile = from.ToMapSpace();
        var spotMapTile = spot.ToMapSpace();
        // The floor is compared by map-tile Y, and different floors never see each other.
        if (fromMapTile.Y != spotMapTile.Y) return false;
        var fromPos = from;
        // The eye height comes from her posture at the origin. The target height uses her own
        // crouching height, not the enemy's.
        fromPos.Y += LineOfSight.GetLoSHeightFor(a, posture);
        var toPos = spot;
        toPos.Y += LineOfSight.GetLoSHeightFor(a, PostureTypeOf.Crouching);
        var exclude = new Godot.Collections.Array<Rid>();
        exclude.AddRange(a.Renderer.ColliderRids);
        exclude.AddRange(enemy.Renderer.ColliderRids);
        var query = PhysicsRayQueryParameters3D.Create(fromPos, toPos, 5, exclude);
        query.CollideWithAreas = true;
        // IntersectRay returns an empty dictionary when nothing is hit, so a collider key means
        // the view is blocked.
        return !GameRoot.MainNode.GetWorld3D().DirectSpaceState.IntersectRay(query).ContainsKey("collider");
    }

    /// <summary>
    /// The range is 0 with no weapon, a melee weapon or an error reading the inventory, and
    /// PickContact then offers nothing.
    /// </summary>
    private static float RangeOf(Agent a)
    {
        Weapon? w = null;
        try { w = a.Inventory?.PrimaryWeapon; } catch { }
        return w != null && w.WeaponDec.IsRanged ? w.WeaponDec.Range : 0f;
    }

    /// <summary>
    /// This is a planar map-tile distance. For example, tiles (0,0,0) and (3,1,4) are 5 apart.
    /// </summary>
    private static double TilesBetween(Godot.Vector3 a, Godot.Vector3 b)
    {
        var ta = a.ToMapSpace(); var tb = b.ToMapSpace();
        ta.Y = 0; tb.Y = 0;
        return Math.Sqrt(ta.DistanceSquaredTo(tb));
    }

    /// <summary>
    /// This is a straight-line world distance that includes height, used only in log text and for
    /// the reporter distance.
    /// </summary>
    private static double Dist(Godot.Vector3 a, Godot.Vector3 b) => Math.Sqrt(a.DistanceSquaredTo(b));

    /// <summary>
    /// This yields a square of side 2·StepTiles+1 on the same Y, minus the centre. For example, a
    /// StepTiles of 2 gives 24 tiles.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<Godot.Vector3I> Ring(Godot.Vector3I c)
    {
        for (int dx = -SightRules.StepTiles; dx <= SightRules.StepTiles; dx++)
            for (int dz = -SightRules.StepTiles; dz <= SightRules.StepTiles; dz++)
                if (dx != 0 || dz != 0) yield return new Godot.Vector3I(c.X + dx, c.Y, c.Z + dz);
    }

    /// <summary>
    /// This is a single summary line of all counters plus the WhyNot tallies, or "never asked" when
    /// Decide has recorded no reason.
    /// </summary>
    internal static string Report() =>
        $"sightings{(Off ? " (OFF)" : "")}: reported {Reports} (muzzle flashes {Reveals}, struck off {Dropped}) lost {Lost} (still in view, out of reach {OutOfReach}) turned to the spot {FaceOwn} / to a mate's sighting {FaceShared} (faced {Faced}) " +
        $"steps {Steps} ({StepsShared} on a mate's report; then fired {FiredAfterStep}) no step {NoStep} [{(WhyNot.Count == 0 ? "never asked" : string.Join(", ", WhyNot.Select(kv => kv.Key + " " + kv.Value)))}]";

    /// <summary>
    /// A default Contact has a null Enemy, which callers read as no contact.
    /// </summary>
    private struct Contact
    {
        public Agent Enemy;
        public Godot.Vector3 Spot;
        public SightRules.Kind Kind;
        public bool Own;
        public object By;
        public double Age;
    }
}
