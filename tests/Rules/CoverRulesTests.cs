/*
 * Calls the pure rule functions of AshCombatCore one at a time with plain numbers, positions and a
 * TrainingTier, aliased T, with no world or agents. Expected scores are written as sums so each
 * term can be read off, and many pairs of calls sit either side of a threshold, such as 19.9
 * against 20 or 0.4 against 0.5.
 */
using AshCombatCore;
using T = AshCombatCore.TrainingTier;

namespace AshCombatCore.Tests.Rules;

// The rules kept in CoverScorer.cs and ShelterRules.cs, and the plain parts of Frame.cs.
public class CoverRulesTests
{
    /// <summary>
    /// Passed for both position arguments of the scorer, so each candidate's own position sets its
    /// distance terms.
    /// </summary>
    static readonly Pos O = new Pos(0, 0, 0);

    /// <summary>
    /// A standing spot two tiles out that hides scores 100 minus 6, and letting it fire adds
    /// FiringBonus to that 94. A spot that neither hides nor fires but sits at y 9 gets two
    /// HighGroundPerLevel steps minus the same 6. TryBest prefers the standing spot and fails with
    /// only an open one; Beats holds at 20 but not at 19.9.
    /// </summary>
    [Fact]
    public void Cover_scorer_ranks_hiding_firing_and_distance()
    {
        var standing = new CoverCandidate(new Pos(2, 0, 0), true, false, false);
        var prone = new CoverCandidate(new Pos(1, 0, 0), false, false, true);
        var open = new CoverCandidate(new Pos(1, 0, 0), false, false, false);
        Assert.Equal(100 - 4 - 2, CoverScorer.Score(standing, O, O, 1), 6);
        var firing = standing; firing.CanFire = true;
        Assert.Equal(100 + CoverScorer.FiringBonus - 6, CoverScorer.Score(firing, O, O, 1), 6);
        Assert.Equal(2 * CoverScorer.HighGroundPerLevel - 6, CoverScorer.Score(new CoverCandidate(new Pos(2, 9, 0), false, false, false), O, O, 1), 6);
        Assert.True(CoverScorer.TryBest(O, O, new[] { open, prone, standing }, 1, out var best));
        Assert.Equal(standing.At.X, best.At.X);
        Assert.False(CoverScorer.TryBest(O, O, new[] { open }, 1, out _));
        Assert.Equal(CoverPosture.Prone, CoverScorer.PostureFor(prone));
        Assert.True(CoverScorer.Beats(20, 0, 1));
        Assert.False(CoverScorer.Beats(19.9, 0, 1));
    }

    /// <summary>
    /// With the same inputs, Decide moves at 3, goes prone under fire at 0.5 and does nothing at 8;
    /// a false first argument gives None. MayRunForCover for a Trained, Calm agent flips between
    /// 0.4 and 0.5 in its last argument.
    /// </summary>
    [Fact]
    public void Cover_decisions_and_the_second_run()
    {
        Assert.Equal(CoverAction.None, CoverScorer.Decide(false, 1, true, true, 3));
        Assert.Equal(CoverAction.Move, CoverScorer.Decide(true, 1, false, true, 3));
        Assert.Equal(CoverAction.GoProneHere, CoverScorer.Decide(true, 1, false, true, 0.5, underFire: true));
        Assert.Equal(CoverAction.None, CoverScorer.Decide(true, 1, false, true, 8));
        Assert.True(CoverScorer.MayRunForCover(false, 0, T.Recruit, SuppressionLevel.Pinned, 0));
        Assert.False(CoverScorer.MayRunForCover(true, 7, T.Elite, SuppressionLevel.Calm, 1));
        Assert.False(CoverScorer.MayRunForCover(true, 9, T.Veteran, SuppressionLevel.Pinned, 1));
        Assert.False(CoverScorer.MayRunForCover(true, 9, T.Trained, SuppressionLevel.Calm, 0.4));
        Assert.True(CoverScorer.MayRunForCover(true, 9, T.Trained, SuppressionLevel.Calm, 0.5));
    }

