/*
 * Unit tests for the escort rules: where each guard stands round the escorted pawn, which act wins
 * when several apply, how guns are dealt out, and when an escort ends.
 */
using AshCombatCore;
using A = AshCombatCore.EscortRules.Act;

namespace AshCombatCore.Tests.Rules;

public class EscortRulesTests
{
    [Fact]
    public void Guards_fan_across_the_threat_line_or_stand_evenly_round()
    {
        // A lone guard, index 0 of 1, stands straight on the threat bearing of 1.0 radian.
        Assert.Equal(1.0, EscortRules.Bearing(0, 1, 1.0), 9);
        // FanDeg is in degrees, so it is turned into radians before the bearings are compared.
        double fan = EscortRules.FanDeg * Math.PI / 180;
        // With three guards, the first stands one fan step below the threat bearing.
        Assert.Equal(1.0 - fan, EscortRules.Bearing(0, 3, 1.0), 9);
        // The third guard stands one fan step above it, so the line fans out either side of the
        // threat.
        Assert.Equal(1.0 + fan, EscortRules.Bearing(2, 3, 1.0), 9);
        // With no threat bearing, guard 1 of 2 stands at pi, half a turn from guard 0, so the
        // guards are spread evenly round.
        Assert.Equal(Math.PI, EscortRules.Bearing(1, 2, null), 9);
    }

    [Fact]
    public void Leash_first_then_fight_then_fire_then_station_then_hold()
    {
        // Just past LeashM the escort goes back to station even though it could fight, so the
        // leash is checked before the fight.
        Assert.Equal(A.Station, EscortRules.Decide(true, true, EscortRules.LeashM + 0.1, 0));
        Assert.Equal(A.Fight, EscortRules.Decide(true, true, EscortRules.LeashM, 5));
        Assert.Equal(A.Fire, EscortRules.Decide(false, true, 3, 5));
        Assert.Equal(A.Station, EscortRules.Decide(false, false, 3, 2.1));
        // At exactly StationM the guard holds, so it only heads back to station when strictly
        // farther out.
        Assert.Equal(A.Hold, EscortRules.Decide(false, false, 3, EscortRules.StationM));
    }

    [Fact]
    public void Guns_are_dealt_round_up_to_two_each()
    {
        // Three guards and two guns give 1, 1, 0: the guns are dealt one at a time from the first
        // guard.
        Assert.Equal(new[] { 1, 1, 0 }, EscortRules.Assign(3, 2));
        Assert.Equal(new[] { 2, 1 }, EscortRules.Assign(2, 3));
        // Nine guns for two guards still give only two each, the cap.
        Assert.Equal(new[] { 2, 2 }, EscortRules.Assign(2, 9));
        Assert.Empty(EscortRules.Assign(0, 4));
    }

    [Fact]
    public void Only_an_escort_the_core_took_up_ends_on_quiet()
    {
        Assert.True(EscortRules.Over(false, false, EscortRules.QuietS));
        // An escort the core did not take up is still running after 500 quiet seconds.
        Assert.False(EscortRules.Over(false, true, 500));
        Assert.True(EscortRules.Over(true, true, 0));
    }
}
