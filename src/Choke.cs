/*
 * Finds narrow crossable openings on the tile grid around guard posts. While hostiles are known
 * near a post, it assigns up to two ready gunmen of that post's faction to scored spots behind
 * each opening and then picks their tasks. HoldTick fills the shared Holding table about once a
 * clock second. Decide turns an entry into a walk to the spot, a fight or a hold; Clamp feeds the
 * same spot into placement; Release and HoldTick's sweep remove entries. CanCross reads the static
 * _doors set, which Find, SpotFor and Census refill from DoorEdges before use. FrameTick and
 * Census are file-triggered probes that only log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using static Ascent.Maps.Pathfinder;
using Ascent.Worlds;
using Godot;

namespace AshCombatCore;

// Holding a chokepoint: finds narrow openings near a guard post, sends men to
// covered spots behind them, and has them fire at whatever they can hit from there.
internal static class Choke {
    /// <summary>
    /// One chokepoint crossing, from Tile one Step along Dir; ToString prints only N or W because
    /// Find emits only those two directions.
    /// </summary>
    internal sealed class Point {
        public Vector3I Tile; // the lower of the pair
        public Direction Dir;
        public int Width;     // consecutive open tiles
        public string Kind;   // door | pass | wall gap
        /// <summary>
        /// World-space midpoint of the two tiles of the pair; distances, ordering and duplicate
        /// merging all measure from here.
        /// </summary>
        public Vector3 Mid;
        public override string ToString() => $"{Kind} {Width} wide at {Tile}→{(Dir == Direction.North ? "N" : "W")}";
    }

    /// <summary>
    /// One man's assignment, stored in Holding. Move is the TaskMove that Decide issued to reach
    /// Spot. Decide, HoldTick and Release compare it by reference to tell the hold's own walk from
    /// any other task.
    /// </summary>
    private sealed class Hold {
        public Point Choke;
        public Vector3 Spot;
        public Vector3 PostCentre;
        public double Since, LastContact; // last sight near this post
        public Task Move;
    }

    internal const string Id = "core.hold_chokepoint";

    private static readonly string ProbeFile =
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ashcombatcore.chokeprobe");

    /// <summary>
    /// Keyed by map, map-space centre and radius. An entry is reused for CacheS clock units, and
    /// the whole table is cleared once it holds more than 64 keys.
    /// </summary>
    private static readonly Dictionary<(Map map, Vector3I c, int r), (double t, List<Point> res)> Cache = new();
    internal const double CacheS = 30;

    /// <summary>
    /// Read once when the type initialises, so the file's presence is fixed for the life of the
    /// loaded type.
    /// </summary>
    internal static readonly bool Off =
        File.Exists(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ashcombatcore.nochoke"));

    /// <summary>
    /// Running totals that only Report reads; they are never reset.
    /// </summary>
    internal static long Scans, Assigned, Moves, Fires, HoldsN, Released, NoSpot;
    private static readonly Dictionary<string, long> WhyNot = new();

    /// <summary>
    /// Keyed by Agent reference. Entries leave only through Release or HoldTick's down check, and
    /// SpotFor reads every entry's Spot to avoid double booking.
    /// </summary>
    private static readonly Dictionary<Agent, Hold> Holding = new();

    /// <summary>
    /// Offset from a tile to its neighbour across the named edge. Only North is matched, so any
    /// other direction is treated as West; for example, North from (5,0,5) gives (5,0,4).
    /// </summary>
    internal static Vector3I Step(Direction d) => d == Direction.North
        ? new Vector3I(0, 0, -1)   // North is -Z
        : new Vector3I(-1, 0, 0);  // West is -X

    /// <summary>
    /// Unit step perpendicular to the crossing, used to walk along the opening's line.
    /// </summary>
    internal static Vector3I Across(Direction d) => d == Direction.North
        ? new Vector3I(1, 0, 0)    // along the line an edge runs
        : new Vector3I(0, 0, 1);

    // A floor tile a body can stand on: walkable, and either open above or
    // inside an indoor room.
    internal static bool Floor(Map map, MapDataCache.Layer<TraversableTypeDec> walk, Vector3I v)
    {
        // Any exception during the lookups counts as not floor.
        try
        {
            if (walk.GetData(v) != TraversableTypeDecOf.Walkable) return false;
            // On the top layer there is nothing above to check, so a walkable tile counts as
            // floor.
            if (v.Y + 1 >= walk.yMax) return true;
            var above = map.GetTileAt(new Vector3I(v.X, v.Y + 1, v.Z));
            // A missing tile above counts as open, just as an empty one does.
            if (above?.IsEmpty ?? true) return true;
            // A covered tile still counts if the room data places it in a parent room that is not
            // outdoors.
            return map.RoomManager != null && map.RoomManager.TryGetRoomData(v, out var room) &&
                   room?.parentRoom != null && !room.parentRoom.IsOutdoors;
        }
        catch { return false; }
    }

    // The edges that doors stand in, keyed like the wall-layer edges. A door
    // counts as an opening whether it is open or shut.
    internal static HashSet<(int x, int y, int z, Direction d)> _doors;

    /// <summary>
    /// Builds a new set on each call from every spawned door's map tile. A West-oriented door maps
    /// to West and every other orientation to North. An exception keeps the edges added before it.
    /// </summary>
    internal static HashSet<(int x, int y, int z, Direction d)> DoorEdges(Map map)
    {
        var edges = new HashSet<(int, int, int, Direction)>();
        try
        {
            foreach (var door in map.GetSpawnedEntities<Door>())
            {
                var v = door.PositionWorld.ToMapSpace();
                edges.Add((v.X, v.Y, v.Z,
                    door.Orientation == Wall.WallOrientation.West ? Direction.West : Direction.North));
            }
        }
        catch { }
        return edges;
    }

    // A step counts when both tiles are floor and the edge between them is
    // open or holds a door.
    internal static bool CanCross(Map map, MapDataCache.Layer<TraversableTypeDec> walk,
        MapDataCache.TraversableLayer edges, Vector3I v, Direction d)
    {
        // Door edges count only when _doors has been filled by the caller; while it is null, only
        // edges the wall layer reports as traversable pass.
        return Floor(map, walk, v) && Floor(map, walk, v + Step(d)) &&
               (edges.IsTraversable(v, d) || (_doors != null && _doors.Contains((v.X, v.Y, v.Z, d))));
    }

    // The chokepoints near a map-space point: crossable floor pairs in a narrow
    // opening (ChokeRules.Throat). A wall on the same edge within four tiles
    // either side marks it a wall gap; a door edge marks it a door.
    internal static List<Point> Find(Map map, Vector3I centre, int radius)
    {
        // With no map or data cache, the empty result is returned without being cached.
        if (map?.MapDataCache == null) return new();
        var key = (map, centre, radius);
        // Same clock scale as CacheS and HoldTick's throttle.
        double now = Game.Now() / 100.0;
        // A hit is reused only while it is younger than CacheS and not stamped in the future, so a
        // clock that moved backwards forces a rescan.
        if (Cache.TryGetValue(key, out var hit) && now - hit.t < CacheS && now >= hit.t) return hit.res;
        if (Cache.Count > 64) Cache.Clear();
        var found = new List<Point>();
        Wall wall = null;
        try
        {
            var walk = map.MapDataCache.GetTraversableTileTypeLayer();
            var edges = map.MapDataCache.GetTraversableWallLayer();
            // Refreshes the shared door set before any CanCross call, and again for the door Kind
            // check below.
            _doors = DoorEdges(map);
            var cands = new List<Point>();
            // Only North and West edges are tested, yet together they cover every edge, because a
            // tile's South and East edges are its neighbours' North and West edges.
            foreach (var d in new[] { Direction.North, Direction.West })
            for (int x = -radius; x <= radius; x++)
            for (int z = -radius; z <= radius; z++)
            {
                // Keeps a disc, not a square: with radius 3, offset (2,2) passes (8 ≤ 9) but (3,1)
                // is skipped (10 > 9).
                if (x * x + z * z > radius * radius) continue;
                var v = centre + new Vector3I(x, 0, z);
                if (!CanCross(map, walk, edges, v, d)) continue;
                // Mask of the same edge on six tiles either side along Across. Slot 6 is v itself,
                // already known to be crossable, so it is set without a recheck.
                var opening = new bool[13];
                for (int a = -6; a <= 6; a++)
                    opening[a + 6] = a == 0 || CanCross(map, walk, edges, v + Across(d) * a, d);
                // Throat reads the mask and also returns the width stored on the point.
                if (!ChokeRules.Throat(opening, out var width)) continue; // open, or isolated
                // Looks outward 1 to 4 tiles on both sides, nearest first, for a wall on the same
                // edge between two floor tiles. The break leaves the sign loop, and the flank test
                // then stops the outer loop.
                var flank = false;
                for (int a = 1; a <= 4 && !flank; a++)
                    foreach (int s in new[] { -1, 1 })
                    {
                        var f = v + Across(d) * (a * s);
                        if (Floor(map, walk, f) && Floor(map, walk, f + Step(d)) &&
                            map.TryGetWallAt(f, d, ref wall))
                        { flank = true; break; }
                    }
                // The merge pass below compares these midpoints on X and Z: two pairs whose
                // midpoints are 2 m apart on both axes merge, while 3 m apart on either axis keeps
                // both.
                var mid = (VectorExtensions.ToWorldSpace(v) + VectorExtensions.ToWorldSpace(v + Step(d))) / 2;
                // A door edge makes the kind door even when a flanking wall was also found.
                bool barred = _doors.Contains((v.X, v.Y, v.Z, d));
                cands.Add(new Point
                {
                    Tile = v,
                    Dir = d,
                    Width = width,
                    Mid = mid,
                    Kind = barred ? "door" : (flank ? "wall gap" : "pass"),
                });
            }
            // Pairs within two and a half metres of one already taken are the
            // same opening: the narrowest, then the nearest, survives.
            foreach (var p in cands.OrderBy(p => p.Width).ThenBy(p => p.Mid.DistanceSquaredTo(VectorExtensions.ToWorldSpace(centre))))
                if (!found.Any(q => Math.Abs(q.Mid.X - p.Mid.X) <= 2.5f && Math.Abs(q.Mid.Z - p.Mid.Z) <= 2.5f))
                    found.Add(p);
            // Counted only when the scan and the merge finished without an exception.
            Scans++;
        }
        catch (Exception e) { CombatCoreMod.Log("choke scan failed: " + e.Message); }
        // Stored even after an exception, so that key returns the partial or empty list until it
        // ages past CacheS.
        Cache[key] = (now, found);
        return found;
    }

    /// <summary>
    /// Tallies each refusal reason for Report's "not" list.
    /// </summary>
    private static void Why(string k) => WhyNot[k] = WhyNot.GetValueOrDefault(k) + 1;

    internal static bool Has(Agent a) => !Off && a != null && Holding.ContainsKey(a);

    /// <summary>
    /// Player colonists are named bare; anyone else gets his side added for the log.
    /// </summary>
    private static string Who(Agent a) => a.Faction == FactionDecOf.Player
        ? a.ShortNameOrLabel : $"{a.ShortNameOrLabel} ({Game.SideOf(a)})";

    /// <summary>
    /// Ground-plane distance that ignores height: (0,0,0) to (3,5,4) gives 5.
    /// </summary>
    private static double PlanarM(Vector3 p, Vector3 q)
    {
        var dx = p.X - q.X;
        var dz = p.Z - q.Z;
        return Math.Sqrt(dx * dx + dz * dz);
    }

    // Why a man cannot take a hold now, or null when he can.
    private static string NotReady(Agent a)
    {
        // Checks run in this order and the first failure is returned, so each refusal tallies one
        // reason only.
        if (a == null || a.IsDeadOrDowned || !a.IsSpawned || a.Combat == null) return "down";
        // Group members need no draft; everyone else must be drafted.
        if (a.Group == null && !a.Combat.IsDrafted) return "not drafted";
        if (Wounded.HoldsBack(a) || a.ActiveTask is TaskFlee) return "held back wounded, routing or fleeing";
        if (MeleeBreak.Has(a) || Withdrawal.Has(a) || CombatMedic.Has(a) ||
            CoverDowned.Has(a) || Drag.Has(a) || Escort.Has(a) || Search.Has(a))
            return "on another job";
        // Only a ranged primary weapon qualifies, and a missing inventory counts as no weapon.
        var weapon = a.Inventory?.PrimaryWeapon;
        if (weapon == null || !weapon.WeaponDec.IsRanged)
            return "no gun (a blade holds the door from beside it, not v1)";
        return null;
    }

    // The placement hook: a held man's slot is his spot, and he may not
    // stray more than 2.5 m from it.
    internal static void Clamp(Agent a, ref Fight.Placement p)
    {
        // Applies only to men in Holding; everyone else keeps the placement they were given.
        if (Off || a == null || !Holding.TryGetValue(a, out var h)) return;
        // Takes X and Z from the spot but the man's current height, so the slot stays on his
        // level.
        p.Slot = new Pos(h.Spot.X, a.PositionWorld.Y, h.Spot.Z);
        p.MaxFromSlot = 2.5;
    }

    // Line of sight on the tile grid from a to b: every step must be
    // crossable, and a diagonal step needs both of its orthogonal routes open.
    internal static bool ClearLine(Map map, MapDataCache.Layer<TraversableTypeDec> walk,
        MapDataCache.TraversableLayer edges, Vector3I a, Vector3I b)
    {
        // Maps an orthogonal step onto the tile-and-edge form CanCross expects. Edges are stored
        // only on a tile's North and West sides, so a step west or north is tested from the start
        // tile and a step east or south from the end tile.
        bool Cross(Vector3I from, Vector3I to)
        {
            if (to.X == from.X - 1) return CanCross(map, walk, edges, from, Direction.West);
            if (to.X == from.X + 1) return CanCross(map, walk, edges, to, Direction.West);
            if (to.Z == from.Z - 1) return CanCross(map, walk, edges, from, Direction.North);
            return CanCross(map, walk, edges, to, Direction.North);
        }
        // Bresenham walk over X and Z, kept at a's level.
        int x0 = a.X, z0 = a.Z;
        int dx = Math.Abs(b.X - a.X), dz = Math.Abs(b.Z - a.Z);
        int sx = Math.Sign(b.X - a.X), sz = Math.Sign(b.Z - a.Z);
        int err = dx - dz;
        var prev = a;
        // Each pass moves one cell in X, Z or both, for at most 64 passes.
        for (int i = 0; i < 64 && (x0 != b.X || z0 != b.Z); i++)
        {
            int e2 = 2 * err;
            bool tx = false, tz = false;
            // Worked case from (0,0) to (2,1): dx=2, dz=1, err=1. The first pass moves X only to
            // (1,0). The second pass has e2=0, which moves both axes, so it steps diagonally to
            // (2,1).
            if (e2 > -dz) { err -= dz; x0 += sx; tx = true; }
            if (e2 < dx) { err += dx; z0 += sz; tz = true; }
            var next = new Vector3I(x0, a.Y, z0);
            // A diagonal must be crossable by both L-shaped routes, so the line cannot slip
            // through a corner that walls close on either side.
            if (tx && tz)
            {
                var side = new Vector3I(x0, a.Y, prev.Z);
                var side2 = new Vector3I(prev.X, a.Y, z0);
                if (!Cross(prev, side) || !Cross(side, next) || !Cross(prev, side2) || !Cross(side2, next))
                    return false;
            }
            else if (!Cross(prev, next)) return false;
            prev = next;
        }
        // Reached when every step crossed, or when the pass limit ran out.
        return true;
    }

    // A spot two to six tiles back from the post side of the pair, up to four
    // tiles to either side, scored by ChokeRules; of the best six, the first
    // that nobody else holds and the man can reach.
    private static Vector3? SpotFor(Agent a, Map map, Point c, Vector3 postCentre, int slot)
    {
        var walk = map.MapDataCache.GetTraversableTileTypeLayer();
        var edges = map.MapDataCache.GetTraversableWallLayer();
        // Refreshed here because SpotFor can run without a prior Find filling the shared set.
        _doors = DoorEdges(map);
        // The side of the pair nearer the post is the post side.
        var x = c.Tile;
        var y = c.Tile + Step(c.Dir);
        // On a tie in distance, Tile is taken as the post side.
        bool xIsPost = PlanarM(x.ToWorldSpace(), postCentre) <= PlanarM(y.ToWorldSpace(), postCentre);
        var postSide = xIsPost ? x : y;
        var gap = xIsPost ? y : x;
        // Unit step pointing away from the gap: for Tile (5,0,5) North, with Tile nearer the post,
        // the gap is (5,0,4) and inward is (0,0,1).
        var inward = postSide - gap;
        var ortho = Across(c.Dir);
        var pool = new List<(Vector3I v, double score)>();
        // Five depths times nine offsets give 45 candidate tiles; only floor tiles are scored.
        for (int back = 2; back <= 6; back++)
            for (int off = -4; off <= 4; off++)
            {
                var v = postSide + inward * back + ortho * off;
                if (!Floor(map, walk, v)) continue;
                // Score receives depth, sideways offset, whether the candidate has a clear grid
                // line to the post-side tile, and the slot index. A NaN result rejects the tile.
                var s = ChokeRules.Score(back, off,
                    ClearLine(map, walk, edges, v, postSide), slot);
                if (!double.IsNaN(s)) pool.Add((v, s));
            }
        // Only the six best scores are tried, in descending order.
        foreach (var (v, _) in pool.OrderByDescending(p => p.score).Take(6))
        {
            var w = v.ToWorldSpace();
            // Any holder's spot within 1 m blocks the tile, whatever his faction or choke.
            if (Holding.Values.Any(h => PlanarM(h.Spot, w) < 1.0)) continue; // taken
            // An exception from the reachability check counts as unreachable, and the next
            // candidate is tried.
            try { if (a.PathFinder.IsPathReachable(w)) return w; } catch { }
        }
        return null; // blocked, taken or unreachable
    }

    // Once a second: for each post with known hostiles within 40 m, up to two
    // men of its own side are sent to each choke on its ground.
    internal static void HoldTick()
    {
        if (Off) return;
        try
        {
            double clock = Game.Now() / 100.0;
            // Runs at most once per clock unit; a clock behind the last stamp runs at once and
            // resets it.
            if (clock - _lastTick < 1.0 && clock >= _lastTick) return;
            _lastTick = clock;
            var map = World.Active?.ActiveMap;
            if (map == null) return;
            var fm = World.Active.FactionManager;
            foreach (var (centre, r, members) in GuardPost.PostsNow())
            {
                // Empty posts are skipped, which keeps members[0] valid below.
                if (members.Count == 0) continue;
                // The first member stands for the whole post's faction and hostility checks.
                var any = members[0];
                // Last-known sightings for the faction, kept only when the enemy lives, is
                // hostile, and was last seen within 40 m of the post centre.
                var known = Shelter.LastKnownOf(any.Faction).Select(k => (target: k.enemy, pos: k.at))
                    .Where(k => k.target != null && !k.target.IsDeadOrDowned &&
                                fm.IsRelationshipHostile(any.Faction, k.target.Faction) &&
                                PlanarM(k.pos, centre) <= 40).ToList();
                if (known.Count == 0)
                {
                    // After 20 s without contact a held man goes back to his post.
                    foreach (var a in members.Where(x => Holding.TryGetValue(x, out var held) && clock - held.LastContact >= 20).ToList())
                        Release(a, $"quiet for {20:0}s: back to its post");
                    continue;
                }
                // Contact refreshes the clock of each of this post's holders.
                foreach (var a in members)
                    if (Holding.TryGetValue(a, out var mine)) mine.LastContact = clock;
                // The post's ground radius rounded up to whole tiles; it is both the scan radius
                // and the filter on choke midpoints.
                int ground = (int)Math.Ceiling(GuardRules.Ground(r));
                // Chokes on the post's ground, nearest a known enemy first.
                var gaps = Find(map, centre.ToMapSpace(), ground)
                    .Where(p => PlanarM(p.Mid, centre) <= ground)
                    .OrderBy(p => known.Min(k => PlanarM(k.pos, p.Mid))).ToList();
                // No opening on the post's ground means no one is sent.
                if (gaps.Count == 0) { Why("no chokepoint on the post's ground"); continue; }
                foreach (var c in gaps)
                {
                    // Counts holders of this faction on the same tile and edge from any post, so
                    // two posts sharing an opening do not double-fill it.
                    int have = Holding.Count(kv => kv.Key.Faction == any.Faction &&
                                                   kv.Value.Choke.Tile == c.Tile && kv.Value.Choke.Dir == c.Dir);
                    // Fills each choke up to two holders; have doubles as the slot passed to
                    // SpotFor, so the second man is scored with slot 1.
                    while (have < 2)
                    {
                        // The nearest ready member of this post not already holding.
                        var need = members.Where(x => !Holding.ContainsKey(x) && NotReady(x) == null)
                            .OrderBy(x => PlanarM(x.PositionWorld, c.Mid)).FirstOrDefault();
                        // Runs out when every member is holding or not ready.
                        if (need == null) break;
                        var spot = SpotFor(need, map, c, centre, have);
                        // One failed spot ends filling this choke for this tick.
                        if (spot == null) { NoSpot++; Why("no covering spot it can reach"); break; }
                        // Since and LastContact both start now, so the 20 s quiet timer begins at
                        // assignment.
                        Holding[need] = new Hold { Choke = c, Spot = spot.Value, PostCentre = centre, Since = clock, LastContact = clock };
                        Assigned++; have++;
                        // Used only for the log line; First is safe because known is non-empty
                        // here.
                        var watches = known.OrderBy(k => PlanarM(k.pos, c.Mid)).First();
                        CombatCoreMod.Log(
                            $"Choke: {Who(need)} covers the {c.Kind} ({c.Width} wide, {PlanarM(c.Mid, centre):0} m from its post; {Who(watches.target)} {known.Min(k => PlanarM(k.pos, c.Mid)):0} m beyond it) from {spot.Value.ToMapSpace()}, {PlanarM(spot.Value, c.Mid):0.0} m back inside, off its line");
                        // Hand the task over now rather than on the next decide.
                        Hand(need);
                    }
                }
            }
            // Every five seconds while anyone holds: where each holder stands.
            if (Holding.Count > 0 && (clock - _lastSnap >= 5 || clock < _lastSnap))
            {
                // A backwards clock also triggers the line and resets the stamp.
                _lastSnap = clock;
                CombatCoreMod.Log("Choke: holding — " + string.Join("; ", Holding.Select(kv =>
                    $"{Who(kv.Key)} on the {kv.Value.Choke.Kind} at {kv.Value.Choke.Tile}: {PlanarM(kv.Key.PositionWorld, kv.Value.Spot),0:0.0} m off its spot, {PlanarM(kv.Key.PositionWorld, kv.Value.Choke.Mid),0:0.0} m from the gap ({kv.Key.ActiveTask?.GetType().Name ?? "-"})")));
            }
            // Sweeps every holder, not just this tick's posts; the key list is copied so entries
            // can be removed during the loop.
            foreach (var a in Holding.Keys.ToList())
            {
                // Removed directly without Release, so no task refresh is tried on a dead, downed
                // or despawned agent.
                if (a == null || !a.IsSpawned || a.IsDeadOrDowned)
                    { Holding.Remove(a); Released++; CombatCoreMod.Log($"Choke: {(a == null ? "?" : Who(a))} is down — off the gap"); continue; }
                // Losing the guard post ends the hold through Release, which also refreshes the
                // task.
                if (!GuardPost.Posted(a)) { Release(a, "off its post"); continue; }
                // The player's own order wins over the hold.
                if (a.Group == null && CoreTasks.PlayersOrder(a) && !ReferenceEquals(a.ActiveTask, Holding[a].Move))
                    { Release(a, "the player's order"); continue; }
            }
        }
        catch (Exception e) { CombatCoreMod.Log("choke tick failed: " + e.Message); }
    }

    private static void Release(Agent a, string why)
    {
        // A man who is not holding is a no-op, so a double release is harmless.
        if (!Holding.TryGetValue(a, out var h)) return;
        Holding.Remove(a); Released++;
        CombatCoreMod.Log($"Choke: {Who(a)} leaves the {h.Choke.Kind} — {why} (held {Game.Now() / 100.0 - h.Since:0}s)");
        // The hold's own move may still be the active task; refresh so it does
        // not run on.
        try
        {
            // A group member is refreshed if he is in a posture hold or still on the hold's move;
            // anyone else only if his task is one CoreTasks issued. Other tasks are left running.
            if (a.Group != null
                    ? NpcPosture.IsHeld(a) || ReferenceEquals(a.ActiveTask, h.Move)
                    : CoreTasks.Issued(a.ActiveTask))
                a.RefreshActiveTask();
        }
        catch { }
    }

    /// <summary>
    /// Pushes the new assignment into the man's task at once instead of waiting for his next
    /// decide.
    /// </summary>
    private static void Hand(Agent a)
    {
        try
        {
            if (a.Group != null)
            {
                // Group members get Decide's task directly; no task, or one equal to the current
                // one, leaves him alone.
                var t = Decide(a) as Task;
                if (t == null || (a.ActiveTask != null && (ReferenceEquals(a.ActiveTask, t) || t.IsEquivalent(a.ActiveTask)))) return;
                // The handoff is set only around the refresh, and finally clears it even when the
                // refresh throws.
                NpcHandoff.Set(a, t); try { a.RefreshActiveTask(); } finally { NpcHandoff.Clear(a); }
            }
            else if (a.ActiveTask == null || a.ActiveTask is TaskCombatIdle || CoreTasks.Issued(a.ActiveTask))
                a.RefreshActiveTask();
        }
        catch { }
    }

    private static double _lastTick;
    private static double _lastSnap; // log-spam cap for the holding line

    // The held man's task: walk to the spot; once there (group members only),
    // keep a fight whose target he can hit, else fight the nearest known
    // enemy he can hit, else hold.
    internal static object Decide(object pawn)
    {
        // Null means no opinion, leaving the caller's normal choice in force.
        if (Off || pawn is not Agent a || !Holding.TryGetValue(a, out var h)) return null;
        try
        {
            // A man who is not ready keeps his Holding entry; the hold simply waits.
            string r = NotReady(a);
            if (r != null) { Why(r); return null; }
            // More than 1.5 m off the spot he walks; within it he acts. At 1.2 m he may fight,
            // while at 2.0 m he is sent back to the spot.
            if (PlanarM(a.PositionWorld, h.Spot) > 1.5)
            {
                // The move already under way is returned unchanged, so repeated decides do not
                // restart it.
                if (h.Move != null && ReferenceEquals(a.ActiveTask, h.Move)) return h.Move;
                var move = new TaskMove(a, h.Spot);
                // An unfinishable move gives no task and records the reason.
                if (!((Task)move).CanComplete()) { Why("spot move can't complete"); return null; }
                h.Move = move; Moves++;
                return move;
            }
            // Men without a group get no task once on the spot.
            if (a.Group == null) return null;
            var w = a.Inventory?.PrimaryWeapon;
            // True when the man can attack the target from here with his primary weapon; any
            // exception counts as false.
            bool AtGap(Agent target)
            {
                var aim = default(Vector3);
                try { return target != null && !target.IsDeadOrDowned && a.Attack.CanAttackTarget(target, ref aim, w, true); }
                catch { return false; }
            }
            // An ongoing fight is kept while its target is still hittable from the spot.
            if (a.ActiveTask is TaskFight tf && AtGap(GuardPost.FightTarget(tf) as Agent)) return a.ActiveTask;
            // Known enemies are tried nearest first by squared distance, and the first hittable
            // one is fought.
            var e = a.Group.KnownEnemies?.Where(x => x != null).OrderBy(x => x.PositionWorld.DistanceSquaredTo(a.PositionWorld))
                .FirstOrDefault(AtGap);
            if (e != null)
            {
                Fires++;
                return new TaskFight(a, e);
            }
            // An existing posture hold is kept as the active task instead of being replaced.
            if (NpcPosture.IsHeld(a)) return a.ActiveTask;
            HoldsN++;
            return NpcPosture.HoldTask(a);
        }
        catch (Exception ex) { CombatCoreMod.Log("choke decide failed: " + ex.Message); return null; }
    }

    /// <summary>
    /// One log line of counters and refusal tallies; it reads nothing but this type's state.
    /// </summary>
    internal static string Report() =>
        $"hold the chokepoint{(Off ? " (OFF)" : "")}: scans {Scans} assigned {Assigned} holding now {Holding.Count} to the spot {Moves} fired from it {Fires} held {HoldsN} released {Released} no spot {NoSpot} " +
        $"[not: {string.Join(", ", WhyNot.Select(kv => kv.Key + " " + kv.Value))}]";

    // One frame poll for a probe request: "rooms" (every indoor room on the
    // level with its door exits), "colony" (up to four player colonists), or
    // a pawn's name; an optional second word is the radius.
    internal static void FrameTick()
    {
        try
        {
            // Polled every frame. The file is deleted after reading, so each request runs only
            // once.
            if (!DevFiles.Exists(ProbeFile)) return;
            var arg = File.ReadAllText(ProbeFile).Trim();
            File.Delete(ProbeFile);
            var parts = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var map = World.Active?.ActiveMap;
            if (parts.Length > 0 && parts[0] == "rooms")
            {
                CombatCoreMod.Log("DEV chokeprobe rooms: " + AllRooms(map));
                return;
            }
            // The radius falls back to 25 when the second word is missing or not a number.
            int r = parts.Length > 1 && int.TryParse(parts[1], out var rr) ? rr : 25;
            // "colony" takes up to four living player agents; any other word matches one agent by
            // name, ignoring case.
            var subjects = parts.Length > 0 && parts[0] == "colony"
                ? map?.GetSpawnedEntities<Agent>().Where(x => x.Faction == FactionDecOf.Player && !x.IsDeadOrDowned).Take(4).ToList()
                : map?.GetSpawnedEntities<Agent>().Where(x => parts.Length > 0 && string.Equals(x.ShortNameOrLabel, parts[0], StringComparison.OrdinalIgnoreCase)).Take(1).ToList();
            // An empty or missing file also reaches this message, showing the raw text.
            if (subjects == null || subjects.Count == 0) { CombatCoreMod.Log("DEV chokeprobe: no pawn '" + arg + "'"); return; }
            foreach (var a in subjects)
                CombatCoreMod.Log("DEV chokeprobe: " + Census(map, a, r));
        }
        catch (Exception e) { CombatCoreMod.Log("DEV chokeprobe failed: " + e.Message); }
    }

    // DEV-only census grid (chokemap): walls, doors and floor around a point,
    // one character per tile.
    private static bool Debug => DevFiles.Exists(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ashcombatcore.chokemap"));
    /// <summary>
    /// Logs two text rows per z line: the upper row marks north edges and the lower row marks west
    /// edges beside each tile's character.
    /// </summary>
    private static void Ascii(Map map, Vector3I c, int r)
    {
        var walk = map.MapDataCache.GetTraversableTileTypeLayer();
        var edges = map.MapDataCache.GetTraversableWallLayer();
        // Door tiles are matched on X and Z only, whatever their level.
        var doorTiles = new HashSet<(int, int)>(map.GetSpawnedEntities<Door>()
            .Select(d => d.PositionWorld.ToMapSpace())
            .Select(v => (v.X, v.Z)));
        bool Walk(Vector3I v)
        {
            try { return walk.GetData(v) == TraversableTypeDecOf.Walkable; } catch { return false; }
        }
        char T(Vector3I v) => // centre | door | not walkable | floor | walkable, not floor
            v == c ? '@'
            : doorTiles.Contains((v.X, v.Z)) ? 'D'
            : !Walk(v) ? '#'
            : Floor(map, walk, v) ? '.' : 'o';
        CombatCoreMod.Log($"chokemap round {c} (x left→right, z top→bottom; north is up):");
        for (int z = -r; z <= r; z++)
        {
            var top = new System.Text.StringBuilder("   ");
            var mid = new System.Text.StringBuilder("   ");
            for (int x = -r; x <= r; x++)
            {
                var v = new Vector3I(c.X + x, c.Y, c.Z + z);
                // Relies on _doors as left by the caller; Census refills it before calling here.
                bool d0 = _doors != null && _doors.Contains((v.X, v.Y, v.Z, Direction.North));
                bool d1 = _doors != null && _doors.Contains((v.X, v.Y, v.Z, Direction.West));
                // A wall mark appears only between two walkable tiles whose edge the layer reports
                // as untraversable.
                bool north = Walk(v) && Walk(v + Step(Direction.North)) && !edges.IsTraversable(v, Direction.North);
                bool west = Walk(v) && Walk(v + Step(Direction.West)) && !edges.IsTraversable(v, Direction.West);
                top.Append(' ').Append(d0 ? 'd' : north ? '-' : ' ');
                mid.Append(d1 ? 'd' : west ? '|' : ' ').Append(T(v));
            }
            CombatCoreMod.Log(top.ToString());
            CombatCoreMod.Log(mid + $"   z={c.Z + z}");
        }
    }

    /// <summary>
    /// Walks levels 0 up to the map's Y bound; for each indoor room it lists the door edges that
    /// cross the room's boundary.
    /// </summary>
    internal static string AllRooms(Map map)
    {
        var parts = new List<string>();
        var doors = DoorEdges(map);
        for (int level = 0; level < map.Data.Bounds.Y; level++)
        {
            List<Room> rooms;
            // A level whose room query throws is skipped, and the loop continues.
            try { rooms = map.RoomManager.Rooms(level).Where(x => !x.IsOutdoors).ToList(); }
            catch { continue; }
            foreach (var room in rooms)
            {
                var tiles = room.Tiles().ToList();
                if (tiles.Count == 0) continue;
                // Room tiles are matched on X and Z; the doors are already filtered to this level.
                var set = new HashSet<(int, int)>(tiles.Select(t => (t.X, t.Z)));
                var ex = new List<string>();
                foreach (var e in doors.Where(e => e.y == level))
                {
                    var v = new Vector3I(e.x, e.y, e.z);
                    var other = v + Step(e.d);
                    bool inside = set.Contains((v.X, v.Z));
                    bool across = set.Contains((other.X, other.Z));
                    // Exactly one side inside means the door is an exit; a door with both sides
                    // inside the room is not listed.
                    if (inside != across)
                    {
                        var outside = inside ? other : v;
                        string where = "outside";
                        // The far side is named by the first tile of another indoor room when it
                        // has one.
                        if (map.RoomManager.TryGetRoomData(outside, out var rd) &&
                            rd?.parentRoom != null && !rd.parentRoom.IsOutdoors)
                            where = "room@" + rd.parentRoom.Tiles().First();
                        ex.Add($"{v}{(e.d == Direction.North ? "N" : "W")}→{where}");
                    }
                }
                parts.Add($"L{level} {tiles.Count} tiles x{tiles.Min(t => t.X)}-{tiles.Max(t => t.X)} z{tiles.Min(t => t.Z)}-{tiles.Max(t => t.Z)} first {tiles.First()} doors[{string.Join(", ", ex)}]");
            }
        }
        return $"{parts.Count} indoor room(s): " + string.Join(" || ", parts);
    }

    /// <summary>
    /// Builds one log line of room, door, grid and chokepoint counts around the agent. Each section
    /// catches its own exceptions, so one failure does not stop the rest.
    /// </summary>
    internal static string Census(Map map, Agent a, int r)
    {
        Wall w = null;
        var here = a.PositionWorld.ToMapSpace();
        // Fills the shared door set before the CanCross calls below.
        _doors = DoorEdges(map);
        var lines = new List<string> { $"{a.ShortNameOrLabel} at {here}, radius {r}" };
        try
        {
            var level = map.RoomManager?.Rooms(here.Y)?.ToList() ?? new List<Room>();
            // A room counts as near when any of its tiles lies within r on the ground plane.
            var near = level.Where(x => x.Tiles().Any(t => (t.X - here.X) * (t.X - here.X) + (t.Z - here.Z) * (t.Z - here.Z) <= r * r)).ToList();
            lines.Add($"rooms on this level {level.Count} ({level.Count(x => !x.IsOutdoors)} indoor); near: " + string.Join(", ", near.Select(x => $"{(x.IsOutdoors ? "outdoors" : "indoor")} {x.Tiles().Count()} tiles")));
            lines.Add("it stands " + ((map.RoomManager != null && map.RoomManager.TryGetRoomData(here, out var rd) && rd?.parentRoom != null && !rd.parentRoom.IsOutdoors) ? "INDOORS" : "outdoors"));
        }
        catch (Exception e) { lines.Add("rooms: " + e.Message); }
        try
        {
            var doorsNear = map.GetSpawnedEntities<Door>().Where(d => d.PositionWorld.DistanceTo(a.PositionWorld) <= r).ToList();
            lines.Add($"doors within {r}: {doorsNear.Count}" + (doorsNear.Count > 0 ? " — " + string.Join(", ", doorsNear.Take(8).Select(d => $"{d.PositionWorld.ToMapSpace()} {d.Orientation}")) : ""));
        }
        catch (Exception e) { lines.Add("doors: " + e.Message); }
        try
        {
            var walk = map.MapDataCache.GetTraversableTileTypeLayer();
            var edges = map.MapDataCache.GetTraversableWallLayer();
            int floor = 0, notFloor = 0, open = 0, shut = 0, walls = 0;
            var runs = new int[8];
            // Scans a full square of side 2r+1, unlike Find's disc.
            for (int dx = -r; dx <= r; dx++)
                for (int dz = -r; dz <= r; dz++)
                {
                    var v = new Vector3I(here.X + dx, here.Y, here.Z + dz);
                    if (Floor(map, walk, v)) floor++; else notFloor++;
                    if (CanCross(map, walk, edges, v, Direction.North))
                    {
                        open++;
                        // Counts consecutive open North edges in +X starting at v: if v and the
                        // next two tiles are open and the third is shut, run is 3. A run of 7
                        // lands in the last bucket, which collects 7 and over.
                        int run = 1;
                        while (run < 7 && CanCross(map, walk, edges, v + Across(Direction.North) * run, Direction.North)) run++;
                        runs[Math.Min(7, run)]++;
                    }
                    else shut++;
                    // Counts a wall on each tile's north edge, whether or not the tiles beside it
                    // are floor.
                    if (map.TryGetWallAt(v, Direction.North, ref w)) walls++;
                }
            lines.Add($"tiles: floor {floor} not {notFloor}; north steps open {open} blocked {shut}; walls on north edges {walls}; open-run lengths eastward 1..7+: {string.Join(" ", runs.Skip(1))}");
        }
        catch (Exception e) { lines.Add("grid: " + e.Message); }
        // The grid drawing uses a fixed radius of 9 and appears only while the chokemap file
        // exists.
        if (Debug) Ascii(map, here, 9);
        // Goes through Find's cache, keyed by this agent's tile and the probe radius.
        var pts = Find(map, here, r);
        lines.Add($"chokepoints {pts.Count}: " + string.Join("; ", pts.OrderBy(p => p.Mid.DistanceTo(a.PositionWorld)).Take(15).Select(p => $"{p} ({p.Mid.DistanceTo(a.PositionWorld):0} m)")));
        return string.Join(" | ", lines);
    }
}
