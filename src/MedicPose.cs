// A combat medic at work kneels (or lies, when prone) with a bandage in hand, turns
// toward the patient and steps to the spot beside them.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Ascent.Engine;
using Ascent.Entities;
using Dec;
using Godot;
using HarmonyLib;

namespace AshCombatCore {
    /// <summary>
    /// Overrides how a Human is drawn while CombatMedic reports them with hands on a patient.
    /// Remember maps each humanoid animation tree to its agent, so Params can swap in a kneeling or
    /// prone wrap clip at the progress time of the work. Drawn smoothly turns the rig toward the
    /// patient's chest and nudges the body toward CombatMedic's chosen spot. Attachments holsters
    /// the held weapon and shows a bandage. Facing holds each posed medic's smoothed yaw, which
    /// lets Drawn restore the game's own facing once the work ends; each hook is gated on
    /// CombatMedic.AnyHandsOn and only the first failure is logged.
    /// </summary>
    internal static class MedicPose {
        /// <summary>
        /// Names looked up in Dec databases; a missing entry makes WrapClip or Attachments do nothing
        /// rather than fail.
        /// </summary>
        private const string Kneeling = "AshMed_Medic_Wrap_Kneel";
        private const string Lying = "AshMed_Medic_Wrap_Prone";
        private const string Bandage = "AshMed_ToolBandage";

        // how far the body steps toward the spot beside the patient, per rendered frame
        private const float StepPerFrame = 0.012f;

        // time constant of the medic's turn toward the patient, in seconds
        private const float TurnS = 0.22f;

