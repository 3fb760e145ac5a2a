/*
 * Runs a game world in code through ModGame: builds small maps of walls and doors, spawns drafted
 * colonists and raiders, then advances simulated seconds or frames. It checks each combat
 * behaviour through active task types, world positions, log lines written since a mark, and
 * counters on Peek and CoverDowned. It also checks the replies of ModGame.Call, where a string is
 * a refusal and null an acceptance. Every test begins with ModGame.NewWorld, but the counters are
 * static. So a test reads a counter before acting and compares the difference, never the absolute
 * value.
 */
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.UI;
using Ascent.Worlds;
using Godot;

namespace AshCombatCore.Tests;

// Seek cover and peek, bleed halt, fire lanes, flanking, search and clear, escort,
// cover a downed friend, combat medic with its Treat-wounded duty.
public class CoverAndTeamTests
{
    /// <summary>
    /// Every hit lands on the left leg. The damage type is looked up by dec name and defaults to
    /// Ballistic, so callers pass "Blunt" and similar only when the wound kind matters.
    /// </summary>
    static void Hurt(Agent a, float amount, string type = "Ballistic")
        => a.Health.Damage(new DamageData { Amount = amount, Type = Dec.Database<DamageTypeDec>.Get(type), HitPart = "LeftLeg" });

    /// <summary>
    /// Every colonist in these tests is made here. All of them are player-faction and start
    /// drafted, and medicine and skill are passed straight to Spawn.
    /// </summary>
    static Human Drafted(string name, int x, int z, int medicine = 0, int skill = 6)
    {
        var h = ModGame.Spawn(name, FactionDecOf.Player, x, z, medicine: medicine, skill: skill);
        h.Combat.IsDrafted = true;
        return h;
    }

    [Fact]
    public void Seen_drafted_colonist_runs_for_cover_and_peeks_over_it()
    {
        var map = ModGame.NewWorld(40, 24);
        // A ten-tile sandbag line on the east edge of column 12, z 6 to 15, lies between Ann at x
        // 8 and Rex at x 30, all on row 10.
        for (int z = 6; z <= 15; z++) map.SetWall(12, z, Direction.East, "SandbagWall");
        var ann = Drafted("Ann", 8, 10);
        ModGame.Spawn("Rex", FactionDecOf.Raiders, 30, 10, "AssaultRifle");
        var mark = ModGame.Mark();
        // The static Rises count is taken before time runs, so only rises made during this test
        // count.
        long rises = Peek.Rises;
        ModGame.Seconds(1);
        Assert.IsType<TaskMove>(ann.ActiveTask);
        Assert.Contains("Seek cover: Ann (Trained) seen by Rex", ModGame.Log(mark));
        ModGame.Seconds(5);
        // X above 9.5 means Ann left her spawn tile centre (8.5) and moved east toward the sandbag
        // column.
        Assert.True(ann.PositionWorld.X > 9.5f, "at the cover by the sandbags");
        Assert.True(Peek.Rises > rises, "rose from the cover to fire");
    }

    // Behind the end of a wooden wall rising gives no line: he leans out to the side, fires, and is back.
    [Fact]
    public void Hidden_at_a_wall_end_a_colonist_leans_out_to_fire()
    {
        var map = ModGame.NewWorld(40, 24);
        // A three-segment wall on column 20 ends at z 4. Rex at z 6 stands past that end, so
        // rising straight up from behind it gives no line of fire.
        for (int z = 2; z <= 4; z++) map.SetWall(20, z, Direction.East);
        var cal = Drafted("Cal", 18, 7, skill: 8);
        ModGame.Spawn("Rex", FactionDecOf.Raiders, 30, 6);
        long leans = Peek.Leans, shots = Peek.ShotsFired;
        // The centre of tile (18, 4), level with the wall's last segment, where Cal is expected to
        // settle between shots.
        var home = new Vector3(18.5f, 0, 4.5f);
        float aside = 0;
        // Stops at the first shot or after 480 frames. While Cal is up, aside keeps his widest
        // distance from home, so the lean is measured at its full extent.
        for (int i = 0; i < 480 && Peek.ShotsFired == shots; i++)
        {
            ModGame.Frames(1);
            if (Peek.IsUp(cal)) aside = Math.Max(aside, cal.PositionWorld.DistanceTo(home));
        }
        Assert.True(Peek.Leans > leans && Peek.ShotsFired > shots, $"leans {Peek.Leans - leans}, shots {Peek.ShotsFired - shots}");
        // A lean of about half a tile, 0.4 to 0.6 from home, rules out both staying in place and
        // walking off.
        Assert.InRange(aside, 0.4f, 0.6f);
        ModGame.Frames(5);
        Assert.False(Peek.IsUp(cal));
        // Exact equality: the lean must return him to the very same float position, not just near
        // it.
        Assert.Equal(home, cal.PositionWorld);
    }

