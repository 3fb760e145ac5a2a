/*
 * Unit tests for exposure shock, morale, fire discipline, guard posts, launchers and overwatch,
 * near misses, patrols and pursuit. Each check calls a static rule or a small per-pawn tracker
 * with fixed inputs and compares the result, often to six decimal places.
 */
using AshCombatCore;
using T = AshCombatCore.TrainingTier;

namespace AshCombatCore.Tests.Rules;

// Rules of shock, morale, fire and the hold of a post or a pursuit.
public class FightRulesTests
{
    [Fact]
    public void Exposure_shock_relief_mood_and_clamp()
    {
        // NaN inputs fall back to a base shock of 0.25.
        Assert.Equal(0.25, ExposurePolicy.ShockFor(double.NaN, false, false, false, double.NaN), 6);
        Assert.Equal(0.25 - 0.08, ExposurePolicy.ShockFor(0.5, false, true, true, double.NaN), 6); // fire-and-cover replaces drilled
        // A last argument of 0.1 raises the shock by 30 percent: 0.25 × 1.3 = 0.325.
        Assert.Equal(0.25 * 1.3, ExposurePolicy.ShockFor(1, false, false, false, 0.1), 6);
        // Stacked reductions stop at the MinShock floor, which is matched exactly.
        Assert.Equal(ExposurePolicy.MinShock, ExposurePolicy.ShockFor(10, true, false, true, 0.9));
        // A suppression input of 2 is clamped to 1.0.
        Assert.Equal(1.0, ExposurePolicy.SuppressionFor(2));
    }

    [Fact]
    public void Morale_shock_tracker_adds_with_a_quarter_of_the_smaller_caps_and_decays()
    {
        // Any object can serve as the pawn key for the tracker.
        var t = new MoraleShockTracker(); var p = new object();
        Assert.Equal(0.2, t.Add(p, 0.2), 6);
        // Adding 0.3 onto 0.2 keeps the larger and adds a quarter of the smaller: 0.3 + 0.2 / 4 =
        // 0.35.
        Assert.Equal(0.3 + 0.05, t.Add(p, 0.3), 6);
        Assert.Equal(MoraleShockTracker.Cap, t.Add(p, 0.5));
        // Once the total has reached Cap, adding zero leaves it at Cap.
        Assert.Equal(MoraleShockTracker.Cap, t.Add(p, 0));
        // A hundred seconds of decay brings the value to zero, not below it.
        t.DecayAll(100);
        Assert.Equal(0, t.Value(p));
    }

    [Fact]
    public void Morale_breaks_by_stress_discipline_and_tier()
    {
        // Stress sums the base value, PinnedAdd for a pinned pawn, and the last term: 0.5 +
        // PinnedAdd + 0.1.
        Assert.Equal(0.5 + MoraleRules.PinnedAdd + 0.1, MoraleRules.Stress(0.5, SuppressionLevel.Pinned, 0.1), 6);
        // Negative inputs are clamped to zero stress.
        Assert.Equal(0, MoraleRules.Stress(-1, SuppressionLevel.Calm, -1));
        Assert.Equal(0.5 * 0.5 * 1.0, MoraleRules.BreakChance(T.Recruit, double.NaN, 0.5), 6);
        // A recruit under heavy stress is capped at MaxChance.
        Assert.Equal(MoraleRules.MaxChance, MoraleRules.BreakChance(T.Recruit, 0, 5));
        // An elite with full discipline never breaks.
        Assert.Equal(0, MoraleRules.BreakChance(T.Elite, 1, 5));
        // A roll of 0.44 breaks and 0.45 does not, so a trained pawn's chance at discipline 0 and
        // stress 1 lies above 0.44 and no higher than 0.45.
        Assert.True(MoraleRules.Breaks(T.Trained, 0, 1, 0.44));
        Assert.False(MoraleRules.Breaks(T.Trained, 0, 1, 0.45));
    }

