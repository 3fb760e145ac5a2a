/*
 * Pawns are held back from firing as shared groups, and the whole group is released at once on the
 * first trigger. A static map links each holding pawn to its shared Unit. HoldFire creates that
 * Unit. Every frame, FrameTick puts away overwatch and aborts gun attacks for each mapped pawn. At
 * most every 0.25 clock units it calls Check on each distinct Unit, which calls Spring. Spring
 * removes every member from the map, so holding stops, and sets back any remembered player
 * overwatch. A temp-directory flag file turns everything off, and another temp file triggers a
 * hold for drafted player pawns.
 */
namespace AshCombatCore;

using System.Collections.Generic;
using System.Linq;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;

/// <summary>Hold fire until the enemy is close.
///   A group of pawns can be ordered to hold fire as one unit. While held, any attack already
///   under way with a gun is aborted and overwatch is put away; a player's own overwatch is
///   remembered and set back when the unit springs. The unit springs, and everyone in it opens
///   fire together, when a member is shot at, when the player orders an attack, when a member's
///   training tier rules say the enemies in sight call for it, or when it is released.</summary>
internal static class FireDiscipline
{
    internal const string Id = "core.fire_discipline";
    /// <summary>
    /// Counters used only by Report; ShotsBeforeSpring grows through Launched when a held pawn
    /// still launches a round.
    /// </summary>
    internal static long Units, Sprung, HeldShots, Released, ShotsBeforeSpring, WatchesPutAway;

    /// <summary>
    /// A pawn holds exactly while it is a key in Of, so removing it from Of is what lets it fire
    /// again.
    /// </summary>
    internal static bool Holding(Agent a) => !Off && a != null && Of.ContainsKey(a);

    private static List<Agent> PawnsOf(object pawns)
    {
        // A single Agent or any enumerable is accepted; non-Agent items are dropped, and any other
        // input gives an empty list, which HoldFire rejects.
        var list = pawns is Agent one
            ? new List<Agent> { one }
            : (pawns as System.Collections.IEnumerable)?.OfType<Agent>().ToList();
        return list ?? new List<Agent>();
    }

    /// <summary>Orders the given pawns to hold fire as one unit; returns why they could not,
    ///   or null once they hold.</summary>
    internal static string HoldFire(object pawns, double killZoneM)
    {
        if (Off) return "fire discipline is off";
        // Distinct keeps a pawn passed twice from appearing twice in Members.
        var who = PawnsOf(pawns).Where(a => a != null && a.IsSpawned && !a.IsDeadOrDowned).Distinct().ToList();
        if (who.Count == 0) return "nobody able to hold fire";
        // Written as a negation so that NaN is rejected as well as zero and negatives.
        if (!(killZoneM > 0)) return "no kill zone";
        // A pawn already in another unit leaves it first; that old unit keeps its other members
        // and keeps holding.
        foreach (var a in who) if (Of.Remove(a, out var old)) old.Members.Remove(a);
        // Name lists at most four pawns, so six pawns give "A, B, C, D +2"; Since uses the same
        // clock scale as the tick and the under-fire times.
        var u = new Unit { Members = who, KillZoneM = killZoneM, Since = Game.Now() / 100.0,
            Name = string.Join(", ", who.Take(4).Select(a => a.ShortNameOrLabel))
                   + (who.Count > 4 ? $" +{who.Count - 4}" : "") };
        foreach (var a in who)
        {
            Of[a] = u;
            // The target in place at the start is recorded, even when it is null, so Check can
            // tell a newly ordered attack from an old one.
            u.OrderedTarget[a] = a.Combat?.AttackTarget;
        }
        Units++;
        CombatCoreMod.Log($"Fire discipline: {u.Name} ({Game.SideOf(who[0])}) hold fire"
            + $" — kill zone {killZoneM:0} m; " + string.Join(", ",
                who.GroupBy(a => CombatCoreMod.TrainingOf(a).Tier)
                   .Select(g => $"{g.Count()} {g.Key}")));
        return null;
    }

    internal static void ReleaseFire(object pawns)
    {
        foreach (var a in PawnsOf(pawns))
            if (a != null && Of.TryGetValue(a, out var u))
                Spring(u, "released by the mod", null);
    }

