/*
 * Keeps the shared combat state and the helpers that AI behaviours query. Tick turns the game
 * clock into real seconds, decays suppression and morale shock, and re-polls agents' tasks once
 * per real second. It also logs the combined counters, at most every five seconds, and only when
 * the near-miss launch count has changed. The remaining helpers do four things: resolve a pawn's
 * placement from registered sources and then narrow it with clamps; list nearby enemies; run
 * line-of-sight checks; and scan nearby tiles for cover that hides a pawn from those enemies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;

namespace AshCombatCore
{
    internal static class Fight
    {
        /// <summary>
        /// Both trackers are shared by every caller and are decayed only in Tick, by the elapsed
        /// real seconds.
        /// </summary>
        internal static readonly SuppressionTracker Suppression = new SuppressionTracker();
        internal static readonly MoraleShockTracker Shock = new MoraleShockTracker();
        /// <summary>
        /// NaN means no clock reading has been taken yet, so the first call only seeds it.
        /// </summary>
        private static double _lastClock = double.NaN;
        /// <summary>
        /// Game clock units are divided by this, so 250 units of game time count as 2.5 real
        /// seconds.
        /// </summary>
        private const double GameSecondsPerRealSecond = 100.0;
        /// <summary>
        /// Together with _lastHookLog this throttles the log. Because _lastHookLog starts at
        /// DateTime.MinValue, the first change in launch count is logged at once.
        /// </summary>
        private static long _lastLaunches;
        private static DateTime _lastHookLog;

        /// <summary>
        /// Each call consumes the interval it returns, since it moves _lastClock forward. A second
        /// caller in the same tick would get 0. Example: a previous reading of 1000 and a current
        /// one of 1150 return 1.5. A non-positive clock returns 0 without touching the stored
        /// reading. A clock that went backwards stores the new reading but returns 0.
        /// </summary>
        internal static double RealSecondsSinceLast()
        {
            var now = Game.Now();
            if (now <= 0) return 0;
            if (double.IsNaN(_lastClock)) { _lastClock = now; return 0; }
            var d = now - _lastClock; _lastClock = now;
            return d <= 0 ? 0 : d / GameSecondsPerRealSecond;
        }

        internal static void Tick()
        {
            var dt = RealSecondsSinceLast();
            // A zero interval, such as the seeding call or a paused clock, skips decay, re-polling
            // and logging alike.
            if (dt <= 0) return;
            // Suppression fades at a per-pawn rate taken from that pawn's training, while shock
            // decays uniformly.
            Suppression.DecayAll(dt, p => CombatCoreMod.TrainingOf(p).DecayMult);
            Shock.DecayAll(dt);
            _sinceRepoll += dt;
            // The accumulator is reset to zero rather than reduced, so leftover time is dropped.
            // Two ticks of 0.6 reach 1.2, trigger one re-poll, and the extra 0.2 is lost.
            if (_sinceRepoll >= RepollSeconds) { _sinceRepoll = 0; Repoll(); }
            var launches = NearMiss.Launches;
            var segs = NearMiss.Segments;
            var count = NearMiss.Count;
            // This uses wall-clock UTC time, not the game clock. A busy fight therefore logs at
            // most once every five real seconds whatever the game speed.
            if (launches != _lastLaunches && (DateTime.UtcNow - _lastHookLog).TotalSeconds >= 5)
            {
                _lastLaunches = launches; _lastHookLog = DateTime.UtcNow;
                CombatCoreMod.Log($"hooks: {launches} launches, {segs} segments, {count} near misses, {Suppression.Count} pawn(s) suppressed, NPC cover moves {SeekCover.NpcMoves}, re-polls {Repolls} ({RepollChanges} changed a task, {NpcRepolls} NPCs sent to cover), firing positions marked {SeekCover.FiringMarked}, other-level cover tiles {OtherLevelCandidates} (moves up {SeekCover.HighGroundMoves}), flank: noticed {Flank.Noticed} turned {Flank.Turned} reported {Flank.Reported} unnoticed {Flank.Unnoticed}, better cover: moved {SeekCover.BetterMoves} stayed {SeekCover.BetterStayed} left blind cover {SeekCover.BlindMoves} (line blocked by a squadmate {SeekCover.LaneMoves}, firing tiles struck for a blocked line {SeekCover.LaneBlockedTiles}; holding in cover stays: {SeekCover.LaneWhyReport()}), spacing: picks changed {SeekCover.SpacedPicks} clumped pairs now {SeekCover.ClumpedPairs()}, {FireLanes.Report()}, {Targeting.Report()}, {ShotGuard.Report()}, {Sightings.Report()}, {Wounded.Report()}, {Surrender.Report()}, {MeleeBreak.Report()}, {Rally.Report()}, {Patrol.Report()}, {Ammo.Report()}, {Gunfire.Report()}, {Shelter.Report()}, {Raids.Report()}, {Withdrawal.Report()}, {Pursuit.Report()}, {FireDiscipline.Report()}, {CoverDowned.Report()}, {CombatMedic.Report()}, {Drag.Report()}, {Regroup.Report()}, {GuardPost.Report()}, {Escort.Report()}, {Choke.Report()}, {Search.Report()}, {Flanking.Report()}, {Suppressive.Report()}, {Morale.Report()}, {Pace.Report()}, {Overwatch.Report()}, {BestRange.Report()}, {AnswerFire.Report()}, {EmptyGun.Report()}, {BleedHalt.Report()}, {Stance.Report()}, NPC postures applied {NpcPosture.Applied} given back {NpcPosture.Restored} holds released {NpcPosture.Released}, peeks {Peek.Rises} (leans {Peek.Leans}) / shots {Peek.ShotsFired} / dropped early {Peek.Aborted} (line shut {Peek.LaneDrops}) [no peek: {Peek.WhyReport()}]; NPC cover asked: {SeekCover.NpcWhyReport()}; {Perf.Report()}");
            }
        }

        internal const double RepollSeconds = 1.0;
        private static double _sinceRepoll;
        internal static long Repolls;
        internal static long RepollChanges;
        internal static long NpcRepolls;

        /// <summary>
        /// Range passed to ThreatsNear when Repoll decides whether a grouped agent is in a fight.
        /// </summary>
        internal const double NpcFightM = 40.0;
        /// <summary>
        /// Measured in the same scaled seconds as LastUnderFire's stamps.
        /// </summary>
        internal const double UnderFireMemory = 6.0;
        /// <summary>
        /// Holds each agent's last hit time, in game clock divided by GameSecondsPerRealSecond.
        /// </summary>
        internal static readonly Dictionary<Agent, double> LastUnderFire = new Dictionary<Agent, double>();

        /// <summary>
        /// Scans with a radius above this value use the larger CoverMaxTilesWide cap instead of
        /// CoverMaxTiles.
        /// </summary>
        internal const int CoverRadiusTiles = 7;
        internal const int CoverMaxTiles = 56;
        internal const int CoverMaxTilesWide = 80;
        internal const int CoverDenseTiles = 3;
        internal static long OtherLevelCandidates;

        internal static void MarkUnderFire(Agent a)
        {
            if (a != null) LastUnderFire[a] = Game.Now() / GameSecondsPerRealSecond;
        }

        /// <summary>
        /// Example: an agent stamped at 10.0 still counts at 15.9 but not at 16.0. A null agent or
        /// one never stamped gives false.
        /// </summary>
        internal static bool RecentlyUnderFire(Agent a)
        {
            double t;
            return a != null && LastUnderFire.TryGetValue(a, out t) && Game.Now() / GameSecondsPerRealSecond - t < UnderFireMemory;
        }

        /// <summary>
        /// The tier depends on both the accumulated suppression and the pawn's effective
        /// resilience, so the same value can rank differently for different pawns.
        /// </summary>
        internal static SuppressionLevel LevelOf(object pawn)
        {
            return SuppressionPolicy.LevelOf(Suppression.ValueOf(pawn), CombatCoreMod.TrainingOf(pawn).EffectiveResilience);
        }

        /// <summary>
        /// Each living agent that is not leaving in a raid falls into at most one of three
        /// branches, tested in order. The branches cover grouped agents in a fight, grouped agents
        /// held in an NPC posture, and agents sitting in TaskCombatIdle.
        /// </summary>
        private static void Repoll()
        {
            try
            {
                var map = World.Active?.ActiveMap;
                if (map == null) return;
                foreach (var agent in map.GetSpawnedEntities<Agent>())
                {
                    if (agent.IsDeadOrDowned || Raids.Leaving(agent)) continue;
                    // Agents already in TaskCombatIdle are excluded here so that they reach the
                    // idle branch below. Agents with a pending handoff are skipped so that no
                    // second request is stacked on one.
                    if (agent.Group != null && !(agent.ActiveTask is TaskCombatIdle) && !NpcHandoff.Has(agent) && (RecentlyUnderFire(agent) || ThreatsNear(agent, 1, NpcFightM).Count > 0))
                    {
                        var asked = CombatCoreMod.Registry.Dispatch(Anchor.Npc, Game.SideOf(agent), agent, out _, Game.OnBehaviourError) as Task;
                        // The current task is refreshed only when the dispatched task differs from
                        // it. An equivalent answer leaves the agent untouched.
                        if (asked != null && (agent.ActiveTask == null || !asked.IsEquivalent(agent.ActiveTask)))
                        {
                            // The handoff exists only around the refresh. Because errors from the
                            // refresh are swallowed, Clear always runs and no handoff is left
                            // behind.
                            NpcHandoff.Set(agent, asked);
                            try { agent.RefreshActiveTask(); NpcRepolls++; }
                            catch { }
                            NpcHandoff.Clear(agent);
                        }
                        // This branch ends here even when nothing was dispatched, so a grouped
                        // fighting agent is never also treated as held or idle.
                        continue;
                    }
                    // A held posture is released by refreshing the task, but not while the agent
                    // is listening for gunfire or withdrawing.
                    if (agent.Group != null && NpcPosture.IsHeld(agent) && !NpcHandoff.Has(agent) && !Gunfire.Listening(agent) && !Withdrawal.Has(agent))
                    {
                        try { agent.RefreshActiveTask(); NpcPosture.Released++; }
                        catch { }
                        continue;
                    }
                    var idle = agent.ActiveTask as TaskCombatIdle;
                    if (idle == null) continue;
                    Repolls++;
                    try { agent.RefreshActiveTask(); }
                    catch (Exception e) { CombatCoreMod.Log($"re-poll of {agent.ShortNameOrLabel} failed: {e.Message}"); continue; }
                    // This is a reference comparison: a refresh that yields the same task object
                    // is not counted as a change.
                    if (agent.ActiveTask != idle) RepollChanges++;
                }
            }
            catch (Exception e) { CombatCoreMod.Log($"re-poll failed: {e.Message}"); }
        }
        internal static readonly List<Action<object, object, double, double>> NearMissListeners = new List<Action<object, object, double, double>>();
        internal static readonly List<Action<object, double, double>> CaughtListeners = new List<Action<object, double, double>>();

        /// <summary>
        /// Named placement callbacks. The first one in list order that returns a non-null
        /// dictionary decides the placement.
        /// </summary>
        internal static readonly List<KeyValuePair<string, Func<object, Dictionary<string, object>>>> PlacementSources = new List<KeyValuePair<string, Func<object, Dictionary<string, object>>>>();

        /// <summary>
        /// When Known is false, no source answered and the remaining fields hold the defaults.
        /// </summary>
        internal struct Placement
        {
            public bool Known;
            /// 1.0 = full. Multiplies the cover/threat weight in the pick.
            public double CoverWeight;
            /// Where the squad wants this pawn roughly to stand.
            public Pos Slot;
            /// Distance ceiling from the pawn, in tiles-equivalents.
            public double MaxRunTiles;
            /// And from the slot. NaN if there is no such limit.
            public double MaxFromSlot;
        }

        /// <summary>
        /// The sourced placement passes through five clamps in a fixed order. Each one sees what
        /// the earlier clamps left in the struct.
        /// </summary>
        internal static Placement PlacementOf(Agent a)
        {
            var r = SourcedPlacementOf(a);
            GuardPost.Clamp(a, ref r);
            Choke.Clamp(a, ref r);
            CoverDowned.Clamp(a, ref r);
            Escort.Clamp(a, ref r);
            Search.Clamp(a, ref r);
            return r;
        }

        private static Placement SourcedPlacementOf(Agent a)
        {
            KeyValuePair<string, Func<object, Dictionary<string, object>>>[] sources;
            // The snapshot is taken under the lock, so the callbacks run outside it and a source
            // added meanwhile cannot disturb the loop.
            lock (PlacementSources) sources = PlacementSources.ToArray();
            foreach (var s in sources)
            {
                Dictionary<string, object> d;
                // A source that throws is logged and skipped, and the next source is still tried.
                try { d = s.Value(a); }
                catch (Exception e) { CombatCoreMod.Log($"placement source {s.Key} threw: {e.Message}"); continue; }
                if (d == null) continue;
                // A missing, null or unconvertible entry falls back to the default. For example, a
                // boxed int 3 under "maxRunTiles" becomes 3.0.
                double Num(string k, double dflt)
                {
                    object v; if (!d.TryGetValue(k, out v) || v == null) return dflt;
                    try { return Convert.ToDouble(v); } catch { return dflt; }
                }
                var me = PosOf(a);
                return new Placement
                {
                    Known = true,
                    CoverWeight = Num("coverWeight", 1.0),
                    Slot = d.ContainsKey("slotX") ? new Pos(Num("slotX", me.X), Num("slotY", me.Y), Num("slotZ", me.Z)) : me,
                    MaxRunTiles = Num("maxRunTiles", 7.0),
                    MaxFromSlot = Num("maxFromSlot", double.NaN)
                };
            }
            // These defaults match the ones a source would get by returning an empty dictionary,
            // apart from Known.
            return new Placement { Known = false, CoverWeight = 1.0, Slot = PosOf(a), MaxRunTiles = 7.0, MaxFromSlot = double.NaN };
        }

        internal static void NoteHit(object victim, object shooter, double dealt)
        {
            // Victims that are not Agents are ignored entirely, while a shooter that is not an
            // Agent is passed on as null.
            var a = victim as Agent; if (a == null) return;
            CoverDowned.NoteHit(a, shooter as Agent, dealt);
            Surrender.NoteHit(a, shooter as Agent, dealt);
            NearMiss.NoteHit(a, shooter as Agent);
            MarkUnderFire(a);
            double k = NearMissPolicy.HitIntensity(dealt);
            // A hit adds suppression only when the policy gives it a positive intensity, but every
            // hit still marks the victim as under fire.
            if (k > 0) Suppression.Add(a, k);
        }

        /// <summary>
        /// Returns up to max living enemies within rangeM, nearest first. Only agents whose faction
        /// the manager ranks as Enemy count, and surrendered ones are excluded. Distances are
        /// compared squared, so the default 80 means 6400. A missing map, faction manager or
        /// faction, or any exception, yields an empty list.
        /// </summary>
        internal static List<Agent> ThreatsNear(Agent h, int max = 3, double rangeM = 80.0)
        {
            try
            {
                var map = h.Map; var fm = World.Active?.FactionManager;
                if (map == null || fm == null || h.Faction == null) return new List<Agent>();
                var r2 = rangeM * rangeM;
                return map.GetSpawnedEntities<Agent>()
                    .Where(a => a != h && !a.IsDeadOrDowned && a.Faction != null && a.Faction != h.Faction
                        && !Surrender.Out(a)
                        && fm.GetRelationship(a.Faction, h.Faction) == FactionRelationship.Enemy
                        && a.PositionWorld.DistanceSquaredTo(h.PositionWorld) <= r2)
                    .OrderBy(a => a.PositionWorld.DistanceSquaredTo(h.PositionWorld)).Take(max).ToList();
            }
            catch { return new List<Agent>(); }
        }

        /// <summary>
        /// Returns true at the first threat for which the line check succeeds, with the pawn placed
        /// at the given point in the given posture. An empty list or a missing map gives false.
        /// </summary>
        internal static bool SeenAt(Agent h, List<Agent> threats, Vector3 at, PostureType posture)
        {
            var map = h.Map; if (map == null) return false;
            var hit = default(Vector3);
            foreach (var t in threats)
                if (LineOfSight.IsVisibleTo(h, t, map, at, posture, ref hit)) return true;
            return false;
        }

        // The enemy's line from where they are standing. Fails safe to false: an enemy with no line (wall, out of range) is not covering this tile.
        internal static bool UnderGuns(Agent enemy, Agent pawn)
        {
            try
            {
                var map = pawn.Map; if (map == null || enemy == null || enemy.IsDeadOrDowned) return false;
                // This floor of 3 means an enemy with no ranged weapon still threatens at close
                // quarters.
                var range = 3f;
                var w = enemy.Combat?.ActiveWeapon ?? enemy.Inventory?.PrimaryWeapon;
                if (w?.WeaponDec != null && w.WeaponDec.IsRanged) range = Math.Max(range, w.WeaponDec.Range);
                // Range is checked before the costlier line test. For example, a weapon range of
                // 25 against a distance of 30 returns false at once.
                if (enemy.PositionWorld.DistanceSquaredTo(pawn.PositionWorld) > range * range) return false;
                var from = enemy.PositionWorld;
                return LineOfSight.IsVisibleTo(enemy, pawn, map, ref from);
            }
            catch { return false; }
        }
        /// <summary>
        /// Unlike SeenAt, this passes the threat first and the pawn second, and uses everyone's
        /// current positions.
        /// </summary>
        internal static bool SeenNow(Agent h, List<Agent> threats)
        {
            var map = h.Map; if (map == null) return false;
            var seen = default(Vector3);
            foreach (var t in threats)
                if (LineOfSight.IsVisibleTo(t, h, map, ref seen)) return true;
            return false;
        }

        // Candidate cover spots near the pawn, and what each one sees of the threats.
        internal static List<CoverCandidate> CoverCandidatesNear(Agent pawn, List<Agent> threats, int radiusTiles, Vector3? around = null)
        {
            var list = new List<CoverCandidate>();
            try
            {
                // With no threats there is nothing to hide from, so no tiles are probed.
                if (threats == null || threats.Count == 0) return list;
                // Passing around moves the scan's centre away from the pawn, for example to a
                // squad slot.
                var here = (around ?? pawn.PositionWorld).ToMapSpace();
                // The walkability of surrounding data cells, level by level.
                MapDataCache.Layer<TraversableTypeDec>? walk = null;
                // If the walkability layer cannot be read, LevelAt returns every probe on the
                // pawn's own level.
                try { walk = pawn.Map?.MapDataCache?.GetTraversableTileTypeLayer(); } catch { }
                // Beyond radius 3 only even offsets are probed; nearest first.
                var pts = new List<Vector3I>();
                for (int dx = -radiusTiles; dx <= radiusTiles; dx++)
                    for (int dz = -radiusTiles; dz <= radiusTiles; dz++)
                    {
                        if (dx == 0 && dz == 0) continue;
                        int r = dx * dx + dz * dz;
                        if (r > radiusTiles * radiusTiles) continue;
                        // Beyond a squared distance of 9 (radius 3), only offsets with both
                        // coordinates even are kept. So (3,0) and (2,2) are kept, (4,0) is kept,
                        // and (4,1) is dropped.
                        if (r > 9 && ((dx & 1) != 0 || (dz & 1) != 0)) continue;
                        pts.Add(LevelAt(pawn.Map, walk, here.X + dx, here.Y, here.Z + dz));
                    }
                // LevelAt changes only Y, so this sort on X and Z gives the same order as the
                // offsets' horizontal distance.
                pts.Sort((a, b) => ((a.X - here.X) * (a.X - here.X) + (a.Z - here.Z) * (a.Z - here.Z)).CompareTo((b.X - here.X) * (b.X - here.X) + (b.Z - here.Z) * (b.Z - here.Z)));
                // After sorting, only the nearest 56 probes are tested, or 80 when the radius
                // exceeds CoverRadiusTiles.
                foreach (var p in pts.Take(radiusTiles > CoverRadiusTiles ? CoverMaxTilesWide : CoverMaxTiles))
                {
                    var at = p.ToWorldSpace();
                    // A tile is kept only if a prone pawn is hidden there. The standing flag can
                    // be true only when the crouching flag already is.
                    if (SeenAt(pawn, threats, at, PostureTypeOf.Prone)) continue;
                    var croucher = !SeenAt(pawn, threats, at, PostureTypeOf.Crouching);
                    var stander = croucher && !SeenAt(pawn, threats, at, PostureTypeOf.Standing);
                    list.Add(new CoverCandidate(new Pos(at.X, at.Y, at.Z), stander, croucher, true));
                    if (p.Y != here.Y) OtherLevelCandidates++;
                }

            }
            catch (Exception e) { CombatCoreMod.Log($"cover scan failed: {e.Message}"); }
            return list;
        }

        // The walkable surface at a column: one level up, the same level, or one level down, else the given point.
        private static Vector3I LevelAt(Map map, MapDataCache.Layer<TraversableTypeDec>? walk, int x, int y, int z)
        {
            var given = new Vector3I(x, y, z);
            if (!walk.HasValue || map == null) return given;
            var layer = walk.Value;
            // A level counts as surface when it is walkable and the tile above it is empty or
            // missing, or when it is the top level. Any exception counts as not surface.
            bool Surface(int yy)
            {
                try
                {
                    if (layer.GetData(new Vector3I(x, yy, z)) != TraversableTypeDecOf.Walkable) return false;
                    if (yy + 1 >= layer.yMax) return true;
                    return map.GetTileAt(new Vector3I(x, yy + 1, z))?.IsEmpty ?? true;
                }
                catch { return false; }
            }
            // The level above is tried first, then the same level, then the one below. The y > 0
            // test keeps the lowest level from probing below zero.
            if (Surface(y + 1)) return new Vector3I(x, y + 1, z);
            if (Surface(y)) return given;
            if (y > 0 && Surface(y - 1)) return new Vector3I(x, y - 1, z);
            return given;
        }

        // Where the ground is, in the walking pass's own coordinates: per level near the pawn, how many tiles hold terrain, how many are walkable and how many of those are open surface, plus the nearest walkable level above.
        internal static string LevelCensus(Agent a, int r = 7)
        {
            try
            {
                var m = a.Map; var c = a.PositionWorld.ToMapSpace();
                var layer = m.MapDataCache.GetTraversableTileTypeLayer();
                var rows = new List<string>();
                // Reports five levels, from two below to two above, each over a square of (2r+1)^2
                // tiles, which is 225 for r = 7.
                for (int dy = -2; dy <= 2; dy++)
                {
                    int walk = 0, surf = 0, terr = 0;
                    for (int dx = -r; dx <= r; dx++) for (int dz = -r; dz <= r; dz++)
                    {
                        var p = new Vector3I(c.X + dx, c.Y + dy, c.Z + dz);
                        if (p.Y < 0 || p.Y >= layer.yMax) continue;
                        // A missing tile gives null, and the ?? then makes it false, so only tiles
                        // that exist and are not empty count as terrain.
                        if (!m.GetTileAt(p)?.IsEmpty ?? false) terr++;
                        if (layer.GetData(p) != TraversableTypeDecOf.Walkable) continue;
                        walk++;
                        if (p.Y + 1 < layer.yMax && !(m.GetTileAt(new Vector3I(p.X, p.Y + 1, p.Z))?.IsEmpty ?? true)) continue;   // blocked a row up
                        surf++;
                    }
                    rows.Add($"{(dy >= 0 ? "+" : "")}{dy}: terrain {terr} walk {walk} surface {surf}");
                }
                // and the nearest Walkable level above the footprint's
                string up = "no higher ground within 40";
                int best = int.MaxValue;
                var bestP = default(Vector3I);
                // This search covers a square of ±40 tiles one level above, not a circle. Skipping
                // when d2 >= best keeps the first tile found among equally near ones.
                for (int dx = -40; dx <= 40; dx++) for (int dz = -40; dz <= 40; dz++)
                {
                    int d2 = dx * dx + dz * dz; if (d2 >= best) continue;
                    var p = new Vector3I(c.X + dx, c.Y + 1, c.Z + dz);
                    if (p.Y >= layer.yMax || layer.GetData(p) != TraversableTypeDecOf.Walkable) continue;
                    best = d2; bestP = p;
                }
                if (best != int.MaxValue)
                {
                    int n = 0;
                    // Counts the walkable tiles in the 11×11 square on that level, centred on the
                    // nearest higher tile.
                    for (int dx = -5; dx <= 5; dx++) for (int dz = -5; dz <= 5; dz++)
                        if (layer.GetData(new Vector3I(bestP.X + dx, bestP.Y, bestP.Z + dz)) == TraversableTypeDecOf.Walkable) n++;
                    up = $"nearest higher ground at offset {bestP.X - c.X},{bestP.Z - c.Z} ({n} tiles of it within 5)";
                }
                return $"tile {c}, world Y {a.PositionWorld.Y:0.00}, levels {layer.yMax} — " + string.Join(" | ", rows) + " — " + up;
            }
            catch (Exception e) { return $"census failed: {e.Message}"; }
        }

        internal static Pos PosOf(Agent a)
        {
            var p = a.PositionWorld;
            return new Pos(p.X, p.Y, p.Z);
        }

        /// <summary>
        /// Narrows doubles to float, so very large coordinates lose precision on the way back to a
        /// Vector3.
        /// </summary>
        internal static Vector3 Vec(Pos p)
        {
            return new Vector3((float)p.X, (float)p.Y, (float)p.Z);
        }
    }
}
