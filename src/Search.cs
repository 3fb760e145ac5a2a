/*
 * Runs squad building clears as a state machine driven by FrameTick, which acts at most once per
 * 0.5 of Clock and then reads a dev order file, scans every 2 of Clock for groups that should
 * start a clear on their own, and steps each running Op. Each Op walks the rooms of its plan in
 * turn, passing through Stack, Entry and Sweep for each room. The static Ops, Of and Superseding
 * are shared by every method: Of ties each member to its one Op, and Op.Spot holds the position
 * each member must reach. Hand and Decide turn that spot into a move, a fight or a hold task.
 * Start builds the room graph and plan before BeginRoom places the first stack; Leave and End undo
 * membership and re-task only pawns still running something the clear gave them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;

namespace AshCombatCore
{
    /// <summary>
    /// SEARCH AND CLEAR: a squad works a building room by room — every doorway stacked on before it
    /// is taken, the team going in one at a time, and the room called clear only once it has held no
    /// enemy the side knows of for a while.
    ///
    /// <para>The doors the squad stacks on, and the ones it goes through, are read with
    /// <c>Choke.Floor / CanCross / ClearLine</c> from the same world layers the structure pass uses.
    /// A clear is started by a mod's order (<see cref="Order"/>), by the dev file, or by a side's own
    /// group when an enemy it knows of is indoors close by.</para>
    /// </summary>
    internal static class Search
    {
        internal const string Id = "core.search_and_clear";
        /// <summary>
        /// A file named ashcombatcore.nosearch in the temp folder switches the feature off. It is
        /// read once, when the class is first used, and Has, Order, FrameTick, Clamp and Decide
        /// return early on it.
        /// </summary>
        internal static readonly bool Off =
            File.Exists(Path.Combine(Path.GetTempPath(), "ashcombatcore.nosearch"));
        /// <summary>
        /// DevOrder reads this file and deletes it, so each order written to it runs once.
        /// </summary>
        private static readonly string DevFile =
            Path.Combine(Path.GetTempPath(), "ashcombatcore.searchdev");
        /// <summary>
        /// Counts, by reason text, how often a pawn or group was turned down; Report prints it.
        /// </summary>
        private static readonly Dictionary<string, long> WhyNot = new Dictionary<string, long>();
        /// <summary>
        /// The running clears. FrameTick steps a copy of this list, because Step may call End,
        /// which removes the op from here.
        /// </summary>
        private static readonly List<Op> Ops = new List<Op>();
        /// <summary>
        /// Maps each member to its clear. Start makes a pawn Leave any old clear first, so an agent
        /// is in at most one Op.
        /// </summary>
        private static readonly Dictionary<Agent, Op> Of = new Dictionary<Agent, Op>();
        /// <summary>
        /// Holds agents while Hand is re-tasking them, so Step does not read the clear's own task
        /// change as a player's order.
        /// </summary>
        private static readonly HashSet<Agent> Superseding = new HashSet<Agent>();
        /// <summary>
        /// Running totals shown by Report.
        /// </summary>
        internal static long Ordered, Auto, Stacks, Entries, RoomsCleared, Buildings, Aborted, Fires;
        /// <summary>
        /// Clock values of the last tick and the last auto scan. FrameTick also treats a clock that
        /// has gone backwards as due.
        /// </summary>
        private static double _last, _lastAuto;

        private static void Why(string k)
        {
            // GetValueOrDefault yields 0 for a new key, so the first call stores 1.
            WhyNot[k] = WhyNot.GetValueOrDefault(k) + 1;
        }

        internal static bool Has(Agent a)
        {
            return !Off && a != null && Of.ContainsKey(a);
        }

        private static string Who(Agent a)
        {
            // Log label: player pawns by name only, others with their side appended.
            return a.Faction == FactionDecOf.Player ? a.ShortNameOrLabel : a.ShortNameOrLabel + " (" + Game.SideOf(a) + ")";
        }

        private static double PlanarM(Vector3 p, Vector3 q)
        {
            // Horizontal distance that ignores height: (0,5,0) to (3,0,4) gives 5.
            double dx = p.X - q.X, dz = p.Z - q.Z; return Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Game.Now divided by 100. Every timer and phase time in this class is measured on this
        /// clock.
        /// </summary>
        private static double Clock { get { return Game.Now() / 100.0; } }

        private static Vector3I T(Vector3 w) { return w.ToMapSpace(); }
        private static Vector3 W(Vector3I t) { return t.ToWorldSpace(); }

        // WHY A PAWN IS NOT READY, OR NULL IF IT CAN TAKE A HAND.
        private static string NotReady(Agent a)
        {
            // The checks run in order and the first one that fails gives the reason. Only pawns
            // with no group must be drafted; group NPCs pass that test.
            if (a == null || a.IsDeadOrDowned || !a.IsSpawned || a.Combat == null) return "down";
            if (a.Group == null && !a.Combat.IsDrafted) return "not drafted";
            // A pawn that cannot fight does not go into rooms.
            if (Wounded.HoldsBack(a) || a.ActiveTask is TaskFlee) return "held back wounded, routing or fleeing";
            if (MeleeBreak.Has(a) || CombatMedic.Has(a) || Drag.Has(a)) return "busy (a melee break-off, a medic at work)";
            return null;
        }

        // The indoor rooms on one level, each with its openings: a crossable edge to a tile outside
        // the room, to another room (Other) or to the open (-1).
        private static List<RoomInfo> RoomsOn(Map map, int y)
        {
            var rooms = new List<RoomInfo>();
            var types = map.MapDataCache.GetTraversableTileTypeLayer();
            var walls = map.MapDataCache.GetTraversableWallLayer();
            // Stores this map's door edges in Choke before any crossing check below runs.
            Choke._doors = Choke.DoorEdges(map);
            // Ids are handed out fresh from 0 on each call, so ids from two calls do not refer to
            // the same rooms.
            int next = 0;
            foreach (var room in map.RoomManager.Rooms(y).Where(r => !r.IsOutdoors))
            {
                var info = new RoomInfo { Id = next++, Y = y };
                foreach (var tile in room.Tiles()) info.Tiles.Add((tile.X, tile.Z));
                // Rooms with no tiles are dropped, which can leave gaps in the id sequence.
                if (info.Tiles.Count > 0) rooms.Add(info);
            }
            foreach (var ri in rooms)
            {
                foreach (var (x, z) in ri.Tiles)
                {
                    var v = new Vector3I(x, y, z);
                    // Each edge is keyed by the cell on its higher-z or higher-x side, with North
                    // or West. The edge between (3,4) and (3,5) is therefore checked as ((3,5),
                    // North) from either room.
                    var sides = new (Vector3I Next, Direction Dir, Vector3I Cell)[]
                    {
                        (new Vector3I(x, y, z - 1), Direction.North, v),
                        (new Vector3I(x - 1, y, z), Direction.West, v),
                        (new Vector3I(x, y, z + 1), Direction.North, new Vector3I(x, y, z + 1)),
                        (new Vector3I(x + 1, y, z), Direction.West, new Vector3I(x + 1, y, z)),
                    };
                    foreach (var (n, dir, cell) in sides)
                    {
                        // Skips neighbours inside the same room and edges that Choke says cannot
                        // be crossed.
                        if (ri.Tiles.Contains((n.X, n.Z)) || !Choke.CanCross(map, types, walls, cell, dir)) continue;
                        // A crossing within one tile of an existing opening, on both its inner and
                        // outer side, is treated as the same opening, so a two-tile-wide doorway
                        // adds one Opening.
                        if (ri.Openings.Any(o => Math.Abs(o.Inner.X - v.X) + Math.Abs(o.Inner.Z - v.Z) <= 1
                                && Math.Abs(o.Outer.X - n.X) + Math.Abs(o.Outer.Z - n.Z) <= 1)) continue;
                        // A neighbour tile in another room records that room's id; a tile outside
                        // every room leaves Other at -1.
                        var other = rooms.FirstOrDefault(r => r != ri && r.Tiles.Contains((n.X, n.Z)));
                        ri.Openings.Add(new Opening { Inner = v, Outer = n, Other = other != null ? other.Id : -1 });
                    }
                }
            }
            return rooms;
        }

        private static RoomInfo RoomAt(List<RoomInfo> rooms, Vector3I t)
        {
            // Returns the first room holding t on t's level, or null.
            return rooms.FirstOrDefault(r => r.Contains(t));
        }

        // The building is every room reachable from the target through inner doors; the clear starts
        // in the room whose way in from the open is nearest the team.
        private static List<int> PlanFor(List<RoomInfo> rooms, RoomInfo target, Vector3 from, out List<RoomInfo> building)
        {
            // Breadth-first walk over the openings between rooms, starting from the target room.
            // ids.Add returns false for a room already seen, so each room is queued once.
            var ids = new HashSet<int> { target.Id };
            var queue = new Queue<RoomInfo>();
            queue.Enqueue(target);
            while (queue.Count > 0)
            {
                foreach (var o in queue.Dequeue().Openings.Where(x => x.Other >= 0))
                {
                    if (ids.Add(o.Other)) queue.Enqueue(rooms.First(r => r.Id == o.Other));
                }
            }
            building = rooms.Where(r => ids.Contains(r.Id)).ToList();
            // Looks at every opening to the open across the whole building and picks the room
            // whose outer tile is nearest to from. That room is where the clear starts.
            var first = building
                .SelectMany(r => r.Openings.Where(o => o.Other < 0).Select(o => (r, o)))
                .OrderBy(x => PlanarM(W(x.o.Outer), from))
                .Select(x => x.r)
                .FirstOrDefault();
            // No opening to the open means no way in, and the empty plan makes Start refuse the
            // clear.
            if (first == null) return new List<int>();
            // Builds each room's distinct neighbour ids, which SearchRules.Order turns into the
            // room visit order starting from the first room.
            var links = building.ToDictionary(r => r.Id, r => r.Openings.Where(o => o.Other >= 0).Select(o => o.Other).Distinct().ToList());
            return SearchRules.Order(first.Id, links);
        }

        /// <summary>
        /// pawns may be one Agent or any enumerable; anything that is not an Agent is dropped. at
        /// holds world x, y and z. Returns null when a clear starts, otherwise the reason it did
        /// not.
        /// </summary>
        internal static string Order(object pawns, double[] at)
        {
            if (Off) return "search and clear is off";
            var one = pawns as Agent;
            var team = one != null ? new List<Agent> { one } : (pawns as IEnumerable)?.OfType<Agent>().ToList() ?? new List<Agent>();
            // Pawns that are not ready and duplicate pawns are removed before the empty-team
            // check.
            team = team.Where(a => a != null && NotReady(a) == null).Distinct().ToList();
            if (team.Count == 0) return "nobody able to clear";
            if (at == null || at.Length < 3) return "no building given";
            // The map is taken from the first member.
            var map = team[0].Map;
            var target = new Vector3((float)at[0], (float)at[1], (float)at[2]);
            return Start(map, team, T(target), true, "ordered by a mod");
        }

        internal static void EndFor(object pawns)
        {
            var one = pawns as Agent;
            // Takes the same one-or-many input as Order and removes only pawns that are in a
            // clear.
            var list = one != null ? new List<Agent> { one } : (pawns as IEnumerable)?.OfType<Agent>().ToList() ?? new List<Agent>();
            foreach (var a in list.Where(x => x != null && Of.ContainsKey(x)).ToList())
                Leave(a, "taken off by a mod");
        }

        private static string Start(Map map, List<Agent> team, Vector3I target, bool ordered, string why)
        {
            var rooms = RoomsOn(map, target.Y);
            // Manhattan distance from the target to the nearest tile of the room.
            int Gap(RoomInfo r) => r.Tiles.Min(t => Math.Abs(t.Item1 - target.X) + Math.Abs(t.Item2 - target.Z));
            // Uses the room under the target, otherwise the nearest room if it lies within 6
            // tiles. A target 4 tiles outside a wall picks that room; one 7 tiles off gives "no
            // building there".
            var room = RoomAt(rooms, target) ?? rooms.OrderBy(Gap).FirstOrDefault(r => Gap(r) <= 6);
            if (room == null) return "no building there";
            // Order and AutoOps both pass a non-empty team, so this division has a non-zero count.
            var centre = team.Aggregate(Vector3.Zero, (s, x) => s + x.PositionWorld) / team.Count;
            var plan = PlanFor(rooms, room, centre, out var building);
            if (plan.Count == 0) return "no way into that building from outside";
            // Members first leave any older clear. Pawns with no group are also stood down from
            // guard posts, patrols and escorts.
            foreach (var a in team)
            {
                if (Of.ContainsKey(a)) Leave(a, "a new clear");
                if (a.Group == null)
                {
                    GuardPost.StandDown(a);
                    Patrol.StandDown(a);
                    Escort.EndFor(a);
                }
            }
            // Side and Group come from the first member. Started stays at the team's starting size
            // for the abort test and the end log.
            var op = new Op
            {
                Side = team[0].Faction,
                Group = team[0].Group,
                Ordered = ordered,
                Team = team.ToList(),
                Started = team.Count,
                Rooms = building,
                Plan = plan,
                Since = Clock,
            };
            Ops.Add(op);
            foreach (var a in team) Of[a] = op;
            if (ordered) Ordered++; else Auto++;
            CombatCoreMod.Log($"Search: {string.Join(", ", team.Select(Who))} clear a building of {building.Count} room(s) ({string.Join(" → ", plan.Select(i => building.First(r => r.Id == i).Tiles.Count + " tiles"))}) — {why}");
            // Picks the first door and the stack spots at once, so members are handed moves in
            // this same call.
            BeginRoom(map, op);
            return null;
        }

        private static void Leave(Agent a, string why)
        {
            // Does nothing for a pawn that is not in a clear.
            if (!Of.TryGetValue(a, out var op)) return;
            Of.Remove(a);
            op.Team.Remove(a);
            op.Spot.Remove(a);
            // The pawn's move task is read before it is removed, so the check below can compare it
            // with the running task.
            var mine = op.Moves.TryGetValue(a, out var t) ? t : null;
            op.Moves.Remove(a);
            CombatCoreMod.Log("Search: " + Who(a) + " leaves the clear — " + why);
            try
            {
                // Re-tasks the pawn only when it is running something the clear gave it. For a
                // group NPC that is a held posture or its own spot move; for a pawn with no group,
                // a task CoreTasks counts as issued. Errors from the refresh are ignored.
                if (a.IsSpawned && !a.IsDeadOrDowned
                    && (a.Group != null ? NpcPosture.IsHeld(a) || a.ActiveTask == mine : CoreTasks.Issued(a.ActiveTask)))
                    a.RefreshActiveTask();
            }
            catch { }
        }

        private static void End(Op op, string why)
        {
            // Members are dropped from Of, but op.Team is left intact so the log below can report
            // how many remained.
            Ops.Remove(op);
            foreach (var a in op.Team.ToList())
            {
                Of.Remove(a);
                try
                {
                    // Uses the same re-task rule as Leave, so a pawn already doing something else
                    // keeps doing it.
                    if (a.IsSpawned && !a.IsDeadOrDowned
                        && (a.Group != null ? NpcPosture.IsHeld(a) || op.Moves.TryGetValue(a, out var t) && a.ActiveTask == t : CoreTasks.Issued(a.ActiveTask)))
                        a.RefreshActiveTask();
                }
                catch { }
            }
            CombatCoreMod.Log($"Search: the clear ends — {why} ({op.Clear.Count} of {op.Plan.Count} room(s) clear, {op.Team.Count} of {op.Started} left, {Clock - op.Since:0}s)");
        }

        private static void BeginRoom(Map map, Op op)
        {
            var room = op.Room;
            // Max(1) keeps the division from using a zero count if every member has left.
            var centre = op.Team.Aggregate(Vector3.Zero, (s, x) => s + x.PositionWorld) / Math.Max(1, op.Team.Count);
            // A room can be entered from the open or from a room already cleared, and the opening
            // nearest the team's centre is used. The second room of a plan is usually reached
            // through the first room's inner door.
            op.Door = room.Openings
                .Where(o => o.Other < 0 || op.Clear.Contains(o.Other))
                .OrderBy(o => PlanarM(W(o.Outer), centre))
                .FirstOrDefault();
            if (op.Door == null) { End(op, "no way into the next room"); return; }
            op.Phase = Phase.Stack;
            op.PhaseSince = Clock;
            op.Entered = 0;
            // Restarting the sighting timer means the room cannot count as clear before the team
            // has been inside it.
            op.EnemySeenAt = Clock;
            // Old spots are dropped so every member is placed again for this door.
            op.Spot.Clear();
            var types = map.MapDataCache.GetTraversableTileTypeLayer();
            var walls = map.MapDataCache.GetTraversableWallLayer();
            var outer = op.Door.Outer;
            // back points away from the room and side runs across it. For Inner (5,0,5) and Outer
            // (5,0,6), back is (0,0,1) and side is (1,0,0), so stack cells run out along z and
            // spread along x.
            var back = outer - op.Door.Inner;
            var side = back.X != 0 ? new Vector3I(0, 0, 1) : new Vector3I(1, 0, 0);
            var taken = new List<Vector3I>();
            int i = 0;
            // Members nearest the door choose first, so they take the front cells.
            foreach (var a in op.Team.OrderBy(x => PlanarM(x.PositionWorld, W(outer))))
            {
                Vector3I? best = null;
                double bestScore = double.NegativeInfinity;
                // The first two members search 2 rows back, the rest 4.
                var depth = i < 2 ? 2 : 4;
                for (int p = 1; p <= depth; p++)
                {
                    for (int q = -2; q <= 2; q++)
                    {
                        // With p=1 and q=0 the cell is the outer door tile itself. Cells inside
                        // the room, taken cells and cells that are not floor are skipped.
                        var cell = outer + back * (p - 1) + side * q;
                        if (taken.Contains(cell) || room.Contains(cell) || !Choke.Floor(map, types, cell)) continue;
                        // The first two members are scored by SearchRules.StackScore. The others
                        // need a clear line to the door tile and must be off its centre lane (q
                        // not 0), scoring -p so shallower rows win: p=1 scores -1 and beats p=3 at
                        // -3. NaN rules a cell out.
                        double score = i < 2
                            ? SearchRules.StackScore(p, q, Choke.ClearLine(map, types, walls, cell, outer), i)
                            : (Choke.ClearLine(map, types, walls, cell, outer) && q != 0 ? -p : double.NaN);
                        if (!double.IsNaN(score) && score > bestScore) { bestScore = score; best = cell; }
                    }
                }
                // A member with no cell found gets no Spot; the log shows it as having no stack
                // spot.
                if (best.HasValue)
                {
                    taken.Add(best.Value);
                    op.Spot[a] = W(best.Value);
                }
                i++;
            }
            Stacks++;
            CombatCoreMod.Log($"Search: stacking on the {(op.Door.Other < 0 ? "way in" : "door through")} at {op.Door.Outer}→{op.Door.Inner} for room {op.Index + 1} of {op.Plan.Count} ({room.Tiles.Count} tiles) — "
                + string.Join(", ", op.Team.Select(a => op.Spot.TryGetValue(a, out var w) ? $"{Who(a)} at {T(w)}" : Who(a) + " (no stack spot)")));
            // Every member is handed at once, so each starts moving to its cell.
            foreach (var a in op.Team) Hand(a);
        }

        /// <summary>
        /// slot is the number of members already entered in this room and is passed to the scoring.
        /// </summary>
        private static Vector3? EntrySpot(Map map, Op op, int slot)
        {
            var types = map.MapDataCache.GetTraversableTileTypeLayer();
            var walls = map.MapDataCache.GetTraversableWallLayer();
            var room = op.Room;
            var inner = op.Door.Inner;
            // ahead points into the room and side runs across the doorway. Cells are searched 3
            // deep and 4 either side of the lane.
            var ahead = inner - op.Door.Outer;
            var side = ahead.X != 0 ? new Vector3I(0, 0, 1) : new Vector3I(1, 0, 0);
            // Every current spot counts as taken, including other members' stack spots outside the
            // room.
            var taken = op.Spot.Values.Select(T).ToList();
            Vector3I? best = null;
            double bestScore = double.NegativeInfinity;
            for (int p = 1; p <= 3; p++)
            {
                for (int q = -4; q <= 4; q++)
                {
                    var cell = inner + ahead * (p - 1) + side * q;
                    if (taken.Contains(cell) || !Choke.Floor(map, types, cell)) continue;
                    // The flag given to EntryScore is true only for a cell inside the room with a
                    // clear line back to the inner door tile.
                    double score = SearchRules.EntryScore(p, q, room.Contains(cell) && Choke.ClearLine(map, types, walls, cell, inner), slot);
                    if (!double.IsNaN(score) && score > bestScore) { bestScore = score; best = cell; }
                }
            }
            if (!best.HasValue) return null;
            return W(best.Value);
        }

        private static List<Agent> EnemiesIn(Op op, RoomInfo room)
        {
            var fm = World.Active?.FactionManager;
            // An enemy the side knows of counts when its last known position is in the room, or
            // when it actually stands in the room and a member can see it. A missing faction
            // manager yields none from this source.
            var seen = Shelter.LastKnownOf(op.Side).Where(kv => kv.Item1 != null && !kv.Item1.IsDeadOrDowned && kv.Item1.IsSpawned && fm != null
                    && fm.IsRelationshipHostile(op.Side, kv.Item1.Faction)
                    && (room.Contains(T(kv.Item2)) || room.Contains(T(kv.Item1.PositionWorld)) && Seen(op, kv.Item1))).Select(kv => kv.Item1).ToList();
            // Also counts the group's own known enemies standing in the room. Distinct removes
            // those found by both sources.
            if (op.Group?.KnownEnemies != null) seen.AddRange(op.Group.KnownEnemies.Where(e => e != null && !e.IsDeadOrDowned && room.Contains(T(e.PositionWorld))));
            return seen.Distinct().ToList();
        }

        private static bool Seen(Op op, Agent e)
        {
            try
            {
                // True when any member has line of sight to e. Any error counts as not seen.
                return op.Team.Any(a =>
                {
                    var at = default(Vector3);
                    return a.Map != null && LineOfSight.IsVisibleTo(a, e, a.Map, ref at, true);
                });
            }
            catch { return false; }
        }

        internal static void FrameTick()
        {
            if (Off) return;
            try
            {
                var now = Clock;
                // Throttles the tick to once per 0.5 of Clock. A clock that has gone backwards
                // runs the tick at once.
                if (now - _last < 0.5 && now >= _last) return;
                _last = now;
                var map = Ascent.Worlds.World.Active?.ActiveMap;
                if (map == null) return;
                DevOrder(map);
                if (now - _lastAuto >= 2 || now < _lastAuto)
                {
                    _lastAuto = now;
                    AutoOps(map);
                }
                // Steps a copy because Step can End the op. An error here is logged and skips the
                // remaining ops until the next tick.
                foreach (var op in Ops.ToList()) Step(map, op, now);
            }
            catch (Exception e)
            {
                CombatCoreMod.Log("search tick failed: " + e.Message);
            }
        }

        private static void Step(Map map, Op op, double clock)
        {
            // 1. Every member: still able? Still wanted by us? A player order outside a clear
            //    group is the player's to make.
            foreach (var a in op.Team.ToList())
            {
                // A member that is gone or down leaves, and the team goes on without it.
                if (a == null || !a.IsSpawned || a.IsDeadOrDowned) { Leave(a, "down"); continue; }
                if (a.Group == null && !a.Combat.IsDrafted) { Leave(a, "undrafted"); continue; }
                // A drafted member the player orders away leaves only itself: the team goes on.
                if (a.Group == null && !Superseding.Contains(a) && CoreTasks.PlayersOrder(a))
                {
                    // A player's order counts only if the pawn's running task is not the move this
                    // clear gave it.
                    if (!op.Moves.TryGetValue(a, out var mine) || a.ActiveTask != mine) Leave(a, "the player's order");
                }
            }

            var ready = op.Team.Count(a => NotReady(a) == null);
            // SearchRules.Abort decides from the number of able members, the starting size and the
            // time since the start.
            if (SearchRules.Abort(ready, op.Started, clock - op.Since))
            {
                Aborted++;
                // The log reason is chosen here: fewer than half able means the team is broken,
                // otherwise time ran out. For example, 2 of 5 able gives 4 < 5, so the team is
                // reported broken.
                End(op, ready * 2 < op.Started ? $"the team is broken ({ready} of {op.Started} able)" : "out of time (180s)");
                return;
            }

            var room = op.Room;
            switch (op.Phase)
            {
                case Phase.Stack:
                    // A member counts as stacked within 1.5 of its stack position.
                    var stacked = op.Team.Count(a => op.Spot.TryGetValue(a, out var s) && PlanarM(a.PositionWorld, s) <= 1.5);
                    if (SearchRules.StackReady(stacked, op.Team.Count, clock - op.PhaseSince))
                    {
                        op.Phase = Phase.Entry;
                        op.PhaseSince = clock;
                        op.NextEntryAt = clock;
                        op.Entered = 0;
                        op.Went.Clear();
                        // Sets the entry order by how near each stack spot is to the door tile.
                        // Members without a spot sort last, at 99.
                        op.EntryOrder = op.Team.OrderBy(a => op.Spot.TryGetValue(a, out var s) ? PlanarM(s, W(op.Door.Outer)) : 99).ToList();
                        CombatCoreMod.Log($"Search: {stacked} stacked{(stacked < Math.Min(SearchRules.StackNeed, op.Team.Count) ? " (waited 15s)" : "")} — going in, one at a time");
                    }
                    break;
                case Phase.Entry:
                    // One member goes in per turn, and the next turn opens 1.5 later on Clock.
                    if (clock >= op.NextEntryAt)
                    {
                        // Members who have left since stacking are skipped.
                        var order = op.EntryOrder.Where(a => op.Team.Contains(a)).ToList();
                        // When no able member is left to go in, the team moves to Sweep.
                        var next = order.FirstOrDefault(a => !op.Went.Contains(a) && NotReady(a) == null);
                        if (next == null)
                        {
                            op.Phase = Phase.Sweep;
                            op.PhaseSince = clock;
                            op.EnemySeenAt = clock;
                        }
                        else
                        {
                            op.Went.Add(next);
                            var spot = EntrySpot(map, op, op.Entered);
                            // No free entry cell: the member is still marked as gone and the slot
                            // advances, but NextEntryAt stays put, so the next member is tried on
                            // the next tick while this one keeps its stack spot.
                            if (!spot.HasValue)
                            {
                                Why("no entry spot");
                                op.Entered++;
                            }
                            else
                            {
                                op.Spot[next] = spot.Value;
                                op.Entered++;
                                Entries++;
                                op.NextEntryAt = clock + 1.5;
                                CombatCoreMod.Log($"Search: {Who(next)} goes in ({op.Went.Count} of {order.Count}) to {T(spot.Value)}, along the wall, out of the doorway's lane");
                                Hand(next);
                            }
                        }
                    }
                    break;
                default:
                    {
                        var inside = op.Team.Count(a => room.Contains(T(a.PositionWorld)) && NotReady(a) == null);
                        // With no able member inside for 8, the same room is stacked again. Index
                        // does not change.
                        if (inside == 0 && clock - op.PhaseSince >= 8)
                        {
                            CombatCoreMod.Log($"Search: nobody able inside room {op.Index + 1} — stacking again");
                            BeginRoom(map, op);
                        }
                        else
                        {
                            // Any known enemy in the room renews the timestamp, so Cleared is
                            // given the time since the last sighting.
                            if (EnemiesIn(op, room).Count > 0) op.EnemySeenAt = clock;
                            if (SearchRules.Cleared(inside, clock - op.EnemySeenAt))
                            {
                                // Marks the room clear and moves to the next room in the plan.
                                // Past the last room the whole building is clear and the op ends.
                                op.Clear.Add(room.Id);
                                RoomsCleared++;
                                CombatCoreMod.Log($"Search: room {op.Index + 1} of {op.Plan.Count} clear ({room.Tiles.Count} tiles, {inside} inside, no enemy it knows of in it for 3s)");
                                op.Index++;
                                if (op.Index >= op.Plan.Count)
                                {
                                    Buildings++;
                                    End(op, "the building is clear");
                                    return;
                                }
                                BeginRoom(map, op);
                            }
                        }
                        break;
                    }
            }

            foreach (var a in op.Team)
            {
                // A member that is off its spot tile and not running the clear's move is handed
                // again, for example after a fight task has pulled it away.
                if (op.Spot.TryGetValue(a, out var s) && T(a.PositionWorld) != T(s))
                {
                    if (!op.Moves.TryGetValue(a, out var mine) || a.ActiveTask != mine) Hand(a);
                }
            }
        }

        // A side's own group starts a clear when an enemy it knows of is indoors close by and none
        // stands in the open near it.
        private static void AutoOps(Map map)
        {
            var fm = World.Active?.FactionManager;
            if (fm == null) return;
            // Groups the spawned, living agents that belong to a group, one entry per group.
            foreach (var g in map.GetSpawnedEntities<Agent>().Where(x => x.Group != null && !x.IsDeadOrDowned).GroupBy(x => x.Group))
            {
                // A group with any member already in a clear is left alone.
                if (g.Any(x => Of.ContainsKey(x))) continue;
                if (Raids.Leaving(g.First())) { Why("auto: its group is leaving"); continue; }
                // Only ready members who are not posted and carry a ranged primary weapon count.
                var able = g.Where(x => NotReady(x) == null && !GuardPost.Posted(x)
                    && x.Inventory?.PrimaryWeapon is Weapon w && w.WeaponDec.IsRanged).ToList();
                if (able.Count < 2) { Why("auto: fewer than 2 able gunmen off a post"); continue; }
                var centre = able.Aggregate(Vector3.Zero, (s, x) => s + x.PositionWorld) / able.Count;
                // Known hostiles whose last known position is within 40 of the gunmen's centre.
                var near = Shelter.LastKnownOf(g.Key.Faction).Where(k => k.Item1 != null && !k.Item1.IsDeadOrDowned
                    && fm.IsRelationshipHostile(g.Key.Faction, k.Item1.Faction) && PlanarM(k.Item2, centre) <= 40).ToList();
                if (near.Count == 0) { Why("auto: no enemy it knows of near"); continue; }
                // Only rooms on the centre's level are built, so targets on another level never
                // match a room.
                var rooms = RoomsOn(map, T(centre).Y);

                bool InRoom(Vector3 at)
                {
                    try
                    {
                        // Asks the room manager for the tile's room; outdoor rooms and any error
                        // both count as not in a room.
                        return map.RoomManager.TryGetRoomData(T(at), out var data) && data?.parentRoom != null && !data.parentRoom.IsOutdoors;
                    }
                    catch { return false; }
                }

                Vector3? Indoors(Vector3 at)
                {
                    // A position in an indoor room counts as it is. Otherwise, a position within 3
                    // of an opening's outer tile counts as the inner tile of that opening.
                    if (InRoom(at)) return at;
                    var door = rooms.SelectMany(r => r.Openings.Where(x => x.Other < 0))
                        .OrderBy(x => PlanarM(W(x.Outer), at))
                        .FirstOrDefault();
                    // Writing it as !(d <= 3) also turns down a NaN distance.
                    if (door == null || !(PlanarM(W(door.Outer), at) <= 3)) return null;
                    return W(door.Inner);
                }

                var indoors = near.Where(k => Indoors(k.Item2).HasValue)
                    .Select(k => (k.Item1, Indoors(k.Item2).Value))
                    .OrderBy(k => PlanarM(k.Item2, centre))
                    .ToList();
                if (indoors.Count == 0) { Why("auto: none it knows of is indoors"); continue; }
                // Any enemy in the open within 20 stops the clear, so that fight is handled first.
                if (near.Any(k => !Indoors(k.Item2).HasValue && PlanarM(k.Item2, centre) <= 20)) { Why("an enemy in the open close by: that fight first"); continue; }
                // Clears toward the nearest indoor enemy. A refusal reason is counted under
                // WhyNot.
                var why = Start(map, able, T(indoors[0].Item2), false, $"{Who(indoors[0].Item1)} is indoors, {PlanarM(indoors[0].Item2, centre):0} m off");
                if (why != null) Why(why);
            }
        }

        internal static void Clamp(Agent a, ref Fight.Placement p)
        {
            // Only acts for a member that has a spot.
            if (Off || a == null || !Of.TryGetValue(a, out var op) || !op.Spot.TryGetValue(a, out var spot)) return;
            // Pins the placement slot to the spot at the pawn's own height. The allowed distance
            // is 1 while stacking and 0.5 otherwise.
            p.Slot = new Pos(spot.X, a.PositionWorld.Y, spot.Z);
            p.MaxFromSlot = op.Phase == Phase.Stack ? 1 : 0.5;
        }

        private static void Hand(Agent a)
        {
            try
            {
                // Marks the pawn while it is being re-tasked; the finally block clears the mark on
                // every path.
                Superseding.Add(a);
                if (a.Group != null)
                {
                    var task = Decide(a) as Task;
                    // No new task, or one the same as or equivalent to the running task, leaves
                    // the NPC as it is.
                    if (task == null || a.ActiveTask != null && (a.ActiveTask == task || task.IsEquivalent(a.ActiveTask))) return;
                    // The handoff is set only around the refresh and cleared even if the refresh
                    // throws.
                    NpcHandoff.Set(a, task);
                    try { a.RefreshActiveTask(); }
                    finally { NpcHandoff.Clear(a); }
                }
                else
                {
                    // A pawn with no group is only refreshed.
                    a.RefreshActiveTask();
                }
            }
            catch { }
            finally
            {
                Superseding.Remove(a);
            }
        }

        internal static object Decide(object pawn)
        {
            var a = pawn as Agent;
            // Returns the task the clear wants, or null to let other logic decide.
            if (Off || a == null || !Of.TryGetValue(a, out var op)) return null;
            try
            {
                var why = NotReady(a);
                if (why != null) { Why(why); return null; }
                if (!op.Spot.TryGetValue(a, out var spot)) return null;
                // Off its spot tile, the pawn keeps its running move if it has one. Otherwise it
                // gets a new move, stored in Moves so later checks can recognise it, but only if
                // the move can complete.
                if (T(a.PositionWorld) != T(spot))
                {
                    if (op.Moves.TryGetValue(a, out var mine) && a.ActiveTask == mine) return mine;
                    var move = new TaskMove(a, spot, false, false);
                    if (!move.CanComplete()) { Why("spot move can't complete"); return null; }
                    op.Moves[a] = move;
                    return move;
                }
                // Once on its spot, a pawn with no group is left to the player.
                if (a.Group == null) return null;
                var weapon = a.Inventory?.PrimaryWeapon;

                bool CanHit(Agent e)
                {
                    var at = default(Vector3);
                    try
                    {
                        return e != null && !e.IsDeadOrDowned && a.Attack.CanAttackTarget(e, ref at, weapon, true);
                    }
                    catch { return false; }
                }

                var fight = a.ActiveTask as TaskFight;
                var current = (fight != null ? GuardPost.FightTarget(fight) : null) as Agent;
                // A group NPC keeps its current fight while that target can still be hit.
                if (CanHit(current)) return a.ActiveTask;
                var known = a.Group.KnownEnemies;
                // Otherwise it fights the nearest known enemy it can hit. With none, it holds
                // posture, reusing a hold it already has.
                var target = known?.Where(e => e != null)
                    .OrderBy(e => e.PositionWorld.DistanceSquaredTo(a.PositionWorld))
                    .FirstOrDefault(CanHit);
                if (target != null)
                {
                    Fires++;
                    return new TaskFight(a, target);
                }
                if (NpcPosture.IsHeld(a)) return a.ActiveTask;
                return NpcPosture.HoldTask(a);
            }
            catch (Exception ex)
            {
                CombatCoreMod.Log("search decide failed: " + ex.Message);
                return null;
            }
        }

        private static void DevOrder(Map map)
        {
            try
            {
                // The file holds either "end" or "<pawn,pawn…> <target>", and it is deleted before
                // the text is used.
                if (!DevFiles.Exists(DevFile)) return;
                var text = File.ReadAllText(DevFile).Trim();
                File.Delete(DevFile);
                if (text == "end")
                {
                    // "end" stops every running clear.
                    foreach (var op in Ops.ToList()) End(op, "dev: end");
                    return;
                }
                var parts = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                var all = map.GetSpawnedEntities<Agent>().ToList();
                if (parts.Length < 2)
                {
                    CombatCoreMod.Log("DEV search: want \"<pawn,pawn…> <target pawn>\" or \"<pawn,pawn…> @x,z\"");
                    return;
                }

                Agent Find(string n)
                {
                    // Names match case-insensitively; the first match wins.
                    return all.FirstOrDefault(x => string.Equals(x.ShortNameOrLabel, n.Trim(), StringComparison.OrdinalIgnoreCase));
                }

                // Names that match no pawn are dropped, and Order then reports if nobody is left.
                var team = parts[0].Split(',').Select(Find).Where(x => x != null).ToList();
                Vector3? target = null;
                if (parts[1].StartsWith("@"))
                {
                    var xz = parts[1].Substring(1).Split(',');
                    // "@x,z" targets that tile at the terrain height there; anything else is taken
                    // as a pawn's name.
                    if (xz.Length == 2 && int.TryParse(xz[0], out var x) && int.TryParse(xz[1], out var z))
                        target = W(new Vector3I(x, map.GetTerrainHeightAtPosition(x, z), z));
                }
                else
                {
                    target = Find(parts[1])?.PositionWorld;
                }
                var result = !target.HasValue ? "no target " + parts[1] : Order(team, new double[] { target.Value.X, target.Value.Y, target.Value.Z });
                CombatCoreMod.Log("DEV search " + text + ": " + (result ?? "started"));
            }
            catch (Exception e)
            {
                CombatCoreMod.Log("DEV search failed: " + e.Message);
            }
        }

        internal static string Report()
        {
            // Produces one line of all counters, followed by the refusal reasons and their counts.
            return $"search and clear{(Off ? " (OFF)" : "")}: ordered {Ordered} a side's own {Auto} running {Ops.Count} stacks {Stacks} entries {Entries} rooms clear {RoomsCleared} buildings clear {Buildings} aborted {Aborted} fired {Fires} "
                + $"[not: {string.Join(", ", WhyNot.Select(kv => kv.Key + " " + kv.Value))}]";
        }

        /// <summary>
        /// Tiles are kept as (x, z) pairs on level Y, and Contains checks the level too.
        /// </summary>
        private sealed class RoomInfo
        {
            public int Id;
            public int Y;
            public bool Contains(Vector3I v) { return v.Y == Y && Tiles.Contains((v.X, v.Z)); }
            public HashSet<(int, int)> Tiles = new HashSet<(int, int)>();
            public List<Opening> Openings = new List<Opening>();
        }

        private sealed class Opening
        {
            /// <summary>
            /// Inner is the room-side tile and Outer the tile across the crossable edge. Other is
            /// the neighbouring room's id, or -1 for the open.
            /// </summary>
            public Vector3I Inner;
            public Vector3I Outer;
            public int Other = -1;
        }

        /// <summary>
        /// One running clear: its team, plan, current room and phase, plus the spots and tasks it
        /// has handed out.
        /// </summary>
        private sealed class Op
        {
            public FactionDec Side;
            public AgentGroup Group;
            public bool Ordered;
            public int Started;
            public List<RoomInfo> Rooms;
            public List<int> Plan;
            public int Index;
            public Phase Phase;
            public Opening Door;
            public int Entered;
            public double Since;
            public double PhaseSince;
            public double NextEntryAt;
            public double EnemySeenAt;
            /// <summary>
            /// The current plan room. Index must be below Plan.Count, and Step ends the op once
            /// Index passes the last room.
            /// </summary>
            public RoomInfo Room { get { return Rooms.First(r => r.Id == Plan[Index]); } }
            public List<Agent> Team = new List<Agent>();
            public HashSet<int> Clear = new HashSet<int>();
            /// <summary>
            /// The world position each member is held to, read by Decide, Clamp and Step.
            /// </summary>
            public Dictionary<Agent, Vector3> Spot = new Dictionary<Agent, Vector3>();
            /// <summary>
            /// The move tasks this clear issued, so its own tasks can be told apart from others.
            /// </summary>
            public Dictionary<Agent, Task> Moves = new Dictionary<Agent, Task>();
            public List<Agent> EntryOrder = new List<Agent>();
            /// <summary>
            /// Members already sent in during this entry phase.
            /// </summary>
            public HashSet<Agent> Went = new HashSet<Agent>();
        }

        /// <summary>
        /// Stack, then Entry, then Sweep, for each room; Step handles any value other than Stack or
        /// Entry as Sweep.
        /// </summary>
        private enum Phase
        {
            Stack = 0,
            Entry = 1,
            Sweep = 2,
        }
    }
}
