using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ascent;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Engine;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;
using AI = Ascent.AI;

namespace AshCombatCore;

/// <summary>
/// Overwatch. Without it a man watches only when the player orders it, and fires at the nearest
/// target. With it:
///  - a man who waits with his side in contact and no enemy in sight watches, by himself, the
///    spot where the nearest enemy his side knows of was last seen (a drafted colonist through
///    this pass, an NPC through its row, which also holds it there), and the spot follows that
///    enemy when it is seen again elsewhere;
///  - any watcher (the player's or the core's) fires on an enemy moving in the open inside the arc
///    round its watch, the watcher who has watched longest taking each enemy (<see cref="Pick"/>).
/// The arc, the movement and the order are OverwatchRules'; a colonist on the core's own watch
/// wears the core's marker (OverwatchMarker).
/// </summary>
internal static class Overwatch
{
    internal const string Id = "core.overwatch";
    internal static readonly bool Off = File.Exists(Path.Combine(Path.GetTempPath(), "ashcombatcore.nooverwatch"));

    internal static long Set, SetColonists, SetNpcs, Respots, Cleared, Picks, Swaps, Rounds, RoundsOnPick;
    private static readonly Dictionary<string, long> EndWhy = new();
    private static readonly Dictionary<string, long> WhyNot = new();

    private sealed class Watch
    {
        public Vector3I Spot;
        public double Since;
        public bool Ours, Painted;
        public Agent On, Picked;
    }

    // Every man on a watch, the player's or the core's.
    private static readonly Dictionary<Agent, Watch> Watches = new();
    // Where each man was last seen, when, and how fast he went since the sample before.
    private static readonly Dictionary<Agent, (Vector3 at, double t, double mps)> Samples = new();
    // Since when each man's side has had an enemy known near him.
    private static readonly Dictionary<Agent, double> ContactSince = new();
    private static double _lastTick = double.NegativeInfinity;

    private static void Why(string k) => WhyNot[k] = WhyNot.GetValueOrDefault(k) + 1;
    private static void Ended(string k) => EndWhy[k] = EndWhy.GetValueOrDefault(k) + 1;

    /// <summary>Whether the watch this man keeps is the core's own (not the player's).</summary>
    internal static bool IsOurs(Agent a)
    {
        if (Off || a == null || !Watches.TryGetValue(a, out var w) || !w.Ours) return false;
        try { return a.Combat != null && a.Combat.HasOverwatchTarget && a.Combat.OverwatchTarget == w.Spot; }
        catch { return false; }
    }

    private static double PlanarM(Vector3 p, Vector3 q)
    {
        double dx = p.X - q.X, dz = p.Z - q.Z;
        return Math.Sqrt((dx * dx) + (dz * dz));
    }

    private static double Yaw(Vector3 from, Vector3 to) => Math.Atan2(to.Z - from.Z, to.X - from.X);
    private static string Who(Agent a) => a?.ShortNameOrLabel ?? "nobody";
    private static bool IsColonist(Agent a) => a.Group == null;

    private static Weapon Gun(Agent a)
    {
        try
        {
            var w = a.Inventory?.PrimaryWeapon;
            return w?.WeaponDec != null && w.WeaponDec.IsRanged ? w : null;
        }
        catch { return null; }
    }

    private static bool CanHit(Agent a, Agent e, Weapon w)
    {
        if (w == null || e == null) return false;
        Vector3 at = default;
        try { return a.Attack != null && a.Attack.CanAttackTarget(e, ref at, w, true); }
        catch { return false; }
    }

    private static double SpeedOf(Agent e) => e != null && Samples.TryGetValue(e, out var s) ? s.mps : 0;

    /// <summary>Whether this watcher fires on this enemy: it can hit it, the enemy is in the arc
    /// round the watch, moving, and not in cover.</summary>
    private static bool Fires(Agent a, Watch w, Agent e, Weapon gun, TrainingTier tier)
    {
        double spotYaw = Yaw(a.PositionWorld, w.Spot.ToWorldSpace());
        bool inArc = OverwatchRules.InArc(spotYaw, Yaw(a.PositionWorld, e.PositionWorld), tier);
        if (!inArc) return false;   // the dearer checks only for one in the arc
        bool moving = OverwatchRules.Moving(SpeedOf(e));
        bool inCover = moving && SeekCover.IsInCover(e);
        return OverwatchRules.Fires(moving && CanHit(a, e, gun), inArc, moving, inCover);
    }

