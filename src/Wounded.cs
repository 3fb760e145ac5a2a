using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;
using Task = Ascent.AI.Task;

namespace AshCombatCore;

/// <summary>Wounded fall back, rout, rally.
///
/// A man badly hurt in a fight (WoundedRules.For: at or below his tier's threshold, in a fight,
/// and hurt further since he last responded) takes his nerve to a morale check: held, he falls
/// back to the best retreat cell about him (WoundedRules.Score: ground gained from the enemy,
/// behind the line, hidden) and stays down there; broken, he routs, running from the enemy. A
/// rout is also what a losing melee (MeleeBreak) or a recruit shot at by someone unseen
/// (AnswerFire) ends in, through RoutFrom; and a man the game's Fleeing or a panic mind state has
/// broken is adopted by the same watch (Rally.Adopt).
///
/// A routing man comes back when an unbroken officer who has stood by him long enough pulls him
/// round (WoundedRules.TriesRally, RallyChance), or when he comes round alone out of danger
/// (Rally.ComesRoundAlone); Rally.AfterRally then sends him back, or keeps him back when too
/// hurt. Every rally is told to the OnRally listeners: the man, the officer (null when he came
/// round alone), and how many seconds he was broken.
///
/// A fall back ends when health recovers above WoundedRules.RecoverAbove, when the fight about
/// him is over, when a colonist is undrafted, or on the player's own order.
///
///  - ashcombatcore.nowounded in the temp folder turns it off.
/// </summary>
internal static class Wounded
{
    internal const string Id = "core.wounded_fall_back";
    /// How far about him a retreat cell is looked for, in tiles.
    private const int ScanTiles = 10;
    /// A fight this near (or being shot at) is the fight he is in.
    private const double FightM = Fight.NpcFightM;
    /// No enemy this near and not shot at lately: the fight about him is over.
    private const double OverM = 80.0;
    /// The most times a routing man runs again from an enemy still at his heels.
    private const int MaxRuns = 4;

    internal static readonly bool Off = File.Exists(Path.Combine(Path.GetTempPath(), "ashcombatcore.nowounded"));

    internal static long FellBack, ToCover, GotDown, Routed, BrokeHurt, Adopted, RallyTries, RallyFailed,
        RalliedByOfficer, CameRound, StateHeld, Released, Ended;

    /// <summary>Told of every rally: the man, the officer who rallied him (null when he came round
    /// alone), and how many seconds he was broken.</summary>
    internal static readonly List<Action<object, object, double>> RallyListeners = new List<Action<object, object, double>>();

    private static readonly Dictionary<string, long> WhyNot = new Dictionary<string, long>();
    private static readonly Dictionary<string, long> EndWhy = new Dictionary<string, long>();
    /// Who is held back, and how.
    private static readonly Dictionary<Agent, Hold> Held = new Dictionary<Agent, Hold>();
    /// His health when he last responded to his wounds; dropped once he recovers above RecoverAbove.
    private static readonly Dictionary<Agent, double> LastAct = new Dictionary<Agent, double>();
    private static readonly Random Roll = new Random();
    private static double _lastTick = double.NegativeInfinity;

    private sealed class Hold
    {
        public bool Rout;
        /// Broken by a mind state (the game's Fleeing, a panic): that state drives him, not us.
        public bool Adopted;
        public Agent From;
        public string Why;
        public double Since;
        public Task Move;
        public double MoveAt;
        public Task Stay;
        public PostureType Posture;
        public int Runs;
        public Agent Officer;
        public double NearSince = double.NaN;
        public double LastTry = double.NaN;
    }

    private static void Why(string k) => WhyNot[k] = WhyNot.GetValueOrDefault(k) + 1;

    private static double Clock => Game.Now() / 100.0;

    private static string Who(Agent a) => a == null ? "nobody"
        : a.Group == null ? a.ShortNameOrLabel : $"{a.ShortNameOrLabel} ({Game.SideOf(a)})";

    private static double PlanarM(Vector3 p, Vector3 q)
    {
        double dx = p.X - q.X, dz = p.Z - q.Z;
        return Math.Sqrt(dx * dx + dz * dz);
    }

    private static Vector3 Snap(Vector3 w) => w.ToMapSpace().ToWorldSpace();

