/*
 * Keeps per-anchor counters of how often a node was reached and how often it threw, and limits how
 * many of those errors are logged. It also supplies the queries the nodes and behaviours need: an
 * agent's side relative to the player, same-faction agents near a pawn for panic spread, and the
 * current game time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Worlds;

namespace AshCombatCore;

/// Host internals: how often each anchor was reached, node errors, sides and nearby allies.
internal static class Game
{
    /// <summary>
    /// Three slots each, indexed by the anchor's integer value.
    /// </summary>
    private static readonly long[] _reached = new long[3];
    private static readonly long[] _nodeErrors = new long[3];

    internal static long Reach(Anchor a) => _reached[(int)a];
    internal static long NodeErrors(Anchor a) => _nodeErrors[(int)a];
    internal static void Reached(Anchor a) => _reached[(int)a]++;

    /// Logs a node's exception. Rate-capped: a persistently failing node must not flood the log.
    internal static void NodeError(Anchor a, Exception e)
    {
        // The counter always grows, but only its first five values (0 to 4) log, so the sixth and
        // later errors are counted silently.
        if (_nodeErrors[(int)a]++ < 5) CombatCoreMod.Log("⚠ " + a + " node threw (non-fatal): " + e.GetType().Name + ": " + e.Message);
    }

    /// Names a behaviour that threw, for its first errors and once it is switched off.
    internal static void OnBehaviourError(Behaviour b, Exception e)
    {
        if (b == null) return;
        // Logs while the behaviour's error count is at most three, and again whenever it is
        // disabled, adding how many errors it had.
        if (b.Errors <= 3 || !b.Enabled) CombatCoreMod.Log("⚠ behaviour " + b.Id + " (" + b.Owner + ") threw: " + e.GetType().Name + ": " + e.Message + (b.Enabled ? "" : " — switched off after " + b.Errors + " errors"));
    }

    internal static Side SideOf(Agent a)
    {
        if (a.Faction == FactionDecOf.Player) return Side.Colony;
        FactionManager fm = World.Active?.FactionManager;
        // Without a faction manager or a faction there is no relationship to read, so the agent is
        // treated as neutral.
        if (fm == null || a.Faction == null) return Side.Neutral;
        FactionRelationship r = fm.GetRelationship(a.Faction, FactionDecOf.Player);
        return Sides.Classify(false, r == FactionRelationship.Hostile ? Band.Hostile
             : r == FactionRelationship.Neutral ? Band.Neutral : Band.Friendly);
    }

    /// Living agents of the pawn's own faction within the radius that pass the panic-spread roll,
    /// nearest first.
    internal static IEnumerable<object> Near(object pawn, float radius)
    {
        Agent a = pawn as Agent;
        if (a == null || a.Map == null || radius <= 0f) return Enumerable.Empty<object>();
        // Distances are compared squared to avoid a square root: radius 5 gives 25, so an agent 4
        // away (16) passes and one 6 away (36) does not.
        float r2 = radius * radius;
        // Each candidate in range gets one fresh roll, and the list is built at once, so
        // enumerating the result twice does not reroll.
        return a.Map.GetSpawnedEntities<Agent>()
            .Where(other => other != a && other.Faction == a.Faction && !other.Health.IsDead
                && other.PositionWorld.DistanceSquaredTo(a.PositionWorld) <= r2
                && PanicSpreadRules.Offered(CombatCoreMod.TrainingOf(other).Tier, SpreadRoll.NextDouble()))
            .OrderBy(other => other.PositionWorld.DistanceSquaredTo(a.PositionWorld))
            .Cast<object>()
            .ToList();
    }
    private static readonly Random SpreadRoll = new Random();

    /// Game time in seconds; 0 when no world is running.
    internal static double Now() { GameTime t = World.Active?.Time; return t != null ? t.CurrentTime.TotalSeconds : 0.0; }
}
