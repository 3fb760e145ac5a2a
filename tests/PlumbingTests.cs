using System.Reflection;
using System.Runtime.Loader;
using Ascent.AI;
using Ascent.DevTools;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using HarmonyLib;

namespace AshCombatCore.Tests;

/// <summary>What the start and plumbing tests and the pass tests share: factions by name, frames run
/// until something holds, and a fresh copy of the mod for the switches it reads once, as it loads.</summary>
internal static class Plumb
{
    public static FactionDec Faction(string name) => Dec.Database<FactionDec>.Get(name);
    public static FactionDec Player => Faction("Player");
    public static FactionDec Raiders => Faction("Raiders");
    public static FactionDec Traders => Faction("Traders");

    /// <summary>Runs frames until the condition holds, at most the given seconds of game frames; says whether it held.</summary>
    public static bool Until(Func<bool> done, double seconds)
    {
        for (int i = 0; i < (int)Math.Ceiling(seconds / Godot.SceneTree.FrameSeconds); i++)
        {
            if (done()) return true;
            ModGame.Frames(1);
        }
        return done();
    }

    /// <summary>Writes a dev trigger file and runs frames until the mod has read (and deleted) it.</summary>
    public static void Trigger(string name, string content)
    {
        var path = Path.Combine(Path.GetTempPath(), "ashcombatcore." + name);
        ModGame.DevFile(name, content);
        // The mod remembers a missing file for half a second of real time: wait that out, so the game does not
        // run on meanwhile, then the next poll finds it.
        Thread.Sleep(TimeSpan.FromSeconds(DevFiles.MissingS + 0.1));
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (File.Exists(path) && clock.Elapsed.TotalSeconds < 5) ModGame.Frames(1);
        bool read = !File.Exists(path);
        ModGame.DevFile(name, null);                                // never left for a later test to find
        Assert.True(read, "the mod never read ashcombatcore." + name);
    }

    public static Agent Hurt(Agent a, float amount, string part, string type = "Blunt")
    {
        a.Health.Damage(new DamageData { Amount = amount, Type = Dec.Database<DamageTypeDec>.Get(type), HitPart = part });
        return a;
    }

    /// <summary>Downed by blows to both legs: in pain, not bleeding, so it stays down and alive.</summary>
    public static Agent Down(Agent a) => Hurt(Hurt(a, 23, "LeftLeg"), 23, "RightLeg");

    /// <summary>
    /// Another copy of the mod's assembly, loaded as a fresh start of the game would load it while the given switch
    /// files are in the temp folder: the switches are read when a class is first used, once per process, so the copy
    /// the game started for this test run has long read them. The copy shares the game and Harmony with the running
    /// one; the named classes are initialised while the files exist, then the files go.
    /// </summary>
    public static Assembly FreshCopy(string[] switches, params string[] classes)
    {
        var dll = Path.Combine(ModGame.ModDir, "Assemblies", "AshCombatCore.dll");
        try
        {
            foreach (var s in switches) ModGame.DevFile(s.Split('=')[0], s.Contains('=') ? s.Split('=')[1] : "");
            var asm = new AssemblyLoadContext("fresh start " + Guid.NewGuid(), true).LoadFromAssemblyPath(dll);
            foreach (var c in classes)
                System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(asm.GetType("AshCombatCore." + c, true).TypeHandle);
            return asm;
        }
        finally { foreach (var s in switches) ModGame.DevFile(s.Split('=')[0], null); }
    }

    public static object Static(Assembly asm, string cls, string member, params object[] args)
    {
        var t = asm.GetType("AshCombatCore." + cls, true);
        const BindingFlags all = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        if (t.GetField(member, all) is FieldInfo f) return f.GetValue(null);
        return t.GetMethod(member, all).Invoke(null, args);
    }

    public static object Field(object o, string name) => o.GetType().GetField(name).GetValue(o);
}

// Grafting into the pawn trees and dispatch, other mods' behaviours and sources, the dev commands
// and report, the mental-state link, and the world closing.
public class PlumbingTests
{
    const string Owner = "test.plumb";

    static Dictionary<string, object> Spec(string id, string anchor, int priority, string sides, Func<object, object> decide)
        => new() { ["id"] = id, ["owner"] = Owner, ["anchor"] = anchor, ["priority"] = priority, ["sides"] = sides, ["decide"] = decide };

