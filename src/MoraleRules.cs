/*
 * Turns a moment of incoming fire into a break check. Stress adds the suppression level's fixed
 * bump and any positive shock to the moment's fire. BreakChance scales that stress by the share of
 * discipline missing and by the tier's factor, and Breaks compares a roll from the caller against
 * the result. Any tier not named in TierFactor, Elite included, gets 0.08. A trained man with
 * discipline 0.6, Pinned, with a moment of 0.5 has stress 0.8 and a chance of 0.8 × 0.4 × 0.45 =
 * 0.144.
 */
namespace AshCombatCore;

/// <summary>
/// Morale — whether a man's nerve goes under fire. Pure: only numbers in, a decision out.
///
/// A man under fire takes stress; each man is rolled against a chance made from that stress,
/// his discipline and his tier.
/// </summary>
public static class MoraleRules
{
    /// <summary>How much stress being badly hurt adds.</summary>
    public const double BadlyHurt = 0.8;
    /// <summary>How much being shot at with nothing overhead adds.</summary>
    public const double ShotAtInOpen = 0.5;
    /// <summary>How much the level Shaken adds.</summary>
    public const double ShakenAdd = 0.15;
    /// <summary>How much the level Pinned adds.</summary>
    public const double PinnedAdd = 0.3;
    /// <summary>Seconds between checks of a man's nerve.</summary>
    public const double RecheckS = 15;
    /// <summary>The most a man's chance of breaking can be.</summary>
    public const double MaxChance = 0.9;

    /// <summary>
    /// How much of the chance the tier lets through: the more trained the man, the less.
    /// </summary>
    public static double TierFactor(TrainingTier t)
        => t switch
        {
            TrainingTier.Veteran => 0.2,
            TrainingTier.Trained => 0.45,
            TrainingTier.Recruit => 1.0,
            _ => 0.08
        };

    /// <summary>
    /// A man's stress: the moment's fire, plus a little for his suppression level, plus any
    /// shock; never below zero.
    /// </summary>
    public static double Stress(double moment, SuppressionLevel level, double shock)
    {
        // Negative shock is dropped before it is added, so shock can only raise stress.
        var stress = moment + (level == SuppressionLevel.Pinned ? PinnedAdd
            : level == SuppressionLevel.Shaken ? ShakenAdd : 0)
            + Math.Max(0, shock);
        // The outer floor catches a negative moment, so stress is never below zero.
        return Math.Max(0, stress);
    }

    /// <summary>
    /// The chance a man's nerve goes, capped at MaxChance: the stress times what his discipline
    /// leaves (a missing discipline counts as one half) times the tier's factor.
    /// </summary>
    public static double BreakChance(TrainingTier tier, double discipline, double stress)
    {
        // A NaN discipline becomes 0.5 and any other value is clamped to [0, 1]; discipline 1
        // therefore gives zero chance however high the stress.
        var unsettled = Math.Max(0, 1 - double.Clamp(double.IsNaN(discipline) ? 0.5 : discipline, 0, 1));
        // The cap at MaxChance leaves even a recruit under heavy stress a one-in-ten chance of
        // holding.
        return Math.Max(0, Math.Min(MaxChance, stress * unsettled * TierFactor(tier)));
    }

    /// <summary>Whether a man at a roll in [0, 1) goes.</summary>
    public static bool Breaks(TrainingTier tier, double discipline, double stress, double roll01)
        => roll01 < BreakChance(tier, discipline, stress);
}
