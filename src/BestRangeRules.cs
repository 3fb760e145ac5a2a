namespace AshCombatCore;

/// <summary>
/// Fighting at the range the gun is best at. Pure: only numbers in, a decision out.
/// </summary>
public static class BestRangeRules
{
    /// <summary>Closer than this share of the gun's best range is too close.</summary>
    public const double TooCloseShare = 0.12;
    /// <summary>A close-up aims for this share of the best range.</summary>
    public const double GoalShare = 0.5;
    /// <summary>How far a man steps in one go, in tiles.</summary>
    public const int StepTiles = 6;
    /// <summary>A step must take him at least this far closer.</summary>
    public const double MinGainTiles = 2;
    /// <summary>A chosen spot is kept at least this long unless the target's situation changes.</summary>
    public const double PersistS = 2;
    /// <summary>Seconds before a failed spot may be tried again.</summary>
    public const double RetryS = 8;

    /// <summary>Whether the distance to the target is outside the band of good distances, and which way.</summary>
    public enum Band
    {
        /// <summary>Closer than TooCloseShare of the range.</summary>
        TooClose,
        /// <summary>Within the band: no trigger.</summary>
        Good,
        /// <summary>Beyond six tenths of the range.</summary>
        TooFar
    }

    /// <summary>
    /// Where a distance falls: beyond six tenths of the range is too far, closer than
    /// TooCloseShare of it too close, and the rest good. A range of zero or less is taken as no
    /// limit and is always good.
    /// </summary>
    public static Band BandOf(double distM, double rangeM)
        => rangeM <= 0 ? Band.Good
            : distM > rangeM * 0.6 ? Band.TooFar
            : distM < rangeM * TooCloseShare ? Band.TooClose
            : Band.Good;

    /// <summary>
    /// Whether a tier closes in when what a side has is out of range: every tier but a recruit.
    /// </summary>
    public static bool Closes(TrainingTier tier) => tier != TrainingTier.Recruit;

    /// <summary>
    /// Whether a fighter crawls up when they close in: veteran and up.
    /// </summary>
    public static bool CrawlsOpen(TrainingTier tier) => tier >= TrainingTier.Veteran;

    /// <summary>
    /// Whether a step is the right kind: it takes the man at least MinGainTiles closer, and it
    /// leaves him no closer than seven tenths of the goal share of the range.
    /// </summary>
    public static bool GoodCloseStep(double curDistM, double newDistM, double rangeM)
        => newDistM <= curDistM - MinGainTiles && newDistM >= rangeM * GoalShare * 0.7;

    /// <summary>
    /// The score of a candidate spot: 100 for cover to fire from, else 40 for a hidden spot;
    /// minus twice the gap between the spot and the goal; minus the distance walked.
    /// </summary>
    public static double Score(bool firingCover, bool hidden, double newDistM, double goalM, double walkTiles)
        => (firingCover ? 100 : hidden ? 40 : 0) - Math.Abs(newDistM - goalM) * 2 - walkTiles;
}
