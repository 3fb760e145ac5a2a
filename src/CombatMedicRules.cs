/*
 * Chooses and paces a medic's work. ReachFor, Score and LastResortScore rate each medic–patient
 * pair, with NaN marking a pair out of reach; the squad bonus leaves a NaN as NaN. PatientTier and
 * Outranks order patients by urgency, and PickSpot chooses where to stand. Treats, SkillSpeed and
 * Progress decide whether treatment advances and how fast. One quality point is worth 5 m of
 * walking: a trained medic 12 m from a patient with quality 4 scores 20 − 12 = 8, or 13 for his
 * own squad. Progress gives nothing for a zero, negative or NaN step, and a 2.5 s step at medical
 * level 2 adds min(2.5, 1) × 1.3 = 1.3.
 */
namespace AshCombatCore;

/// <summary>
/// Medic role in combat. Pure: only numbers in, decisions out, so that every side agrees.
/// </summary>
public static class CombatMedicRules
{
    /// <summary>How far a recruit medic goes to a patient.</summary>
    public const double RecruitReachM = 15;
    /// <summary>How far a trained-or-better medic goes to a patient.</summary>
    public const double ReachM = 30;
    /// <summary>How many metres one point of treatment quality is worth in a score.</summary>
    public const double QualityWorthM = 5;
    /// <summary>The score bonus, in metres, for a patient in the medic's own squad.</summary>
    public const double OwnSquadM = 5;
    public const double AtSideM = 1.8;
    public const double SpotM = 1;
    public const float HandsM = 0.6f;
    public const float HandsProneM = 0.82f;
    /// <summary>How much longer than the shortest walk a spot may be and still be picked.</summary>
    public const double DetourM = 5;
    public const double MaxStepS = 1;
    /// <summary>How far a medic goes to a patient as a last resort.</summary>
    public const double LastResortM = 60;
    /// <summary>How much faster a medic works per level of medical skill.</summary>
    public const double SkillSpeedPerLevel = 0.15;

    /// <summary>
    /// The first spot whose walk is within DetourM of the shortest, or -1 for none.
    /// </summary>
    public static int PickSpot(IReadOnlyList<double> walkM)
    {
        // An empty list has no spot, so -1 is returned before the minimum is taken.
        if (walkM.Count == 0) return -1;
        var shortest = double.PositiveInfinity;
        foreach (var w in walkM) shortest = Math.Min(shortest, w);
        // The scan returns the first spot within DetourM of the shortest, not the shortest itself:
        // walks {9, 4, 12} give index 0, since 9 ≤ 4 + 5.
        for (var i = 0; i < walkM.Count; i++)
            if (walkM[i] <= shortest + DetourM) return i;
        // Math.Min turns the shortest into NaN if any walk is NaN, and then every comparison fails
        // and the result is -1.
        return -1;
    }

    /// <summary>
    /// How far a medic of a tier goes to a patient: a recruit RecruitReachM, the rest ReachM.
    /// </summary>
    public static double ReachFor(TrainingTier t)
        => t == TrainingTier.Recruit ? RecruitReachM : ReachM;

    /// <summary>
    /// The last-resort score for a medic covering a patient: NaN beyond LastResortM.
    /// </summary>
    public static double LastResortScore(double toPatientM, double treatmentQuality)
        => toPatientM > LastResortM ? double.NaN : treatmentQuality * QualityWorthM - toPatientM;

    /// <summary>
    /// Whether a medic treats now: the patient is bleeding, or the medic is not in contact.
    /// </summary>
    public static bool Treats(bool bleeding, bool inContact) => bleeding || !inContact;

    /// <summary>
    /// How urgent a patient is: bleeding and down (0), bleeding (1), down (2), neither (3).
    /// A lower rank outranks a higher one.
    /// </summary>
    public static int PatientTier(bool downed, bool bleeding) => bleeding ? downed ? 0 : 1 : downed ? 2 : 3;

    /// <summary>
    /// Whether a task being worked at outranks the one this man holds (<see cref="PatientTier"/>).
    /// </summary>
    public static bool Outranks(int tier, int current) => tier < current;

    /// <summary>
    /// The assignment score for a medic covering a patient: NaN beyond ReachFor.
    /// </summary>
    public static double Score(TrainingTier t, double toPatientM, double treatmentQuality)
        => toPatientM <= ReachFor(t) ? treatmentQuality * QualityWorthM - toPatientM : double.NaN;

    /// <summary>
    /// Same as <see cref="Score(TrainingTier, double, double)"/>, plus OwnSquadM when the patient
    /// is in the medic's own squad.
    /// </summary>
    public static double Score(TrainingTier t, double toPatientM, double treatmentQuality, bool ownSquad)
        => Score(t, toPatientM, treatmentQuality) + (ownSquad ? OwnSquadM : 0);

    /// <summary>
    /// How fast a man gives aid: the base rate plus SkillSpeedPerLevel for each medical level.
    /// </summary>
    public static double SkillSpeed(int medicalLevel)
        => 1.0 + SkillSpeedPerLevel * Math.Max(0, medicalLevel);

    /// <summary>
    /// How much of the treatment is done this tick: the step, capped at one second, times the
    /// medic's work speed, or nothing when he is not at the side or is pinned.
    /// </summary>
    public static double Progress(double stepS, double workSpeed, bool atSide, bool pinned)
        => !atSide || pinned || !(stepS > 0)
            ? 0
            : Math.Min(stepS, MaxStepS) * Math.Max(0, workSpeed);
}