    /// <summary>
    /// Want gives Trained one round, Veteran two and Elite three, even with zero counts. A mate one
    /// tile away costs a Recruit nothing but an Elite twice PerTileShort. A shooter 20 m away
    /// scores -20 for a Recruit, Trained adds 12 and 15, and Veteran adds a further 4. A closed
    /// lane gives NaN. FireLane counts a point half a tile off mid-line, but not points near either
    /// end.
    /// </summary>
    [Fact]
    public void Peek_rounds_spacing_target_priority_and_lanes()
    {
        Assert.Equal(1, PeekRounds.Want(T.Trained, 1, 1, 5));
        Assert.Equal(2, PeekRounds.Want(T.Veteran, 1, 2, 4));
        Assert.Equal(3, PeekRounds.Want(T.Elite, 1, 1, 3));
        Assert.Equal(3, PeekRounds.Want(T.Elite, 1, 0, 0));
        Assert.Equal(0, Spacing.Penalty(O, new[] { new Pos(1, 0, 0) }, Spacing.WantTiles(T.Recruit), 1));
        Assert.Equal(2 * Spacing.PerTileShort, Spacing.Penalty(O, new[] { new Pos(1, 0, 0) }, Spacing.WantTiles(T.Elite), 1), 6);
        var shooter = new TargetPriority.Candidate { DistM = 20, ArmedRanged = true, FiringAtUs = true, LaneClear = true, HealthRatio = 0.5 };
        Assert.Equal(-20, TargetPriority.Score(shooter, T.Recruit));
        Assert.Equal(-20 + 12 + 15, TargetPriority.Score(shooter, T.Trained));
        Assert.Equal(-20 + 12 + 15 + 4, TargetPriority.Score(shooter, T.Veteran));
        shooter.LaneClear = false;
        Assert.True(double.IsNaN(TargetPriority.Score(shooter, T.Trained)));
        Assert.True(TargetPriority.Switch(double.NaN, 0));
        Assert.False(TargetPriority.Switch(0, 4.9));
        Assert.True(FireLane.Blocks(O, new Pos(10, 0, 0), new Pos(5, 0, 0.5)));
        Assert.False(FireLane.Blocks(O, new Pos(10, 0, 0), new Pos(0.3, 0, 0)));
        Assert.False(FireLane.Blocks(O, new Pos(10, 0, 0), new Pos(9.6, 0, 0)));
        Assert.True(FlankPolicy.Notices(T.Recruit, true));
        Assert.False(FlankPolicy.Reports(T.Trained));
    }

    /// <summary>
    /// RallyChance for 10 with true is 0.25 + 0.3 - 0.15 = 0.40, and 100 with false is capped at
    /// RallyMax. Fall-back Score is NaN at 2.9 and at 3 gives 6 + 10 + 4 - 1 = 19. TriesRally turns
    /// false when the second flag is set.
    /// </summary>
    [Fact]
    public void Wounded_response_rally_chance_and_fall_back_score()
    {
        Assert.Equal(WoundedRules.Response.None, WoundedRules.For(T.Trained, 0.3, false, double.NaN));
        Assert.Equal(WoundedRules.Response.FallBack, WoundedRules.For(T.Trained, 0.45, true, double.NaN));
        Assert.Equal(WoundedRules.Response.None, WoundedRules.For(T.Elite, 0.35, true, double.NaN));
        Assert.Equal(WoundedRules.Response.None, WoundedRules.For(T.Trained, 0.3, true, 0.4)); // not a further drop
        Assert.Equal(WoundedRules.Response.Rout, WoundedRules.For(T.Trained, 0.2, true, 0.4, broke: true));
        Assert.True(WoundedRules.TriesRally(true, false, 10, 3, 5, 6));
        Assert.False(WoundedRules.TriesRally(true, true, 10, 3, 5, 6));
        Assert.Equal(0.25 + 0.3 - 0.15, WoundedRules.RallyChance(10, true), 6);
        Assert.Equal(WoundedRules.RallyMax, WoundedRules.RallyChance(100, false));
        Assert.True(double.IsNaN(WoundedRules.Score(2.9, true, true, false, 0)));
        Assert.Equal(6 + 10 + 4 - 1, WoundedRules.Score(3, true, false, true, 2), 6);
    }

    /// <summary>
    /// Following the 2 &lt; 1 x 3 note, a Trained agent with 3 against 1 at 0.5 is Helpless, but at
    /// 0.9 with the flag set it yields 0. Free gives Freed at 20, 10, stays None at 21, 29 and
    /// gives SlippedAway at 21, 30.
    /// </summary>
    [Fact]
    public void Surrender_pressure_and_release()
    {
        Assert.Equal(0, SurrenderRules.Pressure(T.Elite, 10, 0.1, false, 0, 10, 1));
        Assert.Equal(SurrenderRules.Caught, SurrenderRules.Pressure(T.Trained, 3, 1, true, 5, 1, 5));
        Assert.Equal(0, SurrenderRules.Pressure(T.Trained, 0, 0.1, false, 1, 2, 10)); // 2 < 1 x 3
        Assert.Equal(SurrenderRules.Helpless, SurrenderRules.Pressure(T.Trained, 0, 0.5, false, 1, 3, 10));
        Assert.Equal(0, SurrenderRules.Pressure(T.Trained, 0, 0.9, true, 1, 3, 10));
        Assert.Equal(SurrenderRules.Hopeless, SurrenderRules.Pressure(T.Recruit, 0, 0.9, false, 0, 2, 15));
        Assert.Equal(SurrenderRules.Release.None, SurrenderRules.Free(5, 9));
        Assert.Equal(SurrenderRules.Release.Freed, SurrenderRules.Free(20, 10));
        Assert.Equal(SurrenderRules.Release.None, SurrenderRules.Free(21, 29));
        Assert.Equal(SurrenderRules.Release.SlippedAway, SurrenderRules.Free(21, 30));
    }

