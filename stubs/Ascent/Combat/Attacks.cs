// Stand-in for the game: one attack of an agent on a target. A ranged attack aims, then fires its
// burst (a projectile per round, from the muzzle, with the weapon's spread), reloading from the
// inventory when the magazine runs dry, and rests its cycle time before it is finished. A melee
// attack winds up and lands one blow on a target still next to the attacker.
using System.Runtime.CompilerServices;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Maps;
using Godot;

namespace Ascent.Entities
{
    public abstract class Attack
    {
        protected readonly Entity attacker;
        protected readonly Entity target;
        protected readonly Weapon weapon;
        protected float wait;

        protected Attack(Entity attacker, Entity target, Weapon weapon, Vector3 aimPoint)
        {
            this.attacker = attacker;
            this.target = target;
            this.weapon = weapon;
            AimPoint = aimPoint;
        }

        public Entity Target => target;

        public bool Finished { get; protected set; }

        public Vector3 AimPoint { get; protected set; }

        /// <summary>How many times the attack has moved on; the controller gives up on one that stops.</summary>
        internal int Steps;

        internal abstract void Progress(float dt);

        protected bool TargetGone => target == null || !target.IsSpawned || target is Agent foe && foe.Health.IsDead
            || attacker is Agent self && self.IsDeadOrDowned;

        protected Agent Shooter => attacker as Agent;
    }

    public class RangedAttack : Attack
    {
        private const float AimS = 0.4f;
        private int shotsLeft;
        private bool cooling;

        public RangedAttack(Agent attacker, Entity target, Weapon weapon, Vector3 aimPoint) : base(attacker, target, weapon, aimPoint)
        {
            wait = AimS;
            shotsLeft = System.Math.Max(1, weapon.WeaponDec.RangedAttack?.BurstCount ?? 1);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProgressAttack(float delta)
        {
            Steps++;
            if (TargetGone) { Finished = true; return; }
            Agent shooter = Shooter;
            Moves.Face(shooter, target.PositionWorld);
            wait -= delta;
            if (wait > 0f) return;
            if (cooling) { Finished = true; return; }
            if (weapon.UsesAmmo && weapon.CurrentAmmo <= 0)
            {
                if (shooter.Posture.IsManualReloading) return;
                if (shooter.Inventory.GetStoredQuantity(weapon.WeaponDec.Ammo) <= 0) { Finished = true; return; }
                shooter.Posture.StartManualReload(weapon);
                return;
            }
            if (!shooter.Posture.CanAttack) return;          // drawing, reloading, changing posture
            Vector3 aim = default;
            if (!LineOfSight.IsVisibleTo(shooter, target, shooter.Map, ref aim, true)) { Finished = true; return; }
            AimPoint = aim;
            Fire(shooter, aim);
            shotsLeft--;
            var data = weapon.WeaponDec.RangedAttack;
            if (shotsLeft > 0) wait = data?.DelayBetweenShots ?? 0.1f;
            else { cooling = true; wait = data?.CycleTime ?? 1f; }
        }

        internal override void Progress(float dt) => ProgressAttack(dt);

        private void Fire(Agent shooter, Vector3 aim)
        {
            var ammo = weapon.WeaponDec.Ammo;
            Transform3D muzzle = (shooter.Renderer ??= new RigRenderer(shooter)).GetWeaponMuzzle();
            for (int i = 0; i < System.Math.Max(1, ammo?.ProjectileCount ?? 1); i++)
            {
                var p = (Projectile)ammo.ProjectileDec.MakeEntity();
                p.Spawn(shooter.Map, muzzle.Origin, false);
                p.LaunchAt(aim, RngUtility.RandomInRadius(weapon.WeaponDec.RangedAttack?.BaseSpread ?? 1f), weapon);
            }
            if (weapon.UsesAmmo) weapon.ConsumeAmmo();
        }
    }

    public class MeleeAttack : Attack
    {
        private const float WindUpS = 0.5f, RecoverS = 0.8f, Blow = 8f;
        private bool landed;

        public MeleeAttack(Agent attacker, Entity target, Weapon weapon, Vector3 aimPoint) : base(attacker, target, weapon, aimPoint)
        {
            wait = WindUpS;
        }

        internal override void Progress(float dt)
        {
            Steps++;
            if (TargetGone) { Finished = true; return; }
            Agent a = Shooter;
            Moves.Face(a, target.PositionWorld);
            wait -= dt;
            if (wait > 0f) return;
            if (landed) { Finished = true; return; }
            landed = true;
            wait = RecoverS;
            Vector3I at = a.PositionWorld.ToMapSpace(), to = target.PositionWorld.ToMapSpace();
            if ((at == to || MathUtility.IsAdjacent8Way(at, to)) && target is Agent foe)
                Projectile.Hurt(foe, a, Blow, "Blunt", "a blow");
        }
    }
}
