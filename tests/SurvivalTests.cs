using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Worlds;
using Godot;

namespace AshCombatCore.Tests;

// Wounded fall back, surrender, melee break-off, withdrawal and advance, drag, ammunition sense.
public class SurvivalTests
{
    // Badly hurt in a fight, a colonist falls back (or, its nerve gone, routs) away from the enemy.
    [Fact]
    public void A_badly_hurt_colonist_falls_back_from_the_enemy()
    {
        ModGame.NewWorld();
        var ann = ModGame.Spawn("Ann", FactionDecOf.Player, 15, 15);
        var rex = ModGame.Spawn("Rex", FactionDecOf.Raiders, 30, 15);
        ann.Combat.IsDrafted = true;
        ModGame.Frames(30);
        // Old wounds, dressed, then a fresh one: 43 % health, still on its feet.
        void Hit(float amount, string part) => ann.Health.Damage(new DamageData { Amount = amount, Type = Dec.Database<DamageTypeDec>.Get("Ballistic"), HitPart = part });
        foreach (var part in new[] { "LeftLeg", "RightLeg", "LeftArm" }) Hit(25, part);
        foreach (var old in ann.Health.AllInjuries) old.Treat(0f);
        var mark = ModGame.Mark();
        Hit(15, "RightArm");
        ModGame.Seconds(4);
        Assert.True(ann.PositionWorld.DistanceTo(rex.PositionWorld) > 18, ModGame.Log(mark));
        Assert.Contains(ModGame.Call("CoreJobOf", ann), new object[] { "wounded", "rout" });
    }

    // The player's order (a move, which the game runs without asking the tree, or an attack) ends a fall back.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void The_players_order_ends_a_wounded_fall_back(bool attack)
    {
        ModGame.NewWorld();
        var ann = ModGame.Spawn("Ann", FactionDecOf.Player, 15, 15);
        var rex = ModGame.Spawn("Rex", FactionDecOf.Raiders, 30, 15);
        ModGame.Call("AddTrainingSource", "test.wounded.steady", (Func<object, Dictionary<string, object>>)(p =>
            p == ann ? new() { ["discipline"] = 1.0 } : null)); // her nerve holds: a fall back, not a rout
        ann.Combat.IsDrafted = true;
        ModGame.Frames(30);
        void Hit(float amount, string part) => ann.Health.Damage(new DamageData { Amount = amount, Type = Dec.Database<DamageTypeDec>.Get("Ballistic"), HitPart = part });
        foreach (var part in new[] { "LeftLeg", "RightLeg", "LeftArm" }) Hit(25, part);
        foreach (var old in ann.Health.AllInjuries) old.Treat(0f);
        Hit(15, "RightArm");
        for (int i = 0; i < 240 && !Wounded.HoldsBack(ann); i++) ModGame.Frames(1);
        Assert.Equal("wounded", ModGame.Call("CoreJobOf", ann));
        if (attack) ann.Combat.AttackTarget = rex;
        else ann.Tasks.Add(new TaskMove(ann, new Vector3I(14, 0, 15).ToWorldSpace(), moveExactTile: true));
        ann.RefreshActiveTask();
        if (attack) Assert.IsType<TaskFight>(ann.ActiveTask);
        ModGame.Seconds(3);
        Assert.Null(ModGame.Call("CoreJobOf", ann));
    }

