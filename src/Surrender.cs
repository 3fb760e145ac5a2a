using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RenriMex.NativeKit;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Dec;

namespace AshCombatCore;

/// <summary>A pawn that is outnumbered, caught running or has nothing left to fight with may give up instead of fighting
///  on: it enters the surrender mental state, stands still and holds its fire.
///
///  A surrendered pawn stays that way until one of its own side comes near with no enemy close by (it is freed), or no enemy
///  has been near it for a while (it slips away).</summary>
internal static class Surrender
{
    internal const string Id = "core.surrender";
    internal const string StateName = "Surrendered";
    internal const string DecName = "AshMind_Surrendered";

    internal static long Checks, Gave, Caught, Hopeless, Refused, Freed, Slipped, Ended, Spared, HitsOnSurrendered;
    private static readonly Dictionary<string, long> WhyNot = new(); // why no pawn gave up otherwise
    // when each surrender began and since when no enemy has been near it, and its health the last time it was read.
    private static readonly Dictionary<Agent, (double Since, double SafeSince)> Ours = new();
    private static readonly Dictionary<Agent, double> LastHealth = new();
    private static readonly Dictionary<Agent, int> HitsSince = new();
    private static readonly Dictionary<Agent, double> CheckedAt = new();
    private static readonly Dictionary<Agent, double> RunningSince = new();
    private static readonly Dictionary<Agent, (double At, Agent Target)> LastRound = new();
    private static readonly Dictionary<Agent, double> GaveAt = new();
    private static bool _noMindSaid;
    internal static readonly bool Off = File.Exists(Path.Combine(Path.GetTempPath(), "ashcombatcore.nosurrender"));
    private static double _lastHeldLog;
    private static int _heldLogs;

    private static void Why(string k) => WhyNot[k] = WhyNot.GetValueOrDefault(k) + 1;
    private static double Clock => Game.Now() / 100.0;

    private static string Who(Agent a) => a.Faction == FactionDecOf.Player ? a.ShortNameOrLabel : $"{a.ShortNameOrLabel} ({Game.SideOf(a)})";

    /// <summary>"In a mental state that's the surrender one."</summary>
    internal static bool Out(Agent? a)
    {
        try { return a is not null && a.Mental is not null && a.Mental.InMentalState && a.Mental.State?.DecName == DecName; }
        catch { return false; }
    }

    /// <summary>Mental States' service, or null when it can't be had.</summary>
    private static Dictionary<string, object>? Mind()
    {
        try { return CombatCoreMod.Host is not null && ((IModHost)CombatCoreMod.Host).TryQuery<Dictionary<string, object>>("renrimex.mind", "mental-state", 1, out var s) ? s : null; }
        catch { return null; }
    }

    /// <summary>Asks Mental States, through its service, to put a pawn in a state; says why when it won't.</summary>
    private static bool Enter(Agent a, string state, string why, object? source, out string? refused)
    {
        refused = null;
        var svc = Mind();
        if (svc is null) { refused = "Mental States is not installed"; return false; }
        if (!svc.TryGetValue("TryEnter", out var o) || o is not Func<object, string, string, object?, bool> f)
        { refused = "Mental States has no TryEnter"; return false; }
        try
        {
            if (f(a, state, why, source)) return true;
            refused = "Mental States refused (a stronger state, or not eligible)";
        }
        catch (Exception e) { refused = "TryEnter threw: " + e.Message; }
        return false;
    }

    private static bool Exit(Agent a, string why)
    {
        var svc = Mind();
        if (svc is null || !svc.TryGetValue("Exit", out var o) || o is not Func<object, string, bool> f) return false;
        try { return f(a, why); }
        catch { return false; }
    }

    /// <summary>Something a pawn could actually shoot an enemy with. A pawn with a reload left can fight however hopeless the
    /// odds look — that's a fight, not a surrender.</summary>
    private static bool CanFight(Agent a)
    {
        try
        {
            if (a.Inventory?.PrimaryWeapon is not { } w) return false;
            if (!w.WeaponDec.IsRanged || !w.UsesAmmo) return true; // melee
            return w.CurrentAmmo > 0 || a.Inventory!.GetStoredQuantity(w.WeaponDec.Ammo) > 0;
        }
        catch { return true; }
    }

    /// <summary>Has its nerve gone? Broke and running already, or fleeing or panicked.</summary>
    private static bool Routing(Agent a)
    {
        if (Wounded.IsRouting(a)) return true;
        try { return a.Mental is not null && a.Mental.InMentalState && (a.Mental.State == MentalStateDecOf.Fleeing || a.Mental.State?.DecName == "AshMind_Panicked"); }
        catch { return false; }
    }

