#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Godot;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;

namespace AshCombatCore;

/// <summary>
/// Who an attacking man shoots at.
///
/// Each frame this looks at the men in the middle of an attack, reading the
/// engine's private active attack. It judges every attack once, when first seen,
/// and leaves attacks it started itself alone.
///
/// A fresh attack aimed at a man who is down, has surrendered, or is an unarmed
/// bystander is spared unless <see cref="DownedTargetRules"/> lets the shot go.
/// The shooter then turns to someone standing in reach or holds fire.
///
/// Otherwise, for a ranged shooter, <see cref="CoverDowned"/> and
/// <see cref="Overwatch"/> get the first say. After that the candidates in range
/// are scored by <see cref="TargetPriority"/>. The best one replaces the current
/// or earlier choice only when <see cref="TargetPriority.Switch"/> agrees.
///
/// <c>touch</c> $TMPDIR/ashcombatcore.nopriority reverts to vanilla behaviour.
/// </summary>
internal static class Targeting
{
    /// <summary>Priority off: <c>touch</c> $TMPDIR/ashcombatcore.nopriority reverts to vanilla behaviour.</summary>
    internal static readonly bool Off = File.Exists(Path.Combine(Path.GetTempPath(), "ashcombatcore.nopriority"));

    /// <summary>Downed-target veto off: <c>touch</c> $TMPDIR/ashcombatcore.shootdowned.</summary>
    internal static readonly bool ShootDowned = File.Exists(Path.Combine(Path.GetTempPath(), "ashcombatcore.shootdowned"));

    // The engine's private field holding the attack in progress.
    private static readonly FieldInfo ActiveAttack = typeof(AttackController)
        .GetField("activeAttack", BindingFlags.NonPublic | BindingFlags.Instance);

    /// <summary>The AttackController attack each man's priority was last computed
    /// for; seen again means the check already ran (Spares or Consider).
    /// Reference equality only.</summary>
    private static readonly Dictionary<Agent, object> Seen = new();

    /// <summary>The attack this class started for each man; found again, it is
    /// left alone.</summary>
    private static readonly Dictionary<Agent, object> Ours = new();

    /// <summary>Who each man was last set on. An earlier choice that is still
    /// standing is the baseline that a new pick must beat.</summary>
    private static readonly Dictionary<Agent, Agent> Chosen = new();

    /// <summary>Who each shooter last fired at (by the victim's faction), and when, in seconds.</summary>
    private static readonly Dictionary<Agent, (FactionDec side, double at)> ShotAt = new();

    /// <summary>How long a near miss counts as that shooter firing at us.</summary>
    internal const double FiringAtUsSeconds = 6.0;

    internal static long Fresh, Switched, KeptChoice, Unchanged, DownedSpared, DownedHeld, BystanderSpared;

    /// <summary>Switch reasons, counted for the report.</summary>
    private static readonly Dictionary<string, long> Why = new();

    private static string Reason(TargetPriority.Candidate near, TargetPriority.Candidate pick, TrainingTier tier)
    {
        if (!near.LaneClear)       return "a squadmate in the line to the nearest";
        if (pick.FiringAtUs && !near.FiringAtUs) return "it is firing at us";
        if (pick.ArmedRanged && !near.ArmedRanged) return "it has a gun";
        if (pick.ArmedMelee && !near.ArmedMelee && !near.ArmedRanged) return "armed and closing";
        if (tier >= TrainingTier.Veteran && pick.Exposed && !near.Exposed) return "it is in the open";
        if (tier >= TrainingTier.Veteran && pick.HealthRatio < near.HealthRatio) return "it is wounded";
        return "a better target overall";
    }

    /// <summary>Who a man's current <see cref="AttackController"/> attack is aimed at.</summary>
    internal static Agent TargetOf(Agent a)
    {
        try { return ActiveAttack == null || a?.Attack == null ? null : (ActiveAttack.GetValue(a.Attack) as Attack)?.Target as Agent; }
        catch { return null; }
    }

    /// <summary>The attack a man is in now — the engine's activeAttack, the tag
    /// <see cref="Ours"/> is compared against.</summary>
    internal static Attack AttackOf(Agent a)
    {
        try { return ActiveAttack == null || a?.Attack == null ? null : ActiveAttack.GetValue(a.Attack) as Attack; }
        catch { return null; }
    }

    /// <summary>Record an attack started directly as this man's own: seeds who
    /// he is shooting at and tags the attack so the check leaves it alone.</summary>
    internal static void MarkOurs(Agent a, Agent target)
    {
        if (ActiveAttack == null || a?.Attack == null) return;
        try
        {
            object cur = ActiveAttack.GetValue(a.Attack);
            if (cur == null) return;
            Ours[a] = cur;
            Seen[a] = cur;
            Chosen[a] = target;
        }
        catch { }
    }

