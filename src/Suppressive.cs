using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;
using Task = Ascent.AI.Task;

namespace AshCombatCore {

/// <summary>
///  Suppressive fire: a trained defender that has no shot at the enemy it is fighting fires at
///  the enemy's POSITION to keep its head down. The rounds are spawned here from the muzzle, the
///  way a shot of the weapon would be, at an aim point that drops onto the enemy's cover.
/// 
///  Recruits keep firing at what they see. As soon as the defender has the shot, the job ends and
///  aimed fire takes over (an order fires on); after its rounds it rests a few seconds. Off:
///  ashcombatcore.nosuppress.
/// </summary>
internal static class Suppressive {
    internal const string Id = "core.suppressive_fire";
 internal static readonly bool Off = File.Exists(Path.Combine(Path.GetTempPath(), "ashcombatcore.nosuppress"));

    private static readonly string DevFile = Path.Combine(Path.GetTempPath(), "ashcombatcore.suppressdev");

    internal static long Episodes;
    internal static long Rounds;
    internal static long LaneHeld;
    internal static long Pinned;
    internal static long HitsOnTarget;
    internal static long NotFacing;
    internal static long Ordered;

    // A group task without a required weapon gets the firer's gun set while the job runs;
    // End takes it off again.
    private static readonly MethodInfo SetRequiredWeapon =
        typeof(Task).GetProperty("RequiredWeapon")?.GetSetMethod(nonPublic: true);

    private sealed class Job {
        public Agent Enemy;
        public string Reason;
        public double Since, Until, NextAt;
        public double Sup0, SupMax, Health0;
        public int Fired;
        public bool Forced, PinnedLogged;
        public Task WeaponTask; // a task this job set the required weapon of
    }
    private static readonly Dictionary<string, long> EndWhy = new();

    private static readonly Dictionary<Agent, Job> Of = new();
    /// <summary>After its rounds a defender rests — its head is down — until the game clock
    /// is past this.</summary>
    private static readonly Dictionary<Agent, double> RestUntil = new();
    private static readonly Dictionary<string, long> WhyNot = new();

    internal static bool Has(Agent a) => !Off && a != null && Of.ContainsKey(a);

    // ---------------------------------------------------------------- order

    private static void Why(string k) => WhyNot[k] = WhyNot.GetValueOrDefault(k) + 1;

    private static double PlanarM(Vector3 p, Vector3 q) {
        double dx = p.X - q.X, dz = p.Z - q.Z;
        return Math.Sqrt(dx * dx + dz * dz);
    }
    private static Pos P(Vector3 v) => new(v.X, v.Y, v.Z);
    private static string Who(Agent a) => a?.ShortNameOrLabel ?? "nobody";

    private static Weapon Gun(Agent a) {
        try {
            var w = a.Inventory?.PrimaryWeapon;
            return (w?.WeaponDec != null && w.WeaponDec.IsRanged) ? w : null;
        } catch { return null; }
    }

    /// <summary>Whether the firer's own gun has a clear shot at this enemy — which decides aimed
    /// or suppressive fire.</summary>
    private static bool CanHit(Agent a, Agent e) {
        var w = Gun(a);
        if (w == null || e == null) {
            return false;
        }
        Vector3 at = default;
        try {
            return a.Attack.CanAttackTarget(e, ref at, w, true);
        } catch {
            return false;
        }
    }

    /// <summary>What the firer's pockets could pour out: its rounds, loaded or not.</summary>
    private static int RoundsInAll(Agent a, Weapon w) {
        if (!w.UsesAmmo) {
            return int.MaxValue; // fists never run out
        }
        try {
            return w.CurrentAmmo + a.Inventory.GetStoredQuantity(w.WeaponDec.Ammo);
        } catch {
            return w.CurrentAmmo;
        }
    }