    private static double Dist(Agent a, Agent b) => a.PositionWorld.DistanceTo(b.PositionWorld);

    internal static void FrameTick()
    {
        if (Off) return;
        try
        {
            var map = World.Active?.ActiveMap;
            if (map is null) return;
            var clock = Clock;
            Dev(map);
            Watch(clock);
            if (CheckedAt.Count > 400) CheckedAt.Clear();
            if (RunningSince.Count > 200) RunningSince.Clear();
            foreach (var a in map.GetSpawnedEntities<Agent>())
            {
                if (a.IsDeadOrDowned || a.Faction is null || a.Faction == FactionDecOf.Player || a.Combat is null || Out(a)) continue;
                if (CheckedAt.TryGetValue(a, out var at) && clock - at < SurrenderRules.CheckS && clock >= at) continue;
                CheckedAt[a] = clock;
                var foes = Fight.ThreatsNear(a, 30, 20);
                if (foes.Count == 0) continue;
                Check(a, foes, map, clock);
            }
        }
        catch (Exception e) { CombatCoreMod.Log("surrender tick failed: " + e.Message); }
    }

    private static void Check(Agent a, List<Agent> foes, Map map, double clock)
    {
        var t = CombatCoreMod.TrainingOf(a);
        var routing = Routing(a);
        var fight = CanFight(a);
        if (!routing) RunningSince.Remove(a);
        else RunningSince[a] = routing && (!RunningSince.TryGetValue(a, out var w) || clock < w) ? clock : RunningSince[a];
        var running = routing ? clock - RunningSince[a] : double.NaN;
        var hp = Wounded.HealthOf(a);
        var nearest = Dist(a, foes[0]);
        // its own side within 20 m
        int allies = map.GetSpawnedEntities<Agent>().Count(x => !x.IsDeadOrDowned && x.Faction == a.Faction && !Out(x)
            && x.PositionWorld.DistanceSquaredTo(a.PositionWorld) <= 400);
        var pressure = SurrenderRules.Pressure(t.Tier, running, hp, fight, allies, foes.Count, nearest);
        var caught = SurrenderRules.IsCaught(running, nearest);
        if (pressure <= 0) { Why(t.Tier == TrainingTier.Elite ? "elite" : "not hopeless"); return; }
        var why = caught
            ? $"caught running ({running:0}s), {foes[0].ShortNameOrLabel} {nearest:0.0} m away"
            : $"{foes.Count} enemies to {allies} of their side within {20:0} m, nearest {nearest:0} m, {(double.IsNaN(hp) ? "?" : hp.ToString("P0"))} health" + (fight ? "" : ", nothing to fight with");
        var breaks = Morale.Breaks(a, pressure, "surrender", out var said);
        if (!breaks && said == "held its nerve lately") { Why(said); return; }
        Checks++;
        if (!breaks)
        {
            if (Checks <= 60) CombatCoreMod.Log($"Surrender: {Who(a)} ({t.Tier}) {why} — {said}: fights on");
            return;
        }
        Give(a, foes[0], why + " — " + said, clock, caught);
    }

    /// <summary>Puts a pawn into the surrender state; a dev surrender counts as neither caught nor hopeless.</summary>
    private static bool Give(Agent a, Agent? to, string why, double clock, bool caught, bool dev = false)
    {
        if (!Enter(a, StateName, why, Id, out var refused))
        {
            Refused++;
            if (Mind() is null) { if (!_noMindSaid) { _noMindSaid = true; CombatCoreMod.Log($"Surrender: {Who(a)} would give up ({why}) but {refused} — nobody surrenders without it"); } }
            else CombatCoreMod.Log($"Surrender: {Who(a)} would give up ({why}) but {refused}");
            return false;
        }
        Wounded.Forget(a);
        Ours[a] = (clock, double.NaN);
        GaveAt[a] = Clock;
        if (GaveAt.Count > 200) GaveAt.Clear();
        Gave++;
        if (!dev) { if (caught) Caught++; else Hopeless++; }
        CombatCoreMod.Log($"Surrender: {Who(a)} gives up to {to?.ShortNameOrLabel ?? "?"} ({why}) — stands still, holds fire; nobody fires on them unless the player orders it");
        return true;
    }