    [Fact]
    public void Badly_bleeding_colonist_kneels_then_walks_to_a_medic()
    {
        ModGame.NewWorld(80, 20);
        var ann = Drafted("Ann", 5, 10);
        // Ben stands 65 tiles east of Ann, far enough that he is not sent to her, so she has to
        // walk to him.
        Drafted("Ben", 70, 10, medicine: 3, skill: 8);   // the first medic, too far to be sent to her
        var mark = ModGame.Mark();
        Hurt(ann, 20);
        ModGame.Seconds(1);
        Assert.Contains("Bleed halt: Ann stops and takes a knee", ModGame.Log(mark));
        Assert.Equal(PostureTypeOf.Crouching, ann.Combat.DesiredPosture);   // no posture asked of her yet: taken as standing
        // 5.5 is the centre of her spawn tile, so the halt kept her from moving during the first
        // second.
        Assert.Equal(5.5f, ann.PositionWorld.X);
        ModGame.Seconds(7);
        Assert.Contains("Bleed halt: Ann has no medic coming: walks to Ben", ModGame.Log(mark));
        Assert.IsType<TaskMove>(ann.ActiveTask);
        // Passing 6.5 means she is more than a tile east of where she knelt, heading toward Ben at
        // x 70.
        Assert.True(ann.PositionWorld.X > 6.5f, "on her way east to Ben");
        ann.Combat.IsDrafted = false;                                      // let go: she stands again
        ModGame.Seconds(1);
        Assert.Equal(PostureTypeOf.Standing, ann.Combat.DesiredPosture);
    }

    [Fact]
    public void A_friend_in_the_line_holds_fire_then_the_shooter_shifts()
    {
        ModGame.NewWorld(40, 20);
        var ann = Drafted("Ann", 5, 10);
        // Ben at x 9 stands between Ann at x 5 and Rex at x 30, all on row 10, so he blocks Ann's
        // straight line to Rex.
        Drafted("Ben", 9, 10);
        ModGame.Spawn("Rex", FactionDecOf.Raiders, 30, 10);
        var mark = ModGame.Mark();
        ModGame.Seconds(3);
        var log = ModGame.Log(mark);
        Assert.Contains("Fire lanes: Ann (Trained, Colony) holds fire — Ben is in the line", log);
        Assert.Contains("Fire lanes: Ann shifts", log);
        // 10.5 is the centre of row 10, the row all three share. Any other Z means Ann stepped
        // sideways off the blocked line.
        Assert.NotEqual(10.5f, ann.PositionWorld.Z);
    }

    [Fact]
    public void Flank_order_sends_a_team_round_the_side_by_a_covered_route()
    {
        var map = ModGame.NewWorld(50, 40);
        // The wall runs along the north side of row 16 from x 12 to 29, so a route south of it is
        // hidden from Rex at z 20.
        for (int x = 12; x <= 29; x++) map.SetWall(x, 16, Direction.North);   // hides the way round to the south
        var ann = Drafted("Ann", 10, 19);
        var ben = Drafted("Ben", 10, 21);
        var cal = Drafted("Cal", 11, 20);
        var rex = ModGame.Spawn("Rex", FactionDecOf.Raiders, 30, 20);
        ModGame.Frames(2);
        // Two agents are refused with a reason string; three are accepted, which Call reports as
        // null.
        Assert.Equal("fewer than 3 able to flank", ModGame.Call("Flank", new List<Agent> { ann, ben }, rex));
        Assert.Null(ModGame.Call("Flank", new List<Agent> { ann, ben, cal }, rex));
        ModGame.Seconds(10);
        Assert.True((bool)ModGame.Call("Flanking", ann));
        Assert.IsType<TaskMove>(cal.ActiveTask);
        // Cal at z below 16 and x past 20 has gone round the south side of the wall, far to the
        // east of the team's start.
        Assert.True(cal.PositionWorld.Z < 16f && cal.PositionWorld.X > 20f, "Cal round the wall, south of the pin line");
        // A new flank takes them from the old one: the old one's end no longer drops them.
        var vic = ModGame.Spawn("Vic", FactionDecOf.Raiders, 30, 22);
        Assert.Null(ModGame.Call("Flank", new List<Agent> { ann, ben, cal }, vic));
        // Rex is moved to the map's far corner, away from the fight. Ann must still be flanking
        // one second later, now under the order on Vic.
        rex.MoveTo(new Vector3(45.5f, 0, 35.5f));
        ModGame.Seconds(1);
        Assert.True((bool)ModGame.Call("Flanking", ann));
    }

