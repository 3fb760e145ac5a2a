using AshCombatCore;
using S = AshCombatCore.StanceRules.Stance;

namespace AshCombatCore.Tests.Rules;

public class StanceRulesTests
{
    [Fact]
    public void Resolve_takes_own_then_colony_then_default_by_arms()
    {
        Assert.Equal(S.Aggressive, StanceRules.Resolve(S.Aggressive, S.Neutral, false));
        Assert.Equal(S.Neutral, StanceRules.Resolve(null, S.Neutral, true));
        Assert.Equal(S.Defensive, StanceRules.Resolve(null, null, true));
        Assert.Equal(S.Neutral, StanceRules.Resolve(null, null, false));
    }

    [Fact]
    public void Engages_by_stance_distance_and_arms()
    {
        Assert.False(StanceRules.Engages(S.Defensive, 30, false, false, true));
        Assert.True(StanceRules.Engages(S.Aggressive, 30, false, false, true));
        Assert.False(StanceRules.Engages(S.Aggressive, 30, true, false, false));
        Assert.True(StanceRules.Engages(S.Defensive, 1.6, false, false, false));
        Assert.True(StanceRules.Engages(S.Defensive, 30, false, true, true));
        Assert.False(StanceRules.Engages(S.Neutral, 0.5, true, true, true));
    }

    [Fact]
    public void Names_read_back_and_unknown_is_null()
    {
        Assert.Equal(S.Aggressive, StanceRules.Parse(" Aggressive "));
        Assert.Equal(S.Defensive, StanceRules.Parse(StanceRules.Name(S.Defensive)));
        Assert.Null(StanceRules.Parse("brave"));
    }
}