    // Surrender through Mental States (surrenderdev: the morale roll is not seeded), then release.
    [Fact]
    public void A_surrendered_raider_is_freed_when_its_side_stands_by_it_out_of_danger()
    {
        MentalStates.MentalStatesMod.Install();
        ModGame.NewWorld();
        var ann = ModGame.Spawn("Ann", FactionDecOf.Player, 5, 15);
        var rex = ModGame.Spawn("Rex", FactionDecOf.Raiders, 32, 15);
        ModGame.Spawn("Max", FactionDecOf.Raiders, 34, 15);
        var mark = ModGame.Mark();
        try
        {
            ModGame.DevFile("surrenderdev", "Rex");
            Thread.Sleep(600); // the mod looks again for a missing trigger after half a second of wall clock
            ModGame.Frames(10);
            Assert.Equal("surrendered", ModGame.Call("CoreJobOf", rex));
            Assert.Contains("Surrender: Rex (Hostile) gives up to Ann (dev)", ModGame.Log(mark));
            var at = rex.PositionWorld;
            Assert.False(Plumb.Until(() => rex.ActiveTask != null || rex.Attack.IsAttacking || rex.PositionWorld != at, 4), "Rex fought on: " + rex.ActiveTask);
            ModGame.Seconds(8);
            Assert.Contains("Surrender: Rex (Hostile) is freed — Max 2 m away", ModGame.Log(mark));
            Assert.Null(ModGame.Call("CoreJobOf", rex));
            Assert.NotNull(rex.ActiveTask);                 // back to its tree
        }
        finally { ModGame.DevFile("surrenderdev", null); }
    }

    // A withdrawal of his raid leaves the surrendered man out.
    [Fact]
    public void A_withdrawal_leaves_out_a_surrendered_raider()
    {
        MentalStates.MentalStatesMod.Install();
        var map = ModGame.NewWorld(80);
        ModGame.Spawn("Ann", FactionDecOf.Player, 5, 15);
        var rex = ModGame.Spawn("Rex", FactionDecOf.Raiders, 32, 15);
        var max = ModGame.Spawn("Max", FactionDecOf.Raiders, 34, 15);
        var g = map.AgentGroupManager.MakeGroup(FactionDecOf.Raiders, new Objective_GuardArea(new AabbI(new Vector3I(30, 0, 13), new Vector3I(6, 1, 5))));
        g.Add(rex);
        g.Add(max);
        try
        {
            ModGame.DevFile("surrenderdev", "Rex");
            Thread.Sleep(600); // the mod looks again for a missing trigger after half a second of wall clock
            ModGame.Frames(10);
            Assert.Equal("surrendered", ModGame.Call("CoreJobOf", rex));
            Assert.Null(ModGame.Call("Withdraw", new List<Agent> { rex, max }, null));
            Assert.False((bool)ModGame.Call("Withdrawing", rex));
            Assert.True((bool)ModGame.Call("Withdrawing", max));
        }
        finally { ModGame.DevFile("surrenderdev", null); }
    }

    // Two knives on one colonist: it breaks off (or, its nerve gone, routs).
    [Fact]
    public void A_colonist_outnumbered_in_a_melee_breaks_it_off()
    {
        var map = ModGame.NewWorld();
        var ann = ModGame.Spawn("Ann", FactionDecOf.Player, 15, 15);
        var rex = ModGame.Spawn("Rex", FactionDecOf.Raiders, 16, 15, "Knife");
        var max = ModGame.Spawn("Max", FactionDecOf.Raiders, 16, 16, "Knife");
        var g = map.AgentGroupManager.MakeGroup(FactionDecOf.Raiders, new Objective_GuardArea(new AabbI(new Vector3I(14, 0, 14), new Vector3I(4, 1, 4))));
        g.Add(rex);
        g.Add(max);
        ann.Combat.IsDrafted = true;
        var mark = ModGame.Mark();
        for (int i = 0; i < 600 && !ModGame.Log(mark).Contains("Melee: Ann"); i++) ModGame.Frames(1);
        Assert.Matches(@"Melee: Ann \(Trained\) (breaks off a losing melee|is losing a melee.*: it routs)", ModGame.Log(mark));
        Assert.Contains(ModGame.Call("CoreJobOf", ann), new object[] { "break off", "rout" });
    }

