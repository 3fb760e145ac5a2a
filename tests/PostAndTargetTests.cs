/*
 * Runs whole-world scenarios through the ModGame harness: each test builds a fresh world, spawns
 * agents by faction and tile, drafts them or sets targets, advances time with Frames or Seconds,
 * then checks positions, tasks, flags, log text or what ModGame.Call returns. Log checks take
 * ModGame.Mark before time runs and read only from that mark, so output from setup cannot satisfy
 * a pattern. Calls that act return null, and a refusal comes back as a message string.
 */
using Ascent.AI;
using Ascent.Entities;
using Ascent.Worlds;
using Godot;

namespace AshCombatCore.Tests;

// Guard, regroup, chokepoint, reacquire, answer fire, overwatch, best range, pursuit, patrol, raid plans.
public class PostAndTargetTests
{
    /// <summary>
    /// Undrafted, Ann is refused with a message; drafted, the same call returns null and gives her
    /// a TaskMove. The post 20.5, 0, 5.5 is the centre of tile 20, 5, and the accepted x band 18.5
    /// to 22.5 is that centre plus or minus the 2.0 passed last. StandDown clears Guarding with no
    /// time run.
    /// </summary>
    [Fact]
    public void Guard_walks_a_drafted_colonist_to_its_post_and_stands_it_down()
    {
        ModGame.NewWorld();
        var ann = ModGame.Spawn("Ann", FactionDecOf.Player, 5, 5);
        Assert.StartsWith("no drafted colonist", (string)ModGame.Call("Guard", ann, new double[] { 20.5, 0, 5.5 }, 2.0));
        ann.Combat.IsDrafted = true;
        ModGame.Frames(2);
        Assert.Null(ModGame.Call("Guard", ann, new double[] { 20.5, 0, 5.5 }, 2.0));
        Assert.IsType<TaskMove>(ann.ActiveTask);
        ModGame.Seconds(10);
        Assert.True((bool)ModGame.Call("Guarding", ann));
        Assert.InRange(ann.PositionWorld.X, 18.5, 22.5);
        ModGame.Call("StandDown", ann);
        Assert.False((bool)ModGame.Call("Guarding", ann));
    }

    /// <summary>
    /// Ann starts 27 tiles from Bob; Regrouping is set right after the call and must be clear again
    /// once she is within 6 m of him.
    /// </summary>
    [Fact]
    public void Regroup_walks_a_strayed_drafted_colonist_back_to_its_unit()
    {
        ModGame.NewWorld();
        var ann = ModGame.Spawn("Ann", FactionDecOf.Player, 3, 5);
        var bob = ModGame.Spawn("Bob", FactionDecOf.Player, 30, 5);
        ann.Combat.IsDrafted = bob.Combat.IsDrafted = true;
        ModGame.Frames(2);
        Assert.Null(ModGame.Call("Regroup", new[] { ann, bob }, null));
        Assert.True((bool)ModGame.Call("Regrouping", ann));
        ModGame.Seconds(20);
        Assert.InRange(ann.PositionWorld.DistanceTo(bob.PositionWorld), 0, 6);
        Assert.False((bool)ModGame.Call("Regrouping", ann));
    }

    /// <summary>
    /// Ann is south of the wall and unarmed Rex is north, both on the gap's column, and Guard gets
    /// null for its post. The pattern ends with Ann's own map-space position, regex-escaped, so it
    /// matches only if she still stands where the log said.
    /// </summary>
    [Fact]
    public void A_posted_colonist_holds_the_gap_in_a_wall_when_an_enemy_is_beyond_it()
    {
        var map = ModGame.NewWorld();
        // Skipping x 20 leaves the single open tile that the log reports as 1 wide.
        for (int x = 12; x <= 28; x++) if (x != 20) map.SetWall(x, 10, Ascent.Engine.Direction.North);
        var ann = ModGame.Spawn("Ann", FactionDecOf.Player, 20, 15);
        ModGame.Spawn("Rex", FactionDecOf.Raiders, 20, 2, weapon: null);
        ann.Combat.IsDrafted = true;
        ModGame.Frames(2);
        ModGame.Call("Guard", ann, null, 2.0);
        var mark = ModGame.Mark();
        ModGame.Seconds(5);
        // she walked from the post to the covering spot the log names, off the gap's line
        var spot = System.Text.RegularExpressions.Regex.Escape(Ascent.Engine.VectorExtensions.ToMapSpace(ann.PositionWorld).ToString());
        Assert.Matches(@"Choke: Ann covers the wall gap \(1 wide, \d+ m from its post; Rex \(Hostile\) \d+ m beyond it\) from " + spot, ModGame.Log(mark));
        Assert.Equal("hold choke", ModGame.Call("CoreJobOf", ann));
    }

