/*
 * Unit tests for squad-level rules by training tier. Each check calls a static rule, or the
 * suppression tracker that holds a value per pawn, with fixed inputs, and the tests for bounds and
 * aim points trace their geometry along the x axis.
 */
using AshCombatCore;
using T = AshCombatCore.TrainingTier;

namespace AshCombatCore.Tests.Rules;

// Rules of rally, regroup, roles, suppressive fire, suppression and the withdrawal's bounds.
public class SquadRulesTests
{
    [Fact]
    public void Rally_alone_by_tier_and_rejoining_above_the_wound_threshold()
    {
        // A recruit never recovers alone, whatever its inputs.
        Assert.False(RallyRules.RecoversAlone(T.Recruit, 1000, 1000));
        // A trained pawn recovers alone at a first value of 20 but not at 19 with the second at 8.
        Assert.True(RallyRules.RecoversAlone(T.Trained, 20, 8));
        Assert.False(RallyRules.RecoversAlone(T.Trained, 19, 8));
        Assert.True(RallyRules.RecoversAlone(T.Veteran, 12, 5));
        // A NaN wound value lets the pawn rejoin, 0.45 stops a trained pawn, and 0.31 still lets
        // an elite rejoin.
        Assert.True(RallyRules.Rejoins(T.Trained, double.NaN));
        Assert.False(RallyRules.Rejoins(T.Trained, 0.45));
        Assert.True(RallyRules.Rejoins(T.Elite, 0.31));
    }

    [Fact]
    public void Regroup_main_body_spot_and_end()
    {
        // The outlier at x = 100 is left out, so the main body's centre falls at x = 2.
        var body = RegroupRules.MainBody(new[] { new Pos(0, 0, 0), new Pos(2, 0, 0), new Pos(4, 0, 0), new Pos(100, 0, 0) });
        Assert.Equal(2, body.Value.X, 6);
        // No positions give no main body.
        Assert.Null(RegroupRules.MainBody(new Pos[0]));
        var spot = RegroupRules.SpotFor(new Pos(0, 0, 0), new Pos(10, 0, 0));
        // The regroup spot is StandOffM from the first point toward the second.
        Assert.Equal(RegroupRules.StandOffM, spot.X, 6);
        // When the second point is only 1 m away, the spot stops at that 1 m.
        Assert.Equal(1, RegroupRules.SpotFor(new Pos(0, 0, 0), new Pos(1, 0, 0)).X, 6);
        Assert.False(RegroupRules.Gathers(T.Recruit, false, 5));
        Assert.True(RegroupRules.Gathers(T.Recruit, true, 30));
        Assert.False(RegroupRules.Quiet(10, true));
        Assert.True(RegroupRules.Over(false, true, false, 0));
        // Setting the third flag keeps the regroup running.
        Assert.False(RegroupRules.Over(false, true, true, 0));
    }

    [Fact]
    public void Roles_parse_close_crawl_and_step_behind_the_chargers()
    {
        // Parse matches the lower-case name, so "Support" with a capital gives None.
        Assert.Equal(FightRole.Marksman, RoleRules.Parse("marksman"));
        Assert.Equal(FightRole.None, RoleRules.Parse("Support"));
        // Support never closes in, even for an elite.
        Assert.False(RoleRules.Closes(FightRole.Support, T.Elite, 30, 40));
        // A marksman closes at 50 m against 40, an assault pawn at 1 m, and a pawn with no role
        // never does.
        Assert.True(RoleRules.Closes(FightRole.Marksman, T.Recruit, 50, 40));
        Assert.True(RoleRules.Closes(FightRole.Assault, T.Recruit, 1, 40));
        Assert.False(RoleRules.Closes(FightRole.None, T.Recruit, 50, 40));
        Assert.True(RoleRules.CrawlsOpen(FightRole.Assault, T.Recruit));
        // The support role lifts a recruit's suppression tier to Trained, and the assault role
        // leaves it as it is.
        Assert.Equal(T.Trained, RoleRules.SuppressTier(FightRole.Support, T.Recruit));
        Assert.Equal(T.Recruit, RoleRules.SuppressTier(FightRole.Assault, T.Recruit));
        Assert.True(RoleRules.UsesTargetPriority(FightRole.Marksman, T.Recruit));
        // A NaN second input gives the full RearStepM.
        Assert.Equal(RoleRules.RearStepM, RoleRules.RearStep(30, double.NaN));
        // At 15 against 10 the step is 1 m, and at 12 against 10 it is 0.
        Assert.Equal(1, RoleRules.RearStep(15, 10), 6);
        Assert.Equal(0, RoleRules.RearStep(12, 10));
    }