    // Withdraw by bounds through the surface (each of the two bounds in turn), then Advance.
    [Fact]
    public void Withdraw_and_Advance_move_drafted_colonists_by_bounds()
    {
        ModGame.NewWorld();
        var ann = ModGame.Spawn("Ann", FactionDecOf.Player, 15, 10);
        var bob = ModGame.Spawn("Bob", FactionDecOf.Player, 15, 12);
        ModGame.Spawn("Rex", FactionDecOf.Raiders, 32, 11);
        ann.Combat.IsDrafted = bob.Combat.IsDrafted = true;
        ModGame.Frames(30);
        Assert.Equal("no point to advance on", ModGame.Call("Advance", ann, null));
        Assert.Null(ModGame.Call("Withdraw", ann, null)); // straight back 25 m lies off the map: brought back onto it
        Assert.Null(ModGame.Call("Withdraw", new List<Agent> { ann, bob }, new double[] { 3, 0, 11 }));
        Assert.True((bool)ModGame.Call("Withdrawing", bob));
        ModGame.Seconds(12);
        Assert.True(ann.PositionWorld.X < 11.5f && bob.PositionWorld.X < 11.5f, $"{ann.PositionWorld} {bob.PositionWorld}");
        Assert.Null(ModGame.Call("Advance", ann, new double[] { 20, 0, 10 }));
        Assert.True((bool)ModGame.Call("Advancing", ann));
        ModGame.Seconds(3);
        Assert.True(ann.PositionWorld.X > 14, $"{ann.PositionWorld}");
    }

    // A friend downed in the enemy's sight is dragged to a tile behind the wall.
    [Fact]
    public void A_downed_friend_in_sight_is_dragged_behind_cover()
    {
        var map = ModGame.NewWorld();
        for (int z = 17; z <= 21; z++) map.SetWall(12, z, Direction.West);
        var ann = ModGame.Spawn("Ann", FactionDecOf.Player, 8, 12);
        var bob = ModGame.Spawn("Bob", FactionDecOf.Player, 10, 15);
        var rex = ModGame.Spawn("Rex", FactionDecOf.Raiders, 25, 15);
        bob.Health.Damage(new DamageData { Amount = 45, Type = Dec.Database<DamageTypeDec>.Get("Blunt"), HitPart = "LeftLeg" });
        ann.Combat.IsDrafted = true;
        var mark = ModGame.Mark();
        var renderNode = typeof(RigRenderer).GetField("RenderNode", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        bool stowed = false; // the drag pose: the rifle goes from the hands to the hip while she hauls
        for (int i = 0; i < 600; i++)
        {
            ModGame.Frames(1);
            var at = ((RigNode)renderNode.GetValue(ann.Renderer)).Attachments;
            stowed |= at.HeldWeapon == null && at.RightHipWeapon == ann.Inventory.PrimaryWeapon;
        }
        Assert.Contains("Drag: Ann lets go of Bob", ModGame.Log(mark));
        Assert.True(stowed);
        Vector3 eye = default;
        Assert.True(bob.IsDeadOrDowned && !Ascent.Maps.LineOfSight.IsVisibleTo(rex, bob, map, ref eye), ModGame.Log(mark));
    }

    // Out of rounds, a colonist fetches the pile and has rounds again.
    [Fact]
    public void A_colonist_out_of_rounds_fetches_a_pile()
    {
        var map = ModGame.NewWorld();
        var ann = ModGame.Spawn("Ann", FactionDecOf.Player, 5, 15, rounds: 0, reserve: 0);
        ModGame.Spawn("Rex", FactionDecOf.Raiders, 35, 15);
        map.SpawnItem("RifleAmmo", 30, new Vector3I(5, 0, 9));
        ann.Combat.IsDrafted = true;
        var mark = ModGame.Mark();
        ModGame.Seconds(6);
        Assert.Contains("Ammo: Ann is out — fetches", ModGame.Log(mark));
        var w = ann.Inventory.PrimaryWeapon;
        Assert.True(w.CurrentAmmo + ann.Inventory.GetStoredQuantity(w.WeaponDec.Ammo) > 0, ModGame.Log(mark));
    }
}