    /// <summary>
    ///  A fight asks a defender to suppress an enemy it has no shot at: a trained one within its
    ///  weapon's range takes it up for a short while (a repeat ask on the same enemy extends it),
    ///  unless it is resting after its rounds.
    /// </summary>
    internal static bool Request(Agent a, Agent enemy, string reason) {
        if (Off || a == null || enemy == null || enemy.IsDeadOrDowned) {
            return false;
        }
        var w = Gun(a);
        if (w == null) {
            return false;
        }
        if (!SuppressRules.Uses(CombatCoreMod.TrainingOf(a).Tier)) {
            Why("a Recruit fires only at what it sees");
            return false;
        }
        if (PlanarM(a.PositionWorld, enemy.PositionWorld) > w.WeaponDec.Range) {
            Why("out of its weapon's range");
            return false;
        }
        double clock = Game.Now() / 100.0;
        if (Of.TryGetValue(a, out var j) && j.Enemy == enemy) {
            j.Until = Math.Max(j.Until, clock + SuppressRules.RequestS);
            return true;
        }
        if (RestUntil.TryGetValue(a, out var rest) && clock < rest && clock >= rest - SuppressRules.RestS - 1) {
            Why("resting after its rounds");
            return false;
        }
        Start(a, enemy, reason, clock, clock + SuppressRules.RequestS, forced: false);
        return true;
    }

    private static void Start(Agent a, Agent enemy, string reason, double clock, double until, bool forced) {
        if (Of.TryGetValue(a, out var old)) {
            End(a, old, "a new enemy");
        }
        Of[a] = new Job {
            Enemy = enemy, Reason = reason, Since = clock, Until = until, NextAt = clock + 0.6,
            Forced = forced, Sup0 = Fight.Suppression.ValueOf(enemy), Health0 = Wounded.HealthOf(enemy),
        };
        Of[a].SupMax = Of[a].Sup0;
        Episodes++;
        if (Episodes <= 120) {
            CombatCoreMod.Log($"Suppress: {Who(a)} ({CombatCoreMod.TrainingOf(a).Tier}, {Game.SideOf(a)}) fires at " +
                $"{Who(enemy)}'s position, {PlanarM(a.PositionWorld, enemy.PositionWorld):0} m — {reason}; " +
                $"no shot at it from here ({(CanHit(a, enemy) ? "it has one" : "its cover")}); " +
                $"{Who(enemy)} suppression {Of[a].Sup0:0} ({Fight.LevelOf(enemy)})");
        }
    }

    /// <summary>
    ///  Put the enemy's ground under fire: each armed, trained one of the given pawns takes up
    ///  the job at once, for seconds (10 when none are given). Returns null, or why nobody did.
    /// </summary>
    internal static string Order(object pawns, object enemy, double seconds) {
        if (Off) {
            return "suppressive fire is off";
        }
        if (enemy is not Agent e || e.IsDeadOrDowned) {
            return "no enemy to fire at (never at the downed)";
        }
        var list = pawns is Agent one ? new List<Agent> { one }
                 : pawns is System.Collections.IEnumerable many ? many.OfType<Agent>().ToList()
                 : new List<Agent>();
        double clock = Game.Now() / 100.0;
        int took = 0;
        foreach (var a in list.Where(x => x != null && !x.IsDeadOrDowned && Gun(x) != null
                                          && SuppressRules.Uses(CombatCoreMod.TrainingOf(x).Tier))) {
            Start(a, e, "ordered by a mod", clock, clock + (seconds > 0 ? seconds : 10),
                  forced: true);
            took++;
        }
        Ordered++;
        return took > 0 ? null
             : "nobody to fire (no gun, down, or Recruits — they fire only at what they see)";
    }

    // ---------------------------------------------------------------- the job

    internal static void FrameTick() {
        if (Off) {
            return;
        }
        try {
            var map = World.Active?.ActiveMap;
            if (map == null) {
                return;
            }
            double clock = Game.Now() / 100.0;
            if (DevFiles.Exists(DevFile)) {
                Dev(map, clock);
            }
            foreach (var kv in Of.ToList()) {
                Step(kv.Key, kv.Value, clock);
            }
        } catch (Exception ex) {
            CombatCoreMod.Log("suppress tick failed: " + ex.Message);
        }
    }

