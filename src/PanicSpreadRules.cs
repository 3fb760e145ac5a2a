namespace AshCombatCore;

/// <summary>
/// A man who breaks passing it to a friend who sees it: every tier but an Elite, and a
/// Veteran only now and then. Pure: only numbers in, a decision out.
/// </summary>
public static class PanicSpreadRules
{
    /// <summary>
    /// The chance a Veteran is offered a friend's break.
    /// </summary>
    public const double VeteranOffered = 0.5;

    /// <summary>
    /// Whether a friend's break is offered to a man seeing it — "roll" a draw in [0, 1): never an
    /// Elite, a Veteran only under VeteranOffered, every other tier always.
    /// </summary>
    public static bool Offered(TrainingTier t, double roll)
        => t != TrainingTier.Elite && (t != TrainingTier.Veteran || roll < VeteranOffered);
}
