/*
 * Drives the running game through the mod's call surface and its static counters to check the
 * passes that act in a fight: the gunfire alert, stances, shelter, target choice, the shot guard,
 * the dry or close-range gun, and held fire. Each test builds a new world, spawns pawns at grid
 * cells, runs game frames with ModGame.Seconds or Plumb.Until, and then checks what the pawns did.
 * Static counters such as Gunfire.Heard keep their values across tests in the one process, so a
 * test reads a counter first and asserts only that it grew. Switches that are read once at load
 * are tested on fresh assembly copies from Plumb.FreshCopy, whose statics are reached by
 * reflection through Plumb.Static.
 */
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Godot;
using HarmonyLib;

namespace AshCombatCore.Tests;

// The gunfire alert, the colony stance, taking shelter, target priority, the shot guard, the empty gun and
// the close launcher, fire discipline. Log lines the modules cap (the first N in a run) are not relied on: the
// counters and what the pawns do are.
public class PassTests
{
    /// <summary>
    /// Straight-line distance between two pawns' world positions; the launcher and ambush tests use
    /// it to check the range at the moment something happened.
    /// </summary>
    static float Dist(Agent a, Agent b) => a.PositionWorld.DistanceTo(b.PositionWorld);

    [Fact]
    public void Gunfire_near_the_colony_raises_the_alert_and_its_click_moves_the_camera_to_the_round()
    {
        ModGame.NewWorld(50, 30);
        var ann = ModGame.Spawn("Ann", Plumb.Player, 10, 15, weapon: null);
        var rex = ModGame.Spawn("Rex", Plumb.Raiders, 30, 15);
        var tom = ModGame.Spawn("Tom", Plumb.Traders, 40, 15, weapon: null);
        var alert = Dec.Database<AlertDec>.Get("AshCombatCoreGunfireNearby");
        // Snapshot of a cumulative counter; only the growth past this value belongs to this test.
        long heard = Gunfire.Heard;
        ModGame.Seconds(1);
        // A second with nobody shooting leaves the alert down, so the later Displayed comes from
        // the shot and not from the spawn.
        Assert.False(alert.Displayed);

        rex.Tasks.Add(new TaskFight(rex, tom));                    // a raider opens fire on a trader, 20 m from Ann
        Assert.True(Plumb.Until(() => alert.Displayed, 10), "the gunfire alert never showed");
        Assert.True(Gunfire.Listening(ann));
        Assert.True(Gunfire.Heard > heard);
        alert.Click();
        // Clicking the alert should centre the camera near the shooter. Rex stands still at (30,
        // 15), so within 4 m of him means the camera went to where the round came from.
        Assert.True(CameraManager.Position.DistanceTo(rex.PositionWorld) < 4, "camera at " + CameraManager.Position);

        // Once the shooting stops, the alert goes after its quiet spell.
        Assert.True(Plumb.Until(() => tom.IsDeadOrDowned, 60), "Tom never fell");
        // The alert is given its quiet spell, GunfireRules.AlertS, plus 5 s of slack to clear
        // after Tom falls; Ann's listening state must then clear within a further second.
        Assert.True(Plumb.Until(() => !alert.Displayed, GunfireRules.AlertS + 5), "the alert stayed up");
        Assert.True(Plumb.Until(() => !Gunfire.Listening(ann), 1));

        // A new world's clock starts again from 0: its shot, heard earlier on it than the last one above, is the round.
        ModGame.NewWorld(50, 30);
        ann = ModGame.Spawn("Ann", Plumb.Player, 10, 15, weapon: null);
        // Rex and Tom are moved to z = 3, so a camera left over from the first world, about 12 m
        // away, would fail the check at the end.
        rex = ModGame.Spawn("Rex", Plumb.Raiders, 30, 3);
        tom = ModGame.Spawn("Tom", Plumb.Traders, 40, 3, weapon: null);
        ModGame.Seconds(1);
        rex.Tasks.Add(new TaskFight(rex, tom));
        Assert.True(Plumb.Until(() => alert.Displayed, 10), "the gunfire alert never showed in the new world");
        alert.Click();
        Assert.True(CameraManager.Position.DistanceTo(rex.PositionWorld) < 4, "camera at " + CameraManager.Position);
    }