    private static void Step(Agent a, Job j, double clock) {
        var e = j.Enemy;
        if (a == null || a.IsDeadOrDowned || !a.IsSpawned) {
            End(a, j, "went down");
            return;
        }
        if (e == null || e.IsDeadOrDowned || !e.IsSpawned) {
            End(a, j, "its enemy is down (never at the downed)");
            return;
        }
        if (clock >= j.Until) {
            End(a, j, "no longer asked");
            return;
        }
        double sup = Fight.Suppression.ValueOf(e);
        if (sup > j.SupMax) {
            j.SupMax = sup;
        }
        if (!j.PinnedLogged && Fight.LevelOf(e) == SuppressionLevel.Pinned) {
            j.PinnedLogged = true;
            Pinned++;
            CombatCoreMod.Log($"Suppress: {Who(e)} is PINNED under {Who(a)}'s fire — " +
                $"suppression {j.Sup0:0} → {sup:0} after {j.Fired} round(s), " +
                $"health {j.Health0:P0} → {Wounded.HealthOf(e):P0}");
        }
        if (clock < j.NextAt) {
            return;
        }
        var w = Gun(a);
        if (w == null) {
            End(a, j, "no gun");
            return;
        }
        if (PlanarM(a.PositionWorld, e.PositionWorld) > w.WeaponDec.Range) {
            End(a, j, "out of range");
            return;
        }
        // Only while idle, watching or held — an order fires regardless — and never mid-attack.
        var cur = a.ActiveTask;
        if (!(j.Forced || cur == null || cur is TaskCombatIdle || cur is TaskWatch || NpcPosture.IsHeld(a))
            || a.Attack != null && a.Attack.IsAttacking && !a.Attack.IsFinished) {
            j.NextAt = clock + 0.3; // mid-burst or busy: don't interrupt
            return;
        }
        bool hit = CanHit(a, e);
        if (hit && !j.Forced) {
            End(a, j, "it has the shot now: aimed fire");
            return;
        }
        TrainingTier tier = CombatCoreMod.TrainingOf(a).Tier;
        if (w.RequiresReload || Ammo.Reloading(a)) {
            j.NextAt = clock + 0.5; // wait the reload out
            Why("reloading");
            return;
        }
        if (!SuppressRules.Fires(j.Forced ? TrainingTier.Trained : tier,
                                 Fight.LevelOf(a) == SuppressionLevel.Pinned,
                                 hit && !j.Forced, RoundsInAll(a, w), j.Fired)) {
            if (j.Fired >= SuppressRules.MaxRounds) {
                if (RestUntil.Count > 300) {
                    RestUntil.Clear();
                }
                RestUntil[a] = clock + SuppressRules.RestS;
                End(a, j, "fired its 12 rounds (rests 5s)");
                return;
            }
            if (RoundsInAll(a, w) <= SuppressRules.KeepRounds) {
                End(a, j, "low on rounds: keeps the rest for aimed fire");
                return;
            }
            j.NextAt = clock + 0.5;
            Why("pinned itself: head down");
            return;
        }
        var enemyAt = e.PositionWorld;
        if (a.Group != null && cur != null && cur.RequiredWeapon == null && SetRequiredWeapon != null
            && j.WeaponTask != cur) {
            try {
                if (j.WeaponTask != null) {
                    SetRequiredWeapon.Invoke(j.WeaponTask, new object[] { (Weapon)null });
                }
                SetRequiredWeapon.Invoke(cur, new object[] { w });
                j.WeaponTask = cur;
            } catch { }
        }
        float facing = MathUtility.CalculateFacingTo(a.PositionWorld, enemyAt);
        if (Math.Abs(Mathf.AngleDifference(a.Rotation.Y, facing)) > SuppressRules.FacingRad) {
            Flank.TurnToward(a, enemyAt, 2.0);
            NotFacing++;
            j.NextAt = clock + 0.3;
            return;
        }
        Transform3D muzzle;
        try {
            muzzle = a.Renderer.GetWeaponMuzzle();
        } catch {
            j.NextAt = clock + 0.5;
            return;
        }
        PostureType posture = null;
        try {
            posture = e.Posture?.GetCurrentPosture();
        } catch { }
        int covered = posture == PostureTypeOf.Prone ? 2
                    : posture == PostureTypeOf.Crouching ? 1 : 0;
        Pos at = SuppressRules.AimPoint(P(muzzle.Origin), P(enemyAt), j.Fired, covered);
        var aim = Fight.Vec(at);
        Pos from = P(muzzle.Origin);
        // Never through a friend: anyone of its side or an ally near the line holds the round.
        foreach (var u in a.Map.GetSpawnedEntities<Agent>()) {
            if (u != a && !u.IsDeadOrDowned && u.Faction != null
                && (u.Faction == a.Faction
                    || World.Active.FactionManager.GetRelationship(u.Faction, a.Faction) == FactionRelationship.Allied)
                && PlanarM(u.PositionWorld, a.PositionWorld) <= w.WeaponDec.Range + 5f
                && FireLane.Blocks(from, at, P(u.PositionWorld))) {
                LaneHeld++;
                Why("a friend in the line");
                j.NextAt = clock + 0.5;
                return;
            }
        }
        if (!FireRound(a, w, muzzle, aim)) {
            End(a, j, "the round would not fire");
            return;
        }
        j.Fired++;
        Rounds++;
        var ranged = w.WeaponDec.RangedAttack;
        j.NextAt = clock + SuppressRules.IntervalS(ranged != null ? ranged.CycleTime : 1f,
            ranged != null ? ranged.DelayBetweenShots : 0f, ranged != null ? ranged.BurstCount : 1);
    }