    /// <summary>
    /// Losing holds for 0.2 against 0.1 but not against 0.11. Steps holds at 10 but not at 9,
    /// PullsOut for Assault at 4 needs 2 rather than 1, and Choose picks Siege at 2, 0.6 but Probe
    /// at 1, 0.9.
    /// </summary>
    [Fact]
    public void Melee_sight_ammo_gunfire_and_raids()
    {
        Assert.True(MeleeRules.Losing(T.Trained, 3, 1, 1, 0, 0));
        Assert.False(MeleeRules.Losing(T.Trained, 3, 1, 0.4, 0, 0)); // hurt: the wounded's job
        Assert.True(MeleeRules.Losing(T.Trained, 1, 1, 1, 0.2, 0.1));
        Assert.False(MeleeRules.Losing(T.Trained, 1, 1, 1, 0.2, 0.11));
        Assert.Equal(MeleeRules.BreakTo.None, MeleeRules.Where(false, false));
        Assert.False(MeleeRules.Again(10, 0));
        Assert.True(MeleeRules.Again(5, 10));
        Assert.Equal(SightRules.Kind.Lost, SightRules.Read(2, false, 20));
        Assert.Equal(SightRules.Kind.None, SightRules.Read(1, false, double.NaN));
        Assert.True(SightRules.Steps(10, 15, afterOtherMove: true));
        Assert.False(SightRules.Steps(9, 15, afterOtherMove: true));
        Assert.True(AmmoRules.ReloadsInCover(T.Veteran, 3, 10));
        Assert.False(AmmoRules.ReloadsInCover(T.Trained, 3, 10));
        Assert.True(AmmoRules.ReloadsEarly(T.Veteran, 5, 10, 1, 1.5, false));
        Assert.False(AmmoRules.Conserves(T.Veteran, 5, 10, 10));
        Assert.True(AmmoRules.PoorShot(11, 100, true));
        Assert.False(AmmoRules.SafeFetch(10, false));
        Assert.True(GunfireRules.Alarming(false, false, false, true));
        Assert.False(GunfireRules.Alarming(false, true, false, true));
        Assert.Equal(1.5, GunfireRules.FreezeS(T.Recruit, 0.5));
        Assert.Equal(GunfireRules.Reaction.Shelter, GunfireRules.For(false));
        Assert.Equal(RaidRules.Plan.Siege, RaidRules.Choose(2, 0.6));
        Assert.Equal(RaidRules.Plan.Probe, RaidRules.Choose(1, 0.9));
        Assert.True(RaidRules.PullsOut(RaidRules.Plan.Assault, 4, 2));
        Assert.False(RaidRules.PullsOut(RaidRules.Plan.Assault, 4, 1));
        Assert.Equal(RaidRules.After.Assault, RaidRules.AfterSiege(1, 0));
    }

    /// <summary>
    /// DangerM lifts an input of 5 to MinDangerM, Remembers refuses a negative input, and Clear is
    /// still false at exactly ClearS.
    /// </summary>
    [Fact]
    public void Shelter_who_how_and_danger()
    {
        Assert.True(ShelterRules.Shelters(false, false, true, false, false));
        Assert.False(ShelterRules.Shelters(false, false, true, true, false));
        Assert.Equal(ShelterRules.MinDangerM, ShelterRules.DangerM(5));
        Assert.True(ShelterRules.InDanger(35, 30));
        Assert.Equal(ShelterRules.Move.Rout, ShelterRules.HowToMove(T.Recruit, true, true, true));
        Assert.Equal(ShelterRules.Move.Walk, ShelterRules.HowToMove(T.Elite, false, true, false));
        Assert.False(ShelterRules.Remembers(-1));
        Assert.True(ShelterRules.NotToward(12, 30));
        Assert.False(ShelterRules.Clear(ShelterRules.ClearS));
    }

    /// <summary>
    /// Classify gives Colony when its first argument is true, even for a Hostile band. Parse trims
    /// spaces, ignores case, reads h as Hostile and drops unknown words. TryFrom brings discipline
    /// 3.0 to 1.0, captaincy 500 to 100 and decayMult -1 to 1.0, and it keeps the source. It falls
    /// back to Trained for a numeric tier and returns false for a null dictionary.
    /// </summary>
    [Fact]
    public void Sides_and_training_answers()
    {
        Assert.Equal(Side.Colony, Sides.Classify(true, Band.Hostile));
        Assert.Equal(Side.Ally, Sides.Classify(false, Band.Friendly));
        Assert.Equal(Side.Colony | Side.Hostile, Sides.Parse(new[] { " Colony", "h", "nobody" }));
        Assert.Equal(Side.All, Sides.Parse(new[] { "all" }));
        Assert.True(Training.TryFrom(new Dictionary<string, object> { ["tier"] = "veteran", ["discipline"] = 3.0, ["captaincy"] = 500, ["decayMult"] = -1 }, "x", out var t));
        Assert.Equal((T.Veteran, 1.0, 100, 1.0, "x"), (t.Tier, t.Discipline, t.Captaincy, t.DecayMult, t.Source));
        Training.TryFrom(new Dictionary<string, object> { ["tier"] = 7 }, null, out var bad);
        Assert.Equal(T.Trained, bad.Tier);
        Assert.False(Training.TryFrom(null, "x", out _));
    }
}