    [Fact]
    public void An_armed_colonist_who_hears_it_holds_and_faces_the_shot()
    {
        ModGame.NewWorld(60, 30);
        var bob = ModGame.Spawn("Bob", Plumb.Player, 5, 15);
        // Worked distance: Bob at (5, 15), Rex at (30, 25) gives sqrt(25² + 10²) = sqrt(725),
        // about 26.9 m.
        var rex = ModGame.Spawn("Rex", Plumb.Raiders, 30, 25);      // 27 m off: beyond Bob's defensive reach
        var tom = ModGame.Spawn("Tom", Plumb.Traders, 30, 5, weapon: null);
        long faced = Gunfire.Faced;
        ModGame.Seconds(1);
        rex.Tasks.Add(new TaskFight(rex, tom));
        Assert.True(Plumb.Until(() => Gunfire.Listening(bob), 10));
        // The Faced counter must grow within 3 s of Bob starting to listen, which shows that
        // hearing leads to facing.
        Assert.True(Plumb.Until(() => Gunfire.Faced > faced, 3));
        Assert.IsType<TaskWatch>(bob.ActiveTask);                  // the hold, from the Civil row at 100
        // The registry maps a task back to the behaviour that issued it, so this tells the gunfire
        // hold apart from any other TaskWatch.
        Assert.Equal("core.gunfire_alert", CombatCoreMod.Registry.IssuedBy(bob.ActiveTask)?.Id);
    }

    [Fact]
    public void The_colony_stance_and_a_pawns_own_stance_decide_whether_it_goes_for_a_known_enemy()
    {
        ModGame.NewWorld(50, 30);
        var ann = ModGame.Spawn("Ann", Plumb.Player, 5, 15);
        var cid = ModGame.Spawn("Cid", Plumb.Player, 5, 25, weapon: null);
        var rex = ModGame.Spawn("Rex", Plumb.Raiders, 35, 15, weapon: null);   // 30 m off, in plain sight
        // With no stance of its own, a pawn's stance comes from its weapon. Ann spawns with the
        // default weapon; Cid is spawned with weapon: null.
        Assert.Equal("defensive", ModGame.Call("StanceOf", ann));  // armed: defensive; unarmed: neutral
        Assert.Equal("neutral", ModGame.Call("StanceOf", cid));
        // A null colony stance is the default, before anything has been set.
        Assert.Null(ModGame.Call("ColonyStance"));
        ModGame.Seconds(3);
        // Rex is 30 m away, twice the 15 m a defensive stance answers, so Ann must not start a
        // fight.
        Assert.IsNotType<TaskFight>(ann.ActiveTask);              // defensive meets a threat within 15 m

        Assert.Null(ModGame.Call("SetColonyStance", "Aggressive"));
        Assert.Null(ModGame.Call("SetStance", ann, "neutral"));    // her own stance comes first
        Assert.Equal("aggressive", ModGame.Call("ColonyStance"));
        // OwnStanceOf is what was set on the pawn, StanceOf the stance in force. A pawn's own
        // neutral outranks the colony's aggressive.
        Assert.Equal(("neutral", "neutral"), (ModGame.Call("OwnStanceOf", ann), ModGame.Call("StanceOf", ann)));
        ModGame.Seconds(3);
        Assert.IsNotType<TaskFight>(ann.ActiveTask);

        long engaged = Stance.Engaged;
        // Passing null clears Ann's own stance, so the colony's aggressive applies again and she
        // should go for Rex.
        Assert.Null(ModGame.Call("SetStance", ann, null));
        Assert.Equal((null, "aggressive"), ((string)ModGame.Call("OwnStanceOf", ann), (string)ModGame.Call("StanceOf", ann)));
        Assert.True(Plumb.Until(() => ann.ActiveTask is TaskFight, 3), "Ann never went for Rex");
        Assert.Same(rex, ann.ActiveTask.AttackTarget);
        Assert.Equal("core.stance", CombatCoreMod.Registry.IssuedBy(ann.ActiveTask)?.Id);
        Assert.True(Stance.Engaged > engaged);
        // Set calls return null on success and an error string on failure; the message lists the
        // three known stances in alphabetical order.
        Assert.Equal("unknown stance 'bogus' (aggressive, defensive, neutral)", ModGame.Call("SetStance", ann, "bogus"));
        Assert.Equal("unknown stance 'x' (aggressive, defensive, neutral)", ModGame.Call("SetColonyStance", "x"));
        // A string is not a pawn: the call refuses it rather than looking the name up.
        Assert.Equal("not a pawn", ModGame.Call("SetStance", "Ann", "neutral"));

        ModGame.NewWorld(50, 30);                                   // a new colony starts from the default
        // The colony stance is per world, so a new world reads as the default null again.
        Assert.Null(ModGame.Call("ColonyStance"));
    }