    [Fact]
    public void The_cadence_grafts_into_the_pawn_tree_and_each_node_dispatches_by_anchor_and_side()
    {
        ModGame.NewWorld();
        var log = ModGame.Log();
        Assert.Contains("injected into 1 tree(s): Pawn (core nodes in at Group (0) and Drafted (1))", log);
        Assert.Contains("gunfire alert: AlertDec loaded, worker AshCombatCore.GunfireAlertWorker", log);
        Assert.Contains("shelter alert: AlertDec loaded, worker AshCombatCore.ShelterAlertWorker", log);
        var nodes = Dec.Database<BehaviorTreeDec>.Get("Pawn").Nodes.Select(n => n.GetType().Name).ToList();
        Assert.Equal(new[] { "CoreNode_Npc", "DecisionNode_Group", "CoreNode_Drafted", "DecisionNode_Drafted", "CoreNode_Civil" }, nodes.Take(5));

        var ann = ModGame.Spawn("Ann", Plumb.Player, 5, 5);          // a colonist at work: the Civil anchor
        var bob = ModGame.Spawn("Bob", Plumb.Player, 5, 9);          // drafted: the Drafted anchor
        bob.Combat.IsDrafted = true;
        var mine = new HashSet<object> { ann, bob };
        var mark = ModGame.Mark();
        int thrown = 0;
        try
        {
            Assert.Null(ModGame.Call("Register", Spec("test.plumb.hide", "civil", 500, "colony",
                p => mine.Contains(p) ? new TaskHide((Agent)p) : null)));
            Assert.Null(ModGame.Call("Register", Spec("test.plumb.throws", "civil", 600, "colony",
                p => mine.Contains(p) ? throw new InvalidOperationException("test " + ++thrown) : null)));
            long reached = Game.Reach(Anchor.Civil);
            ModGame.Seconds(2.5);                                     // Ann's idle runs out: the tree is asked again
            Assert.IsType<TaskHide>(ann.ActiveTask);
            Assert.Equal("test.plumb.hide", CombatCoreMod.Registry.IssuedBy(ann.ActiveTask).Id);
            Assert.True(thrown > 0);                                  // the row at 600 is asked before the one at 500
            Assert.IsType<TaskCombatIdle>(bob.ActiveTask);           // the Civil table is not asked for a drafted man
            Assert.True(Game.Reach(Anchor.Civil) > reached);

            // A behaviour that throws costs the pawn nothing and is switched off after its errors.
            while (thrown < Behaviour.MaxErrors) ann.RefreshActiveTask();
            var throws = CombatCoreMod.Registry.Get("test.plumb.throws");
            Assert.False(throws.Enabled);
            Assert.Equal(Behaviour.MaxErrors, throws.Errors);
            Assert.Equal("InvalidOperationException: test 20", throws.LastError);
            ann.RefreshActiveTask();
            Assert.Equal(Behaviour.MaxErrors, thrown);
            Assert.IsType<TaskHide>(ann.ActiveTask);
            Assert.Contains("⚠ behaviour test.plumb.throws (test.plumb) threw: InvalidOperationException: test 1", ModGame.Log(mark));
            Assert.Contains("⚠ behaviour test.plumb.throws (test.plumb) threw: InvalidOperationException: test 20 — switched off after 20 errors", ModGame.Log(mark));
            Assert.DoesNotContain("test 4", ModGame.Log(mark));
        }
        finally
        {
            ModGame.Call("Unregister", "test.plumb.hide", Owner);
            ModGame.Call("Unregister", "test.plumb.throws", Owner);
        }
    }

