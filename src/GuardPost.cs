/*
 * Keeps NPC guards and drafted colonists on assigned posts and walks them back when they stray.
 * Group posts are rebuilt on every tick by FindPosts from non-player groups on a guard-area plan.
 * Colonist posts are set by Order and removed by StandDown or Drop, and they persist between
 * ticks. FrameTick runs about twice a second: it drops colonists who no longer qualify, advances
 * each walk back through Step, and calls Scan to start new walks. Ongoing walks live in Going,
 * keyed by agent. Decide and DecideHold are then asked which task a member should take, so both
 * read and write the same static dictionaries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Ascent.Engine;

namespace AshCombatCore;

// GUARD A POST — a stationed NPC guard stays on its ground, and a drafted
// colonist stays on the post it was given.

internal static class GuardPost
{
    internal const string Id = "core.guard_post";

    /// <summary>
    /// Read once when the type initialises: if the marker file exists in the temp folder, the
    /// feature stays off until restart, and every public entry point then returns early or empty.
    /// </summary>
    internal static readonly bool Off = File.Exists(
        Path.Combine(Path.GetTempPath(), "ashcombatcore.noguardpost"));

    /// <summary>
    /// If this file exists, the next tick runs Dev, which deletes the file, so each file written
    /// triggers exactly one debug action.
    /// </summary>
    private static readonly string DevFile = Path.Combine(Path.GetTempPath(), "ashcombatcore.guarddev");

    /// <summary>
    /// Counters that are only ever incremented and are printed by Report.
    /// </summary>
    internal static long Camps, Rings, Ordered, Returns, Leashed, AfterFight, EnemyLeft, Back, Holds,
                        FireFromPost, Dropped, DevCamps;
    /// <summary>
    /// EndWhy counts how walks back ended, keyed by reason. WhyNot counts why Scan skipped an
    /// off-post agent, plus failed walks back.
    /// </summary>
    private static readonly Dictionary<string, long> EndWhy = new(), WhyNot = new();
    private static void Why(string k)
    {
        WhyNot[k] = WhyNot.GetValueOrDefault(k) + 1;
    }

    /// <summary>
    /// Distance on the ground plane only, ignoring height: (0,5,0) to (3,0,4) gives 5 m.
    /// </summary>
    private static double PlanarM(Godot.Vector3 p, Godot.Vector3 q)
    {
        double dx = p.X - q.X, dz = p.Z - q.Z;
        return System.Math.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>
    /// Converts to a map cell and back, so the result is that cell's world position rather than the
    /// exact point.
    /// </summary>
    private static Godot.Vector3 Snap(Godot.Vector3 w)
    {
        return w.ToMapSpace().ToWorldSpace();
    }

    private static string Who(Ascent.Entities.Agent a)
    {
        return a?.ShortNameOrLabel ?? "nobody";
    }

    /// <summary>
    /// This file treats any agent without a group as a colonist; group members are looked up
    /// through their group instead.
    /// </summary>
    private static bool IsColonist(Ascent.Entities.Agent a)
    {
        return a.Group == null;
    }

    // The live posts, one per group, and colonists grouped by where they stand.
    internal static List<(Godot.Vector3 Centre, double R, List<Ascent.Entities.Agent> Members)> PostsNow()
    {
        // When the feature is off, the caller gets an empty list rather than stale posts.
        var posts = new List<(Godot.Vector3, double, List<Ascent.Entities.Agent>)>();
        if (Off)
        {
            return posts;
        }

        // One entry per group post, counting only its spawned members who are not dead or downed.
        foreach (var kv in Groups)
        {
            posts.Add((kv.Value.Centre, kv.Value.R,
                kv.Key.Agents.Where(m => m != null && m.IsSpawned && !m.IsDeadOrDowned).ToList()));
        }

        // Colonist posts are bucketed by centre X and Z divided by 6 and rounded. For example,
        // centres at x=10 and x=14 both round to 2 and share an entry, while x=16 rounds to 3.
        // Each entry takes the first centre and the largest radius in its bucket.
        foreach (var g in Colony.Where(kv => kv.Key != null && kv.Key.IsSpawned && !kv.Key.IsDeadOrDowned)
                     .GroupBy(kv => (System.Math.Round(kv.Value.Centre.X / 6f), System.Math.Round(kv.Value.Centre.Z / 6f))))
        {
            posts.Add((g.First().Value.Centre, g.Max(kv => kv.Value.R),
                       g.Select(kv => kv.Key).ToList()));
        }

        return posts;
    }

    /// <summary>
    /// Colonists are looked up by agent in Colony, and group members by their group in Groups; the
    /// result is null when neither holds a post.
    /// </summary>
    private static Post PostOf(Ascent.Entities.Agent a)
    {
        if (Off || a == null) return null;
        return a.Group == null ? (Colony.TryGetValue(a, out var p) ? p : null)
                               : (Groups.TryGetValue(a.Group, out var q) ? q : null);
    }

    // A raid CAMP a group is guarding — its ground [centre] with radius [r], if
    // that is what it is.
    internal static bool CampOf(Ascent.Maps.AgentGroup g, out Godot.Vector3 centre, out double r)
    {
        // Out parameters are set before any return because every path must assign them.
        centre = default; r = 0;
        // Only camps count: FindPosts labels siege rings "its siege ring", so this string
        // comparison excludes them.
        if (Off || g == null || !Groups.TryGetValue(g, out var p) || p.What != "its camp")
        {
            return false;
        }

        centre = p.Centre;
        r = p.R;
        return true;
    }

    // Every group holding a camp post right now.
    internal static IEnumerable<Ascent.Maps.AgentGroup> CampGroups =>
        Groups.Where(kv => kv.Value.What == "its camp").Select(kv => kv.Key).ToList();

    internal static bool WasCamp(Ascent.Maps.AgentGroup g)
    {
        // Answers from CampSeen, which outlives the post itself; a group stays here until
        // FindPosts prunes that set.
        return !Off && g != null && CampSeen.Contains(g);
    }

    internal static bool Posted(Ascent.Entities.Agent a)
    {
        return PostOf(a) != null;
    }

    internal static bool Returning(Ascent.Entities.Agent a)
    {
        return !Off && a != null && Going.ContainsKey(a);
    }

    // Pull a's placement in to its post.
    internal static void Clamp(Ascent.Entities.Agent a, ref Fight.Placement p)
    {
        // Moves the placement slot to the post centre at the agent's own height, and caps distance
        // from the slot by the post's ground.
        Post post = PostOf(a);
        if (post == null) return;
        p.Slot = new Pos(post.Centre.X, a.PositionWorld.Y, post.Centre.Z);
        p.MaxFromSlot = GuardRules.Ground(post.R);
    }

    /// <summary>
    /// Checks run in order and the first match wins, so a downed agent reports "down" even when it
    /// is also pinned. Null means ready. The returned text is used as a log reason and a WhyNot
    /// key, and Step compares it to "down" and "pinned".
    /// </summary>
    private static string NotReady(Ascent.Entities.Agent a)
    {
        if (a == null || a.IsDeadOrDowned || !a.IsSpawned || a.Combat == null) return "down";
        if (IsColonist(a) && !a.Combat.IsDrafted) return "not drafted";
        if (!IsColonist(a) && Raids.Leaving(a)) return "its group is leaving";
        if (Wounded.HoldsBack(a) || a.ActiveTask is Ascent.AI.TaskFlee) return "held back wounded, routing or fleeing";
        if (Withdrawal.Has(a))
        {
            return Withdrawal.InAdvance(a) ? "advancing (a charge or a bound forward)" : "withdrawing";
        }

        if (CoverDowned.Has(a)) return "guarding a downed friend";
        if (CombatMedic.Has(a)) return "a medic at work";
        if (Drag.Has(a)) return "dragging a friend";
        if (Fight.LevelOf(a) == SuppressionLevel.Pinned) return "pinned";
        return null;
    }

    // Quiet for 4s — no fire reaching it — and no enemy near it (within 4 m,
    // or seeing it within 60 m) sees it now.
    private static bool Quiet(Ascent.Entities.Agent a, double clock)
    {
        // An agent never recorded under fire gets double.MaxValue, so it counts as quiet.
        // Otherwise the elapsed time since the last hit is compared with GuardRules.QuietS.
        double last = Fight.LastUnderFire.TryGetValue(a, out var l) ? clock - l : double.MaxValue;
        return last >= GuardRules.QuietS && !Fight.SeenNow(a, Fight.ThreatsNear(a, 4, 60));
    }

    // ---- the colony's posts, set by another mod ---------------------------------

    // Posts the drafted colonists among [pawns] at [at] (or where each stands)
    // with radius [radiusM]; null when done, else why nobody was posted.
    internal static string Order(object pawns, double[] at, double radiusM)
    {
        if (Off)
        {
            return "guard a post is off";
        }

        // Accepts one agent or any enumerable, keeping only the Agent items; anything else becomes
        // an empty list.
        List<Ascent.Entities.Agent> given = pawns is Ascent.Entities.Agent one
            ? new List<Ascent.Entities.Agent> { one }
            : (pawns as System.Collections.IEnumerable)?.OfType<Ascent.Entities.Agent>().ToList()
              ?? new List<Ascent.Entities.Agent>();

        // Player-faction colonists who are not ready are named with their reason for the result
        // text. NotReady runs twice for each of them.
        List<string> notPosted = given
            .Where(x => x != null && IsColonist(x) && x.Faction == Ascent.Worlds.FactionDecOf.Player && NotReady(x) != null)
            .Distinct()
            .Select(x => Who(x) + " (" + NotReady(x) + ")")
            .ToList();
        List<Ascent.Entities.Agent> ready = given
            .Where(x => x != null && IsColonist(x) && x.Faction == Ascent.Worlds.FactionDecOf.Player && NotReady(x) == null)
            .Distinct()
            .ToList();
        // Nobody is posted unless at least one colonist is ready, and the refusal lists who was
        // skipped and why.
        if (ready.Count == 0)
        {
            return "no drafted colonist able to take a post (NPC guards follow their group's guard area)"
                   + (notPosted.Count > 0 ? ": " + string.Join(", ", notPosted) : "");
        }

        // A radius of zero or less falls back to the default.
        double radius = radiusM > 0 ? radiusM : GuardRules.DefaultRadiusM;
        Godot.Vector3? spot = null;
        // A point needs at least three coordinates. Reachability is tested from the first ready
        // colonist only, within 4 rings around the point, and the spot found is shared by everyone
        // posted.
        if (at != null && at.Length >= 3)
        {
            spot = ReachableNear(ready[0], new Godot.Vector3((float)at[0], (float)at[1], (float)at[2]), 4);
            if (!spot.HasValue)
            {
                return "nobody can reach that point";
            }
        }

        double clock = Game.Now() / 100.0;
        int walking = 0;
        foreach (Ascent.Entities.Agent a in ready)
        {
            // Escort and search duties are ended first, so they do not pull the colonist away from
            // the new post.
            Escort.EndFor(a);
            Search.EndFor(a);
            var post = new Post
            {
                Centre = spot ?? Snap(a.PositionWorld),
                R = radius,
                What = spot.HasValue ? "the ordered post" : "the post where it stood",
            };
            // Replaces any earlier post; a walk back toward the old post is ended just below.
            Colony[a] = post;
            if (Going.TryGetValue(a, out var r))
            {
                End(a, r, "a new post", clock);
            }

            // If the colonist is off the post and a walk back could be built, the walk is counted.
            // Otherwise its task is refreshed so it can react to the post, unless it is idle in
            // combat or on a task CoreTasks issued. Errors from the refresh are ignored.
            if (!GuardRules.OnPost(PlanarM(a.PositionWorld, post.Centre), radius)
                && SendBack(a, post, clock, "posted by a mod", true))
            {
                walking++;
            }
            else
            {
                try
                {
                    if (a.ActiveTask != null && a.ActiveTask is not Ascent.AI.TaskCombatIdle
                        && !CoreTasks.Issued(a.ActiveTask))
                    {
                        a.RefreshActiveTask();
                    }
                }
                catch
                {
                }
            }
        }

        // Counts calls that posted someone, not the number of colonists.
        Ordered++;
        CombatCoreMod.Log($"Guard: ordered by a mod — {ready.Count} colonist(s) posted{(spot.HasValue ? " at " + spot.Value.ToMapSpace() : " where each stands")}, radius {radius:0} m (ground {GuardRules.Ground(radius):0} m); {walking} walk to it{(notPosted.Count > 0 ? "; not posted: " + string.Join(", ", notPosted) : "")}");
        // Null signals success to the caller.
        return null;
    }

    // Takes the posts off the colonists among [pawns].
    internal static void StandDown(object pawns)
    {
        List<Ascent.Entities.Agent> given = pawns is Ascent.Entities.Agent one
            ? new List<Ascent.Entities.Agent> { one }
            : (pawns as System.Collections.IEnumerable)?.OfType<Ascent.Entities.Agent>().ToList()
              ?? new List<Ascent.Entities.Agent>();

        double clock = Game.Now() / 100.0;
        // Only colonists who actually hold a post are dropped; anyone else in the list is ignored.
        foreach (Ascent.Entities.Agent a in given.Where(x => x != null && Colony.ContainsKey(x)))
        {
            Drop(a, "stood down by a mod", clock);
        }
    }

    /// <summary>
    /// Removes the post, ends any walk back with the same reason, and logs the departure.
    /// </summary>
    private static void Drop(Ascent.Entities.Agent a, string why, double clock)
    {
        Colony.Remove(a);
        Dropped++;
        if (Going.TryGetValue(a, out var r))
        {
            End(a, r, why, clock);
        }

        CombatCoreMod.Log("Guard: " + Who(a) + " leaves its post — " + why);
    }

    // ---- the task a member is handed ---------------------------------------------

    // The walk back for a member on its way to its post, or null.
    internal static object Decide(object pawn)
    {
        // Only agents with a walk recorded in Going get a task from here.
        if (Off || pawn is not Ascent.Entities.Agent a || !Going.TryGetValue(a, out var r))
        {
            return null;
        }

        // Returning the same move instance that is already running keeps the walk from restarting.
        if (r.Move != null && ReferenceEquals(a.ActiveTask, r.Move))
        {
            return r.Move;
        }

        // A colonist under the player's order is left to the player, even mid-walk.
        if (IsColonist(a) && CoreTasks.PlayersOrder(a))
        {
            return null;
        }

        Post post = PostOf(a);
        if (post == null)
        {
            return null;
        }

        // Builds a fresh move, which overwrites r.Move. It returns null when no reachable spot is
        // found, so the game's own choice stands.
        return MoveBack(a, post, r);
    }

    // A group member on its ground whose foe is outside it: fight on, go back,
    // fire from the post at another enemy in its shot, or hold.
    internal static object DecideHold(object pawn)
    {
        // Only group members that can attack and are not already walking back are considered.
        if (Off || pawn is not Ascent.Entities.Agent a || a.Group == null || a.Attack == null || Going.ContainsKey(a))
        {
            return null;
        }

        Post post = PostOf(a);
        if (post == null || NotReady(a) != null)
        {
            return null;
        }

        try
        {
            HashSet<Ascent.Entities.Agent> enemies = a.Group.KnownEnemies;
            if (enemies == null || enemies.Count == 0)
            {
                return null;
            }

            Ascent.Entities.Weapon weapon = a.Inventory?.PrimaryWeapon;
            Ascent.AI.TaskFight fight = a.ActiveTask as Ascent.AI.TaskFight;
            // The target comes from the current fight, read via reflection, or else is the nearest
            // live known enemy.
            Ascent.Entities.Agent target = (fight != null ? FightTarget(fight) : null) as Ascent.Entities.Agent;
            if (target == null || target.IsDeadOrDowned)
            {
                target = enemies.Where(x => x != null && !x.IsDeadOrDowned)
                    .OrderBy(x => x.PositionWorld.DistanceSquaredTo(a.PositionWorld))
                    .FirstOrDefault();
            }

            if (target == null)
            {
                return null;
            }

            // entered asks whether the target is inside the post, inShot whether it can be hit
            // from here, and onGround whether the member stands within the post's ground.
            double fromM = PlanarM(a.PositionWorld, post.Centre);
            bool entered = GuardRules.Entered(PlanarM(target.PositionWorld, post.Centre), post.R);
            Godot.Vector3 aim = default;
            bool inShot = a.Attack.CanAttackTarget(target, ref aim, weapon, true);
            bool onGround = fromM <= GuardRules.Ground(post.R);
            Ascent.Entities.Agent other = null;
            // A second target is sought only when the first is outside the post and out of shot
            // while the member stands on its ground: the nearest known enemy it can attack.
            if (!entered && !inShot && onGround)
            {
                other = enemies.Where(x => x != null && !ReferenceEquals(x, target) && !x.IsDeadOrDowned)
                    .OrderBy(x => x.PositionWorld.DistanceSquaredTo(a.PositionWorld))
                    .FirstOrDefault(x =>
                    {
                        Godot.Vector3 s = default;
                        return a.Attack.CanAttackTarget(x, ref s, weapon, true);
                    });
            }

            // GuardRules.Decide maps the four facts to an action. For Fight, null is returned so
            // the game keeps choosing the fight itself.
            switch (GuardRules.Decide(entered, inShot, onGround, other != null))
            {
                case GuardRules.Act.Fight:
                    return null;
                case GuardRules.Act.GoBack:
                    // hand is false because the move is returned to the caller rather than pushed
                    // through RefreshActiveTask; Going[a].Move is the move SendBack just stored.
                    if (!SendBack(a, post, Game.Now() / 100.0, Who(target) + " is off its ground: no chase", false))
                    {
                        return null;
                    }

                    EnemyLeft++;
                    return Going[a].Move;
                case GuardRules.Act.FireFromPost:
                    // Already firing at that second target: the current task is kept so the attack
                    // does not restart.
                    if (a.ActiveTask is Ascent.AI.TaskFight current && ReferenceEquals(FightTarget(current), other))
                    {
                        return current;
                    }

                    FireFromPost++;
                    Note(a, $"fires from its post on {Who(other)} ({PlanarM(other.PositionWorld, a.PositionWorld):0} m) — not walking out to {Who(target)}, {PlanarM(target.PositionWorld, post.Centre):0} m from its post, outside its ground ({GuardRules.Ground(post.R):0} m)");
                    return new Ascent.AI.TaskFight(a, other);
                default:
                    // When NpcPosture already holds the member, its current task is kept so the
                    // hold is not rebuilt every call.
                    if (NpcPosture.IsHeld(a))
                    {
                        return a.ActiveTask;
                    }

                    Holds++;
                    Note(a, $"holds its post — {Who(target)} is {PlanarM(target.PositionWorld, post.Centre):0} m out, outside its ground ({GuardRules.Ground(post.R):0} m) and out of its shot: no walking out to it{(a.ActiveTask is Ascent.AI.TaskFight ? " (it was walking out)" : "")}");
                    return NpcPosture.HoldTask(a);
            }
        }
        catch (Exception e)
        {
            // Any failure is logged and yields null, leaving the game's own task choice in place.
            CombatCoreMod.Log("guard hold failed: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Reads the private "target" field of TaskFight; the result is null when the field was not
    /// found or the read fails.
    /// </summary>
    internal static Ascent.Entities.Entity FightTarget(Ascent.AI.TaskFight t)
    {
        try
        {
            return TargetField?.GetValue(t) as Ascent.Entities.Entity;
        }
        catch
        {
            return null;
        }
    }

    // One line per member every 15s at most.
    private static void Note(Ascent.Entities.Agent a, string what)
    {
        double clock = Game.Now() / 100.0;
        // At most one line per member per 15 clock units. The clock >= last test lets a clock that
        // has moved backwards log again at once.
        if (Logged.TryGetValue(a, out var last) && clock - last < 15 && clock >= last)
        {
            return;
        }

        // The throttle table is wiped past 300 entries, so a member may log again sooner than 15s.
        if (Logged.Count > 300)
        {
            Logged.Clear();
        }

        Logged[a] = clock;
        CombatCoreMod.Log($"Guard: {Who(a)} ({CombatCoreMod.TrainingOf(a).Tier}, {Game.SideOf(a)}, {PostOf(a)?.What}) {what}");
    }

    private static bool SendBack(Ascent.Entities.Agent a, Post post, double clock, string why, bool hand = true)
    {
        // The Return records when the walk started, how far off the member was and why, for the
        // log written when it ends.
        var r = new Return { Since = clock, FromM = PlanarM(a.PositionWorld, post.Centre), Why = why };
        // When no walk can be built, EndedAt is stamped so Scan waits 3s before trying this agent
        // again.
        if (MoveBack(a, post, r) == null)
        {
            Why("no way back to its post");
            EndedAt[a] = clock;
            return false;
        }

        Going[a] = r;
        Returns++;
        CombatCoreMod.Log($"Guard: {Who(a)} ({CombatCoreMod.TrainingOf(a).Tier}, {Game.SideOf(a)}) goes back to {post.What} — {why} ({r.FromM:0} m from it, radius {post.R:0} m)");
        if (hand)
        {
            Hand(a, r.Move);
        }

        return true;
    }

    /// <summary>
    /// Returns null, changing nothing, when no reachable spot exists or the move cannot complete.
    /// Otherwise it sets the agent to stand, registers the move with BestRange and stores it in
    /// r.Move.
    /// </summary>
    private static Ascent.AI.Task MoveBack(Ascent.Entities.Agent a, Post post, Return r)
    {
        Godot.Vector3? spot = SpotOnPost(a, post);
        if (!spot.HasValue)
        {
            return null;
        }

        var move = new Ascent.AI.TaskMove(a, spot.Value, false, false);
        if (!move.CanComplete())
        {
            return null;
        }

        a.Combat.DesiredPosture = Ascent.Entities.PostureTypeOf.Standing;
        BestRange.Track(move, a, Ascent.Entities.PostureTypeOf.Standing);
        r.Move = move;
        return move;
    }

    // A reachable spot on the post: the nearest of the game's own cells, or on
    // the way to the centre, half the radius in.
    private static Godot.Vector3? SpotOnPost(Ascent.Entities.Agent a, Post post)
    {
        // Group posts carry the plan's box, while colonist posts have none. Cells are sorted by
        // planar distance plus a tenth of the height gap: a cell 3 m away and 2 m higher scores
        // 3.2. Only the 40 best are tried.
        if (post.Box is Ascent.Engine.AabbI box)
        {
            Godot.Vector3 me = a.PositionWorld;
            int tried = 0;
            foreach (Godot.Vector3I cell in box.PositionsCovered().OrderBy(p =>
                     {
                         Godot.Vector3 pw = p.ToWorldSpace();
                         return PlanarM(pw, me) + System.Math.Abs(pw.Y - me.Y) * 0.1;
                     }))
            {
                if (++tried > 40)
                {
                    break;
                }

                Godot.Vector3 w = cell.ToWorldSpace();
                try
                {
                    if (a.PathFinder.IsPathReachable(w, Ascent.Maps.Pathfinder.PathEndBehavior.Normal))
                    {
                        return w;
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        // Without a box, the target is a point on the line from the centre toward the agent, at
        // min(R/2, distance) from the centre. With R=10 and the agent 20 m east, k=5/20=0.25,
        // giving 5 m east of centre. An agent already within 5 m gets its own spot, and one at the
        // centre gets the centre.
        Godot.Vector3 c = post.Centre;
        double dx = a.PositionWorld.X - c.X, dz = a.PositionWorld.Z - c.Z;
        double dist = System.Math.Sqrt(dx * dx + dz * dz);
        double k = dist < 0.001 ? 0 : System.Math.Min(post.R * 0.5, dist) / dist;
        return ReachableNear(a, Snap(new Godot.Vector3((float)(c.X + dx * k), c.Y, (float)(c.Z + dz * k))), 3);
    }

    /// <summary>
    /// Ring 0 tests the point itself; each later ring tests eight points at that offset along the
    /// axes and diagonals, not the whole ring. That makes 1+8×maxR checks, so 33 for maxR 4.
    /// Pathfinder errors are treated as unreachable.
    /// </summary>
    private static Godot.Vector3? ReachableNear(Ascent.Entities.Agent a, Godot.Vector3 w, int maxR)
    {
        for (int ring = 0; ring <= maxR; ring++)
        {
            (int, int)[] offsets = ring == 0
                ? new[] { (0, 0) }
                : new[] { (ring, 0), (-ring, 0), (0, ring), (0, -ring), (ring, ring), (-ring, -ring), (ring, -ring), (-ring, ring) };
            foreach (var (ox, oz) in offsets)
            {
                Godot.Vector3 spot = Snap(new Godot.Vector3(w.X + ox, w.Y, w.Z + oz));
                try
                {
                    if (a.PathFinder.IsPathReachable(spot, Ascent.Maps.Pathfinder.PathEndBehavior.Normal))
                    {
                        return spot;
                    }
                }
                catch
                {
                }
            }
        }

        return null;
    }

    /// <summary>
    /// A group member gets its task through NpcHandoff, which is set only around the refresh and
    /// cleared in finally even if the refresh throws. A colonist is refreshed only when it has no
    /// task, is idle in combat, or runs a task CoreTasks issued.
    /// </summary>
    private static void Hand(Ascent.Entities.Agent a, Ascent.AI.Task t)
    {
        try
        {
            if (a.Group != null && t != null)
            {
                NpcHandoff.Set(a, t);
                try { a.RefreshActiveTask(); }
                finally { NpcHandoff.Clear(a); }
            }
            else if (a.ActiveTask == null || a.ActiveTask is Ascent.AI.TaskCombatIdle || CoreTasks.Issued(a.ActiveTask))
            {
                a.RefreshActiveTask();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Stamps EndedAt so Scan waits 3s before starting another walk for this agent.
    /// </summary>
    private static void End(Ascent.Entities.Agent a, Return r, string why, double clock)
    {
        Going.Remove(a);
        EndedAt[a] = clock;
        if (why.StartsWith("back on")) Back++;
        // Reasons beginning "back on" carry the post's label, so they are folded into one EndWhy
        // key.
        string wk = why.StartsWith("back on") ? "back on its post" : why;
        EndWhy[wk] = EndWhy.GetValueOrDefault(wk) + 1;
        CombatCoreMod.Log($"Guard: {Who(a)} — {why} after {clock - r.Since:0}s (it was {r.FromM:0} m from its post: {r.Why})");
        // Still on the walk back: let the game choose its task again.
        if (a != null && !a.IsDeadOrDowned && a.Group != null && r.Move != null
            && a.ActiveTask == r.Move)
        {
            try
            {
                a.RefreshActiveTask();
            }
            catch
            {
            }
        }
    }

    // ---- frame tick -----------------------------------------------------------

    private static double _lastTick = double.NegativeInfinity;

    /// <summary>
    /// The whole tick is wrapped so that one failure is logged instead of escaping to the game
    /// loop.
    /// </summary>
    internal static void FrameTick()
    {
        try
        {
            Ascent.Maps.Map map = Ascent.Worlds.World.Active?.ActiveMap;
            if (map == null) return;

            double clock = Game.Now() / 100.0;
            // Runs at most every half clock unit; a clock that went backwards passes the test and
            // resets the throttle.
            if (clock - _lastTick < 0.5 && clock >= _lastTick) return;
            _lastTick = clock;

            // Debug trigger first.
            if (DevFiles.Exists(DevFile)) Dev(map);

            // FindPosts and Snapshot run before the Off check, so distances are still measured and
            // logged while the feature is off.
            FindPosts(map);
            Snapshot(clock);
            if (Off) return;

            // A copy is iterated because Drop and Remove change Colony during the loop. Unspawned
            // agents are removed silently.
            foreach (Ascent.Entities.Agent a in Colony.Keys.ToList())
            {
                if (a == null || !a.IsSpawned) { Colony.Remove(a); continue; }
                if (a.IsDeadOrDowned) { Drop(a, "went down", clock); continue; }
                if (a.Combat == null || !a.Combat.IsDrafted) { Drop(a, "undrafted", clock); continue; }
                // A ready colonist under the player's order loses its post, unless that order is
                // this code's own walk back.
                if (NotReady(a) == null && CoreTasks.PlayersOrder(a))
                {
                    if (!Going.TryGetValue(a, out var mr) || !ReferenceEquals(a.ActiveTask, mr.Move))
                    {
                        Drop(a, "the player's order", clock);
                    }
                }
            }

            // A copy is iterated because Step may end walks and remove them from Going.
            foreach (var kv in Going.ToList()) Step(kv.Key, kv.Value, clock);
            Scan(map, clock);

            // Past 300 entries every cooldown is forgotten at once.
            if (EndedAt.Count > 300) EndedAt.Clear();
        }
        catch (Exception e)
        {
            CombatCoreMod.Log("guard tick failed: " + e.Message);
        }
    }

    private static void Scan(Ascent.Maps.Map map, double clock)
    {
        // Covers every member of a group post and every posted colonist.
        foreach (Ascent.Entities.Agent a in
            Groups.Keys.SelectMany(g => g.Agents.ToList()).Concat(Colony.Keys.ToList()))
        {
            if (a == null || Going.ContainsKey(a) || a.IsDeadOrDowned || !a.IsSpawned) continue;
            if (Choke.Has(a)) continue;
            // A walk that ended less than 3s ago blocks a new one.
            if (EndedAt.TryGetValue(a, out var ended) && clock - ended < 3
                && clock >= ended) continue;

            Post post = PostOf(a);
            if (post == null) continue;

            double fromM = PlanarM(a.PositionWorld, post.Centre);
            // The on-post test runs before NotReady, so WhyNot counts only agents that are
            // actually off post.
            if (GuardRules.OnPost(fromM, post.R))
            {
                continue; // on the ground
            }
            string not = NotReady(a);
            if (not != null)
            {
                Why(not);
                continue;
            }

            // A member the player has ordered is the player's man until the player
            // puts his hand back.
            if (IsColonist(a) && CoreTasks.PlayersOrder(a))
            { continue;
            }


            TrainingTier tier = CombatCoreMod.TrainingOf(a).Tier;
            // The leash is checked before quiet, and the agent is skipped even when the walk
            // cannot be built.
            if (GuardRules.PastLeash(fromM, post.R, tier))
            {
                if (SendBack(a, post, clock, $"past its leash ({GuardRules.Ground(post.R) + GuardRules.LeashFor(tier):0} m{(tier == TrainingTier.Recruit ? ", a Recruit's" : "")})"
                                    + (a.ActiveTask is Ascent.AI.TaskFight ? ", walking out to a fight" : "")))
                { Leashed++; }
                continue;
            }

            // Otherwise a walk back starts only once the agent is quiet and not walking a patrol.
            if (Quiet(a, clock) && !Patrol.Walking(a)
                && SendBack(a, post, clock, "quiet here — not shot at lately, no enemy sees it"))
            { AfterFight++;
            }
        }
    }

    // ---- decide ---------------------------------------------------------------
    private static void Step(Ascent.Entities.Agent a, Return r, double clock)
    {
        // The order of checks decides which reason is logged: a lost post comes first, then a
        // not-ready reason, then the time or arrival test.
        Post post = PostOf(a);
        if (post == null) { End(a, r, "its post is gone (its group's plan changed)", clock); return; }

        string not = NotReady(a);
        // Being pinned does not end the walk; such an agent just waits further down.
        if (not != null && not != "pinned") { End(a, r, not == "down" ? "went down" : not, clock); return; }

        double fromM = PlanarM(a.PositionWorld, post.Centre);
        // GuardRules.ReturnOver decides from arrival and elapsed time; the label is chosen by
        // whether the agent is on the post.
        if (GuardRules.ReturnOver(GuardRules.OnPost(fromM, post.R), clock - r.Since))
        {
            End(a, r,
                GuardRules.OnPost(fromM, post.R) ? "back on " + post.What : "ran out its 60s",
                clock);
            return;
        }

        Ascent.AI.Task t = a.ActiveTask;
        // The walk is still underway — wait.
        if (r.Move != null && ReferenceEquals(t, r.Move)) return;

        if (IsColonist(a) && CoreTasks.PlayersOrder(a)) { End(a, r, "the player's order", clock); return; }
        if (not != null) return;

        // A colonist with any task other than idle combat is left alone. A group member is
        // redirected only from Watch, Hide or Idle.
        if (t != null && t is not Ascent.AI.TaskCombatIdle)
        {
            bool settled = a.Group != null && (t is Ascent.AI.TaskWatch
                          || t is Ascent.AI.TaskHide || t is Ascent.AI.TaskIdle);
            if (!settled) return;
        }

        // Rebuilds the move and hands it over, ending the walk if no route exists.
        if (MoveBack(a, post, r) == null) { End(a, r, "no way back", clock); return; }
        Hand(a, r.Move);
    }

    // ---- where it is -----------------------------------------------------------

    // Debugger, read from the dev file: "colony" posts the drafted colonists where
    // they stand; otherwise the largest hostile group on a guard plan is made a camp —
    // "camp" 30 m from the drafted colonists, "camp:D" D m out, "camp@x,z[,half]" at
    // that cell, "camp:far" at the reachable map corner furthest from them.
    private static void Dev(Ascent.Maps.Map map)
    {
        string kind = "camp";
        // The file is read and deleted; if either fails, the default "camp" is used.
        try { kind = File.ReadAllText(DevFile).Trim(); File.Delete(DevFile); } catch { }
        if (kind.Length == 0) kind = "camp";

        var drafted = map.GetSpawnedEntities<Ascent.Entities.Human>()
            .Where(h => h.Faction == Ascent.Worlds.FactionDecOf.Player && h.Combat != null
                    && h.Combat.IsDrafted && !h.IsDeadOrDowned)
            .Cast<Ascent.Entities.Agent>().ToList();
        if (kind == "colony")
        {
            // A null result from Order means success, and it is logged as "done".
            string err = Order(drafted, null, 0); // the whole drafted group holds its own ground
            CombatCoreMod.Log("Guard (dev): colony posted — " + (err ?? "done"));
            return;
        }

        // Candidates are non-player groups on an unfinished guard plan with at least two live
        // members, at least one of them hostile.
        var hostile = (map.AgentGroupManager?.Groups ?? Enumerable.Empty<Ascent.Maps.AgentGroup>())
            .Where(g => g?.Agents != null && g.Objective is Ascent.AI.Objective_GuardArea && !g.Objective.IsLeaving
                        && g.Faction != Ascent.Worlds.FactionDecOf.Player
                        && g.Agents.Count(m => !m.IsDeadOrDowned) >= 2
                        && g.Agents.Any(m => !m.IsDeadOrDowned && Game.SideOf(m) == Side.Hostile))
            .ToList();
        if (hostile.Count == 0 || drafted.Count == 0)
        {
            CombatCoreMod.Log($"Guard (dev): no hostile group on a guard plan ({hostile.Count}) or no drafted colonist ({drafted.Count})");
            return;
        }

        Godot.Vector3 col = drafted.Aggregate(Godot.Vector3.Zero, (s, x) => s + x.PositionWorld) / drafted.Count;
        // The largest group by live members wins; among equals, the one furthest from the
        // colonists' mean position wins, since Last is taken after ascending sorts.
        Ascent.Maps.AgentGroup g0 = hostile.OrderBy(g => g.Agents.Count(m => !m.IsDeadOrDowned))
            .ThenBy(g => PlanarM(CentreOf(g), col)).Last();
        Godot.Vector3 dir = CentreOf(g0) - col; dir.Y = 0;
        // A group standing on the colonists has no heading: fall back to +X.
        dir = dir.LengthSquared() < 0.01f ? new Godot.Vector3(1, 0, 0) : dir.Normalized();

        // "camp:D" is honoured only for D > 5. Anything else, including "camp:far" and "camp@",
        // keeps 30 m.
        float dist = 30;
        if (kind.StartsWith("camp:") && float.TryParse(kind.Substring(5),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out float dd) && dd > 5)
        { dist = dd; }


        Godot.Vector3I mid = (col + dir * dist).ToMapSpace();
        int half = 4;

        // A camp named by cell and half-size: "camp@x,z[,half]".
        if (kind.StartsWith("camp@"))
        {
            string[] f = kind.Substring(5).Split(',');
            if (f.Length >= 2 && int.TryParse(f[0], out int cx) && int.TryParse(f[1], out int cz))
            {
                // The cell's height comes from the terrain at that x,z.
                mid = new Godot.Vector3I(cx, map.GetTerrainHeightAtPosition(cx, cz), cz);
            }

            // A third field sets the half-size when it is at least 1; otherwise 4 is kept.
            if (f.Length >= 3 && int.TryParse(f[2], out int hh) && hh >= 1)
            {
                half = hh;
            }
        }

        if (kind == "camp:far")
        {
            Godot.Vector3I d = map.Data.Bounds;
            // The candidates are the four corners 12 cells in from the map edges. The reachable
            // one furthest from the colonists wins, tested from one live member. If none is
            // reachable, the earlier point stays.
            Godot.Vector3I[] corners =
            {
                new Godot.Vector3I(12, 0, 12), new Godot.Vector3I(d.X - 13, 0, 12),
                new Godot.Vector3I(12, 0, d.Z - 13), new Godot.Vector3I(d.X - 13, 0, d.Z - 13),
            };
            Ascent.Entities.Agent any = g0.Agents.First(m => !m.IsDeadOrDowned);
            Godot.Vector3I best = mid;
            double bestD = -1;
            foreach (Godot.Vector3I c0 in corners)
            {
                Godot.Vector3I c = new Godot.Vector3I(c0.X, map.GetTerrainHeightAtPosition(c0.X, c0.Z), c0.Z);
                Godot.Vector3 w = c.ToWorldSpace();
                bool rch = false;
                try { rch = any.PathFinder.IsPathReachable(w, Ascent.Maps.Pathfinder.PathEndBehavior.Normal); } catch { }
                double cd = PlanarM(w, col);
                if (rch && cd > bestD) { bestD = cd; best = c; }
            }
            mid = best;
            dist = (float)PlanarM(mid.ToWorldSpace(), col);
        }
        // The new bounds form a square of side 2×half centred on mid, keeping the old vertical
        // position and a height of at least 1.
        Ascent.Engine.AabbI bnd = g0.Objective.Bounds;
        g0.Objective.Bounds = new Ascent.Engine.AabbI(
            new Godot.Vector3I(mid.X - half, bnd.Position.Y, mid.Z - half), new Godot.Vector3I(half * 2, System.Math.Max(1, bnd.Size.Y), half * 2));
        // Forgetting the group lets FindPosts treat it as new, counting and logging it again on
        // the next tick.
        Raids.Forget(g0);
        Seen.Remove(g0);
        DevCamps++;
        CombatCoreMod.Log($"Guard (dev): {g0.Faction?.DecName} group of {g0.Agents.Count(m => !m.IsDeadOrDowned)} made a camp at {mid}, {dist:0} m out from the drafted colonists (was guarding {bnd.Position}+{bnd.Size})");
        foreach (Ascent.Entities.Agent m in g0.Agents.Where(m => !m.IsDeadOrDowned))
        {
            try { m.RefreshActiveTask(); } catch { }
        }
    }

    internal static void Started()
    {
        CombatCoreMod.Log(Off
            ? "guard a post OFF (ashcombatcore.noguardpost present)"
            : $"guard a post: on");
    }

    internal static string Report() =>
        $"guard a post{(Off ? " (OFF)" : "")}: camps {Camps} siege rings {Rings} colony orders {Ordered} posted now {Groups.Count} group(s) + {Colony.Count} colonist(s) "
        + $"went back {Returns} (past the leash {Leashed}, after the fight {AfterFight}, their enemy left the ground {EnemyLeft}) back on post {Back} "
        + $"held instead of walking out {Holds} fired from the post instead {FireFromPost} colonists dropped {Dropped} dev camps {DevCamps} "
        + $"ended [{string.Join(", ", EndWhy.Select(kv => kv.Key + " " + kv.Value))}] "
        + $"[not: {string.Join(", ", WhyNot.Select(kv => kv.Key + " " + kv.Value))}]";

    // The centre of a group's live members.
    internal static Godot.Vector3 CentreOf(Ascent.Maps.AgentGroup g)
    {
        var live = g.Agents.Where(m => !m.IsDeadOrDowned).ToList();
        // The mean world position of the group's live members.
        return live.Aggregate(Godot.Vector3.Zero, (s, x) => s + x.PositionWorld) / live.Count;
    }

    private sealed class Post
    {
        public Godot.Vector3 Centre;
        public double R;
        public Ascent.Engine.AabbI? Box; // non-null = the game's own ground, per cell
        public string What;
    }

    /// <summary>
    /// Groups is rebuilt on every tick, while Colony entries last until dropped.
    /// </summary>
    private static readonly Dictionary<Ascent.Maps.AgentGroup, Post> Groups = new();
    private static readonly Dictionary<Ascent.Entities.Agent, Post> Colony = new();
    /// <summary>
    /// Walks back in progress, one per agent.
    /// </summary>
    private static readonly Dictionary<Ascent.Entities.Agent, Return> Going = new();
    /// <summary>
    /// Groups already counted and logged by FindPosts.
    /// </summary>
    private static readonly HashSet<Ascent.Maps.AgentGroup> Seen = new();
    private static readonly Dictionary<Ascent.Entities.Agent, double> Logged = new();
    /// <summary>
    /// When each agent's last walk ended or failed, for Scan's 3s wait.
    /// </summary>
    private static readonly Dictionary<Ascent.Entities.Agent, double> EndedAt = new();

    private sealed class Return
    {
        /// <summary>
        /// Move is the walk task, Since the start clock, FromM the starting distance and Why the
        /// reason.
        /// </summary>
        public Ascent.AI.Task Move; public double Since, FromM; public string Why;
    }

    /// <summary>
    /// Groups ever seen as camps, kept for WasCamp after their post disappears.
    /// </summary>
    private static readonly HashSet<Ascent.Maps.AgentGroup> CampSeen = new();
    private static readonly System.Reflection.FieldInfo TargetField =
        typeof(Ascent.AI.TaskFight).GetField("target",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

    private static double _lastSnap = double.NegativeInfinity;

    /// <summary>
    /// Every 10 clock units, logs each live member's distance from its post, sorted per group, and
    /// each colonist's distance.
    /// </summary>
    private static void Snapshot(double clock)
    {
        if (Groups.Count == 0 && Colony.Count == 0) { return; }
        if (clock - _lastSnap < 10 && clock >= _lastSnap) { return; } // the ticker's age
        _lastSnap = clock; // day rollover: a negative age re-reads once, never stopped

        var parts = new List<string>();
        foreach (var kv in Groups)
        {
            var ds = kv.Key.Agents.Where(m => m != null && m.IsSpawned && !m.IsDeadOrDowned)
                .Select(m => PlanarM(m.PositionWorld, kv.Value.Centre))
                .OrderBy(d => d).ToList();
            if (ds.Count == 0) continue;
            parts.Add($"{kv.Value.What} r{kv.Value.R:0}/ground {GuardRules.Ground(kv.Value.R):0}: {string.Join(" ", ds.Select(d => d.ToString("0")))} m");
        }
        if (Colony.Count > 0)
        {
            parts.Add("colonists: " + string.Join(" ", Colony.Select(kv =>
                $"{Who(kv.Key)} {PlanarM(kv.Key.PositionWorld, kv.Value.Centre):0}")) + " m");
        }

        CombatCoreMod.Log($"Guard{(Off ? " (OFF, measured only)" : "")}: from their posts — " + string.Join("; ", parts));
    }

    // Find the posts on this map: every non-player group on a guard plan with a
    // live human in it holds the plan's bounds, as a siege ring or a camp.
    private static void FindPosts(Ascent.Maps.Map map)
    {
        // Groups is cleared first, so a group whose plan changes or ends loses its post on this
        // same tick.
        Groups.Clear();
        foreach (Ascent.Maps.AgentGroup g in map.AgentGroupManager?.Groups ?? Enumerable.Empty<Ascent.Maps.AgentGroup>())
        {
            if (g?.Agents == null || g.Faction == null || g.Faction == Ascent.Worlds.FactionDecOf.Player) continue;
            if (!(g.Objective is Ascent.AI.Objective_GuardArea objective) || objective.IsLeaving) continue;
            // Plans with zero-size bounds are ignored.
            if (objective.Bounds.Size == Godot.Vector3I.Zero) continue;

            if (!g.Agents.Any(m => m is Ascent.Entities.Human && !m.IsDeadOrDowned)) continue;
            // A tri-state answer from Raids.SiegeRing: false skips the group, true makes a siege
            // ring, and null makes a camp unless the group is on the colony.
            bool? ring = Raids.SiegeRing(g);
            if (ring == false) continue;
            if (ring != true && Raids.OnTheColony(g, map)) continue;
            Ascent.Engine.AabbI c = objective.Bounds;
            Groups[g] = new Post
            {
                Centre = c.Center.ToWorldSpace(),
                R = GuardRules.RadiusOf(c.Size.X, c.Size.Z),
                Box = c,
                What = ring == true ? "its siege ring" : "its camp",
            };
            // Counting and logging happen only the first time a group is seen.
            if (Seen.Add(g))
            {
                if (ring == true) Rings++;
                else { Camps++; CampSeen.Add(g); }
                CombatCoreMod.Log($"Guard: {g.Faction?.DecName} group of {g.Agents.Count(m => !m.IsDeadOrDowned)} ({Game.SideOf(g.Agents.First())}) holds {Groups[g].What} at {c.Center}, radius {Groups[g].R:0} m (ground {GuardRules.Ground(Groups[g].R):0} m)");
            }
        }
        // Both sets are pruned only past 100 entries, dropping groups that no longer hold a post
        // or are no longer on the map.
        if (Seen.Count > 100) Seen.RemoveWhere(g => !Groups.ContainsKey(g));
        if (CampSeen.Count > 100)
        {
            System.Collections.Generic.HashSet<Ascent.Maps.AgentGroup> live = new System.Collections.Generic.HashSet<Ascent.Maps.AgentGroup>(map.AgentGroupManager?.Groups ?? Enumerable.Empty<Ascent.Maps.AgentGroup>());
            CampSeen.RemoveWhere(g => !live.Contains(g));
        }
    }
}