    /// <summary>
    /// The enemy this watcher turns on, or null to leave the attack as it is: the nearest enemy
    /// it fires on (see Fires) of those it is the first watcher for. A Recruit is left to the
    /// game's nearest.
    /// </summary>
    internal static Agent Pick(Agent a, Weapon w)
    {
        if (Off || a == null || w?.WeaponDec == null || !w.WeaponDec.IsRanged) return null;
        if (!Watches.TryGetValue(a, out var me)) return null;
        try
        {
            if (a.Combat == null || !a.Combat.HasOverwatchTarget) return null;
            var tier = CombatCoreMod.TrainingOf(a).Tier;
            if (!OverwatchRules.Uses(tier)) { Why("a Recruit: the game's nearest"); return null; }
            foreach (var e in Fight.ThreatsNear(a, 8, w.WeaponDec.Range + 1f))
            {
                if (!Fires(a, me, e, w, tier)) continue;
                if (!FirstOn(a, e)) { Why("another watcher was on it first"); continue; }
                Picks++;
                me.Picked = e;
                return e;
            }
            Why("nothing moving in the open in its arc");
            return null;
        }
        catch (Exception e) { CombatCoreMod.Log("overwatch pick failed: " + e.Message); return null; }
    }

    /// <summary>Whether this watcher is the one who takes this enemy: of his side's watchers who
    /// would fire on it, the one who has watched longest.</summary>
    private static bool FirstOn(Agent a, Agent e)
    {
        var who = new List<Agent>();
        var since = new List<double>();
        foreach (var kv in Watches)
        {
            var o = kv.Key;
            if (o == null || o.Faction != a.Faction || o.IsDeadOrDowned) continue;
            if (!ReferenceEquals(o, a))
            {
                var g = Gun(o);
                var t = CombatCoreMod.TrainingOf(o).Tier;
                if (g == null || !OverwatchRules.Uses(t) || !Fires(o, kv.Value, e, g, t)) continue;
            }
            who.Add(o);
            since.Add(kv.Value.Since);
        }
        int first = OverwatchRules.First(since);
        return first < 0 || ReferenceEquals(who[first], a);
    }

    /// <summary>The attack was turned onto the enemy Pick gave.</summary>
    internal static void SwappedTo(Agent a, Agent e)
    {
        if (a == null || e == null) return;
        Swaps++;
        if (Swaps > 30) return;
        double off = double.NaN;
        if (Watches.TryGetValue(a, out var w))
            off = Math.Abs(Math.IEEERemainder(Yaw(a.PositionWorld, e.PositionWorld) - Yaw(a.PositionWorld, w.Spot.ToWorldSpace()), 2 * Math.PI)) * 180 / Math.PI;
        CombatCoreMod.Log($"Overwatch: {Who(a)} ({CombatCoreMod.TrainingOf(a).Tier}, {Game.SideOf(a)}) turns on {Who(e)} — moving in the open at {SpeedOf(e):0.0} m/s, " +
            $"{off:0}° off its watch{(IsOurs(a) ? " (the core's watch)" : " (the player's watch)")}");
    }

    /// <summary>A round fired by a man on a watch.</summary>
    internal static void Launched(Agent shooter)
    {
        if (Off || shooter == null || !Watches.TryGetValue(shooter, out var w)) return;
        Rounds++;
        if (w.Picked != null && ReferenceEquals(Targeting.TargetOf(shooter), w.Picked)) RoundsOnPick++;
    }

    // ----- the core's own watch -------------------------------------------------------------