    [Fact]
    public void Other_mods_register_and_unregister_behaviours_and_refusals_name_the_reason()
    {
        var map = ModGame.NewWorld(60, 30);                          // Rex and Tom out of each other's sight
        var rex = ModGame.Spawn("Rex", Plumb.Raiders, 2, 2, weapon: null);
        var tom = ModGame.Spawn("Tom", Plumb.Traders, 55, 27, weapon: null);
        map.AgentGroupManager.MakeGroup(Plumb.Raiders, new Objective_VisitBase(default, TimeSpan.Zero)).Add(rex);
        map.AgentGroupManager.MakeGroup(Plumb.Traders, new Objective_VisitBase(default, TimeSpan.Zero)).Add(tom);
        var mine = new HashSet<object> { rex, tom };
        Func<object, object> hide = p => mine.Contains(p) ? new TaskHide((Agent)p) : null;
        var mark = ModGame.Mark();
        try
        {
            Assert.Equal("test.plumb.x: unknown anchor 'flank'", ModGame.Call("Register", Spec("test.plumb.x", " Flank ", 1, "all", hide)));
            Assert.Equal("a behaviour needs an id", ModGame.Call("Register", Spec(null, "npc", 1, "all", hide)));
            Assert.Equal("test.plumb.x: no decide function", ModGame.Call("Register", Spec("test.plumb.x", "npc", 1, "all", null)));
            Assert.Equal("test.plumb.x: no sides", ModGame.Call("Register", Spec("test.plumb.x", "npc", 1, "martians", hide)));
            Assert.Equal("core.seek_cover: already registered by renrimex.combatcore", ModGame.Call("Register", Spec("core.seek_cover", "drafted", 1, "colony", hide)));
            Assert.Contains("refused a registration: test.plumb.x: no sides", ModGame.Log(mark));

            Assert.Null(ModGame.Call("Register", Spec("test.plumb.npc", " NPC ", 500, "hostile", hide)));
            Assert.Contains("registered test.plumb.npc (test.plumb) at Npc, priority 500, sides Hostile", ModGame.Log(mark));
            ModGame.Seconds(2.5);
            Assert.IsType<TaskHide>(rex.ActiveTask);                  // a raider: the row's side
            Assert.IsNotType<TaskHide>(tom.ActiveTask);               // a trader is neutral

            Assert.False((bool)ModGame.Call("Unregister", "test.plumb.npc", "someone.else"));
            Assert.True((bool)ModGame.Call("Unregister", "test.plumb.npc", Owner));
            Assert.Null(CombatCoreMod.Registry.Get("test.plumb.npc"));
            rex.RefreshActiveTask();
            Assert.IsNotType<TaskHide>(rex.ActiveTask);
        }
        finally { ModGame.Call("Unregister", "test.plumb.npc", Owner); }
    }

    [Fact]
    public void Training_placement_role_and_medic_sources_answer_for_the_pawns_they_know()
    {
        ModGame.NewWorld();
        var ann = ModGame.Spawn("Ann", Plumb.Player, 5, 5);
        var bob = ModGame.Spawn("Bob", Plumb.Player, 9, 5);
        var cid = ModGame.Spawn("Cid", Plumb.Player, 13, 5);
        var mark = ModGame.Mark();

        // Training: sources are asked in order, the first that answers wins; nobody's answer is the core's default.
        ModGame.Call("AddTrainingSource", "test.plumb.first", (Func<object, Dictionary<string, object>>)(p =>
            p == ann ? new() { ["tier"] = "veteran", ["discipline"] = 0.9 } : null));
        ModGame.Call("AddTrainingSource", "test.plumb.second", (Func<object, Dictionary<string, object>>)(p =>
            p == ann ? new() { ["tier"] = "Recruit" } : p == bob ? new() { ["tier"] = 3, ["shaken"] = true } : null));
        Assert.Contains("training source added: test.plumb.first", ModGame.Log(mark));
        var a = (Dictionary<string, object>)ModGame.Call("TrainingOf", ann);
        Assert.Equal(("Veteran", 0.9, "test.plumb.first"), ((string)a["tier"], (double)a["discipline"], (string)a["source"]));
        var b = (Dictionary<string, object>)ModGame.Call("TrainingOf", bob);
        Assert.Equal(("Elite", true, "test.plumb.second"), ((string)b["tier"], (bool)b["shaken"], (string)b["source"]));
        var c = (Dictionary<string, object>)ModGame.Call("TrainingOf", cid);
        Assert.Equal(("Trained", 0.5, "default"), ((string)c["tier"], (double)c["discipline"], (string)c["source"]));
        Assert.False(CombatCoreMod.TrainingOf(cid).Officer);

        // Placement: where the squad wants a pawn, as the cover pick reads it.
        ModGame.Call("AddPlacementSource", Owner, (Func<object, Dictionary<string, object>>)(p =>
            p == ann ? new() { ["slotX"] = 20.5, ["slotZ"] = 7.5, ["maxFromSlot"] = 3, ["coverWeight"] = 0.5 } : null));
        Assert.Contains("placement source added: " + Owner, ModGame.Log(mark));
        var placed = Fight.PlacementOf(ann);
        Assert.True(placed.Known);
        Assert.Equal((20.5, 7.5, 3.0, 0.5), (placed.Slot.X, placed.Slot.Z, placed.MaxFromSlot, placed.CoverWeight));
        Assert.False(Fight.PlacementOf(bob).Known);

        // Roles: the first known role a source names.
        ModGame.Call("AddRoleSource", Owner, (Func<object, string>)(p => p == ann ? "marksman" : p == bob ? "cook" : null));
        Assert.Contains("fight roles answered by " + Owner, ModGame.Log(mark));
        Assert.Equal(FightRole.Marksman, Roles.Of(ann));
        Assert.Equal(FightRole.None, Roles.Of(bob));

        // Medics: a medic whom a source calls a soldier, with no squad, stands down.
        ModGame.Call("AddMedicSource", Owner, (Func<object, Dictionary<string, object>>)(p => p == ann ? new() { ["role"] = "soldier" } : null));
        Assert.Contains("medic source added: " + Owner, ModGame.Log(mark));
        ModGame.Call("SetTreatWounded", ann, true);
        ModGame.Call("SetTreatWounded", bob, true);
        Assert.False(MedicDuty.On(ann));
        Assert.True(MedicDuty.On(bob));
        Assert.Contains("Treat wounded: Ann on", ModGame.Log(mark));
    }

