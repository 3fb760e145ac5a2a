using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;

namespace AshCombatCore;

/// <summary>
/// Peek: a fighter down behind his cover rises to the lowest posture that gives him a line to a
/// threat (or, when no rise does, leans out to the side), fires the rounds his training allows
/// within the exposure cap, and drops back to the posture the cover hides. A friend stepping into
/// the line, a round landing near him, his target going down or his gun running dry bring him down
/// early. Runs every frame after NearMiss.Scan, so a near miss this frame is already known.
/// </summary>
internal static class Peek
{
    /// The longest a man stays up, and the cap his rounds are planned within.
    internal const double UpCapS = 3.0;
    /// Time allowed on top of the cap to change posture.
    internal const double RiseS = 1.0;
    /// Down at least this long between two peeks.
    internal const double DownS = 1.5;
    /// How far to the side he leans out when rising over the cover gives no line.
    internal const double LeanM = 0.5;
    /// Rises are looked for at most this often; the men up are followed every frame.
    internal const double ScanS = 0.25;
    private const long LogFirst = 150;

    internal static long Rises, Leans, ShotsFired, Aborted, LaneDrops;

    private sealed class Up
    {
        public Agent Target;
        public PostureType Down, Posture;
        public int Want, Fired, AmmoAt;
        public double Since;
        public Vector3 Home;
        public bool Lean, Started, Attacking;
    }

    private static readonly Dictionary<Agent, Up> Ups = new Dictionary<Agent, Up>();
    private static readonly Dictionary<Agent, double> DownAt = new Dictionary<Agent, double>();
    private static readonly Dictionary<string, long> WhyNot = new Dictionary<string, long>();
    private static double _lastScan = double.NegativeInfinity;

    private static void Why(string k) => WhyNot[k] = WhyNot.GetValueOrDefault(k) + 1;

    private static string Who(Agent a) => a.Group == null ? a.ShortNameOrLabel : $"{a.ShortNameOrLabel} ({Game.SideOf(a)})";

    internal static bool IsUp(Agent a) => a != null && Ups.ContainsKey(a);

    internal static string WhyReport() => WhyNot.Count == 0 ? "never asked"
        : string.Join(", ", WhyNot.OrderByDescending(kv => kv.Value).Take(10).Select(kv => kv.Key + " " + kv.Value));

    private static Weapon Gun(Agent a) { try { return a.Inventory?.PrimaryWeapon; } catch { return null; } }

    // ----- the pass --------------------------------------------------------------------------

    internal static void FrameTick()
    {
        try
        {
            var map = World.Active?.ActiveMap;
            if (map == null) return;
            double now = Game.Now() / 100.0;
            foreach (var kv in Ups.ToList()) Step(kv.Key, kv.Value, now);
            if (now - _lastScan < ScanS && now >= _lastScan) return;
            _lastScan = now;
            foreach (var a in map.GetSpawnedEntities<Agent>())
            {
                if (a.IsDeadOrDowned || a.Combat == null || Ups.ContainsKey(a)) continue;
                if (!SeekCover.IsBehindCover(a)) continue;
                var why = TryRise(a, now);
                if (why != null) Why(why);
            }
        }
        catch (Exception e) { CombatCoreMod.Log("peek tick failed: " + e.Message); }
    }

