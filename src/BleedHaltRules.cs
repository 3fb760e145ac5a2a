/*
 * Decides when a bleeding man stops his squad and which medic answers him. RealSecondsLeft
 * converts the wound's clock at 100 to 1. Bad and Halts apply the 180 s threshold, with exceptions
 * for being under fire, on a job or attacking. Drops lets a later player order lift the halt.
 * MedicDutyRules.FirstMedic picks the responder by medical level alone, so every member who
 * computes it gets the same answer. A clock of 15000 gives 150 real seconds, which is under 180,
 * so such a man halts when none of the exceptions apply. A negative or NaN clock is never bad.
 */
namespace AshCombatCore;

/// <summary>
/// The rules of a man who is bleeding. Pure: only the numbers in, decisions out, so every
/// caller agrees.
///
/// A man with little real time left before he bleeds out halts his squad until he is treated,
/// unless a fight or a job of his own is on.
/// </summary>
public static class BleedHaltRules
{
    /// <summary>
    /// How many seconds of the wound's clock pass in one real second.
    /// </summary>
    public const double GameSecondsPerReal = 100.0;
    /// <summary>
    /// A man with no more real seconds left than this halts his squad until he is patched.
    /// </summary>
    public const double HaltS = 180.0;
    /// <summary>Seconds a kneeling man waits for a medic before he walks to one himself.</summary>
    public const double SeekAfterS = 6.0;
    /// <summary>How near the medic a man walking to one counts as arrived.</summary>
    public const double SeekStopM = 3.0;

    /// <summary>
    /// How many real seconds a man has left: +infinity when no clock runs (negative or NaN),
    /// else the wound's time over GameSecondsPerReal.
    /// </summary>
    public static double RealSecondsLeft(double timeUntilBleedout)
        => timeUntilBleedout < 0 || double.IsNaN(timeUntilBleedout) ? double.PositiveInfinity : timeUntilBleedout / GameSecondsPerReal;

    /// <summary>
    /// Whether a man's bleeding is bad: no more than HaltS real seconds left.
    /// </summary>
    public static bool Bad(double realSecondsLeft) => realSecondsLeft <= HaltS;

    /// <summary>
    /// Whether a bleeding man halts his squad: not under fire, not on a job, not attacking, and
    /// either bleeding badly or being treated.
    /// </summary>
    public static bool Halts(double realSecondsLeft, bool beingTreated, bool underFire, bool onJob, bool attacking)
        => !underFire && !onJob && !attacking && (Bad(realSecondsLeft) || beingTreated);

    /// <summary>
    /// False only when the player has given an order since the halt began.
    /// </summary>
    public static bool Drops(bool playersOrder, bool orderedSinceHalt) => !(playersOrder && orderedSinceHalt);
}

/// <summary>
/// The one of a squad's medics who answers a bleeder: the best-trained man of the squad, the
/// same on every member's machine.
/// </summary>
public static class MedicDutyRules
{
    /// <summary>
    /// The index of the squad's medic in <c>medicalLevels</c>, the medical level each in the
    /// same order: the highest; the earlier of two tied; -1 for none, or for no squad at all.
    /// </summary>
    public static int FirstMedic(IReadOnlyList<int> medicalLevels)
    {
        var pick = -1;
        // A null list counts as empty through ?? 0, so the loop never runs and -1 is returned.
        for (var i = 0; i < (medicalLevels?.Count ?? 0); i++)
            if (pick < 0 || medicalLevels[i] > medicalLevels[pick]) pick = i;
        return pick;
    }
}
