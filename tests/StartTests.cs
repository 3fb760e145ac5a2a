/*
 * Integration tests that start the core the way the game does and read its log. ModGame supplies
 * the started core, a fresh world, spawning, calls into the published surface, a timed log with
 * marks, and simulated seconds. The tests cover a second route standing down, a mod loader's host
 * forwarding work, a failed start caught and logged, and an off switch holding the raid's own
 * advance.
 */
using Ascent.AI;
using Ascent.Engine;
using Ascent.Worlds;
using Godot;
using RenriMex.NativeKit;

namespace AshCombatCore.Tests;

// The start through the game's mod loader and a start that fails, the loader route's host, a second route
// standing down, an Off switch.
public class StartTests
{
    [Fact]
    public void Game_mod_loader_starts_the_core_and_publishes_the_surface()
    {
        ModGame.Start();
        Assert.Contains("Combat Core started through the game mod loader: surface renrimex.combat/core@1.", ModGame.Log());
        // A freshly spawned player colonist is reported as being on the Colony side.
        Assert.Equal("Colony", ModGame.Call("SideOf", ModGame.NewWorld().SpawnHuman("Ann", Ascent.Worlds.FactionDecOf.Player, new Godot.Vector3I(3, 0, 3))));
    }

    [Fact]
    public void A_second_route_stands_down()
    {
        ModGame.Start();
        // Log(mark) reads only the lines written after this mark, so earlier start lines cannot
        // satisfy the assertion.
        var mark = ModGame.Mark();
        CombatCoreMod.StartFromLoader(new Dictionary<string, object> { ["Route"] = "test loader" });
        Assert.Contains("already started through the game mod loader; the copy loaded through the test loader stands down.", ModGame.Log(mark));
    }

    [Fact]
    public void A_mod_loaders_host_hands_the_frame_work_and_queries_to_its_spec()
    {
        var handed = new List<object>();
        // The host is built from a name-to-delegate table, and each of its calls is handed to the
        // delegate stored under that name.
        var host = new DelegateHost(new Dictionary<string, object>
        {
            ["OnGameTick"] = (Action<Action>)handed.Add,
            ["ScheduleEvery"] = (Action<int, Action>)((n, run) => handed.Add((n, run))),
            ["TryQuery"] = (Func<string, string, int, object>)((owner, name, version) => $"{owner}/{name}@{version}"),
        }, null);
        Action pass = () => { }, cadence = () => { };
        host.OnGameTick(pass);
        host.ScheduleEvery(30, cadence);
        // Both calls are forwarded in order, the cadence together with its interval of 30.
        Assert.Equal(new object[] { pass, (30, cadence) }, handed);
        // TryQuery passes the stored function's return value out through answer.
        Assert.True(host.TryQuery("renrimex.mind", "mental-state", 1, out string answer));
        Assert.Equal("renrimex.mind/mental-state@1", answer);
    }

    [Fact]
    public void A_start_that_fails_is_logged_and_never_escapes_into_the_game()
    {
        ModGame.Start();
        var domain = AppDomain.CurrentDomain;
        // The registry and the applied flag are saved first, so the finally block can put them
        // back.
        object registry = domain.GetData(Shared.RegistryKey), applied = domain.GetData("renrimex.combatcore.applied");
        // A Bootstrap from a fresh copy of the assembly is started against the bad data below.
        var boot = (Dec.Dec)Activator.CreateInstance(Plumb.FreshCopy(Array.Empty<string>()).GetType("AshCombatCore.Native.Bootstrap", true));
        var mark = ModGame.Mark();
        try
        {
            domain.SetData(Shared.RegistryKey, "not a dictionary");   // another mod's wrong registry
            domain.SetData("renrimex.combatcore.applied", null);       // a process the core has not started in
            // PostLoad has to catch the failure itself; an exception here would fail the test.
            boot.PostLoad(null);
        }
        finally
        {
            // Both values are restored even when PostLoad throws, so later tests see the process
            // as it was.
            domain.SetData(Shared.RegistryKey, registry);
            domain.SetData("renrimex.combatcore.applied", applied);
        }
        // The failure appears as a timestamped line naming the exception and what the registry key
        // held.
        Assert.Matches(@"(?m)^\d\d:\d\d:\d\d  could not start: System.InvalidOperationException: AppDomain data renrimex.native.capabilities holds a System.String, not a dictionary", ModGame.Log(mark));
    }

    [Fact]
    public void An_off_switch_present_at_start_is_named_in_the_log_and_holds_the_raids_own_advance()
    {
        var map = ModGame.NewWorld(60, 30);                          // started with ashcombatcore.noadvance present
        Assert.Contains("raid advances by bounds OFF (ashcombatcore.noadvance present): only on a mod's order", ModGame.Log());
        // Only the named switch is off; melee break-off is not reported as off.
        Assert.DoesNotContain("melee break-off OFF", ModGame.Log());

        // A raid on the attack, two rifles 35 m from the colonist it sees: the core does not bring it on by bounds.
        ModGame.Spawn("Ann", FactionDecOf.Player, 3, 15);
        var raid = map.AgentGroupManager.MakeGroup(FactionDecOf.Raiders, new Objective_GuardArea(new AabbI(new Vector3I(0, 0, 10), new Vector3I(10, 1, 10))));
        raid.Add(ModGame.Spawn("Rex", FactionDecOf.Raiders, 38, 14, "AssaultRifle"));
        raid.Add(ModGame.Spawn("Ray", FactionDecOf.Raiders, 38, 16, "AssaultRifle"));
        // The raid plan is set through the published surface, which returns null.
        Assert.Null(ModGame.Call("SetRaidPlan", raid, "Assault"));
        // The raid's advance count is unchanged after three simulated seconds, because the switch
        // holds the advance.
        long advances = Withdrawal.RaidAdvances;
        ModGame.Seconds(3);
        Assert.Equal(advances, Withdrawal.RaidAdvances);
    }
}
