/*
 * Turns plain flags and distances into shelter decisions for people who are not fighting. Shelters
 * decides who takes shelter at all. DangerM and InDanger size the bubble round an enemy, and Clear
 * says when a place is out of it for long enough. Remembers says whether a spot seen before still
 * counts, NotToward judges a candidate spot, and Repicks and HowToMove say when to choose again
 * and how to get there. Nothing is stored, so the methods may be called in any order and the same
 * inputs always give the same answer. An enemy range of 30 gives a 35 m bubble, while a range of 5
 * gives the 20 m floor.
 */
namespace AshCombatCore;

/// <summary>
/// Rules for non-combatants taking shelter from the enemy. Pure: only numbers in, a decision out.
/// </summary>
public static class ShelterRules
{
    /// <summary>No smaller danger bubble than this, however short the enemy's gun.</summary>
    public const double MinDangerM = 20;
    /// <summary>The slack added to the enemy's weapon range.</summary>
    public const double RangeMarginM = 5;
    /// <summary>Seconds out of the bubble before shelter is safe again.</summary>
    public const double ClearS = 10;
    /// <summary>How long the shelter remembers its spot.</summary>
    public const double MemoryS = 20;
    /// <summary>Pick interval.</summary>
    public const double RepickS = 5;
    /// <summary>How far from the enemy shelter looks.</summary>
    public const double SearchM = 40;
    /// <summary>The most distance from the enemy a spot is asked to keep.</summary>
    public const double NotTowardM = 12;

    /// <summary>
    /// Whether a remembered spot is still good enough. A spot awaiting its first look (-1) does
    /// not count — only a spot someone has been to.
    /// </summary>
    public static bool Remembers(double sinceKnownS)
        => sinceKnownS >= 0 && sinceKnownS <= MemoryS;

    /// <summary>
    /// Whether an enemy still counts as a threat: not dead or down, on the map, not routing, and
    /// his group not leaving.
    /// </summary>
    public static bool StillAThreat(bool deadOrDown, bool onMap, bool routing, bool groupLeaving)
        => !deadOrDown && onMap && !routing && !groupLeaving;

    /// <summary>The kind of spot a shelter goes to.</summary>
    public enum Kind
    {
        /// <summary>
        /// No method in this class takes or returns a Kind.
        /// </summary>
        Indoors,
        Hidden,
        /// <summary>Open ground, far enough from the enemy.</summary>
        Away,
        Nowhere
    }

    /// <summary>How a shelter may move.</summary>
    public enum Move
    {
        /// <summary>
        /// Walk is what HowToMove returns whenever the spot is out of sight or no fire is coming
        /// in, and also for a recruit under fire who has not broken.
        /// </summary>
        Walk,
        /// <summary>
        /// Crawl goes only to a non-recruit who has the spot in sight, is under fire and has not
        /// broken; WithdrawalRules.HowToBound reuses this value for its crawling bounds.
        /// </summary>
        Crawl,
        /// <summary>Broken: away fast, no regard for cover.</summary>
        Rout
    }

    /// <summary>
    /// How a shelter moves. With the spot in sight and under fire a broken one runs and a
    /// non-recruit crawls; otherwise it walks.
    /// </summary>
    public static Move HowToMove(TrainingTier tier, bool spotInSight, bool underFire, bool broke)
        => spotInSight && underFire
            ? broke ? Move.Rout : tier != TrainingTier.Recruit ? Move.Crawl : Move.Walk
            : Move.Walk;

    /// <summary>
    /// Whether to pick a spot again: whenever not at an away spot, and at once when under fire.
    /// </summary>
    public static bool Repicks(bool atAwaySpot, bool underFire)
        => !atAwaySpot || underFire;

    /// <summary>
    /// Whether a person takes shelter: not drafted, no gun, not holding a weapon on a fighting
    /// plan, and not already leaving.
    /// </summary>
    public static bool Shelters(bool drafted, bool hasGun, bool hasWeapon, bool onFightingPlan, bool leaving)
        => !drafted && !hasGun && !(onFightingPlan && hasWeapon) && !leaving;

    /// <summary>
    /// How far out the danger bubble reaches: the enemy's range plus RangeMarginM, and never less
    /// than MinDangerM.
    /// </summary>
    public static double DangerM(double enemyRangeM) => Math.Max(MinDangerM, enemyRangeM + RangeMarginM);

    /// <summary>Whether a distance from the enemy is inside the danger bubble, boundary included.</summary>
    public static bool InDanger(double distM, double enemyRangeM) => distM <= DangerM(enemyRangeM);

    /// <summary>Whether seconds out of the bubble make a place safe again — strictly past ClearS.</summary>
    public static bool Clear(double sinceDangerS) => sinceDangerS > ClearS;

    /// <summary>
    /// Whether a spot is far enough off the enemy: the spot's distance to the enemy at least as
    /// great as the shelter's own distance to the enemy now, capped at NotTowardM.
    /// </summary>
    public static bool NotToward(double spotNearestEnemyM, double nowNearestEnemyM)
        => spotNearestEnemyM >= Math.Min(nowNearestEnemyM, NotTowardM);
}