    /// <summary>Spawn the round from the muzzle along the aim, the weapon's projectiles each with
    /// its spread, recoil and sway, then the recoil, ammo, flash and sound of a shot. Returns
    /// false when the weapon cannot fire at all.</summary>
    private static bool FireRound(Agent a, Weapon w, Transform3D muzzle, Vector3 aim) {
        try {
            var data = w.WeaponDec.RangedAttack;
            var pd = w.WeaponDec.Ammo?.ProjectileDec;
            if (data == null || pd == null) {
                return false;
            }
            int n = Math.Max(1, w.WeaponDec.Ammo.ProjectileCount);
            for (int i = 0; i < n; i++) {
                var sp = RngUtility.RandomInRadius(data.BaseSpread)
                       + w.RecoilAngles + w.SwayAngles;
                if (pd.MakeEntity() is not Projectile p) {
                    return false;
                }
                p.Spawn(a.Map, muzzle.Origin, false);
                p.LaunchAt(aim, sp, w);
            }
            float control = a.Stats.GetValue(StatDecOf.RecoilControl);
            if (control > 0) {
                w.IncreaseRecoil(data.BaseRecoil / control);
            }
            if (w.UsesAmmo) {
                w.ConsumeAmmo();
            }
            try {
                a.Map.VFXSpawnManager.SpawnVFX("MuzzleFlashVFX", muzzle);
            } catch { }
            try {
                data.FiringSound?.PlayAt(muzzle.Origin);
                data.TailSound?.PlayAt(muzzle.Origin);
            } catch { }
            return true;
        } catch (Exception ex) {
            CombatCoreMod.Log("suppress: a round failed: " + ex.Message);
            return false;
        }
    }

    private static void End(Agent a, Job j, string why) {
        Of.Remove(a);
        // The task's required weapon is taken off again unless that task is still the active one.
        if (j.WeaponTask != null && SetRequiredWeapon != null) {
            try {
                if (j.WeaponTask.RequiredWeapon != null) {
                    if (a?.ActiveTask != j.WeaponTask) {
                        SetRequiredWeapon.Invoke(j.WeaponTask, new object[] { (Weapon)null });
                    }
                }
            } catch { }
        }
        string endKey = why.StartsWith("fired its") ? "fired its rounds" : why;
        EndWhy[endKey] = EndWhy.GetValueOrDefault(endKey) + 1;
        double h = Wounded.HealthOf(j.Enemy);
        if (j.Fired > 0 && h < j.Health0 - 0.01) {
            HitsOnTarget++;
        }
        if (j.Fired > 0 || Episodes <= 120) {
            CombatCoreMod.Log($"Suppress: {Who(a)} — {why}: {j.Fired} round(s) at {Who(j.Enemy)}'s " +
                $"position; its suppression {j.Sup0:0} → peak {j.SupMax:0} " +
                $"({(j.PinnedLogged ? "pinned" : Fight.LevelOf(j.Enemy).ToString())}), " +
                $"health {j.Health0:P0} → {(j.Enemy == null || j.Enemy.IsDeadOrDowned ? "down" : h.ToString("P0"))}");
        }
    }

