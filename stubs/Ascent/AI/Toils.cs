// Stand-in for the game: the toils the game's tasks are made of. ToilMove walks (or runs) a tile path
// the map's pathfinder gives; ToilMoveToContact closes in until the target can be attacked; ToilFight
// and ToilCombatIdle attack through the agent's AttackController; ToilWait stands a while, facing a
// way; ToilTend treats a patient's wounds with the medicine the medic carries.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Godot;

namespace Ascent.AI
{
    public class ToilMove : Toil
    {
        internal const float WalkSpeed = 1.6f, RunSpeed = 4f;   // metres per second, standing

        private readonly Vector3 destination;
        private readonly Pathfinder.PathEndBehavior end;
        private readonly bool hauling;
        private bool isWalking;
        private List<Vector3I> path;
        private int next;

        public ToilMove(Vector3 destination, Pathfinder.PathEndBehavior end, bool walking, bool hauling)
        {
            this.destination = destination;
            this.end = end;
            isWalking = walking;
            this.hauling = hauling;
        }

        /// <summary>This frame's speed as a share of a standing run; 0 while not moving.</summary>
        public float SpeedFactor { get; private set; }

        internal bool Failed => path == null;

        protected internal override void Start()
        {
            path = agent.Map?.Pathfinder.GetFullPath(agent.PositionWorld.ToMapSpace(), destination.ToMapSpace(), end, agent).pathMapSpace;
            next = path != null && path.Count > 0 && path[0] == agent.PositionWorld.ToMapSpace() ? 1 : 0;
        }

        protected internal override bool Tick(float dt)
        {
            SpeedFactor = 0f;
            if (path == null) return true;
            if (next >= path.Count) return true;
            bool last = next == path.Count - 1;
            Vector3 to = last && end == Pathfinder.PathEndBehavior.Exact && path[next] == destination.ToMapSpace()
                ? destination : path[next].ToWorldSpace();
            to.Y = agent.PositionWorld.Y;
            float factor = Moves.PostureFactor(agent) * (hauling ? 0.5f : 1f) * (isWalking ? WalkSpeed / RunSpeed : 1f);
            float step = RunSpeed * factor * dt;
            Vector3 at = agent.PositionWorld;
            Moves.Face(agent, to);
            SpeedFactor = factor;
            if (at.DistanceTo(to) <= step) { agent.MoveTo(to); next++; return next >= path.Count; }
            agent.MoveTo(at.MoveToward(to, step));
            return false;
        }

        protected internal override string Describe() => (isWalking ? "walking" : "running") + " to " + destination.ToMapSpace();
    }

    /// <summary>Closes in on a target until it can be attacked from where the agent stands.</summary>
    public class ToilMoveToContact : Toil
    {
        private readonly bool allowRanged;
        private ToilMove leg;
        private float repathIn;

        public ToilMoveToContact(Entity target, bool allowRanged) { AttackTarget = target; this.allowRanged = allowRanged; }

        protected internal override bool Tick(float dt)
        {
            if (AttackTarget == null || !AttackTarget.IsSpawned) return true;
            Vector3 aim = default;
            if (agent.Attack.CanAttackTarget(AttackTarget, ref aim, Moves.Weapon(agent), allowRanged)) return true;
            repathIn -= dt;
            if (leg == null || repathIn <= 0f)
            {
                leg = new ToilMove(AttackTarget.PositionWorld, Pathfinder.PathEndBehavior.Adjacent, false, false) { agent = agent };
                leg.Start();
                repathIn = 1f;
                if (leg.Failed) return true;      // no way there: the fight that follows gives up
            }
            if (leg.Tick(dt)) repathIn = 0f;
            return false;
        }

        protected internal override string Describe() => "closing in on " + (AttackTarget as Agent)?.ShortNameOrLabel;
    }

    /// <summary>Attacks its target until the target falls, or cannot be attacked from here for a while.</summary>
    public class ToilFight : Toil
    {
        private readonly bool allowRanged;
        private float outOfReach;

        public ToilFight(Entity target, bool allowRanged) { AttackTarget = target; this.allowRanged = allowRanged; }

        protected internal override bool Tick(float dt)
        {
            Agent foe = AttackTarget as Agent;
            if (AttackTarget == null || !AttackTarget.IsSpawned || foe != null && foe.IsDeadOrDowned) return true;
            Moves.Face(agent, AttackTarget.PositionWorld);
            AttackController c = agent.Attack;
            if (c.IsAttacking && !c.IsFinished) { outOfReach = 0f; return false; }
            Vector3 aim = default;
            Weapon w = Moves.Weapon(agent);
            if (c.CanAttackTarget(AttackTarget, ref aim, w, allowRanged) && c.TryStartAttack(AttackTarget, w, allowRanged)) { outOfReach = 0f; return false; }
            outOfReach += dt;
            return outOfReach > 1.5f;
        }