    [Fact]
    public void The_npctier_switch_gives_the_pawns_nobody_describes_its_tiers_and_officers_from_Veteran_up()
    {
        ModGame.NewWorld();
        var ann = ModGame.Spawn("Ann", Plumb.Player, 5, 5);
        var rex = ModGame.Spawn("Rex", Plumb.Raiders, 25, 5);
        var mod = Plumb.FreshCopy(new[] { "npctier=veteran, Bogus" }, "CombatCoreMod");
        var tiers = (Array)Plumb.Static(mod, "CombatCoreMod", "DevNpcTiers");
        Assert.Equal("Veteran", string.Join(",", tiers.Cast<object>()));
        object t = Plumb.Static(mod, "CombatCoreMod", "TrainingOf", rex);
        Assert.Equal(("Veteran", "dev npc tier", true, 6),
            (Plumb.Field(t, "Tier").ToString(), (string)Plumb.Field(t, "Source"), (bool)Plumb.Field(t, "Officer"), (int)Plumb.Field(t, "Captaincy")));
        t = Plumb.Static(mod, "CombatCoreMod", "TrainingOf", ann);   // a colonist is not an NPC
        Assert.Equal(("Trained", "default", false), (Plumb.Field(t, "Tier").ToString(), (string)Plumb.Field(t, "Source"), (bool)Plumb.Field(t, "Officer")));
    }