    /// <summary>
    /// Two tiles, x 20 and 21, stay open. Bob stands on the gap's line and is ordered onto Rex,
    /// while Ann at 23, 13 is off it. The pattern allows either seen or last seen.
    /// </summary>
    [Fact]
    public void A_drafted_colonist_steps_to_see_an_enemy_a_mate_reports_behind_a_wall()
    {
        var map = ModGame.NewWorld();
        for (int x = 10; x <= 30; x++) if (x != 20 && x != 21) map.SetWall(x, 10, Ascent.Engine.Direction.North);
        var ann = ModGame.Spawn("Ann", FactionDecOf.Player, 23, 13);
        var bob = ModGame.Spawn("Bob", FactionDecOf.Player, 20, 16);
        var rex = ModGame.Spawn("Rex", FactionDecOf.Raiders, 20, 3, weapon: null);
        ann.Combat.IsDrafted = bob.Combat.IsDrafted = true;
        bob.Combat.AttackTarget = rex;
        var mark = ModGame.Mark();
        ModGame.Seconds(6);
        // Ann cannot see Rex through the wall; Bob's shots put him on the side's board, and she steps to see him
        Assert.Matches(@"Sightings: Ann steps [\d.]+ tiles to see where Rex was (last )?seen \d+s ago \(reported by Bob\)", ModGame.Log(mark));
    }

    /// <summary>
    /// Rex stands one tile past Bait behind a west-facing wall segment, in a raider group with an
    /// Objective_VisitBase over the box from 44, 8 and a zero TimeSpan; Ann gets skill 0.
    /// </summary>
    [Fact]
    public void A_raider_shot_at_from_out_of_sight_goes_to_look_for_the_shooter()
    {
        var map = ModGame.NewWorld(60, 20);
        map.SetWall(46, 10, Ascent.Engine.Direction.West);
        var ann = ModGame.Spawn("Ann", FactionDecOf.Player, 3, 10, skill: 0);
        var bait = ModGame.Spawn("Bait", FactionDecOf.Raiders, 45, 11, weapon: null);
        var rex = ModGame.Spawn("Rex", FactionDecOf.Raiders, 46, 10, "AssaultRifle");
        map.AgentGroupManager.MakeGroup(FactionDecOf.Raiders, new Objective_VisitBase(new Ascent.Engine.AabbI(new Vector3I(44, 0, 8), new Vector3I(5, 1, 5)), System.TimeSpan.Zero)).Add(rex);
        ann.Combat.IsDrafted = true;
        ann.Combat.AttackTarget = bait;
        var mark = ModGame.Mark();
        ModGame.Seconds(8);
        // Ann's misses at Bait pass by Rex, whom the wall hides from her: he goes towards where the shots came from
        Assert.Matches(@"Answer fire: Rex \(Trained, Hostile\) can't see who is shooting — goes \d+ m to check, its guess \d+° off; the shooter is \d+ m away", ModGame.Log(mark));
    }

