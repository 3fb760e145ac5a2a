/*
 * Decides who keeps overwatch, how wide an arc each man watches and when a watcher fires. Uses
 * gates by tier, and InArc and Moving supply the inArc and moving flags that Fires combines. First
 * picks the watcher who arrived earliest to act. Yaws are in radians, since the degree half-angle
 * is converted with π/180. IEEERemainder wraps the difference across the full turn: a spot at 6.1
 * and an enemy at 0.1 differ by about 0.28 rad, roughly 16°, which is inside even the 25° default.
 */
namespace AshCombatCore;

/// <summary>
/// The rules of overwatch. Pure.
/// </summary>
public static class OverwatchRules
{
    /// <summary>A unit above this speed counts as moving.</summary>
    public const double MovingMps = 0.4;
    /// <summary>Grace seconds after entering the fight.</summary>
    public const double IntoFightGraceS = 2.0;
    /// <summary>How close an enemy must stand to its recorded spot to be seen as unmoved.</summary>
    public const double RespotTiles = 1.5;

    /// <summary>
    /// Whether a tier uses overwatch: every tier but a recruit.
    /// </summary>
    public static bool Uses(TrainingTier tier) => tier != TrainingTier.Recruit;

    /// <summary>
    /// The half-angle of the arc each tier watches round its aim: wider the better trained.
    /// </summary>
    public static double ArcHalfDeg(TrainingTier tier) => tier switch
    {
        TrainingTier.Elite => 50,
        TrainingTier.Veteran => 40,
        TrainingTier.Trained => 30,
        _ => 25
    };

    /// <summary>
    /// Whether the enemy's direction falls inside the arc a spot faces, within ArcHalfDeg.
    /// </summary>
    public static bool InArc(double spotYaw, double enemyYaw, TrainingTier tier)
        => Math.Abs(Math.IEEERemainder(enemyYaw - spotYaw, 2 * Math.PI)) <= ArcHalfDeg(tier) * Math.PI / 180;

    /// <summary>
    /// Whether a unit is moving: strictly faster than MovingMps.
    /// </summary>
    public static bool Moving(double speedMps) => speedMps > MovingMps;

    /// <summary>
    /// Whether a watcher fires: it can hit, the enemy is in its arc, the enemy is moving, and
    /// the enemy is in the open.
    /// </summary>
    public static bool Fires(bool canHit, bool inArc, bool moving, bool inCover)
        => canHit && inArc && moving && !inCover;

    /// <summary>
    /// The first of them to be ready, by the position of its arrival time: argmin of
    /// entered-at, strictly-less with first-wins on ties; -1 if empty.
    /// </summary>
    public static int First(IReadOnlyList<double> enteredAt)
    {
        // Starting at -1 makes an empty list return -1 and makes the first entry win before any
        // comparison is made.
        var best = -1;
        // The strict less-than keeps the earlier index on a tie, so times {3, 1, 1} give index 1,
        // not 2.
        for (var i = 0; i < enteredAt.Count; i++)
            if (best < 0 || enteredAt[i] < enteredAt[best])
                best = i;
        return best;
    }

    /// <summary>
    /// Whether a watching NPC holds: waiting, contact seen, and no enemy in sight right now.
    /// </summary>
    public static bool HoldsNpc(bool waiting, bool hasContact, bool enemyInSight)
        => waiting && hasContact && !enemyInSight;
}
