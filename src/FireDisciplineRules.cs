/*
 * Decides whether a man opens fire from the distances of the targets he sees, by a rule that gets
 * looser the less trained he is. Recruits and trained men judge only by the nearest target. Better
 * tiers need that target very close, or at least half of what they see inside the kill zone.
 */
namespace AshCombatCore;

/// <summary>
/// Fire discipline: whether a man springs into fire, by his tier and the distances of what he
/// sees. Pure: only numbers in, a decision out.
/// </summary>
public static class FireDisciplineRules
{
    /// <summary>
    /// The share of the seen targets that must be inside the kill zone.
    /// </summary>
    public const double FillShare = 0.5;

    /// <summary>
    /// A target closer than this share of the kill zone always springs.
    /// </summary>
    public const double TooCloseShare = 0.5;

    /// <summary>
    /// Whether a man springs. Nothing seen: no. A recruit springs when the nearest target is
    /// within his weapon's range; a trained man when it is within both the larger of the kill
    /// zone and six tenths of the range, and the range itself. Better tiers spring when the
    /// nearest is inside TooCloseShare of the kill zone, or when at least FillShare of those
    /// seen are inside the kill zone.
    /// </summary>
    public static bool Springs(TrainingTier t, double killZoneM, double weaponRangeM, IReadOnlyList<double> seenDistsM)
    {
        if (seenDistsM == null || seenDistsM.Count == 0) return false;

        var nearest = double.MaxValue;
        foreach (var d in seenDistsM) nearest = Math.Min(nearest, d);

        if (t == TrainingTier.Recruit) return nearest <= weaponRangeM;
        if (t == TrainingTier.Trained)
            return nearest <= Math.Max(killZoneM, weaponRangeM * 0.6) && nearest <= weaponRangeM;
        // Only tiers other than Recruit and Trained get here. With a 30 m kill zone, a target at
        // 10 m springs at once, since 10 ≤ 15.
        if (nearest <= killZoneM * TooCloseShare) return true;

        var seen = 0;
        foreach (var d in seenDistsM) if (d <= killZoneM) seen++;
        // With five targets seen and three inside the kill zone, Ceiling(2.5) = 3 is met and he
        // fires; with only two inside he does not.
        return seen > 0 && seen >= Math.Ceiling(seenDistsM.Count * FillShare);
    }
}
