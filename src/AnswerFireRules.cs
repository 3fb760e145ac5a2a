namespace AshCombatCore;

/// <summary>
/// Answering incoming fire — a man turning on a shooter who has fired at him. Pure: only
/// numbers in, a decision out.
/// </summary>
public static class AnswerFireRules
{
    /// <summary>Seconds a shooter stays the answer's target after his last round lands.</summary>
    public const double MemoryS = 20.0;
    /// <summary>The seconds between one answer's evaluation and the next, per fighter.</summary>
    public const double TickS = 0.5;
    /// <summary>How close to a place to try from counts as arrived.</summary>
    public const double ArriveM = 2.0;
    /// <summary>How long stopped fighters keep watching after the last incoming round.</summary>
    public const double ScanS = 5.0;
    /// <summary>How far off a candidate shooter may be.</summary>
    public const double RelayM = 50.0;
    /// <summary>A shooter and a reported one count as the same man when they stand this close.</summary>
    public const double RespotM = 8.0;

    /// <summary>Whether a weapon reaches past the sight range.</summary>
    public static bool IsLongGun(double rangeM, double sightM) => rangeM > sightM;

    /// <summary>A shooter counts as the answer's target while his last round landed at most MemoryS ago, and not before.</summary>
    public static bool Remembers(double sinceLastRoundS) => sinceLastRoundS >= 0 && sinceLastRoundS <= MemoryS;

    /// <summary>Whether a man goes to check on a shooter: every tier but a recruit.</summary>
    public static bool GoesToCheck(TrainingTier tier) => tier != TrainingTier.Recruit;

    /// <summary>How far a man goes to check, by tier: an elite 40, a veteran 30, the rest 20.</summary>
    public static double CheckM(TrainingTier tier) => tier switch { >= TrainingTier.Elite => 40, TrainingTier.Veteran => 30, _ => 20 };

    /// <summary>A man's directional error in degrees, by tier: an elite 10, a veteran 20, the rest 30.</summary>
    public static double ErrorDeg(TrainingTier tier) => tier switch { >= TrainingTier.Elite => 10, TrainingTier.Veteran => 20, _ => 30 };

    /// <summary>The bearing a fighter holds: the truth off by ErrorDeg times the roll, the roll clamped to ±1.</summary>
    public static double Bearing(double trueDeg, TrainingTier tier, double roll)
        => trueDeg + ErrorDeg(tier) * Math.Max(-1, Math.Min(1, roll));
}