        /// <summary>
        /// Weak keys, so an entry goes away with its tree; only Humans are stored, which keeps
        /// Params from posing other agents.
        /// </summary>
        private static readonly ConditionalWeakTable<AgentAnimationTree, Agent> Trees =
            new ConditionalWeakTable<AgentAnimationTree, Agent>();
        /// <summary>
        /// Smoothed yaw in radians per posed medic; an entry means Drawn has taken over that rig's
        /// rotation and must restore it when the work ends.
        /// </summary>
        private static readonly Dictionary<Agent, float> Facing = new Dictionary<Agent, float>();
        /// <summary>
        /// Private renderer fields, resolved by reflection once when the class is initialised.
        /// </summary>
        private static readonly FieldInfo OwnerF =
            typeof(EntityRenderer).GetField("Owner", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo RenderNodeF =
            typeof(RigRenderer).GetField("RenderNode", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo SkeletonF =
            typeof(RigRenderer).GetField("Skeleton", BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// Set by the first failure, so a broken hook logs once instead of every frame.
        /// </summary>
        private static bool _warned;
        /// <summary>
        /// Time of each posed medic's previous Drawn call in microseconds; a medic without one
        /// counts from 0, so his first dt hits the cap.
        /// </summary>
        private static readonly Dictionary<Agent, ulong> Usec = new Dictionary<Agent, ulong>();

        internal static void Install() {
            try {
                Harmony h = new Harmony("renrimex.combatcore.medicpose");

                // remember who each humanoid tree is for, once, when the rig is built
                string done = LoaderHarmony.Postfix(
                    typeof(AgentAnimationTree).GetMethod("Initialize"),
                    typeof(MedicPose).GetMethod("Remember", BindingFlags.Static | BindingFlags.NonPublic),
                    h, "renrimex.combatcore.medicpose");

                // the body: a medic with hands on a patient plays the wrap clip
                LoaderHarmony.Prefix(
                    typeof(AgentAnimationTree).GetMethod("UpdateParams"),
                    typeof(MedicPose).GetMethod("Params", BindingFlags.Static | BindingFlags.NonPublic),
                    h, "renrimex.combatcore.medicpose");

                // the facing and the step beside the patient (see Drawn below)
                LoaderHarmony.Postfix(
                    typeof(RigRenderer).GetMethod("OnUpdate"),
                    typeof(MedicPose).GetMethod("Drawn", BindingFlags.Static | BindingFlags.NonPublic),
                    h, "renrimex.combatcore.medicpose");

                // the hands: a bandage instead of the gun that was in them
                LoaderHarmony.Postfix(
                    typeof(RigNode).GetMethod("GetCurrentAttachments", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
                    typeof(MedicPose).GetMethod("Attachments", BindingFlags.Static | BindingFlags.NonPublic),
                    h, "renrimex.combatcore.medicpose");

                CombatCoreMod.Log("medic pose on (" + done + ")");
            } catch (System.Exception ex) { CombatCoreMod.Log("medic pose not installed: " + ex.Message); }
        }

        // the clip a medic kneels or lies to, or null where the humanoid tree has no
        // such clip — the caller falls back to the game's own pose
        private static ActionAnimType WrapClip(Agent a) {
            // Posture picks the prone or kneeling clip, which is returned only if the Humanoid
            // tree lists it among its actions.
            ActionAnimType t = Database<ActionAnimType>.Get(a.Posture.GetCurrentPosture() == PostureTypeOf.Prone ? Lying : Kneeling);
            AnimTreeDec tree = Database<AnimTreeDec>.Get("Humanoid");
            return t != null && tree?.Actions != null && tree.Actions.ContainsKey(t) ? t : null;
        }

        // where the hands go for a bandage: the patient's chest bone, else his position
        internal static Vector3 BodyOf(Agent d) {
            // Falls back to the agent's position when there is no rig, skeleton or chest bone.
            return Bone(d, "DEF-Chest") ?? d.PositionWorld;
        }

        // a spot beside the patient's body, on the medic's side of it: across the
        // line from hips to chest when the hips bone is far enough from the chest,
        // else straight toward the medic, else where the medic already stands
        internal static Vector3 BesideBody(Agent d, Vector3 medic, float metres) {
            Vector3 body = BodyOf(d);
            Vector3 toMedic = new Vector3(medic.X - body.X, 0, medic.Z - body.Z);
            Vector3? hips = Bone(d, "DEF-Hips");
            if (hips.HasValue) {
                Vector3 across = new Vector3(body.X - hips.Value.X, 0f, body.Z - hips.Value.Z);
                // The hips-to-chest axis is used only when it is longer than 0.15 m horizontally;
                // shorter, the direct rule below applies.
                if (across.Length() > 0.15f) {
                    // Worked case: hips (0,0,0) and chest (0,0,0.5) give across (0,0,0.5) and
                    // right (-1,0,0); a medic at (2,0,0.5) gives toMedic (2,0,0) and a dot of
                    // -2, so the spot is chest + (metres,0,0), on the medic's side.
                    Vector3 right = new Vector3(-across.Z, 0, across.X).Normalized();
                    return body + (right.Dot(toMedic) >= 0 ? right : -right) * metres;
                }
            }
            // A medic within 0.01 m of the body horizontally gives no direction, so their own
            // position is returned.
            return toMedic.Length() > 0.01f ? body + toMedic.Normalized() * metres : medic;
        }

        private static Vector3? Bone(Agent d, string name) {
            try {
                // Every failure, reflection included, yields null so that callers fall back.
                if (!(d.Renderer is RigRenderer r)) return null;
                Skeleton3D skel = SkeletonF.GetValue(r) as Skeleton3D;
                if (skel == null) return null;
                int i = skel.FindBone(name);
                // FindBone gives -1 for a missing bone; otherwise the bone's pose goes to world
                // space through the skeleton's global transform.
                return i < 0 ? (Vector3?) null : skel.GlobalTransform * skel.GetBoneGlobalPose(i).Origin;
            } catch { return null; }
        }

        // the tree belongs to a Human, nothing else
        private static void Remember(AgentAnimationTree __instance, Agent agent) {
            // AddOrUpdate lets a reinitialised tree point at its current agent.
            if (agent is Human) Trees.AddOrUpdate(__instance, agent);
        }

        // a medic with hands on a patient plays the wrap clip, at the time the work has reached
        private static void Params(AgentAnimationTree __instance, ref AnimStateData state) {
            // An action the game already chose is left alone, as are downed or dead bodies;
            // AnyHandsOn skips all work when no medic is busy.
            if (!CombatMedic.AnyHandsOn || state.ActionType != null || state.IsDowned || state.IsDead) return;
            try {
                // Nothing changes while the medic is switching posture, so the game's own
                // transition plays.
                if (!Trees.TryGetValue(__instance, out Agent d) || CombatMedic.HandsOn(d, out float time) == null || d.Posture.IsChangingPosture) return;
                ActionAnimType t = WrapClip(d);
                if (t == null) return;
                state.ActionType = t;
                // The time from HandsOn holds the clip at the point the treatment has reached.
                state.ActionTime = time;
            } catch (System.Exception ex) { Warn(ex); }
        }

        private static void Drawn(RigRenderer __instance) {
            // also runs once after the work ends, to turn a medic back the way the
            // game means to have him
            if (!CombatMedic.AnyHandsOn && Facing.Count == 0) return;
            try {
                if (!(OwnerF.GetValue(__instance) is Agent d) || !(RenderNodeF.GetValue(__instance) is RigNode rig)) return;
                Agent patient = CombatMedic.HandsOn(d, out _);
                // Facing.Remove is true only for a medic whose rig was turned, so the reset to the
                // agent's own rotation and position happens once.
                if (patient == null || WrapClip(d) == null) {          // done or broken off
                    if (Facing.Remove(d)) {
                        Usec.Remove(d);
                        rig.GlobalTransform = new Transform3D(
                            Basis.FromEuler(d.Rotation, EulerOrder.Yxz), d.PositionWorld);
                    }
                    return;
                }

                rig.DisableLookModifier("Aim");                    // the head is IK, after OnUpdate

                // turn toward the patient's body, and step toward the spot beside it
                ulong now = Time.GetTicksUsec();
                // dt is capped at 0.1 s: a medic's first call, from 0, blends 1-exp(-0.1/0.22) ≈
                // 0.37 of the way, while at 60 fps each frame covers about 7% of the remaining
                // angle.
                float dt = Mathf.Min(0.1f, (now - Usec.GetValueOrDefault(d)) / 1e6f);
                Usec[d] = now;
                // A medic without an entry starts from the agent's own yaw, so the turn begins
                // where the game left them.
                float wasF = Facing.TryGetValue(d, out float f) ? f : d.Rotation.Y;
                f = Mathf.LerpAngle(wasF, MathUtility.CalculateFacingTo(d.PositionWorld, BodyOf(patient)), 1 - Mathf.Exp(-dt / TurnS));
                Facing[d] = f;
                if (CombatMedic.StepTo(d, out Vector3 want)
                    && !(d.ActiveTask is Ascent.AI.TaskMove)            // a move order walks him itself
                    && d.PositionWorld.DistanceTo(want) > 0.01f) {      // not there yet
                    // The step is per frame, not per second: 0.012 m at 60 fps is about 0.72 m/s,
                    // and slower at lower frame rates; MoveToward does not overshoot want.
                    d.MoveTo(d.PositionWorld.MoveToward(want, StepPerFrame));
                }
                // Only the rotation is replaced; the rig keeps its current position.
                rig.GlobalTransform = new Transform3D(new Basis(Vector3.Up, f), rig.GlobalPosition);
            } catch (System.Exception ex) { Warn(ex); }
        }

        private static void Attachments(RigNode __instance, ref AttachmentData __result) {
            if (!CombatMedic.AnyHandsOn) return;
            try {
                Agent d = __instance.TrackedAgent;
                // Attachments change only when the agent is treating and a wrap clip exists, the
                // same conditions under which Params poses.
                if (d == null || CombatMedic.HandsOn(d, out _) == null || WrapClip(d) == null) return;
                Weapon w = __result.HeldWeapon;                    // the gun he was carrying
                if (w != null) {                                   // goes to its holster
                    __result.HeldWeapon = null;
                    // Back-holstered weapons go to the right shoulder, all others to the right
                    // hip.
                    if (w.WeaponDec.HolsterType == WeaponHolsterType.Back) __result.RightShoulderWeapon = w;
                    else __result.RightHipWeapon = w;
                }
                // Without the bandage dec the weapon is still holstered, but no tool shows.
                if (Database<DisplayToolDec>.Get(Bandage) is DisplayToolDec bandage) __result.DisplayTool = bandage;
            } catch (System.Exception ex) { Warn(ex); }
        }

        private static void Warn(System.Exception ex) {
            if (_warned) return;
            _warned = true;
            CombatCoreMod.Log("medic pose: " + ex.GetType().Name + ": " + ex.Message);
        }
    }
}