    [Fact]
    public void Fire_discipline_springs_the_ambush_by_tier()
    {
        var far = new[] { 50.0 };
        // A recruit springs the ambush with the only enemy 50 m off.
        Assert.True(FireDisciplineRules.Springs(T.Recruit, 20, 60, far));
        Assert.False(FireDisciplineRules.Springs(T.Trained, 20, 60, far)); // past 0.6 of range and the zone
        // 36 m is exactly 0.6 of the range of 60, which is near enough to spring.
        Assert.True(FireDisciplineRules.Springs(T.Trained, 20, 60, new[] { 36.0 }));
        Assert.True(FireDisciplineRules.Springs(T.Veteran, 20, 60, new[] { 9.0, 80, 80 })); // too close to wait
        // A veteran waits with one enemy at 15 m and the others at 80 m.
        Assert.False(FireDisciplineRules.Springs(T.Veteran, 20, 60, new[] { 15.0, 80, 80 }));
        Assert.True(FireDisciplineRules.Springs(T.Veteran, 20, 60, new[] { 15.0, 18, 80 })); // zone half full
        // An elite with no enemies in view never springs.
        Assert.False(FireDisciplineRules.Springs(T.Elite, 20, 60, new double[0]));
    }

    [Fact]
    public void Guard_post_acts_and_leash()
    {
        Assert.Equal(GuardRules.Act.Fight, GuardRules.Decide(false, true, false, false));
        Assert.Equal(GuardRules.Act.GoBack, GuardRules.Decide(false, false, false, true));
        Assert.Equal(GuardRules.Act.FireFromPost, GuardRules.Decide(false, false, true, true));
        Assert.Equal(GuardRules.Act.Hold, GuardRules.Decide(false, false, true, false));
        Assert.True(GuardRules.Entered(14, 4));
        // The leash reaches at least 15 m past radius + 10 for a recruit.
        Assert.False(GuardRules.PastLeash(4 + 10 + 15, 4, T.Recruit));
        // A trained pawn is already past the leash 5.1 m beyond radius + 10, so the slack shrinks
        // with training.
        Assert.True(GuardRules.PastLeash(4 + 10 + 5.1, 4, T.Trained));
        // OnPost allows some drift, 6 m from a post of radius 4.
        Assert.True(GuardRules.OnPost(6, 4));
        // SpotOnPost does not: 4.1 m already misses a radius of 4.
        Assert.False(GuardRules.SpotOnPost(4.1, 4));
        // A radius of 1 is not made smaller by a second argument of 0.5.
        Assert.Equal(1, GuardRules.RadiusOf(1, 0.5));
        Assert.True(GuardRules.ReturnOver(false, GuardRules.MaxS));
    }

    [Fact]
    public void Launcher_overwatch_and_panic()
    {
        Assert.True(LauncherRules.IsLauncher("WLR760"));
        Assert.False(LauncherRules.IsLauncher("HuntingRifle"));
        Assert.True(LauncherRules.Holds(true, 7.9));
        // The launcher holds only below 8; at 8 it no longer holds.
        Assert.False(LauncherRules.Holds(true, 8));
        // 0.5 rad is in a trained pawn's arc and 0.6 rad is not, so the half-width lies between
        // them.
        Assert.True(OverwatchRules.InArc(0, 0.5, T.Trained)); // ~29 degrees
        Assert.False(OverwatchRules.InArc(0, 0.6, T.Trained));
        Assert.True(OverwatchRules.InArc(0.1, 2 * Math.PI, T.Recruit)); // wraps round
        // Even with all four flags set, no overwatch shot is fired.
        Assert.False(OverwatchRules.Fires(true, true, true, true));
        // First returns the index of the smallest value, and the earlier index wins a tie.
        Assert.Equal(1, OverwatchRules.First(new[] { 3.0, 1.0, 1.0 }));
        Assert.True(OverwatchRules.HoldsNpc(true, true, false));
        // An elite is never offered the panic.
        Assert.False(PanicSpreadRules.Offered(T.Elite, 0));
        Assert.True(PanicSpreadRules.Offered(T.Veteran, 0.49));
        // A veteran is offered it only below 0.5.
        Assert.False(PanicSpreadRules.Offered(T.Veteran, 0.5));
    }