    /// <summary>Held back: falling back wounded, staying down, or routing.</summary>
    internal static bool HoldsBack(Agent a) => !Off && a != null && Held.ContainsKey(a);

    /// <summary>Broken and running, or broken by a mind state, until rallied.</summary>
    internal static bool IsRouting(Agent a) => !Off && a != null && Held.TryGetValue(a, out var h) && h.Rout;

    /// <summary>Health as a fraction, 0..1; NaN when it cannot be read.</summary>
    internal static double HealthOf(Agent a)
    {
        try
        {
            if (a?.Health == null) return double.NaN;
            double h = a.Health.HealthRatio;
            return double.IsNaN(h) ? double.NaN : Math.Max(0.0, Math.Min(1.0, h));
        }
        catch { return double.NaN; }
    }

    /// <summary>The mind state's name, for Rally: a panic is told by its name.</summary>
    private static string MindStateOf(Agent a)
    {
        try { return a?.Mental != null && a.Mental.InMentalState ? a.Mental.State?.DecName : null; }
        catch { return null; }
    }

    // ------------------------------------------------------------------ rout

    /// <summary>A broken man runs from <paramref name="from"/>: the task that takes him
    /// WoundedRules.RoutFleeTiles away, or null when he has nowhere to run. From here he is held
    /// as routing until rallied. The caller has already taken his nerve.</summary>
    internal static Task RoutFrom(Agent a, Agent from, string why)
    {
        if (Off || a == null || from == null || a.IsDeadOrDowned || a.Combat == null) return null;
        try
        {
            var now = Clock;
            var run = RunFrom(a, from.PositionWorld, WoundedRules.RoutFleeTiles);
            if (run == null) { Why("rout: nowhere to run"); return null; }
            var tier = CombatCoreMod.TrainingOf(a).Tier;
            var hp = HealthOf(a);
            if (!Held.TryGetValue(a, out var h) || !h.Rout)
            {
                Held[a] = h = new Hold { Rout = true, Since = now };
                Routed++;
                Rally.NoteBreak(a, tier);
            }
            h.Adopted = false;
            h.From = from;
            h.Why = why;
            h.Move = run;
            h.MoveAt = now;
            h.Stay = null;
            h.Posture = PostureTypeOf.Prone;
            if (!double.IsNaN(hp)) LastAct[a] = hp;
            a.Combat.DesiredPosture = PostureTypeOf.Standing;
            try { a.Attack?.AbortAttack(); } catch { }
            if (Routed <= 60)
                CombatCoreMod.Log($"Rout: {Who(a)} ({tier}) breaks and runs from {Who(from)} — {why}; " +
                    $"{PlanarM(a.PositionWorld, from.PositionWorld):0} m off it, health {(double.IsNaN(hp) ? "?" : hp.ToString("P0"))}");
            return run;
        }
        catch (Exception e) { CombatCoreMod.Log("rout failed: " + e.Message); return null; }
    }

    /// <summary>A move straight away from a point, or as near straight as the ground allows,
    /// shortened until he can make it.</summary>
    private static Task RunFrom(Agent a, Vector3 from, double far)
    {
        var me = a.PositionWorld;
        double dx = me.X - from.X, dz = me.Z - from.Z;
        double d = Math.Sqrt(dx * dx + dz * dz);
        if (d < 0.1) { dx = 1; dz = 0; d = 1; }
        double bearing = Math.Atan2(dz / d, dx / d);
        foreach (double f in new[] { 1.0, 0.66, 0.4 })
            foreach (double turn in new[] { 0.0, 30.0, -30.0, 60.0, -60.0, 90.0, -90.0 })
            {
                double h = bearing + turn * Math.PI / 180.0;
                var dest = Snap(new Vector3(me.X + (float)(Math.Cos(h) * far * f), me.Y, me.Z + (float)(Math.Sin(h) * far * f)));
                if (PlanarM(dest, me) < 2) continue;
                var move = new TaskMove(a, dest, false, false);
                if (move.CanComplete()) return move;
            }
        return null;
    }

    // ---------------------------------------------------------------- decide

    internal static object Decide(object pawn) => DecideFor(pawn, false);

    internal static object DecideNpc(object pawn) => DecideFor(pawn, true);

