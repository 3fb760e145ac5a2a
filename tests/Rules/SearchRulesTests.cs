/*
 * Unit tests for room-search rules: the order rooms are cleared in, how stack and entry spots are
 * scored, and when a stack goes in, a room counts as cleared, and a search is aborted.
 */
using AshCombatCore;

namespace AshCombatCore.Tests.Rules;

public class SearchRulesTests
{
    [Fact]
    public void Rooms_go_breadth_first_from_the_way_in_each_once()
    {
        // Rooms 0 to 3 form a loop through two paths, and room 4 has no links at all.
        var links = new Dictionary<int, List<int>>
        {
            [0] = new List<int> { 2, 1 },
            [1] = new List<int> { 0, 3 },
            [2] = new List<int> { 0, 3 },
            [3] = new List<int> { 1, 2 },
            [4] = new List<int>(),
        };
        // Breadth-first search from room 0 follows each list in its stored order, so 2 comes
        // before 1, and room 3 is visited only once even though both lead to it.
        Assert.Equal(new[] { 0, 2, 1, 3 }, SearchRules.Order(0, links));
        // A start with no links gives just itself.
        Assert.Equal(new[] { 4 }, SearchRules.Order(4, links));
    }

    [Fact]
    public void Stack_and_entry_spots_stay_out_of_the_lane_and_take_opposite_sides()
    {
        // A side of 0, which stands in the lane, or a false flag gives NaN, so the spot is
        // unusable.
        Assert.True(double.IsNaN(SearchRules.StackScore(1, 0, true, 0)));
        Assert.True(double.IsNaN(SearchRules.StackScore(1, 1, false, 0)));
        // With a last input of 0 the -1 side scores higher, and with 1 the +1 side does, so the
        // side taken is the one opposite the last input.
        Assert.True(SearchRules.StackScore(1, -1, true, 0) > SearchRules.StackScore(1, 1, true, 0));
        Assert.True(SearchRules.StackScore(1, 1, true, 1) > SearchRules.StackScore(1, -1, true, 1));
        // A first value of 1 beats 2, so closer spots score higher.
        Assert.True(SearchRules.StackScore(1, -1, true, 0) > SearchRules.StackScore(2, -1, true, 0));

        Assert.True(double.IsNaN(SearchRules.EntryScore(2, 0, true, 0)));
        Assert.True(double.IsNaN(SearchRules.EntryScore(1, 2, false, 0)));
        // Entry spots follow the same rule: the side opposite the last input wins, and a smaller
        // first value wins.
        Assert.True(SearchRules.EntryScore(1, 2, true, 1) > SearchRules.EntryScore(1, -1, true, 1));
        Assert.True(SearchRules.EntryScore(1, -2, true, 0) > SearchRules.EntryScore(2, -1, true, 0));
    }

    [Fact]
    public void Stack_waits_for_two_or_fifteen_seconds_rooms_clear_and_clears_abort()
    {
        // The stack goes in with two men there, or with all of them there (1 of 1), or after
        // StackWaitS whatever the count.
        Assert.True(SearchRules.StackReady(2, 4, 0));
        Assert.True(SearchRules.StackReady(1, 1, 0));
        // One man of four at 14.9 seconds is still waiting.
        Assert.False(SearchRules.StackReady(1, 4, 14.9));
        Assert.True(SearchRules.StackReady(0, 4, SearchRules.StackWaitS));

        // One searcher for ClearS clears the room, nobody never does, and two at 2.9 seconds are
        // not done.
        Assert.True(SearchRules.Cleared(1, SearchRules.ClearS));
        Assert.False(SearchRules.Cleared(0, 60));
        Assert.False(SearchRules.Cleared(2, 2.9));

        // A search aborts at once with a first value of 1, or after MaxS however many are left.
        Assert.True(SearchRules.Abort(1, 3, 0));
        Assert.False(SearchRules.Abort(2, 4, 179));
        Assert.True(SearchRules.Abort(4, 4, SearchRules.MaxS));
    }
}
