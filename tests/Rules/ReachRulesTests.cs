/*
 * Unit tests for rules that scale a pawn's reach and response by training tier, and for the rules
 * that score or pick a spot, patient or path. Every call is to a static rule with fixed inputs, so
 * each assertion documents one boundary or one worked value.
 */
using AshCombatCore;
using T = AshCombatCore.TrainingTier;

namespace AshCombatCore.Tests.Rules;

// Rules that size a pawn's reach and answer by training, and the ones that pick a spot.
public class ReachRulesTests
{
    [Fact]
    public void AnswerFire_checks_and_errs_by_tier_and_clamps_the_roll()
    {
        // A recruit never goes to check where the fire came from.
        Assert.False(AnswerFireRules.GoesToCheck(T.Recruit));
        Assert.Equal(20, AnswerFireRules.CheckM(T.Trained));
        Assert.Equal(40, AnswerFireRules.CheckM(T.Elite));
        // A veteran's roll of 5 is clamped, so its bearing error stops at +20 degrees.
        Assert.Equal(90 + 20, AnswerFireRules.Bearing(90, T.Veteran, 5));
        // A recruit's roll of -1 gives the full -30 degrees of error.
        Assert.Equal(90 - 30, AnswerFireRules.Bearing(90, T.Recruit, -1));
        Assert.True(AnswerFireRules.IsLongGun(60, 40));
        // MemoryS is included, and a negative age is not remembered.
        Assert.False(AnswerFireRules.Remembers(-1));
        Assert.True(AnswerFireRules.Remembers(AnswerFireRules.MemoryS));
    }

    [Fact]
    public void BestRange_bands_the_distance_against_the_range()
    {
        // A range of 0 makes any distance good.
        Assert.Equal(BestRangeRules.Band.Good, BestRangeRules.BandOf(500, 0));
        // With a range of 100, 60 m is still good and 61 m is too far, so the upper edge is 0.6 of
        // the range and is included.
        Assert.Equal(BestRangeRules.Band.TooFar, BestRangeRules.BandOf(61, 100));
        Assert.Equal(BestRangeRules.Band.Good, BestRangeRules.BandOf(60, 100));
        Assert.Equal(BestRangeRules.Band.TooClose, BestRangeRules.BandOf(11, 100));
        // From 50 m with a range of 100, a step to 48 m is a good close step.
        Assert.True(BestRangeRules.GoodCloseStep(50, 48, 100));
        Assert.False(BestRangeRules.GoodCloseStep(50, 34, 100)); // past the goal's floor
        Assert.False(BestRangeRules.GoodCloseStep(50, 49, 100)); // gains too little
        // The first flag counts for more than the second when everything else is equal.
        Assert.True(BestRangeRules.Score(true, false, 50, 50, 0) > BestRangeRules.Score(false, true, 50, 50, 0));
    }

    [Fact]
    public void BleedHalt_halts_when_bad_or_treated_and_not_busy()
    {
        // A negative input means there is no limit, so the result is infinity.
        Assert.Equal(double.PositiveInfinity, BleedHaltRules.RealSecondsLeft(-1));
        // 200 becomes 2 real seconds, a factor of one hundred.
        Assert.Equal(2, BleedHaltRules.RealSecondsLeft(200));
        // HaltS itself halts and one second more does not.
        Assert.True(BleedHaltRules.Halts(BleedHaltRules.HaltS, false, false, false, false));
        Assert.False(BleedHaltRules.Halts(BleedHaltRules.HaltS + 1, false, false, false, false));
        Assert.True(BleedHaltRules.Halts(1000, true, false, false, false));
        // Setting the second flag stops the halt even when the time has run out.
        Assert.False(BleedHaltRules.Halts(1, true, true, false, false));
        Assert.False(BleedHaltRules.Drops(true, true));
        Assert.True(BleedHaltRules.Drops(true, false));
        // FirstMedic returns the first index holding the largest value, 1 for {3, 5, 5}, and -1
        // for null.
        Assert.Equal(1, MedicDutyRules.FirstMedic(new[] { 3, 5, 5 }));
        Assert.Equal(-1, MedicDutyRules.FirstMedic(null));
    }

