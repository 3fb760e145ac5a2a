using RenriMex.NativeKit;

namespace AshCombatCore.Tests;

// Jobs 1-2 and 46: the start through the game's mod loader, a second route standing down, an Off switch.
public class StartTests
{
    [Fact]
    public void Game_mod_loader_starts_the_core_and_publishes_the_surface()
    {
        ModGame.Start();
        Assert.Contains("Combat Core started through the game mod loader: surface renrimex.combat/core@1.", ModGame.Log());
        Assert.Equal("Colony", ModGame.Call("SideOf", ModGame.NewWorld().SpawnHuman("Ann", Ascent.Worlds.FactionDecOf.Player, new Godot.Vector3I(3, 0, 3))));
    }

    [Fact]
    public void A_second_route_stands_down()
    {
        ModGame.Start();
        var mark = ModGame.Mark();
        CombatCoreMod.StartFromLoader(new Dictionary<string, object> { ["Route"] = "test loader" });
        Assert.Contains("already started through the game mod loader; the copy loaded through the test loader stands down.", ModGame.Log(mark));
    }

    [Fact]
    public void An_off_switch_present_at_start_is_named_in_the_log()
    {
        ModGame.Start(); // with ashcombatcore.noadvance present
        Assert.Contains("raid advances by bounds OFF (ashcombatcore.noadvance present): only on a mod's order", ModGame.Log());
        Assert.DoesNotContain("melee break-off OFF", ModGame.Log());
    }
}