    [Fact]
    public void Near_miss_geometry_and_intensity()
    {
        // A shot from the origin to x = 10 passes the body at (5, 1, 0) at a distance of 1,
        // halfway along the shot, t = 0.5.
        var (d, t) = NearMissPolicy.Closest(0, 0, 0, 10, 0, 0, 5, 1, 0);
        Assert.Equal(1, d, 6);
        Assert.Equal(0.5, t, 6);
        Assert.True(NearMissPolicy.IsNearMiss(d, t));
        Assert.False(NearMissPolicy.IsNearMiss(0.3, 0.5)); // that is a hit
        // A body at x = 12 lies beyond the end of the shot, so its closest point falls past the
        // segment and does not count.
        var (_, past) = NearMissPolicy.Closest(0, 0, 0, 10, 0, 0, 12, 1, 0);
        Assert.False(NearMissPolicy.IsNearMiss(1, past));
        // A pass at exactly BodyRadius gives full intensity when the last input is NaN.
        Assert.Equal(1.0, NearMissPolicy.Intensity(NearMissPolicy.BodyRadius, double.NaN), 6);
        // A pass at the outer Radius gives 0.4, doubled to 0.8 by the last input of 100.
        Assert.Equal(0.4 * 2, NearMissPolicy.Intensity(NearMissPolicy.Radius, 100), 6);
        // HitIntensity is clamped to the range 0 to 2.
        Assert.Equal(0, NearMissPolicy.HitIntensity(-3));
        Assert.Equal(2, NearMissPolicy.HitIntensity(50));
    }

    [Fact]
    public void Patrol_sentries_and_route_points()
    {
        // A group of 2 posts no sentry, 5 post one, and 30 post two.
        Assert.Equal(0, PatrolRules.SentriesFor(2));
        Assert.Equal(1, PatrolRules.SentriesFor(5));
        Assert.Equal(2, PatrolRules.SentriesFor(30));
        // From the last of 6 route points, the next point wraps round to 0.
        Assert.Equal(0, PatrolRules.Next(5, 6));
        // The second of two walkers on a 6-point route starts at point 3, half the route along.
        Assert.Equal(3, PatrolRules.StartIndex(1, 2, 6));
    }

    [Fact]
    public void Pursuit_chases_steps_within_the_leash_and_ends()
    {
        Assert.True(PursuitRules.Chases(T.Recruit, true, true));
        Assert.False(PursuitRules.Chases(T.Trained, false, true));
        Assert.True(PursuitRules.Chases(T.Trained, true, false));
        Assert.False(PursuitRules.Chases(T.Veteran, true, false));
        // Heading from the origin toward a target at 30 m with a leash of 20, one step moves StepM
        // along x.
        var step = PursuitRules.StepToward(new Pos(0, 0, 0), new Pos(0, 0, 0), new Pos(30, 0, 0), 20);
        Assert.Equal(PursuitRules.StepM, step.X, 6);
        // From 15 m out with a leash of 20 m, the step is cut short at the 20 m mark rather than
        // taken in full.
        var leashed = PursuitRules.StepToward(new Pos(0, 0, 0), new Pos(15, 0, 0), new Pos(40, 0, 0), 20);
        Assert.Equal(20, leashed.X, 6);
        Assert.True(double.IsNaN(PursuitRules.StepToward(new Pos(0, 0, 0), new Pos(0, 0, 0), new Pos(7, 0, 0), 20).X)); // within keep
        // A pursuer already at the leash gets NaN, meaning there is no step to take.
        Assert.True(double.IsNaN(PursuitRules.StepToward(new Pos(0, 0, 0), new Pos(20, 0, 0), new Pos(40, 0, 0), 20).X)); // at the leash
        Assert.True(PursuitRules.PastLeash(41.1, T.Recruit));
        // A pursuit ends once the target has been lost for LostS.
        Assert.True(PursuitRules.Over(false, PursuitRules.LostS, 0, false));
        Assert.False(PursuitRules.Over(false, 0, 0, false));
    }
}