    [Fact]
    public void A_colonist_who_is_no_fighter_takes_shelter_from_a_known_enemy_behind_cover()
    {
        var map = ModGame.NewWorld(50, 30);
        for (int z = 11; z <= 19; z++) map.SetWall(10, z, Direction.West);  // a wooden wall on Ann's west edge: cover 1 m off
        var ann = ModGame.Spawn("Ann", Plumb.Player, 10, 15, weapon: null);
        var rex = ModGame.Spawn("Rex", Plumb.Raiders, 35, 15);
        var alert = Dec.Database<AlertDec>.Get("AshCombatCoreTakingShelter");
        long started = Shelter.Started;
        // Ann is unarmed, 25 m from an armed raider in the open; she must start sheltering within
        // 2 s.
        Assert.True(Plumb.Until(() => (bool)ModGame.Call("Sheltering", ann), 2), "Ann never took shelter");
        Assert.True(Shelter.Started > started);
        // Just after the start she is still visible, so sheltering is decided before she is
        // hidden, not because of it.
        Assert.True((bool)ModGame.Call("SeenByKnownEnemy", ann));  // still in the open
        Assert.Equal("core.take_shelter", CombatCoreMod.Registry.IssuedBy(ann.ActiveTask)?.Id);

        Assert.True(Plumb.Until(() => !(bool)ModGame.Call("SeenByKnownEnemy", ann) && ann.ActiveTask is TaskWatch, 10),
            "Ann never got out of sight: " + ann.PositionWorld);
        // Rex is east at x = 35, so hiding means ending up west of the wall at x = 10.
        Assert.True(ann.PositionWorld.X < 10, "behind the wall: " + ann.PositionWorld);
        Assert.True(Shelter.Hidden > 0);
        ModGame.Frames(2);
        Assert.True(alert.Displayed);
        alert.Click();
        // The shelter alert's click centres within 1 m of the enemy, tighter than the gunfire
        // alert's 4 m.
        Assert.True(CameraManager.Position.DistanceTo(rex.PositionWorld) < 1, "camera at " + CameraManager.Position);

        // Armed, he is a fighter and does not shelter.
        var bob = ModGame.Spawn("Bob", Plumb.Player, 10, 25);
        ModGame.Seconds(1);
        Assert.False((bool)ModGame.Call("Sheltering", bob));
    }