    private static object DecideFor(object pawn, bool npc)
    {
        if (Off || !(pawn is Agent a) || a.Combat == null || a.IsDeadOrDowned) return null;
        if (npc ? a.Group == null : !a.Combat.IsDrafted || a.Group != null) return null;
        try
        {
            var now = Clock;
            if (Held.TryGetValue(a, out var held)) return Continue(a, held, npc, now);

            var hp = HealthOf(a);
            if (double.IsNaN(hp)) { Why("health unreadable"); return null; }
            var training = CombatCoreMod.TrainingOf(a);
            if (hp > WoundedRules.ThresholdFor(training.Tier)) { Why("not badly hurt"); return null; }
            var threats = Fight.ThreatsNear(a, 3, FightM);
            bool inFight = threats.Count > 0 || Fight.RecentlyUnderFire(a);
            double last = LastAct.TryGetValue(a, out var l) ? l : double.NaN;
            if (WoundedRules.For(training.Tier, hp, inFight, last) == WoundedRules.Response.None)
            { Why(inFight ? "responded already, no further drop" : "not in a fight"); return null; }
            if (!npc && CoreTasks.PlayersOrder(a)) { Why("the player's order"); return null; }

            var broke = Morale.Breaks(a, MoraleRules.BadlyHurt, "badly hurt", out var note);
            var response = WoundedRules.For(training.Tier, hp, inFight, last, broke);
            if (threats.Count == 0) threats = Fight.ThreatsNear(a, 3, OverM); // shot at from further off
            if (response == WoundedRules.Response.Rout && threats.Count > 0)
            {
                var rout = RoutFrom(a, threats[0], $"badly hurt ({hp:P0}) — {note}");
                if (rout != null) { BrokeHurt++; return rout; }
            }
            return FallBack(a, npc, threats, hp, training.Tier, note, now);
        }
        catch (Exception e) { CombatCoreMod.Log("wounded decide failed: " + e.Message); return null; }
    }

    private static bool Ours(Agent a, Hold h) =>
        a.ActiveTask != null && (a.ActiveTask == h.Move || a.ActiveTask == h.Stay);

    /// <summary>The task of a man already held back: his run or his move back while it lasts,
    /// then staying down where it took him.</summary>
    private static object Continue(Agent a, Hold h, bool npc, double now)
    {
        // A mind state runs him; the watch only waits for it to end, or for a rally.
        if (h.Adopted) return null;
        if (!npc && (a.Combat.AttackTarget != null || CoreTasks.PlayersOrder(a) && !Ours(a, h))) { End(a, h, "the player's order", false); return null; }
        if (h.Move != null && a.ActiveTask == h.Move && now - h.MoveAt < 30 && now >= h.MoveAt) return h.Move;
        if (h.Move != null && a.ActiveTask != h.Move)
        {
            h.Move = null;
            if (h.Rout)
            {
                // Still at his heels: he runs again.
                var near = Fight.ThreatsNear(a, 1, WoundedRules.RallyM).FirstOrDefault();
                if (near != null && h.Runs < MaxRuns)
                {
                    var again = RunFrom(a, near.PositionWorld, WoundedRules.RoutFleeTiles);
                    if (again != null)
                    {
                        h.Runs++;
                        h.From = near;
                        h.Move = again;
                        h.MoveAt = now;
                        a.Combat.DesiredPosture = PostureTypeOf.Standing;
                        return again;
                    }
                }
            }
        }
        if (h.Stay != null && a.ActiveTask == h.Stay) return h.Stay;
        a.Combat.DesiredPosture = h.Posture ?? PostureTypeOf.Prone;
        h.Stay = npc ? NpcPosture.HoldTask(a) : new TaskCombatIdle(a);
        return h.Stay;
    }