    // ---------------------------------------------------------------- dev probe

    /// <summary>One immediate test from the dev file in the temp folder; its text picks the
    /// test — `colony` (every drafted colonist with a gun at its nearest threat), `volley`
    /// (every armed hostile within range of the chosen colonist), anything else one armed
    /// hostile on the nearest drafted colonist.</summary>
    private static void Dev(Map map, double clock) {
        string mode = "probe";
        try {
            mode = File.ReadAllText(DevFile).Trim();
            File.Delete(DevFile);
        } catch { }
        if (mode.Length == 0) {
            mode = "probe";
        }
        var drafted = map.GetSpawnedEntities<Human>()
            .Where(h => h.Faction == FactionDecOf.Player && h.Combat is { IsDrafted: true } && !h.IsDeadOrDowned)
            .Cast<Agent>().ToList();
        if (mode == "colony") {
            foreach (var a in drafted.Where(x => Gun(x) != null)) {
                var near = Fight.ThreatsNear(a, 1, Gun(a).WeaponDec.Range).FirstOrDefault();
                if (near != null) {
                    Start(a, near, "dev file", clock, clock + 15, forced: true);
                }
            }
            return;
        }
        Agent target = null, lead = null;
        double best = double.MaxValue;
        foreach (var a in map.GetSpawnedEntities<Agent>()
                      .Where(x => !x.IsDeadOrDowned && x.Group != null &&
                                  Game.SideOf(x) == Side.Hostile && Gun(x) != null)) {
            foreach (var d in drafted) {
                var pd = PlanarM(a.PositionWorld, d.PositionWorld);
                if (pd <= Gun(a).WeaponDec.Range) {
                    double score = pd + (CanHit(a, d) ? 1000 : 0);
                    if (score < best) {
                        best = score;
                        lead = a;
                        target = d;
                    }
                }
            }
        }
        if (lead == null) {
            CombatCoreMod.Log("Suppress (dev): no armed hostile within range of a drafted colonist");
            return;
        }
        var shooters = mode == "volley"
            ? map.GetSpawnedEntities<Agent>()
                .Where(x => !x.IsDeadOrDowned && x.Group != null && Game.SideOf(x) == Side.Hostile &&
                            Gun(x) != null &&
                            PlanarM(x.PositionWorld, target.PositionWorld) <= Gun(x).WeaponDec.Range)
                .ToList()
            : new List<Agent> { lead };
        foreach (var shooter in shooters) {
            try {
                NpcHandoff.Set(shooter, NpcPosture.HoldTask(shooter));
                try { shooter.RefreshActiveTask(); }
                finally { NpcHandoff.Clear(shooter); }
            } catch { }
            Start(shooter, target, "dev " + mode, clock, clock + 15, forced: true);
        }
        if (shooters.Count > 1) {
            CombatCoreMod.Log($"Suppress (dev): a volley of {shooters.Count} on " +
                $"{Who(target)} — hidden from {shooters.Count(x => !CanHit(x, target))} of them");
        }
        CombatCoreMod.Log($"Suppress (dev): {Who(lead)} on {Who(target)} " +
            $"({CombatCoreMod.TrainingOf(target).Tier}), {PlanarM(lead.PositionWorld, target.PositionWorld):0} m " +
            $"(it {(CanHit(lead, target) ? "can" : "can't")} hit it from there)");
    }

    internal static void Started() => CombatCoreMod.Log(Off
        ? "suppressive fire OFF (ashcombatcore.nosuppress present)"
        : "suppressive fire: on");

    internal static string Report() {
        return $"suppressive fire{(Off ? " (OFF)" : "")}: episodes {Episodes} (ordered {Ordered}) " +
            $"rounds {Rounds} enemies pinned {Pinned} target hit during {HitsOnTarget} " +
            $"held for a friend in the line {LaneHeld} turning {NotFacing} " +
            $"ended [{string.Join(", ", EndWhy.Select(kv => $"{kv.Key} {kv.Value}"))}] " +
            $"firing now {Of.Count} [not: {string.Join(", ", WhyNot.Select(kv => $"{kv.Key} {kv.Value}"))}]";
    }
}
}
