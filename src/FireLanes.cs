/*
 * Stops trained ranged shooters from firing through their own side, and if the block lasts, offers
 * them a short side-step to a clear line. FrameTick scans every frame and aborts any ranged attack
 * whose line to its aim point crosses a same-faction agent. It also keeps one hold episode per
 * shooter in Holding, which lapses after EpisodeGapSeconds without a blocked frame. Once a
 * drafted, ungrouped, idle shooter has been held for ShiftAfterSeconds, it is made to re-pick its
 * task once, and Decide can then return a move to a nearby tile. Launched credits a shot fired
 * after such a move, and Report sums the counters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using static Ascent.Maps.Pathfinder;
using Ascent.Worlds;

namespace AshCombatCore;

internal static class FireLanes
{
	private sealed class Hold
	{
		public double Since;

		public double Last;

		public Godot.Vector3 Aim;

		public string By;

		public bool Shifted;

		public bool Asked;
	}

	internal const string Id = "core.fire_lanes";

	internal const double ShiftAfterSeconds = 0.6;

	/// <summary>
	/// Read once when the class initializes. The flag file in the temp folder makes FrameTick,
	/// LaneBlocked and Decide return early.
	/// </summary>
	internal static readonly bool Off = File.Exists(Path.Combine(Path.GetTempPath(), "ashcombatcore.nolanes"));

	/// <summary>
	/// Per-reason counts of why Decide declined to move a held shooter, shown by Report.
	/// </summary>
	private static readonly Dictionary<string, long> WhyNot = new Dictionary<string, long>();

	/// <summary>
	/// Entries are replaced, not removed, when a new episode starts.
	/// </summary>
	private static readonly Dictionary<Agent, Hold> Holding = new Dictionary<Agent, Hold>();

	/// <summary>
	/// Clock reading of the last granted shift per agent, consumed by Launched.
	/// </summary>
	private static readonly Dictionary<Agent, double> ShiftedAt = new Dictionary<Agent, double>();

	internal const double EpisodeGapSeconds = 1.0;

	internal static long Holds;

	internal static long HeldFrames;

	internal static long Asks;

	internal static long Shifts;

	internal static long FiredAfterShift;

	internal static long NoShift;

	internal static long FriendlyHits;

	internal static long FriendlyCloseCalls;

	private static void Why(string k)
	{
		WhyNot[k] = WhyNot.GetValueOrDefault(k) + 1;
	}

	internal static void FrameTick()
	{
		if (Off)
		{
			return;
		}
		try
		{
			Map map = World.Active?.ActiveMap;
			if (map == null)
			{
				return;
			}
			// The game clock divided by 100, the same scale Decide and Launched use against the
			// second-based constants.
			double now = Game.Now() / 100.0;
			// Built only when a shooter actually has an aim point, then shared by every later
			// shooter this frame.
			List<Agent> pawns = null;
			foreach (Agent shooter in map.GetSpawnedEntities<Agent>())
			{
				if (shooter.IsDeadOrDowned || shooter.Attack == null || !shooter.Attack.IsAttacking || shooter.Attack.IsFinished || shooter.Faction == null)
				{
					continue;
				}
				// A failed inventory lookup leaves weapon null, so that agent is skipped instead
				// of ending the whole scan.
				Weapon weapon = null;
				try
				{
					weapon = shooter.Inventory?.PrimaryWeapon;
				}
				catch
				{
				}
				if (!(weapon == null) && weapon.WeaponDec.IsRanged && FireLane.Holds(CombatCoreMod.TrainingOf(shooter).Tier))
				{
					Godot.Vector3 aimTarget = shooter.Attack.AimTarget;
					// A zero aim point is treated as no aim.
					if (!(aimTarget == Godot.Vector3.Zero))
					{
						if (pawns == null)
						{
							pawns = map.GetSpawnedEntities<Agent>().Where((Agent x) => !x.IsDeadOrDowned && x.Faction != null).ToList();
						}
						Agent blocker = InLine(shooter, aimTarget, pawns);
						if (blocker != null)
						{
							// The abort repeats on every frame the line stays blocked, and each
							// such frame adds one to HeldFrames.
							shooter.Attack.AbortAttack();
							HeldFrames++;
							// A fresh episode starts when there is none or the last blocked frame
							// is more than EpisodeGapSeconds old. For example, last 10.0 and now
							// 11.2 gives a new Since, while now 10.8 keeps the old one.
							if (!Holding.TryGetValue(shooter, out var hold) || now - hold.Last > EpisodeGapSeconds)
							{
								hold = new Hold
								{
									Since = now
								};
								Holding[shooter] = hold;
								Holds++;
								if (Holds <= 100)
								{
									CombatCoreMod.Log($"Fire lanes: {shooter.ShortNameOrLabel} ({CombatCoreMod.TrainingOf(shooter).Tier}, {Game.SideOf(shooter)}) holds fire — {blocker.ShortNameOrLabel} is in the line, {Math.Sqrt(shooter.PositionWorld.DistanceSquaredTo(blocker.PositionWorld)):0.0} m ahead ({shooter.ActiveTask?.GetType().Name ?? "no task"})");
								}
							}
							hold.Last = now;
							hold.Aim = aimTarget;
							hold.By = blocker.ShortNameOrLabel;
							// Asked limits the re-think to once per episode, and only an idle,
							// drafted, ungrouped shooter is prompted, giving Decide a chance to
							// offer a shift.
							if (!hold.Asked && !hold.Shifted && now - hold.Since >= ShiftAfterSeconds && shooter.Combat != null && shooter.Combat.IsDrafted && shooter.Group == null && shooter.ActiveTask is TaskCombatIdle)
							{
								hold.Asked = true;
								Asks++;
								try
								{
									shooter.RefreshActiveTask();
								}
								catch (Exception ex)
								{
									CombatCoreMod.Log("fire lanes re-think of " + shooter.ShortNameOrLabel + " failed: " + ex.Message);
								}
							}
						}
					}
				}
			}
		}
		catch (Exception ex)
		{
			CombatCoreMod.Log("fire lanes tick failed: " + ex.Message);
		}
	}

	/// <summary>
	/// Returns the first other same-faction agent that FireLane.Blocks puts on the lane. Reach is
	/// the squared planar distance to the aim plus one. With the aim 10 away, reach is 101, so a
	/// mate 11 away (121) is never tested.
	/// </summary>
	private static Agent InLine(Agent a, Godot.Vector3 aim, List<Agent> pawns)
	{
		Pos start = Fight.PosOf(a);
		Pos end = new Pos(aim.X, aim.Y, aim.Z);
		double reach = start.PlanarDistanceSq(end) + 1.0;
		foreach (Agent pawn in pawns)
		{
			if (!(pawn == a) && pawn.Faction == a.Faction)
			{
				Pos at = Fight.PosOf(pawn);
				if (!(at.PlanarDistanceSq(start) > reach) && FireLane.Blocks(start, end, at))
				{
					return pawn;
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Tests a shot from an arbitrary position. A null target, a tier that doesn't hold lanes, or
	/// any exception during the scan all give false.
	/// </summary>
	internal static bool LaneBlocked(Agent a, Godot.Vector3 from, Agent target)
	{
		if (Off || target == null || !FireLane.Holds(CombatCoreMod.TrainingOf(a).Tier))
		{
			return false;
		}
		try
		{
			Pos start = new Pos(from.X, from.Y, from.Z);
			Pos end = Fight.PosOf(target);
			foreach (Agent mate in a.Map.GetSpawnedEntities<Agent>())
			{
				if (mate != a && !mate.IsDeadOrDowned && mate.Faction == a.Faction && FireLane.Blocks(start, end, Fight.PosOf(mate)))
				{
					return true;
				}
			}
		}
		catch
		{
		}
		return false;
	}

	/// <summary>
	/// The shift record is consumed on the next launched shot, which counts only if it comes within
	/// 20 clock units of the shift.
	/// </summary>
	internal static void Launched(Agent shooter)
	{
		if (shooter != null && ShiftedAt.TryGetValue(shooter, out var shiftedAt))
		{
			ShiftedAt.Remove(shooter);
			double since = Game.Now() / 100.0 - shiftedAt;
			if (!(since > 20.0))
			{
				FiredAfterShift++;
				if (FiredAfterShift <= 100)
				{
					CombatCoreMod.Log($"Fire lanes: {shooter.ShortNameOrLabel} fires from its new spot, {since:0.0}s after the shift");
				}
			}
		}
	}

	/// <summary>
	/// An empty or null list gives false, not true.
	/// </summary>
	internal static bool LaneBlockedToAll(Agent a, Godot.Vector3 from, List<Agent> targets)
	{
		return targets != null && targets.Count > 0 && targets.All((Agent t) => LaneBlocked(a, from, t));
	}

	internal static double HeldFor(Agent a, double clock)
	{
		// The negated comparison returns 0 once the hold has lapsed, for example Last 5.0 and
		// clock 6.5.
		if (!Holding.TryGetValue(a, out var hold) || !(clock - hold.Last <= EpisodeGapSeconds))
		{
			return 0.0;
		}
		return clock - hold.Since;
	}

	internal static bool IsHolding(Agent a, double clock)
	{
		if (Holding.TryGetValue(a, out var hold))
		{
			return clock - hold.Last <= EpisodeGapSeconds;
		}
		return false;
	}

	/// <summary>
	/// Returns a TaskMove to a nearby tile with a clear lane, or null. From the held-long-enough
	/// check on, each refusal records its reason in WhyNot.
	/// </summary>
	internal static object Decide(object pawn)
	{
		Godot.Vector3 shotFrom = default(Godot.Vector3);
		if (Off || !(pawn is Agent agent) || agent.Combat == null || Wounded.HoldsBack(agent) || FireDiscipline.Holding(agent) || CombatMedic.Has(agent) || Drag.Has(agent))
		{
			return null;
		}
		double now = Game.Now() / 100.0;
		if (!Holding.TryGetValue(agent, out var hold) || now - hold.Last > EpisodeGapSeconds)
		{
			return null;
		}
		if (now - hold.Since < ShiftAfterSeconds)
		{
			Why("not held long enough yet");
			return null;
		}
		if (Peek.IsUp(agent))
		{
			Why("peeking");
			return null;
		}
		if (SeekCover.IsBehindCover(agent))
		{
			Why("in cover");
			return null;
		}
		if (hold.Shifted)
		{
			Why("already shifted this hold");
			return null;
		}
		// Set before the search, so a hold that finds no spot is not searched again in the same
		// episode.
		hold.Shifted = true;
		List<Agent> threats = Fight.ThreatsNear(agent, 5, 80.0);
		if (threats.Count == 0)
		{
			Why("no threat near");
			return null;
		}
		// The threat nearest the blocked aim point is the one the new spot must see.
		Agent threat = threats.OrderBy((Agent e) => e.PositionWorld.DistanceSquaredTo(hold.Aim)).First();
		Fight.Placement place = Fight.PlacementOf(agent);
		Map map = agent.Map;
		List<Agent> mates = map.GetSpawnedEntities<Agent>().Where((Agent x) => x != agent && !x.IsDeadOrDowned && x.Faction == agent.Faction).ToList();
		Godot.Vector3I tile = agent.PositionWorld.ToMapSpace();
		PostureType posture = agent.Posture?.GetCurrentPosture() ?? PostureTypeOf.Standing;
		Pos targetPos = Fight.PosOf(threat);
		// The 24 surrounding tiles are tried nearest first, so the smallest workable move wins.
		foreach (Godot.Vector3I spot in from t in Ring(tile)
			orderby (t.X - tile.X) * (t.X - tile.X) + (t.Z - tile.Z) * (t.Z - tile.Z)
			select t)
		{
			Godot.Vector3 world = spot.ToWorldSpace();
			Pos pos = new Pos(world.X, world.Y, world.Z);
			// A NaN MaxFromSlot means there is no slot limit.
			if (!double.IsNaN(place.MaxFromSlot) && pos.PlanarDistanceSq(place.Slot) > place.MaxFromSlot * place.MaxFromSlot)
			{
				continue;
			}
			// Tiles within 0.8 of a mate are skipped, as are tiles whose lane to the threat a mate
			// would block.
			if (mates.Any((Agent m) => Fight.PosOf(m).PlanarDistanceSq(pos) < 0.8 * 0.8))
			{
				continue;
			}
			if (mates.Any((Agent m) => FireLane.Blocks(pos, targetPos, Fight.PosOf(m))))
			{
				continue;
			}
			// Visibility is tested at the candidate position with the agent's current posture.
			if (LineOfSight.IsVisibleTo(agent, threat, map, world, posture, ref shotFrom, false) && agent.PathFinder.IsPathReachable(world, PathEndBehavior.ReachableTo))
			{
				TaskMove taskMove = new TaskMove(agent, world, false, false);
				if (taskMove.CanComplete())
				{
					Shifts++;
					ShiftedAt[agent] = now;
					if (Shifts <= 100)
					{
						CombatCoreMod.Log($"Fire lanes: {((agent.Group != null) ? $"{agent.ShortNameOrLabel} ({Game.SideOf(agent)})" : agent.ShortNameOrLabel)} shifts {Math.Sqrt(Fight.PosOf(agent).PlanarDistanceSq(pos)):0.0} tiles to clear its line past {hold.By} to {threat.ShortNameOrLabel}");
					}
					return taskMove;
				}
			}
		}
		NoShift++;
		return null;
	}

	/// <summary>
	/// The 5 by 5 square around c at the same height, with the centre excluded.
	/// </summary>
	private static IEnumerable<Godot.Vector3I> Ring(Godot.Vector3I c)
	{
		for (int dx = -2; dx <= 2; dx++)
		{
			for (int dz = -2; dz <= 2; dz++)
			{
				if (dx != 0 || dz != 0)
				{
					yield return new Godot.Vector3I(c.X + dx, c.Y, c.Z + dz);
				}
			}
		}
	}

	internal static string Report()
	{
		return $"fire lanes{(Off ? " (OFF)" : "")}: holds {Holds} ({HeldFrames} frames) re-thinks {Asks} shifts {Shifts} (then fired {FiredAfterShift}) no shift {NoShift} [{((WhyNot.Count == 0) ? "never asked" : string.Join(", ", WhyNot.Select((KeyValuePair<string, long> kv) => kv.Key + " " + kv.Value)))}], friendly hits {FriendlyHits} close calls {FriendlyCloseCalls}";
	}
}