    /// <summary>Back to the best retreat cell about him, or straight back, or down where he is.</summary>
    private static Task FallBack(Agent a, bool npc, List<Agent> threats, double hp, TrainingTier tier, string note, double now)
    {
        var h = new Hold { Since = now, Why = $"badly hurt ({hp:P0})", From = threats.FirstOrDefault(), Posture = PostureTypeOf.Prone };
        string where = "no enemy to fall back from: gets down where it is";
        Task move = threats.Count == 0 ? null : Retreat(a, threats, h, out where);
        FellBack++;
        Held[a] = h;
        LastAct[a] = hp;
        try { a.Attack?.AbortAttack(); } catch { }
        if (FellBack <= 80)
            CombatCoreMod.Log($"Wounded: {Who(a)} ({tier}) badly hurt, {hp:P0} health — {note ?? "held"}; {where}");
        if (move != null)
        {
            h.Move = move;
            h.MoveAt = now;
            a.Combat.DesiredPosture = PostureTypeOf.Standing;
            return move;
        }
        GotDown++;
        a.Combat.DesiredPosture = h.Posture;
        h.Stay = npc ? NpcPosture.HoldTask(a) : new TaskCombatIdle(a);
        return h.Stay;
    }

    /// <summary>The move to the best-scoring retreat cell he can reach (WoundedRules.Score), else
    /// straight back from the enemy when that gains enough; null when neither.</summary>
    private static Task Retreat(Agent a, List<Agent> threats, Hold h, out string where)
    {
        var me = a.PositionWorld;
        var foe = threats.Aggregate(Vector3.Zero, (s, e) => s + e.PositionWorld) / threats.Count;
        double here = PlanarM(me, foe);
        // How far off the enemy each friend still in it stands: a cell further off than one of
        // them is behind the line.
        var friends = a.Map.GetSpawnedEntities<Agent>()
            .Where(f => f != a && !f.IsDeadOrDowned && f.Faction == a.Faction && !HoldsBack(f)
                && PlanarM(f.PositionWorld, me) <= 30)
            .Select(f => PlanarM(f.PositionWorld, foe)).ToList();
        bool Behind(Vector3 at) => friends.Any(f => f < PlanarM(at, foe) - 1);

        var scored = new List<(Vector3 at, double score, bool crouched)>();
        foreach (var c in Fight.CoverCandidatesNear(a, threats, ScanTiles))
        {
            var at = Fight.Vec(c.At);
            double s = WoundedRules.Score(PlanarM(at, foe) - here, Behind(at), c.HiddenCrouched, c.HiddenProne, PlanarM(at, me));
            if (!double.IsNaN(s)) scored.Add((at, s, c.HiddenCrouched));
        }
        foreach (var c in scored.OrderByDescending(c => c.score).Take(6))
        {
            var t = new TaskMove(a, c.at, false, false);
            if (!t.CanComplete()) continue;
            h.Posture = c.crouched ? PostureTypeOf.Crouching : PostureTypeOf.Prone;
            ToCover++;
            where = $"back {PlanarM(c.at, me):0} m to cover{(Behind(c.at) ? " behind the line" : "")}, " +
                $"{PlanarM(c.at, foe) - here:0} m further from the enemy, hidden {(c.crouched ? "crouched" : "prone")}";
            return t;
        }
        // No cell hides him: straight back, if that gains enough.
        var away = WithdrawalRules.AwayFrom(Fight.PosOf(a), new Pos(foe.X, foe.Y, foe.Z), WoundedRules.FallBackTiles);
        if (!double.IsNaN(away.X))
        {
            var at = Snap(Fight.Vec(away));
            if (!double.IsNaN(WoundedRules.Score(PlanarM(at, foe) - here, Behind(at), false, false, PlanarM(at, me))))
            {
                var t = new TaskMove(a, at, false, false);
                if (t.CanComplete())
                {
                    where = $"no cover about: straight back {PlanarM(at, me):0} m from the enemy";
                    return t;
                }
            }
        }
        where = "no way back: gets down where it is";
        return null;
    }

    // ----------------------------------------------------------------- watch

    internal static void FrameTick()
    {
        if (Off) return;
        try
        {
            var map = World.Active?.ActiveMap;
            if (map == null) return;
            var now = Clock;
            if (now - _lastTick < 0.25 && now >= _lastTick) return;
            _lastTick = now;
            Rally.SeeDrafted(map, now);
            Rally.Adopt(map, now, x => Held.ContainsKey(x), Adopt, MindStateOf);
            foreach (var kv in Held.ToList()) Watch(kv.Key, kv.Value, now);
            // Recovered above RecoverAbove: the next wound is answered afresh.
            foreach (var a in LastAct.Keys.ToList())
            {
                var hp = HealthOf(a);
                if (a == null || !a.IsSpawned || hp > WoundedRules.RecoverAbove) LastAct.Remove(a);
            }
        }
        catch (Exception e) { CombatCoreMod.Log("wounded tick failed: " + e.Message); }
    }