    [Fact]
    public void A_trained_shooter_takes_the_armed_man_over_the_nearest()
    {
        ModGame.NewWorld(50, 30);
        var ann = ModGame.Spawn("Ann", Plumb.Player, 5, 15);
        // Worked distances from Ann at (5, 15): Rex at (13, 15) is 8 m; Gus at (17, 22) is
        // sqrt(12² + 7²), about 13.9 m.
        var rex = ModGame.Spawn("Rex", Plumb.Raiders, 13, 15, weapon: null);   // nearest, 8 m, unarmed
        var gus = ModGame.Spawn("Gus", Plumb.Raiders, 17, 22);                 // 14 m, with a gun
        ann.Combat.IsDrafted = true;
        long switched = Targeting.Switched;
        Assert.True(Plumb.Until(() => Targeting.TargetOf(ann) == gus, 3), "Ann kept to the nearest");
        Assert.True(Targeting.Switched > switched);
        // The switch must lead to real fire: Gus has to take a hit, not merely be named as the
        // target.
        Assert.True(Plumb.Until(() => gus.Health.HealthRatio < 1, 5), "Gus was never hit");
    }

    [Fact]
    public void The_downed_are_spared_nobody_standing_means_holding_fire()
    {
        ModGame.NewWorld(50, 30);
        var ann = ModGame.Spawn("Ann", Plumb.Player, 5, 15);
        // Plumb.Down hurts both legs, so Dan is down but not bleeding and stays alive for the
        // whole wait.
        var dan = Plumb.Down(ModGame.Spawn("Dan", Plumb.Raiders, 15, 15));
        Assert.True(dan.Health.IsDowned);
        float health = dan.Health.HealthRatio;
        ann.Combat.IsDrafted = true;
        long held = Targeting.DownedHeld;
        ModGame.Seconds(4);
        Assert.True(Targeting.DownedHeld > held);                   // her attacks on him were called off
        // The ammo still at its starting 5 and Dan's health unchanged show that no round was
        // fired, not just that rounds missed.
        Assert.Equal(5, ann.Inventory.PrimaryWeapon.CurrentAmmo);
        Assert.Equal(health, dan.Health.HealthRatio);
        Assert.False(dan.Health.IsDead);
    }

    [Fact]
    public void The_nopriority_and_shootdowned_switches_read_at_start()
    {
        ModGame.NewWorld(50, 30);
        var ann = ModGame.Spawn("Ann", Plumb.Player, 5, 15);
        var rex = ModGame.Spawn("Rex", Plumb.Raiders, 13, 15, weapon: null);
        var gus = ModGame.Spawn("Gus", Plumb.Raiders, 17, 22);
        var dan = Plumb.Down(ModGame.Spawn("Dan", Plumb.Raiders, 5, 25));
        var plain = Plumb.FreshCopy(Array.Empty<string>(), "Targeting");
        // Two fresh copies share the one game: plain loads with no switches, off loads with
        // nopriority and shootdowned present and initialises Targeting and ShotGuard while they
        // exist.
        var off = Plumb.FreshCopy(new[] { "nopriority", "shootdowned" }, "Targeting", "ShotGuard");
        Assert.True((bool)Plumb.Static(off, "Targeting", "Off") && (bool)Plumb.Static(off, "Targeting", "ShootDowned"));

        // With the switch the game's nearest-target rule stands; without it the man with the gun is taken.
        var rifle = ann.Inventory.PrimaryWeapon;
        // The attack starts on the nearest man, Rex, so each copy's FrameTick below either keeps
        // him (switch on) or swaps to the armed Gus (no switch).
        Assert.True(ann.Attack.TryStartAttack(rex, rifle, true));
        Plumb.Static(off, "Targeting", "FrameTick");
        Assert.Same(rex, Targeting.TargetOf(ann));
        Plumb.Static(plain, "Targeting", "FrameTick");
        Assert.Same(gus, Targeting.TargetOf(ann));

        // With shootdowned a man on the ground is not spared.
        var atDan = new RangedAttack(ann, dan, rifle, dan.PositionWorld);
        // The same attack on the downed Dan is spared by the plain copy and not by the off copy.
        Assert.True((bool)Plumb.Static(plain, "Targeting", "Spares", ann, atDan, 0.0));
        Assert.False((bool)Plumb.Static(off, "Targeting", "Spares", ann, atDan, 0.0));
        var mark = ModGame.Mark();
        // Installing the off copy's guard only logs that it stays off; the running guard is the
        // one the next test checks.
        Plumb.Static(off, "ShotGuard", "Install");
        Assert.Contains("shot guard OFF (ashcombatcore.shootdowned present)", ModGame.Log(mark));
    }