    private static void Spring(Unit u, string why, Agent by)
    {
        // Only the map entries are removed; Members stays filled for the log line below.
        foreach (var a in u.Members) Of.Remove(a);
        foreach (var kv in u.PlayerWatch)
            try
            {
                // Remembered overwatch is set back only for a living pawn whose cell is still in
                // bounds, and one failure does not stop the rest.
                if (kv.Key != null && !kv.Key.IsDeadOrDowned && kv.Key.Map.PositionInBounds(kv.Value))
                    kv.Key.Combat.SetOverwatchTarget(kv.Value);
            }
            catch { }
        Sprung++;
        // Reasons from Check contain distances, so each different wording is counted under its own
        // key.
        SprungBy[why] = SprungBy.GetValueOrDefault(why) + 1;
        double wait = Game.Now() / 100.0 - u.Since;
        CombatCoreMod.Log($"Fire discipline: {u.Name} — SPRUNG after {wait:0}s: {why}"
            + (by != null ? $" ({by.ShortNameOrLabel}, {CombatCoreMod.TrainingOf(by).Tier})" : "")
            + $"; all {u.Members.Count} open fire together");
    }

    internal static void FrameTick()
    {
        if (Off) return;
        try
        {
            var map = World.Active?.ActiveMap;
            if (map == null) return;
            // The dev file is checked before the empty test so a dev hold can start while nothing
            // is held.
            if (DevFiles.Exists(DevFile)) Dev(map);
            if (Of.Count == 0) return;
            foreach (var (a, u) in Of)
            {
                // overwatch is put away while holding; a player's own watch is remembered
                // so it can be set back when the unit springs
                try
                {
                    if (a?.Combat != null && a.Combat.HasOverwatchTarget)
                    {
                        // Only overwatch the mod did not set is remembered; a later player watch
                        // overwrites the earlier one.
                        if (!Overwatch.IsOurs(a)) u.PlayerWatch[a] = a.Combat.OverwatchTarget;
                        a.Combat.ClearOverwatchTarget();
                        WatchesPutAway++;
                    }
                }
                catch { }
                // an attack already under way is aborted, but only with a gun;
                // melee attacks are left alone
                if (a != null && !a.IsDeadOrDowned && a.Attack != null && a.Attack.IsAttacking
                    && !a.Attack.IsFinished && Gun(a) != null)
                {
                    a.Attack.AbortAttack();
                    HeldShots++;
                    u.Aimed.Add(a);
                }
            }
            double now = Game.Now() / 100.0;
            // _lastCheck starts at negative infinity, so the first tick checks at once; if the
            // clock goes backwards, checking resumes immediately instead of stalling.
            if (now - _lastCheck >= 0.25 || now < _lastCheck)
            {
                _lastCheck = now;
                // Distinct because members share one Unit; ToList because Spring removes entries
                // from Of during the loop.
                foreach (var u in Of.Values.Distinct().ToList()) Check(u);
            }
        }
        catch (System.Exception ex) { CombatCoreMod.Log("fire discipline tick failed: " + ex.Message); }
    }

