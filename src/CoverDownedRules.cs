/*
 * Places and releases a guard over a downed friend. Answers gates by the tier's reach of 10, 20 or
 * 30 m. SpotFor picks where the guard stands, and InLine tests whether a friend sits on the firing
 * line between the enemy and the guard. Menaces, Drifted and Over decide whether to stay, step
 * back in or stand down. All distances use X and Z only, and the spot takes the downed man's Y.
 */
namespace AshCombatCore;

/// <summary>
/// Covering a friend who has gone down. Pure: only numbers in, a decision out.
///
/// A man who sees a friend go down within his tier's reach stands guard beside him, on the
/// side the enemy is on, until the friend is dealt with or the enemy has been quiet long enough.
/// </summary>
public static class CoverDownedRules
{
    /// <summary>How far a recruit will go to cover a man who is down.</summary>
    public const double RecruitReachM = 10;
    /// <summary>How far a trained man will cover a downed friend.</summary>
    public const double ReachM = 20;
    /// <summary>How far a veteran or better will.</summary>
    public const double VeteranReachM = 30;
    /// <summary>How far from the man down the guard stands.</summary>
    public const double SpotM = 2.5;
    /// <summary>The line between the enemy and the guard counts as it passes within this of the friend.</summary>
    public const double LineM = 1.5;
    /// <summary>How far past the guard the line still counts.</summary>
    public const double OvershootM = 3;
    /// <summary>How close to its spot counts as in place.</summary>
    public const double KeepM = 4;
    /// <summary>How close to the man down counts as being back on him.</summary>
    public const double ReturnM = 5;
    /// <summary>An enemy this close to the man down menaces him.</summary>
    public const double MenaceM = 15;
    /// <summary>With nothing left to cover, a man who can still fight goes back into one within this of the downed man's position.</summary>
    public const double FightM = 40;
    /// <summary>How long it must be calm before the cover is over.</summary>
    public const double CalmS = 15;
    /// <summary>How many may cover one man down.</summary>
    public const int MaxGuards = 1;

    /// <summary>
    /// How far a man who sees a friend go down goes to him: a recruit ten metres, a trained man
    /// twenty, a veteran or better thirty.
    /// </summary>
    public static double ReachFor(TrainingTier t)
        => t == TrainingTier.Recruit ? RecruitReachM
            : t < TrainingTier.Veteran ? ReachM : VeteranReachM;

    /// <summary>Whether a man goes to cover a friend down this far off.</summary>
    public static bool Answers(TrainingTier t, double toDownedM) => toDownedM <= ReachFor(t);

    /// <summary>The point a guard covers a man down from: SpotM from him, square to the line to the enemy, on the side the guard already stands on. With no enemy known, SpotM from him towards the guard.</summary>
    public static Pos SpotFor(Pos downed, Pos enemy, bool enemyKnown, Pos guard)
    {
        // g runs from the downed man to the guard and e from the enemy to the downed man; both
        // lengths are flat-ground.
        var gx = guard.X - downed.X; var gz = guard.Z - downed.Z; var gLen = Math.Sqrt(gx * gx + gz * gz);
        var ex = downed.X - enemy.X; var ez = downed.Z - enemy.Z; var eLen = Math.Sqrt(ex * ex + ez * ez);
        // With no enemy known, or the enemy on top of the body, there is no line to stand square
        // to. The guard then goes SpotM towards where he already stands, or along +X if he is
        // standing on the body as well.
        if (!enemyKnown || eLen < 1e-6)
            return gLen < 1e-6 ? new Pos(downed.X + SpotM, downed.Y, downed.Z)
                : new Pos(downed.X + (gx / gLen) * SpotM, downed.Y, downed.Z + (gz / gLen) * SpotM);

        // Swapping e's parts and negating one turns it a quarter turn, giving a unit vector square
        // to the enemy line. An enemy 10 m in the −X direction from the body gives (0, 1).
        var nx = -ez / eLen; var nz = ex / eLen;
        // Flipping the normal when it points away from g keeps the guard on his own side of the
        // line, so he never has to cross it; a guard exactly on the line keeps the first normal.
        if (nx * gx + nz * gz < 0) { nx = -nx; nz = -nz; }
        return new Pos(downed.X + nx * SpotM, downed.Y, downed.Z + nz * SpotM);
    }

    /// <summary>Whether the friend lies on the line from the enemy to the guard: within LineM of it, from a little past the enemy to OvershootM past the guard.</summary>
    public static bool InLine(Pos enemy, Pos guard, Pos friend)
    {
        // d is the enemy-to-guard distance; a zero-length line has nothing to test against, so the
        // friend is reported off it.
        var dx = guard.X - enemy.X; var dz = guard.Z - enemy.Z;
        var d = Math.Sqrt(dx * dx + dz * dz);
        if (d < 1e-6) return false;
        var fx = friend.X - enemy.X; var fz = friend.Z - enemy.Z;
        // along is the friend's distance along the enemy-to-guard line. The 0.4 floor leaves out a
        // friend level with or behind the enemy.
        var along = (fx * dx + fz * dz) / d;
        if (along < 0.4 || along > d + OvershootM) return false;
        // |f|² − along² is the squared distance off the line, compared with LineM² so no square
        // root is needed. A friend 1 m off the line at 5 m along counts; one 2 m off does not.
        return fx * fx + fz * fz - along * along < LineM * LineM;
    }

    /// <summary>Whether the enemy is close enough to the man down to menace him.</summary>
    public static bool Menaces(double enemyToDownedM) => enemyToDownedM <= MenaceM;

    /// <summary>Whether a guard has moved too far off — more than a metre past KeepM.</summary>
    public static bool Drifted(double guardToDownedM) => guardToDownedM > KeepM + 1;

    /// <summary>Whether the cover is over: the friend up, dead or gone, or CalmS of calm.</summary>
    public static bool Over(bool friendUpDeadOrGone, double calmS) => friendUpDeadOrGone || calmS >= CalmS;
}