    [Fact]
    public void The_shot_guard_holds_a_round_meant_for_a_downed_man_unless_ordered()
    {
        ModGame.NewWorld(50, 30);
        Assert.Contains("shot guard on RangedAttack.ProgressAttack, through the core's Harmony", ModGame.Log());
        var guard = Harmony.GetPatchInfo(typeof(RangedAttack).GetMethod(nameof(RangedAttack.ProgressAttack)));
        Assert.Contains(guard.Prefixes, p => p.owner == "renrimex.combatcore.shotguard");

        var ann = ModGame.Spawn("Ann", Plumb.Player, 5, 15);
        var dan = Plumb.Down(ModGame.Spawn("Dan", Plumb.Raiders, 12, 15, weapon: null));
        var rex = ModGame.Spawn("Rex", Plumb.Raiders, 12, 20, weapon: null);
        var rifle = ann.Inventory.PrimaryWeapon;                     // no frames run: nobody else decides meanwhile
        // Counts the projectiles spawned on the active map; each round that leaves the gun adds
        // one.
        int Rounds() => Ascent.Worlds.World.Active.ActiveMap.GetSpawnedEntities<Projectile>().Count;
        void Shoot(RangedAttack at, double seconds)
        {
            // Steps the attack by hand, one frame length at a time, until it finishes or the time
            // runs out (2 s here). No game frame runs, so no AI can replace the attack in between.
            for (int i = 0; i < seconds / SceneTree.FrameSeconds && !at.Finished; i++) at.ProgressAttack((float)SceneTree.FrameSeconds);
        }

        long stopped = ShotGuard.Stopped;
        Shoot(new RangedAttack(ann, dan, rifle, dan.PositionWorld), 2);
        // The guard held the round: the ammo is still 5, no projectile exists, and Stopped grew by
        // exactly one.
        Assert.Equal(5, rifle.CurrentAmmo);                          // the round stayed in the gun
        Assert.Equal(0, Rounds());
        Assert.Equal(stopped + 1, ShotGuard.Stopped);

        Shoot(new RangedAttack(ann, rex, rifle, rex.PositionWorld), 2);   // a man standing: it goes
        // Against a standing man the round is fired: the ammo drops 5 → 4 and one projectile is
        // spawned.
        Assert.Equal(4, rifle.CurrentAmmo);
        Assert.Equal(1, Rounds());

        // Setting the combat target stands for a direct order, which the guard lets through even
        // against a downed man: the ammo drops 4 → 3.
        ann.Combat.AttackTarget = dan;                               // the player's order: it goes
        Shoot(new RangedAttack(ann, dan, rifle, dan.PositionWorld), 2);
        Assert.Equal(3, rifle.CurrentAmmo);
    }