    /// <summary>Wire up <see cref="Fight.NearMissListeners"/>: a round that
    /// cracked past a man names who is shooting at his faction.</summary>
    internal static void Install()
    {
        if (ActiveAttack == null)
        {
            CombatCoreMod.Log("⚠ target priority: AttackController.activeAttack not found on this build — off");
            return;
        }
        Fight.NearMissListeners.Add((victim, shooter, _, _) =>
        {
            if (victim is Agent v && shooter is Agent sh && v.Faction != null)
                ShotAt[sh] = (v.Faction, Game.Now() / 100.0);
        });
    }

    /// <summary>Re-read targets for men mid-attack, once per attack at most.</summary>
    internal static void FrameTick()
    {
        if (Off || ActiveAttack == null) return;
        try
        {
            Map map = World.Active?.ActiveMap;
            if (map == null) return;
            double clock = Game.Now() / 100.0;
            if (Seen.Count > 600) { Seen.Clear(); Ours.Clear(); Chosen.Clear(); } // ~roster size; stale entries fail the reference check anyway
            if (ShotAt.Count > 600) ShotAt.Clear();
            foreach (Agent a in map.GetSpawnedEntities<Agent>())
            {
                if (a.IsDeadOrDowned || a.Attack == null || !a.Attack.IsAttacking || a.Attack.IsFinished || a.Faction == null) continue;
                object attack = ActiveAttack.GetValue(a.Attack);
                if (attack == null) continue;
                if (Spares(a, attack as Attack, clock)) { Seen[a] = attack; continue; }
                if (Seen.TryGetValue(a, out object last) && last == attack) continue;
                Seen[a] = attack;
                if (Ours.TryGetValue(a, out object ours) && ours == attack) continue;
                Consider(a, attack as Attack, clock);
            }
        }
        catch (Exception ex) { CombatCoreMod.Log("target priority tick failed: " + ex.Message); }
    }

    /// <summary>A fresh attack: keep vanilla's target or switch to a better-scored one.</summary>
    private static void Consider(Agent a, Attack attack, double clock)
    {
        if (Spares(a, attack, clock)) return;
        if (attack == null || a.Combat == null || a.Combat.AttackTarget != null) return;
        if (FireDiscipline.Holding(a) || CombatMedic.Treating(a) || Drag.Hauling(a)) return;
        Task task = a.ActiveTask;
        // A task with a target of its own keeps it.
        if (task != null && task is not TaskCombatIdle && task.AttackTarget != null) return;
        Weapon w = null;
        try { w = a.Inventory?.PrimaryWeapon; } catch { }
        if (w == null || !w.WeaponDec.IsRanged) return;
        if (!(attack.Target is Agent cur)) return;
        if (cur.PositionWorld.DistanceSquaredTo(a.PositionWorld) < 1.5f * 1.5f) return; // point-blank: leave it
        Agent near = CoverDowned.Menace(a, w);
        if (near != null)
        {
            // CoverDowned's pick comes first. SwappedTo logs the switch.
            Chosen[a] = near;
            if (near == cur) return;
            bool allow = task == null || task.AllowRangedAttacks;
            a.Attack.AbortAttack();
            a.Attack.TryStartAttack(near, w, allowRangedAttacks: allow);
            MarkOurs(a, near);
            CoverDowned.SwappedTo(a, near);
            return;
        }
        Agent seen = Overwatch.Pick(a, w);
        if (seen != null)
        {
            // Overwatch's pick comes next. SwappedTo logs the switch.
            Chosen[a] = seen;
            if (seen == cur) return;
            bool allow = task == null || task.AllowRangedAttacks;
            a.Attack.AbortAttack();
            a.Attack.TryStartAttack(seen, w, allowRangedAttacks: allow);
            MarkOurs(a, seen);
            Overwatch.SwappedTo(a, seen);
            return;
        }

        TrainingTier tier = CombatCoreMod.TrainingOf(a).Tier;
        if (!TargetPriority.Uses(tier)) return; // this tier keeps vanilla's pick
        Fresh++;

        List<Agent> cand = Fight.ThreatsNear(a, 8, w.WeaponDec.Range + 1f)
            .Where(t => t == cur || (a.Attack.CanAttackTarget(t, out _, w, allowHelp: true) && !Bystander(a, t)))
            .ToList();
        if (!cand.Contains(cur)) cand.Add(cur);
        var scored = cand.Select(t => (t, c: CandidateOf(a, t, clock)))
            .Select(x => (x.t, x.c, s: TargetPriority.Score(x.c, tier))).ToList();

        var nearest = scored.First(x => ReferenceEquals(x.t, cur));
        var best = scored
            .Where(x => !double.IsNaN(x.s))
            .OrderByDescending(x => x.s)
            .FirstOrDefault();

        if (best.t == null) { Unchanged++; return; }

        var previous = scored.FirstOrDefault(x => ReferenceEquals(x.t, cur));
        if (Chosen.TryGetValue(a, out Agent prev) && !ReferenceEquals(prev, cur) && !prev.IsDeadOrDowned)
        {
            // An earlier choice still standing and scored is the baseline.
            var still = scored.FirstOrDefault(x => ReferenceEquals(x.t, prev));
            if (still.t != null && !double.IsNaN(still.s)) previous = still;
        }
        Agent pickAgent = best.t;
        if (!ReferenceEquals(best.t, previous.t) && !TargetPriority.Switch(previous.s, best.s))
            pickAgent = previous.t; // not worth a switch: back on its pick
        if (ReferenceEquals(pickAgent, cur)) { Unchanged++; Chosen[a] = cur; return; }

        bool allowRanged = task == null || task.AllowRangedAttacks;
        a.Attack.AbortAttack();
        a.Attack.TryStartAttack(pickAgent, w, allowRangedAttacks: allowRanged);
        object started = ActiveAttack.GetValue(a.Attack);
        Ours[a] = started;
        Seen[a] = started;
        Chosen[a] = pickAgent;

        if (ReferenceEquals(pickAgent, previous.t) && !ReferenceEquals(previous.t, cur)) { KeptChoice++; return; }
        Switched++;
        string why = Reason(nearest.c, best.c, tier);
        Why[why] = Why.GetValueOrDefault(why) + 1;
        if (Switched <= 100)
            CombatCoreMod.Log(
                $"Target priority: {a.ShortNameOrLabel} ({tier}, {Game.SideOf(a)}) takes {pickAgent.ShortNameOrLabel} ({Describe(best.c)}) over the nearest {cur.ShortNameOrLabel} ({Describe(nearest.c)}) — {why}");
    }

