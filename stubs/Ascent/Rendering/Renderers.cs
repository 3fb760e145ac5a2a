// Stand-in for the game: how an agent is drawn, without drawing. Each spawned agent has a rig renderer
// with a render node (the body's transform), a humanoid skeleton and an animation tree. Every frame
// OnUpdate puts the node where the agent stands, feeds the tree the agent's state and takes the
// attachments (what is in the hands, what is holstered); the head then turns toward what the agent
// aims at unless that look is switched off for the frame. The mod's patches set and read this state.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Ascent.AI;
using Ascent.Engine;
using Godot;

namespace Ascent.Entities
{
    public abstract class EntityRenderer
    {
        protected readonly Entity Owner;

        protected EntityRenderer(Entity owner) { Owner = owner; }

        /// <summary>No body of an agent is a collider in the physics world here, so there is none to leave out of a ray.</summary>
        public List<Rid> ColliderRids { get; } = new List<Rid>();

        /// <summary>Where rounds leave the weapon: ahead of the shoulder, at the height the posture gives,
        /// pointing the way the entity faces.</summary>
        public Transform3D GetWeaponMuzzle()
        {
            Vector3 at = Owner.PositionWorld;
            float yaw = Owner.Rotation.Y;
            Vector3 ahead = new Basis(Vector3.Up, yaw) * Vector3.Back;
            if (Mathf.Abs(Mathf.AngleDifference(MathUtility.CalculateFacingTo(at, at + ahead), yaw)) > 0.1f) ahead = -ahead;
            PostureType p = (Owner as Agent)?.Posture?.GetCurrentPosture();
            float h = p == PostureTypeOf.Prone ? 0.25f : p == PostureTypeOf.Crouching ? 0.95f : 1.45f;
            return new Transform3D(new Basis(Vector3.Up, yaw), at + new Vector3(0, h, 0) + ahead * 0.7f);
        }

        internal abstract void Update();
    }

    public class RigRenderer : EntityRenderer
    {
        private static readonly (string bone, string parent, Vector3 rest)[] Bones =
        {
            ("DEF-Hips", null, new Vector3(0, 0.95f, 0)),
            ("DEF-Spine", "DEF-Hips", new Vector3(0, 0.15f, 0)),
            ("DEF-Chest", "DEF-Spine", new Vector3(0, 0.2f, 0)),
            ("DEF-Neck", "DEF-Chest", new Vector3(0, 0.25f, 0)),
            ("DEF-Head", "DEF-Neck", new Vector3(0, 0.1f, 0)),
            ("DEF-UpperArm.L", "DEF-Chest", new Vector3(0.2f, 0.2f, 0)),
            ("DEF-Forearm.L", "DEF-UpperArm.L", new Vector3(0, -0.28f, 0)),
            ("DEF-Hand.L", "DEF-Forearm.L", new Vector3(0, -0.26f, 0)),
            ("DEF-UpperArm.R", "DEF-Chest", new Vector3(-0.2f, 0.2f, 0)),
            ("DEF-Forearm.R", "DEF-UpperArm.R", new Vector3(0, -0.28f, 0)),
            ("DEF-Hand.R", "DEF-Forearm.R", new Vector3(0, -0.26f, 0)),
            ("DEF-Thigh.L", "DEF-Hips", new Vector3(0.1f, -0.05f, 0)),
            ("DEF-Shin.L", "DEF-Thigh.L", new Vector3(0, -0.45f, 0)),
            ("DEF-Foot.L", "DEF-Shin.L", new Vector3(0, -0.42f, 0)),
            ("DEF-Thigh.R", "DEF-Hips", new Vector3(-0.1f, -0.05f, 0)),
            ("DEF-Shin.R", "DEF-Thigh.R", new Vector3(0, -0.45f, 0)),
            ("DEF-Foot.R", "DEF-Shin.R", new Vector3(0, -0.42f, 0)),
        };

        protected readonly RigNode RenderNode;
        protected readonly Skeleton3D Skeleton;

        public RigRenderer(Agent owner) : base(owner)
        {
            RenderNode = new RigNode(owner);
            Skeleton = new Skeleton3D();
            foreach (var (bone, parent, rest) in Bones)
            {
                int i = Skeleton.AddBone(bone);
                if (parent != null) Skeleton.SetBoneParent(i, Skeleton.FindBone(parent));
                Skeleton.SetBoneRest(i, new Transform3D(Basis.Identity, rest));
            }
            RenderNode.AddChild(Skeleton);
            RenderNode.AnimationTree.Initialize(owner);
        }