    /// <summary>
    /// Only Bob, unarmed on the gap's line, can see Rex. Ann's overwatch target must be Rex's tile
    /// as x, 0, z, and Painted must rise by exactly one over three seconds.
    /// </summary>
    [Fact]
    public void A_drafted_colonist_watches_where_an_enemy_out_of_its_sight_was_last_seen()
    {
        var map = ModGame.NewWorld();
        for (int x = 10; x <= 30; x++) if (x != 20) map.SetWall(x, 10, Ascent.Engine.Direction.North);
        var ann = ModGame.Spawn("Ann", FactionDecOf.Player, 25, 14);
        ModGame.Spawn("Bob", FactionDecOf.Player, 20, 16, weapon: null);
        ModGame.Spawn("Rex", FactionDecOf.Raiders, 20, 3, weapon: null);
        ann.Combat.IsDrafted = true;
        long painted = OverwatchMarker.Painted;
        ModGame.Seconds(3);
        // Bob sees Rex through the gap; Ann, behind the wall, watches his spot under the core's amber marker
        Assert.True(ann.Combat.HasOverwatchTarget);
        Assert.Equal(new Vector3I(20, 0, 3), ann.Combat.OverwatchTarget);
        Assert.Equal(painted + 1, OverwatchMarker.Painted);
    }

    /// <summary>
    /// Ann and unarmed Rex start 40 tiles apart; the final band of 20 to 27 m brackets the 23 m
    /// that the log names.
    /// </summary>
    [Fact]
    public void A_drafted_colonist_closes_on_a_target_beyond_the_good_band_of_its_gun()
    {
        ModGame.NewWorld(60, 20);
        var ann = ModGame.Spawn("Ann", FactionDecOf.Player, 3, 10);
        var rex = ModGame.Spawn("Rex", FactionDecOf.Raiders, 43, 10, weapon: null);
        ann.Combat.IsDrafted = true;
        var mark = ModGame.Mark();
        ModGame.Seconds(4);
        // 40 m is past the good band of her 45 m rifle (27 m): she bounds in to about 23 m
        Assert.Matches(@"Best range: Ann \(Trained, Colony\) closes on Rex from \d+ m to \d+ m \(its gun is best at 23 m of 45\)", ModGame.Log(mark));
        Assert.InRange(ann.PositionWorld.DistanceTo(rex.PositionWorld), 20, 27);
    }

    /// <summary>
    /// Rex starts to flee only after two frames. Ann, from x 5, must end between x 9 and 25, at
    /// least four tiles on and short of his starting tile.
    /// </summary>
    [Fact]
    public void A_drafted_colonist_chases_an_enemy_breaking_away()
    {
        ModGame.NewWorld(60, 20);
        var ann = ModGame.Spawn("Ann", FactionDecOf.Player, 5, 10);
        var rex = ModGame.Spawn("Rex", FactionDecOf.Raiders, 25, 10, weapon: null);
        ann.Combat.IsDrafted = true;
        ModGame.Frames(2);
        rex.Tasks.Add(new TaskFlee(rex, ann, 30));
        ModGame.Seconds(4);
        // Rex runs; Ann leaves the spot she held and steps after him
        Assert.True((bool)ModGame.Call("Pursuing", ann));
        Assert.InRange(ann.PositionWorld.X, 9, 25);
    }

    /// <summary>
    /// The round is two points passed as flat x, y, z triples. The three traders share one tile
    /// inside their guarded box; Tom is named as sentry on a six-point loop, and EndPatrol clears
    /// Patrolling with no time run.
    /// </summary>
    [Fact]
    public void A_drafted_colonist_walks_an_ordered_round_and_a_camp_sends_out_a_sentry()
    {
        var map = ModGame.NewWorld(60, 30);
        var ann = ModGame.Spawn("Ann", FactionDecOf.Player, 5, 5);
        ann.Combat.IsDrafted = true;
        var camp = map.AgentGroupManager.MakeGroup(FactionDecOf.Traders, new Objective_GuardArea(new Ascent.Engine.AabbI(new Vector3I(44, 0, 14), new Vector3I(4, 1, 4))));
        foreach (var n in new[] { "Tom", "Tim", "Ted" }) camp.Add(ModGame.Spawn(n, FactionDecOf.Traders, 45, 15));
        ModGame.Frames(2);
        var mark = ModGame.Mark();
        Assert.Null(ModGame.Call("Patrol", ann, new double[] { 5.5, 0, 5.5, 15.5, 0, 5.5 }));
        ModGame.Seconds(14);
        // Ann has been to the far point and turns back; the camp's best man walks a loop round it
        Assert.True((bool)ModGame.Call("Patrolling", ann));
        Assert.Contains("Patrol: Ann walks to point 1 of 2", ModGame.Log(mark));
        Assert.Contains("Patrol: Tom (Trained, Neutral) goes out as a sentry for its camp of 3", ModGame.Log(mark));
        Assert.Contains("Patrol: Tom walks to point 2 of 6", ModGame.Log(mark));
        ModGame.Call("EndPatrol", ann);
        Assert.False((bool)ModGame.Call("Patrolling", ann));
    }