    [Fact]
    public void CombatMedic_picks_spots_patients_and_progress()
    {
        Assert.Equal(0, CombatMedicRules.PickSpot(new[] { 4.0, 1.0 })); // the first within the detour
        // When the first spot at 10 is past the detour, the next one within it is taken.
        Assert.Equal(1, CombatMedicRules.PickSpot(new[] { 10.0, 1.0 }));
        Assert.Equal(-1, CombatMedicRules.PickSpot(new double[0]));
        // A recruit gets NaN at 16 m, so it does not take the patient at all.
        Assert.True(double.IsNaN(CombatMedicRules.Score(T.Recruit, 16, 1)));
        // A trained medic scores 5 - 16, plus OwnSquadM for a patient in its own squad.
        Assert.Equal(5 - 16 + CombatMedicRules.OwnSquadM, CombatMedicRules.Score(T.Trained, 16, 1, true));
        // Past 60 m even a last-resort patient scores NaN.
        Assert.True(double.IsNaN(CombatMedicRules.LastResortScore(61, 1)));
        // Both flags set give tier 0, the most urgent, and neither set gives tier 3.
        Assert.Equal(new[] { 0, 1, 2, 3 }, new[] { CombatMedicRules.PatientTier(true, true), CombatMedicRules.PatientTier(false, true),
            CombatMedicRules.PatientTier(true, false), CombatMedicRules.PatientTier(false, false) });
        // A lower tier number outranks a higher one.
        Assert.True(CombatMedicRules.Outranks(0, 1));
        Assert.False(CombatMedicRules.Treats(false, true));
        // With both flags set, no progress is made.
        Assert.Equal(0, CombatMedicRules.Progress(0.5, 1, true, true));
        Assert.Equal(1.5, CombatMedicRules.Progress(3, 1.5, true, false)); // a step counts for a second at most
        // A skill of 2 gives a speed of 1.3.
        Assert.Equal(1.3, CombatMedicRules.SkillSpeed(2), 6);
    }

    [Fact]
    public void CoverDowned_reach_spot_and_line()
    {
        Assert.True(CoverDownedRules.Answers(T.Recruit, 10));
        // A trained pawn answers only within 20 m, so 21 m is too far.
        Assert.False(CoverDownedRules.Answers(T.Trained, 21));
        Assert.True(CoverDownedRules.Answers(T.Elite, 30));
        // Enemy to the west of the downed man: the spot is beside him, on the guard's side.
        var spot = CoverDownedRules.SpotFor(new Pos(0, 0, 0), new Pos(-10, 0, 0), true, new Pos(1, 0, 5));
        Assert.Equal(0, spot.X, 6);
        Assert.Equal(CoverDownedRules.SpotM, spot.Z, 6);
        // With no enemy known, the spot is SpotM out along +x.
        var alone = CoverDownedRules.SpotFor(new Pos(0, 0, 0), default, false, new Pos(0, 0, 0));
        Assert.Equal(CoverDownedRules.SpotM, alone.X, 6);
        // A point 1 m off the line counts as in it, 2 m off does not, and a point beyond the far
        // end is never in it.
        Assert.True(CoverDownedRules.InLine(new Pos(0, 0, 0), new Pos(10, 0, 0), new Pos(5, 0, 1)));
        Assert.False(CoverDownedRules.InLine(new Pos(0, 0, 0), new Pos(10, 0, 0), new Pos(5, 0, 2)));
        Assert.False(CoverDownedRules.InLine(new Pos(0, 0, 0), new Pos(10, 0, 0), new Pos(14, 0, 0)));
        // Drifting just over KeepM + 1 counts as drifted.
        Assert.True(CoverDownedRules.Drifted(CoverDownedRules.KeepM + 1.1));
        Assert.True(CoverDownedRules.Over(false, CoverDownedRules.CalmS));
    }

    [Fact]
    public void Drag_answers_by_tier_and_never_drags_toward_the_enemy()
    {
        // A recruit never drags.
        Assert.False(DragRules.Answers(T.Recruit, 1));
        // A trained pawn drags up to 10 m and a veteran at least up to 15 m.
        Assert.True(DragRules.Answers(T.Trained, 10));
        Assert.False(DragRules.Answers(T.Trained, 11));
        Assert.True(DragRules.Answers(T.Veteran, 15));
        var body = new Pos(0, 0, 0); var enemy = new Pos(10, 0, 0);
        var spots = new[] { new Pos(3, 0, 0), new Pos(-4, 0, 0), new Pos(0.2, 0, 0), new Pos(-20, 0, 0) };
        // With the enemy at +10 and known, the spots at +3 and +0.2 lie toward it and are skipped,
        // so the pick is index 1 at -4.
        Assert.Equal(1, DragRules.Best(body, enemy, true, spots));
        // Without the enemy flag, the first spot at +3 is taken.
        Assert.Equal(0, DragRules.Best(body, enemy, false, spots));
        // A drag counts as stuck only strictly after distance / MetresPerS + SlackS.
        Assert.True(DragRules.Stuck(8, 8 / DragRules.MetresPerS + DragRules.SlackS + 0.1));
        Assert.False(DragRules.Stuck(8, 8 / DragRules.MetresPerS + DragRules.SlackS));
    }

    [Fact]
    public void EmptyGun_and_downed_targets()
    {
        // The gun swings with the first flag set and both counts at zero, and not when the third
        // count is 5.
        Assert.True(EmptyGunRules.Swings(true, 0, 0));
        Assert.False(EmptyGunRules.Swings(true, 0, 5));
        Assert.False(EmptyGunRules.Swings(false, 0, 0));
        Assert.True(EmptyGunRules.Applies(false, true, true));
        Assert.False(EmptyGunRules.Applies(true, true, false));
        Assert.False(DownedTargetRules.Fires(false));
    }
}