    /// <summary>Why a man behind cover does not come up now, or null when he does.</summary>
    private static string TryRise(Agent a, double now)
    {
        if (DownAt.TryGetValue(a, out var down) && now - down < DownS && now >= down) return "just dropped back";
        if (Wounded.HoldsBack(a)) return "held back wounded";
        if (FireDiscipline.Holding(a)) return "holding fire";
        if (Fight.LevelOf(a) == SuppressionLevel.Pinned) return "pinned";
        var w = Gun(a);
        if (w == null || !w.WeaponDec.IsRanged || a.Attack == null) return "no gun";
        if (w.RequiresReload || Ammo.Reloading(a)) return "reloading";
        if (Ammo.IsDry(a)) return "out of rounds";
        if (a.Attack.IsAttacking && !a.Attack.IsFinished) return "already firing";
        if (FireLanes.IsHolding(a, now)) return "holding for a friend in the line";
        if (a.ActiveTask != null && !a.ActiveTask.AllowRangedAttacks) return "its task refuses ranged fire";
        var threats = Fight.ThreatsNear(a, 3, w.WeaponDec.Range);
        if (a.Combat.AttackTarget is Agent ordered && threats.Contains(ordered))
        { threats.Remove(ordered); threats.Insert(0, ordered); }
        if (threats.Count == 0) return "no threat in range";

        var from = a.Combat.DesiredPosture ?? a.Posture?.GetCurrentPosture() ?? PostureTypeOf.Crouching;
        var rises = Above(from);
        Agent target = null;
        PostureType posture = null;
        Vector3? side = null;
        bool lean = false, blocked = false;
        // Over the cover: the lowest posture that gives a line to a threat whose line is clear.
        foreach (var p in rises)
        {
            foreach (var t in threats)
            {
                if (!Fight.SeenAt(a, new List<Agent> { t }, a.PositionWorld, p)) continue;
                if (FireLanes.LaneBlocked(a, a.PositionWorld, t)) { blocked = true; continue; }
                target = t; posture = p; break;
            }
            if (target != null) break;
        }
        // Around it: a lean to either side, in the posture he holds or higher.
        if (target == null)
            foreach (var p in new[] { from }.Concat(rises))
            {
                foreach (var t in threats)
                {
                    side = LeanLine(a, t, p, LeanM);
                    if (side == null) continue;
                    if (FireLanes.LaneBlocked(a, side.Value, t)) { blocked = true; continue; }
                    target = t; posture = p; lean = true; break;
                }
                if (target != null) break;
            }
        if (target == null) return blocked ? "a friend in the line" : "no line to a threat";

        var tier = CombatCoreMod.TrainingOf(a).Tier;
        var ranged = w.WeaponDec.RangedAttack;
        double first = ranged != null ? ranged.CycleTime : 1.0;
        double next = ranged == null ? 1.0 : ranged.BurstCount > 1 ? ranged.DelayBetweenShots : ranged.CycleTime;
        var up = new Up
        {
            Target = target, Down = from, Posture = posture, Since = now, Lean = lean, Home = a.PositionWorld,
            Want = Math.Max(1, PeekRounds.Want(tier, first, next, UpCapS)),
            AmmoAt = w.UsesAmmo ? w.CurrentAmmo : 0,
        };
        Ups[a] = up;
        if (posture != from) a.Combat.DesiredPosture = posture;
        if (lean) a.MoveTo(side.Value);
        Rises++;
        if (lean) Leans++;
        if (Rises <= LogFirst)
            CombatCoreMod.Log($"Peek: {Who(a)} ({tier}) {(lean ? "leans out" : "rises")} from {from.DecName} to {posture.DecName} to fire {up.Want} round(s) at {target.ShortNameOrLabel}, {Math.Sqrt(a.PositionWorld.DistanceSquaredTo(target.PositionWorld)):0} m");
        return null;
    }

    /// <summary>The postures above this one, lowest first.</summary>
    private static List<PostureType> Above(PostureType p)
    {
        if (p == PostureTypeOf.Prone) return new List<PostureType> { PostureTypeOf.Crouching, PostureTypeOf.Standing };
        if (p == PostureTypeOf.Crouching) return new List<PostureType> { PostureTypeOf.Standing };
        return new List<PostureType>();
    }

    /// <summary>Sideways to the line to the threat, m to either side: the point that sees it, or null.</summary>
    private static Vector3? LeanLine(Agent a, Agent t, PostureType posture, double m)
    {
        var here = a.PositionWorld;
        foreach (var side in new[] { -1.0, 1.0 })
            if (Aside(here, t.PositionWorld, side * m) is var at && Fight.SeenAt(a, new List<Agent> { t }, at, posture)) return at;
        return null;
    }

    private static Vector3 Aside(Vector3 here, Vector3 toward, double m)
    {
        var d = toward - here;
        d.Y = 0;
        if (d.LengthSquared() < 1e-4f) return here;
        d = d.Normalized();
        return new Vector3(here.X - d.Z * (float)m, here.Y, here.Z + d.X * (float)m);
    }

    /// <summary>One frame of a man who is up: count his rounds, fire when he is up, drop back when
    /// he has fired them or something brings him down early.</summary>
    private static void Step(Agent a, Up up, double now)
    {
        if (a == null || a.IsDeadOrDowned || !a.IsSpawned || a.Combat == null || a.Attack == null)
        {
            Ups.Remove(a);
            return;
        }
        var w = Gun(a);
        bool attacking = a.Attack.IsAttacking && !a.Attack.IsFinished;
        if (w != null && w.UsesAmmo)
        {
            int cur = w.CurrentAmmo;
            if (cur < up.AmmoAt) { up.Fired += up.AmmoAt - cur; ShotsFired += up.AmmoAt - cur; }
            up.AmmoAt = cur;
        }
        else if (up.Attacking && !attacking) { up.Fired++; ShotsFired++; }
        up.Attacking = attacking;
        if (up.Fired >= up.Want) { Drop(a, up, now, null); return; }

        string early = null;
        var t = up.Target;
        if (t == null || t.IsDeadOrDowned || !t.IsSpawned) early = "its target is down";
        else if (!SeekCover.IsInCover(a)) early = "it left its cover";
        else if (Wounded.HoldsBack(a)) early = "held back wounded";
        else if (Fight.LevelOf(a) == SuppressionLevel.Pinned) early = "pinned";
        else if (Fight.LastUnderFire.TryGetValue(a, out var shotAt) && shotAt > up.Since) early = "a round landed near it";
        else if (w == null || w.RequiresReload || Ammo.Reloading(a) || (w.UsesAmmo && w.CurrentAmmo <= 0)) early = "its magazine is empty";
        else if (FireLanes.IsHolding(a, now) || FireLanes.LaneBlocked(a, a.PositionWorld, t)) { early = "a friend stepped into its line"; LaneDrops++; }
        else if (now - up.Since > UpCapS + RiseS) early = $"up {UpCapS + RiseS:0.#}s without its rounds";
        if (early != null) { Drop(a, up, now, early); return; }

        if (attacking) { up.Started = true; return; }
        // Up yet? Then the next round goes at his target.
        try { if (a.Posture != null && (a.Posture.IsChangingPosture || a.Posture.GetCurrentPosture() != up.Posture)) return; } catch { return; }
        if (!a.Attack.CanAttackTarget(t, out _, w, forceLoS: true)) return;
        bool allow = a.ActiveTask == null || a.ActiveTask.AllowRangedAttacks;
        a.Attack.TryStartAttack(t, w, allowRangedAttacks: allow);
        Targeting.MarkOurs(a, t);
        up.Started = true;
        up.Attacking = a.Attack.IsAttacking && !a.Attack.IsFinished;
    }