    /// <summary>Logs the held surrenders every few seconds, and ends each surrender that is over, or whose pawn is freed by
    /// its own side or slips away.</summary>
    private static void Watch(double clock)
    {
        if (Ours.Count == 0) return;
        if ((clock - _lastHeldLog >= 5 || clock < _lastHeldLog) && _heldLogs < 60)
        {
            _lastHeldLog = clock; _heldLogs++;
            CombatCoreMod.Log("Surrender: held" + HeldReport());
        }
        foreach (var a in Ours.Keys.ToList())
        {
            var held = Ours[a];
            if (a is null || a.Health is null || a.Health.IsDead || !Out(a) || !a.IsSpawned)
            {
                Ours.Remove(a!);
                Ended++;
                var died = a?.Health is null || a.Health.IsDead;
                if (a is not null && (a.IsSpawned || died))
                {
                    var lastH = LastHealth.TryGetValue(a, out var h) ? h.ToString("P0") : "?";
                    var noticed = died && HitsSince.GetValueOrDefault(a) == 0 ? ": died of wounds already taken" : "";
                    CombatCoreMod.Log($"Surrender: {Who(a)}'s surrender ended after {clock - held.Since:0}s — {(died ? "dead" : "captured, its timer, or another mod")} (health last read {lastH}, hits taken while surrendered {HitsSince.GetValueOrDefault(a)}{noticed})");
                }
                LastHealth.Remove(a!); HitsSince.Remove(a!);
                continue;
            }
            LastHealth[a] = Wounded.HealthOf(a);
            var foe = Fight.ThreatsNear(a, 1, SurrenderRules.FreedClearM).FirstOrDefault();
            var friend = a.Map is { } m
                ? m.GetSpawnedEntities<Agent>().Where(x => x != a && !x.IsDeadOrDowned && x.Faction == a.Faction && !Out(x)).OrderBy(x => x.PositionWorld.DistanceSquaredTo(a.PositionWorld)).FirstOrDefault()
                : null;
            var nearest = friend is null ? double.PositiveInfinity : Dist(a, friend);
            var safe = foe is null ? (double.IsNaN(held.SafeSince) ? clock : held.SafeSince) : double.NaN;
            Ours[a] = (held.Since, safe);
            var verdict = SurrenderRules.Free(nearest, double.IsNaN(safe) ? double.NaN : clock - safe);
            if (verdict != SurrenderRules.Release.None)
            {
                Ours.Remove(a);
                LastHealth.Remove(a); HitsSince.Remove(a);
                var freed = verdict == SurrenderRules.Release.Freed;
                if (Exit(a, freed ? "freed" : "slipped away"))
                {
                    if (freed) Freed++; else Slipped++;
                    var why = freed ? $"{friend!.ShortNameOrLabel} {nearest:0} m away, no enemy within {SurrenderRules.FreedClearM:0} m for {clock - safe:0}s" : $"nobody guarding (no enemy within {SurrenderRules.FreedClearM:0} m for {clock - safe:0}s)";
                    CombatCoreMod.Log($"Surrender: {Who(a)} " + (freed ? "is freed — " : "slips away — ") + why + (freed ? " — after" : ", after") + $" {clock - held.Since:0}s" + (freed ? "; fights on" : ""));
                }
                try { a.RefreshActiveTask(); }
                catch { /* a work assignment is not this mod's to break */ }
            }
        }
    }


    /// <summary>The shooter side of the player's refusal to fire on the helpless: whose round it is, and whether that target was
    /// their doing or was already held when the round left the barrel.</summary>
    internal static void Launched(Agent? shooter)
    {
        if (Off || shooter is null) return;
        if (LastRound.Count > 200) LastRound.Clear();
        LastRound[shooter] = (Clock, Targeting.TargetOf(shooter));
    }

    /// <summary>A hit on a pawn. On one that has surrendered it is counted and logged: something fired on them.</summary>
    internal static void NoteHit(Agent? v, Agent? shooter, double dealt)
    {
        if (Off || v is null || !Out(v)) return;
        HitsOnSurrendered++;
        HitsSince[v] = HitsSince.GetValueOrDefault(v) + 1;
        var clocked = "";
        if (shooter is not null && LastRound.TryGetValue(shooter, out var round))
        {
            var ago = GaveAt.TryGetValue(v, out var gave) ? round.At - gave : double.NaN;
            clocked = "; their last round fired " + (double.IsNaN(ago) ? "?" : ago < 0 ? $"{-ago:0.00}s BEFORE the surrender" : $"{ago:0.00}s after it") + ", aimed at " + (round.Target is null ? "nobody" : round.Target == v ? "the one who surrendered" : Who(round.Target));
        }
        if (HitsOnSurrendered <= 30) CombatCoreMod.Log($"Surrender: ⚠ {Who(v)} hit while surrendered — {dealt:0.#} damage by {(shooter is null ? "?" : Who(shooter))}" + (shooter?.Combat?.AttackTarget == v ? " (an ordered target)" : "") + $", health now {Wounded.HealthOf(v):P0}" + clocked);
    }

