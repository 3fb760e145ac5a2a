/*
 * Decides whether a unit flanks, how many go round and who, where the flank spot may be and which
 * side is taken, and when the flank is over. UnitFlanks and TeamSize size the split, FitForTeam
 * picks the steady, AngleOff and GoodAngle judge a spot from the target, CoveredRoute, BestSpot and
 * ChooseSide pick the way round (a Veteran the way it is seen least, a Trained man the shorter),
 * Fixed and Entrenched say whether a raid's enemy is worth going round, and Over ends it. Angles
 * are in degrees, measured on the flat (X and Z) at the target.
 */
namespace AshCombatCore;

/// <summary>
/// The rules of a flank: one part of a unit pins an enemy from the front while a small fire team
/// goes round its side and shoots from there. Pure: only numbers in, a decision out.
/// </summary>
public static class FlankRules
{
    /// <summary>The fewest guns a unit splits with: one pins, one flanks.</summary>
    public const int MinGuns = 2;
    /// <summary>The most that go round the side.</summary>
    public const int MaxTeam = 3;
    /// <summary>Below this discipline a man's nerve does not hold away from his unit.</summary>
    public const double MinDiscipline = 0.3;
    /// <summary>A flank spot is at least this far round from the pin line, seen from the target.</summary>
    public const double MinAngleDeg = 60;
    /// <summary>And at most this far: further round, the team fires back towards its own pin.</summary>
    public const double MaxAngleDeg = 120;
    /// <summary>A route is covered when at least this share of it is out of the enemy's sight.</summary>
    public const double CoveredShare = 0.6;
    /// <summary>An enemy that moves no more than this stays on its spot.</summary>
    public const double FixedM = 1.5;
    /// <summary>How long an enemy must stay on its spot to count as fixed.</summary>
    public const double FixedS = 5;
    /// <summary>How long the team fires from the flank before the flank is done.</summary>
    public const double FireS = 20;
    /// <summary>How long a flank may run at all.</summary>
    public const double MaxS = 60;

    /// <summary>Whether a unit flanks: not when it is mostly Recruits (more Recruits than the rest).</summary>
    public static bool UnitFlanks(int recruits, int trained, int veterans) => recruits <= trained + veterans;

    /// <summary>
    /// How many guns go round: none below MinGuns, otherwise half of them rounded down, at most
    /// MaxTeam. The larger share always stays to pin.
    /// </summary>
    public static int TeamSize(int guns) => guns < MinGuns ? 0 : Math.Min(MaxTeam, guns / 2);

    /// <summary>Whether a man may go with the team: calm (neither shaken nor pinned) and of MinDiscipline or more.</summary>
    public static bool FitForTeam(SuppressionLevel level, double discipline)
        => level == SuppressionLevel.Calm && discipline >= MinDiscipline;

    /// <summary>
    /// The angle at the target between the line to the pin and the line to a spot, 0 to 180
    /// degrees; 0 when either line has no length.
    /// </summary>
    public static double AngleOff(Pos target, Pos pinFrom, Pos spot)
    {
        double ax = pinFrom.X - target.X, az = pinFrom.Z - target.Z;
        double bx = spot.X - target.X, bz = spot.Z - target.Z;
        double la = Math.Sqrt(ax * ax + az * az), lb = Math.Sqrt(bx * bx + bz * bz);
        if (la < 1e-9 || lb < 1e-9) return 0;
        double cos = Math.Max(-1, Math.Min(1, (ax * bx + az * bz) / (la * lb)));
        return Math.Acos(cos) * 180 / Math.PI;
    }

    /// <summary>Whether a spot is round the side: MinAngleDeg to MaxAngleDeg off the pin line.</summary>
    public static bool GoodAngle(double offDeg) => offDeg >= MinAngleDeg && offDeg <= MaxAngleDeg;

    /// <summary>Whether a route is covered: CoveredShare or more of it out of the enemy's sight.</summary>
    public static bool CoveredRoute(double hiddenShare) => hiddenShare >= CoveredShare;

    /// <summary>
    /// The spot to go for, by index, among those with a covered route: a Veteran's the most hidden
    /// (the shorter on a tie), anyone else's the shortest (the more hidden on a tie); the first
    /// wins a full tie. -1 when no route is covered.
    /// </summary>
    public static int BestSpot(bool veteran, IReadOnlyList<double> metres, IReadOnlyList<double> hidden)
    {
        int best = -1;
        for (int i = 0; i < metres.Count && i < hidden.Count; i++)
        {
            if (double.IsNaN(metres[i]) || !CoveredRoute(hidden[i])) continue;
            if (best < 0 || Better(veteran, metres[i], hidden[i], metres[best], hidden[best])) best = i;
        }
        return best;
    }

    /// <summary>
    /// The side to take: -1 left, 1 right, 0 neither. A side with no spot (NaN length) is out;
    /// between two, a Veteran takes the more hidden route and anyone else the shorter, the other
    /// measure breaking a tie, and the left a full one.
    /// </summary>
    public static int ChooseSide(bool veteran, double leftM, double leftHidden, double rightM, double rightHidden)
    {
        bool left = !double.IsNaN(leftM), right = !double.IsNaN(rightM);
        if (!left && !right) return 0;
        if (!right) return -1;
        if (!left) return 1;
        return Better(veteran, rightM, rightHidden, leftM, leftHidden) ? 1 : -1;
    }

    /// <summary>Whether an enemy is fixed: it has moved no more than FixedM for FixedS or longer.</summary>
    public static bool Fixed(double movedM, double stillS) => movedM <= FixedM && stillS >= FixedS;

    /// <summary>
    /// Whether an enemy is worth going round: fixed, and either in cover (or pinned) or out of the
    /// shot of at least half the guns in front of it.
    /// </summary>
    public static bool Entrenched(bool isFixed, bool covered, int gunsThatHit, int guns)
        => isFixed && (covered || gunsThatHit * 2 < guns);

    /// <summary>Whether the flank is over: FireS of fire from the flank, or MaxS in all.</summary>
    public static bool Over(double firedS, double sinceS) => firedS >= FireS || sinceS >= MaxS;

    // Strictly better route: by hidden share first for a Veteran, by length first otherwise.
    private static bool Better(bool veteran, double m, double h, double bestM, double bestH)
    {
        const double eps = 1e-9;
        if (veteran)
            return h > bestH + eps || (Math.Abs(h - bestH) <= eps && m < bestM - eps);
        return m < bestM - eps || (Math.Abs(m - bestM) <= eps && h > bestH + eps);
    }
}