    [Fact]
    public void Clear_order_stacks_on_the_door_goes_in_and_clears_the_building()
    {
        var map = ModGame.NewWorld(40, 24);
        // Together these two loops close a room over x 20 to 25 and z 8 to 13. The only way in is
        // the door on its west wall at row 10.
        for (int x = 20; x <= 25; x++) { map.SetWall(x, 8, Direction.North); map.SetWall(x, 13, Direction.South); }
        for (int z = 8; z <= 13; z++) { map.SetWall(20, z, Direction.West); map.SetWall(25, z, Direction.East); }
        map.AddDoor(20, 10, Direction.West);
        var team = new List<Agent> { Drafted("Ann", 10, 9), Drafted("Ben", 10, 11) };
        var rex = ModGame.Spawn("Rex", FactionDecOf.Raiders, 24, 12, "Knife");   // in the room: seek cover must not pull the men entering back out
        var mark = ModGame.Mark();
        Assert.Equal("no building given", ModGame.Call("Clear", team, null));
        // The building is named by a point inside it, given as an x, y, z double array. Here
        // (22.5, 10.5) lies within the room's walls.
        Assert.Null(ModGame.Call("Clear", team, new double[] { 22.5, 0, 10.5 }));
        Assert.True((bool)ModGame.Call("Clearing", team[0]));
        ModGame.Seconds(25);
        Assert.Contains("Search: the clear ends — the building is clear", ModGame.Log(mark));
        Assert.True(rex.IsDeadOrDowned);
        // Both team members must end within x 20 to 26, that is inside the room, not back out by
        // the door.
        Assert.All(team, a => Assert.InRange(a.PositionWorld.X, 20f, 26f));
    }

    [Fact]
    public void Escort_keeps_beside_its_principal_as_she_walks()
    {
        ModGame.NewWorld(40, 20);
        var ann = Drafted("Ann", 5, 10);
        var ben = Drafted("Ben", 5, 14);
        Assert.Equal("no one to escort", ModGame.Call("Escort", ben, null));
        Assert.Null(ModGame.Call("Escort", ben, ann));
        // Ann is given a walk to tile (25, 10), twenty tiles east, and Ben has no move of his own.
        ann.Tasks.Add(new TaskMove(ann, new Vector3I(25, 0, 10).ToWorldSpace()));
        ModGame.Seconds(12);
        Assert.True(ann.PositionWorld.X > 20f, "Ann walked east");
        // Ben started four tiles from Ann. Staying under 4 after her twenty-tile walk shows he
        // followed rather than stayed put.
        Assert.True(ben.PositionWorld.DistanceTo(ann.PositionWorld) < 4f, "Ben kept beside her");
        Assert.True((bool)ModGame.Call("Escorting", ben));
    }

    [Fact]
    public void A_friend_stands_over_a_downed_colonist()
    {
        ModGame.NewWorld(40, 20);
        var ann = Drafted("Ann", 10, 10);
        var ben = Drafted("Ben", 4, 14);
        ModGame.Spawn("Rex", FactionDecOf.Raiders, 30, 10);
        var mark = ModGame.Mark();
        // Forty-five blunt damage is expected to down Ann without killing her, since IsDowned is
        // asserted below.
        Hurt(ann, 45, "Blunt");
        ModGame.Seconds(5);
        Assert.True(ann.Health.IsDowned);
        Assert.Contains("Cover the downed: Ben (Trained, Colony) goes to cover Ann", ModGame.Log(mark));
        Assert.True(ben.PositionWorld.DistanceTo(ann.PositionWorld) <= 4f, "Ben over Ann");
        Assert.Equal("cover downed", ModGame.Call("CoreJobOf", ben));
        // Pinned, he keeps his guard but makes no move for it, though he has drifted.
        long moves = CoverDowned.Moves + CoverDowned.Returns;
        ModGame.Call("AddSuppression", ben, 10.0);
        // Ben's spawn tile (4, 14) is about 7.2 tiles from Ann at (10, 10), well beyond the 4-tile
        // guard distance checked above.
        ben.MoveTo(new Vector3I(4, 0, 14).ToWorldSpace());
        ModGame.Seconds(0.5);
        Assert.True(CoverDowned.Has(ben));
        Assert.Equal(moves, CoverDowned.Moves + CoverDowned.Returns);
    }