    /// <summary>A man broken by a mind state, with a threat near: the rally watch takes him.</summary>
    private static void Adopt(Agent a, Agent threat, bool panic, string why)
    {
        var now = Clock;
        Held[a] = new Hold { Rout = true, Adopted = true, From = threat, Since = now, Why = why, Posture = PostureTypeOf.Prone };
        Adopted++;
        var tier = CombatCoreMod.TrainingOf(a).Tier;
        Rally.NoteBreak(a, tier);
        if (Adopted <= 60)
            CombatCoreMod.Log($"Rout: {Who(a)} ({tier}) is broken — {why}{(panic ? " (a panic)" : "")}; {Who(threat)} {PlanarM(a.PositionWorld, threat.PositionWorld):0} m off. The rally watch has it");
    }

    private static void Watch(Agent a, Hold h, double now)
    {
        if (a == null || !a.IsSpawned || a.IsDeadOrDowned) { End(a, h, "down or gone", false); return; }
        if (Surrender.Out(a)) { Held.Remove(a); return; }
        if (h.Rout)
        {
            double panic = now - h.Since;
            if (h.Adopted && !Rally.Broken(a, MindStateOf))
            {
                ComeRound(a, h, null, "its break is over (" + h.Why + ")", panic);
                return;
            }
            if (TryOfficer(a, h, now, panic)) return;
            if (Rally.ComesRoundAlone(a, now, panic, out var alone)) ComeRound(a, h, null, alone, panic);
            return;
        }
        var hp = HealthOf(a);
        if (!double.IsNaN(hp) && hp > WoundedRules.RecoverAbove) { End(a, h, $"recovered ({hp:P0})", true); return; }
        if (a.Group == null && !a.Combat.IsDrafted) { End(a, h, "undrafted", false); return; }
        if (a.Group == null && (a.Combat.AttackTarget != null || CoreTasks.PlayersOrder(a) && !Ours(a, h))) { End(a, h, "the player's order", true); return; }
        if (Fight.ThreatsNear(a, 1, OverM).Count == 0 && !Fight.RecentlyUnderFire(a)) End(a, h, "the fight is over", true);
    }

    /// <summary>The nearest officer of his side, once he has stood by him long enough, tries to
    /// pull him round. True when the rally held.</summary>
    private static bool TryOfficer(Agent a, Hold h, double now, double panic)
    {
        Agent officer = null;
        double best = double.MaxValue;
        foreach (var o in a.Map.GetSpawnedEntities<Agent>())
        {
            if (o == a || o.IsDeadOrDowned || o.Faction != a.Faction) continue;
            double d = PlanarM(o.PositionWorld, a.PositionWorld);
            if (d >= best || !CombatCoreMod.TrainingOf(o).Officer) continue;
            best = d;
            officer = o;
        }
        if (officer == null || best > WoundedRules.RallyM)
        {
            h.Officer = null;
            h.NearSince = double.NaN;
            return false;
        }
        if (h.Officer != officer || double.IsNaN(h.NearSince) || now < h.NearSince) { h.Officer = officer; h.NearSince = now; }
        bool broken = HoldsBack(officer) || Rally.Broken(officer, MindStateOf);
        double since = double.IsNaN(h.LastTry) || now < h.LastTry ? double.PositiveInfinity : now - h.LastTry;
        if (!WoundedRules.TriesRally(true, broken, best, now - h.NearSince, panic, since)) return false;
        h.LastTry = now;
        RallyTries++;
        var t = CombatCoreMod.TrainingOf(officer);
        bool close = Fight.ThreatsNear(officer, 1, WoundedRules.RallyUnderFireM).Count > 0;
        double chance = WoundedRules.RallyChance(t.Captaincy, close, t.RallyBonus);
        double roll = Roll.NextDouble();
        string how = $"{Who(officer)} ({t.Tier}, captaincy {t.Captaincy}) stood by it {now - h.NearSince:0}s, {best:0} m off: roll {roll:0.00} against {chance:P0}{(close ? ", an enemy close to the officer" : "")}";
        if (roll >= chance)
        {
            RallyFailed++;
            if (RallyTries <= 60) CombatCoreMod.Log($"Rally: {Who(a)} — {how}: the rally fails, it stays broken");
            return false;
        }
        return ComeRound(a, h, officer, "rallied by " + how, panic);
    }