        protected internal override void End()
        {
            if (agent.Attack.IsAttacking) agent.Attack.AbortAttack();
        }

        protected internal override string Describe() => "fighting " + (AttackTarget as Agent)?.ShortNameOrLabel;
    }

    /// <summary>Holds the spot and fights whatever hostile comes into reach; it does not end by itself.</summary>
    public class ToilCombatIdle : Toil
    {
        private readonly Func<bool> allowRanged;

        public ToilCombatIdle(Func<bool> allowRanged) { this.allowRanged = allowRanged; }

        protected internal override bool Tick(float dt)
        {
            Moves.Engage(agent, allowRanged());
            return false;
        }

        protected internal override string Describe() => "holding";
    }

    /// <summary>Stands for a while, facing a way if given one; a watcher fights what comes into reach.</summary>
    public class ToilWait : Toil
    {
        private readonly Direction? facing;
        private readonly bool engage;
        private float left;

        public ToilWait(float seconds, Direction? facing, bool engage) { left = seconds; this.facing = facing; this.engage = engage; }

        protected internal override bool Tick(float dt)
        {
            if (facing.HasValue) Moves.Face(agent, agent.PositionWorld + Moves.Toward(facing.Value));
            if (engage) Moves.Engage(agent, true);
            left -= dt;
            return left <= 0f;
        }

        protected internal override string Describe() => facing.HasValue ? "watching " + facing.Value : "waiting";
    }

    /// <summary>Treats a patient's wounds, worst first, one at a time; each takes work in proportion to
    /// its size, and is then closed with the medicine the medic carries (or bare-handed).</summary>
    public class ToilTend : Toil
    {
        private readonly Agent patient;
        private Item medicine;
        private Injury wound;
        private float progress;

        public ToilTend(Agent medic, Agent patient, Item medicine, Injury wound)
        {
            agent = medic;
            this.patient = patient;
            this.medicine = medicine;
            this.wound = wound;
        }

        protected internal override bool Tick(float dt)
        {
            if (patient == null || !patient.IsSpawned || patient.Health.IsDead) return true;
            if (agent.PositionWorld.DistanceTo(patient.PositionWorld) > 2f) return true;
            if (wound == null || wound.IsTreated) wound = Medicine.WorstUntreated(patient);
            if (wound == null) return true;
            Moves.Face(agent, patient.PositionWorld);
            progress += dt * Medicine.WorkSpeed(agent);
            if (progress < Medicine.WorkFor(wound)) return false;
            medicine = Medicine.Carve(agent, HealthUtility.CalculateMedicineRequired(wound.Amount));
            CompleteWork();
            progress = 0f;
            wound = null;
            return false;
        }

        /// <summary>Closes the wound: its bleeding stops, and it heals at a quality set by the medicine
        /// used and the medic's skill. The medicine is used up.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CompleteWork()
        {
            if (wound == null || wound.IsTreated) return;
            float quality = Medicine.Quality(agent, medicine);
            wound.Treat(quality);
            if (medicine != null && !medicine.IsDestroyed) medicine.Destroy();
            medicine = null;
        }

        protected internal override string Describe() => "tending " + patient?.ShortNameOrLabel;
    }

    /// <summary>What several toils share: facing, speed by posture, the weapon in use, fighting from the spot.</summary>
    internal static class Moves
    {
        internal static void Face(Agent a, Vector3 to)
        {
            Vector3 d = to - a.PositionWorld;
            if (d.X * d.X + d.Z * d.Z < 1e-6f) return;
            a.Rotation = new Vector3(0f, MathUtility.CalculateFacingTo(a.PositionWorld, to), 0f);
        }

        internal static Vector3 Toward(Direction d) => d switch
        {
            Direction.North => new Vector3(0, 0, -1),
            Direction.South => new Vector3(0, 0, 1),
            Direction.East => new Vector3(1, 0, 0),
            _ => new Vector3(-1, 0, 0),
        };

        internal static float PostureFactor(Agent a)
        {
            PostureType p = a.Posture?.GetCurrentPosture();
            return p == PostureTypeOf.Prone ? 0.2f : p == PostureTypeOf.Crouching ? 0.5f : 1f;
        }

        /// <summary>The weapon the agent fights with: the task's required one, else the one held, else the primary.</summary>
        internal static Weapon Weapon(Agent a) => a.ActiveTask?.RequiredWeapon ?? a.Posture?.HeldWeapon ?? a.Inventory?.PrimaryWeapon;

        /// <summary>Starts an attack on the best target in reach, when not attacking already.</summary>
        internal static void Engage(Agent a, bool allowRanged)
        {
            AttackController c = a.Attack;
            if (c.IsAttacking && !c.IsFinished) return;
            Weapon w = Weapon(a);
            if (c.TryFindTarget(out Entity target, w)) c.TryStartAttack(target, w, allowRanged);
        }
    }
}