    [Fact]
    public void Treat_wounded_toggle_sends_the_medic_and_is_saved()
    {
        ModGame.NewWorld(40, 20);
        // Ann has the higher skill but no medicine, so only Ben, at medicine 3, can treat her.
        var ann = Drafted("Ann", 5, 10, skill: 8);        // the first medic, by Medical
        var ben = Drafted("Ben", 9, 10, medicine: 3);
        Selection.Select(ben);
        ModGame.Frames(2);
        // Last, together with the deletion filter, picks the bar built for the current selection
        // when an earlier bar is still queued for deletion.
        var bar = GameRoot.MainNode.GetChildren().Last(n => n.Name == "ActionBar" && !n.IsQueuedForDeletion());
        var toggle = bar.GetChildren().OfType<Button>().Single(b => b.Name == "TreatWounded");
        Assert.False(toggle.ButtonPressed);
        toggle.ButtonPressed = true;                      // the player turns Ben's duty on
        var mark = ModGame.Mark();
        Hurt(ann, 8);
        ModGame.Seconds(10);
        Assert.Contains("Combat medic: Ben treats Ann's gunshot (8) — the bleeding stops", ModGame.Log(mark));
        var save = SaveData.Save();
        // The save is a dictionary, and the medic list sits under renrimex.combatcore.medics as
        // Human objects.
        Assert.Contains(ben, (IEnumerable<Human>)save["renrimex.combatcore.medics"]);
        SaveData.Load(save);
        ModGame.NewWorld();
        // Read after Load and then NewWorld: the line must give a medic count, then names that
        // include Ben.
        Assert.Matches("Treat wounded: \\d+ medic\\(s\\) from the save: .*Ben", ModGame.Log(mark));
        Selection.Select(Drafted("Cid", 5, 10));          // a new world: the toggle keeps its icon
        ModGame.Frames(2);
        bar = GameRoot.MainNode.GetChildren().Last(n => n.Name == "ActionBar" && !n.IsQueuedForDeletion());
        Assert.NotNull(bar.GetChildren().OfType<Button>().Single(b => b.Name == "TreatWounded").Icon);
    }

    [Fact]
    public void A_medic_at_work_kneels_with_a_bandage_beside_the_patient()
    {
        ModGame.NewWorld(40, 24);
        var ben = Drafted("Ben", 9, 10, medicine: 5, skill: 3);
        var dan = Drafted("Dan", 14, 10, skill: 2);
        // Plumb.Hurt returns the agent it hurt, so the nesting gives Dan two ballistic wounds of
        // 20 each, to the torso and the left arm.
        Plumb.Hurt(Plumb.Hurt(dan, 20, "Torso", "Ballistic"), 20, "LeftArm", "Ballistic");
        ModGame.Seconds(8);
        // The rig is read by reflection from the non-public instance field RenderNode of
        // RigRenderer, to reach its animation clip and attachments.
        var rig = (RigNode)typeof(RigRenderer).GetField("RenderNode", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(ben.Renderer);
        Assert.Equal("AshMed_Medic_Wrap_Kneel", rig.AnimationTree.Clip);
        Assert.Equal("AshMed_ToolBandage", rig.Attachments.DisplayTool?.DecName);
        // Under 0.9 world units means Ben moved in next to Dan, who spawned five tiles east of
        // him.
        Assert.True(ben.PositionWorld.DistanceTo(dan.PositionWorld) < 0.9f, "Ben stepped in beside Dan: " + ben.PositionWorld);
    }

    [Fact]
    public void Two_medics_at_work_at_once_both_turn_to_their_patients()
    {
        ModGame.NewWorld(40, 24);
        var medics = new[] { Drafted("Ben", 9, 6, medicine: 5, skill: 3), Drafted("Cid", 9, 16, medicine: 5, skill: 3) };
        // Unlike the single-medic test, both medics have the duty switched on explicitly through
        // SetTreatWounded.
        foreach (var m in medics) ModGame.Call("SetTreatWounded", m, true);
        foreach (var patient in new[] { Drafted("Dan", 10, 6, skill: 2), Drafted("Eve", 10, 16, skill: 2) })   // a tile east; the medics face north
            Plumb.Hurt(Plumb.Hurt(patient, 20, "Torso", "Ballistic"), 20, "LeftArm", "Ballistic");
        ModGame.Seconds(3);
        foreach (var m in medics)
        {
            var rig = (RigNode)typeof(RigRenderer).GetField("RenderNode", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(m.Renderer);
            // Rotating by -π/2 about Up turns the basis Z axis from (0, 0, 1) to (-1, 0, 0). With
            // Godot's forward along -Z, that leaves the rig looking toward +X, where the patients
            // stand.
            Assert.True(rig.GlobalTransform.Basis.Z.DistanceTo(new Basis(Vector3.Up, -Mathf.Pi / 2).Z) < 0.1f, m.ShortNameOrLabel + " faces east: " + rig.GlobalTransform.Basis);
        }
    }
}
