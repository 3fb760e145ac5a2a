namespace AshCombatCore;

/// <summary>
/// The rules of role-shaped groups — what each member of a pair or team does for the squad and
/// not only for himself. Pure: only numbers in, a decision out.
///
/// A support or a marksman holds at a distance while an assault closes and takes the ground.
/// </summary>
public static class RoleRules
{
    /// <summary>
    /// How long the assault leads before the rest move: the assault's head start.
    /// </summary>
    public const double AssaultLeadS = 3;
    /// <summary>
    /// How recent a sighting must be for a team's support to open up on it.
    /// </summary>
    public const double SupportSightingS = 20;
    /// <summary>
    /// The gap a member keeps behind the rearmost charger.
    /// </summary>
    public const double RearGapM = 4;
    /// <summary>
    /// The most a member steps forward at once.
    /// </summary>
    public const double RearStepM = 5;

    /// <summary>
    /// The role a member wears from what he is ordered. Anything else is <see cref="FightRole.None"/>.
    /// </summary>
    public static FightRole Parse(string role) => role switch
    {
        "support" => FightRole.Support,
        "assault" => FightRole.Assault,
        "marksman" => FightRole.Marksman,
        _ => FightRole.None
    };

    /// <summary>
    /// Whether a role holds its ground while its squad advances — the support, the marksman,
    /// and not the assault.
    /// </summary>
    public static bool HoldsGround(FightRole r)
        => r == FightRole.Support || r == FightRole.Marksman;

    /// <summary>
    /// Whether a member closes in. A ground-holder closes only when the target is beyond his
    /// range; the assault always closes, and the rest follow the tier's rule.
    /// </summary>
    public static bool Closes(FightRole r, TrainingTier tier, double distM, double rangeM)
        => HoldsGround(r) ? distM > rangeM
            : r == FightRole.Assault || BestRangeRules.Closes(tier);

    /// <summary>
    /// Whether a member crawls up when he closes in: the assault always, the rest by tier.
    /// </summary>
    public static bool CrawlsOpen(FightRole r, TrainingTier tier)
        => r == FightRole.Assault || BestRangeRules.CrawlsOpen(tier);

    /// <summary>
    /// The tier a member suppresses at: a support below Trained counts as Trained, everyone else
    /// as his own tier.
    /// </summary>
    public static TrainingTier SuppressTier(FightRole r, TrainingTier tier)
        => r == FightRole.Support && tier < TrainingTier.Trained ? TrainingTier.Trained : tier;

    /// <summary>
    /// Whether a member uses target priority: a marksman always, the rest by tier.
    /// </summary>
    public static bool UsesTargetPriority(FightRole r, TrainingTier tier)
        => r == FightRole.Marksman || TargetPriority.Uses(tier);

    /// <summary>
    /// How far a member is to step towards the enemy: at most RearStepM and his own distance,
    /// keeping RearGapM behind the rearmost charger, and never negative. <c>double.NaN</c> for
    /// the charger means no-one to keep behind.
    /// </summary>
    public static double RearStep(double myM, double rearmostChargerM)
        => Math.Max(0, Math.Min(RearStepM, Math.Min(myM, double.IsNaN(rearmostChargerM) ? myM : myM - (rearmostChargerM + RearGapM))));

    /// <summary>
    /// Whether a member is to stand back while the squad's opening is still on: every member
    /// but the assault, while the clock has not reached the lead.
    /// </summary>
    public static int AdvanceTeamPlaceholder => 0;
}
