/*
 * Unit tests for when a pawn's stance lets it engage, set against distance and three flags.
 */
using AshCombatCore;
using S = AshCombatCore.StanceRules.Stance;

namespace AshCombatCore.Tests.Rules;

public class StanceRulesTests
{
    [Fact]
    public void Engages_by_stance_distance_and_arms()
    {
        // A defensive pawn does not engage at 30 m, but an aggressive one does.
        Assert.False(StanceRules.Engages(S.Defensive, 30, false, false, true));
        Assert.True(StanceRules.Engages(S.Aggressive, 30, false, false, true));
        // An aggressive pawn does not engage when the first flag is set and the last is clear.
        Assert.False(StanceRules.Engages(S.Aggressive, 30, true, false, false));
        // Even a defensive pawn engages at 1.6 m.
        Assert.True(StanceRules.Engages(S.Defensive, 1.6, false, false, false));
        Assert.True(StanceRules.Engages(S.Defensive, 30, false, true, true));
        // A neutral pawn does not engage at 0.5 m with every flag set.
        Assert.False(StanceRules.Engages(S.Neutral, 0.5, true, true, true));
    }
}
