using System;

namespace AshCombatCore;

// Covering fire for trained defenders. Fires() flags a man with nothing to hit
// and rounds to spare; the aim point lies PastM beyond the enemy along the
// shooter's line to him, SideM to one side (alternating by n), at a height
// that passes over the enemy's head for his posture.
public static class SuppressRules
{
    public const double ClearM = 0.5, PastM = 4.0, SideM = 0.7, HeadStandingM = 1.75,
        HeadCrouchingM = 1.2, HeadProneM = 0.45,
        RestS = 5.0, MinIntervalS = 1.0, RequestS = 2.5;
    public const int MaxRounds = 12, KeepRounds = 6;

    public const double FacingRad = 0.35;

    public static double AimUp(int posture)
    {
        return (posture == 2 ? HeadProneM : posture == 1 ? HeadCrouchingM
                                                         : HeadStandingM) + 0.5;
    }

    public static bool Uses(TrainingTier t) { return t > TrainingTier.Recruit; }

    public static bool Fires(TrainingTier t, bool pinned, bool canHitIt,
                             int roundsInAll, int firedThisEpisode)
    {
        return Uses(t) && !pinned && !canHitIt && roundsInAll > KeepRounds
                       && firedThisEpisode < MaxRounds;
    }

    public static double IntervalS(double cycleS, double delayS, int burst)
    {
        return Math.Max(MinIntervalS, Math.Max(cycleS, delayS * Math.Max(1, burst)));
    }

    public static Pos AimPoint(Pos shooter, Pos enemy, int n, int posture)
    {
        double up = AimUp(posture);
        double dx = enemy.X - shooter.X, dz = enemy.Z - shooter.Z;
        double hg = Math.Sqrt(dx * dx + dz * dz);
        if (hg < 1e-6) return new Pos(enemy.X, enemy.Y + up, enemy.Z);
        double eh = enemy.Y + up;
        double ay = shooter.Y + (eh - shooter.Y) * (hg + PastM) / hg;
        dx /= hg;
        dz /= hg;
        double off = (n % 2 == 0 ? 1 : -1) * SideM;
        return new Pos(enemy.X + dx * PastM - dz * off, ay,
                       enemy.Z + dz * PastM + dx * off);
    }

    public static double HeightOverEnemy(Pos shooter, Pos enemy, Pos aim)
    {
        double dx = enemy.X - shooter.X, dz = enemy.Z - shooter.Z;
        double hg = Math.Sqrt(dx * dx + dz * dz);
        if (hg < 1e-6) return aim.Y;
        double tg = ((aim.X - shooter.X) * dx + (aim.Z - shooter.Z) * dz) / hg;
        if (tg < 1e-6) return aim.Y;
        return shooter.Y + (aim.Y - shooter.Y) * hg / tg;
    }
}