    private static void Drop(Agent a, Up up, double now, string early)
    {
        Ups.Remove(a);
        DownAt[a] = now;
        try
        {
            if (a.Attack != null && a.Attack.IsAttacking && !a.Attack.IsFinished) a.Attack.AbortAttack();
            if (a.Combat.DesiredPosture == up.Posture && up.Posture != up.Down) a.Combat.DesiredPosture = up.Down;
            if (up.Lean && SeekCover.IsInCover(a)) a.MoveTo(up.Home);
        }
        catch { /* he is down as far as we are concerned */ }
        if (early == null) return;
        Aborted++;
        if (Aborted <= LogFirst)
            CombatCoreMod.Log($"Peek: {Who(a)} drops back early — {early}; {up.Fired} of {up.Want} round(s) fired in {now - up.Since:0.0}s");
    }

    // ----- for the surface -------------------------------------------------------------------

    private static string Lines(Agent a, Agent t, Vector3 at)
    {
        var one = new List<Agent> { t };
        string Mark(PostureType p) { try { return Fight.SeenAt(a, one, at, p) ? "+" : "-"; } catch { return "?"; } }
        return $"P{Mark(PostureTypeOf.Prone)} C{Mark(PostureTypeOf.Crouching)} S{Mark(PostureTypeOf.Standing)}";
    }

    /// <summary>Where he stands and what the threats near him see of him there, posture by posture
    /// (+ seen, - hidden).</summary>
    internal static string Spot(Agent a)
    {
        if (a == null) return "nobody";
        try
        {
            var here = a.PositionWorld;
            var state = SeekCover.IsBehindCover(a) ? "behind cover" : SeekCover.IsInCover(a) ? "in cover, not hidden" : "not in cover";
            string upNow = Ups.TryGetValue(a, out var up)
                ? $", up{(up.Lean ? " leaning" : "")} {up.Posture.DecName} at {up.Target?.ShortNameOrLabel}, {up.Fired}/{up.Want} round(s)" : "";
            var threats = Fight.ThreatsNear(a, 3, SeekCover.ThreatM);
            var seen = threats.Count == 0 ? "no threat within " + SeekCover.ThreatM + " m"
                : string.Join("; ", threats.Select(t => $"{t.ShortNameOrLabel} {Math.Sqrt(here.DistanceSquaredTo(t.PositionWorld)):0} m: {Lines(a, t, here)}"));
            return $"{Who(a)} tile {here.ToMapSpace()}, posture {a.Posture?.GetCurrentPosture()?.DecName ?? "?"} (wants {a.Combat?.DesiredPosture?.DecName ?? "?"}), {state}{upNow} — {seen}";
        }
        catch (Exception e) { return "spot failed: " + e.Message; }
    }

    /// <summary>The lines a lean of m metres to either side of the line to each threat would give,
    /// beside the line from where he stands, posture by posture (+ seen, - hidden).</summary>
    internal static string LeanSurvey(Agent a, float m)
    {
        if (a == null) return "nobody";
        try
        {
            var here = a.PositionWorld;
            var threats = Fight.ThreatsNear(a, 3, SeekCover.ThreatM);
            if (threats.Count == 0) return $"lean survey at {m:0.0} m: no threat within {SeekCover.ThreatM} m";
            return $"lean survey at {m:0.0} m (Peek leans {LeanM:0.0} m): " + string.Join("; ", threats.Select(t =>
                $"{t.ShortNameOrLabel} {Math.Sqrt(here.DistanceSquaredTo(t.PositionWorld)):0} m: here {Lines(a, t, here)} | left {Lines(a, t, Aside(here, t.PositionWorld, -m))} | right {Lines(a, t, Aside(here, t.PositionWorld, m))}"));
        }
        catch (Exception e) { return "lean survey failed: " + e.Message; }
    }
}
