using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using static Ascent.Maps.Pathfinder;
using Ascent.Worlds;
using Godot;

namespace AshCombatCore
{
	/// <summary>
	/// "Take shelter": when an enemy the person's side knows about is near, a person who is not
	/// a fighter stops the work, or the group's plan, and gets out of it. The spot is picked
	/// once per spell: indoors within 40 m if a room tile is out of the enemy's sight, else
	/// behind cover hidden to a crouching man, else a patch of ground away from the enemy.
	/// A Hold there keeps the person down (crouched, or flat when seen) until the danger has
	/// been gone for ten seconds.
	///
	/// Off with `echo off > %TEMP%\ashcombatcore.noshelter`.
	/// </summary>
	internal static class Shelter
	{
		internal static readonly bool Off = System.IO.File.Exists(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ashcombatcore.noshelter"));
		internal static readonly bool Debug = System.IO.File.Exists(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ashcombatcore.shelterdebug"));
		private static readonly System.Random Roll = new System.Random();
		private sealed class State
		{
			public double Since;
			public double LastDanger;
			public List<(Agent enemy, Vector3 at)> Threats = new List<(Agent, Vector3)>();
			public double PickedAt = double.NegativeInfinity;
			public Vector3? Spot;
			public ShelterRules.Kind Kind;
			public bool Picked;
			public bool Heard;
			public string Cause;
			public Task Move;
			public Task Hold;
			public PostureType HoldPosture = PostureTypeOf.Crouching;
			/// <summary>The posture required on the walk to the spot — prone when crawling,
			/// otherwise null and left to the engine.</summary>
			public PostureType MovePosture;
		}
		private static readonly Dictionary<Agent, State> States = new Dictionary<Agent, State>();
		/// <summary>Counters for the report.</summary>
		internal static long Started, FromSight, FromSound, Indoors, AlreadyIndoors, Hidden, Away, Nowhere, Repicked;
		internal static long Ended, Joined;
		internal static long SeenCrouched, Crawls, SeenCrawling, Routs, WalkedUnderFire;
		/// <summary>Went flat on the hold because the spot is in an enemy's sight.</summary>
		internal static long LayFlat, SeenFlat;
		/// <summary>Counted reasons a scan or a start was skipped, for the report.</summary>
		private static readonly Dictionary<string, long> WhyNot = new Dictionary<string, long>();
		private static void Why(string k)
		{
			WhyNot[k] = WhyNot.GetValueOrDefault(k) + 1;
		}
		internal const string Id = "core.take_shelter";
		private static double _lastTick, _lastSight, _lastTrace;
		/// <summary>Tasks whose posture has already been counted as seen.</summary>
		private static readonly HashSet<Task> PostureSeen = new HashSet<Task>();
		/// <summary>
		/// What each side knows of its enemies — when, where, and whether it was seen or only
		/// heard. Knowledge is shared by the whole side.
		/// </summary>
		private static readonly Dictionary<FactionDec, Dictionary<Agent, (double at, Vector3 where, bool heard)>> Known =
			new Dictionary<FactionDec, Dictionary<Agent, (double at, Vector3 where, bool heard)>>();
		/// <summary>
		/// Records an enemy as known to a side. Stale entries are pruned once the map grows large.
		/// </summary>
		private static void Remember(FactionDec side, Agent e, Vector3 pos, bool heard, double clock)
		{
			if (side == null || e == null) return;
			if (!Known.TryGetValue(side, out var map)) Known[side] = map = new Dictionary<Agent, (double, Vector3, bool)>();
			if (map.Count > 300)
				foreach (var stale in map.Where(kv => !Threat(kv.Key, kv.Value.at, clock)).Select(kv => kv.Key).ToList())
					map.Remove(stale);
			// Hearing a man does not overwrite a fresh sighting of him.
			if (heard && map.TryGetValue(e, out var was) && !was.heard && clock - was.at < 1) return;
			map[e] = (clock, pos, heard);
		}
		/// <summary>A shot heard by the listener: his side now knows where the shooter fired from.</summary>
		internal static void Heard(Agent listener, Agent shooter, Vector3 origin)
		{
			if (Off || listener?.Faction == null || shooter == null) return;
			Remember(listener.Faction, shooter, origin, true, Game.Now() / 100.0);
		}
		private static string Who(Agent a)
		{
			return a.Faction == FactionDecOf.Player ? a.ShortNameOrLabel : $"{a.ShortNameOrLabel} ({Game.SideOf(a)})";
		}
		private static bool Hostile(Agent me, Agent e)
		{
			try
			{
				return e.Faction != null && me.Faction != e.Faction
					&& World.Active.FactionManager.IsRelationshipHostile(me.Faction, e.Faction);
			}
			catch
			{
				return false;
			}
		}
		private static float RangeOf(Agent e)
		{
			try
			{
				var w = e.Inventory?.PrimaryWeapon;
				return w != null && w.WeaponDec.IsRanged ? w.WeaponDec.Range : 0f;
			}
			catch
			{
				return 0f;
			}
		}
		// Enemies that someone of the colony can see right now.
		private static readonly HashSet<Agent> ColonySees = new HashSet<Agent>();
		/// <summary>
		/// Why this person can not start sheltering — or null when he can.
		/// </summary>
		private static string NotSheltering(Agent a)
		{
			if (!(a is Human) || a.IsDeadOrDowned || a.Faction == null || a.Combat == null) return "not a person";
			if (Gunfire.TreatingABleeder(a)) return "treating a casualty who is bleeding";
			Weapon weapon = null;
			try
			{
				weapon = a.Inventory?.PrimaryWeapon;
			}
			catch
			{
			}
			bool ranged = weapon != null && weapon.WeaponDec.IsRanged;
			bool armed = weapon != null;
			var drafted = a.Faction == FactionDecOf.Player && a.Combat.IsDrafted;
			// A group on anything but a visit is in its own fight.
			var fighting = false;
			var leaving = false;
			if (a.Group != null)
				try
				{
					fighting = !(a.Group.Objective is Objective_VisitBase);
					leaving = a.Group.Objective != null && a.Group.Objective.IsLeaving;
				}
				catch
				{
				}
			if (!ShelterRules.Shelters(drafted, ranged, armed, fighting, leaving))
			{
				if (drafted) return "drafted";
				if (!ranged) return leaving ? "leaving the map" : "a fighter in its group's fight";
				return "has a gun (a fighter)";
			}
			try
			{
				if (a.Mental != null && a.Mental.InMentalState) return "in a mental state";
			}
			catch
			{
			}
			if (a.Attack != null && a.Attack.IsAttacking && !a.Attack.IsFinished) return "fighting hand to hand";
			if (Wounded.HoldsBack(a)) return "fell back wounded";
			return null;
		}
		/// <summary>
		/// The enemies this person should get away from: known to his side, hostile, and close
		/// enough to be a danger for what they carry. "heard" is true only when none was seen.
		/// </summary>
		private static List<(Agent enemy, Vector3 at)> ThreatsTo(Agent a, out bool heard)
		{
			var list = new List<(Agent, Vector3)>();
			heard = false;
			if (a.Faction == null || !Known.TryGetValue(a.Faction, out var map)) return list;
			var now = Game.Now() / 100.0;
			var sighted = false;
			foreach (var kv in map)
			{
				var e = kv.Key;
				if (!Threat(e, kv.Value.at, now) || !Hostile(a, e)) continue;
				if (!ShelterRules.InDanger(System.Math.Sqrt(a.PositionWorld.DistanceSquaredTo(kv.Value.where)), RangeOf(e))) continue;
				list.Add((e, kv.Value.where));
				if (kv.Value.heard) heard = true;
				else sighted = true;
			}
			heard = heard && !sighted;
			return list;
		}

		/// <summary>
		/// Whether a known enemy still counts as a threat: on his feet and spawned, not routing
		/// or fleeing, and not leaving the map. A creature counts for as long as it is remembered.
		/// </summary>
		private static bool Threat(Agent e, double knownAt, double clock)
		{
			if (e == null) return false;
			if (!(e is Human))
				return !e.IsDeadOrDowned && e.IsSpawned && ShelterRules.Remembers(clock - knownAt);
			var fled = Wounded.IsRouting(e) || e.ActiveTask is TaskFlee;
			var leaving = false;
			try
			{
				leaving = e.Group?.Objective != null && e.Group.Objective.IsLeaving;
			}
			catch
			{
			}
			return ShelterRules.StillAThreat(e.IsDeadOrDowned, e.IsSpawned, fled, leaving);
		}
		internal static bool UnderFire(Agent a)
		{
			try
			{
				return Fight.Suppression.ValueOf(a) > 0 || Fight.RecentlyUnderFire(a);
			}
			catch
			{
				return false;
			}
		}
		/// <summary>
		/// Can any of the threats see a crouching man at this spot?
		/// </summary>
		private static bool SeenAt(Agent a, List<(Agent enemy, Vector3 at)> threats, Vector3 spot)
		{
			foreach (var t in threats)
			{
				try
				{
					if (Sightings.SpotInView(a, t.enemy, spot, t.at, PostureTypeOf.Crouching)) return true;
				}
				catch
				{
				}
			}
			return false;
		}

		private static double Nearest(List<(Agent enemy, Vector3 at)> threats, Vector3 p)
		{
			return threats.Count == 0 ? double.PositiveInfinity : threats.Min(t => System.Math.Sqrt(p.DistanceSquaredTo(t.at)));
		}

		/// <summary>Is this point inside an indoor room?</summary>
		private static bool UnderRoof(Agent a, Vector3 w)
		{
			try
			{
				var t = w.ToMapSpace();
				return a.Map.RoomManager.Rooms(t.Y).Any(r => !r.IsOutdoors && r.ContainsTile(t));
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// The spot found for him, or null when there is nowhere to go: indoors first, then
		/// behind cover, then away from the danger.
		/// </summary>
		private static Vector3? Pick(Agent a, State st)
		{
			var threats = st.Threats;
			var me = a.PositionWorld;
			// Already indoors and out of sight: stay.
			var nowNearest = Nearest(threats, me);
			if (UnderRoof(a, me) && !SeenAt(a, threats, me))
			{
				st.Kind = ShelterRules.Kind.Indoors;
				AlreadyIndoors++;
				return me;
			}
			try
			{
				var here = me.ToMapSpace();
				var spots = a.Map.RoomManager.Rooms(here.Y)
					.Where(r => !r.IsOutdoors)
					.SelectMany(r => r.Tiles())
					.Select(t => t.ToWorldSpace())
					.Where(w => w.DistanceSquaredTo(me) <= ShelterRules.SearchM * ShelterRules.SearchM && ShelterRules.NotToward(Nearest(threats, w), nowNearest))
					.OrderBy(w => w.DistanceSquaredTo(me)).Take(24);
				var queried = 0;
				foreach (var w in spots)
				{
					if (++queried > 12) break;
					if (SeenAt(a, threats, w)) continue;
					if (!a.PathFinder.IsPathReachable(w)) continue;
					st.Kind = ShelterRules.Kind.Indoors;
					Indoors++;
					return w;
				}
			}
			catch (Exception ex)
			{
				Why("rooms: " + ex.GetType().Name);
			}
			try
			{
				var from = threats.Select(t => t.enemy).Distinct().ToList();
				foreach (var c in Fight.CoverCandidatesNear(a, from, 12)
					.Where(c => c.HiddenCrouched)
					.Select(c => Fight.Vec(c.At))
					.Where(w => ShelterRules.NotToward(Nearest(threats, w), nowNearest))
					.OrderBy(w => w.DistanceSquaredTo(me)).Take(8))
				{
					if (SeenAt(a, threats, c)) continue;
					if (!a.PathFinder.IsPathReachable(c)) continue;
					st.Kind = ShelterRules.Kind.Hidden;
					Hidden++;
					return c;
				}
			}
			catch (Exception ex)
			{
				Why("cover scan: " + ex.GetType().Name);
			}
			// Away from where the danger is. With no known threat, stay.
			var danger = threats.Count == 0
				? me
				: threats.Aggregate(Vector3.Zero, (s, t) => s + t.at) / threats.Count;
			var away = me - danger;
			away.Y = 0;
			if (away.LengthSquared() > 0.01f)
			{
				away = away.Normalized();
				foreach (var dist in new[] { 12, 14, 10, 8 })
				{
					var p = (me + away * dist).ToMapSpace().ToWorldSpace();
					if (!a.PathFinder.IsPathReachable(p)) continue;
					st.Kind = ShelterRules.Kind.Away;
					Away++;
					return p;
				}
			}
			st.Kind = ShelterRules.Kind.Nowhere;
			Nowhere++;
			return null;
		}

		/// <summary>
		/// The task a sheltering person is given when the engine asks for his next one: the
		/// walk to the spot (or a flight, when a Recruit breaks), then the hold there.
		/// </summary>
		internal static object Decide(object pawn)
		{
			if (Off || !(pawn is Agent a) || !States.TryGetValue(a, out var st)) return null;
			try
			{
				if (NotSheltering(a) != null)
					return null;
				var now = Game.Now() / 100.0;
				if (!st.Picked)
				{
					st.Picked = true;
					st.PickedAt = now;
					st.Spot = Pick(a, st);
					if (Started + Repicked <= 150)
					{
						var threat = st.Threats.FirstOrDefault();
						var behind = threat.enemy == null ? st.Cause : $"{threat.enemy.ShortNameOrLabel} {System.Math.Sqrt(a.PositionWorld.DistanceSquaredTo(threat.at)):0} m away ({st.Cause})";
						var act = st.Kind == ShelterRules.Kind.Indoors
							? (st.Spot.HasValue && st.Spot.Value.DistanceSquaredTo(a.PositionWorld) < 1
								? "stays under its roof, out of sight"
								: $"goes indoors, {System.Math.Sqrt(st.Spot.Value.DistanceSquaredTo(a.PositionWorld)):0} m")
							: st.Kind == ShelterRules.Kind.Hidden ? $"hides behind cover, {System.Math.Sqrt(st.Spot.Value.DistanceSquaredTo(a.PositionWorld)):0} m"
							: st.Kind == ShelterRules.Kind.Away ? $"no roof or cover out of sight — moves {System.Math.Sqrt(st.Spot.Value.DistanceSquaredTo(a.PositionWorld)):0} m away"
							: "nowhere to go — crouches where it is";
						CombatCoreMod.Log($"Take shelter: {Who(a)} — enemy {behind} — {act}");
					}
				}
				if (st.Spot.HasValue && a.PositionWorld.ToMapSpace() != st.Spot.Value.ToMapSpace())
				{
					if (st.Move != null && a.ActiveTask == st.Move)
						return st.Move;
					// How to get there depends on training, on being seen on the way and on being shot at
					var sight = SeenAt(a, st.Threats, st.Spot.Value);
					var fired = UnderFire(a);
					var tier = CombatCoreMod.TrainingOf(a).Tier;
					string broke = null;
					var rout = sight && fired && Morale.Breaks(a, 0.5, "shot at in the open", out broke);
					var mode = ShelterRules.HowToMove(tier, sight, fired, rout);
					if (mode == ShelterRules.Move.Rout)
					{
						// Broke under fire: runs away from the nearest threat instead.
						var nearest = st.Threats.Where(t => t.enemy != null).OrderBy(t => t.at.DistanceSquaredTo(a.PositionWorld)).Select(t => t.enemy).FirstOrDefault();
						if (nearest != null)
						{
							var flee = new TaskFlee(a, nearest, 15);
							if (flee.CanComplete())
							{
								Routs++;
								st.Picked = false;
								if (Routs <= 50) CombatCoreMod.Log($"Take shelter: {Who(a)} ({tier}) shot at in the open — {broke}: panics and runs from {nearest.ShortNameOrLabel}");
								return st.Move = flee;
							}
						}
						mode = ShelterRules.Move.Walk;
					}
					var go = new TaskMove(a, st.Spot.Value, false, false);
					if (go.CanComplete())
					{
						st.MovePosture = mode == ShelterRules.Move.Crawl ? PostureTypeOf.Prone : null;
						if (mode == ShelterRules.Move.Crawl)
						{
							Crawls++;
							if (Crawls <= 50) CombatCoreMod.Log($"Take shelter: {Who(a)} ({tier}) shot at, its spot in sight — {broke}: crawls there");
						}
						else if (sight && fired)
						{
							WalkedUnderFire++;
							if (WalkedUnderFire <= 50) CombatCoreMod.Log($"Take shelter: {Who(a)} (Recruit) shot at — {broke}: stands up and runs for it");
						}
						return st.Move = go;
					}
					st.Spot = null; // not reachable after all — hold where he is
				}
				if (st.Hold != null && a.ActiveTask == st.Hold)
					return st.Hold;
				return st.Hold = NpcPosture.HoldTask(a);
			}
			catch (Exception ex)
			{
				CombatCoreMod.Log("take shelter decide failed: " + ex.Message);
				return null;
			}
		}

		/// <summary>
		/// Is this person doing one of our tasks (so a refresh is what swaps it)?
		/// </summary>
		private static bool OurTask(Agent a, State st)
		{
			return (st.Hold != null && a.ActiveTask == st.Hold) || (st.Move != null && a.ActiveTask == st.Move);
		}
		private static void ColonySight(Map map)
		{
			ColonySees.Clear();
			var mine = map.GetSpawnedEntities<Human>().Where(h => h.Faction == FactionDecOf.Player && !h.IsDeadOrDowned).ToList();
			if (mine.Count == 0) return;
			foreach (var e in map.GetSpawnedEntities<Agent>())
			{
				if (e.IsDeadOrDowned || e.Faction == null || e.Faction == FactionDecOf.Player || !Hostile(mine[0], e)) continue;
				var reach = ShelterRules.DangerM(RangeOf(e)) + 30;
				foreach (var h in mine)
				{
					if (h.PositionWorld.DistanceSquaredTo(e.PositionWorld) > reach * reach) continue;
					var at = h.PositionWorld;
					var visible = false;
					try
					{
						visible = LineOfSight.IsVisibleTo(h, e, map, ref at, false);
					}
					catch
					{
					}
					if (visible)
					{
						ColonySees.Add(e);
						break;
					}
				}
			}
		}

		internal static void FrameTick()
		{
			if (Off) return;
			try
			{
				var map = World.Active?.ActiveMap;
				if (map == null) return;
				var now = Game.Now() / 100.0;
				if (now - _lastTick < 0.25 && now >= _lastTick) { Postures(); return; }
				_lastTick = now;
				// What the colony sees and what each group knows is remembered for its whole side.
				if (now - _lastSight >= 0.5 || now < _lastSight)
				{
					_lastSight = now;
					ColonySight(map);
					foreach (var e in ColonySees) Remember(FactionDecOf.Player, e, e.PositionWorld, false, now);
					try
					{
						foreach (var g in map.GetSpawnedEntities<Human>().Where(h => h.Group != null && h.Faction != null)
							.Select(h => h.Group).Distinct())
						{
							foreach (var e in g.KnownEnemies) Remember(g.Faction, e, e.PositionWorld, false, now);
						}
					}
					catch (Exception ex)
					{
						Why("group sight: " + ex.GetType().Name);
					}
				}
				if (Debug && (now - _lastTrace >= 5 || now < _lastTrace))
				{
					_lastTrace = now;
					Trace(map);
				}
				foreach (var a in map.GetSpawnedEntities<Human>())
				{
					if (a.IsDeadOrDowned)
					{
						States.Remove(a);
						continue;
					}
					var had = States.TryGetValue(a, out var st);
					string not = NotSheltering(a);
					if (not != null)
					{
						if (had)
						{
							States.Remove(a);
							Joined++;
							if (OurTask(a, st)) try { a.RefreshActiveTask(); } catch { }
							if (Ended + Joined <= 100) CombatCoreMod.Log($"Take shelter: {Who(a)} stops sheltering ({not})");
						}
						continue;
					}
					var threats = ThreatsTo(a, out var heard);
					if (threats.Count > 0)
					{
						if (!had)
						{
							// Asleep indoors and out of sight: leave him asleep.
							if (a.ActiveTask is TaskSleep && UnderRoof(a, a.PositionWorld) && !SeenAt(a, threats, a.PositionWorld))
							{
								Why("asleep under a roof, out of sight");
								continue;
							}
							States[a] = st = new State { Since = now, Heard = heard, Cause = heard ? "heard firing" : "seen by its side" };
							Started++;
							if (heard) FromSound++; else FromSight++;
							st.Threats = threats; st.LastDanger = now;
							try
							{
								a.RefreshActiveTask();
							}
							catch (Exception ex)
							{
								CombatCoreMod.Log($"take shelter re-think of {a.ShortNameOrLabel} failed: {ex.Message}");
							}
						}
						else
						{
							st.Threats = threats;
							st.LastDanger = now;
							if (a.ActiveTask == st.Hold)
							{
								// Seen where he holds: lie flat; otherwise crouch.
								var seen = SeenAt(a, st.Threats, a.PositionWorld);
								var posture = seen ? PostureTypeOf.Prone : PostureTypeOf.Crouching;
								if (posture != st.HoldPosture)
								{
									st.HoldPosture = posture;
									if (posture == PostureTypeOf.Prone) LayFlat++;
								}
								// Still seen a while after picking: the rules may send him to pick again.
								if (st.Picked && seen && now - st.PickedAt >= ShelterRules.RepickS
									&& ShelterRules.Repicks(st.Kind == ShelterRules.Kind.Away || st.Kind == ShelterRules.Kind.Nowhere,
										UnderFire(a)))
								{
									st.Picked = false;
									Repicked++;
									try { a.RefreshActiveTask(); } catch { }
								}
							}
						}
					}
					else if (had && (ShelterRules.Clear(now - st.LastDanger) || now < st.LastDanger))
					{
						States.Remove(a);
						Ended++;
						if (OurTask(a, st)) try { a.RefreshActiveTask(); } catch { }
						if (Ended + Joined <= 100)
							CombatCoreMod.Log($"Take shelter: {Who(a)}: no enemy left near (dead, gone, routed or leaving) for 10s — back to {(a.Group != null ? "its group's plan" : "work")} after {now - st.Since:0}s");
					}
				}
				// Drop everyone who has left the map.
				foreach (var k in States.Keys.Where(k => k == null || !k.IsSpawned).ToList()) States.Remove(k);
				Postures();
			}
			catch (Exception ex)
			{
				CombatCoreMod.Log("take shelter tick failed: " + ex.Message);
			}
		}

		private static void Trace(Map map)
		{
			var lines = new List<string>();
			var enemies = map.GetSpawnedEntities<Agent>()
				.Where(e => !e.IsDeadOrDowned && e.Faction != null && e.Faction != FactionDecOf.Player && World.Active.FactionManager.IsRelationshipHostile(FactionDecOf.Player, e.Faction))
				.ToList();
			foreach (var a in map.GetSpawnedEntities<Human>())
			{
				if (a.IsDeadOrDowned) continue;
				string not = NotSheltering(a);
				var threats = not == null ? ThreatsTo(a, out _) : null;
				var known = 0;
				try
				{
					known = a.Faction != null && Known.TryGetValue(a.Faction, out var m)
						? m.Count(kv => Threat(kv.Key, kv.Value.at, Game.Now() / 100.0)) : 0;
				}
				catch
				{
				}
				var near = enemies.Count == 0 ? -1 : enemies.Min(e => System.Math.Sqrt(a.PositionWorld.DistanceSquaredTo(e.PositionWorld)));
				lines.Add($"{Who(a)}: {not ?? "shelters"}, knows {known}, danger {threats?.Count.ToString() ?? "-"}, {(States.ContainsKey(a) ? "SHELTERING" : a.ActiveTask?.GetType().Name ?? "no task")}, nearest colony-enemy {near:0} m");
			}
			CombatCoreMod.Log("Take shelter scan: " + string.Join(" | ", lines));
		}

		/// <summary>
		/// Sets the required posture of the current toil of a sheltering man's hold (and of a
		/// crawl to his spot), and counts each task once when the posture has been reached.
		/// </summary>
		private static void Postures()
		{
			if (NpcPosture.CurrentToil == null) return;
			foreach (var kv in States)
			{
				var a = kv.Key;
				var st = kv.Value;
				if (a == null || a.ActiveTask == null) continue;
				PostureType p;
				if (a.ActiveTask == st.Hold) p = st.HoldPosture;
				else if (a.ActiveTask == st.Move && st.MovePosture != null) p = st.MovePosture;
				else continue;
				var toil = NpcPosture.CurrentToil.GetValue(a.ActiveTask) as Toil;
				if (toil == null || toil.AnimType != null) continue;
				if (toil.RequiredPosture != p) toil.RequiredPosture = p;
				if (a.Posture.GetCurrentPosture() == p && PostureSeen.Add(a.ActiveTask))
				{
					if (PostureSeen.Count > 300) PostureSeen.Clear();
					if (a.ActiveTask == st.Move)
					{
						if (toil is ToilMove move && move.SpeedFactor > 0f) SeenCrawling++;
						else PostureSeen.Remove(a.ActiveTask);
					}
					else if (p == PostureTypeOf.Prone) SeenFlat++;
					else SeenCrouched++;
				}
			}
		}

		internal static bool Sheltering(Agent a)
		{
			return a != null && States.ContainsKey(a);
		}
		/// <summary>Can an enemy his side knows of see him, crouched, where he stands?</summary>
		internal static bool SeenByKnownEnemy(Agent a) => a != null && SeenAt(a, ThreatsTo(a, out _), a.PositionWorld);
		internal static string Report()
		{
			return (Off ? "take shelter (OFF)" : "take shelter") +
				": started " + Started + " (seen " + FromSight + ", heard " + FromSound +
				") indoors " + Indoors + " already indoors " + AlreadyIndoors + " behind cover " + Hidden + " away " + Away + " nowhere " + Nowhere +
				" re-picked " + Repicked +
				" crouched " + SeenCrouched + " flat " + SeenFlat + " (lay flat " + LayFlat + ") crawled " + Crawls +
				" (seen crawling " + SeenCrawling + ") Recruits routed " + Routs + " walked under fire " + WalkedUnderFire +
				" back to work " + Ended + " stopped " + Joined + " sheltering now " + States.Count +
				" [" + (WhyNot.Count == 0 ? "-"
					: string.Join(", ", WhyNot.OrderByDescending(kv => kv.Value).Take(8).Select(kv => kv.Key + " " + kv.Value))) + "]";
		}

		/// <summary>
		/// The last known positions of every enemy a side still counts as a threat, whatever
		/// their distance.
		/// </summary>
		internal static List<(Agent enemy, Vector3 at)> LastKnownOf(FactionDec side)
		{
			var list = new List<(Agent, Vector3)>();
			if (side == null || !Known.TryGetValue(side, out var map)) return list;
			var now = Game.Now() / 100.0;
			foreach (var kv in map)
				if (Threat(kv.Key, kv.Value.at, now)) list.Add((kv.Key, kv.Value.where));
			return list;
		}

		/// <summary>
		/// True while any colony member is sheltering from a threat; gives where the first one is.
		/// </summary>
		internal static bool ColonyAlert(out Vector3 at)
		{
			at = Vector3.Zero;
			if (Off) return false;
			foreach (var kv in States)
				if (kv.Key.Faction == FactionDecOf.Player && kv.Value.Threats.Count > 0) { at = kv.Value.Threats[0].at; return true; }
			return false;
		}
	}
}