    [Fact]
    public void Dev_commands_the_report_and_the_orders_strip()
    {
        ModGame.NewWorld();
        var ann = ModGame.Spawn("Ann", Plumb.Player, 5, 5);
        var labels = DevMenu.Entries.Where(e => e.Heading == "Combat Core").Select(e => e.Label).ToList();
        Assert.Equal(new[] { "Report: anchors, behaviours, counters", "Probe: log the first pawns each anchor decides for",
            "Seek Cover: log every decision (toggle)", "Report: other mods' patches on the decision step" }, labels);

        // The report, from the menu into the log file (each line stamped), and through the surface.
        var mark = ModGame.Mark();
        Assert.True(DevMenu.Run("Report: anchors, behaviours, counters"));
        var report = (string)ModGame.Call("Report");
        Assert.StartsWith("Combat Core — injected: Pawn (core nodes in at Group (0) and Drafted (1))\n  Npc: reached ", report);
        Assert.Contains("    110  core.wounded_fall_back (renrimex.combatcore) sides Colony — checked ", report);
        Assert.Contains("    120  core.gunfire_alert.npc (renrimex.combatcore) sides Ally, Neutral, Hostile — checked ", report);
        Assert.Matches(@"(?m)^\d\d:\d\d:\d\d  Combat Core — injected: Pawn", ModGame.Log(mark));

        // The probe: on, it names the first pawns each anchor decides for; off again.
        DevMenu.Run("Probe: log the first pawns each anchor decides for");
        try
        {
            Assert.Contains("probe ON: the first pawns each anchor decides for will be logged", ModGame.Log(mark));
            ModGame.Seconds(2.5);
            Assert.Contains("probe Civil: Ann (Player) side Colony, training Trained / 0.50 (default), group no, drafted no", ModGame.Log(mark));
        }
        finally { DevMenu.Run("Probe: log the first pawns each anchor decides for"); }
        Assert.Contains("probe off", ModGame.Log(mark));
        Assert.Null(CombatCoreMod.Registry.Get("core.probe.civil"));

        // The seek-cover toggle, twice.
        DevMenu.Run("Seek Cover: log every decision (toggle)");
        Assert.True(SeekCover.Debug);
        DevMenu.Run("Seek Cover: log every decision (toggle)");
        Assert.False(SeekCover.Debug);
        Assert.Contains("Seek Cover debug on", ModGame.Log(mark));
        Assert.Contains("Seek Cover debug off", ModGame.Log(mark));

        // Another mod's patch on the decision step is named.
        var harmony = new Harmony("test.plumb.foreign");
        try
        {
            harmony.Patch(AccessTools.Method(typeof(DecisionNode_Idle), nameof(DecisionNode_Idle.TryGetTaskFor)),
                prefix: new HarmonyMethod(typeof(PlumbingTests), nameof(LetItRun)));
            DevMenu.Run("Report: other mods' patches on the decision step");
            Assert.Contains("  DecisionNode_Idle.TryGetTaskFor: prefix test.plumb.foreign (priority 400)", ModGame.Log(mark));
        }
        finally { harmony.UnpatchAll("test.plumb.foreign"); }

        // The orders strip: what the core holds a pawn to.
        Assert.Null(ModGame.Call("CoreJobOf", ann));
        ann.Combat.IsDrafted = true;
        Assert.Null(ModGame.Call("Guard", ann, new[] { 5.5, 0, 5.5 }, 4.0));
        Assert.Equal("guard", ModGame.Call("CoreJobOf", ann));
        ModGame.Call("StandDown", ann);
        Assert.Null(ModGame.Call("CoreJobOf", ann));
    }

    static bool LetItRun() => true;

    [Fact]
    public void The_cadence_links_Mental_States_which_then_asks_the_core_who_is_near()
    {
        var map = ModGame.NewWorld();
        MentalStates.MentalStatesMod.Install();                      // the other mod, loaded by the game
        ModGame.Frames(31);                                          // a cadence run
        Assert.Contains("connected to Mental States: its panic spread now asks the core who is near", ModGame.Log());
        Assert.EndsWith("Mental States near-source: connected", (string)ModGame.Call("Report"));

        // Surrender reaches the same capability (dev trigger minddev); the panic spreads to whom the core names.
        var rex = ModGame.Spawn("Rex", Plumb.Raiders, 30, 10, weapon: null);
        var ray = ModGame.Spawn("Ray", Plumb.Raiders, 32, 11, weapon: null);   // 2 m off
        var roy = ModGame.Spawn("Roy", Plumb.Raiders, 30, 20, weapon: null);   // 10 m off
        var mark = ModGame.Mark();
        Plumb.Trigger("minddev", "Rex Panicked");
        Assert.Contains("DEV mind: Rex (Hostile) → Panicked: entered (state now AshMind_Panicked)", ModGame.Log(mark));
        Assert.Equal("AshMind_Panicked", ray.Mental.State?.DecName);
        Assert.False(roy.Mental.InMentalState);
    }

    [Fact]
    public void Closing_the_world_releases_the_per_world_tables()
    {
        ModGame.NewWorld();
        var ann = ModGame.Spawn("Ann", Plumb.Player, 5, 5);
        Assert.Null(ModGame.Call("HoldFire", ann, 15.0));
        Assert.True((bool)ModGame.Call("HoldingFire", ann));
        int closed = 0;
        CombatCoreMod.Host.Subscribe("WorldClosed", _ => closed++);
        var mark = ModGame.Mark();
        World.Close();
        ModGame.Frames(1);                                           // the frame notices: "WorldClosed"
        Assert.Equal(1, closed);
        Assert.Matches(@"world scope: the world closed — cleared \d+ per-world table\(s\)\.", ModGame.Log(mark));
        Assert.False((bool)ModGame.Call("HoldingFire", ann));
        Assert.DoesNotContain("release at the menu failed", ModGame.Log(mark));
    }
}