    /// <summary>
    /// The guarded box spans 0 to 20 in x and z, so the rounds at 18, 15 lie inside it while Rex
    /// starts outside. RaidPlanOf reads plan and phase, and after ten seconds in all Rex must no
    /// longer be spawned.
    /// </summary>
    [Fact]
    public void A_raid_on_the_plan_a_mod_set_goes_for_the_loot()
    {
        var map = ModGame.NewWorld();
        ModGame.Spawn("Ann", FactionDecOf.Player, 3, 3);
        var rex = ModGame.Spawn("Rex", FactionDecOf.Raiders, 30, 15, "Knife");
        var raid = map.AgentGroupManager.MakeGroup(FactionDecOf.Raiders, new Objective_GuardArea(new Ascent.Engine.AabbI(new Vector3I(0, 0, 0), new Vector3I(20, 1, 20))));
        raid.Add(rex);
        map.SpawnItem("RifleAmmo", 30, new Vector3I(18, 0, 15));
        Assert.Null(ModGame.Call("SetRaidPlan", raid, "LootAndRun"));
        var mark = ModGame.Mark();
        ModGame.Seconds(1);
        Assert.Equal("LootAndRun/Loot", ModGame.Call("RaidPlanOf", raid));
        ModGame.Seconds(9);
        // Rex picks up the rounds on the ground, and with a haul and the colony in sight he runs off the map with it
        Assert.Contains("Raid: Rex (LootAndRun) goes to take rifle rounds", ModGame.Log(mark));
        Assert.Contains("(LootAndRun) pulls out — got 1 haul(s) and met resistance — runs with it", ModGame.Log(mark));
        Assert.False(rex.IsSpawned);
    }

    /// <summary>
    /// Siege, set on a running Assault, moves the objective's bounds off the starting box; setting
    /// Assault again restores bounds equal to it.
    /// </summary>
    [Fact]
    public void A_mod_turning_a_running_raid_to_a_siege_and_off_it_moves_its_ground()
    {
        var map = ModGame.NewWorld();
        ModGame.Spawn("Ann", FactionDecOf.Player, 3, 3);
        var rex = ModGame.Spawn("Rex", FactionDecOf.Raiders, 30, 15, "Knife");
        var area = new Ascent.Engine.AabbI(new Vector3I(0, 0, 0), new Vector3I(20, 1, 20));
        var raid = map.AgentGroupManager.MakeGroup(FactionDecOf.Raiders, new Objective_GuardArea(area));
        raid.Add(rex);
        Assert.Null(ModGame.Call("SetRaidPlan", raid, "Assault"));
        ModGame.Seconds(1);
        Assert.Null(ModGame.Call("SetRaidPlan", raid, "Siege"));
        Assert.Equal("Siege/Siege", ModGame.Call("RaidPlanOf", raid));
        Assert.NotEqual(area, raid.Objective.Bounds);   // dug in out from the colony
        Assert.Null(ModGame.Call("SetRaidPlan", raid, "Assault"));
        Assert.Equal(area, raid.Objective.Bounds);      // back on the colony's ground
    }
}