    [Fact]
    public void Suppressive_fire_by_tier_rounds_and_aim_past_the_enemy()
    {
        // A recruit never lays suppressive fire.
        Assert.False(SuppressRules.Fires(T.Recruit, false, false, 50, 0));
        // A trained pawn fires while it has more than KeepRounds left and has fired fewer than
        // MaxRounds.
        Assert.True(SuppressRules.Fires(T.Trained, false, false, SuppressRules.KeepRounds + 1, SuppressRules.MaxRounds - 1));
        Assert.False(SuppressRules.Fires(T.Trained, false, true, 50, 0));
        // At exactly KeepRounds it stops firing.
        Assert.False(SuppressRules.Fires(T.Trained, false, false, SuppressRules.KeepRounds, 0));
        // Inputs of 0.5 and 1 with a floor of 3 give a 3 second interval, and small inputs are
        // raised to MinIntervalS.
        Assert.Equal(3, SuppressRules.IntervalS(0.5, 1, 3));
        Assert.Equal(SuppressRules.MinIntervalS, SuppressRules.IntervalS(0.1, 0.1, 0));
        // The aim point lies PastM beyond the enemy along the line of fire and SideM to one side.
        var aim = SuppressRules.AimPoint(new Pos(0, 0, 0), new Pos(10, 0, 0), 0, 2);
        Assert.Equal(10 + SuppressRules.PastM, aim.X, 6);
        Assert.Equal(SuppressRules.SideM, aim.Z, 6);
        // The next shot's index flips the side to -SideM.
        Assert.Equal(-SuppressRules.SideM, SuppressRules.AimPoint(new Pos(0, 0, 0), new Pos(10, 0, 0), 1, 2).Z, 6);
        // the line to the aim point crosses the enemy at his head plus the margin
        Assert.Equal(SuppressRules.AimUp(2), SuppressRules.HeightOverEnemy(new Pos(0, 0, 0), new Pos(10, 0, 0), aim), 6);
    }

    [Fact]
    public void Suppression_accrues_levels_by_resilience_and_decays()
    {
        // The first near miss adds NearMissAccrual, and 95 plus one more is clamped to Max.
        Assert.Equal(SuppressionPolicy.NearMissAccrual, SuppressionPolicy.Accrue(0, 0));
        Assert.Equal(SuppressionPolicy.Max, SuppressionPolicy.Accrue(95, 1));
        // 70 is pinned at a resilience of 0.5 but only shaken at 1.5, so higher resilience raises
        // the thresholds.
        Assert.Equal(SuppressionLevel.Pinned, SuppressionPolicy.LevelOf(70, 0.5));
        Assert.Equal(SuppressionLevel.Shaken, SuppressionPolicy.LevelOf(70, 1.5));
        Assert.Equal(SuppressionLevel.Calm, SuppressionPolicy.LevelOf(34, 1));
        var t = new SuppressionTracker(); var p = new object();
        t.Add(p, 1);
        t.DecayAll(1, _ => 0); // a useless rate still decays at the base rate
        Assert.Equal(SuppressionPolicy.NearMissAccrual - SuppressionPolicy.DecayPerSecond, t.ValueOf(p), 6);
        // Ten more seconds bring the pawn to zero, and it is dropped from the tracker.
        t.DecayAll(10);
        Assert.Equal(0, t.Count);
        // Clearing a pawn that is not tracked returns 0.
        Assert.Equal(0, t.Clear(p));
    }

    [Fact]
    public void Withdrawal_teams_bounds_posture_and_end()
    {
        // Three men give a team of one.
        Assert.Equal(1, WithdrawalRules.TeamOf(3));
        // A team moves only while the third flag is clear.
        Assert.True(WithdrawalRules.Moves(0, 1, false));
        Assert.False(WithdrawalRules.Moves(0, 1, true));
        // With NaN the bound is BoundM, or the whole distance when that is shorter, such as 3 m.
        Assert.Equal(WithdrawalRules.BoundM, WithdrawalRules.BoundLength(30, double.NaN));
        Assert.Equal(3, WithdrawalRules.BoundLength(3, double.NaN));
        // The bound never goes below MinBoundM, and 20 against 16 gives 8.
        Assert.Equal(WithdrawalRules.MinBoundM, WithdrawalRules.BoundLength(20, 20));
        Assert.Equal(8, WithdrawalRules.BoundLength(20, 16), 6);
        // A trained pawn crawls on the bound and a recruit walks, with the same flags.
        Assert.Equal(ShelterRules.Move.Crawl, WithdrawalRules.HowToBound(T.Trained, false, true));
        Assert.Equal(ShelterRules.Move.Walk, WithdrawalRules.HowToBound(T.Recruit, false, true));
        // The posture is 1 with both flags set, 2 with only the second, and 0 with neither.
        Assert.Equal(1, WithdrawalRules.BoundPosture(T.Trained, true, true));
        Assert.Equal(2, WithdrawalRules.BoundPosture(T.Trained, false, true));
        Assert.Equal(0, WithdrawalRules.BoundPosture(T.Trained, false, false));
        // A withdrawal ends after StuckBounds stuck bounds.
        Assert.True(WithdrawalRules.Over(false, 0, 0, WithdrawalRules.StuckBounds));
        // Away from a threat at the origin means DefaultBackM farther along +x.
        var away = WithdrawalRules.AwayFrom(new Pos(10, 0, 0), new Pos(0, 0, 0));
        Assert.Equal(10 + WithdrawalRules.DefaultBackM, away.X, 6);
        // A point only 0.2 m from the threat gives NaN, since there is no clear direction to back
        // away.
        Assert.True(double.IsNaN(WithdrawalRules.AwayFrom(new Pos(0, 0, 0), new Pos(0.2, 0, 0)).X));
    }
}