    [Fact]
    public void A_launcher_is_held_while_the_target_is_close_and_fired_once_it_is_not()
    {
        ModGame.NewWorld(50, 30);
        Assert.Contains("empty gun on AttackController.CanAttackTarget + TryStartAttack, through the core's Harmony", ModGame.Log());
        var can = Harmony.GetPatchInfo(typeof(AttackController).GetMethod(nameof(AttackController.CanAttackTarget)));
        Assert.Contains(can.Postfixes, p => p.owner == "renrimex.combatcore.emptygun");
        var start = Harmony.GetPatchInfo(typeof(AttackController).GetMethod(nameof(AttackController.TryStartAttack)));
        Assert.Contains(start.Prefixes, p => p.owner == "renrimex.combatcore.emptygun");

        var ann = ModGame.Spawn("Ann", Plumb.Player, 5, 15, weapon: "WLLauncher");
        // Ann at (5, 15), Rex at (10, 15): 5 m apart.
        var rex = ModGame.Spawn("Rex", Plumb.Raiders, 10, 15, weapon: null);   // 5 m
        var mark = ModGame.Mark();
        ann.Combat.IsDrafted = true;
        var launcher = ann.Inventory.PrimaryWeapon;
        long held = EmptyGun.Held;
        ModGame.Seconds(3);
        // The launcher's one rocket is still loaded after 3 s drafted at close range, and Held
        // grew.
        Assert.Equal(1, launcher.CurrentAmmo);
        Assert.True(EmptyGun.Held > held);

        rex.Tasks.Add(new TaskMove(rex, new Vector3(25.5f, 0, 15.5f)));    // he walks off
        Assert.True(Plumb.Until(() => launcher.CurrentAmmo == 0, 20), "the rocket never went");
        // The rocket must have gone only once the gap had opened past LauncherRules.MinM.
        Assert.True(Dist(ann, rex) >= LauncherRules.MinM, "fired at " + Dist(ann, rex) + " m");
        Thread.Sleep(TimeSpan.FromSeconds(5.1));                             // the hooks line comes at most every 5 s of real time
        ModGame.Seconds(1);
        // The periodic hooks line reports each pass's counters; only its section labels are
        // matched, not the values.
        Assert.Matches("hooks: .*, answer fire: alarms .*, empty gun: dry pawns cleared to swing .*, bleed halt: knelt .*, stance: colony ", ModGame.Log(mark));
    }