    /// <summary>The candidate features computed once per (shooter, target). Plain values,
    /// nothing cached across frames; reads game state fresh.</summary>
    private static TargetPriority.Candidate CandidateOf(Agent a, Agent t, double clock)
    {
        Weapon tw = null;
        try { tw = t.Inventory?.PrimaryWeapon; } catch { }
        bool firing = ShotAt.TryGetValue(t, out var h) && h.side == a.Faction && clock - h.at <= FiringAtUsSeconds;
        double health = 1.0;
        try { health = t.Health?.HealthRatio ?? 1.0; } catch { }
        return new TargetPriority.Candidate
        {
            DistM         = Math.Sqrt(a.PositionWorld.DistanceSquaredTo(t.PositionWorld)),
            ArmedRanged   = tw != null && tw.WeaponDec.IsRanged,
            ArmedMelee    = tw != null && !tw.WeaponDec.IsRanged,
            FiringAtUs    = firing,
            Exposed       = !SeekCover.IsBehindCover(t),
            LaneClear     = !FireLanes.LaneBlocked(a, a.PositionWorld, t),
            HealthRatio   = health,
        };
    }

    // ---- the downed-target veto

    /// <summary>Downed but not dead.</summary>
    private static bool IsDowned(Agent t)
    {
        try { return t.Health != null && t.Health.IsDowned && !t.Health.IsDead; } catch { return false; }
    }

    /// <summary>An attack aimed at a man who is down, has surrendered or is an
    /// unarmed bystander. Unless <see cref="DownedTargetRules"/> lets the shot go,
    /// the shooter turns to someone standing or holds fire. True when spared.</summary>
    private static bool Spares(Agent a, Attack attack, double clock)
    {
        Agent t = attack?.Target as Agent;
        if (t == null || a.Combat == null || ShootDowned) return false;
        bool surrendered = Surrender.Out(t);
        bool bystander = !surrendered && !IsDowned(t) && Bystander(a, t);
        if (!surrendered && !bystander && !IsDowned(t)) return false;
        // An ordered target or an execution task is the rules' call.
        if (DownedTargetRules.Fires(a.Combat.AttackTarget == t || a.ActiveTask is TaskExecute))
            return false;
        if (bystander) BystanderSpared++;
        if (surrendered) Surrender.NoteSpared();
        SpareDowned(a, a.ActiveTask, t, clock);
        return true;
    }

    private static string WhySpared(Agent t)
        => Surrender.Out(t) ? "surrendered" : !IsDowned(t) ? "an unarmed bystander" : "down";

