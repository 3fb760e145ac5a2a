/*
 * Unit tests for flanking: when a unit splits off a team, how big that team is and who may join
 * it, the angle the team reaches round the target, which spot and side it takes, and when a flank
 * starts and ends.
 */
using AshCombatCore;

namespace AshCombatCore.Tests.Rules;

public class FlankRulesTests
{
    [Fact]
    public void Split_needs_a_steady_unit_and_two_guns_and_keeps_the_larger_share_to_pin()
    {
        Assert.True(FlankRules.UnitFlanks(2, 1, 1));
        // A first argument of 3 rather than 2 stops the split when the other inputs are unchanged.
        Assert.False(FlankRules.UnitFlanks(3, 1, 1));
        // One gun gives no team, three give a team of one, and nine are capped at MaxTeam, so the
        // larger share always stays to pin.
        Assert.Equal(0, FlankRules.TeamSize(1));
        Assert.Equal(1, FlankRules.TeamSize(3));
        Assert.Equal(FlankRules.MaxTeam, FlankRules.TeamSize(9));
        // MinDiscipline itself is enough, and a shaken pawn is turned away whatever its
        // discipline.
        Assert.True(FlankRules.FitForTeam(SuppressionLevel.Calm, FlankRules.MinDiscipline));
        Assert.False(FlankRules.FitForTeam(SuppressionLevel.Shaken, 1));
        Assert.False(FlankRules.FitForTeam(SuppressionLevel.Calm, 0.2));
    }

    [Fact]
    public void Angle_is_measured_at_the_target_and_must_be_round_the_side()
    {
        var target = new Pos(0, 0, 0);
        // The angle is taken at the target between the line to the first point and the line to the
        // second: +x against +z gives 90 degrees.
        Assert.Equal(90, FlankRules.AngleOff(target, new Pos(10, 0, 0), new Pos(0, 0, 7)), 6);
        Assert.Equal(180, FlankRules.AngleOff(target, new Pos(10, 0, 0), new Pos(-3, 0, 0)), 6);
        // When the first point sits on the target, the angle is 0.
        Assert.Equal(0, FlankRules.AngleOff(target, target, new Pos(5, 0, 5)));
        // MinAngleDeg itself passes, but 130 degrees does not.
        Assert.True(FlankRules.GoodAngle(FlankRules.MinAngleDeg));
        Assert.False(FlankRules.GoodAngle(130));
    }

    [Fact]
    public void A_veteran_takes_the_hidden_way_a_trained_man_the_short_one()
    {
        var m = new List<double> { 20, 30, 12 };
        var h = new List<double> { 0.6, 0.9, 0.4 };   // the last is not covered
        // A veteran takes index 1, the best hidden spot at 0.9, even though it is the longest way
        // at 30 m.
        Assert.Equal(1, FlankRules.BestSpot(true, m, h));
        // A trained pawn takes the shortest covered spot, 20 m at index 0, and skips the 12 m spot
        // whose 0.4 is not cover.
        Assert.Equal(0, FlankRules.BestSpot(false, m, h));
        // A single spot with 0.5 cover is not covered enough, so no spot is found and the result
        // is -1.
        Assert.Equal(-1, FlankRules.BestSpot(false, new List<double> { 5 }, new List<double> { 0.5 }));

        Assert.Equal(1, FlankRules.ChooseSide(true, 20, 0.7, 30, 0.9));
        Assert.Equal(-1, FlankRules.ChooseSide(false, 20, 0.7, 30, 0.9));
        // Two equal sides go to -1.
        Assert.Equal(-1, FlankRules.ChooseSide(false, 20, 0.7, 20, 0.7));
        Assert.Equal(1, FlankRules.ChooseSide(true, double.NaN, 0, 30, 0.6));
        // When both sides are NaN neither can be used, and the result is 0.
        Assert.Equal(0, FlankRules.ChooseSide(true, double.NaN, 0, double.NaN, 0));
    }

    [Fact]
    public void A_fixed_enemy_in_cover_or_out_of_most_guns_is_flanked_and_the_flank_ends()
    {
        Assert.True(FlankRules.Fixed(1.5, FlankRules.FixedS));
        Assert.False(FlankRules.Fixed(0, 4));
        Assert.True(FlankRules.Entrenched(true, true, 4, 4));
        // With the second flag off, one gun out of four still makes the enemy entrenched, but two
        // do not.
        Assert.True(FlankRules.Entrenched(true, false, 1, 4));
        Assert.False(FlankRules.Entrenched(true, false, 2, 4));
        Assert.False(FlankRules.Entrenched(false, true, 0, 4));
        // A flank ends after FireS of the first time, or after MaxS of the second.
        Assert.True(FlankRules.Over(FlankRules.FireS, 30));
        Assert.True(FlankRules.Over(0, FlankRules.MaxS));
        Assert.False(FlankRules.Over(19, 59));
    }
}