    internal static void NoteSpared()
    {
        Spared++;
    }

    /// <summary>Picks up one test request from %TEMP% — written by whoever is testing, never by the game: a pawn's name to make
    /// surrender now, and a pawn's name with a state to enter or "exit" to leave.</summary>
    private static void Dev(Map map)
    {
        var file = Path.Combine(Path.GetTempPath(), "ashcombatcore.surrenderdev");
        if (DevFiles.Exists(file))
        {
            var want = File.ReadAllText(file).Trim();
            File.Delete(file);
            var who = Find(map, want);
            if (who is not null) Give(who, Fight.ThreatsNear(who, 1, 200).FirstOrDefault(), "dev", Clock, false, dev: true);
            else CombatCoreMod.Log("DEV surrender: no pawn " + want);
        }
        var mi = Path.Combine(Path.GetTempPath(), "ashcombatcore.minddev");
        if (!DevFiles.Exists(mi)) return;
        var parts = File.ReadAllText(mi).Trim().Split([' '], StringSplitOptions.RemoveEmptyEntries);
        File.Delete(mi);
        if ((parts.Length == 2 ? Find(map, parts[0]) : null) is not { } p) { CombatCoreMod.Log("DEV mind: want \"<pawn> <state|exit>\""); return; }
        if (parts[1] == "exit") { CombatCoreMod.Log($"DEV mind: {Who(p)} exit → {Exit(p, "dev")}"); return; }
        var ok = Enter(p, parts[1], "dev", null, out var refused);
        CombatCoreMod.Log($"DEV mind: {Who(p)} → {parts[1]}: {(ok ? "entered" : refused)} (state now {p.Mental?.State?.DecName ?? "none"})");
    }

    /// <summary>A pawn's name, or hostile followed by N: the Nth hostile pawn, the one nearest the colony first. A typed name
    /// resolves by label.</summary>
    private static Agent? Find(Map map, string name)
    {
        if (name.StartsWith("hostile", StringComparison.OrdinalIgnoreCase) && int.TryParse(name[7..], out var n) && n >= 1)
        {
            var fm = World.Active?.FactionManager;
            var colony = map.GetSpawnedEntities<Agent>().Where(x => x.Faction == FactionDecOf.Player && !x.IsDeadOrDowned).ToList();
            if (fm is null || colony.Count == 0) return null;
            return map.GetSpawnedEntities<Agent>()
                .Where(x => !x.IsDeadOrDowned && x.Faction is not null && x.Faction != FactionDecOf.Player && fm.IsRelationshipHostile(x.Faction, FactionDecOf.Player))
                .OrderBy(x => colony.Min(c => c.PositionWorld.DistanceSquaredTo(x.PositionWorld))).Skip(n - 1).FirstOrDefault();
        }
        return map.GetSpawnedEntities<Agent>().FirstOrDefault(x => string.Equals(x.ShortNameOrLabel, name, StringComparison.OrdinalIgnoreCase));
    }

    private static string HeldReport()
    {
        var parts = new List<string>();
        foreach (var a in Ours.Keys.Take(4))
        {
            try
            {
                var foe = Fight.ThreatsNear(a, 1, 200).FirstOrDefault();
                var friend = a.Map is { } m ? m.GetSpawnedEntities<Agent>().Where(x => x != a && !x.IsDeadOrDowned && x.Faction == a.Faction && !Out(x)).OrderBy(x => x.PositionWorld.DistanceSquaredTo(a.PositionWorld)).FirstOrDefault() : null;
                parts.Add($"{a.ShortNameOrLabel}: friend {(friend is null ? "none" : $"{Dist(a, friend):0} m")}, enemy {(foe is null ? "none" : $"{Dist(a, foe):0} m")}");
            }
            catch { }
        }
        return parts.Count == 0 ? "" : " (" + string.Join("; ", parts) + ")";
    }

    internal static string Report() =>
        $"surrender: checks {Checks}, gave up {Gave} (caught running {Caught}, hopeless {Hopeless}, dev {Gave - Caught - Hopeless}), refused {Refused}, freed {Freed}, slipped away {Slipped}, ended {Ended}, held now {Ours.Count}{HeldReport()}, attacks on the surrendered turned away {Spared}, hits on them {HitsOnSurrendered} [no check: {string.Join(", ", WhyNot.Select(kv => kv.Key + " " + kv.Value))}]";
}
