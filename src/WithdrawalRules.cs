/*
 * Drives a leapfrogging retreat. Fighters sorted nearest the enemy first are split into two
 * alternating teams by TeamOf, and one team bounds while the other covers; a man without a gun
 * moves with either team. BoundLength sets each bound, HowToBound and BoundPosture set its gait,
 * TurnS sets how long it is given, and Over ends the withdrawal. AwayFrom supplies a fallback
 * rally point straight away from the enemy. With 30 m to go and the rear coverer 20 m from the
 * rally point, 30 − 16 = 14 is cut to 12. With the coverer at 28 m the bound is 6 m, and a 3 m
 * remainder stays 3. A 12 m bound at 1 m/s is given 12 × 1.5 + 4 = 22 s.
 */
namespace AshCombatCore;

/// <summary>
/// The rules of whole-group withdrawal — a retreat of every fighter this member shares a squad
/// or pair with, by bounds. Pure: only numbers in, a decision out.
/// </summary>
public static class WithdrawalRules
{
    /// <summary>
    /// How far each bound goes back.
    /// </summary>
    public const double BoundM = 12;
    /// <summary>
    /// The shortest bound worth making.
    /// </summary>
    public const double MinBoundM = 5;
    /// <summary>
    /// How far past the rear coverer a bound may end.
    /// </summary>
    public const double PastCoverM = 4;
    /// <summary>Seconds under fire at the rear team's place before it gives ground again.</summary>
    public const double BreakS = 8;
    /// <summary>How close counts as having arrived.</summary>
    public const double ArriveM = 6;
    /// <summary>The withdrawal ends after this long.</summary>
    public const double MaxS = 180;
    /// <summary>How far off the enemy a fighter with no better place goes back.</summary>
    public const double DefaultBackM = 25;
    /// <summary>Bounds without gain before the withdrawal gives up.</summary>
    public const int StuckBounds = 3;

    /// <summary>
    /// Which team a member is in, by his order among the fighters he shares with (sorted
    /// nearest the enemy first): alternately 0 and 1.
    /// </summary>
    public static int TeamOf(int indexNearestEnemyFirst) => indexNearestEnemyFirst % 2;

    /// <summary>
    /// Whether a member moves this bound: a man not carrying a gun moves with either team.
    /// </summary>
    public static bool Moves(int team, int movingTeam, bool hasGun) => !hasGun || team == movingTeam;

    /// <summary>
    /// How long a bound is: BoundM, cut short to end no more than PastCoverM past the rear
    /// coverer, never under MinBoundM and never past the rally point. <c>myM</c> is how far the
    /// rally point is yet to go, zero or less once it is reached. <c>rearCovererM</c> is how far
    /// the rear coverer is yet to go, <c>double.NaN</c> when there is none.
    /// </summary>
    public static double BoundLength(double myM, double rearCovererM)
        => myM <= 0 ? 0
            : Math.Min(myM, Math.Max(MinBoundM, Math.Min(BoundM,
                double.IsNaN(rearCovererM) ? BoundM : myM - (rearCovererM - PastCoverM))));

    /// <summary>
    /// How a leapfrogger moves: a non-recruit under fire and not bounding to cover crawls; the
    /// rest walk.
    /// </summary>
    public static ShelterRules.Move HowToBound(TrainingTier tier, bool toCover, bool underFire)
        => !toCover && underFire && tier != TrainingTier.Recruit ? ShelterRules.Move.Crawl : ShelterRules.Move.Walk;

    /// <summary>
    /// Which posture a bound runs: 1 for a bound to cover, 2 for a crawling bound, 0 for a
    /// walking one.
    /// </summary>
    public static int BoundPosture(TrainingTier tier, bool toCover, bool underFire)
        => toCover ? 1 : HowToBound(tier, false, underFire) != ShelterRules.Move.Crawl ? 0 : 2;

    /// <summary>
    /// How long to give a bound: the walk at his speed (at least 0.3 m/s), half again, plus
    /// four seconds.
    /// </summary>
    public static double TurnS(double boundM, double speedMps)
        => boundM / Math.Max(0.3, speedMps) * 1.5 + 4;

    /// <summary>
    /// Whether the withdrawal is over: the rally point reached, 8 seconds since contact, the
    /// withdrawal's hard end, or <see cref="StuckBounds"/> bounds without gain.
    /// </summary>
    public static bool Over(bool arrived, double sinceContactS, double sinceStartS, int boundsWithoutGain)
        => arrived || sinceContactS >= 8 || sinceStartS >= MaxS || boundsWithoutGain >= StuckBounds;

    /// <summary>
    /// The point <c>m</c> off a fighter directly away from the enemy, or <c>(NaN, _, NaN)</c>
    /// when the fighter is standing on the enemy and there is no line at all.
    /// </summary>
    public static Pos AwayFrom(Pos unit, Pos enemy, double m = DefaultBackM)
    {
        // The vector points from the enemy to the unit, so adding it moves the unit further off;
        // height is ignored and Y is carried over unchanged.
        var dx = unit.X - enemy.X;
        var dz = unit.Z - enemy.Z;
        var d = Math.Sqrt(dx * dx + dz * dz);
        // Under half a metre apart there is no usable direction, and dividing by a near-zero d
        // would blow up; a NaN X and Z tell the caller there is no away point.
        if (d < 0.5) return new Pos(double.NaN, unit.Y, double.NaN);
        // Dividing by d gives a unit direction, so a unit 3 m east of the enemy is sent to 28 m
        // east with the default 25 m.
        return new Pos(unit.X + dx / d * m, unit.Y, unit.Z + dz / d * m);
    }
}