        /// <summary>The frame's drawing pass for this agent.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUpdate()
        {
            Agent a = (Agent)Owner;
            RenderNode.GlobalTransform = new Transform3D(Basis.FromEuler(a.Rotation), a.PositionWorld);
            for (int i = 0; i < Skeleton.GetBoneCount(); i++)
            {
                Transform3D rest = Skeleton.GetBoneRest(i);
                Skeleton.SetBonePosePosition(i, rest.Origin);
                Skeleton.SetBonePoseRotation(i, rest.Basis.GetRotationQuaternion());
            }
            Toil toil = a.ActiveTask?.CurrentToil;
            var state = new AnimStateData
            {
                IsDead = a.Health.IsDead,
                IsDowned = a.IsDeadOrDowned && !a.Health.IsDead,
                Posture = a.Posture?.GetCurrentPosture(),
                Moving = toil is ToilMove m && m.SpeedFactor > 0f,
                ActionType = toil?.AnimType,
            };
            RenderNode.AnimationTree.UpdateParams(ref state);
            RenderNode.Attachments = RenderNode.GetCurrentAttachments();
        }

        internal override void Update()
        {
            OnUpdate();
            RenderNode.ApplyLook(Skeleton);
        }
    }

    /// <summary>The agent's body node: its transform, its animation tree and what it carries.</summary>
    public class RigNode : Node3D
    {
        private readonly HashSet<string> lookOff = new HashSet<string>();

        internal RigNode(Agent agent)
        {
            TrackedAgent = agent;
            AnimationTree = new AgentAnimationTree();
        }

        public Agent TrackedAgent { get; }

        public AgentAnimationTree AnimationTree { get; }

        /// <summary>What the body showed this frame: the weapon in hand, the holstered ones, a tool.</summary>
        public AttachmentData Attachments { get; internal set; }

        /// <summary>Switches a look modifier off for this frame ("Aim": the head turning to the aim point).</summary>
        public void DisableLookModifier(string name) => lookOff.Add(name);

        /// <summary>The weapon in the hands and the others on the body, each where its holster type puts it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AttachmentData GetCurrentAttachments()
        {
            var d = new AttachmentData { HeldWeapon = TrackedAgent.Posture?.HeldWeapon };
            foreach (Weapon w in new[] { TrackedAgent.Inventory?.PrimaryWeapon, TrackedAgent.Inventory?.SecondaryWeapon })
            {
                if (w == null || w == d.HeldWeapon) continue;
                if (w.WeaponDec.HolsterType == WeaponHolsterType.Back) d.RightShoulderWeapon = w;
                else d.RightHipWeapon = w;
            }
            return d;
        }

        // The head turns toward what the agent aims at, unless the look was switched off this frame.
        internal void ApplyLook(Skeleton3D skel)
        {
            int head = skel.FindBone("DEF-Head");
            if (!lookOff.Contains("Aim") && head >= 0 && TrackedAgent.Attack.IsAttacking)
            {
                float yaw = Mathf.AngleDifference(TrackedAgent.Rotation.Y, MathUtility.CalculateFacingTo(GlobalPosition, TrackedAgent.Attack.AimTarget));
                skel.SetBonePoseRotation(head, new Quaternion(Vector3.Up, yaw));
            }
            lookOff.Clear();
        }
    }

    public struct AttachmentData
    {
        public Weapon HeldWeapon;
        public Weapon RightShoulderWeapon;
        public Weapon RightHipWeapon;
        public DisplayToolDec DisplayTool;
    }

    /// <summary>What the animation tree is fed each frame.</summary>
    public struct AnimStateData
    {
        public bool IsDead, IsDowned, Moving;
        public PostureType Posture;
        public ActionAnimType ActionType;
        public float ActionTime;
    }

    /// <summary>Picks the clip the body plays from the state it is fed.</summary>
    public class AgentAnimationTree
    {
        private AnimTreeDec tree;

        /// <summary>The state last fed, and the clip and time it chose.</summary>
        public AnimStateData State { get; private set; }
        public string Clip { get; private set; }
        public float ClipTime { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize(Agent agent)
        {
            tree = global::Dec.Database<AnimTreeDec>.Get(agent is Human ? "Humanoid" : agent.GetType().Name);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateParams(ref AnimStateData state)
        {
            State = state;
            if (state.ActionType != null && tree?.Actions != null && tree.Actions.TryGetValue(state.ActionType, out string clip))
            {
                Clip = clip;
                ClipTime = state.ActionTime;
                return;
            }
            ClipTime = 0f;
            Clip = state.IsDead ? "Dead" : state.IsDowned ? "Downed"
                : (state.Posture?.DecName ?? "Standing") + (state.Moving ? "_Move" : "_Idle");
        }
    }

    /// <summary>An action a body can play (treating, dragging ...): the animation set it belongs to, and its clip.</summary>
    public class ActionAnimType : global::Dec.Dec
    {
        public AnimTreeDec tree;
        public string clip;
    }

    /// <summary>A body's animation set; its actions are the action types that name it.</summary>
    public class AnimTreeDec : global::Dec.Dec
    {
        public Dictionary<ActionAnimType, string> Actions
            => global::Dec.Database<ActionAnimType>.List.Where(a => a.tree == this).ToDictionary(a => a, a => a.clip ?? a.DecName);
    }

    /// <summary>A tool shown in the hands (a bandage, a hammer).</summary>
    public class DisplayToolDec : global::Dec.Dec { }

    public partial class Entity
    {
        public EntityRenderer Renderer { get; internal set; }
    }
}
