/*
 * Checks ChokeRules with plain arrays and numbers, with no world.
 */
using AshCombatCore;

namespace AshCombatCore.Tests.Rules;

public class ChokeRulesTests
{
    // A line of thirteen crossings, the centre at 6; "#" blocked, "." open.
    private static bool[] Line(string s) => s.Select(c => c == '.').ToArray();

    /// <summary>
    /// Throat reports the open run's width through its out value even when it refuses, giving 5 for
    /// the wide gap.
    /// </summary>
    [Fact]
    public void A_throat_is_narrow_and_walled_on_both_sides()
    {
        Assert.True(ChokeRules.Throat(Line("....##.##...."), out int w));
        Assert.Equal(1, w);
        Assert.False(ChokeRules.Throat(Line("####.....####"), out w));   // too wide
        Assert.Equal(5, w);
        Assert.False(ChokeRules.Throat(Line("######......."), out _));   // runs off the line
        Assert.False(ChokeRules.Throat(Line(".....#.##...."), out _));   // a lone post on one side
    }

    /// <summary>
    /// Score is NaN for a zero offset or a false flag. With last argument 0 a negative offset
    /// outranks a positive one, and 1 reverses that.
    /// </summary>
    [Fact]
    public void A_holder_stands_back_off_the_line_on_his_own_side()
    {
        Assert.True(double.IsNaN(ChokeRules.Score(3, 0, true, 0)));
        Assert.True(double.IsNaN(ChokeRules.Score(3, 2, false, 0)));
        Assert.True(ChokeRules.Score(ChokeRules.BackTiles, -ChokeRules.OffTiles, true, 0) > ChokeRules.Score(6, -ChokeRules.OffTiles, true, 0));
        Assert.True(ChokeRules.Score(3, -2, true, 0) > ChokeRules.Score(3, 2, true, 0));
        Assert.True(ChokeRules.Score(3, 2, true, 1) > ChokeRules.Score(3, -2, true, 1));
    }
}