    /// <summary>Brings a broken man round: out of his mind state if one holds him, then back to his
    /// unit through Rally.AfterRally, which keeps him back when too hurt. False when a mind state
    /// holds him and cannot be ended.</summary>
    private static bool ComeRound(Agent a, Hold h, Agent officer, string why, double panic)
    {
        if (h.Adopted && Rally.Broken(a, MindStateOf) && !EndState(a, officer != null ? "rallied" : "came round"))
        {
            StateHeld++;
            if (StateHeld <= 20) CombatCoreMod.Log($"Rally: {Who(a)} — {why}, but its mind state ({MindStateOf(a) ?? "?"}) can't be ended: it stays broken");
            return false;
        }
        if (officer != null) RalliedByOfficer++; else CameRound++;
        var after = Rally.AfterRally(a, officer);
        if (Held.TryGetValue(a, out var still) && still == h)
        {
            // Too hurt to go back: no longer broken, but held back hurt.
            h.Rout = false;
            h.Adopted = false;
            h.Move = null;
            h.Stay = null;
            h.Since = Clock;
            h.Why = "stays back hurt after a rout";
        }
        CombatCoreMod.Log($"Rally: {Who(a)} — {why}, after {panic:0}s broken: {after}");
        foreach (var l in RallyListeners.ToList())
        {
            try { l(a, officer, panic); }
            catch (Exception e) { CombatCoreMod.Log("an OnRally listener threw: " + e.Message); }
        }
        return true;
    }

    /// <summary>Asks Mental States, through its service, to end a man's state.</summary>
    private static bool EndState(Agent a, string why)
    {
        try
        {
            if (CombatCoreMod.Host == null
                || !CombatCoreMod.Host.TryQuery<Dictionary<string, object>>("renrimex.mind", "mental-state", 1, out var svc)
                || svc == null || !svc.TryGetValue("Exit", out var o) || !(o is Func<object, string, bool> exit)) return false;
            return exit(a, why) && !Rally.Broken(a, MindStateOf);
        }
        catch { return false; }
    }

    // ------------------------------------------------------------ release

    /// <summary>He has come round and goes back (Rally.AfterRally): no longer held back.</summary>
    internal static void Release(Agent a)
    {
        if (a == null) return;
        if (Held.Remove(a)) Released++;
        Rally.Forget(a);
    }

    /// <summary>He is out of it another way (a surrender): everything held on him is dropped.</summary>
    internal static void Forget(Agent a)
    {
        if (a == null) return;
        Held.Remove(a);
        LastAct.Remove(a);
        Rally.Forget(a);
    }

    private static void End(Agent a, Hold h, string why, bool refresh)
    {
        if (a != null) Held.Remove(a);
        Ended++;
        var kind = why.StartsWith("recovered") ? "recovered" : why;
        EndWhy[kind] = EndWhy.GetValueOrDefault(kind) + 1;
        if (a != null && Ended <= 80)
            CombatCoreMod.Log($"Wounded: {Who(a)} — no longer held back ({why}) after {Clock - h.Since:0}s");
        if (!refresh || a == null) return;
        try { if (!a.IsDeadOrDowned) a.RefreshActiveTask(); } catch { }
    }

    internal static string Report() =>
        $"wounded{(Off ? " (OFF)" : "")}: fell back {FellBack} (to cover {ToCover}, got down where it was {GotDown}) " +
        $"routed {Routed} (broke badly hurt {BrokeHurt}) adopted breaks {Adopted} rally tries {RallyTries} (failed {RallyFailed}) " +
        $"rallied by an officer {RalliedByOfficer} came round {CameRound} mind state held {StateHeld} released {Released} ended {Ended} " +
        $"[{string.Join(", ", EndWhy.Select(kv => kv.Key + " " + kv.Value))}] held now {Held.Count} (routing {Held.Values.Count(h => h.Rout)}) " +
        $"[not: {string.Join(", ", WhyNot.Select(kv => kv.Key + " " + kv.Value))}]";
}
