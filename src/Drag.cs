/*
 * Finds downed pawns whom nearby enemies can see, sends the nearest free friend of the same
 * faction crouched to the body, and then has him walk to a hidden tile while the body is moved
 * behind him each frame. FrameTick drives it all: every frame it moves hauled bodies and stops
 * their draggers' shots, and four times a sim second it steps each job through Step and looks for
 * new bodies in Assign. Decide is the think hook that keeps a dragger on the walk stored in his
 * job, which ToBody builds before he reaches the body and HaulMove builds after. Of (dragger to
 * job) and DraggerOf (body to dragger) are the shared state, and End is the one place that clears
 * both. Counters and the reason tallies in EndWhy and WhyNot feed Report.
 */
using Ascent.AI;
using Ascent.Engine;      // VectorExtensions.ToMapSpace / ToWorldSpace
using Ascent.Entities;
using Ascent.Maps;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Task = Ascent.AI.Task;

namespace AshCombatCore;

/// <summary>
/// Drags a downed friend out of the enemy's sight. When a downed pawn lies where a
/// nearby enemy sees him, the nearest friend of his faction who is free, able to reach
/// him and trained enough for the distance goes to him crouched, drags him behind
/// himself and leaves him on a nearby tile that no enemy can see a crouching man on.
///
/// A player's order, the friend dying, getting up or vanishing, no way to the body or
/// the tile, or a haul that runs on too long ends the drag. A file named
/// "ashcombatcore.nodrag" in the temp folder turns the drag off.
/// </summary>
internal static class Drag
{
    internal const string Id = "core.drag";
    /// <summary>
    /// Read once, when the type is initialised, so creating or deleting the file later has no
    /// effect while the program runs.
    /// </summary>
    internal static readonly bool Off = File.Exists(Path.Combine(Path.GetTempPath(), "ashcombatcore.nodrag"));

    /// <summary>
    /// One drag in progress, stored in Of under the dragger. Since and HaulSince are sim-second
    /// clock values taken from FrameTick. Follow updates Tile and Trail, and Trail gives the body's
    /// fallback spot.
    /// </summary>
    sealed class Job
    {
        public Agent Body;
        public Godot.Vector3 To;           // the hidden tile — where the body ends
        public Godot.Vector3? WalkTo;      // where he walks to, a little past the tile
        /// <summary>
        /// Sim seconds when the man was picked; Step gives up the walk to the body 25 s after this.
        /// </summary>
        public double Since;
        public double HaulSince;   // sim seconds when the body began to move
        public double DragM;       // metres from where the man lay to the tile
        public Task Move;          // whichever tasks we put him on last
        public Task Took;          // what he held before
        /// <summary>
        /// False while he walks out to the body and true from the moment he reaches it; Decide,
        /// FrameTick and Step all branch on it.
        /// </summary>
        public bool Hauling;
        public Godot.Vector3I Tile;    // the tile he stands on
        public Godot.Vector3I Trail;   // the last tile he stood on — where a dropped body goes
        /// <summary>
        /// Counts his tile changes during the haul and is reported when the drag ends.
        /// </summary>
        public int Steps;
    }

    /// <summary>
    /// Dragger to job. A man has at most one job, because Assign skips anyone who is already a key
    /// here.
    /// </summary>
    static readonly Dictionary<Agent, Job> Of = new();
    /// <summary>
    /// Kept next to Of. Dragging checks both, so an entry whose dragger has left Of counts as no
    /// drag.
    /// </summary>
    static readonly Dictionary<Agent, Agent> DraggerOf = new();   // body → the man dragging it
    /// <summary>
    /// How many drags ended for each reason passed to End.
    /// </summary>
    static readonly Dictionary<string, long> EndWhy = new();

    /// <summary>
    /// A reason not yet seen starts at 0 through GetValueOrDefault, so its first call stores 1.
    /// </summary>
    static void Why(string k) { WhyNot[k] = WhyNot.GetValueOrDefault(k) + 1; }
    static readonly Dictionary<string, long> WhyNot = new();          // a man passed over, and for what
    /// <summary>
    /// Checked on every quarter-second tick. Its text names a body and, optionally, a dragger; see
    /// Dev.
    /// </summary>
    static readonly string DevFile = Path.Combine(Path.GetTempPath(), "ashcombatcore.dragdev");

    // when a body was last tried, and whether it was last seen as in sight
    static readonly Dictionary<Agent, double> TriedAt = new();
    /// <summary>
    /// Noted holds the sight state last logged for each body, so Assign counts and logs a body only
    /// when that state changes. TriedAt makes Assign skip a body for 6 sim seconds after a try.
    /// </summary>
    static readonly Dictionary<Agent, bool> Noted = new();
    /// <summary>
    /// Starts at negative infinity so that the very first tick always runs the slow part.
    /// </summary>
    static double _lastTick = double.NegativeInfinity;