    /// <summary>
    /// Whether this man may keep the core's watch now, and on what spot; why not otherwise. He
    /// keeps it while his side knows an enemy within his gun's reach (past the first moments of
    /// the contact) and no other duty or order takes him; holds says whether he is also to wait
    /// where he is, watching: idle, and no enemy in sight now.
    /// </summary>
    private static bool Wants(Agent a, double now, out Vector3 spot, out Agent enemy, out bool holds, out string why)
    {
        spot = default; enemy = null; why = null; holds = false;
        if (a == null || a.IsDeadOrDowned || !a.IsSpawned || a.Combat == null || a.Faction == null) { why = "down"; return false; }
        if (IsColonist(a) && !a.Combat.IsDrafted) { why = "not drafted"; return false; }
        if (IsColonist(a) && (a.Combat.AttackTarget != null || CoreTasks.PlayersOrder(a))) { why = "the player's order"; return false; }
        var tier = CombatCoreMod.TrainingOf(a).Tier;
        if (!OverwatchRules.Uses(tier)) { why = "a Recruit"; return false; }
        var w = Gun(a);
        if (w == null) { why = "no gun"; return false; }
        if (Wounded.HoldsBack(a) || a.ActiveTask is TaskFlee) { why = "held back wounded, routing or fleeing"; return false; }
        if (FireDiscipline.Holding(a)) { why = "holding fire (its watch is put away)"; return false; }
        if (Withdrawal.Has(a) || Pursuit.Has(a) || Flanking.Has(a) || Regroup.Has(a) || Search.Has(a) || Escort.Has(a)
            || MeleeBreak.Has(a) || CombatMedic.Has(a) || Drag.Has(a) || CoverDowned.Has(a))
        { why = "on another job"; return false; }
        // The nearest enemy the side knows of, within the gun's reach.
        var fm = World.Active?.FactionManager;
        double reach = w.WeaponDec.Range;
        Agent nearE = null;
        Vector3 nearAt = default;
        double nearM = double.MaxValue;
        foreach (var k in Shelter.LastKnownOf(a.Faction))
        {
            if (k.Item1 == null || k.Item1.IsDeadOrDowned || k.Item1.Faction == null || fm == null
                || !fm.IsRelationshipHostile(a.Faction, k.Item1.Faction)) continue;
            double m = PlanarM(k.Item2, a.PositionWorld);
            if (m <= reach && m < nearM) { nearE = k.Item1; nearAt = k.Item2; nearM = m; }
        }
        if (nearE == null) { ContactSince.Remove(a); why = "no enemy known near"; return false; }
        if (!ContactSince.ContainsKey(a)) ContactSince[a] = now;
        // At the start of a contact the other answers (cover, answering fire) have the grace first.
        bool settled = now - ContactSince[a] >= OverwatchRules.IntoFightGraceS || now < ContactSince[a];
        if (!settled) { why = "contact just began"; return false; }
        var t = a.ActiveTask;
        bool waiting = IsColonist(a)
            ? t == null || t is TaskCombatIdle
            : t == null || t is TaskCombatIdle || t is TaskWatch || NpcPosture.IsHeld(a);
        bool inSight = Fight.SeenNow(a, Fight.ThreatsNear(a, 4, reach));
        holds = OverwatchRules.HoldsNpc(waiting, true, inSight);
        if (!holds) why = !waiting ? "busy" : "an enemy in sight";
        spot = nearAt; enemy = nearE;
        return true;
    }

    /// <summary>
    /// Puts on, moves or takes off the core's watch for this man; true while he keeps it. A watch
    /// is put on only for a man who holds (see Wants); one already on follows its enemy's last
    /// known spot once that is more than RespotTiles off.
    /// </summary>
    private static bool Apply(Agent a, double now, out bool holds)
    {
        bool wants = Wants(a, now, out var spot, out var enemy, out holds, out var why);
        bool ours = IsOurs(a);
        if (!wants)
        {
            if (ours) Clear(a, why);
            else Why((IsColonist(a) ? "C " : "N ") + why);
            return false;
        }
        if (!ours)
        {
            if (a.Combat.HasOverwatchTarget) { Why("on the player's own watch"); return false; }
            if (!holds) { Why((IsColonist(a) ? "C " : "N ") + why); return false; }
        }
        var cell = spot.ToMapSpace();
        if (a.Map == null || !a.Map.PositionInBounds(cell)) { Why("the spot is off the map"); return ours; }
        if (!ours)
        {
            a.Combat.SetOverwatchTarget(cell);
            var w = new Watch { Spot = cell, Since = now, Ours = true, On = enemy };
            Watches[a] = w;
            Set++;
            if (IsColonist(a)) SetColonists++; else SetNpcs++;
            w.Painted = OverwatchMarker.Paint(a, true);
            var tier = CombatCoreMod.TrainingOf(a).Tier;
            if (Set <= 40)
                CombatCoreMod.Log($"Overwatch: {Who(a)} ({tier}, {Game.SideOf(a)}) watches where {Who(enemy)} was last seen, {PlanarM(spot, a.PositionWorld):0} m off — " +
                    $"no enemy in sight; fires on what moves in the open within ±{OverwatchRules.ArcHalfDeg(tier):0}° of it");
            return true;
        }
        var mine = Watches[a];
        if (!mine.Painted) mine.Painted = OverwatchMarker.Paint(a, true);
        double off = Math.Sqrt((cell.X - mine.Spot.X) * (cell.X - mine.Spot.X) + (cell.Z - mine.Spot.Z) * (cell.Z - mine.Spot.Z));
        if (off > OverwatchRules.RespotTiles)
        {
            a.Combat.SetOverwatchTarget(cell);
            mine.Spot = cell;
            mine.On = enemy;
            Respots++;
        }
        return true;
    }

