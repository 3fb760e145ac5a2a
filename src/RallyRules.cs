namespace AshCombatCore;

// The panicked who are not in combat pick themselves back up once the shooting
// has stopped. Trained soldiers recover after 20 s, others after 12 s; recruits
// never recover alone. Each also needs a quiet spell out of danger first.
public static class RallyRules
{
    public const double DangerM = 25.0;

    public static double AloneAfterS(TrainingTier t)
    {
        switch (t)
        {
            case TrainingTier.Trained: return 20.0;
            case TrainingTier.Recruit: return double.PositiveInfinity;
            default:                   return 12.0;
        }
    }

    public static double QuietForS(TrainingTier t)
    {
        return t == TrainingTier.Trained ? 8.0 : 5.0;
    }

    public static bool RecoversAlone(TrainingTier t, double panicS, double outOfDangerS)
    {
        return t != TrainingTier.Recruit
            && panicS >= AloneAfterS(t) && outOfDangerS >= QuietForS(t);
    }

    // A NaN health has no wound reading and always rejoins.
    public static bool Rejoins(TrainingTier t, double health)
    {
        return double.IsNaN(health) || health > WoundedRules.ThresholdFor(t);
    }
}