    /// <summary>
    /// Running totals read by Report; nothing here resets them.
    /// </summary>
    internal static long Exposed, LyingHidden, NoTile, WalledOff, Drags, Hauls, Saved,
                         BodySteps, HeldShots, StillSeen;

    internal static bool Has(Agent a) => !Off && a != null && Of.ContainsKey(a);
    internal static bool Dragging(Agent body) =>
        !Off && body != null && DraggerOf.TryGetValue(body, out var d) && d != null && Of.ContainsKey(d);

    /// <summary>Whether a man is hauling a body now.</summary>
    internal static bool Hauling(Agent a) => !Off && a != null && Of.TryGetValue(a, out var j) && j.Hauling;

    /// <summary>
    /// Distance on the ground plane, ignoring Y. Example: (0,5,0) to (3,0,4) gives 5.
    /// </summary>
    static double PlanarM(Godot.Vector3 p, Godot.Vector3 q)
    {
        double dx = p.X - q.X;
        double dz = p.Z - q.Z;
        return Math.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>
    /// Converts to the Pos type that DragRules.Best takes.
    /// </summary>
    static Pos P(Godot.Vector3 v) => new(v.X, v.Y, v.Z);

    /// <summary>
    /// Rounds a world point onto the map grid by converting it to map space and back, so two points
    /// in the same tile give the same result.
    /// </summary>
    static Godot.Vector3 Snap(Godot.Vector3 w) => w.ToMapSpace().ToWorldSpace();

    static string Who(Agent a) => a?.ShortNameOrLabel ?? "nobody";
    /// <summary>
    /// Colonists are the agents without a Group; everyone with a Group is handled as an NPC.
    /// </summary>
    static bool IsColonist(Agent a) => a.Group == null;
    /// <summary>
    /// True only while his active task is the exact task instance the drag last built for him.
    /// </summary>
    static bool OnMove(Agent a, Job j) => j.Move != null && a.ActiveTask == j.Move;

    /// <summary>
    /// A player's order: a colonist holding a task that is not combat idle, not the
    /// walk the drag gave him and not the task he held when he was picked.
    /// </summary>
    static bool PlayersOrder(Agent a, Job j) =>
        IsColonist(a) && a.ActiveTask is { } t
        && t is not TaskCombatIdle && !OnMove(a, j) && t != j.Took;

    /// <summary>
    /// Any exception while reading health counts as not downed, so the body is let go instead of
    /// the tick failing.
    /// </summary>
    static bool DownedNotDead(Agent d)
    {
        try { return d != null && d.IsSpawned && d.Health != null && d.Health.IsDowned && !d.Health.IsDead; }
        catch { return false; }
    }

    /// <summary>Who is close enough to matter.</summary>
    static List<Agent> Threats(Agent body) => Fight.ThreatsNear(body, 8, 40d);

    /// <summary>
    /// Someone still sees the body, or can't be told — which reads as still seen.
    /// </summary>
    static bool SeenNow(Agent body, List<Agent> threats)
    {
        // An exception counts as seen, so a body that can't be checked is still treated as
        // exposed.
        try { return Fight.SeenNow(body, threats); } catch { return true; }
    }

    /// <summary>
    /// Why this man shouldn't be picked now, or null. <paramref name="ends"/> is set
    /// when the job he is already on can't go on.
    /// </summary>
    static string NotReady(Agent a, Agent body, out bool ends)
    {
        // ends starts true, so every reason returned before the guard and medic checks ends a
        // running drag; only those two leave it false.
        ends = true;
        // Step turns the "down" reason into "went down itself".
        if (a == null || a.IsDeadOrDowned || !a.IsSpawned || a.Combat == null) return "down";
        // An undrafted colonist is never picked, and a colonist undrafted in the middle of a drag
        // ends it.
        if (IsColonist(a) && !a.Combat.IsDrafted) return "not drafted";
        // A group that is leaving doesn't stop for a body.
        if (!IsColonist(a) && Raids.Leaving(a)) return "its group is leaving";
        if (Surrender.Out(a)) return "surrendered";
        if (Wounded.HoldsBack(a)) return "held back wounded or routing";
        // Nobody walks out of a melee he is in.
        if (MeleeBreak.Has(a)) return "in a melee";
        // Both directions of a withdrawal return a reason; only the wording differs.
        if (Withdrawal.Has(a)) return Withdrawal.InAdvance(a) ? "advancing (a charge or a bound forward)" : "withdrawing";
        // Holding fire for an ambush: he stays put.
        if (FireDiscipline.Holding(a)) return "holding fire (an ambush stays put)";
        if (Pursuit.Has(a)) return "chasing";
        // Only the Pinned level blocks him; lighter suppression does not.
        if (Fight.LevelOf(a) == SuppressionLevel.Pinned) return "pinned";
        ends = false;
        // Guarding or mending another friend keeps him from being picked, but doesn't end a drag.
        if (CoverDowned.Has(a) && CoverDowned.FriendOf(a) != body) return "guarding another friend";
        if (CombatMedic.Has(a) && CombatMedic.PatientOf(a) != body) return "a medic at work";
        return null;
    }

    // --- the think hook --------------------------------------------------------

    internal static object Decide(object pawn)
    {
        // Anything that is not an Agent with a job returns null, which leaves the choice to the
        // game.
        if (Off || pawn is not Agent a || !Of.TryGetValue(a, out var j)) return null;
        try
        {
            var held = a.ActiveTask;
            // He stays on the walk he already has rather than getting a new task built on every
            // think.
            if (OnMove(a, j)) return j.Move;
            // A colonist under another order is left alone here; Step ends his job on its next
            // tick.
            if (PlayersOrder(a, j))
            {
                Why("C busy: " + held.GetType().Name);
                return null;
            }

            // Which walk he gets depends on the phase: out to the body, or the haul to the tile.
            var walk = j.Hauling ? HaulMove(a, j) : ToBody(a, j);
            if (walk != null) return walk;

            // When no walk could be built, a colonist goes back to the game's choice and an NPC is
            // kept on the posture's task, or on his current one if the posture already holds him.
            if (IsColonist(a)) return null;
            if (NpcPosture.IsHeld(a)) return held;
            return NpcPosture.HoldTask(a);
        }
        catch (Exception ex) { CombatCoreMod.Log("drag decide failed: " + ex.Message); return null; }
    }

    /// <summary>A walk to where the body lies.</summary>
    static Task ToBody(Agent a, Job j)
    {
        // A metre from the body towards the hidden tile, or a tile around that point
        // if that one can't be reached.
        var body = j.Body.PositionWorld;
        // Example: body at (0,0,0) and tile at (3,0,4) give dist 5, so far is (0.6,0,0.8), one
        // metre towards the tile.
        double dx = j.To.X - body.X;
        double dz = j.To.Z - body.Z;
        var dist = Math.Sqrt(dx * dx + dz * dz);
        // When the tile lies on the body, far is the body itself.
        var far = dist < 1e-6 ? body : new Godot.Vector3((float)(body.X + dx / dist), body.Y, (float)(body.Z + dz / dist));

        Godot.Vector3? near = null;
        // Ring 0 is the point itself. Ring 1 is the eight spots one metre off, straight sides
        // first and diagonals after.
        foreach (var push in new[] { 0, 1 })
        {
            foreach (var (sx, sz) in push == 0 ? new[] { (0, 0) } : new[] { (push, 0), (-push, 0), (0, push), (0, -push), (push, push), (-push, -push), (push, -push), (-push, push) })
            {
                var w = Snap(new Godot.Vector3(far.X + sx, far.Y, far.Z + sz));
                // Only spots 0.5 to 1.6 m from the body count, so he ends up beside it rather than
                // on it or far from it.
                if (PlanarM(w, body) is > 1.6 or < 0.5) continue;
                // A pathfinding error only skips that spot.
                try { if (a.PathFinder.IsPathReachable(w, Pathfinder.PathEndBehavior.Adjacent)) { near = w; break; } }
                catch { }
            }
            if (near != null) break;
        }
        if (near == null) { Why("no way to the body"); return null; }

        var t = new TaskMove(a, near.Value, false, false);
        // The task is checked as well; either failure records the same reason.
        if (!t.CanComplete()) { Why("no way to the body"); return null; }

        // He goes crouched.
        a.Combat.DesiredPosture = PostureTypeOf.Crouching;

        // Stored so that OnMove and Decide recognise this walk as the drag's own.
        j.Move = t;
        return t;
    }

    /// <summary>
    /// The walk that hauls the body: to a point a little past the hidden tile, so the
    /// body behind him ends on it, or to the tile itself when no such point can be walked.
    /// </summary>
    static Task HaulMove(Agent a, Job j)
    {
        // Picked once: a point 1.2 m past the tile, straight on or turned up to 90°,
        // that has a short way to it from the tile.
        if (!j.WalkTo.HasValue)
        {
            // The default is the tile itself. It stays when the body already lies on the tile or
            // no point passes the test below.
            j.WalkTo = j.To;
            var b0 = j.Body.PositionWorld;
            double ax = j.To.X - b0.X;
            double az = j.To.Z - b0.Z;
            var len = Math.Sqrt(ax * ax + az * az);
            if (len > 1e-3)
            {
                // The angles are tried in this order, so straight on wins whenever it works.
                foreach (var deg in new[] { 0, 45, -45, 90, -90 })
                {
                    var rad = deg * Math.PI / 180;
                    // Rotates the body-to-tile direction in the X/Z plane and divides by len to
                    // get a unit vector. Example at 0°: body (0,0,0) and tile (3,0,4) give
                    // u=(0.6,0.8), so the point is (3.72,0,4.96) before snapping.
                    var ux = (ax * Math.Cos(rad) - az * Math.Sin(rad)) / len;
                    var uz = (ax * Math.Sin(rad) + az * Math.Cos(rad)) / len;
                    var w = Snap(new Godot.Vector3((float)(j.To.X + ux * 1.2), j.To.Y, (float)(j.To.Z + uz * 1.2)));
                    // Snapping can pull the point back onto the tile or next to it; those points
                    // are skipped.
                    if (PlanarM(w, j.To) < 0.8) continue;
                    // The 4-tile limit keeps the walk past the tile close to the tile.
                    try { if (ShortWalk(a, j.To, w, 4)) { j.WalkTo = w; break; } }
                    catch { }
                }
            }
            // Logged once per job, since WalkTo stays set from here on.
            CombatCoreMod.Log($"Drag: {Who(a)} walks {PlanarM(j.WalkTo.Value, j.To):0.0} m past the tile");
        }

        // A new task is built on every call; only the target point is kept in the job.
        var t = new TaskMove(a, j.WalkTo.Value, true, false);
        // If that spot turns out to be unreachable, fall back to the tile itself.
        if (!t.CanComplete() && j.WalkTo != j.To)
        {
            j.WalkTo = j.To;
            t = new TaskMove(a, j.To, true, false);
        }
        // A null here ends the job when Step asked for it; in Decide it only means no walk this
        // time.
        if (!t.CanComplete()) { Why("no way to the tile"); return null; }

        // Crouching is asked for again with every new walk.
        a.Combat.DesiredPosture = PostureTypeOf.Crouching;
        j.Move = t;
        return t;
    }

    // --- the body moving with its dragger --------------------------------------

    /// <summary>
    /// Each frame the hauled bodies follow their draggers; four times a sim second the
    /// drags are stepped and new ones assigned.
    /// </summary>
    internal static void FrameTick()
    {
        if (Off) return;
        try
        {
            // With no active map nothing happens this frame, not even the bodies following.
            var map = Ascent.Worlds.World.Active?.ActiveMap;
            if (map == null) return;

            // Of is iterated directly, so nothing in this loop may add or remove jobs; Follow only
            // changes job fields.
            foreach (var pair in Of)
            {
                var a = pair.Key;
                var j = pair.Value;
                // A dragger who went down is skipped here and left for Step to end.
                if (a == null || a.IsDeadOrDowned || !j.Hauling) continue;

                Follow(a, j);
                // No shooting while he hauls.
                if (a.Attack is { IsAttacking: true, IsFinished: false }) { a.Attack.AbortAttack(); HeldShots++; }
            }

            // Sim seconds.
            var clock = Game.Now() / 100d;
            // Runs at most once per 0.25 sim seconds. Example: last tick at 10.0, so 10.2 returns
            // and 10.3 runs. A clock that went backwards runs at once and resets the gate.
            if (clock - _lastTick < 0.25 && clock >= _lastTick) return;
            _lastTick = clock;

            if (DevFiles.Exists(DevFile)) Dev(map, clock);

            // Iterates over a copy because Step can call End, which removes entries from Of.
            foreach (var pair in Of.ToList()) Step(pair.Key, pair.Value, clock);

            // New bodies are matched after the running jobs are stepped. A body whose drag just
            // ended is skipped for 6 s, unless it reached cover.
            Assign(map, clock, null, null);
        }
        catch (Exception ex) { CombatCoreMod.Log("drag tick failed: " + ex.Message); }
    }

    static void Follow(Agent a, Job j)
    {
        // A body that died or got up stays where it is, and Step ends the job on its next tick.
        if (!DownedNotDead(j.Body)) return;

        var from = a.PositionWorld;
        var body = j.Body.PositionWorld;
        var tile = from.ToMapSpace();
        double dx = from.X - body.X;
        double dz = from.Z - body.Z;
        var dist = Math.Sqrt(dx * dx + dz * dz);
        // Trail becomes the tile he just left, and each change of tile counts as one step.
        if (tile != j.Tile) { j.Trail = j.Tile; j.Tile = tile; j.Steps++; }

        // The body is kept 0.9 m behind him; closer than that it stays where it is.
        if (dist <= DragRules.RopeM) return;
        // Example: him at (2,0,0) and the body at (0,0,0) give dist 2, so the body goes to
        // (1.1,0,0), 0.9 m behind him on the line between them, at his height.
        var p = new Godot.Vector3((float)(from.X - dx / dist * DragRules.RopeM), from.Y, (float)(from.Z - dz / dist * DragRules.RopeM));

        // Never through a wall: where that spot can't be walked, the body goes to the
        // last tile he stood on.
        if (!Walkable(a.Map, p.ToMapSpace())) p = j.Trail.ToWorldSpace();
        // BodySteps counts only the moves that didn't throw.
        try { j.Body.MoveTo(p); BodySteps++; }
        catch { }                 // some pawns refuse a forced move; they stay put
    }

    // A way from one point to the other exists, ends on a walkable tile and is at most
    // maxTiles long.
    static bool ShortWalk(Agent a, Godot.Vector3 from, Godot.Vector3 to, int maxTiles)
    {
        var f = from.ToMapSpace();
        var t = to.ToMapSpace();
        // An impassable target fails before any path is sought.
        if (!Walkable(a.Map, t)) return false;
        var tiles = a.Map.Pathfinder.GetFullPath(f, t, Pathfinder.PathEndBehavior.Adjacent, a).pathMapSpace;
        // Counted in tiles of the returned path, so with maxTiles 4 a path of 5 tiles fails, and
        // so does an empty or missing one.
        return tiles != null && tiles.Count > 0 && tiles.Count <= maxTiles;
    }

    // Read off the map's traversable-type layer.
    static bool Walkable(Ascent.Maps.Map map, Godot.Vector3I t)
    {
        try
        {
            var layer = map.MapDataCache.GetTraversableTileTypeLayer();
            // Every type except Impassable counts as walkable.
            return layer.GetData(t, (Ascent.Maps.TraversableTypeDec)null)
                != Ascent.Maps.TraversableTypeDecOf.Impassable;
        }
        catch { return false; }
    }

    /// <summary>
    /// only and by come from Dev. In the normal tick both are null, and every spawned agent is
    /// checked as a possible body.
    /// </summary>
    static void Assign(Ascent.Maps.Map map, double clock, Agent only, Agent by)
    {
        var all = map.GetSpawnedEntities<Agent>().ToList();
        foreach (var d in (only == null ? (IEnumerable<Agent>)all : new[] { only }))
        {
            // Skips bodies that aren't downed, have no faction or are already being dragged.
            if (!DownedNotDead(d) || d.Faction == null || Dragging(d)) continue;
            // Only the normal pass waits for the medic and keeps the retry delay; a dev run skips
            // both.
            if (only == null && CombatMedic.BeingTreated(d)) { Why("being treated — the bleeding first"); continue; }
            // A body tried less than 6 s ago is skipped; a clock behind the stored time does not
            // skip it.
            if (only == null && TriedAt.TryGetValue(d, out var tried) && clock - tried < DragRules.RetryS && clock >= tried) continue;

            var threats = Threats(d);
            // No threat near the body means there is nothing to hide from.
            if (threats.Count == 0) { if (only != null) CombatCoreMod.Log("Drag (dev): no enemy near " + Who(d)); continue; }

            // A body no enemy sees stays where it is.
            var seen = SeenNow(d, threats);

            // Logs and counts a body only the first time it is seen, or when its sight state
            // flips.
            if (!Noted.TryGetValue(d, out var was) || was != seen)
            {
                Noted[d] = seen;
                if (seen) Exposed++; else LyingHidden++;
                // The number of enemies with a line of sight is worked out only for this log line;
                // an error counts as no sight.
                CombatCoreMod.Log($"Drag: {Who(d)} ({Game.SideOf(d)}) down {PlanarM(threats[0].PositionWorld, d.PositionWorld):0} m from {Who(threats[0])} — {(seen ? $"in sight of {threats.Count(e => { var sightAt = default(Godot.Vector3); try { return LineOfSight.IsVisibleTo(e, d, d.Map, ref sightAt, false); } catch { return false; } })} of {threats.Count} enemies" : "out of every enemy's sight: stays where it is")}");
            }
            // A dev run goes on even when the body is hidden.
            if (!seen && only == null) continue;

            // The first threat in the list is the one the tile is judged against and the one named
            // in the logs.
            var fromThreat = threats[0];

            // the man nearest it, close to it, and free to go
            Agent taken = by;
            // A dragger given by Dev is taken as he is, with none of the checks below.
            var takenM = by != null ? PlanarM(by.PositionWorld, d.PositionWorld) : double.MaxValue;
            var takenTier = by != null ? CombatCoreMod.TrainingOf(by).Tier : TrainingTier.Trained;

            if (by == null)
            {
                foreach (var e in all)
                {
                    // A friend of his, standing, not dragging already, within 15 m and
                    // nearer than the best so far.
                    if (e == d || e.Faction != d.Faction || e.IsDeadOrDowned || Of.ContainsKey(e)) continue;
                    var em = PlanarM(e.PositionWorld, d.PositionWorld);
                    // The best distance shrinks as men are taken, so the result is the nearest man
                    // who passes every check; on a tie the first one stays.
                    if (em > DragRules.VeteranReachM || em >= takenM) continue;
                    if (NotReady(e, d, out var busy) is var bad && bad != null)
                    {
                        Why((IsColonist(e) ? "C " : "N ") + bad);
                        continue;
                    }
                    // A colonist on any task other than combat idle is passed over, unless he is
                    // guarding or a medic, since NotReady already allowed those only for this
                    // body.
                    if (IsColonist(e) && e.ActiveTask != null && e.ActiveTask is not TaskCombatIdle
                        && !CoverDowned.Has(e) && !CombatMedic.Has(e)) { Why("C busy: " + e.ActiveTask.GetType().Name); continue; }

                    var tier = CombatCoreMod.TrainingOf(e).Tier;
                    // DragRules.Answers decides from training tier and distance.
                    if (!DragRules.Answers(tier, em)) { Why(tier == TrainingTier.Recruit ? "a Recruit" : "too far for its training"); continue; }

                    // The hidden tiles themselves are sought below, from where the picked
                    // man stands. Here a man merely has to be able to reach the body.
                    bool reaches;
                    // This test uses a different end behaviour from the Adjacent one in ToBody, so
                    // the two tests need not agree.
                    try { reaches = e.PathFinder.IsPathReachable(d.PositionWorld, Pathfinder.PathEndBehavior.GetNextToTargetDestroysWalls); }
                    catch { reaches = false; }
                    if (!reaches) { Why("no way to the body"); continue; }
                    taken = e; takenM = em; takenTier = tier;
                }
            }
            // When nobody is free, the body waits 6 s before the next try.
            if (taken == null) { TriedAt[d] = clock; continue; }

            // Tiles near the body that none of these enemies sees a crouching man on.
            var candidates = Fight.CoverCandidatesNear(taken, threats, DragRules.SearchTiles, d.PositionWorld);
            // Only tiles marked as hiding a crouching man are kept.
            var tiles = candidates.Where(c => c.HiddenCrouched).Select(c => c.At).ToList();

            // The best of them with a short way to it from the body; a tile without one
            // is dropped, four tries at most.
            int pick = -1;
            for (var attempt = 0; attempt < 4; attempt++)
            {
                // Best returns an index into tiles, or a negative value when none is left.
                pick = DragRules.Best(P(d.PositionWorld), P(fromThreat.PositionWorld), true, tiles);
                if (pick < 0) break;
                var p = Snap(new Godot.Vector3((float)tiles[pick].X, (float)tiles[pick].Y, (float)tiles[pick].Z));

                bool ok;
                // The limit is the straight-line metres, truncated, plus 4 tiles. Example: a tile
                // 3.7 m off allows 7.
                try { ok = ShortWalk(taken, d.PositionWorld, p, (int)PlanarM(d.PositionWorld, p) + 4); }
                catch { ok = false; }
                if (ok) break;
                // The tile is removed so that the next call picks another one; WalledOff counts
                // each tile dropped this way.
                tiles.RemoveAt(pick);
                pick = -1;
                WalledOff++;
            }
            if (pick < 0)
            {
                NoTile++;
                TriedAt[d] = clock;
                // Only the first 20 failures are logged, except in dev runs.
                if (NoTile <= 20 || only != null) CombatCoreMod.Log($"Drag: {Who(d)} ({Game.SideOf(d)}) lies in {Who(fromThreat)}'s sight — no hidden tile within {DragRules.MaxDragM:0} m ({tiles.Count} tile(s) round it hide a crouching man, {candidates.Count} a man lying flat)");
                continue;
            }
            var best = Snap(new Godot.Vector3((float)tiles[pick].X, (float)tiles[pick].Y, (float)tiles[pick].Z));

            bool canReach;
            // The dragger must be able to reach the tile as well as the body.
            try { canReach = taken.PathFinder.IsPathReachable(best, Pathfinder.PathEndBehavior.Adjacent); }
            catch { canReach = false; }
            if (!canReach) { Why("no way to the tile"); TriedAt[d] = clock; continue; }

            // Off every other care first: a guard on the body and the medic's patient.
            if (CoverDowned.Has(taken)) CoverDowned.Release(taken, "drags them to cover");
            // Any medic's claim on this body is released too.
            CombatMedic.ReleasePatient(d, "the patient is dragged to cover");

            // Took stores his task unless it is combat idle, so PlayersOrder won't take it for a
            // new order.
            var job = new Job
            {
                Body = d, To = best, Since = clock,
                DragM = PlanarM(d.PositionWorld, best),
                Took = taken.ActiveTask is TaskCombatIdle ? null : taken.ActiveTask,
            };
            // Both maps are set together, and End removes both.
            Of[taken] = job;
            DraggerOf[d] = taken;
            DragAnim.Watch(taken, false);
            Drags++;
            CombatCoreMod.Log($"Drag: {Who(taken)} ({takenTier}, {Game.SideOf(taken)}) goes to drag {Who(d)}, down {takenM:0} m away in {Who(fromThreat)}'s sight ({PlanarM(fromThreat.PositionWorld, d.PositionWorld):0} m), to a hidden tile {job.DragM:0.0} m off{(only != null ? " (dev)" : "")}");

            var t = ToBody(taken, job);
            // Without a first walk the job ends at once, which also starts the body's retry delay.
            // A man who already held a task is forced to refresh so that he takes the walk now.
            if (t == null) End(taken, job, "no way to the body", clock);
            else Hand(taken, t, job.Took != null);
        }
    }

    /// <summary>
    /// The end checks run in a fixed order: the body, then the dragger's readiness, then a player's
    /// order, and only after that the walk or haul phase.
    /// </summary>
    static void Step(Agent a, Job j, double clock)
    {
        var body = j.Body;
        bool deadNow = false;
        // An error while reading leaves deadNow false.
        try { deadNow = body != null && body.Health != null && body.Health.IsDead; } catch { }
        if (deadNow || body == null || !body.IsSpawned) { End(a, j, deadNow ? "the friend died" : "the friend is gone", clock); return; }
        if (!body.Health.IsDowned) { End(a, j, "the friend is back up", clock); return; }

        var why = NotReady(a, body, out var ends);
        // Guarding or mending another friend doesn't end the job, because NotReady leaves ends
        // false for those.
        if (why != null && ends) { End(a, j, why == "down" ? "went down itself" : why, clock); return; }

        // True while he is still on the drag's own walk, not when he has arrived.
        var onWalk = OnMove(a, j);
        if (PlayersOrder(a, j)) { End(a, j, "the player's order", clock); return; }

        // Walking out to the body.
        if (!j.Hauling)
        {
            // Gives up 25 sim seconds after he was picked.
            if (clock - j.Since > DragRules.ToBodyS) { End(a, j, "couldn't get to the body", clock); return; }

            // He must be within 1.1 m while still on the walk, and within 1.8 m once that walk has
            // ended or been replaced.
            if (PlanarM(a.PositionWorld, body.PositionWorld) <= (onWalk ? 1.1 : 1.8))
            {
                j.Hauling = true;
                j.HaulSince = clock;
                DragAnim.Begin(a, body);
                // Tile and Trail start at his tile, so Follow's fallback is always a tile he stood
                // on.
                j.Tile = j.Trail = a.PositionWorld.ToMapSpace();
                Hauls++;
                // The old walk is cleared so that the haul walk replaces it.
                if (onWalk) { try { a.Tasks.Clear(); } catch { } }

                var t = HaulMove(a, j);
                if (t == null) { End(a, j, "no way to the tile", clock); return; }
                Hand(a, t, force: true);
                return;
            }

            if (!onWalk)
            {
                // The walk is rebuilt only once he is off it, and then from the body's current
                // position.
                var t = ToBody(a, j);                   // the body may have moved under him
                if (t != null) Hand(a, t);
            }
            return;
        }

        // True when he walks to a point past the tile instead of to the tile itself.
        var pastTheTile = j.WalkTo is { } wt && wt != j.To;
        // With the extra stretch, he is done when the body is within 0.5 m of the tile, or when
        // his walk has started but is no longer active and he is within 1.6 m of its end.
        // Otherwise he is done within 0.9 m of the tile, or under the same condition at 1.6 m.
        var arrived = pastTheTile
            ? PlanarM(body.PositionWorld, j.To) <= 0.5 || (!onWalk && j.Move is { HasStarted: true } && PlanarM(a.PositionWorld, j.WalkTo.Value) <= 1.6)
            : PlanarM(a.PositionWorld, j.To) <= 0.9 || (!onWalk && j.Move is { HasStarted: true } && PlanarM(a.PositionWorld, j.To) <= 1.6);
        if (arrived)
        {
            // Arrived: the body is put on the hidden tile.
            try { body.MoveTo(j.To); BodySteps++; } catch { }

            // Sight is checked again after the body is placed. The drag counts as saved either
            // way, and StillSeen counts those still seen.
            var seen = SeenNow(body, Threats(body));
            if (seen) StillSeen++;
            Saved++;
            // End compares against the exact text "in cover" to decide whether to skip the retry
            // delay.
            End(a, j, seen ? "in the tile picked — an enemy still sees it" : "in cover",
                clock, $"{j.DragM:0.0} m in {clock - j.HaulSince:0}s, {j.Steps} step(s)");
            return;
        }

        // A haul that runs on too long is given up.
        if (DragRules.Stuck(j.DragM, clock - j.HaulSince))
        {
            End(a, j, "took too long — let go", clock);
            return;
        }
        // The haul walk is rebuilt only when he is off it.
        if (!onWalk) { var t = HaulMove(a, j); if (t != null) Hand(a, t); }
    }

    static void End(Agent a, Job j, string why, double clock, string detail = null)
    {
        Of.Remove(a);
        DragAnim.End(a);
        // DraggerOf is cleared only when it still points at this man.
        if (j.Body != null && DraggerOf.TryGetValue(j.Body, out var d) && d == a) DraggerOf.Remove(j.Body);
        // Not tried again at once unless the man got there.
        if (j.Body != null && why != "in cover") TriedAt[j.Body] = clock;
        EndWhy[why] = EndWhy.GetValueOrDefault(why) + 1;
        CombatCoreMod.Log($"Drag: {Who(a)} lets go of {Who(j.Body)} after {clock - j.Since:0}s: {why}{(detail != null ? " (" + detail + ")" : "")}");
        // A man who is dead or down is left alone.
        if (a != null && !a.IsDeadOrDowned)
        {
            // An NPC held by the posture gets his task refreshed; a man still on the
            // drag's walk drops it.
            if (a.Group != null && NpcPosture.IsHeld(a)) { try { a.RefreshActiveTask(); } catch { } }
            else if (OnMove(a, j)) { try { a.Tasks.Clear(); a.RefreshActiveTask(); } catch { } }
        }
    }

    /// <summary>Give him the task now, so he does not stand one frame on an idle.</summary>
    static void Hand(Agent a, Task t, bool force = false)
    {
        // Errors from the refresh are swallowed, and the man keeps whatever task he had.
        try
        {
            // An NPC gets the task through the handoff while his task is refreshed.
            if (a.Group != null && t != null) { NpcHandoff.Set(a, t); try { a.RefreshActiveTask(); } finally { NpcHandoff.Clear(a); } }
            else if (force || a.ActiveTask == null || a.ActiveTask is TaskCombatIdle) a.RefreshActiveTask();
        }
        catch { }
    }

    /// <summary>
    /// The file's text is "body [dragger]", matched by name without regard to case; an empty text
    /// picks the first downed pawn. The file is deleted after reading, so each request runs once.
    /// </summary>
    static void Dev(Ascent.Maps.Map map, double clock)
    {
        var arg = "";
        // A failed read leaves arg empty, which falls back to the first downed pawn.
        try { arg = File.ReadAllText(DevFile).Trim(); File.Delete(DevFile); } catch { }
        var parts = arg.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        var all = map.GetSpawnedEntities<Agent>().ToList();
        Agent Named(string n) => all.FirstOrDefault(x => string.Equals(x.ShortNameOrLabel, n, StringComparison.OrdinalIgnoreCase));
        Agent d = parts.Length > 0 ? Named(parts[0]) : all.FirstOrDefault(DownedNotDead);
        Agent by = parts.Length > 1 ? Named(parts[1]) : null;
        if (d == null || !DownedNotDead(d)) { CombatCoreMod.Log("Drag (dev): no downed pawn '" + arg + "'"); return; }
        if (parts.Length > 1 && by == null) { CombatCoreMod.Log("Drag (dev): no dragger " + parts[1]); return; }
        if (by != null && Of.ContainsKey(by)) { CombatCoreMod.Log("Drag (dev): " + Who(by) + " is already dragging"); return; }
        // Clears the retry delay so that the dev run always tries.
        TriedAt.Remove(d);
        Assign(map, clock, d, by);
        // Lists the six most frequent reasons in WhyNot, which has been building up since start,
        // not just during this run.
        if (!Dragging(d))
            CombatCoreMod.Log($"Drag (dev): nobody drags {Who(d)} [{string.Join(", ", WhyNot.OrderByDescending(kv => kv.Value).Take(6).Select(kv => kv.Key + " " + kv.Value))}]");
    }

    /// <summary>
    /// One line with every counter, the end reasons, the number of drags running now and the ten
    /// most frequent reasons a man was passed over.
    /// </summary>
    internal static string Report() =>
        $"drag to safety{(Off ? " (OFF)" : "")}: downed in a fight: in an enemy's sight {Exposed} out of sight {LyingHidden}; " +
        $"no hidden tile {NoTile} (tiles behind a wall skipped {WalledOff}) drags {Drags} hauls {Hauls} into cover {Saved} (still seen there {StillSeen}) " +
        $"body moves {BodySteps} shots held while hauling {HeldShots} " +
        $"ended [{string.Join(", ", EndWhy.Select(kv => kv.Key + " " + kv.Value))}] dragging now {Of.Count} " +
        $"[{(WhyNot.Count == 0 ? "never asked" : string.Join(", ", WhyNot.OrderByDescending(kv => kv.Value).Take(10).Select(kv => kv.Key + " " + kv.Value)))}]";
}
