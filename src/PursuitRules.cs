/*
 * Runs one man's chase. Chases decides whether he takes it, StepToward gives the next waypoint at
 * each look, and PastLeash and Over end the chase. Every step is planned from the current
 * position, a fixed anchor where the chase began and the leash from LeashFor. The caller therefore
 * keeps the anchor unchanged for the whole chase and passes the same leash into StepToward and the
 * same tier into PastLeash. A recruit's 40 m leash is twice everyone else's.
 */
namespace AshCombatCore;

/// <summary>
/// The rules of chasing an enemy. Pure: only numbers in, a decision out.
///
/// A chaser steps towards the target a short way at a time, stands off a little from it, and
/// keeps within a leash of where the chase began.
/// </summary>
public static class PursuitRules
{
    /// <summary>How far from where the chase began a man may pull.</summary>
    public const double LeashM = 20;
    /// <summary>A recruit's leash.</summary>
    public const double RecruitLeashM = 40;
    /// <summary>How far one look steps towards them.</summary>
    public const double StepM = 10;
    /// <summary>How far off the target a step stops.</summary>
    public const double KeepM = 6;
    /// <summary>Smallest step worth taking.</summary>
    public const double MinStepM = 1.5;
    /// <summary>A target unseen for this long is lost.</summary>
    public const double LostS = 6;
    /// <summary>Give up after this long.</summary>
    public const double MaxS = 60;
    /// <summary>How close to the place where the chase began counts as being back.</summary>
    public const double ReturnM = 4;
    /// <summary>After losing a target, a chaser may not take another this soon.</summary>
    public const double LetGoS = 30;
    /// <summary>How many may give chase on one target at once.</summary>
    public const int MaxPerTarget = 3;
    /// <summary>How close a man may be taken to be chaseable.</summary>
    public const double SpotM = 60;

    /// <summary>
    /// A man's leash from where the chase began: a recruit's is longer, everyone else keeps LeashM.
    /// </summary>
    public static double LeashFor(TrainingTier t)
        => t == TrainingTier.Recruit ? RecruitLeashM : LeashM;

    /// <summary>
    /// Whether a man takes a chase: a recruit always; anyone else not while another enemy is
    /// fighting, and otherwise when he cannot fire now or is below veteran.
    /// </summary>
    public static bool Chases(TrainingTier t, bool canFireNow, bool otherEnemyFighting)
    {
        // A recruit chases whatever else is going on, even when he could fire.
        if (t == TrainingTier.Recruit) return true;
        if (otherEnemyFighting) return false;
        // A tier below veteran chases even when it can fire, while a veteran or better who can
        // already fire stays put.
        return !canFireNow || t < TrainingTier.Veteran;
    }

    /// <summary>Whether a man is more than one metre past his leash from where the chase began.</summary>
    public static bool PastLeash(double fromAnchorM, TrainingTier t) => fromAnchorM > LeashFor(t) + 1;

    /// <summary>One look: up to StepM from the man towards the target, stopping KeepM off it and held within the leash of where the chase began, or NaN when there is nowhere nearer worth going.</summary>
    public static Pos StepToward(Pos anchor, Pos me, Pos enemy, double leashM)
    {
        var dx = enemy.X - me.X;
        var dz = enemy.Z - me.Z;
        var len = Math.Sqrt(dx * dx + dz * dz);
        // The walk is at most StepM and stops KeepM short of the target. A target 12 m off gives
        // min(10, 6) = 6 m; one 7 m off gives 1 m, which is under MinStepM, so there is no step.
        var walk = Math.Min(StepM, len - KeepM);
        if (walk < MinStepM) return new Pos(double.NaN, me.Y, double.NaN);

        // Past the check above, len is at least 7.5 m, so it is never zero here.
        var x = me.X + (dx / len) * walk;
        var z = me.Z + (dz / len) * walk;
        var fx = x - anchor.X;
        var fz = z - anchor.Z;
        var flen = Math.Sqrt(fx * fx + fz * fz);
        // A step that would end beyond the leash is pulled back onto the leash circle along the
        // line from the anchor. This can turn it sideways, or leave it gaining nothing on the
        // target.
        if (flen > leashM)
        {
            x = anchor.X + (fx / flen) * leashM;
            z = anchor.Z + (fz / flen) * leashM;
        }

        var towardX = x - me.X;
        var towardZ = z - me.Z;
        var closes = Math.Sqrt((enemy.X - me.X) * (enemy.X - me.X) + (enemy.Z - me.Z) * (enemy.Z - me.Z));
        var afterClose = Math.Sqrt((enemy.X - x) * (enemy.X - x) + (enemy.Z - z) * (enemy.Z - z));
        // Because the clamp can shrink the step or waste it, both the distance actually moved and
        // the ground gained on the target, closes minus afterClose, must reach MinStepM.
        if (Math.Sqrt(towardX * towardX + towardZ * towardZ) < MinStepM || closes - afterClose < MinStepM)
            return new Pos(double.NaN, me.Y, double.NaN);
        return new Pos(x, me.Y, z);
    }

    /// <summary>Whether a chase is over: the target gone or rallied, unseen too long, the time up, or past the leash.</summary>
    public static bool Over(bool targetGoneOrRallied, double unseenS, double sinceS, bool pastLeash)
        => targetGoneOrRallied || unseenS >= LostS || sinceS >= MaxS || pastLeash;
}
