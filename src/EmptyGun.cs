/*
 * Changes the game's attack checks through two Harmony patches on AttackController: a postfix on
 * CanAttackTarget rewrites whether a target counts as attackable, and a prefix on TryStartAttack
 * clears allowRanged before the original runs. Both use the same three tests, Dry, Close and
 * Allowed, and leave the actual rules to EmptyGunRules and LauncherRules. The launcher case is
 * tested first and returns, so one call never handles a weapon as both too close and dry. The
 * patches bump the counters that Report prints; Diag is a separate logging pass over the active
 * map.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;

namespace AshCombatCore
{
    /// <summary>Empty guns and close launchers.
    /// Dry    : a pawn whose ranged weapon is out of ammo, with none carried to reload, may attack an
    ///          adjacent target it is allowed to attack (CanAttackTarget is cleared, with line of sight),
    ///          and its attack start is made a melee one instead of a ranged one.
    /// Close  : a launcher within the holding distance of its target is not fired; CanAttackTarget
    ///          then answers only for an allowed, adjacent target, and the attack start goes melee.
    /// Allowed: the target is an agent that is alive, judged by EmptyGunRules on whether it is down,
    ///          whether it has surrendered, and whether it is the pawn's ordered attack target.</summary>
    internal static class EmptyGun
    {
        /// <summary>
        /// Checked once, when the class is first used; Report also reads it to mark the feature
        /// off.
        /// </summary>
        internal static readonly bool Off =
            System.IO.File.Exists(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ashcombatcore.noemptygun"));
        static readonly bool DiagOn =
            System.IO.File.Exists(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ashcombatcore.emptygundiag"));
        /// <summary>
        /// Null if the field is absent; Diag uses ?. so the log then shows an empty value instead
        /// of throwing.
        /// </summary>
        static readonly FieldInfo WeaponState = typeof(PostureController).GetField("curWeaponState", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly FieldInfo ActiveAttack = typeof(AttackController).GetField("activeAttack", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly System.Collections.Generic.Dictionary<Agent, double> DiagAt = new System.Collections.Generic.Dictionary<Agent, double>();
        /// <summary>
        /// The counters only ever grow and are shown by Report.
        /// </summary>
        internal static long Found, Swung, Held, CloseSwung;
        static int _diagLines;

        internal static void Install()
        {
            if (Off) { CombatCoreMod.Log("empty gun OFF (ashcombatcore.noemptygun present)"); return; }
            try
            {
                // DeclaredOnly limits the lookup to methods declared on AttackController itself,
                // not inherited ones.
                MethodInfo can = typeof(AttackController).GetMethod("CanAttackTarget", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                MethodInfo attack = typeof(AttackController).GetMethod("TryStartAttack", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (can == null || attack == null)
                { CombatCoreMod.Log("⚠ empty gun: AttackController.CanAttackTarget/TryStartAttack not found on this build — off"); return; }
                string onC = LoaderHarmony.Postfix(can, typeof(EmptyGun).GetMethod("CanPostfix", BindingFlags.NonPublic | BindingFlags.Static), new Harmony("renrimex.combatcore.emptygun"), "renrimex.combatcore.emptygun");
                LoaderHarmony.Prefix(attack, typeof(EmptyGun).GetMethod("StartPrefix", BindingFlags.NonPublic | BindingFlags.Static), new Harmony("renrimex.combatcore.emptygun"), "renrimex.combatcore.emptygun");
                CombatCoreMod.Log("empty gun on AttackController.CanAttackTarget + TryStartAttack, through " + onC);
            }
            catch (Exception e) { CombatCoreMod.Log("⚠ empty gun not installed: " + e.Message); }
        }

        /// <summary>Diagnostic log, only with ashcombatcore.emptygundiag in the temp folder: for each dry
        /// pawn with a hostile pawn adjacent, at most once per 2 s per pawn and 300 lines in all, what its
        /// weapon, posture, attack, task and mental state say.</summary>
        internal static void Diag()
        {
            // The 300-line cap is tested only here, once per call.
            if (!DiagOn || Off || _diagLines > 300) return;
            // Only there so CanAttackTarget has a ref argument; its value is never read.
            Godot.Vector3 aim = default;
            try
            {
                Map map = World.Active?.ActiveMap;
                if (map == null) return;
                double now = Godot.Time.GetTicksMsec() / 1000.0;
                foreach (Agent a in map.GetSpawnedEntities<Agent>())
                {
                    Weapon held = a.Posture?.HeldWeapon, wep = a.Inventory?.PrimaryWeapon;
                    // Dryness is judged on the primary weapon, not the held one.
                    if (!Dry(a, wep)) continue;
                    // For each dry pawn the spawned agents are scanned again for a hostile one
                    // that is neither dead nor downed and stands within one map cell in any of the
                    // 8 directions.
                    Agent near = System.Linq.Enumerable.FirstOrDefault(map.GetSpawnedEntities<Agent>(),
                        e => e != a && World.Active.FactionManager.IsRelationshipHostile(e.Faction, a.Faction) && !e.IsDeadOrDowned &&
                        MathUtility.IsAdjacent8Way(e.PositionWorld.ToMapSpace(), a.PositionWorld.ToMapSpace()));
                    if (near == null) continue;  // only pawns with a hostile next to them
                    // Throttles each pawn to one line per 2 s, with time in seconds from the
                    // millisecond tick.
                    if (DiagAt.TryGetValue(a, out double t) && now - t < 2) continue;
                    DiagAt[a] = now;
                    _diagLines++;
                    object act = ActiveAttack?.GetValue(a.Attack);
                    bool reach = false;
                    // Called with allowRanged false, which CanPostfix leaves alone, so this logs
                    // the game's own melee reach and sight check.
                    try { reach = a.Attack.CanAttackTarget(near, ref aim, wep, false); } catch { }
                    CombatCoreMod.Log($"EmptyGun diag: {a.ShortNameOrLabel} ({Game.SideOf(a)}) next to {near.ShortNameOrLabel} — held {(held == null ? "NONE" : held.WeaponDec.DecName)}, weaponState {WeaponState?.GetValue(a.Posture)}, changingPosture {a.Posture.IsChangingPosture}, CanAttack {a.Posture.CanAttack}, drafted {a.Combat?.IsDrafted}, attack {(act == null ? "none" : act.GetType().Name + (a.Attack.IsFinished ? " finished" : " running") + " at " + ((act as Attack)?.Target as Agent)?.ShortNameOrLabel)}, task {a.ActiveTask?.GetType().Name} (its target {(a.ActiveTask?.AttackTarget as Agent)?.ShortNameOrLabel}, ranged ok {a.ActiveTask?.AllowRangedAttacks}), ordered {(a.Combat?.AttackTarget as Agent)?.ShortNameOrLabel}, melee reach+sight {reach}, mental {a.Mental?.State?.DecName}; found {Found} swung {Swung}");
                }
            } catch (Exception e) { if (_diagLines++ < 300) CombatCoreMod.Log("EmptyGun diag failed: " + e.Message); }
        }

        /// <summary>Out of ammo and nothing carried with a round to give.</summary>
        static bool Dry(Agent a, Weapon w)
        {
            // Only a ranged weapon on a pawn that is neither dead nor downed can count as dry.
            if (a == null || w == null || a.IsDeadOrDowned || !w.WeaponDec.IsRanged) return false;
            // A weapon that uses no ammo gets a stored count of 0, and EmptyGunRules.Swings makes
            // the call from all three values.
            int ammo = w.UsesAmmo ? a.Inventory.GetStoredQuantity(w.WeaponDec.Ammo) : 0;
            return EmptyGunRules.Swings(w.UsesAmmo, w.CurrentAmmo, ammo);
        }

        /// <summary>A launcher whose ground distance to the target is within the launcher's holding
        /// distance.</summary>
        static bool Close(Agent a, Weapon w, Entity target)
        {
            if (a == null || w == null || target == null || !LauncherRules.IsLauncher(w.WeaponDec.DecName)) return false;
            // Ground distance only: 3 m in X and 4 m in Z gives 5 m, whatever the height
            // difference.
            double dx = a.PositionWorld.X - target.PositionWorld.X;
            double dz = a.PositionWorld.Z - target.PositionWorld.Z;
            return LauncherRules.Holds(true, Math.Sqrt(dx * dx + dz * dz));
        }

        /// <summary>Only a living agent may be the target; the rest is EmptyGunRules' decision on whether
        /// it is down, whether it has surrendered and whether it is the ordered attack target.</summary>
        static bool Allowed(Agent a, Entity target)
        {
            Agent b = target as Agent;
            // A target that is not an agent, has no health, or is dead is never allowed.
            if (b == null || b.Health == null || b.Health.IsDead) return false;
            // Passes whether the target is still up, whether Surrender.Out holds for it, and
            // whether it is the pawn's ordered attack target.
            return EmptyGunRules.Applies(!b.Health.IsDowned, Surrender.Out(b), a.Combat?.AttackTarget == b);
        }

        /// <summary>
        /// ___owner is Harmony's injection of the controller's private owner field; __result is the
        /// game's answer, changed in place.
        /// </summary>
        static void CanPostfix(Agent ___owner, Entity target, ref Godot.Vector3 aimPoint, Weapon weapon, bool allowRanged, ref bool __result)
        {
            try
            {
                // a launcher too close to fire: only an allowed, adjacent target can be attacked
                if (__result && allowRanged && Close(___owner, weapon, target))
                {
                    // The game allowed a ranged attack here; the answer stays yes only for an
                    // allowed target in an adjacent cell, and each refusal counts as held.
                    __result = Allowed(___owner, target)
                        && MathUtility.IsAdjacent8Way(target.PositionWorld.ToMapSpace(), ___owner.PositionWorld.ToMapSpace());
                    if (!__result) Held++;
                    return;
                }
                // a dry gun: an allowed, adjacent, visible target can be attacked after all
                if (__result || !allowRanged || weapon == null || !Dry(___owner, weapon) || !Allowed(___owner, target)) return;
                // Adjacent means within one map cell in any of the 8 directions.
                if (!MathUtility.IsAdjacent8Way(target.PositionWorld.ToMapSpace(), ___owner.PositionWorld.ToMapSpace())) return;
                // aimPoint goes on by ref, so whatever the sight check writes reaches the game's
                // caller.
                if (!LineOfSight.IsVisibleTo(___owner, target, ___owner.Map, ref aimPoint, true)) return;
                // Only reached when the game refused, ranged attacks were permitted, and every
                // test above passed.
                __result = true;
                Found++;
            }
            catch { }
        }

        /// <summary>Makes the attack start a melee one for a launcher too close to its target, and for a
        /// dry gun against an allowed, adjacent target.</summary>
        static void StartPrefix(Agent ___owner, Entity target, Weapon weapon, ref bool allowRanged)
        {
            try
            {
                // Clearing the by-ref allowRanged makes the original method run with ranged
                // attacks off.
                if (allowRanged && Close(___owner, weapon, target))
                {
                    allowRanged = false;
                    CloseSwung++;
                    return;
                }
                // Unlike CanPostfix there is no sight check here; the rules and adjacency are
                // enough to make the start a melee one.
                if (!allowRanged || !Dry(___owner, weapon) || !Allowed(___owner, target)) return;
                if (!MathUtility.IsAdjacent8Way(target.PositionWorld.ToMapSpace(), ___owner.PositionWorld.ToMapSpace())) return;
                allowRanged = false;
                Swung++;
            }
            catch { }
        }

        /// <summary>
        /// One log line with all four counters, tagged OFF when the marker file disabled the
        /// feature.
        /// </summary>
        internal static string Report()
            => $"empty gun: dry pawns cleared to swing {Found}, swung {Swung}; launcher too close: held {Held}, swung {CloseSwung}{(Off ? " (OFF)" : "")}";
    }
}
