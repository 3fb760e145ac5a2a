/*
 * Chooses whether a man drags a casualty and where he drags him. Answers gates by tier reach: none
 * for a recruit, 10 m for a trained man and 15 m for a veteran or better. Best picks the nearest
 * acceptable hidden spot from the caller's list. Stuck tells the caller when a drag has overrun
 * its expected time. All distances come from PlanarM, on X and Z only. A 4 m drag is expected to
 * take 4 / 0.8 = 5 s, so it counts as stuck after 17 s.
 */
namespace AshCombatCore;

/// <summary>
/// Dragging a friend out of the open. Pure: only numbers in, a decision out.
///
/// A trained man or better within reach drags a casualty to the nearest hidden spot close by,
/// never to one that brings him nearer the enemy.
/// </summary>
public static class DragRules
{
    /// <summary>How far a trained man goes to drag a friend out of the open.</summary>
    public const double TrainedReachM = 10;
    /// <summary>A veteran or better goes a little further.</summary>
    public const double VeteranReachM = 15;
    /// <summary>How many tiles from the casualty cover is searched.</summary>
    public const int SearchTiles = 6;
    /// <summary>A body is never dragged further than this in one go.</summary>
    public const double MaxDragM = 8;
    /// <summary>How much closer to the enemy than the body a spot may be.</summary>
    public const double TowardM = 1;
    /// <summary>Slack seconds on top of the drag's walk time before it counts as stuck.</summary>
    public const double SlackS = 12;
    /// <summary>How fast a drag goes.</summary>
    public const double MetresPerS = 0.8;
    /// <summary>How far behind the dragger the body is kept while he hauls it.</summary>
    public const double RopeM = 0.9;
    /// <summary>How long a man may take to reach the body before the drag is given up.</summary>
    public const double ToBodyS = 25;
    /// <summary>Seconds before another attempt, after a body had to be left or nothing valid was nearest.</summary>
    public const double RetryS = 6;

    /// <summary>
    /// How far a tier goes to drag a friend: a recruit not at all, a trained man TrainedReachM,
    /// a veteran or better VeteranReachM.
    /// </summary>
    public static double ReachFor(TrainingTier t)
        => t == TrainingTier.Recruit ? 0 : t < TrainingTier.Veteran ? TrainedReachM : VeteranReachM;

    /// <summary>
    /// Whether a man starts a drag on his own, a friend "toBodyM" off: only a non-recruit, and
    /// only within his tier's reach.
    /// </summary>
    public static bool Answers(TrainingTier t, double toBodyM) => t != TrainingTier.Recruit && toBodyM <= ReachFor(t);

    /// <summary>
    /// The nearest spot of "hidden" to drag a friend to, between half a metre and MaxDragM from
    /// his body, or -1 for none. Where the enemy is known, a spot more than TowardM closer to it
    /// than the body is passed over.
    /// </summary>
    public static int Best(Pos body, Pos enemy, bool enemyKnown, IReadOnlyList<Pos> hidden)
    {
        var spot = -1;
        var best = double.MaxValue;
        // here is the body's own distance to the enemy, the baseline a spot may not undercut by
        // more than TowardM; when no enemy is known it is not read.
        var here = enemyKnown ? PlanarM(body, enemy) : 0;
        for (var i = 0; i < hidden.Count; i++)
        {
            var d = PlanarM(body, hidden[i]);
            // A spot under half a metre from the body, or beyond MaxDragM, never qualifies.
            if (d > MaxDragM || d < 0.5) continue;
            // With the body 20 m from the enemy, a spot 18.5 m from the enemy is passed over and
            // one at 19.5 m is kept.
            if (enemyKnown && PlanarM(hidden[i], enemy) < here - TowardM) continue;
            // The strict less-than keeps the earliest of equally near spots; if nothing qualifies,
            // -1 remains.
            if (d < best) { spot = i; best = d; }
        }
        return spot;
    }

    /// <summary>
    /// Whether a drag is stuck: it has taken longer than "dragM" at MetresPerS plus SlackS.
    /// </summary>
    public static bool Stuck(double dragM, double elapsedS) => elapsedS > dragM / MetresPerS + SlackS;

    /// <summary>Distance on the ground plane, height ignored.</summary>
    private static double PlanarM(Pos p, Pos q)
    {
        var dx = p.X - q.X;
        var dz = p.Z - q.Z;
        return Math.Sqrt(dx * dx + dz * dz);
    }
}
