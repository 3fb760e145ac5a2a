/*
 * Keeps a guard tied to his post. RadiusOf and Ground size the guarded area from the post's
 * footprint. OnPost, SpotOnPost, Entered and PastLeash measure a distance from the centre against
 * that area, Decide picks the action for the tick, and ReturnOver ends a walk back. A 6 by 4
 * footprint gives a radius of 3, ground reaching 13 m, and a leash passed beyond 18 m for a
 * trained man or 28 m for a recruit.
 */
namespace AshCombatCore;

/// <summary>
/// The rules of a Guard — a man, pair or squad put at a post and told to answer movement and
/// hostility. Pure: only the numbers in, a decision out.
/// </summary>
public static class GuardRules
{
    /// <summary>How far past the post's footprint the guarded ground reaches.</summary>
    public const double GroundM = 10;
    /// <summary>A man moves no further past the ground than this.</summary>
    public const double LeashM = 5;
    /// <summary>A recruit is looser with his post.</summary>
    public const double RecruitLeashM = 15;
    /// <summary>Within this of the footprint a man counts himself on the post.</summary>
    public const double OnPostM = 2;
    /// <summary>Seconds without contact before he goes back.</summary>
    public const double QuietS = 4;
    /// <summary>How long a return to the post may take.</summary>
    public const double MaxS = 60;
    /// <summary>Radius of a default post's footprint.</summary>
    public const double DefaultRadiusM = 4;

    /// <summary>A recruit's leash is RecruitLeashM; every better tier is held to LeashM.</summary>
    public static double LeashFor(TrainingTier t) => t == TrainingTier.Recruit ? RecruitLeashM : LeashM;

    /// <summary>How far the guarded ground reaches: the footprint plus GroundM.</summary>
    public static double Ground(double radiusM) => radiusM + GroundM;

    /// <summary>On the post once in the footprint and two metres beyond it.</summary>
    public static bool OnPost(double fromCentreM, double radiusM) => fromCentreM <= radiusM + OnPostM;

    /// <summary>
    /// Whether a spot counts as the post for spotting: in the footprint itself, without the
    /// arrival margin.
    /// </summary>
    public static bool SpotOnPost(double fromCentreM, double radiusM) => fromCentreM <= radiusM;
    /// <summary>An enemy has come on the ground — inside the footprint or its margin.</summary>
    public static bool Entered(double enemyFromCentreM, double radiusM) => enemyFromCentreM <= Ground(radiusM);

    /// <summary>Past the leash: further from the centre than the ground plus the tier's leash.</summary>
    public static bool PastLeash(double fromCentreM, double radiusM, TrainingTier t) => fromCentreM > Ground(radiusM) + LeashFor(t);

    /// <summary>Half of the larger of the footprint's sides, at least one.</summary>
    public static double RadiusOf(double sizeX, double sizeZ) => Math.Max(Math.Max(sizeX, sizeZ) / 2, 1);

    /// <summary>
    /// What the man does this tick. An enemy on the ground or one hittable from here: fight.
    /// Off the ground: go back. On the ground with another enemy hittable from here: fire from
    /// the post; otherwise hold.
    /// </summary>
    public static Act Decide(bool entered, bool hittableHere, bool onGround, bool otherHittableHere)
    {
        // Fighting comes first, even off the ground: an enemy on the ground, or one hittable from
        // where the man stands, outranks going back.
        if (entered || hittableHere) return Act.Fight;
        // Only with nothing to fight does being off the ground send him back.
        if (!onGround) return Act.GoBack;
        // On the ground with no one to fight, another enemy hittable from here draws fire without
        // him leaving the post; otherwise he holds.
        return otherHittableHere ? Act.FireFromPost : Act.Hold;
    }

    /// <summary>
    /// Decide returns exactly one of these each tick, in the priority Fight, GoBack, FireFromPost,
    /// Hold.
    /// </summary>
    public enum Act
    {
        Fight,
        FireFromPost,
        Hold,
        GoBack
    }

    /// <summary>Whether a return to the post is over: on the post, or after MaxS.</summary>
    public static bool ReturnOver(bool onPost, double elapsedS) => onPost || elapsedS >= MaxS;
}