    /// <summary>True when the shooter may not hurt this man. He must be of another
    /// faction, carry no weapon and not be attacking. His faction must also hold a
    /// temporary relationship toward the shooter's faction, with a settled
    /// relationship of at least 25 once that override is set aside.</summary>
    internal static bool Bystander(Agent shooter, Agent t)
    {
        try
        {
            if (shooter.Faction == null || t.Faction == null || t.Faction == shooter.Faction) return false;
            if (t.Inventory?.PrimaryWeapon != null || t.Inventory?.SecondaryWeapon != null) return false;
            if (t.Attack != null && t.Attack.IsAttacking) return false; // no mercy for a man who is attacking
            var fm = World.Active?.FactionManager;
            if (fm == null) return false;
            var tf = fm.GetOrInitializeFaction(t.Faction);
            string k = shooter.Faction.DecName;
            // Read the settled relationship with the temporary override set aside.
            if (!tf.TemporaryRelationships.TryGetValue(k, out var tmp)) return false;
            tf.TemporaryRelationships.Remove(k);
            try   { return tf.GetCurrentRelationship(shooter.Faction) >= 25; }
            finally { tf.TemporaryRelationships[k] = tmp; }
        }
        catch { return false; }
    }

    /// <summary>The veto: start the attack on a man standing in reach, or, with
    /// nobody in reach, hold fire when <see cref="DownedTargetRules.Turns"/> says so.
    /// Bystanders are never picked.</summary>
    private static void SpareDowned(Agent a, Task task, Agent cur, double clock)
    {
        Weapon w = null;
        try { w = a.Inventory?.PrimaryWeapon; } catch { }
        TrainingTier tier = CombatCoreMod.TrainingOf(a).Tier;
        List<Agent> near = w == null ? new List<Agent>()
            : Fight.ThreatsNear(a, 8, (w.WeaponDec.IsRanged ? w.WeaponDec.Range : 2f) + 1f)
                   .Where(t => a.Attack.CanAttackTarget(t, out _, w, allowHelp: true) && !Bystander(a, t))
                   .ToList();

        a.Attack.AbortAttack();
        if (!DownedTargetRules.Turns(near.Count > 0))
        {
            DownedHeld++;
            if (DownedHeld <= 20)
                CombatCoreMod.Log($"Target priority: {a.ShortNameOrLabel} ({tier}, {Game.SideOf(a)}) holds fire on {cur.ShortNameOrLabel} — {WhySpared(cur)}, nobody standing in reach");
            return;
        }

        var cand = near.Select(t => (t, c: CandidateOf(a, t, clock))).ToList();
        // Elite: whoever is firing at us, then the nearest; other tiers go by score.
        var pick = tier == TrainingTier.Elite
            ? cand.OrderByDescending(x => x.c.FiringAtUs).ThenBy(x => x.c.DistM).First().t
            : cand.Select(x => (x.t, x.c, s: TargetPriority.Score(x.c, tier)))
                  .OrderByDescending(x => double.IsNaN(x.s) ? double.MinValue : x.s)
                  .ThenBy(x => x.c.DistM).First().t;
        try
        {
            // A current toil aimed at the spared man follows the new pick.
            if (task != null && NpcPosture.CurrentToil?.GetValue(task) is Toil toil
                && ReferenceEquals(toil.AttackTarget, cur))
                toil.AttackTarget = pick;
        }
        catch { }
        a.Attack.TryStartAttack(pick, w, allowRangedAttacks: task == null || task.AllowRangedAttacks);
        MarkOurs(a, pick);
        DownedSpared++;
        if (DownedSpared <= 40)
            CombatCoreMod.Log($"Target priority: {a.ShortNameOrLabel} ({tier}, {Game.SideOf(a)}) leaves {cur.ShortNameOrLabel} ({WhySpared(cur)}) for {pick.ShortNameOrLabel} ({Describe(cand.First(x => ReferenceEquals(x.t, pick)).c)})");
    }

    internal static string Report()
        => $"target priority{(Off ? " (OFF)" : "")}: fresh attacks {Fresh} switched {Switched} (back on its pick {KeptChoice}, unchanged {Unchanged}) downed spared: turned to one standing {DownedSpared}, held fire {DownedHeld}; bystanders spared {BystanderSpared}{(ShootDowned ? " (OFF: shootdowned)" : "")}"
          + (Why.Count == 0 ? "" : " [" + string.Join(", ", Why.Select(kv => $"{kv.Key} {kv.Value}")) + "]");

    private static string Describe(TargetPriority.Candidate c)
        => $"{(c.ArmedRanged ? "gun" : c.ArmedMelee ? "melee" : "unarmed")}{(c.FiringAtUs ? ", firing at us" : "")}{(c.Exposed ? "" : ", in cover")}{(c.HealthRatio < 0.99 ? $", {c.HealthRatio:P0} health" : "")}, {c.DistM:0} m";
}