    private static Weapon Gun(Agent a)
    {
        try
        {
            // Only a ranged primary weapon counts as a gun; any exception while reading it counts
            // as none.
            return a.Inventory?.PrimaryWeapon is { WeaponDec.IsRanged: true } w ? w : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Read once when the class first loads, so creating the file later has no effect until
    /// restart.
    /// </summary>
    internal static readonly bool Off = System.IO.File.Exists(System.IO.Path.Combine(
        System.IO.Path.GetTempPath(), "ashcombatcore.nofiredisc"));
    private static readonly string DevFile = System.IO.Path.Combine(
        System.IO.Path.GetTempPath(), "ashcombatcore.holdfiredev");
    private static readonly Dictionary<Agent, Unit> Of = new();
    private static readonly Dictionary<string, long> SprungBy = new();
    private static double _lastCheck = double.NegativeInfinity;

    private static void Check(Unit u)
    {
        Vector3 losPoint = default;
        foreach (var a in u.Members.ToList())
            if (a == null || !a.IsSpawned || a.IsDeadOrDowned) { u.Members.Remove(a); Of.Remove(a); }
        if (u.Members.Count == 0) return;
        foreach (var a in u.Members)
        {
            // Only fire taken after the hold began springs the unit.
            if (Fight.LastUnderFire.TryGetValue(a, out double t) && t > u.Since)
                { Spring(u, "shot at", a); return; }
            // a new attack target means the player ordered an attack
            var tgt = a.Combat?.AttackTarget;
            // Dropping the target to null never springs; any other target that differs from the
            // recorded one does, including one set where null was recorded.
            if (tgt != null && tgt != u.OrderedTarget.GetValueOrDefault(a))
                { Spring(u, "the player ordered an attack", a); return; }
        }
        // Pawns without a gun cannot spring the unit by sight; the first member whose tier rule
        // fires springs it for all.
        foreach (var a in u.Members)
        {
            var gun = Gun(a);
            if (gun == null) continue;
            float range = gun.WeaponDec.Range;
            // threats in sight within reach of the weapon or the kill zone
            var seen = new List<double>();
            // The search reaches five past the longer of weapon range and kill zone: a range of 30
            // with a 15 m zone searches out to 35.
            foreach (var e in Fight.ThreatsNear(a, 8, System.Math.Max(range, u.KillZoneM) + 5))
            {
                bool vis = false;
                try { vis = LineOfSight.IsVisibleTo(a, e, a.Map, a.PositionWorld,
                    PostureTypeOf.Standing, ref losPoint, false); } catch { }
                if (vis) seen.Add(System.Math.Sqrt(a.PositionWorld.DistanceSquaredTo(e.PositionWorld)));
            }
            var tier = CombatCoreMod.TrainingOf(a).Tier;
            if (!FireDisciplineRules.Springs(tier, u.KillZoneM, range, seen)) continue;
            double nearest = seen.Min();
            Spring(u, tier switch
            {
                TrainingTier.Trained =>
                    $"the enemy in effective range, {nearest:0} m",
                TrainingTier.Recruit => $"a Recruit fired early, the enemy {nearest:0} m off",
                _ => $"the kill zone filled ({seen.Count(d => d <= u.KillZoneM)} of {seen.Count} seen"
                     + $" inside {u.KillZoneM:0} m, nearest {nearest:0} m)"
            }, a);
            return;
        }
    }

    private static void Dev(Map map)
    {
        // The file may hold a kill zone in invariant-culture form; unparsable or non-positive text
        // keeps 15, and the file is deleted so the hold runs once.
        double kz = 15;
        try
        {
            if (double.TryParse(System.IO.File.ReadAllText(DevFile).Trim(),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var f) && f > 0) kz = f;
            System.IO.File.Delete(DevFile);
        }
        catch { }
        var mine = map.GetSpawnedEntities<Human>()
            .Where(h => h.Faction == FactionDecOf.Player && h.Combat != null
                        && h.Combat.IsDrafted && !h.IsDeadOrDowned).Cast<Agent>().ToList();
        var why = HoldFire(mine, kz);
        if (why != null) CombatCoreMod.Log("Fire discipline (dev): not held — " + why);
    }

    internal static void Launched(Ascent.Entities.Agent shooter)
    {
        if (shooter != null && Of.ContainsKey(shooter)) ShotsBeforeSpring++;
    }

    internal static string Report()
    {
        return $"fire discipline{(Off ? " (OFF)" : "")}: holds {Units} sprung {Sprung}"
            + $" [{string.Join(", ", SprungBy.Select(kv => kv.Key + " " + kv.Value))}]"
            + $" shots held back {HeldShots} rounds that got out while held {ShotsBeforeSpring}"
            + $" overwatch put away {WatchesPutAway} holding now {Of.Count}";
    }

    private sealed class Unit
    {
        public List<Agent> Members;
        public double KillZoneM;
        public double Since;
        public string Name;
        public readonly Dictionary<Agent, Entity> OrderedTarget = new();
        public readonly HashSet<Agent> Aimed = new();
        public readonly Dictionary<Agent, Vector3I> PlayerWatch = new();
    }
}