    private static void Clear(Agent a, string why)
    {
        try { if (a.Combat != null && a.Combat.HasOverwatchTarget) a.Combat.ClearOverwatchTarget(); } catch { /* gone */ }
        if (Watches.TryGetValue(a, out var w))
        {
            Watches.Remove(a);
            if (w.Painted) OverwatchMarker.Paint(a, false);
        }
        Cleared++;
        Ended(why ?? "?");
    }

    /// <summary>The NPC row: an NPC that should watch takes the core's watch and holds where it is.</summary>
    internal static object Decide(object pawn)
    {
        if (Off || pawn is not Agent a || a.Group == null) return null;
        try
        {
            if (!Apply(a, Game.Now() / 100.0, out bool holds) || !holds) return null;
            if (NpcPosture.IsHeld(a)) return a.ActiveTask;
            return NpcPosture.HoldTask(a);
        }
        catch (Exception e) { CombatCoreMod.Log("overwatch decide failed: " + e.Message); return null; }
    }

    // ----- the pass -------------------------------------------------------------------------

    internal static void FrameTick()
    {
        if (Off) return;
        try
        {
            var map = World.Active?.ActiveMap;
            if (map == null) return;
            double now = Game.Now() / 100.0;
            if (now - _lastTick < 0.25 && now >= _lastTick) return;
            _lastTick = now;
            var all = map.GetSpawnedEntities<Agent>().ToList();
            foreach (var a in all) Note(a, now);
            foreach (var a in all)
            {
                if (a.IsDeadOrDowned || a.Combat == null) continue;
                if (IsColonist(a))
                {
                    // A drafted colonist takes or drops the core's watch here: he has no row.
                    if (a.Combat.IsDrafted || IsOurs(a)) Apply(a, now, out _);
                }
                else if (IsOurs(a) && !Apply(a, now, out _) && NpcPosture.IsHeld(a))
                {
                    // Its watch is over: the NPC is asked again what to do.
                    try { a.RefreshActiveTask(); } catch { /* left to itself */ }
                }
            }
            if (Samples.Count > 500)
                foreach (var k in Samples.Where(kv => now - kv.Value.t > 5 || now < kv.Value.t).Select(kv => kv.Key).ToList())
                    Samples.Remove(k);
            if (ContactSince.Count > 300) ContactSince.Clear();
        }
        catch (Exception e) { CombatCoreMod.Log("overwatch tick failed: " + e.Message); }
    }

    /// <summary>Samples a man's speed, and notes whether he is on a watch and whose.</summary>
    private static void Note(Agent a, double now)
    {
        var p = a.PositionWorld;
        if (Samples.TryGetValue(a, out var s) && now > s.t) Samples[a] = (p, now, PlanarM(p, s.at) / (now - s.t));
        else if (!Samples.ContainsKey(a) || now < s.t) Samples[a] = (p, now, 0);

        bool has = false;
        Vector3I cell = default;
        try
        {
            if (!a.IsDeadOrDowned && a.Combat != null && a.Combat.HasOverwatchTarget) { has = true; cell = a.Combat.OverwatchTarget; }
        }
        catch { has = false; }
        Watches.TryGetValue(a, out var w);
        if (has)
        {
            if (w == null) Watches[a] = new Watch { Spot = cell, Since = now };
            else if (w.Spot != cell)
            {
                // The player set a watch of his own over the core's.
                if (w.Ours) { w.Ours = false; Ended("the player set its own watch"); if (w.Painted) OverwatchMarker.Paint(a, false); w.Painted = false; }
                w.Spot = cell; w.Since = now; w.On = null; w.Picked = null;
            }
        }
        else if (w != null)
        {
            Watches.Remove(a);
            if (w.Painted) OverwatchMarker.Paint(a, false);
            if (w.Ours) Ended(a.IsDeadOrDowned ? "went down" : "its watch was put away");
        }
    }

    internal static string Report() =>
        $"overwatch{(Off ? " (OFF)" : "")}: on a watch now {Watches.Count} (the core's {Watches.Count(kv => kv.Value.Ours)}) core watches set {Set} (colonists {SetColonists}, NPCs {SetNpcs}) re-spotted {Respots} taken off {Cleared} " +
        $"ended [{string.Join(", ", EndWhy.Select(kv => kv.Key + " " + kv.Value))}] picks {Picks} turned {Swaps} rounds on a watch {Rounds} (at the pick {RoundsOnPick}) markers painted {OverwatchMarker.Painted} restored {OverwatchMarker.Restored} " +
        $"[not: {string.Join(", ", WhyNot.OrderByDescending(kv => kv.Value).Take(10).Select(kv => kv.Key + " " + kv.Value))}]";
}
