namespace AshCombatCore;

using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Worlds;

/// <summary>Computer-run fighters take the posture their current toil requires. While a fight,
///   combat-idle or watch-wait toil is running and the fighter is in cover, or wants to be low
///   while reloading, holding back wounded or withdrawing, the toil's required posture is set to
///   the fighter's desired one. The original is kept and put back once that no longer applies.</summary>
internal static class NpcPosture
{
    internal static readonly FieldInfo CurrentToil = typeof(Task)
        .GetField("currentToil", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly ConditionalWeakTable<Toil, PostureType> Original = new();
    private static readonly ConditionalWeakTable<Task, object> Held = new();
    internal static long Applied, Restored;
    private static bool _warned;
    internal static long Released;

    /// <summary>Creates a watch task for the agent and remembers it as held, so IsHeld can
    ///   recognise it later.</summary>
    internal static Task HoldTask(Agent a)
    {
        var hold = new TaskWatch(a, new());
        Held.Add(hold, null);
        return hold;
    }

    internal static bool IsHeld(Agent a) => a?.ActiveTask != null && Held.TryGetValue(a.ActiveTask, out _);

    internal static string Describe(Agent a)
    {
        try
        {
            var toil = a.ActiveTask != null && CurrentToil != null
                ? CurrentToil.GetValue(a.ActiveTask) as Toil : null;
            return $"{a.ActiveTask?.GetType().Name ?? "no task"}/{toil?.GetType().Name ?? "-"} " +
                $"wants {toil?.RequiredPosture?.DecName ?? "none"}, " +
                $"desired {a.Combat?.DesiredPosture?.DecName ?? "?"}";
        }
        catch (System.Exception ex) { return "? " + ex.Message; }
    }

    internal static void FrameTick()
    {
        if (CurrentToil == null)
        {
            if (!_warned) { _warned = true; CombatCoreMod.Log("⚠ NPC posture: Task.currentToil not found on this build — NPCs stand"); }
            return;
        }
        try
        {
            var map = World.Active?.ActiveMap;
            if (map == null) return;
            foreach (var a in map.GetSpawnedEntities<Agent>())
            {
                if (a.IsDeadOrDowned || a.Group == null || a.Combat == null || a.Combat.IsDrafted
                    || a.ActiveTask == null) continue;
                if (!(CurrentToil.GetValue(a.ActiveTask) is Toil toil)) continue;
                bool fight = toil is ToilFight
                    || toil is ToilCombatIdle
                    || (toil is ToilWait && (a.ActiveTask is TaskCombatIdle || a.ActiveTask is TaskWatch));
                if (!fight) continue;

                var want = a.Combat.DesiredPosture;
                bool behindCover = SeekCover.IsInCover(a)
                    || (want != PostureTypeOf.Standing
                        && (Ammo.Reloading(a) || Wounded.HoldsBack(a) || Withdrawal.Has(a)));
                if (behindCover && want != null)
                {
                    if (toil.RequiredPosture != want)
                    {
                        if (!Original.TryGetValue(toil, out _)) Original.Add(toil, toil.RequiredPosture);
                        toil.RequiredPosture = want;
                        Applied++;
                    }
                }
                else if (Original.TryGetValue(toil, out var orig))
                {
                    toil.RequiredPosture = orig;
                    Original.Remove(toil);
                    Restored++;
                }
            }
        }
        catch (System.Exception ex) { CombatCoreMod.Log("NPC posture tick failed: " + ex.Message); }
    }
}
