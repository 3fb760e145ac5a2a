/*
 * Lets an agent notice the nearest enemy that can see it, optionally report it to its faction's
 * shared board, and turn to face it over time. Check sets a timed facing goal in Turn, and
 * TurnToward sets one for other callers but never overrides an existing goal. FrameTick advances
 * every goal by a step derived from the agent's rotation stat, real elapsed milliseconds and the
 * world time scale. It drops goals that expire, finish or lose their idle task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Ascent;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using static Ascent.Maps.Pathfinder;
using Ascent.Worlds;
using Godot;

namespace AshCombatCore;

internal static class Flank
{
	/// <summary>
	/// Last notice time per agent and enemy pair, used to suppress repeats within RenoticeSeconds.
	/// </summary>
	private static readonly Dictionary<(Agent, Agent), double> NoticedAt = new Dictionary<(Agent, Agent), double>();

	internal const double RenoticeSeconds = 5.0;

	/// <summary>
	/// Target yaw and an expiry in engine milliseconds for each turning agent.
	/// </summary>
	private static readonly Dictionary<Agent, (float Yaw, ulong Until)> Turn = new Dictionary<Agent, (float, ulong)>();

	private static readonly Dictionary<object, UnitBoard> Boards = new Dictionary<object, UnitBoard>();

	internal const double TurnForSeconds = 4.0;

	internal static long Noticed;

	internal static long Turned;

	internal static long Reported;

	internal static long Unnoticed;

	/// <summary>
	/// Agents whose current goal came from TurnToward; finishing one counts as Sightings.Faced
	/// instead of Turned.
	/// </summary>
	private static readonly HashSet<Agent> SightTurns = new HashSet<Agent>();

	private static ulong _lastMs;

	internal static IEnumerable<UnitBoard> AllBoards => Boards.Values;

	internal static UnitBoard BoardOf(Agent a)
	{
		// Factionless agents share one board under the key "none".
		object key = a.Faction ?? ((object)"none");
		if (!Boards.TryGetValue(key, out var board))
		{
			board = (Boards[key] = new UnitBoard(a.Faction?.DecName ?? "none"));
		}
		return board;
	}

	internal static void Check(Agent h, List<Agent> threats, Training training, string who)
	{
		Map map = h.Map;
		if (map == null || threats.Count == 0)
		{
			return;
		}
		Agent seen = null;
		Vector3 shotFrom = default(Vector3);
		foreach (Agent enemy in from e in threats
			orderby e.PositionWorld.DistanceSquaredTo(h.PositionWorld)
			select e)
		{
			if (LineOfSight.IsVisibleTo(enemy, h, map, ref shotFrom, false))
			{
				seen = enemy;
				break;
			}
		}
		if (seen == null)
		{
			return;
		}
		double now = Game.Now() / 100.0;
		if (NoticedAt.TryGetValue((h, seen), out var last) && now - last < RenoticeSeconds)
		{
			return;
		}
		bool highAlert = false;
		try
		{
			highAlert = Fight.Suppression.ValueOf(h) > 0.0 || Fight.RecentlyUnderFire(h);
		}
		catch
		{
		}
		if (!FlankPolicy.Notices(training.Tier, highAlert))
		{
			Unnoticed++;
			return;
		}
		NoticedAt[(h, seen)] = now;
		Noticed++;
		bool reports = FlankPolicy.Reports(training.Tier);
		if (reports)
		{
			Vector3 positionWorld = seen.PositionWorld;
			BoardOf(h).See(seen, positionWorld.X, positionWorld.Y, positionWorld.Z, now, h, true);
			Reported++;
		}
		// A notice takes over any sight turn, so finishing it counts as Turned.
		SightTurns.Remove(h);
		Turn[h] = (MathUtility.CalculateFacingTo(h.PositionWorld, seen.PositionWorld), Time.GetTicksMsec() + (ulong)(TurnForSeconds * 1000.0));
		CombatCoreMod.Log($"Flank: {who} ({training.Tier}) flanked by {seen.ShortNameOrLabel}, {Math.Sqrt(h.PositionWorld.DistanceSquaredTo(seen.PositionWorld)):0} m — turns{(reports ? ", reports it to the unit" : "")}");
		// The whole cache is dropped past 512 pairs, which can let a pair be noticed again before
		// RenoticeSeconds.
		if (NoticedAt.Count > 512)
		{
			NoticedAt.Clear();
		}
	}

	internal static bool TurnToward(Agent a, Vector3 at, double forSeconds)
	{
		if (Turn.ContainsKey(a))
		{
			return false;
		}
		float yaw = MathUtility.CalculateFacingTo(a.PositionWorld, at);
		// Within 0.2 radians of the target facing, no goal is set.
		if (Math.Abs(Mathf.AngleDifference(a.Rotation.Y, yaw)) < 0.2f)
		{
			return false;
		}
		Turn[a] = (yaw, Time.GetTicksMsec() + (ulong)(forSeconds * 1000.0));
		if (SightTurns.Count > 500)
		{
			SightTurns.Clear();
		}
		SightTurns.Add(a);
		return true;
	}

	internal static void FrameTick()
	{
		ulong ticksMsec = Time.GetTicksMsec();
		// _lastMs is updated even when nothing is turning, so elapsed covers a single frame. The
		// first call gives zero and does nothing.
		double elapsed = ((_lastMs == 0L) ? 0.0 : ((double)(ticksMsec - _lastMs) / 1000.0));
		_lastMs = ticksMsec;
		if (Turn.Count == 0 || elapsed <= 0.0)
		{
			return;
		}
		double timeScale = 1.0;
		try
		{
			// A missing world or clock gives 0, which skips turning just as a paused game does.
			timeScale = World.Active?.Time?.TimeScale ?? 0f;
		}
		catch
		{
		}
		if (timeScale <= 0.0)
		{
			return;
		}
		foreach (Agent agent in Turn.Keys.ToList())
		{
			try
			{
				var (yaw, until) = Turn[agent];
				bool idle = agent != null && (agent.ActiveTask is TaskCombatIdle || agent.ActiveTask is TaskWatch);
				// While the agent attacks, overwatches or peeks, its goal is only paused, not
				// removed.
				if (agent == null || agent.IsDeadOrDowned || ticksMsec > until || !idle)
				{
					Turn.Remove(agent);
				}
				else if (!agent.Attack.IsAttacking && !(agent.Combat != null && agent.Combat.IsDrafted && agent.Combat.HasOverwatchTarget) && !Peek.IsUp(agent))
				{
					float y = agent.Rotation.Y;
					float f = Mathf.AngleDifference(y, yaw);
					if (Math.Abs(f) < 0.02f)
					{
						Turn.Remove(agent);
						if (SightTurns.Remove(agent))
						{
							Sightings.Faced++;
						}
						else
						{
							Turned++;
						}
					}
					else
					{
						// The stat times 2π/60, times scaled elapsed seconds, capped at the
						// remaining angle. For example, a stat of 30 gives π per second, so a
						// 0.016 s frame at scale 1 turns about 0.05.
						float turnSpeed = agent.Stats.GetValue(StatDecOf.RotationSpeed) * 2f * (float)Math.PI / 60f;
						float step = Math.Min(Math.Abs(f), turnSpeed * (float)(elapsed * timeScale));
						agent.Rotate(new Vector3(0f, y + Math.Sign(f) * step, 0f));
					}
				}
			}
			catch
			{
				// An error drops the goal rather than failing again every frame.
				Turn.Remove(agent);
			}
		}
	}
}
