using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Worlds;
using Godot;

namespace AshCombatCore.Tests;

// Suppressive fire, near misses and the suppression surface, pace, NPC posture, flank awareness,
// the dev house. (An Off switch needs the switch on disk before the run's one start: left to the harness.)
public class FieldTests
{
    // A trained colonist with no shot at the enemy puts rounds on its position.
    [Fact]
    public void Suppress_puts_rounds_on_an_enemy_behind_a_wall()
    {
        var map = ModGame.NewWorld();
        for (int z = 10; z <= 20; z++) map.SetWall(19, z, Direction.West);
        var ann = ModGame.Spawn("Ann", FactionDecOf.Player, 5, 15);
        var rex = ModGame.Spawn("Rex", FactionDecOf.Raiders, 21, 15);
        ann.Combat.IsDrafted = true;
        ModGame.Frames(30);
        var mark = ModGame.Mark();
        Assert.Null(ModGame.Call("Suppress", ann, rex, 15.0));
        Assert.True((bool)ModGame.Call("Suppressing", ann));
        ModGame.Seconds(12);
        Assert.True(ann.Inventory.PrimaryWeapon.CurrentAmmo < 5, ModGame.Log(mark));
        Assert.Contains("Suppress: Ann (Trained, Colony) fires at Rex's position", ModGame.Log(mark));
    }

    // While it lays down the fire it was ordered to, a colonist is not walked closer to a target beyond its gun's good band.
    [Fact]
    public void A_colonist_laying_down_suppressive_fire_is_not_walked_closer()
    {
        var map = ModGame.NewWorld(60, 30);
        for (int z = 10; z <= 20; z++) map.SetWall(40, z, Direction.West, "SandbagWall");
        var ann = ModGame.Spawn("Ann", FactionDecOf.Player, 10, 15, "AssaultRifle", reserve: 60, skill: 8);
        var rex = ModGame.Spawn("Rex", FactionDecOf.Raiders, 40, 15, weapon: null);
        ann.Combat.IsDrafted = true;
        Assert.Null(ModGame.Call("Suppress", ann, rex, 8.0));
        ModGame.Seconds(4);
        Assert.True((bool)ModGame.Call("Suppressing", ann));
        Assert.True(ann.PositionWorld.X < 11, $"{ann.PositionWorld}");
    }

    // An assault rifle's spread at 30 m sends rounds past the target; the surface reads and sets the result.
    [Fact]
    public void A_round_past_an_enemy_is_a_near_miss_that_suppresses_him()
    {
        ModGame.NewWorld();
        var ann = ModGame.Spawn("Ann", FactionDecOf.Player, 5, 15, "AssaultRifle", reserve: 60);
        var rex = ModGame.Spawn("Rex", FactionDecOf.Raiders, 35, 15);
        var passed = new List<object>();
        ModGame.Call("OnNearMiss", (Action<object, object, double, double>)((v, by, k, m) => { if (by == ann) passed.Add(v); }));
        ann.Combat.IsDrafted = true;
        ann.Combat.AttackTarget = rex;
        ModGame.Seconds(3);
        Assert.Contains(rex, passed);
        Assert.True((double)ModGame.Call("SuppressionOf", rex) > 0);
        ModGame.Call("AddSuppression", rex, 5.0);
        Assert.Equal("Pinned", ModGame.Call("SuppressionLevelOf", rex));
        Assert.True((double)ModGame.Call("ClearSuppression", rex) >= 70);
        Assert.Equal(0.0, ModGame.Call("SuppressionOf", rex));
    }

    // An ordered walk with a known enemy near is run (walking covers 2.4 m in 1.5 s).
    [Fact]
    public void A_colonist_walking_with_an_enemy_near_runs()
    {
        ModGame.NewWorld();
        var ann = ModGame.Spawn("Ann", FactionDecOf.Player, 5, 5);
        ModGame.Spawn("Rex", FactionDecOf.Raiders, 30, 5);
        ann.Combat.IsDrafted = true;
        ModGame.Frames(60);
        var mark = ModGame.Mark();
        long ran = Pace.Ran; // the log names only the first 30 in a run
        ann.Tasks.Add(new TaskMove(ann, new Vector3I(5, 0, 25).ToWorldSpace()));
        ModGame.Seconds(1.5);
        Assert.True(ann.PositionWorld.Z > 5 + 1.6 * 1.5 + 1, ModGame.Log(mark));
        Assert.True(Pace.Ran > ran);
    }

    // A raider gone to ground behind sandbags has its toil ask for the crouch it wants.
    [Fact]
    public void A_raider_holding_cover_takes_its_low_posture_on_its_toil()
    {
        var map = ModGame.NewWorld();
        for (int z = 10; z <= 20; z++) map.SetWall(20, z, Direction.West, "SandbagWall");
        var ann = ModGame.Spawn("Ann", FactionDecOf.Player, 5, 15);
        var rex = ModGame.Spawn("Rex", FactionDecOf.Raiders, 22, 15);
        map.AgentGroupManager.MakeGroup(FactionDecOf.Raiders, new Objective_GuardArea(new AabbI(new Vector3I(19, 0, 10), new Vector3I(8, 1, 10)))).Add(rex);
        ann.Combat.IsDrafted = true;
        bool low = false;
        for (int i = 0; i < 300 && !low; i++)
        {
            ModGame.Frames(1);
            low = rex.ActiveTask != null && (NpcPosture.CurrentToil.GetValue(rex.ActiveTask) as Toil)?.RequiredPosture == PostureTypeOf.Crouching;
        }
        Assert.True(low, NpcPosture.Describe(rex));
    }

    // Seen by an enemy off its facing, a colonist (a knife: no shot to turn it) turns to face it.
    [Fact]
    public void A_colonist_seen_from_the_flank_turns_to_face_it()
    {
        ModGame.NewWorld();
        var ann = ModGame.Spawn("Ann", FactionDecOf.Player, 5, 15, "Knife");
        var rex = ModGame.Spawn("Rex", FactionDecOf.Raiders, 15, 5);
        ann.Combat.IsDrafted = true;
        var mark = ModGame.Mark();
        ModGame.Seconds(5);
        Assert.Contains("Flank: Ann (Trained) flanked by Rex, 14 m — turns", ModGame.Log(mark));
        Assert.True(Math.Abs(Mathf.AngleDifference(ann.Rotation.Y, MathUtility.CalculateFacingTo(ann.PositionWorld, rex.PositionWorld))) < 0.05);
    }

    // The builddev trigger stamps the two-room house.
    [Fact]
    public void Builddev_stamps_a_two_room_house()
    {
        var map = ModGame.NewWorld();
        var mark = ModGame.Mark();
        try
        {
            ModGame.DevFile("builddev", "house@5,5");
            Thread.Sleep(600); // the mod looks again for a missing trigger after half a second of wall clock
            ModGame.Frames(5);
            Assert.Contains("DEV build: house at (5, 0, 5): 38 wall(s), 2 door(s), 0 failed", ModGame.Log(mark));
            Wall w = null;
            Assert.True(map.TryGetWallAt(new Vector3I(14, 0, 5), Direction.North, ref w));
        }
        finally { ModGame.DevFile("builddev", null); }
    }
}
