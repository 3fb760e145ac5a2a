using System;

namespace AshCombatCore;

// Walking the squad out: a couple of sentries walk a ring of route points
// OutM past the post's radius, each starting at a different point so they
// stagger around the circle.
public static class PatrolRules
{
    public const double OutM = 6.0, ReachedM = 2.0;
    public const int Points = 6;
    public const double PauseS = 3.0, ResumeQuietS = 6.0;

    public static int SentriesFor(int living)
    {
        return living >= 3 ? Math.Min(2, living / 3) : 0;
    }

    public static double RouteRadius(double postR)
    {
        return postR + OutM;
    }

    public static int Next(int i, int n)
    {
        return n > 0 ? (i + 1) % n : 0;
    }

    public static int StartIndex(int k, int sentries, int n)
    {
        return sentries > 0 && n > 0 ? k * n / sentries % n : 0;
    }
}
