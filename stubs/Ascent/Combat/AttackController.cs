// Stand-in for the game: an agent's attacks. It tells whether a target can be attacked from where the
// agent stands (a shot needs range, rounds and a line of sight; a blow needs the target next to it;
// with ranged attacks allowed, a ranged weapon only shoots), starts a ranged or melee attack, finds a
// target for an agent holding its ground, and runs the attack under way each frame.
using System.Linq;
using System.Runtime.CompilerServices;
using Ascent.Engine;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;

namespace Ascent.Entities
{
    public class AttackController
    {
        private const float StallS = 3f;   // an attack held this long without progress is given up

        private readonly Agent owner;
        private Attack activeAttack;
        private float stalled;

        public AttackController(Agent owner) { this.owner = owner; }

        public bool IsAttacking => activeAttack != null;

        public bool IsFinished => activeAttack == null || activeAttack.Finished;

        /// <summary>Where the attack under way aims.</summary>
        public Vector3 AimTarget => activeAttack?.AimPoint ?? owner.PositionWorld;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanAttackTarget(Entity target, ref Vector3 aimPoint, Weapon weapon, bool allowRanged)
            => Shoots(weapon, allowRanged) ? CanShoot(target, weapon, ref aimPoint) : CanStrike(target, ref aimPoint);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryStartAttack(Entity target, Weapon weapon, bool allowRanged)
        {
            if (target == null || owner.IsDeadOrDowned || IsAttacking && !IsFinished) return false;
            Vector3 aim = default;
            bool shot = Shoots(weapon, allowRanged);
            if (shot && CanShoot(target, weapon, ref aim)) activeAttack = new RangedAttack(owner, target, weapon, aim);
            else if (!shot && CanStrike(target, ref aim)) activeAttack = new MeleeAttack(owner, target, weapon, aim);
            else return false;
            stalled = 0f;
            return true;
        }

        /// <summary>The nearest hostile agent this one can attack from here, standing ones before fallen ones.</summary>
        public bool TryFindTarget(out Entity target, Weapon weapon)
        {
            target = null;
            if (owner.Map == null || owner.Faction == null) return false;
            foreach (Agent e in owner.Map.GetSpawnedEntities<Agent>()
                .Where(e => e != owner && e.Faction != null && !e.Health.IsDead
                    && World.Active.FactionManager.IsRelationshipHostile(owner.Faction, e.Faction))
                .OrderBy(e => e.IsDeadOrDowned).ThenBy(e => e.PositionWorld.DistanceSquaredTo(owner.PositionWorld)))
            {
                Vector3 aim = default;
                if (CanAttackTarget(e, ref aim, weapon, true)) { target = e; return true; }
            }
            return false;
        }

        public void AbortAttack() => activeAttack = null;

        /// <summary>One frame of the attack under way; a finished one is cleared.</summary>
        internal void Tick(float dt)
        {
            if (activeAttack == null) return;
            if (activeAttack.Finished) { activeAttack = null; return; }
            int steps = activeAttack.Steps;
            activeAttack.Progress(dt);
            stalled = activeAttack.Steps != steps ? 0f : stalled + dt;
            if (stalled > StallS) activeAttack = null;
        }

        // With ranged attacks allowed, a ranged weapon only shoots: no blow when a shot is impossible.
        private static bool Shoots(Weapon weapon, bool allowRanged) => allowRanged && weapon != null && weapon.WeaponDec.IsRanged;

        private bool CanShoot(Entity target, Weapon weapon, ref Vector3 aimPoint)
        {
            if (target == null || !target.IsSpawned || weapon == null || !weapon.WeaponDec.IsRanged || owner.Map == null) return false;
            if (target is Agent foe && foe.Health.IsDead) return false;
            if (owner.PositionWorld.DistanceTo(target.PositionWorld) > weapon.WeaponDec.Range) return false;
            if (weapon.UsesAmmo && weapon.CurrentAmmo <= 0 && owner.Inventory.GetStoredQuantity(weapon.WeaponDec.Ammo) <= 0) return false;
            return LineOfSight.IsVisibleTo(owner, target, owner.Map, ref aimPoint, true);
        }

        private bool CanStrike(Entity target, ref Vector3 aimPoint)
        {
            if (target == null || !target.IsSpawned || owner.Map == null) return false;
            if (target is Agent foe && foe.Health.IsDead) return false;
            Vector3I a = owner.PositionWorld.ToMapSpace(), b = target.PositionWorld.ToMapSpace();
            if (a != b && !MathUtility.IsAdjacent8Way(a, b)) return false;
            return LineOfSight.IsVisibleTo(owner, target, owner.Map, ref aimPoint, true);
        }
    }
}

namespace Ascent.Entities
{
    /// <summary>The game's other forms of the two calls, as some callers write them.</summary>
    public static class AttackControllerForms
    {
        /// <summary>Can the target be attacked, shot or struck, handing out the aim point. The stand-in always
        /// demands a line of sight, so forceLoS and allowHelp change nothing.</summary>
        public static bool CanAttackTarget(this AttackController c, Entity target, out Vector3 aimPoint, Weapon weapon,
            bool forceLoS = false, bool allowHelp = false)
        {
            aimPoint = default;
            return c.CanAttackTarget(target, ref aimPoint, weapon, true);
        }

        public static bool TryStartAttack(this AttackController c, Entity target, Weapon weapon, bool allowRangedAttacks)
            => c.TryStartAttack(target, weapon, allowRangedAttacks);
    }
}