    [Fact]
    public void A_dry_gun_swings_at_the_man_next_to_it()
    {
        ModGame.NewWorld(50, 30);
        var bob = ModGame.Spawn("Bob", Plumb.Player, 5, 25, rounds: 0, reserve: 0);
        // Ray at (6, 26) is Bob's diagonal neighbour, about 1.4 m away.
        var ray = ModGame.Spawn("Ray", Plumb.Raiders, 6, 26, weapon: null);
        bob.Combat.IsDrafted = true;
        long found = EmptyGun.Found, swung = EmptyGun.Swung;
        Assert.True(Plumb.Until(() => Targeting.AttackOf(bob) is MeleeAttack, 2), "Bob never swung");
        // Found growing shows the mod spotted the dry gun; the game alone would not have started
        // the melee swing.
        Assert.True(EmptyGun.Found > found, "the game let the dry gun swing by itself");
        Assert.True(EmptyGun.Swung > swung);
        Assert.True(Plumb.Until(() => ray.Health.HealthRatio < 1, 3), "the blow never landed");
        // The swing used no ammo: the gun is still empty.
        Assert.Equal(0, bob.Inventory.PrimaryWeapon.CurrentAmmo);

        // The diagnostic pass, with its switch read at start (emptygundiag), says what the dry man's state is.
        var diag = Plumb.FreshCopy(new[] { "emptygundiag" }, "EmptyGun");
        var mark = ModGame.Mark();
        Plumb.Static(diag, "EmptyGun", "Diag");
        // The running copy was loaded without emptygundiag, so only the fresh copy's Diag should
        // write a line, and exactly one line is found below.
        EmptyGun.Diag();                                             // the running copy, started without it: no line
        Assert.Contains("EmptyGun diag: Bob (Colony) next to Ray — held HuntingRifle", ModGame.Log(mark));
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(ModGame.Log(mark), "EmptyGun diag:"));
    }

    [Fact]
    public void A_unit_holding_fire_springs_the_ambush_when_the_enemy_is_in_effective_range()
    {
        ModGame.NewWorld(60, 30);
        var ann = ModGame.Spawn("Ann", Plumb.Player, 5, 15);
        // Ann at (5, 15), Rex at (40, 15): 35 m apart.
        var rex = ModGame.Spawn("Rex", Plumb.Raiders, 40, 15, weapon: null);   // 35 m: in rifle range
        ann.Combat.IsDrafted = true;
        var mark = ModGame.Mark();
        Assert.Null(ModGame.Call("HoldFire", ann, 15.0));
        Assert.Contains("Fire discipline: Ann (Colony) hold fire — kill zone 15 m; 1 Trained", ModGame.Log(mark));
        Assert.True((bool)ModGame.Call("HoldingFire", ann));
        // A kill zone of 0 m is refused with a message, and Ann's hold from the previous call
        // stays in force.
        Assert.Equal("no kill zone", ModGame.Call("HoldFire", ann, 0.0));
        ModGame.Seconds(2);
        // Ammo still at 5 after 2 s: held fire is not broken while Rex stands within rifle range.
        Assert.Equal(5, ann.Inventory.PrimaryWeapon.CurrentAmmo);

        // Walking from x = 40 to x = 20.5, Rex crosses the distance at which the trap springs
        // before he stops.
        rex.Tasks.Add(new TaskMove(rex, new Vector3(20.5f, 0, 15.5f)));   // he walks into the trap
        Assert.True(Plumb.Until(() => !(bool)ModGame.Call("HoldingFire", ann), 20), "never sprung");
        float sprungAt = Dist(ann, rex);
        Assert.InRange(sprungAt, 24f, 27f);                         // a Trained man: the enemy within 0.6 of his range
        Assert.Matches(@"Fire discipline: Ann — SPRUNG after \d+s: the enemy in effective range, \d+ m \(Ann, Trained\); all 1 open fire together", ModGame.Log(mark));
        // Once sprung, Ann must actually shoot within 3 s.
        Assert.True(Plumb.Until(() => ann.Inventory.PrimaryWeapon.CurrentAmmo < 5, 3), "Ann never opened fire");
    }

    [Fact]
    public void The_dev_trigger_holds_the_drafted_and_a_mod_releases_them()
    {
        ModGame.NewWorld(60, 30);
        var ann = ModGame.Spawn("Ann", Plumb.Player, 5, 15);
        var bob = ModGame.Spawn("Bob", Plumb.Player, 5, 17);
        var cid = ModGame.Spawn("Cid", Plumb.Player, 5, 19);        // not drafted
        var rex = ModGame.Spawn("Rex", Plumb.Raiders, 45, 15, weapon: null);
        ann.Combat.IsDrafted = bob.Combat.IsDrafted = true;
        var mark = ModGame.Mark();
        // The trigger's content is the kill zone in metres; it holds only the drafted pawns as one
        // unit, so Cid stays free.
        Plumb.Trigger("holdfiredev", "20");
        Assert.Contains("Fire discipline: Ann, Bob (Colony) hold fire — kill zone 20 m; 2 Trained", ModGame.Log(mark));
        Assert.True((bool)ModGame.Call("HoldingFire", bob));
        Assert.False((bool)ModGame.Call("HoldingFire", cid));

        // Releasing one member springs the whole unit: both are named and Ann stops holding too.
        ModGame.Call("ReleaseFire", bob);
        Assert.Contains("Fire discipline: Ann, Bob — SPRUNG after", ModGame.Log(mark));
        Assert.Contains(": released by the mod; all 2 open fire together", ModGame.Log(mark));
        Assert.False((bool)ModGame.Call("HoldingFire", ann));
        Assert.True(Plumb.Until(() => ann.Inventory.PrimaryWeapon.CurrentAmmo < 5, 3), "Ann never opened fire " + ann.ActiveTask + ann.PositionWorld + " " + bob.ActiveTask + bob.PositionWorld + bob.Inventory.PrimaryWeapon.CurrentAmmo + ModGame.Log(mark));

        // Bob held again on his own leaves the unit he shared with Ann: its spring leaves him held.
        Assert.Null(ModGame.Call("HoldFire", new[] { ann, bob }, 20.0));
        // Holding Bob alone moves him into a unit of his own, so releasing Ann's unit next leaves
        // him held.
        Assert.Null(ModGame.Call("HoldFire", bob, 20.0));
        ModGame.Call("ReleaseFire", ann);
        Assert.True((bool)ModGame.Call("HoldingFire", bob));
    }
}
